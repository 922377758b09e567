using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FA
{
    /// <summary>
    /// A project: its id, name and items.
    /// </summary>
    [DataContract]
    public class ProjectData
    {
        [DataMember]
        public Guid ProjectId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<ProjectItem> Items { get; set; }
    }
}
