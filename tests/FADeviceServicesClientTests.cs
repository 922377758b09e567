/*
 * Tests the device services client: function lists, command execution, reports, upload and
 * download, device status, compare, and which client receives the notices the host pushes. Each
 * test describes a fresh, loaded and linked Acme TT-300 rev 2 device at the shared host, opens one
 * or two client sessions and waits on Recorder entries for the asynchronous notification events.
 * The Service property gives the host-side service, which the tests use in two ways. They read
 * what it recorded for a transaction, such as the owning session and the cancel flag. They also
 * push device-side changes (ChangeDeviceParameter, ChangeDeviceStatus, Print, AddFunction,
 * StoreData) to trigger notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA.Interfaces.GenericDataTypes;
using FA.ServiceClients.Tests.Support;
using FAService.FaultContracts;
using FAServiceHost.Hosting;
using FAServiceHost.Services;
using Fdt.Dtm.Comparison;
using Fdt.Dtm.Functions;
using Xunit;

namespace FA.ServiceClients.Tests
{
    /// <summary>
    /// Membership in the "Host" collection gives this class the shared HostFixture and serial
    /// execution with the other host tests.
    /// </summary>
    [Collection("Host")]
    public class FADeviceServicesClientTests
    {
        private readonly HostFixture mHost;

        public FADeviceServicesClientTests(HostFixture host)
        {
            mHost = host;
        }

        /// <summary>
        /// Looked up on the host at each access rather than cached in a field.
        /// </summary>
        private FADeviceServicesService Service
        {
            get { return mHost.Host.Service<FADeviceServicesService>(); }
        }

        /// <summary>
        /// Describes a linked device of type Acme TT-300 rev 2 with the given parameters to the host.
        /// </summary>
        private HostDevice Describe(params string[] nameValues)
        {
            // nameValues is read as name/value pairs, e.g. ("Range", "0-100", "Unit", "degC")
            // gives two parameters; an empty call gives no parameters, a repeated name keeps its
            // last value, and an odd count makes nameValues[i + 1] throw.
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                parameters[nameValues[i]] = nameValues[i + 1];
            }
            HostDevice device = new HostDevice
            {
                UniqueDeviceTag = "TT-" + Guid.NewGuid(),
                TypeInfo = new FADeviceTypeInfo { Vendor = "Acme", Model = "TT-300", Revision = "2" },
                InstanceData = new FAInstanceDataInfo { Parameters = parameters },
                IsLoaded = true,
                IsLinked = true
            };
            // Registration happens at the host before any session opens, so every client of any
            // session can address the tag.
            mHost.Host.Devices.Describe(device);
            return device;
        }

        /// <summary>
        /// The new client is bound to the session's id, listener and synchronization context.
        /// </summary>
        private static FADeviceServicesClient Open(ClientSession session)
        {
            return session.Open(new FADeviceServicesClient(session.SessionId, session.Listener, session.SyncContext));
        }

        [Fact]
        public void GetFunctions_ExecuteCommand_RaisesResultWithItsTransaction_CancelReachesHostAndIsSwallowed()
        {
            string tag = Describe().UniqueDeviceTag;
            using (ClientSession session = new ClientSession(mHost))
            using (FADeviceServicesClient client = Open(session))
            {
                Recorder executed = new Recorder();
                client.ExecuteCommandNotificationEvent += (t, tx, result, status) => executed.Add(t, tx, result, status);

                FunctionInfo functions = client.GetFunctions(tag);
                // Labels are built from a verb followed by vendor, model and "rev" plus revision;
                // the third entry is a UiFunction rather than an executable one.
                Assert.Equal(new[] { "Identify Acme TT-300 rev 2", "Reset Acme TT-300 rev 2", "Parameterize Acme TT-300 rev 2" },
                    functions.Functions.Select(f => f.Label));
                Assert.IsType<UiFunction>(functions.Functions[2]);

                // The second argument is the function id rather than the list index: id 2 selects
                // Reset, the second label, which is why the output below names Reset with the
                // argument "(hard)".
                Guid transactionId = client.ExecuteCommand(tag, 2, "hard");

                object[] call = executed.WaitFor()[0];
                Assert.Equal(tag, call[0]);
                Assert.Equal(transactionId, call[1]);
                Assert.Equal("Reset Acme TT-300 rev 2(hard) on " + tag, ((FunctionResult)call[2]).Output);
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)call[3]).Status);
                // The host records which session started each transaction, and the id returned to
                // the caller is the one raised with the result.
                Assert.Equal(session.SessionId, Service.Transaction(transactionId).SessionId);

                // The command has already finished, yet no fault reaches the caller here, unlike
                // CancelGenerateReport; the host still marks the cancel request.
                client.CancelExecuteCommand(transactionId);

                Assert.True(Service.Transaction(transactionId).CancelRequested);
            }
        }

        [Fact]
        public void ExecuteCommandReportAndStatusRead_OnUnknownDevice_RaiseFailedNotifications()
        {
            string tag = "unknown-" + Guid.NewGuid();
            using (ClientSession session = new ClientSession(mHost))
            using (FADeviceServicesClient client = Open(session))
            {
                Recorder errors = new Recorder();
                Recorder executed = new Recorder();
                Recorder reports = new Recorder();
                Recorder statusRead = new Recorder();
                session.Listener.ErrorEvent += (t, status) => errors.Add(t, status);
                client.ExecuteCommandNotificationEvent += (t, tx, result, status) => executed.Add(t, tx, result, status);
                client.GenerateReportNotificationEvent += (t, tx, report, status) => reports.Add(t, tx, report, status);
                client.DeviceStatusNotificationEvent += (t, tx, deviceStatus, status) => statusRead.Add(t, tx, deviceStatus, status);

                // A null argument is passed to show that the failure comes from the unknown tag
                // alone.
                Guid transactionId = client.ExecuteCommand(tag, 1, null);

                object[] call = executed.WaitFor()[0];
                Assert.Equal(tag, call[0]);
                Assert.Equal(transactionId, call[1]);
                // A failed command raises a null result alongside a Failed status describing the
                // unknown device.
                Assert.Null(call[2]);
                FAOperationStatusInfo status = (FAOperationStatusInfo)call[3];
                Assert.Equal(OperationStatus.Failed, status.Status);
                Assert.Equal("Unknown device " + tag, status.Error.Description);
                // The same failure also reaches the session listener's error event.
                FAOperationStatusInfo error = (FAOperationStatusInfo)errors.WaitFor()[0][1];
                Assert.Equal(OperationStatus.Failed, error.Status);
                Assert.Equal("Unknown device " + tag, error.Error.Description);

                Guid reportId = client.GenerateReport(tag, new ExecutableFunction { FunctionId = 1 });
                Guid statusId = client.GetDeviceStatus(tag);

                object[] report = reports.WaitFor()[0];
                object[] statusOfDevice = statusRead.WaitFor()[0];
                // Take(3) compares tag, transaction id and the null payload; the status in slot
                // [3] is checked separately below.
                Assert.Equal(new object[] { tag, reportId, null }, report.Take(3));
                Assert.Equal(new object[] { tag, statusId, null }, statusOfDevice.Take(3));
                foreach (object[] failed in new[] { report, statusOfDevice })
                {
                    Assert.Equal(OperationStatus.Failed, ((FAOperationStatusInfo)failed[3]).Status);
                    // These two notifications carry the unknown-device text in Error.Reason, while
                    // the command above carries it in Error.Description.
                    Assert.Equal("Unknown device " + tag, ((FAOperationStatusInfo)failed[3]).Error.Reason);
                }
            }
        }

        [Fact]
        public void GenerateReport_RaisesReport_CancelOfFinishedReportFails_ReportInfos_PrintedReportArrives()
        {
            string tag = Describe("Range", "0-100", "Unit", "degC").UniqueDeviceTag;
            using (ClientSession session = new ClientSession(mHost))
            using (FADeviceServicesClient client = Open(session))
            {
                Recorder reports = new Recorder();
                client.GenerateReportNotificationEvent += (t, tx, report, status) => reports.Add(t, tx, report, status);
                FunctionItem identify = new ExecutableFunction { FunctionId = 1, Label = "Identify Acme TT-300 rev 2" };
                // The report text names the function label and id, the tag and every parameter as
                // name=value joined by "; ", e.g. "Range=0-100; Unit=degC".
                string expected = "Report of Identify Acme TT-300 rev 2 (function 1) for " + tag + ": Range=0-100; Unit=degC";

                // Report names available for the device are derived from its function labels, here
                // "Report of Reset Acme TT-300 rev 2".
                Assert.Contains("Report of Reset Acme TT-300 rev 2", client.GetAvailableReportInfos(tag).Reports);

                Guid transactionId = client.GenerateReport(tag, identify);

                object[] call = reports.WaitFor()[0];
                Assert.Equal(new object[] { tag, transactionId, expected }, call.Take(3));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)call[3]).Status);

                // Cancelling a report that has already been raised throws a cancel-failed fault,
                // but the host still records that a cancel was requested.
                Assert.Throws<FaultException<FAOperationCancelFailedFault>>(() => client.CancelGenerateReport(transactionId));
                Assert.True(Service.Transaction(transactionId).CancelRequested);

                // A print started at the host raises the same report notification without a client
                // request; its transaction id is Guid.Empty.
                Service.Print(session.SessionId, tag, identify);

                call = reports.WaitFor(2)[1];
                Assert.Equal(new object[] { tag, Guid.Empty, expected }, call.Take(3));
                Assert.Equal(OperationStatus.Successful, ((FAOperationStatusInfo)call[3]).Status);
            }
        }

        [Fact]
        public void Upload_TakesDeviceData_ProgressReachesListener_Download_WritesInstanceData_CancelsReachHost_SupportedTransfer()
        {
            HostDevice device = Describe("Range", "0-100");
            string tag = device.UniqueDeviceTag;
            using (ClientSession session = new ClientSession(mHost))
            using (FADeviceServicesClient client = Open(session))
            {
                Recorder uploads = new Recorder();
                Recorder downloads = new Recorder();
                Recorder dataStates = new Recorder();
                client.UploadNotificationEvent += (t, tx, status) => uploads.Add(t, tx, status.Status);
                client.DownloadNotificationEvent += (t, tx, status) => downloads.Add(t, tx, status.Status);
                client.InstanceDataStateChangedEvent += (t, state) => dataStates.Add(t, state);
                Recorder progress = new Recorder();
                session.Listener.ProgressCallbackEvent += (t, info) => progress.Add(t, info.Percentage, info.Message);

                // The described device reports both transfer directions.
                Assert.Equal(SupportedTransfer.UploadAndDownload, client.GetSupportedTransfer(tag));

                // Changing the device-side Range to "0-50" first makes the upload's effect visible
                // as a change in the instance data.
                Service.ChangeDeviceParameter(session.SessionId, tag, "Range", "0-50");
                Guid upload = client.Upload(tag);

                Assert.Equal(new object[] { tag, upload, OperationStatus.Successful }, uploads.WaitFor()[0]);
                // After the upload the instance data is reported as Modified, and its Range now
                // holds the device value "0-50".
                Assert.Equal(new object[] { tag, InstanceDataState.Modified }, dataStates.WaitFor()[0]);
                // Progress goes through the session listener rather than the client, with
                // percentage 100 and message "Upload".
                Assert.Equal(new object[] { tag, 100, "Upload" }, progress.WaitFor()[0]);
                Assert.Equal("0-50", device.InstanceData.Parameters["Range"]);
                client.CancelUpload(upload);
                Assert.True(Service.Transaction(upload).CancelRequested);

                // InstanceData is swapped while holding the lock on the device object, so the swap
                // is serialized with other code that locks on that same object.
                lock (device)
                {
                    device.InstanceData = new FAInstanceDataInfo { Parameters = new Dictionary<string, string> { { "Range", "0-20" } } };
                }
                Guid download = client.Download(tag);

                Assert.Equal(new object[] { tag, download, OperationStatus.Successful }, downloads.WaitFor()[0]);
                // Download copies the instance data, Range "0-20", into the parameters the host
                // keeps for the device.
                Assert.Equal("0-20", Service.DeviceParameters(tag)["Range"]);
                client.CancelDownload(download);
                Assert.True(Service.Transaction(download).CancelRequested);
            }
        }

        [Fact]
        public void GetDeviceStatus_RaisesStatus_DeviceNoticesAndPrintedReportsAreRaisedByTheClientOfTheirSessionOnly()
        {
            string tag = Describe("Range", "0-100").UniqueDeviceTag;
            // Two sessions with a client each show which client raises a notice addressed to one
            // session.
            using (ClientSession session = new ClientSession(mHost))
            using (ClientSession other = new ClientSession(mHost))
            using (FADeviceServicesClient client = Open(session))
            using (FADeviceServicesClient otherClient = Open(other))
            {
                Recorder statusRead = new Recorder();
                Recorder statusChanged = new Recorder();
                Recorder otherStatusChanged = new Recorder();
                Recorder functionsChanged = new Recorder();
                Recorder parameters = new Recorder();
                Recorder printed = new Recorder();
                Recorder otherPrinted = new Recorder();
                client.GenerateReportNotificationEvent += (t, tx, report, status) => printed.Add(t, report);
                otherClient.GenerateReportNotificationEvent += (t, tx, report, status) => otherPrinted.Add(t, report);
                client.DeviceStatusNotificationEvent += (t, tx, deviceStatus, status) => statusRead.Add(t, tx, deviceStatus.StatusText, status.Status);
                client.DeviceStatusChangedEvent += (t, deviceStatus) => statusChanged.Add(t, deviceStatus.StatusText);
                otherClient.DeviceStatusChangedEvent += (t, deviceStatus) => otherStatusChanged.Add(t, deviceStatus.StatusText);
                client.FunctionChangedEvent += (t, functions) => functionsChanged.Add(t, functions);
                client.OnParameterChangeEvent += (t, parameter) => parameters.Add(t, parameter);

                Guid transactionId = client.GetDeviceStatus(tag);

                // A status read raises the status text "Online" under the transaction id that
                // GetDeviceStatus returned.
                Assert.Equal(new object[] { tag, transactionId, "Online", OperationStatus.Successful }, statusRead.WaitFor()[0]);

                // Both clients receive every notice, one after another: when the other client
                // raises the notice meant for it, it has dropped the one before.
                Service.ChangeDeviceStatus(session.SessionId, tag, "Failure");
                Assert.Equal(new object[] { tag, "Failure" }, Assert.Single(statusChanged.WaitFor()));
                // This notice is addressed to the second session, so only otherClient's recorder
                // receives an entry.
                Service.ChangeDeviceStatus(other.SessionId, tag, "Maintenance required");
                Assert.Equal(new object[] { tag, "Maintenance required" }, Assert.Single(otherStatusChanged.WaitFor()));
                Service.Print(session.SessionId, tag, new ExecutableFunction { FunctionId = 1, Label = "Identify" });
                Assert.Contains("Report of Identify", (string)Assert.Single(printed.WaitFor())[1]);
                // Printed reports are routed the same way: each client receives only the report
                // printed for its own session.
                Service.Print(other.SessionId, tag, new ExecutableFunction { FunctionId = 2, Label = "Reset" });
                Assert.Contains("Report of Reset", (string)Assert.Single(otherPrinted.WaitFor())[1]);

                // The new function is appended to the device's list and the changed list is raised
                // whole, so the last label is "Calibrate".
                Service.AddFunction(session.SessionId, tag, "Calibrate");
                object[] call = functionsChanged.WaitFor()[0];
                Assert.Equal(tag, call[0]);
                Assert.Equal("Calibrate", ((FunctionInfo)call[1]).Functions.Last().Label);

                Service.ChangeDeviceParameter(session.SessionId, tag, "Range", "0-10");
                // A parameter change notice carries the tag and the parameter name, not the new
                // value.
                Assert.Equal(new object[] { tag, "Range" }, parameters.WaitFor()[0]);
            }
        }

        [Fact]
        public void CompareOfflineData_BothOverloads_RaiseResults_CompareOnlineData_ComparesWithDevice_CancelCompareFails()
        {
            string tag = Describe("Range", "0-100", "Unit", "degC").UniqueDeviceTag;
            FAInstanceDataInfo data = new FAInstanceDataInfo { Parameters = new Dictionary<string, string> { { "Range", "0-100" }, { "Unit", "degC" } } };
            // A stored copy under key "db-1" differs from the device only in Unit, which is "K"
            // instead of "degC".
            Service.StoreData(tag, "db-1", new FAInstanceDataInfo { Parameters = new Dictionary<string, string> { { "Range", "0-100" }, { "Unit", "K" } } });
            using (ClientSession session = new ClientSession(mHost))
            using (FADeviceServicesClient client = Open(session))
            {
                Recorder compared = new Recorder();
                client.CompareResponseReceived += (key, t, tx, result, status) => compared.Add(key, t, tx, result, status.Status);

                // The overload without a key raises the result with a null key; data equal to the
                // instance data compares equal.
                Guid withInstanceData = client.CompareOfflineData(tag, data);
                object[] call = compared.WaitFor()[0];
                Assert.Equal(new object[] { null, tag, withInstanceData }, call.Take(3));
                Assert.True(((ComparisonResult)call[3]).IsEqual);
                Assert.Equal(OperationStatus.Successful, call[4]);

                Guid withStored = client.CompareOfflineData(tag, data, "db-1");
                call = compared.WaitFor(2)[1];
                Assert.Equal(new object[] { "db-1", tag, withStored }, call.Take(3));
                // Differences read "name: 'held' held, 'compared' compared": the stored "K" is
                // held and the passed "degC" is compared.
                Assert.Equal(new[] { "Unit: 'K' held, 'degC' compared" }, ((ComparisonResult)call[3]).Differences);
                Assert.Equal(OperationStatus.Successful, call[4]);

                Service.ChangeDeviceParameter(session.SessionId, tag, "Unit", "degF");
                // An online compare holds the instance data "degC" against the device value "degF"
                // set just above.
                Guid online = client.CompareOnlineData(tag);
                call = compared.WaitFor(3)[2];
                Assert.Equal(new object[] { null, tag, online }, call.Take(3));
                Assert.Equal(new[] { "Unit: 'degC' held, 'degF' compared" }, ((ComparisonResult)call[3]).Differences);
                Assert.Equal(OperationStatus.Successful, call[4]);
                // Cancelling a compare that has already finished throws a cancel-failed fault.
                Assert.Throws<FaultException<FAOperationCancelFailedFault>>(() => client.CancelCompare(online));
            }
        }
    }
}
