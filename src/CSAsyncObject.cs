using System;

namespace FA.ServiceClients
{
    /// <summary>
    /// Class that will be passed as asyncstate in call to client reference
    /// </summary>
    internal class CSAsyncObject
    {
        /// <summary>
        /// Parameterless form leaves InvokeId and UniqueDeviceTag null and IsConnectRequest false.
        /// </summary>
        public CSAsyncObject()
        {
        }

        /// <summary>
        /// Constructor for CSAsyncObject
        /// </summary>
        public CSAsyncObject(String invokeId, String uniqueDeviceTag, Boolean isConnRequest = false)
        {
            // Values are stored as given; a null invoke id or device tag is not rejected here.
            InvokeId = invokeId;
            UniqueDeviceTag = uniqueDeviceTag;
            // Defaults to false, so only callers that pass true mark the state as a connect
            // request.
            IsConnectRequest = isConnRequest;
        }

        /// <summary>
        /// InvokeId for every Connect/Disconnect and so for every asynchronous call.
        /// </summary>
        public String InvokeId { get; set; }

        /// <summary>
        /// Unique device tag for which connect/disconnect request is issued.
        /// </summary>
        public String UniqueDeviceTag { get; set; }

        /// <summary>
        /// Indicator for Connect command.
        /// </summary>
        public Boolean IsConnectRequest { get; set; }
    }
}
