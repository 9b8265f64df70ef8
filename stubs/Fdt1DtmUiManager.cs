// Plain stand-in for the maker's FDT1 DTM UI manager: it runs a DTM context's functions through the
// device services (IDtmFunctions), shows a UI function as a stand-in control naming the ActiveX progId
// the DTM answers (no ActiveX is hosted), and reports commands, function changes and UI states.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FA.DtmContext;
using Fdt.Dtm.Functions;

namespace FA.Fdt1DtmContextManagement.DtmUiManager
{
    /// <summary>The stand-in for a DTM's ActiveX UI control.</summary>
    public class DtmUiControl
    {
        public DtmUiControl(string progId)
        {
            ProgId = progId;
        }

        public string ProgId { get; private set; }

        public override string ToString()
        {
            return ProgId;
        }
    }

    public class Fdt1DtmUiManager : IDtmContextFunctions
    {
        private class OpenUi
        {
            internal FunctionItem Function;
            internal bool IsModal;
            internal bool IsLoaded;
        }

        private readonly IDtmFunctions functions;
        private readonly Dictionary<Guid, OpenUi> openUis = new Dictionary<Guid, OpenUi>();
        private readonly HashSet<Guid> runningCommands = new HashSet<Guid>();
        private IFdt1DtmContext context;
        private FunctionInfo functionInfo;

        public Fdt1DtmUiManager(IDtmFunctions functions, IDtmFunctionsExt functionsExt)
        {
            this.functions = functions;
            functions.ExecuteCommandNotificationEvent += OnExecuteCommandNotification;
            functionsExt.FunctionChangedEvent += OnFunctionChanged;
        }

        public event CloseModalUiFunctionEventHandler CloseModalUiFunctionEvent;
        public event CloseNonModalUiFunctionEventHandler CloseNonModalUiFunctionEvent;
        public event DocumentReadyEventHandler DocumentReadyEvent;
        public event ExecuteCommandFinishedEventHandler ExecuteCommandFinishedEvent;
        public event ExecuteCommandStartedEventHandler ExecuteCommandStartedEvent;
        public event FunctionChangedEventHandler FunctionChangedEvent;
        public event UiStateChangedEventHandler UiStateChangedEvent;
        public event DisplayModalUiFunctionEventHandler DisplayModalUiFunctionEvent;
        public event DisplayNonModalUiFunctionEventHandler DisplayNonModalUiFunctionEvent;

        public void Initialize(IFdt1DtmContext context)
        {
            this.context = context;
        }

        public FunctionInfo GetFunctions(bool isGetFromMemory)
        {
            if (!isGetFromMemory || functionInfo == null)
            {
                functionInfo = functions.GetFunctions(context.UniqueDeviceTag);
            }
            return functionInfo;
        }

        public FunctionItem GetFunctionItem(int functionId)
        {
            return GetFunctions(true).Functions.FirstOrDefault(f => f.FunctionId == functionId);
        }

        public FunctionItem GetDefaultFunctionItem(bool isCommunicationSet, bool flag)
        {
            return GetFunctions(true).Functions.FirstOrDefault(f => f is UiFunction);
        }

        /// <summary>A UI function is shown as a control; any other function is run as a command.</summary>
        public void ExecuteFunction(FunctionItem functionItem, bool isModal)
        {
            if (!(functionItem is UiFunction))
            {
                lock (runningCommands)
                {
                    Guid transactionId = functions.ExecuteCommand(context.UniqueDeviceTag, functionItem.FunctionId, null);
                    runningCommands.Add(transactionId);
                    ExecuteCommandStartedEvent?.Invoke(transactionId);
                }
                return;
            }
            if (context.GetDtm() == null)
            {
                throw new FAException(string.Format("No DTM is loaded for {0}.", context.UniqueDeviceTag));
            }
            string progId = context.GetActiveXProgId(string.Format("<FunctionCall functionId=\"{0}\"/>", functionItem.FunctionId));
            Guid invokeId = Guid.NewGuid();
            lock (openUis)
            {
                openUis.Add(invokeId, new OpenUi { Function = functionItem, IsModal = isModal });
            }
            var control = new DtmUiControl(progId);
            if (isModal)
            {
                DisplayModalUiFunctionEvent?.Invoke(control, functionItem, invokeId, functionItem.Label);
            }
            else
            {
                DisplayNonModalUiFunctionEvent?.Invoke(control, functionItem, invokeId, functionItem.Label);
            }
        }

        private OpenUi GetOpenUi(Guid invokeId)
        {
            lock (openUis)
            {
                OpenUi ui;
                if (!openUis.TryGetValue(invokeId, out ui))
                {
                    throw new FAException(string.Format("No UI {0} is open.", invokeId));
                }
                return ui;
            }
        }

        public void CloseUiFunction(Guid invokeId)
        {
            OpenUi ui = GetOpenUi(invokeId);
            lock (openUis)
            {
                openUis.Remove(invokeId);
            }
            if (ui.IsModal)
            {
                CloseModalUiFunctionEvent?.Invoke(invokeId);
            }
            else
            {
                CloseNonModalUiFunctionEvent?.Invoke(invokeId);
            }
        }

        public FunctionItem GetFunctionItem(Guid invokeId)
        {
            return GetOpenUi(invokeId).Function;
        }

        public int GetExecutedFunctionCount()
        {
            lock (openUis)
            {
                return openUis.Count;
            }
        }

        public FAStatusItem GetDataSourceStatusItem(Guid invokeId)
        {
            GetOpenUi(invokeId);
            // The DTM offers its device commands (more than the print) only while connected.
            bool online = GetFunctions(true).Functions.Count(f => !(f is UiFunction)) > 1;
            return new FAStatusItem { Name = "DataSource", Value = online ? "Device" : "Instance data" };
        }

        public FAStatusItem GetParameterSummaryStatusItem(Guid invokeId)
        {
            OpenUi ui = GetOpenUi(invokeId);
            return new FAStatusItem { Name = "ParameterSummary", Value = ui.Function.Label + (ui.IsLoaded ? " loaded" : " opening") };
        }

        public FAStatusItem GetServiceModeStatusItem(Guid invokeId)
        {
            return new FAStatusItem { Name = "ServiceMode", Value = GetOpenUi(invokeId).IsModal ? "Modal" : "NonModal" };
        }

        public void OnControlLoaded(Guid invokeId)
        {
            OpenUi ui = GetOpenUi(invokeId);
            ui.IsLoaded = true;
            UiStateChangedEvent?.Invoke(GetParameterSummaryStatusItem(invokeId));
        }

        public void CancelExecuteCommand(Guid transactionId)
        {
            functions.CancelExecuteCommand(transactionId);
        }

        private void OnExecuteCommandNotification(string uniqueDeviceTag, Guid transactionId, FunctionResult result, FAOperationStatusInfo status)
        {
            lock (runningCommands)
            {
                if (uniqueDeviceTag != context.UniqueDeviceTag || !runningCommands.Remove(transactionId))
                {
                    return;
                }
            }
            ExecuteCommandFinishedEvent?.Invoke(transactionId, result, status);
            string report;
            if (result != null && result.Parameters != null && result.Parameters.TryGetValue("Report", out report))
            {
                string path = Path.Combine(Path.GetTempPath(), string.Format("{0}-{1}.txt", uniqueDeviceTag, transactionId));
                File.WriteAllText(path, report);
                DocumentReadyEvent?.Invoke(uniqueDeviceTag, new Uri(path), "text/plain", "Report");
            }
        }

        private void OnFunctionChanged(string uniqueDeviceTag, FunctionInfo functions)
        {
            if (context != null && uniqueDeviceTag == context.UniqueDeviceTag)
            {
                functionInfo = functions;
                FunctionChangedEvent?.Invoke(functions);
            }
        }
    }
}
