// Plain stand-in for the maker's FDT1 environment: the engine that loads FDT 1.x COM DTMs and the
// devices behind them is not rebuilt. It keeps, in memory, one stand-in DTM per loaded instance,
// the projects, the saved records, and reports the work to the BL server client stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using FA.CommonUtil;
using FA.FdtFacilitation;
using FA.ServiceClients;
using FAService;
using FAService.FaultContracts;
using Fdt.Common.DataTypes;
using Fdt.Dtm;
using Fdt.Dtm.Channels;
using Fdt.Dtm.DataAccess;
using Fdt.Dtm.Functions;
using Fdt.Dtm.Network;
using Jigfdt.Fdt100;

namespace FA.FDT1Environment
{
    public interface IFDT1Environment
    {
        void Initialize();
        FAClientAppInfo ClientInfo { get; set; }
        Guid SessionID { get; set; }
        FDT1ServiceCallBacks FDT1ServiceCallBacks { get; }
        FDT1DevInstanceServiceHandler FDT1DevInstanceServiceHandler { get; }
        FDT1DeviceServicesHandler FDT1DeviceServicesHandler { get; }
        IFAPersistency FDT1PersistencyServiceHandler { get; }
        IFANetworkScanService FDT1ScanServiceHandler { get; }
        IFAEngineeringServices FDT1EngineeringServicesHandler { get; }
    }

    /// <summary>The client callbacks of one session.</summary>
    public class FDT1ServiceCallBacks
    {
        public IFASessionCallback FAServiceCallback { get; set; }
        public IFADevInstanceMgmtCallback FADevInstanceMgmtCallback { get; set; }
        public IFADeviceServicesCallback FADeviceServicesCallback { get; set; }
        public IFAPresentationViewServicesCallback FAPresentationViewServicesCallback { get; set; }
        public IFAEngineeringServicesCallback FAEngineeringServicesCallback { get; set; }
        public IFADataAcquisitionCallback FADataAcquisitionCallback { get; set; }
        public IFALoggerServiceCallback FALoggerServiceCallback { get; set; }
        public IFANetworkScanServiceCallback FAScanServicesCallBack { get; set; }
    }

    public class FDTEnvironment : IFDT1Environment
    {
        public FDTEnvironment(ServiceClientProvider provider)
        {
            Provider = provider;
            FDT1ServiceCallBacks = new FDT1ServiceCallBacks();
        }

        internal ServiceClientProvider Provider { get; private set; }
        public FAClientAppInfo ClientInfo { get; set; }
        public Guid SessionID { get; set; }
        public FDT1ServiceCallBacks FDT1ServiceCallBacks { get; private set; }
        public FDT1DevInstanceServiceHandler FDT1DevInstanceServiceHandler { get; private set; }
        public FDT1DeviceServicesHandler FDT1DeviceServicesHandler { get; private set; }
        public IFAPersistency FDT1PersistencyServiceHandler { get; private set; }
        public IFANetworkScanService FDT1ScanServiceHandler { get; private set; }
        public IFAEngineeringServices FDT1EngineeringServicesHandler { get; private set; }

        public void Initialize()
        {
            FDT1DevInstanceServiceHandler = new FDT1DevInstanceServiceHandler(this);
            FDT1DeviceServicesHandler = new FDT1DeviceServicesHandler(this);
            var engineering = new FDT1EngineeringServicesHandler(this);
            FDT1EngineeringServicesHandler = engineering;
            FDT1ScanServiceHandler = new FDT1ScanServiceHandler(this, engineering);
            FDT1PersistencyServiceHandler = new FDT1PersistencyServiceHandler(this);
        }

        /// <summary>The device-services callback of the session; null until a device services client registers.</summary>
        internal IFADeviceServicesCallback DeviceCallback
        {
            get { return FDT1ServiceCallBacks.FADeviceServicesCallback; }
        }

        internal static FAException Error(string format, params object[] args)
        {
            string description = string.Format(format, args);
            return new FAException(new ErrorInfo(ErrorType.ERROR_TYPE_ERROR, description, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH));
        }
    }

    /// <summary>An instance that CheckAndPrepareLoad prepared.</summary>
    internal class PreparedInstance
    {
        internal string Label;
        internal FADeviceTypeInfo TypeInfo;
        internal FADtmInfo DtmInfo;
        internal Dictionary<string, string> Parameters;
    }

    /// <summary>The stand-in FDT 1.x DTM of one loaded instance and the device behind it.</summary>
    internal class StandInDtm : IDtm, IDtmActiveXInformation
    {
        internal const int ParameterizeId = 1;
        internal const int UploadId = 2;
        internal const int DownloadId = 3;
        internal const int PrintId = 4;

        internal StandInDtm(string uniqueDeviceTag, PreparedInstance prepared)
        {
            Tag = uniqueDeviceTag;
            Instance = prepared;
            OpenUis = new List<Guid>();
        }

        internal string Tag { get; private set; }
        internal PreparedInstance Instance { get; private set; }
        internal bool Connected { get; set; }
        internal List<Guid> OpenUis { get; private set; }

        internal FunctionInfo Functions
        {
            get
            {
                var functions = new List<FunctionItem> { new UiFunction { FunctionId = ParameterizeId, Label = "Parameterize" } };
                if (Connected)
                {
                    functions.Add(new FunctionItem { FunctionId = UploadId, Label = "Upload" });
                    functions.Add(new FunctionItem { FunctionId = DownloadId, Label = "Download" });
                }
                functions.Add(new FunctionItem { FunctionId = PrintId, Label = "Print" });
                return new FunctionInfo { Functions = functions };
            }
        }

        /// <summary>The progId of the UI of the function named in the call: the DTM's own progId and that function's label.</summary>
        public string GetActiveXProgId(string functionCall)
        {
            int functionId = (int)XElement.Parse(functionCall).Attribute("functionId");
            FunctionItem function = Functions.Functions.FirstOrDefault(f => f.FunctionId == functionId && f is UiFunction);
            if (function == null)
            {
                throw FDTEnvironment.Error("The DTM of {0} has no UI for function {1}.", Tag, functionId);
            }
            return Instance.DtmInfo.ProgId + "." + function.Label;
        }

        internal string Report()
        {
            var report = new StringBuilder();
            report.AppendLine(string.Format("Device: {0} ({1})", Instance.Label, Tag));
            report.AppendLine(string.Format("Type: {0} ({1})", Instance.TypeInfo.Name, Instance.TypeInfo.TypeId));
            foreach (var parameter in Instance.Parameters)
            {
                report.AppendLine(string.Format("{0} = {1}", parameter.Key, parameter.Value));
            }
            return report.ToString();
        }
    }

    public class FDT1DevInstanceServiceHandler : IFADevInstanceMgmt
    {
        private readonly FDTEnvironment environment;
        private readonly Dictionary<string, PreparedInstance> prepared = new Dictionary<string, PreparedInstance>();
        private readonly Dictionary<string, StandInDtm> dtms = new Dictionary<string, StandInDtm>();
        private readonly Dictionary<string, string> blKeys = new Dictionary<string, string>();

        internal FDT1DevInstanceServiceHandler(FDTEnvironment environment)
        {
            this.environment = environment;
        }

        public object GetDtm(string uniqueDeviceTag)
        {
            lock (dtms)
            {
                StandInDtm dtm;
                dtms.TryGetValue(uniqueDeviceTag, out dtm);
                return dtm;
            }
        }

        internal StandInDtm LoadedDtm(string uniqueDeviceTag)
        {
            StandInDtm dtm = (StandInDtm)GetDtm(uniqueDeviceTag);
            if (dtm == null)
            {
                throw FDTEnvironment.Error("No instance {0} is loaded.", uniqueDeviceTag);
            }
            return dtm;
        }

        internal PreparedInstance GetPrepared(string uniqueDeviceTag)
        {
            lock (prepared)
            {
                PreparedInstance instance;
                prepared.TryGetValue(uniqueDeviceTag, out instance);
                return instance;
            }
        }

        internal string TagOfBLKey(string blKey)
        {
            lock (blKeys)
            {
                string tag;
                if (!blKeys.TryGetValue(blKey, out tag))
                {
                    throw FDTEnvironment.Error("No instance is tied to the BL key {0}.", blKey);
                }
                return tag;
            }
        }

        private void Trace(string uniqueDeviceTag, string message)
        {
            environment.Provider.FrameLogger.Trace(uniqueDeviceTag, message);
        }

        public void Initialize(Guid sessionId)
        {
        }

        public IAsyncResult BeginCheckAndPrepareLoad(Guid sessionId, string uniqueDeviceTag, string deviceDisplayLabel, FADevicePathInfo devicePathInfo, FADeviceTypeInfo typeInfo, FADtmInfo dtmInfo, FAInstanceConfig instanceConfig, FAInstanceDataInfo instanceDataInfo, AsyncCallback callback, object asyncState)
        {
            return Pending.Run(callback, asyncState, () =>
            {
                lock (prepared)
                {
                    prepared[uniqueDeviceTag] = new PreparedInstance
                    {
                        Label = deviceDisplayLabel,
                        TypeInfo = typeInfo,
                        DtmInfo = dtmInfo,
                        Parameters = new Dictionary<string, string>(instanceDataInfo != null && instanceDataInfo.Parameters != null ? instanceDataInfo.Parameters : new Dictionary<string, string>())
                    };
                }
                Trace(uniqueDeviceTag, "Instance prepared for loading");
                return null;
            });
        }

        public void EndCheckAndPrepareLoad(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        public IAsyncResult BeginLoadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            PreparedInstance instance = GetPrepared(uniqueDeviceTag);
            if (instance == null)
            {
                throw FDTEnvironment.Error("The instance {0} was not prepared for loading.", uniqueDeviceTag);
            }
            lock (dtms)
            {
                if (!dtms.ContainsKey(uniqueDeviceTag))
                {
                    dtms.Add(uniqueDeviceTag, new StandInDtm(uniqueDeviceTag, instance));
                }
            }
            return Pending.Run(callback, asyncState, () => { Trace(uniqueDeviceTag, "Instance loaded"); return null; });
        }

        public void EndLoadInstance(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        public IAsyncResult BeginReloadInstance(Guid sessionId, string uniqueDeviceTag, FAInstanceDataInfo instanceDataInfo, FADtmInfo dtmInfo, AsyncCallback callback, object asyncState)
        {
            StandInDtm dtm = LoadedDtm(uniqueDeviceTag);
            return Pending.Run(callback, asyncState, () =>
            {
                if (instanceDataInfo != null && instanceDataInfo.Parameters != null)
                {
                    dtm.Instance.Parameters = new Dictionary<string, string>(instanceDataInfo.Parameters);
                }
                if (dtmInfo != null)
                {
                    dtm.Instance.DtmInfo = dtmInfo;
                }
                Trace(uniqueDeviceTag, "Instance reloaded");
                return null;
            });
        }

        public void EndReloadInstance(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        public IAsyncResult BeginUnloadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            StandInDtm dtm = LoadedDtm(uniqueDeviceTag);
            return Pending.Run(callback, asyncState, () =>
            {
                CloseUis(dtm);
                lock (dtms)
                {
                    dtms.Remove(uniqueDeviceTag);
                }
                Trace(uniqueDeviceTag, "Instance unloaded");
                return null;
            });
        }

        public void EndUnloadInstance(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        public IAsyncResult BeginConnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            StandInDtm dtm = LoadedDtm(uniqueDeviceTag);
            return Pending.Run(callback, asyncState, () => { SetConnection(dtm, true); return null; });
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        public IAsyncResult BeginDisconnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            StandInDtm dtm = LoadedDtm(uniqueDeviceTag);
            return Pending.Run(callback, asyncState, () => { CloseUis(dtm); SetConnection(dtm, false); return null; });
        }

        public void EndDisconnect(IAsyncResult asyncResult)
        {
            Pending.End(asyncResult);
        }

        private void SetConnection(StandInDtm dtm, bool connect)
        {
            DtmConnectionManagement connection = environment.Provider.DtmConnectionManagement;
            connection.CommunicationInProgress(dtm.Tag, true);
            dtm.Connected = connect;
            connection.CommunicationSet(dtm.Tag, connect);
            connection.PresentationStateChanged(dtm.Tag, connect ? OnlineState.Online : OnlineState.Offline);
            connection.CommunicationInProgress(dtm.Tag, false);
            IFADeviceServicesCallback device = environment.DeviceCallback;
            if (device != null)
            {
                device.OnDeviceStatusChanged(environment.SessionID, dtm.Tag, connect ? DeviceStatus.Connected : DeviceStatus.Disconnected);
                device.OnFunctionChanged(environment.SessionID, dtm.Tag, dtm.Functions);
            }
            Trace(dtm.Tag, connect ? "Connected" : "Disconnected");
        }

        private void CloseUis(StandInDtm dtm)
        {
            Guid[] open;
            lock (dtm.OpenUis)
            {
                open = dtm.OpenUis.ToArray();
                dtm.OpenUis.Clear();
            }
            foreach (Guid invokeId in open)
            {
                environment.Provider.FrameEvents.CloseNonModalUi(dtm.Tag, invokeId);
            }
        }

        public Fdt.Dtm.TypeInfo GetTypeInfo(Guid sessionId, string uniqueDeviceTag)
        {
            FADeviceTypeInfo type = LoadedDtm(uniqueDeviceTag).Instance.TypeInfo;
            return new Fdt.Dtm.TypeInfo { TypeId = type.TypeId, Name = type.Name };
        }

        public IAsyncResult BeginGetDtmContextInfo(Guid sessionId, string uniqueDeviceTag, FADeviceTypeInfo typeInfo, AsyncCallback callback, object asyncState)
        {
            StandInDtm dtm = LoadedDtm(uniqueDeviceTag);
            return Pending.Run(callback, asyncState, () => new DtmContextInfo { UniqueDeviceTag = dtm.Tag, ProgId = dtm.Instance.DtmInfo.ProgId });
        }

        public DtmContextInfo EndGetDtmContextInfo(IAsyncResult asyncResult)
        {
            return (DtmContextInfo)Pending.End(asyncResult);
        }

        public void AddBLInstanceInfo(Guid sessionId, BLInstanceInfo instanceInfo)
        {
            lock (blKeys)
            {
                blKeys[instanceInfo.BLKey] = instanceInfo.UniqueDeviceTag;
            }
        }

        public void RemoveBLInstanceInfo(Guid sessionId, string BLKey)
        {
            lock (blKeys)
            {
                blKeys.Remove(BLKey);
            }
        }
    }

    public class FDT1DeviceServicesHandler
    {
        private readonly FDTEnvironment environment;
        private readonly HashSet<Guid> cancelled = new HashSet<Guid>();

        internal FDT1DeviceServicesHandler(FDTEnvironment environment)
        {
            this.environment = environment;
        }

        public FunctionInfo GetFunctionInfos(Guid sessionId, string uniqueDeviceTag)
        {
            return environment.FDT1DevInstanceServiceHandler.LoadedDtm(uniqueDeviceTag).Functions;
        }

        public void CancelExecuteCommand(Guid transactionId)
        {
            lock (cancelled)
            {
                cancelled.Add(transactionId);
            }
        }

        private bool IsCancelled(Guid transactionId)
        {
            lock (cancelled)
            {
                return cancelled.Remove(transactionId);
            }
        }

        public IAsyncResult BeginExecuteCommand(Guid sessionId, string uniqueDeviceTag, int functionId, object inputParameters, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            StandInDtm dtm = environment.FDT1DevInstanceServiceHandler.LoadedDtm(uniqueDeviceTag);
            FunctionItem function = dtm.Functions.Functions.FirstOrDefault(f => f.FunctionId == functionId);
            if (function == null)
            {
                throw FDTEnvironment.Error("The DTM of {0} offers no function {1} now.", uniqueDeviceTag, functionId);
            }
            var input = inputParameters as Dictionary<string, string> ?? new Dictionary<string, string>();
            return Pending.Run(callback, asyncState, () =>
            {
                FunctionResult result;
                switch (functionId)
                {
                    case StandInDtm.ParameterizeId: result = OpenUi(dtm, (UiFunction)function, transactionId, input); break;
                    case StandInDtm.UploadId: result = Upload(dtm, transactionId); break;
                    case StandInDtm.DownloadId: result = Download(dtm, input); break;
                    default: result = Print(dtm); break;
                }
                environment.Provider.FrameLogger.Trace(uniqueDeviceTag, string.Format("{0} {1}", function.Label, result.Succeeded ? "done" : "not done"));
                return result;
            });
        }

        public FunctionResult EndExecuteCommand(IAsyncResult asyncResult)
        {
            return (FunctionResult)Pending.End(asyncResult);
        }

        /// <summary>The DTM asks the frame to open its UI; a non-modal one stays open until closed, disconnected or unloaded.</summary>
        private FunctionResult OpenUi(StandInDtm dtm, UiFunction function, Guid invokeId, Dictionary<string, string> input)
        {
            string modal;
            if (input.TryGetValue("Modal", out modal) && bool.Parse(modal))
            {
                return new FunctionResult { Succeeded = environment.Provider.FrameEvents.OpenModalUi(dtm.Tag, function) };
            }
            lock (dtm.OpenUis)
            {
                dtm.OpenUis.Add(invokeId);
            }
            environment.Provider.FrameEvents.OpenNonModalUi(dtm.Tag, function);
            return new FunctionResult { Succeeded = true };
        }

        private FunctionResult Upload(StandInDtm dtm, Guid transactionId)
        {
            FrameEvents frame = environment.Provider.FrameEvents;
            Guid progressId = frame.ShowProgress(dtm.Tag, string.Format("Uploading {0}", dtm.Instance.Label));
            var values = new Dictionary<string, string>();
            var parameters = dtm.Instance.Parameters.ToList();
            for (int i = 0; i < parameters.Count; i++)
            {
                // Reading a parameter from the device takes a while; a cancel lands between two of them.
                Thread.Sleep(200);
                if (IsCancelled(transactionId))
                {
                    return new FunctionResult { Succeeded = false, Parameters = values };
                }
                values.Add(parameters[i].Key, parameters[i].Value);
                var progress = new FAProgressInfo { Percent = (i + 1) * 100 / parameters.Count };
                frame.UpdateProgress(progressId, progress.Percent);
                if (environment.DeviceCallback != null)
                {
                    environment.DeviceCallback.OnProgress(dtm.Tag, progress);
                }
            }
            return new FunctionResult { Succeeded = true, Parameters = values };
        }

        private FunctionResult Download(StandInDtm dtm, Dictionary<string, string> input)
        {
            MessageBoxResult answer = environment.Provider.FrameEvents.ShowMessageBox(dtm.Tag, string.Format("Write {0} parameters to {1}?", input.Count, dtm.Instance.Label), "Download");
            if (answer != MessageBoxResult.Yes && answer != MessageBoxResult.OK)
            {
                return new FunctionResult { Succeeded = false };
            }
            foreach (var parameter in input)
            {
                dtm.Instance.Parameters[parameter.Key] = parameter.Value;
                if (environment.DeviceCallback != null)
                {
                    environment.DeviceCallback.OnParameterChanged(environment.SessionID, dtm.Tag, parameter.Key);
                }
            }
            if (environment.DeviceCallback != null)
            {
                environment.DeviceCallback.OnInstanceDataStateChanged(environment.SessionID, dtm.Tag, InstanceDataState.Modified);
            }
            return new FunctionResult { Succeeded = true, Parameters = new Dictionary<string, string>(input) };
        }

        private FunctionResult Print(StandInDtm dtm)
        {
            string report = dtm.Report();
            if (environment.DeviceCallback != null)
            {
                environment.DeviceCallback.OnPrint(environment.SessionID, dtm.Tag, report);
            }
            return new FunctionResult { Succeeded = true, Parameters = new Dictionary<string, string> { { "Report", report } } };
        }
    }
}
