/*
 * Tests DtmUiContextFunctionsServicesClient against the running host in HostFixture. Each test
 * describes a new device under a GUID-based tag, opens the client inside a ClientSession, and
 * calls it. It then checks two things: the events the client raises, captured by Recorder
 * instances and awaited with WaitFor, and the records the host-side service keeps of executed
 * functions. The host is shared by the whole "Host" collection. For that reason every device tag
 * is fresh, and any host-wide setting a test changes is put back before the test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA.ServiceClients.Fdt1Services;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using FAService.Interfaces;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Fdt.Dtm.Functions;
using Welbetor.Utility.WpfPluginHost;
using Xunit;

namespace FA.ServiceClients.Tests
{
    /// <summary>
    /// Commands and look-ups only: the display notices of a user interface function hand the
    /// listeners a WPF element, which cannot be made under Mono.
    /// </summary>
    [Collection("Host")]
    public class DtmUiContextFunctionsServicesClientTests
    {
        /// <summary>
        /// Gives access to the host's device table and its service instances, so a test can both
        /// set up host state and inspect it beside the client calls.
        /// </summary>
        private readonly HostFixture mHost;

        public DtmUiContextFunctionsServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        /// <summary>
        /// The host-side counterpart of the client. Tests read its executed-function records and
        /// change its CommandDuration directly, without going through the client.
        /// </summary>
        private DtmUiContextFunctionsServicesService Service
        {
            get { return mHost.Host.Service<DtmUiContextFunctionsServicesService>(); }
        }

        /// <summary>
        /// A device the host knows, with a linked communication and two parameters, offering the
        /// functions the device services give it: commands (1, Identify; 2, Reset) and a user
        /// interface function (3, Parameterize), each named after the device type.
        /// </summary>
        private string DescribeDevice()
        {
            // The GUID keeps this device apart from the devices of other tests that share the same
            // host.
            string tag = "PT-" + Guid.NewGuid();
            // The expected labels come from this type info: Reset becomes "Reset Acme PT rev 1".
            // IsLinked and the two parameters feed the status items checked later.
            mHost.Host.Devices.Describe(new HostDevice
            {
                UniqueDeviceTag = tag,
                Label = tag,
                IsLinked = true,
                TypeInfo = new FADeviceTypeInfo { Vendor = "Acme", Model = "PT", Revision = "1" },
                InstanceData = new FAInstanceDataInfo { Parameters = new Dictionary<string, string> { { "Unit", "bar" }, { "Range", "0..10" } } }
            });
            return tag;
        }

        /// <summary>
        /// A new ProcessPluginApi per client gives each client its own plugin host id, from which
        /// plugin ids are handed out.
        /// </summary>
        private static DtmUiContextFunctionsServicesClient Open(ClientSession session)
        {
            return session.Open(new DtmUiContextFunctionsServicesClient(session.SessionId, session.Listener, session.SyncContext, new ProcessPluginApi()));
        }

        [Fact]
        public void FunctionLookups_AnswerFromTheFunctionsTheDeviceOffers()
        {
            string tag = DescribeDevice();

            using (ClientSession session = new ClientSession(mHost))
            using (DtmUiContextFunctionsServicesClient client = Open(session))
            {
                FunctionInfo functions = client.GetFunctions(tag);
                FunctionItem byId = client.GetFunctionItem(tag, 3);
                // With true, the default lookup is expected to answer function 3, the user
                // interface function, as the FunctionId check below requires.
                FunctionItem byDefault = client.GetDefaultFunctionItem(tag, true);

                Assert.Equal(new[] { "Identify Acme PT rev 1", "Reset Acme PT rev 1", "Parameterize Acme PT rev 1" }, functions.Functions.Select(f => f.Label));
                // The exact-type checks require the derived function types to arrive as they are.
                // FunctionItem declares both ExecutableFunction and UiFunction as known types for
                // this.
                Assert.IsType<ExecutableFunction>(functions.Functions[0]);
                Assert.IsType<UiFunction>(byId);
                Assert.Equal("Parameterize Acme PT rev 1", byId.Label);
                Assert.Equal(3, byDefault.FunctionId);
            }
        }

        [Fact]
        public void ExecuteCommand_ReportsStartAndFinish_StaysCountedWithItsStatusItemsAndLoadedStateUntilClosed()
        {
            string tag = DescribeDevice();
            // Each Add stores one call's arguments as an object array. WaitFor returns the
            // recorded calls, so [0][1] is the second argument of the first call.
            Recorder started = new Recorder(), finished = new Recorder(), uiStates = new Recorder();

            using (ClientSession session = new ClientSession(mHost))
            using (DtmUiContextFunctionsServicesClient client = Open(session))
            {
                client.ExecuteCommandStartedEvent += (t, id) => started.Add(t, id);
                client.ExecuteCommandFinishedEvent += (t, id, result, status) => finished.Add(t, id, result, status);
                client.UiStateChangedEvent += (t, item) => uiStates.Add(t, item);

                // Function 2 is Reset. The last argument is the modal flag: the notices test tells
                // modal from non-modal records by it.
                client.ExecuteFunction(tag, new ExecutableFunction { FunctionId = 2 }, false);

                // The invoke id arrives only with the start notice. Every later look-up, load and
                // close call for this run is keyed by it.
                Guid invokeId = (Guid)started.WaitFor()[0][1];
                object[] finish = finished.WaitFor()[0];
                Assert.Equal(new object[] { tag, invokeId }, finish.Take(2));
                Assert.Equal("Reset Acme PT rev 1 done on " + tag, ((FunctionResult)finish[2]).Output);
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)finish[3]).Status);
                HostExecutedFunction executed = Assert.Single(Service.ExecutedFunctions(tag));
                Assert.Equal(invokeId, executed.InvokeId);
                // Even a command gets a user interface plugin id from the client's
                // ProcessPluginApi.
                Assert.NotEqual(Guid.Empty, executed.UiPluginId);

                // The run stays counted after it finished: only closing it removes the host
                // record.
                Assert.Equal(1, client.GetExecutedFunctionCount(tag));
                Assert.Equal("Reset Acme PT rev 1", client.GetFunctionItem(tag, invokeId).Label);
                Assert.Equal("Online", client.GetDataSourceStatusItem(tag, invokeId).State);
                // The summary lists the parameters sorted by name and joined by "; ". They were
                // added Unit first, yet Range comes first.
                Assert.Equal("Range=0..10; Unit=bar", client.GetParameterSummaryStatusItem(tag, invokeId).State);
                // "Off" here, once the command has finished; the cancel test sees "On" for a modal
                // command that is still running.
                Assert.Equal("Off", client.GetServiceModeStatusItem(tag, invokeId).State);

                // Reporting the control as loaded makes the host mark the record loaded and answer
                // with a status item named after the function, with state "Loaded".
                client.OnControlLoaded(tag, invokeId);

                object[] uiState = uiStates.WaitFor()[0];
                Assert.Equal(tag, uiState[0]);
                Assert.Equal(new[] { "Reset Acme PT rev 1", "Loaded" }, new[] { ((FAStatusItem)uiState[1]).Name, ((FAStatusItem)uiState[1]).State });
                Assert.True(executed.IsLoaded);

                try
                {
                    client.CloseUiFunction(tag, invokeId);
                }
                catch (NullReferenceException)
                {
                    // After the host has closed it, the client finds no screen of its own for a
                    // command (it keeps those of displayed functions only).
                }
                // Closing removes the record from the host even when the client call ends in the
                // exception caught above.
                Assert.Empty(Service.ExecutedFunctions(tag));
            }
        }

        [Fact]
        public void CancelExecuteCommand_EndsTheRunningCommandCancelled()
        {
            string tag = DescribeDevice();
            Recorder started = new Recorder(), finished = new Recorder();
            // CommandDuration is host-wide, so the old value is kept and restored in finally. The
            // 30 seconds keep the command running long enough to be cancelled.
            TimeSpan oldDuration = Service.CommandDuration;
            Service.CommandDuration = TimeSpan.FromSeconds(30);
            try
            {
                using (ClientSession session = new ClientSession(mHost))
                using (DtmUiContextFunctionsServicesClient client = Open(session))
                {
                    client.ExecuteCommandStartedEvent += (t, id) => started.Add(t, id);
                    client.ExecuteCommandFinishedEvent += (t, id, result, status) => finished.Add(t, id, result, status);

                    client.ExecuteFunction(tag, new ExecutableFunction { FunctionId = 1 }, true);
                    Guid invokeId = (Guid)started.WaitFor()[0][1];
                    Assert.Equal("On", client.GetServiceModeStatusItem(tag, invokeId).State);

                    client.CancelExecuteCommand(tag, invokeId);

                    object[] finish = finished.WaitFor()[0];
                    // A cancelled command finishes with a null result in place of a
                    // FunctionResult.
                    Assert.Equal(new object[] { tag, invokeId, null }, finish.Take(3));
                    Assert.Equal(OperationStatus.Cancelled, ((FAOperationStatusInfo)finish[3]).Status);
                    // Unlike closing, cancelling keeps the record and only clears IsRunning.
                    Assert.False(Service.ExecutedFunctions(tag).Single().IsRunning);
                }
            }
            finally
            {
                Service.CommandDuration = oldDuration;
            }
        }

        [Fact]
        public void DeviceNotices_FunctionsChanged_DocumentReady_AndCloseModalOrNonModal_ReachTheClient()
        {
            string tag = DescribeDevice();
            Recorder functionChanges = new Recorder(), documents = new Recorder(), closes = new Recorder();

            using (ClientSession session = new ClientSession(mHost))
            using (DtmUiContextFunctionsServicesClient client = Open(session))
            {
                client.FunctionChangedEvent += (t, info) => functionChanges.Add(t, info);
                client.DocumentReadyEvent += (t, path, mediaType, label) => documents.Add(t, path, mediaType, label);
                client.CloseModalUiFunctionEvent += (t, id) => closes.Add("modal", t, id);
                client.CloseNonModalUiFunctionEvent += (t, id) => closes.Add("non-modal", t, id);

                // The device services add a fourth function. The host gives it id 4 and sends the
                // full, changed function list to the client.
                mHost.Host.Service<FADeviceServicesService>().AddFunction(session.SessionId, tag, "Self test");
                object[] change = functionChanges.WaitFor()[0];
                Assert.Equal(tag, change[0]);
                FunctionItem added = ((FunctionInfo)change[1]).Functions.Last();
                Assert.Equal(new object[] { 4, "Self test" }, new object[] { added.FunctionId, added.Label });

                client.ExecuteFunction(tag, new ExecutableFunction { FunctionId = 4 }, true);
                // Running function 4 once modal and once non-modal leaves two records, told apart
                // below by IsModal.
                client.ExecuteFunction(tag, new ExecutableFunction { FunctionId = 4 }, false);
                Guid modal = Service.ExecutedFunctions(tag).Single(e => e.IsModal).InvokeId;
                Guid nonModal = Service.ExecutedFunctions(tag).Single(e => !e.IsModal).InvokeId;
                Uri path = new Uri("file:///tmp/selftest.html");
                // The document notice carries the path and media type given here, and the label of
                // the function the run belongs to.
                Service.LoadDocument(tag, modal, path, "text/html");
                // Closes started by the device raise the modal or the non-modal close event
                // according to the record. WaitFor(2) expects them in this order.
                Service.CloseByDevice(tag, modal);
                Service.CloseByDevice(tag, nonModal);

                Assert.Equal(new object[] { tag, path, "text/html", "Self test" }, documents.WaitFor()[0]);
                Assert.Equal(new[] { new object[] { "modal", tag, modal }, new object[] { "non-modal", tag, nonModal } },
                    closes.WaitFor(2));
            }
        }

        [Fact]
        public void UnknownDevice_FiresErrorAndThrowsTheHostFault()
        {
            // The tag is never described, so the host knows no such device.
            string tag = "PT-" + Guid.NewGuid();
            Recorder errors = new Recorder();

            using (ClientSession session = new ClientSession(mHost))
            using (DtmUiContextFunctionsServicesClient client = Open(session))
            {
                // The error goes to the session's listener, not to the client, and carries an
                // empty tag.
                session.Listener.ErrorEvent += (t, status) => errors.Add(t, status);

                // The client both reports the failure to the listener and lets the host's typed
                // fault reach the caller.
                FaultException<FAOperationFault> fault = Assert.Throws<FaultException<FAOperationFault>>(() => client.GetFunctions(tag));

                Assert.Equal("Unknown device " + tag, fault.Detail.Error.Description);
                object[] error = errors.WaitFor()[0];
                Assert.Equal(string.Empty, error[0]);
                Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)error[1]).Status);
                Assert.Equal("Unknown device " + tag, ((FAOperationStatusInfo)error[1]).Error.Description);
            }
        }
    }
}
