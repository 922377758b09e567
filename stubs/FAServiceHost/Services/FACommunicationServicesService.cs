// Stand-in for the FAService host: the service that connects to field devices and carries their
// transactions.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using FA.BLFrame.Environment.DtmAssociation;
using FA.DataTypes;
using FAService;
using Fdt.Communication;
using FAServiceHost.Hosting;

namespace FAServiceHost.Services
{
    /// <summary>
    /// An open connection to a device as the host keeps it.
    /// </summary>
    public class HostConnection
    {
        public string UniqueDeviceTag { get; set; }

        public Guid SessionId { get; set; }

        public Guid CommunicationReference { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// The data of every transaction request sent to the device over this connection.
        /// </summary>
        public List<byte[]> Sent { get; } = new List<byte[]>();
    }

    /// <summary>
    /// Keeps one connection per device the host knows. The stand-in device answers each
    /// transaction request with its data followed by their XOR checksum byte. A cancel marks the
    /// invoke id cancelled: a transaction that then comes with that invoke id is refused; the
    /// cancel of a transaction that has finished fails. An abort ends the connection and tells the
    /// session that opened it.
    /// </summary>
    [ServiceBehavior(Name = "FACommunicationServices", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FACommunicationServicesService : IFACommunicationServices
    {
        private readonly ServiceHostRunner mHost;
        private readonly SessionCallbacks<IFACommunicationServicesCallback> mCallbacks = new SessionCallbacks<IFACommunicationServicesCallback>();
        private readonly Dictionary<string, HostConnection> mConnections = new Dictionary<string, HostConnection>();
        private readonly HashSet<string> mFinished = new HashSet<string>();
        private readonly HashSet<string> mCancelled = new HashSet<string>();

        public FACommunicationServicesService(ServiceHostRunner host)
        {
            mHost = host;
        }

        public void Initialize(Guid sessionId)
        {
            mCallbacks.Register(sessionId);
        }

        public IAsyncResult BeginConnect(Guid sessionId, string uniqueDeviceTag, string invokeId, ConnectRequest request, string channelPath,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Connect(sessionId, uniqueDeviceTag, request), callback, asyncState);
        }

        public ConnectResponse EndConnect(IAsyncResult asyncResult)
        {
            return CompletedResult.End<ConnectResponse>(asyncResult);
        }

        public IAsyncResult BeginDisconnect(Guid sessionId, string uniqueDeviceTag, DisconnectRequest request, string channelPath,
            AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Disconnect(uniqueDeviceTag, request), callback, asyncState);
        }

        public DisconnectResponse EndDisconnect(IAsyncResult asyncResult)
        {
            return CompletedResult.End<DisconnectResponse>(asyncResult);
        }

        public IAsyncResult BeginCommunicationRequest(Guid sessionId, string uniqueDeviceTag, string invokeId, List<TransactionRequest> request,
            Guid communicationReference, string channelPath, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Run(() => Transact(uniqueDeviceTag, invokeId, request, communicationReference), callback, asyncState);
        }

        public List<TransactionResponse> EndCommunicationRequest(IAsyncResult asyncResult)
        {
            return CompletedResult.End<List<TransactionResponse>>(asyncResult);
        }

        /// <summary>
        /// The protocols of the DTM device associations in force for the device's DTM.
        /// </summary>
        public List<FABusCategory> GetSupportedProtocols(Guid sessionId, string uniqueDeviceTag)
        {
            HostDevice device = mHost.Devices.Get(uniqueDeviceTag);
            FADtmInfo dtmInfo;
            lock (device)
            {
                dtmInfo = device.DtmInfo;
            }
            string dtmId = dtmInfo == null ? null : dtmInfo.DtmId;
            List<FABusCategory> protocols = new List<FABusCategory>();
            foreach (DtmDeviceAssociation association in mHost.Service<FADtmAssociationServicesService>().Associations())
            {
                if (association.DtmId == dtmId && association.Protocol != null && !protocols.Exists(known => known.Name == association.Protocol.Name))
                {
                    protocols.Add(new FABusCategory { Name = association.Protocol.Name });
                }
            }
            return protocols;
        }

        /// <summary>
        /// Ends the connection named by the request and calls back OnAbort to the session that
        /// opened it.
        /// </summary>
        public void Abort(Guid sessionId, string uniqueDeviceTag, FAAbortRequest abortRequest)
        {
            HostConnection connection;
            lock (mConnections)
            {
                connection = Connection(uniqueDeviceTag, abortRequest == null ? Guid.Empty : abortRequest.CommunicationReference);
                mConnections.Remove(uniqueDeviceTag);
            }
            mCallbacks.Notify(connection.SessionId, cb => cb.OnAbort(uniqueDeviceTag, new FAAbortMessage(connection.CommunicationReference)));
        }

        public void CancelRequest(string invokeId)
        {
            lock (mConnections)
            {
                if (mFinished.Contains(invokeId ?? string.Empty))
                {
                    throw HostFaults.Operation("Transaction " + invokeId + " cannot be cancelled", "It has finished");
                }
                mCancelled.Add(invokeId ?? string.Empty);
            }
        }

        /// <summary>
        /// The open connection of the device, or null.
        /// </summary>
        public HostConnection FindConnection(string uniqueDeviceTag)
        {
            lock (mConnections)
            {
                HostConnection connection;
                mConnections.TryGetValue(uniqueDeviceTag ?? string.Empty, out connection);
                return connection;
            }
        }

        private ConnectResponse Connect(Guid sessionId, string uniqueDeviceTag, ConnectRequest request)
        {
            mHost.Devices.Get(uniqueDeviceTag);
            lock (mConnections)
            {
                if (mConnections.ContainsKey(uniqueDeviceTag))
                {
                    throw HostFaults.Operation("Device " + uniqueDeviceTag + " is connected already", "Disconnect it first");
                }
                HostConnection connection = new HostConnection
                {
                    UniqueDeviceTag = uniqueDeviceTag,
                    SessionId = sessionId,
                    CommunicationReference = Guid.NewGuid(),
                    Address = request == null ? null : request.Address
                };
                mConnections.Add(uniqueDeviceTag, connection);
                return new ConnectResponse { CommunicationReference = connection.CommunicationReference };
            }
        }

        private DisconnectResponse Disconnect(string uniqueDeviceTag, DisconnectRequest request)
        {
            lock (mConnections)
            {
                HostConnection connection = Connection(uniqueDeviceTag, request == null ? Guid.Empty : request.CommunicationReference);
                mConnections.Remove(uniqueDeviceTag);
                return new DisconnectResponse { CommunicationReference = connection.CommunicationReference };
            }
        }

        private List<TransactionResponse> Transact(string uniqueDeviceTag, string invokeId, List<TransactionRequest> requests, Guid communicationReference)
        {
            lock (mConnections)
            {
                if (mCancelled.Remove(invokeId ?? string.Empty))
                {
                    throw HostFaults.Operation("Transaction " + invokeId + " was cancelled", "Cancelled before it started");
                }
                HostConnection connection = Connection(uniqueDeviceTag, communicationReference);
                List<TransactionResponse> responses = new List<TransactionResponse>();
                foreach (TransactionRequest request in requests ?? new List<TransactionRequest>())
                {
                    byte[] data = request.Data ?? new byte[0];
                    byte[] answer = new byte[data.Length + 1];
                    data.CopyTo(answer, 0);
                    foreach (byte b in data)
                    {
                        answer[data.Length] ^= b;
                    }
                    connection.Sent.Add(data);
                    responses.Add(new TransactionResponse { Data = answer });
                }
                mFinished.Add(invokeId ?? string.Empty);
                return responses;
            }
        }

        /// <summary>
        /// The connection of the device with the reference; an FAOperationFault when the device
        /// is not connected under it. Called with mConnections locked.
        /// </summary>
        private HostConnection Connection(string uniqueDeviceTag, Guid communicationReference)
        {
            HostConnection connection;
            if (!mConnections.TryGetValue(uniqueDeviceTag ?? string.Empty, out connection) || connection.CommunicationReference != communicationReference)
            {
                throw HostFaults.Operation("Device " + uniqueDeviceTag + " is not connected", "No connection " + communicationReference + " is open to it");
            }
            return connection;
        }
    }
}
