/*
 * Data contract that keeps a list of services and a list of workspaces together as one
 * serializable object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    [DataContract]
    public class ServicesExport
    {
        [DataMember] public List<ServiceItem> Services { get; set; }
        [DataMember] public List<WorkspaceItem> Workspaces { get; set; }
    }
}
