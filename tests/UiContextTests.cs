/*
 * Drives the DTM UI context service through a WCF Client. Each test loads a device under a random
 * tag, lists its functions, shows UI functions modally or non-modally, or runs and cancels
 * commands. It then checks the callback arguments recorded by Client.Callbacks and the controls
 * that PluginHost keeps by plugin id. Display is the shared step for showing a UI function: it
 * returns the invoke id, which the later status, load and close calls use, while the plugin id
 * names the hosted control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using FA.Fdt1DtmContextManagement.DtmUiManager;
using FAService;
using FAService.FaultContracts;
using FAService.FDT1Services;
using Fdt.Dtm.Functions;
using Xunit;

namespace Fdt1DtmHost.Tests
{
    public class UiContextTests
    {
        /// <summary>
        /// Each test uses a fresh tag so that devices loaded by different tests on the shared host
        /// do not meet.
        /// </summary>
        private static string NewTag()
        {
            return "ui-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The display callback arguments are tag, plugin id, executable function, invoke id and
        /// label. The label is asserted to be "Parameterize", so this helper only fits that
        /// function.
        /// </summary>
        private static Guid Display(Client client, IDtmUiContextFunctionsServices ui, string tag, FunctionItem function, bool isModal, out Guid pluginId)
        {
            pluginId = Guid.NewGuid();
            // The out parameter is copied to a local because C# lambdas cannot capture out
            // parameters.
            Guid plugin = pluginId;
            ui.ExecuteFunction(tag, pluginId, function, isModal);
            object[] shown = client.Callbacks.WaitFor(isModal ? "OnDisplayModalUiFunctionEvent" : "OnDisplayNonModalUiFunctionEvent", a => (Guid)a[1] == plugin);
            Assert.Equal(tag, shown[0]);
            Assert.Equal(function.FunctionId, ((ExecutableFunction)shown[2]).FunctionId);
            Assert.Equal("Parameterize", shown[4]);
            return (Guid)shown[3];
        }

        [Fact]
        public void UiFunctionsAndCommandsRunThroughTheDtmContext()
        {
            using (var client = new Client())
            {
                var ui = client.Open<IDtmUiContextFunctionsServices>("DtmUiContextFunctionsServices");
                ui.Initialize(client.SessionId);
                client.Open<IFADeviceServices>("FADeviceServices").Initialize(client.SessionId);
                string tag = NewTag();
                var devices = client.LoadDevice(tag);

                FunctionInfo functions = ui.GetFunctions(tag, false);
                // Before connecting, the device offers two functions whether or not the flag is
                // set. After BeginConnect further down, the list grows to four.
                Assert.Equal(new[] { "Parameterize", "Print" }, functions.Functions.Select(f => f.Label));
                Assert.Equal(2, ui.GetFunctions(tag, true).Functions.Count);
                FunctionItem parameterize = ui.GetDefaultFunctionItem(tag, false, false);
                Assert.IsType<UiFunction>(parameterize);
                FunctionItem print = ui.GetFunctionItemByFunctionId(tag, functions.Functions[1].FunctionId);
                Assert.Equal("Print", print.Label);

                Guid pluginId;
                Guid invokeId = Display(client, ui, tag, parameterize, false, out pluginId);
                // The control's ProgId is the device DTM's prog id followed by the function label.
                // The flow device test below gives the same pattern with another DTM.
                Assert.Equal("Acme.PressureDtm.Parameterize", ((DtmUiControl)PluginHost.Instance.Controls[pluginId]).ProgId);
                Assert.Equal("Parameterize", ui.GetFunctionItem(tag, invokeId).Label);
                // The count is 1 while the non-modal UI is open and drops back to 0 once
                // CloseUiFunction has raised the close event.
                Assert.Equal(1, ui.GetExecutedFunctionCount(tag));
                Assert.Equal("Instance data", ui.GetDataSourceStatusItem(tag, invokeId).Value);
                Assert.Equal("NonModal", ui.GetServiceModeStatusItem(tag, invokeId).Value);
                Assert.Equal("Parameterize opening", ui.GetParameterSummaryStatusItem(tag, invokeId).Value);
                // Reporting the control as loaded changes the parameter summary from "opening" to
                // "loaded", which arrives through OnUiStateChangedEvent.
                ui.OnControlLoaded(tag, invokeId);
                client.Callbacks.WaitFor("OnUiStateChangedEvent", a => (string)a[0] == tag && ((FA.FAStatusItem)a[1]).Value == "Parameterize loaded");
                ui.CloseUiFunction(tag, invokeId);
                client.Callbacks.WaitFor("OnCloseNonModalUiFunctionEvent", a => (Guid)a[1] == invokeId);
                Assert.Equal(0, ui.GetExecutedFunctionCount(tag));

                Guid modalInvokeId = Display(client, ui, tag, parameterize, true, out pluginId);
                Assert.Equal("Modal", ui.GetServiceModeStatusItem(tag, modalInvokeId).Value);
                ui.CloseUiFunction(tag, modalInvokeId);
                client.Callbacks.WaitFor("OnCloseModalUiFunctionEvent", a => (Guid)a[1] == modalInvokeId);

                // Print is a command, not a UI function. It shows no UI and reports start and
                // finish events instead. Argument 1 is the command id, argument 2 is the
                // FunctionResult, and the document ready event follows with a file that contains
                // the label text.
                ui.ExecuteFunction(tag, Guid.NewGuid(), print, false);
                Guid printing = (Guid)client.Callbacks.WaitFor("OnExecuteCommandStartedEvent", a => (string)a[0] == tag)[1];
                Assert.True(((FunctionResult)client.Callbacks.WaitFor("OnExecuteCommandFinishedEvent", a => (Guid)a[1] == printing)[2]).Succeeded);
                var document = (Uri)client.Callbacks.WaitFor("OnDocumentReadyEvent", a => (string)a[0] == tag)[1];
                Assert.Contains("Label of " + tag, File.ReadAllText(document.LocalPath));

                // The Begin and End pair makes the connect synchronous. Connecting changes the
                // function list, which the host announces with four functions.
                devices.EndConnect(devices.BeginConnect(client.SessionId, tag, null, null));
                client.Callbacks.WaitFor("OnFunctionChangedEvent", a => (string)a[0] == tag && ((FunctionInfo)a[1]).Functions.Count == 4);
                FunctionItem upload = ui.GetFunctions(tag, true).Functions.Single(f => f.Label == "Upload");
                // The cancel request goes through a second channel of the same service.
                var canceller = client.Open<IDtmUiContextFunctionsServices>("DtmUiContextFunctionsServices");
                ui.ExecuteFunction(tag, Guid.NewGuid(), upload, false);
                // The print start event is still recorded, so the predicate skips its command id
                // to pick the upload command.
                Guid uploading = (Guid)client.Callbacks.WaitFor("OnExecuteCommandStartedEvent", a => (Guid)a[1] != printing)[1];
                canceller.CancelExecuteCommand(tag, uploading);
                // A cancelled command still finishes, but with Succeeded false.
                Assert.False(((FunctionResult)client.Callbacks.WaitFor("OnExecuteCommandFinishedEvent", a => (Guid)a[1] == uploading)[2]).Succeeded);
            }
        }

        [Fact]
        public void ControlNamesTheProgIdOfEachDevicesDtm()
        {
            using (var client = new Client())
            {
                var ui = client.Open<IDtmUiContextFunctionsServices>("DtmUiContextFunctionsServices");
                ui.Initialize(client.SessionId);
                string flow = NewTag();
                // The second argument picks a different DTM for this device, so the control's
                // ProgId must follow that device's DTM.
                client.LoadDevice(flow, "Acme.FlowDtm");
                Guid pluginId;
                Display(client, ui, flow, ui.GetDefaultFunctionItem(flow, false, false), false, out pluginId);
                Assert.Equal("Acme.FlowDtm.Parameterize", ((DtmUiControl)PluginHost.Instance.Controls[pluginId]).ProgId);
            }
        }

        [Fact]
        public void DisplayReachesItsOwnPluginAfterAFailedExecutionAndACommand()
        {
            using (var client = new Client())
            {
                var ui = client.Open<IDtmUiContextFunctionsServices>("DtmUiContextFunctionsServices");
                ui.Initialize(client.SessionId);
                client.Open<IFADeviceServices>("FADeviceServices").Initialize(client.SessionId);
                string tag = NewTag();
                client.LoadDevice(tag);
                FunctionItem parameterize = ui.GetDefaultFunctionItem(tag, false, false);
                Guid lost = Guid.NewGuid();
                // Executing on an unknown tag faults, and the plugin id used there must never
                // receive a control, as the last assertion checks.
                Assert.Throws<FaultException<FAOperationFault>>(() => ui.ExecuteFunction(NewTag(), lost, parameterize, false));
                // A command sent as an executable function shows no UI, so its display handler stays subscribed.
                int print = ui.GetFunctions(tag, true).Functions.Single(f => f.Label == "Print").FunctionId;
                // The command is sent as a plain ExecutableFunction built from its id, not as the
                // item returned by GetFunctions.
                ui.ExecuteFunction(tag, Guid.NewGuid(), new ExecutableFunction { FunctionId = print, Label = "Print" }, false);

                Guid pluginId;
                Display(client, ui, tag, parameterize, false, out pluginId);
                Assert.False(PluginHost.Instance.Controls.ContainsKey(lost));
            }
        }

        [Fact]
        public void CommandFinishesWhenTheDeviceServicesClientHasGone()
        {
            using (var client = new Client())
            {
                var ui = client.Open<IDtmUiContextFunctionsServices>("DtmUiContextFunctionsServices");
                ui.Initialize(client.SessionId);
                // The device-services client is initialized and then gone. The Print command must
                // still report a finish, with a null result.
                Client.Ended<IFADeviceServices>("FADeviceServices", ended => ended.Initialize(client.SessionId));
                string tag = NewTag();
                client.LoadDevice(tag);
                ui.ExecuteFunction(tag, Guid.NewGuid(), ui.GetFunctions(tag, false).Functions.Single(f => f.Label == "Print"), false);
                Guid printing = (Guid)client.Callbacks.WaitFor("OnExecuteCommandStartedEvent", a => (string)a[0] == tag)[1];
                Assert.Null(client.Callbacks.WaitFor("OnExecuteCommandFinishedEvent", a => (Guid)a[1] == printing)[2]);
            }
        }

        [Fact]
        public void DeviceWithoutDtmContextFaults()
        {
            using (var client = new Client())
            {
                var ui = client.Open<IDtmUiContextFunctionsServices>("DtmUiContextFunctionsServices");
                ui.Initialize(client.SessionId);
                var fault = Assert.Throws<FaultException<FAOperationFault>>(() => ui.GetFunctions(NewTag(), false));
                // An unknown tag yields an operation fault whose error type is Actual.
                Assert.Equal(FA.ErrorType.Actual, fault.Detail.ErrorInfo.ErrorType);
            }
        }

        [Fact]
        public void PresentationViewShowsWhatTheDeviceAsksOfTheFrame()
        {
            using (var client = new Client())
            {
                // A presentation-view client that has already ended is registered before the live
                // one. The log check on Upload expects no error from forwarding to it.
                Client.Ended<IFAPresentationViewServices>("FAPresentationViewServices", ended => ended.Initialize(client.SessionId, true));
                client.Open<IFAPresentationViewServices>("FAPresentationViewServices").Initialize(client.SessionId, true);
                string tag = NewTag();
                var devices = client.LoadDevice(tag);
                var services = client.Open<IFADeviceServices>("FADeviceServices");
                services.Initialize(client.SessionId);
                devices.EndConnect(devices.BeginConnect(client.SessionId, tag, null, null));
                // The helper looks up the function id by label on each call and runs the command
                // synchronously with a new invoke id.
                Func<string, object, FunctionResult> run = (label, input) => services.EndExecuteCommand(services.BeginExecuteCommand(client.SessionId, tag,
                    services.GetFunctionInfos(client.SessionId, tag).Functions.Single(f => f.Label == label).FunctionId, input, Guid.NewGuid(), null, null));

                Assert.DoesNotContain("[Error] FA.ServiceClients", Client.HostLog(() => run("Upload", null)));
                client.Callbacks.WaitFor("ShowProgress", a => (string)a[0] == tag);
                // ProgressId is the id from ShowProgress, and the wait ends when that progress
                // reports 100 percent.
                client.Callbacks.WaitFor("UpdateProgress", a => (Guid)a[0] == client.Callbacks.ProgressId && ((FA.FAProgressInfo)a[1]).Percent == 100);

                // Answering No to the device's message box makes Download fail without any
                // OnParameterChanged callback.
                client.Callbacks.MessageBoxAnswer = MessageBoxResult.No;
                Assert.False(run("Download", new Dictionary<string, string> { { "Unit", "psi" } }).Succeeded);
                client.Callbacks.WaitFor("ShowMessageBox", a => (string)a[0] == tag);
                Assert.Equal(0, client.Callbacks.Count("OnParameterChanged"));

                // The "Modal" input asks the frame for a modal UI. Without input, the frame opens
                // a non-modal one, which disconnecting then closes.
                Assert.True(run("Parameterize", new Dictionary<string, string> { { "Modal", "true" } }).Succeeded);
                client.Callbacks.WaitFor("OpenDtmUiModal", a => (string)a[0] == tag);

                run("Parameterize", null);
                client.Callbacks.WaitFor("OpenDtmUi", a => (string)a[0] == tag && ((UiFunction)a[1]).Label == "Parameterize");
                devices.EndDisconnect(devices.BeginDisconnect(client.SessionId, tag, null, null));
                client.Callbacks.WaitFor("CloseDtmUi", a => (string)a[0] == tag);
            }
        }
    }
}
