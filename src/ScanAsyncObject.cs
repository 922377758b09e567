/*
 * Carries a request's project id, transaction id string and device tag to its completion callback,
 * which tags the raised event with them.
 */
using System;

namespace FA.ServiceClients
{
    internal class ScanAsyncObject
    {
        /// <summary>
        /// Leaves both strings null and ProjectId as Guid.Empty.
        /// </summary>
        public ScanAsyncObject() { }
        public ScanAsyncObject(Guid projectId, string invokeId, string uniqueDeviceTag)
        {
            this.InvokeId = invokeId;
            this.UniqueDeviceTag = uniqueDeviceTag;
            this.ProjectId = projectId;
        }
        public String InvokeId { get; private set; }
        public String UniqueDeviceTag { get; private set; }
        public Guid ProjectId { get; private set; }
    }
}
