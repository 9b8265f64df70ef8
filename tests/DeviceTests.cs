/*
 * Exercises device instances and device services through a Client against the in-process host. The
 * lifecycle test loads, reloads, connects, disconnects and unloads a device, checking the events
 * each step raises. Other tests cover the faults for an unprepared load and for a device without a
 * type, and the functions offered offline and online. Each test makes a fresh tag with NewTag, so
 * device contexts left in the shared host by earlier tests are not reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FA.FdtFacilitation;
using FAService;
using FAService.FaultContracts;
using Fdt.Common.DataTypes;
using Fdt.Dtm;
using Fdt.Dtm.Functions;
using Xunit;

namespace Fdt1DtmHost.Tests
{
    public class DeviceTests
    {
        private static string NewTag()
        {
            // Gives "dev-" followed by the first eight hex digits of a new GUID in "N" form.
            return "dev-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void DeviceInstanceLifecycleReachesTheClient()
        {
            using (var client = new Client())
            {
                // Another channel initializes device management with this session and closes
                // before the device loads. It must add no second event delivery.
                Client.Ended<IFADevInstanceMgmt>("FADevInstanceMgmt", ended => ended.Initialize(client.SessionId));
                string tag = NewTag();
                var devices = client.LoadDevice(tag);
                // LoadDevice already initialized this proxy; this repeat Initialize is the
                // duplicate the event count below guards against.
                devices.Initialize(client.SessionId);
                // The host's context manager can be read directly because the plug-in runs in this
                // process.
                Assert.NotNull(Fdt1DtmHostEnvironment.Instance.DtmContextManager.GetDtmContext(tag));
                Assert.Equal("PT-100", devices.GetTypeInfo(client.SessionId, tag).TypeId);
                Assert.Equal("Acme.PressureDtm", devices.EndGetDtmContextInfo(devices.BeginGetDtmContextInfo(client.SessionId, tag, Client.PressureType, null, null)).ProgId);

                // Reloading with a different DTM info replaces the prog id reported for the tag,
                // which the next query confirms.
                devices.EndReloadInstance(devices.BeginReloadInstance(client.SessionId, tag, new FAInstanceDataInfo(), new FADtmInfo { ProgId = "Acme.PressureDtm2" }, null, null));
                Assert.Equal("Acme.PressureDtm2", devices.EndGetDtmContextInfo(devices.BeginGetDtmContextInfo(client.SessionId, tag, Client.PressureType, null, null)).ProgId);

                // Connect runs inside HostLog so errors the host logs while forwarding the
                // resulting events are captured.
                string log = Client.HostLog(() => devices.EndConnect(devices.BeginConnect(client.SessionId, tag, null, null)));
                // Each WaitFor only needs its event to have arrived; the four calls do not check
                // the order between them.
                client.Callbacks.WaitFor("OnCommunicationInProgress", a => (string)a[0] == tag && (bool)a[1]);
                client.Callbacks.WaitFor("OnCommunicationLinkStatusChanged", a => (string)a[0] == tag && (bool)a[1]);
                client.Callbacks.WaitFor("OnPresentationStateChanged", a => (string)a[0] == tag && (OnlineState)a[1] == OnlineState.Online);
                client.Callbacks.WaitFor("OnCommunicationInProgress", a => (string)a[0] == tag && !(bool)a[1]);

                // Disconnect must bring the link status to false and the presentation state to
                // Offline.
                devices.EndDisconnect(devices.BeginDisconnect(client.SessionId, tag, null, null));
                client.Callbacks.WaitFor("OnCommunicationLinkStatusChanged", a => (string)a[0] == tag && !(bool)a[1]);
                client.Callbacks.WaitFor("OnPresentationStateChanged", a => (string)a[0] == tag && (OnlineState)a[1] == OnlineState.Offline);
                // Each event once, for the live session only: a second Initialize and an ended session add no handler.
                Assert.Equal(2, client.Callbacks.Count("OnCommunicationLinkStatusChanged"));
                // Checks that the captured host log holds no error entry from FA.ServiceClients.
                Assert.DoesNotContain("[Error] FA.ServiceClients", log);

                devices.EndUnloadInstance(devices.BeginUnloadInstance(client.SessionId, tag, null, null));
                // Unloading removes the tag's DTM context from the host.
                Assert.Null(Fdt1DtmHostEnvironment.Instance.DtmContextManager.GetDtmContext(tag));
            }
        }

        [Fact]
        public void FaultsCarryTheEnvironmentsErrorOrTheDefaultStrings()
        {
            using (var client = new Client())
            {
                // No LoadDevice here, so the new tag is never prepared before the first load.
                var devices = client.Open<IFADevInstanceMgmt>("FADevInstanceMgmt");
                devices.Initialize(client.SessionId);
                string tag = NewTag();
                // Loading a tag that was never prepared faults with a message saying so and
                // creates no context.
                var notPrepared = Assert.Throws<FaultException<FAOperationFault>>(() => devices.EndLoadInstance(devices.BeginLoadInstance(client.SessionId, tag, null, null)));
                Assert.Contains("was not prepared", notPrepared.Detail.ErrorInfo.Description);
                Assert.Null(Fdt1DtmHostEnvironment.Instance.DtmContextManager.GetDtmContext(tag));

                // A device prepared without a type makes GetTypeInfo fail unexpectedly.
                devices.EndCheckAndPrepareLoad(devices.BeginCheckAndPrepareLoad(client.SessionId, tag, tag, new FADevicePathInfo(), null, new FADtmInfo(), new FAInstanceConfig(), new FAInstanceDataInfo(), null, null));
                // Loading succeeds even with a null device type; the failure appears only when
                // GetTypeInfo is called.
                devices.EndLoadInstance(devices.BeginLoadInstance(client.SessionId, tag, null, null));
                var unexpected = Assert.Throws<FaultException<FAOperationFault>>(() => devices.GetTypeInfo(client.SessionId, tag));
                // An unexpected error yields the default description id and text, plus the session
                // id of the failing call.
                Assert.Equal("ID_DEFAULT_EXCEPTION_DESC", unexpected.Detail.ErrorInfo.DescriptionId);
                Assert.Equal("An unexpected error occurred in the DTM host.", unexpected.Detail.ErrorInfo.Description);
                Assert.Equal(client.SessionId, unexpected.Detail.SessionId);
            }
        }

        [Fact]
        public void DeviceServicesRunCommandsAndReportDeviceEvents()
        {
            using (var client = new Client())
            {
                string tag = NewTag();
                // The loaded device starts offline with two functions; once connected, it offers
                // four.
                var devices = client.LoadDevice(tag);
                var services = client.Open<IFADeviceServices>("FADeviceServices");
                services.Initialize(client.SessionId);
                client.Open<IFAPresentationViewServices>("FAPresentationViewServices").Initialize(client.SessionId, true);
                Func<FunctionInfo, string[]> labels = info => info.Functions.Select(f => f.Label).ToArray();
                Assert.Equal(new[] { "Parameterize", "Print" }, labels(services.GetFunctionInfos(client.SessionId, tag)));

                devices.EndConnect(devices.BeginConnect(client.SessionId, tag, null, null));
                client.Callbacks.WaitFor("OnDeviceStatusChanged", a => (string)a[0] == tag && (DeviceStatus)a[1] == DeviceStatus.Connected);
                // Waits for the function-change event listing four functions before querying, so
                // the online list is in place.
                client.Callbacks.WaitFor("OnFunctionChanged", a => (string)a[0] == tag && ((FunctionInfo)a[1]).Functions.Count == 4);
                FunctionInfo online = services.GetFunctionInfos(client.SessionId, tag);
                Assert.Equal(new[] { "Parameterize", "Upload", "Download", "Print" }, labels(online));
                // Function ids are looked up by label from the online list instead of being
                // assumed.
                Func<string, int> id = label => online.Functions.Single(f => f.Label == label).FunctionId;

                FunctionResult upload = services.EndExecuteCommand(services.BeginExecuteCommand(client.SessionId, tag, id("Upload"), null, Guid.NewGuid(), null, null));
                Assert.True(upload.Succeeded);
                // Upload returns the parameters given at load time, including Unit set to bar.
                Assert.Equal("bar", upload.Parameters["Unit"]);
                // The progress events must reach 100 percent for this tag.
                client.Callbacks.WaitFor("OnProgress", a => (string)a[0] == tag && ((FA.FAProgressInfo)a[1]).Percent == 100);

                // Downloading Unit as psi must raise a parameter change for Unit and mark the
                // instance data Modified.
                var input = new Dictionary<string, string> { { "Unit", "psi" } };
                Assert.True(services.EndExecuteCommand(services.BeginExecuteCommand(client.SessionId, tag, id("Download"), input, Guid.NewGuid(), null, null)).Succeeded);
                client.Callbacks.WaitFor("OnParameterChanged", a => (string)a[0] == tag && (string)a[1] == "Unit");
                client.Callbacks.WaitFor("OnInstanceDataStateChanged", a => (string)a[0] == tag && (InstanceDataState)a[1] == InstanceDataState.Modified);

                // The cancel goes over a second channel, using the transaction id passed to
                // BeginExecuteCommand while that call is still pending.
                var canceller = client.Open<IFADeviceServices>("FADeviceServices");
                Guid running = Guid.NewGuid();
                IAsyncResult cancelled = services.BeginExecuteCommand(client.SessionId, tag, id("Upload"), null, running, null, null);
                canceller.CancelExecuteCommand(running);
                // A cancelled command ends normally with Succeeded false rather than a fault.
                Assert.False(services.EndExecuteCommand(cancelled).Succeeded);

                services.EndExecuteCommand(services.BeginExecuteCommand(client.SessionId, tag, id("Print"), null, Guid.NewGuid(), null, null));
                // The printed report reflects the value written by the earlier Download.
                client.Callbacks.WaitFor("OnPrint", a => (string)a[0] == tag && ((string)a[1]).Contains("Unit = psi"));
            }
        }
    }
}
