using System;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    /// <summary>
    /// شات بضغطة واحدة محفوظ ضمن خدمة موظفين (شريط "شاتات مهمة").
    /// LocalOnly=true يعني شاتاً شخصياً لهذا الجهاز فقط.
    /// </summary>
    [DataContract]
    public class WorkspaceItem
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        /// <summary>شات شخصي لهذا الجهاز فقط \u2014 لا يزامن مع الفريق.</summary>
        [DataMember] public bool LocalOnly { get; set; }

        public WorkspaceItem Clone()
        {
            return (WorkspaceItem)MemberwiseClone();
        }

        public static string NewId()
        {
            // The id is "ws_" followed by the first 10 hex digits of a new GUID, for example
            // "ws_3f2a9c0b1d", which is 13 characters in all.
            return "ws_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }
    }
}
