/*
 * Holds a project id and a parent tag, both fixed by the constructor because their setters are
 * private.
 */
using System;

namespace FA.ServiceClients
{
    public class ProjectItemAsyncState
    {
        public ProjectItemAsyncState(Guid projectId, string parentTag)
        {
            this.ProjectId = projectId;
            this.ParentTag = parentTag;
        }

        public Guid ProjectId { get; private set; }
        public string ParentTag { get; private set; }
    }
}
