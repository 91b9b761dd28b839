/*
 * Data contract for a shared team document: a revision number, write id and update details, plus
 * services, workspaces, team settings, quick replies and an admin hash and salt pair, all
 * serialized together as one object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    [DataContract]
    public class TeamFile
    {
        [DataMember] public long Revision { get; set; }
        [DataMember] public string UpdatedAt { get; set; }
        [DataMember] public string UpdatedBy { get; set; }
        [DataMember] public string WriteId { get; set; }
        [DataMember] public List<ServiceItem> Services { get; set; }
        [DataMember] public List<WorkspaceItem> Workspaces { get; set; }
        [DataMember] public TeamSettings Settings { get; set; }
        [DataMember] public List<QuickReply> QuickReplies { get; set; }
        [DataMember] public string AdminHash { get; set; }
        [DataMember] public string AdminSalt { get; set; }
    }
}
