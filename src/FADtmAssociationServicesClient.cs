/*
 * Acts as a WCF duplex client for the DTM association service, forwarding each call to a remote
 * channel along with the session id. A duplex channel factory is looked up per endpoint address in
 * a shared cache and is only built and registered when none exists. Channels are bound to an
 * InstanceContext wrapping this object, so server callbacks arrive here. Every public operation
 * first goes through GetServiceReference, which rebuilds the proxy in the base class's mTcpProxy
 * whenever it is missing or not open. Operation faults carrying FAOperationFault are reported
 * through FireError, other exceptions are logged, and both are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FA.BLFrame.Environment.DtmAssociation;
using FA.CommonUtil;
using FA.DataTypes;
using FAService;
using FAService.FaultContracts;
using FAService.Interfaces;
using Logging;
using System.ServiceModel;

namespace FA.ServiceClients
{
    /// <summary>
    /// This Class represents the proxy for the WCF - IFADtmAssociationServices
    /// </summary> 
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FADtmAssociationServicesClient : FAServiceClient, IDtmAssociation, IFADtmAssociationServicesCallback
    {

        /// <summary>
        /// Full type name used as the class tag on every log entry this class writes.
        /// </summary>
        private readonly string CLASS_NAME = typeof(FADtmAssociationServicesClient).FullName;



        /// <summary>
        /// Constructor of the FADtmAssociationServicesClient object.
        /// </summary>
        /// <param name="sessionId">Session id</param>
        /// <param name="serverEventsDispatcher">Reference for the IFAGeneralServerEventsDispatcher</param>
        /// <param name="syncContext">sync context</param>
        public FADtmAssociationServicesClient(Guid sessionId,
            IFAGeneralServerEventsDispatcher serverEventsDispatcher,
            SynchronizationContext syncContext)
            : base(sessionId, serverEventsDispatcher, syncContext)
        {
        }

        /// <summary>
        /// This function returns the service name.
        /// </summary>
        /// <returns>Service name</returns>
        protected override String GetServiceName()
        {
            // Fixed name returned to the base class whenever it asks which service this client
            // represents.
            return "FADtmAssociationServices";
        }

        /// <summary>
        /// Create Factory for binding
        /// </summary>
        /// <param name="endPointAddress">remote host address</param>
        /// <param name="binding">binding reference</param>
        /// <returns>object</returns>
        protected override Object CreateBindingFactory(string endPointAddress, System.ServiceModel.Channels.Binding binding)
        {
            // The lookup and cast run before the try block, so a failure here is not logged by
            // this method. If the cached object is not a factory for this contract, the cast
            // throws InvalidCastException.
            var tcpFactory = (DuplexChannelFactory<IFADtmAssociationServices>)WCFConfigHelper.GetChannelFactory(endPointAddress);
            try
            {
                // Log entries for this method are tagged "CreateTcpFactory", not the override's
                // own name, so search the logs under that tag.
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"), CLASS_NAME, "CreateTcpFactory");

                // A factory is only built when none is cached for this address. Registering it
                // means later calls with the same address reuse it instead of building another.
                if (tcpFactory == null)
                {
                    Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Instantiating duplex channel factory for IFADtmAssociationServices; remoteHostAddress: {0}", endPointAddress),
                    CLASS_NAME, "CreateTcpFactory");
                    // Passing this sets the factory's default callback object. CreateChannel still
                    // supplies its own InstanceContext when it opens each channel.
                    tcpFactory = new DuplexChannelFactory<IFADtmAssociationServices>(this, binding, endPointAddress);
                    WCFConfigHelper.RegisterChannelFactory(endPointAddress, tcpFactory);
                }
            }
            catch (ArgumentNullException e)
            {
                // Both catch blocks log the exception type, source, target site and message, then
                // rethrow with throw; so the original stack trace reaches the caller.
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CreateTcpFactory");
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CreateTcpFactory");
                throw;
            }
            finally
            {
                // Runs on success and on a rethrown exception alike, so every start entry has a
                // matching end entry.
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"), CLASS_NAME, "CreateTcpFactory");
            }

            return tcpFactory;
        }

        /// <summary>
        /// Create TCP channel
        /// </summary>
        /// <param name="tcpFactory">factory reference</param>
        /// <param name="instanceContext">instance context</param>
        /// <returns>object</returns>
        protected override Object CreateChannel(object tcpFactory, InstanceContext instanceContext)
        {
            IFADtmAssociationServices tcpChannel = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"), CLASS_NAME, "CreateChannel");
                // The as cast yields null if the argument is not a factory for this contract. The
                // call then throws NullReferenceException, which the general catch logs and
                // rethrows.
                tcpChannel = (tcpFactory as DuplexChannelFactory<IFADtmAssociationServices>).CreateChannel(instanceContext);
            }
            catch (InvalidOperationException e)
            {
                // InvalidOperationException gets its own catch but is handled the same way as any
                // other exception.
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CreateChannel");
                throw;
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "CreateChannel");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"), CLASS_NAME, "CreateChannel");
            }

            return tcpChannel;
        }

        /// <summary>
        /// Method to Initialize the IFADtmAssociationServices service
        /// </summary>
        protected override void InitializeService()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"), CLASS_NAME, "InitializeService");
                // The proxy is rebuilt when it is null or in any state other than Opened, such as
                // Faulted or Closed after a dropped connection. Because || short-circuits, the
                // cast is never tried on a null proxy.
                if (mTcpProxy == null || (mTcpProxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // A fresh InstanceContext wraps this object, so callbacks such as OnProgress
                    // land here. The class's CallbackBehavior settings let those callbacks run
                    // concurrently and skip the captured synchronization context.
                    CreateBindingProxy(new InstanceContext(this));
                }
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "InitializeService");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"), CLASS_NAME, "InitializeService");
            }
        }

        /// <summary>
        /// This Funtion returns a IFADtmAssociationServices service channel object
        /// </summary>
        /// <returns>channel reference</returns>
        private IFADtmAssociationServices GetServiceReference()
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"), CLASS_NAME, "GetServiceReference");

                // Re-checks the proxy on every call, so a faulted channel is replaced before the
                // next operation instead of failing it.
                InitializeService();
            }
            catch (Exception e)
            {
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                e.GetType().Name, e.Source, e.TargetSite, e.Message), CLASS_NAME, "GetServiceReference");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"), CLASS_NAME, "GetServiceReference");
            }

            //return the channel
            return (IFADtmAssociationServices)mTcpProxy;
        }

        /// <summary>
        /// Returns list of DTM associations
        /// </summary>
        /// <returns>list of DTM associations</returns>
        public List<DtmDeviceAssociation> GetDtmDeviceAssociations()
        {
            // The null start value is never returned after a failure, because every exception is
            // rethrown. A null result only comes back if the service itself returns null.
            List<DtmDeviceAssociation> retVal = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"),
                CLASS_NAME, "GetDtmDeviceAssociations");
                // mSessionId is the session id handed to the base constructor. It identifies this
                // client to the host on every call.
                retVal = GetServiceReference().GetDtmDeviceAssociations(mSessionId);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                // Catch clauses are tried in order, so an FAOperationFault only reaches FireError,
                // with an empty first argument, and is not logged by the general block. It is
                // still rethrown so the caller sees the fault.
                FireError(String.Empty, faultException.Detail.Error);
                throw;
            }
            catch (Exception exf)
            {
                // Any other failure, including channel creation errors rethrown by
                // GetServiceReference, is logged here and rethrown unchanged.
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                exf.GetType().Name, exf.Source, exf.TargetSite, exf.Message),
                CLASS_NAME, "GetDtmDeviceAssociations");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"), 
                CLASS_NAME, "GetDtmDeviceAssociations");
            }

            return retVal;
        }

        /// <summary>
        /// Sends changed DTM associations to host
        /// </summary>
        /// <param name="updatedDtmDeviceAssociations">changed DTM associations</param>
        /// <returns>true, if update succeeded</returns>
        public bool SendUpdatedDtmDeviceAssociation(List<DtmDeviceAssociation> updatedDtmDeviceAssociations)
        {
            // False is never returned because of a failure, since exceptions propagate. It is only
            // returned when the service itself answers false.
            bool retVal = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"),
                CLASS_NAME, "SendUpdatedDtmDeviceAssociation");
                // The list is passed through as given. Checking whether it is null or empty is
                // left to the service.
                retVal = GetServiceReference().SendUpdatedDtmDeviceAssociation(mSessionId, updatedDtmDeviceAssociations);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                // Same fault handling as GetDtmDeviceAssociations: the fault detail is reported,
                // then rethrown.
                FireError(String.Empty, faultException.Detail.Error);
                throw;
            }
            catch (Exception exf)
            {
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                exf.GetType().Name, exf.Source, exf.TargetSite, exf.Message),
                CLASS_NAME, "SendUpdatedDtmDeviceAssociation");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"),
                CLASS_NAME, "SendUpdatedDtmDeviceAssociation");
            }
            return retVal;
        }

        /// <summary>
        /// Sends changed user defined DTM associations to host
        /// </summary>
        /// <param name="updatedDtmDeviceAssociations">changed user defined DTM associations</param>
        /// <returns>true, if update succeeded</returns>
        public bool SendUserUpdatedDtmDeviceAssociation(List<DtmUserDefinedAssociation> updatedDtmDeviceAssociations)
        {
            // Same pattern as SendUpdatedDtmDeviceAssociation, but the list holds
            // DtmUserDefinedAssociation items.
            bool retVal = false;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"),
                CLASS_NAME, "SendUserUpdatedDtmDeviceAssociation");
                // The result is the service's answer. A transport failure throws instead of
                // returning false.
                retVal = GetServiceReference().SendUserUpdatedDtmDeviceAssociation(mSessionId, updatedDtmDeviceAssociations);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                // The fault detail's Error is reported through FireError before the fault is
                // rethrown.
                FireError(String.Empty, faultException.Detail.Error);
                throw;
            }
            catch (Exception exf)
            {
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                exf.GetType().Name, exf.Source, exf.TargetSite, exf.Message),
                CLASS_NAME, "SendUserUpdatedDtmDeviceAssociation");
                throw;
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"),
                CLASS_NAME, "SendUserUpdatedDtmDeviceAssociation");
            }
            return retVal;
        }

        /// <summary>
        /// Progress notification callback; no action is taken
        /// </summary>
        public void OnProgress()
        {

        }

        /// <summary>
        /// Returns identifier of DTM associated with manufacturer ID, device model ID and revision number.
        /// </summary>
        /// <param name="manufacturerId">ID of device's manufacturer</param>
        /// <param name="deviceModel">device's model number</param>
        /// <param name="deviceRevision">device's revision number</param>
        /// <param name="protocolInfo">Communication protocol info</param>
        /// <returns>identifier of DTM associated with device</returns>
        public string GetDtmDeviceAssociation(int manufacturerId,int deviceModel, int deviceRevision, ProtocolInfo protocolInfo)
        {
            // String.Empty is only returned if the service returns it. Any failure throws instead.
            string retVal = String.Empty;            
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function started"), CLASS_NAME, "GetDtmDeviceAssociation");
                // Manufacturer, model, revision and protocol info are forwarded unchanged with the
                // session id. The service decides which DTM identifier matches them.
                retVal = GetServiceReference().GetDtmDeviceAssociation(mSessionId, manufacturerId, deviceModel,deviceRevision, protocolInfo);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                // An operation fault is reported through FireError rather than logged, then
                // rethrown.
                FireError(String.Empty, faultException.Detail.Error);
                throw;
            }
            catch (Exception exf)
            {
                Logger.LogInternalMessage(InternalLogCategory.ERROR, String.Format("{0} on {1}:{2} -- {3}",
                exf.GetType().Name, exf.Source, exf.TargetSite, exf.Message), CLASS_NAME, "GetDtmDeviceAssociation");
                throw;
            }
            finally
            {
                // The end entry is written whether the call returned or threw.
                Logger.LogInternalMessage(InternalLogCategory.DEBUG, String.Format("Function ended"), CLASS_NAME, "GetDtmDeviceAssociation");
            }
            return retVal;
        }

    }
}
