using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    /// <summary>The saved replies posted to a page, under the names its script reads.</summary>
    [DataContract]
    public class QuickReplyEnvelope
    {
        [DataMember(Name = "asphubQR")] public List<QuickReplyDto> Items { get; set; }
        [DataMember(Name = "h")] public string Header { get; set; }
        [DataMember(Name = "rtl")] public bool Rtl { get; set; }
    }

    [DataContract]
    public class QuickReplyDto
    {
        [DataMember(Name = "t")] public string T { get; set; }
        [DataMember(Name = "s")] public string S { get; set; }
        [DataMember(Name = "x")] public string X { get; set; }
    }
}
