/*
 * Stores one canned reply as a data contract, with an optional list of service ids that limits
 * where it applies. An empty or missing list means every service. Static helpers create prefixed
 * ids and normalize typed shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    [DataContract]
    public class QuickReply
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string Shortcut { get; set; }
        [DataMember] public string Text { get; set; }
        [DataMember] public List<string> ServiceIds { get; set; }
        [DataMember] public bool LocalOnly { get; set; }
        [DataMember] public int Order { get; set; }

        public bool AppliesTo(string serviceId)
        {
            if (ServiceIds == null || ServiceIds.Count == 0) return true;
            // A null serviceId only matches replies that apply to all services.
            return serviceId != null && ServiceIds.Contains(serviceId);
        }

        public bool IsForAllServices()
        {
            return ServiceIds == null || ServiceIds.Count == 0;
        }

        public QuickReply Clone()
        {
            var copy = (QuickReply)MemberwiseClone();
            copy.ServiceIds = ServiceIds == null ? null : ServiceIds.ToList();
            return copy;
        }

        public static string NewId()
        {
            // "qr_" plus the first 12 hex digits of a new GUID, with no dashes.
            return "qr_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Trims, strips every leading slash or backslash, then removes all inner whitespace; for
        /// example " /hello world " becomes "helloworld", and "//" becomes null.
        /// </summary>
        public static string CleanShortcut(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var t = new string(s.Trim().TrimStart('/', '\\')
                                .Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return t.Length == 0 ? null : t;
        }
    }
}
