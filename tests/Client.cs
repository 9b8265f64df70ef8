/*
 * Drives the DTM host's WCF services over named pipes from inside the test process. PluginHost is
 * a singleton that initializes the process plug-in once with a fixed host id and keeps any UI
 * controls the plug-in hands back. Client opens one duplex channel factory per service call, and
 * all of them share one Callbacks object. It can register a session first so later Initialize
 * calls can pass SessionId, and Dispose closes every factory. Callbacks records each host callback
 * under a lock and wakes waiters, so tests can block in WaitFor until an asynchronous event
 * arrives; the assembly attribute runs the tests one at a time against this shared host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Windows;
using FA;
using FA.CommonUtil;
using FAService;
using FAService.Configuration;
using FAService.DtmMessageBox;
using FAService.FDT1Services;
using Fdt.Common.DataTypes;
using Fdt.Dtm.DataAccess;
using Fdt.Dtm.Functions;
using Fdt1DtmHost;
using Logging;
using Welbetor.Utility.ProcessPluginExtension;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fdt1DtmHost.Tests
{
    /// <summary>The program that loads the plug-in: it records the controls it is handed.</summary>
    public class PluginHost : IUiPluginHandler
    {
        /// <summary>
        /// The plug-in is initialized with this name, and Open uses it as the default host part of
        /// every endpoint address. Channels reach the plug-in's endpoints only while the two agree.
        /// </summary>
        public const string HostId = "fdt1-tests";
        /// <summary>
        /// Created on first use of the class; its constructor initializes the plug-in, so the first
        /// Client constructed brings the host up.
        /// </summary>
        public static readonly PluginHost Instance = new PluginHost();
        /// <summary>
        /// Keyed by UI plug-in id; SetUserControl locks this dictionary while writing, so readers
        /// should lock it too.
        /// </summary>
        public readonly Dictionary<Guid, object> Controls = new Dictionary<Guid, object>();
        public readonly DtmProcessPluginExtension Plugin = new DtmProcessPluginExtension();

        private PluginHost()
        {
            // Passing this makes the singleton the handler that receives the controls the plug-in
            // creates.
            Plugin.Initialize(this, HostId);
        }

        public void SetUserControl(Guid uiPluginId, object control)
        {
            // The indexer overwrites, so a second control for the same plug-in id replaces the
            // first.
            lock (Controls) { Controls[uiPluginId] = control; }
        }
    }

    /// <summary>A client of the host: one factory per proxy, closed at the end.</summary>
    public class Client : IDisposable
    {
        /// <summary>
        /// Every factory Open creates, kept so Dispose can close them; the proxies themselves are
        /// not tracked.
        /// </summary>
        private readonly List<ICommunicationObject> factories = new List<ICommunicationObject>();
        /// <summary>
        /// One instance for all channels of this client, so events from any service land in one
        /// record.
        /// </summary>
        public readonly Callbacks Callbacks = new Callbacks();
        /// <summary>
        /// Stays Guid.Empty when the client is built with register set to false.
        /// </summary>
        public Guid SessionId;

        public Client(bool register = true)
        {
            // Reading Instance forces plug-in initialization before any channel is opened.
            var host = PluginHost.Instance;
            if (register)
            {
                // Passed by ref to Register; the value the host writes back is not used.
                int interval = 0;
                // Registration uses its own FASession channel, which is kept in factories and
                // closed with the rest on Dispose.
                SessionId = Open<IFASession>("FASession").Register(new FAUserInfo { UserName = "tester" }, new FAClientAppInfo { Name = "tests" }, new AdditionalInfo(), ref interval);
            }
        }

        /// <summary>
        /// Each call builds a new factory and channel, so opening the same service twice gives two
        /// independent proxies, which the cancel tests rely on. The binding comes from the config
        /// helper and the address from localhost, hostId and the service name.
        /// </summary>
        public T Open<T>(string service, string hostId = PluginHost.HostId)
        {
            NetNamedPipeBinding binding;
            WCFConfigHelper.GetNetPipeBinding(out binding);
            var factory = new DuplexChannelFactory<T>(new InstanceContext(Callbacks), binding, WCFConfigHelper.GetEndPointAddress(BindingType.NetPipeBinding, "localhost", hostId, service));
            foreach (OperationDescription operation in factory.Endpoint.Contract.Operations)
            {
                // Mono's formatter drops the known types of a non-async operation: hand them in through the serializer.
                var serializer = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                // Removing the stock behaviour first leaves KnownTypesSerializer as the only
                // serializer behaviour on the operation.
                operation.Behaviors.Remove(serializer);
                operation.Behaviors.Add(new KnownTypesSerializer(operation));
            }
            // Stored before the channel is created and opened, so a failing Open still leaves the
            // factory for Dispose to close or abort.
            factories.Add(factory);
            T proxy = factory.CreateChannel();
            ((ICommunicationObject)proxy).Open();
            return proxy;
        }

        /// <summary>
        /// Shared so tests can compare against the type LoadDevice prepares and query records by
        /// it.
        /// </summary>
        public static readonly FADeviceTypeInfo PressureType = new FADeviceTypeInfo { TypeId = "PT-100", Name = "Pressure transmitter" };

        /// <summary>Prepares and loads a device instance with three parameters; answers the proxy it used.</summary>
        public IFADevInstanceMgmt LoadDevice(string tag, string dtmProgId = "Acme.PressureDtm")
        {
            // The DTM context created by the load keeps the UI context client's callback.
            Open<IDtmUiContextFunctionsServices>("DtmUiContextFunctionsServices").Initialize(SessionId);
            // Device management is initialized with the session before the prepare and load calls
            // that use it.
            var devices = Open<IFADevInstanceMgmt>("FADevInstanceMgmt");
            devices.Initialize(SessionId);
            // Three entries; DeviceTests later reads Unit back as "bar" from an Upload command.
            var parameters = new Dictionary<string, string> { { "Range", "0-10" }, { "Unit", "bar" }, { "Damping", "0.5" } };
            // Each Begin is passed straight to its End, which blocks until the host finishes, so
            // the pair acts as a synchronous call. Prepare must come before load, because loading
            // an unprepared tag faults.
            devices.EndCheckAndPrepareLoad(devices.BeginCheckAndPrepareLoad(SessionId, tag, "Label of " + tag, new FADevicePathInfo(), PressureType,
                new FADtmInfo { ProgId = dtmProgId }, new FAInstanceConfig(), new FAInstanceDataInfo { Parameters = parameters }, null, null));
            devices.EndLoadInstance(devices.BeginLoadInstance(SessionId, tag, null, null));
            // The returned proxy is already initialized with this client's session.
            return devices;
        }

        /// <summary>A session of another client that initializes the service, then ends.</summary>
        public static void Ended<T>(string service, Action<T> initialize)
        {
            // The helper client registers no session of its own. The using closes its channel once
            // initialize returns, leaving the host with an Initialize from a channel that no
            // longer exists.
            using (var gone = new Client(register: false))
            {
                initialize(gone.Open<T>(service));
            }
        }

        /// <summary>What the host logs (its Logger writes to Trace) while the action runs.</summary>
        public static string HostLog(Action action)
        {
            // Only Trace output written in this process is captured, which covers the host because
            // the plug-in runs in process.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            // The finally removes the listener even if the action throws. In that case the
            // exception propagates and no log is returned.
            try { action(); }
            finally { Trace.Listeners.Remove(listener); }
            return log.ToString();
        }

        public void Dispose()
        {
            foreach (var factory in factories)
            {
                // A failed Close falls back to Abort, so one faulted factory does not stop the
                // remaining ones from being closed.
                try { factory.Close(); } catch (Exception) { factory.Abort(); }
            }
        }
    }

    /// <summary>
    /// Adds the operation's own KnownTypes to the list WCF hands to each serializer it creates for
    /// that operation.
    /// </summary>
    public class KnownTypesSerializer : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription operation;

        public KnownTypesSerializer(OperationDescription operation) : base(operation)
        {
            this.operation = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            // Union drops duplicates: if knownTypes holds A and the operation lists A and B, the
            // serializer gets A and B.
            return base.CreateSerializer(type, name, ns, knownTypes.Union(operation.KnownTypes).ToList());
        }
    }

    /// <summary>Every callback the host makes, recorded by name with its arguments.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Callbacks : IFASessionCallback, IFADevInstanceMgmtCallback, IFADeviceServicesCallback, IFAPresentationViewServicesCallback,
        IDtmUiContextFunctionsServicesCallback, IFAEngineeringServicesCallback, IFADataAcquisitionCallback, IFALoggerServiceCallback, IFANetworkScanServiceCallback
    {
        /// <summary>
        /// Every callback in arrival order. It is never cleared, so WaitFor can match an event
        /// recorded before it was called, and Count spans the client's whole life.
        /// </summary>
        private readonly List<KeyValuePair<string, object[]>> calls = new List<KeyValuePair<string, object[]>>();
        /// <summary>
        /// Returned to the host by every ShowMessageBox; a test can change it before triggering a
        /// prompt.
        /// </summary>
        public MessageBoxResult MessageBoxAnswer = MessageBoxResult.Yes;
        /// <summary>
        /// Returned to the host by every OpenDtmUiModal.
        /// </summary>
        public bool ModalAnswer = true;
        /// <summary>
        /// Fixed per instance, so every ShowProgress call hands the host the same id.
        /// </summary>
        public Guid ProgressId = Guid.NewGuid();

        private void Record(string name, params object[] args)
        {
            // PulseAll inside the lock wakes every WaitFor blocked on calls so each rechecks the
            // list.
            lock (calls) { calls.Add(new KeyValuePair<string, object[]>(name, args)); Monitor.PulseAll(calls); }
        }

        /// <summary>The arguments of the first call of that name that matches, waiting for it a while.</summary>
        public object[] WaitFor(string name, Func<object[], bool> match = null)
        {
            // The 20-second deadline is measured once, from the start of the call.
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            lock (calls)
            {
                while (true)
                {
                    // Always returns the earliest match, so repeating a WaitFor with the same
                    // predicate finds the same entry again rather than a later one.
                    var found = calls.FirstOrDefault(c => c.Key == name && (match == null || match(c.Value)));
                    // A default KeyValuePair has a null Key, and recorded names are literals, so a
                    // null Key means nothing matched yet.
                    if (found.Key != null) { return found.Value; }
                    // Monitor.Wait releases the lock and returns true when pulsed within 200 ms.
                    // The assertion fails only after the deadline, when a 200 ms slice passes with
                    // no new record. With no callbacks at all, that is the first timed-out wait
                    // after 20 seconds.
                    Assert.True(Monitor.Wait(calls, TimeSpan.FromMilliseconds(200)) || DateTime.UtcNow < deadline, "no callback " + name);
                }
            }
        }

        /// <summary>
        /// Counts every recorded call with that name, whatever its arguments.
        /// </summary>
        public int Count(string name)
        {
            lock (calls) { return calls.Count(c => c.Key == name); }
        }

        /// <summary>
        /// The handlers drop the session id and record the device tag first, followed by the values
        /// tests match on. In predicates, a[0] is therefore the tag and a[1] the state.
        /// </summary>
        public void OnPresentationStateChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.OnlineState onlineState) { Record("OnPresentationStateChanged", uniqueDeviceTag, onlineState); }
        public void OnCommunicationLinkStatusChanged(Guid sessionId, string uniqueDeviceTag, bool isCommunicationSet) { Record("OnCommunicationLinkStatusChanged", uniqueDeviceTag, isCommunicationSet); }
        public void OnCommunicationInProgress(Guid sessionId, string uniqueDeviceTag, bool isCommunicating) { Record("OnCommunicationInProgress", uniqueDeviceTag, isCommunicating); }
        public void OnDeviceStatusChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.DeviceStatus deviceStatus) { Record("OnDeviceStatusChanged", uniqueDeviceTag, deviceStatus); }
        public void OnFunctionChanged(Guid sessionId, string uniqueDeviceTag, FunctionInfo functions) { Record("OnFunctionChanged", uniqueDeviceTag, functions); }
        public void OnInstanceDataStateChanged(Guid sessionId, string uniqueDeviceTag, InstanceDataState instanceDataState) { Record("OnInstanceDataStateChanged", uniqueDeviceTag, instanceDataState); }
        public void OnPrint(Guid sessionId, string uniqueDeviceTag, string report) { Record("OnPrint", uniqueDeviceTag, report); }
        public void OnProgress(string uniqueDeviceTag, FAProgressInfo progressInfo) { Record("OnProgress", uniqueDeviceTag, progressInfo); }
        public void OnParameterChanged(Guid sessionId, string uniqueDeviceTag, string parameter) { Record("OnParameterChanged", uniqueDeviceTag, parameter); }
        /// <summary>
        /// Records the progress id in place of a tag.
        /// </summary>
        public void UpdateProgress(Guid sessionId, Guid progressId, FAProgressInfo progressInfo) { Record("UpdateProgress", progressId, progressInfo); }
        /// <summary>
        /// Records the request and answers with the fixed ProgressId.
        /// </summary>
        public Guid ShowProgress(Guid sessionId, string uniqueDeviceTag, string message) { Record("ShowProgress", uniqueDeviceTag, message); return ProgressId; }
        /// <summary>
        /// Records only tag and text; it answers MessageBoxAnswer whatever buttons or default
        /// result the host offers.
        /// </summary>
        public MessageBoxResult ShowMessageBox(Guid sessionId, string uniqueDeviceTag, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) { Record("ShowMessageBox", uniqueDeviceTag, messageBoxText); return MessageBoxAnswer; }
        public void OpenDtmUi(Guid sessionId, string uniqueDeviceTag, UiFunction function) { Record("OpenDtmUi", uniqueDeviceTag, function); }
        public bool OpenDtmUiModal(Guid sessionId, string uniqueDeviceTag, UiFunction function) { Record("OpenDtmUiModal", uniqueDeviceTag, function); return ModalAnswer; }
        public void CloseDtmUi(Guid sessionId, string uniqueDeviceTag, Guid invokeId) { Record("CloseDtmUi", uniqueDeviceTag, invokeId); }
        public void OnCloseModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId) { Record("OnCloseModalUiFunctionEvent", uniqueDeviceTag, invokeId); }
        public void OnCloseNonModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId) { Record("OnCloseNonModalUiFunctionEvent", uniqueDeviceTag, invokeId); }
        public void OnUiStateChangedEvent(string uniqueDeviceTag, FAStatusItem statusItem) { Record("OnUiStateChangedEvent", uniqueDeviceTag, statusItem); }
        public void OnFunctionChangedEvent(string uniqueDeviceTag, FunctionInfo functionInfo) { Record("OnFunctionChangedEvent", uniqueDeviceTag, functionInfo); }
        public void OnExecuteCommandStartedEvent(string uniqueDeviceTag, Guid transactionId) { Record("OnExecuteCommandStartedEvent", uniqueDeviceTag, transactionId); }
        /// <summary>
        /// The operation status info is not recorded; a[2] is the FunctionResult.
        /// </summary>
        public void OnExecuteCommandFinishedEvent(string uniqueDeviceTag, Guid transactionId, FunctionResult result, FAOperationStatusInfo operationStatusInfo) { Record("OnExecuteCommandFinishedEvent", uniqueDeviceTag, transactionId, result); }
        public void OnDocumentReadyEvent(string uniqueDeviceTag, Uri documentPath, string mediaType, string label) { Record("OnDocumentReadyEvent", uniqueDeviceTag, documentPath, mediaType); }
        public void OnDisplayModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, object dtmUiFunction, Guid invokeId, string title) { Record("OnDisplayModalUiFunctionEvent", uniqueDeviceTag, uiPluginId, dtmUiFunction, invokeId, title); }
        public void OnDisplayNonModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, object dtmUiFunction, Guid invokeId, string title) { Record("OnDisplayNonModalUiFunctionEvent", uniqueDeviceTag, uiPluginId, dtmUiFunction, invokeId, title); }
        /// <summary>
        /// For the project callbacks, a[0] is the project id, a[1] the parent tag and a[2] the
        /// item.
        /// </summary>
        public void OnProjectItemAdded(Guid sessionId, Guid projectId, string parentTag, ProjectItem addedProjectItem) { Record("OnProjectItemAdded", projectId, parentTag, addedProjectItem); }
        public void OnProjectItemModified(Guid sessionId, Guid projectId, string parentTag, ProjectItem modifiedProjectItem) { Record("OnProjectItemModified", projectId, parentTag, modifiedProjectItem); }
        /// <summary>
        /// Here a[1] is the removed item's tag; the label is not recorded.
        /// </summary>
        public void OnProjectItemRemoved(Guid sessionId, Guid projectId, string uniqueDeviceTag, string label) { Record("OnProjectItemRemoved", projectId, uniqueDeviceTag); }
        /// <summary>
        /// The logger callbacks record the tag and message taken from the info object.
        /// </summary>
        public void BLTraceLogReceived(Guid sessionId, TraceLoggerInfo traceLoggerInfo) { Record("BLTraceLogReceived", traceLoggerInfo.UniqueDeviceTag, traceLoggerInfo.Message); }
        public void BLAuditTrailLogReceived(Guid sessionId, AuditTrailLoggerInfo auditTrailLoggerInfo) { Record("BLAuditTrailLogReceived", auditTrailLoggerInfo.UniqueDeviceTag, auditTrailLoggerInfo.Message); }
    }
}
