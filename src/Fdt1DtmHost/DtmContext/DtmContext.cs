/*
 * Represents one device's UI context in the FDT1 DTM host, keyed by its unique device tag. The
 * constructor builds a UI manager over the host's device service handler, hands it this context
 * and subscribes to its UI events. Each handler relays its event to the UI context callback
 * captured at construction and adds the device tag. GetDtm and GetActiveXProgId look up the DTM
 * through the host environment on every call and log failures instead of throwing. A lock-guarded
 * map holds native handles keyed by function id.
 */
using FA;
using FA.DtmContext;
using FAService.FDT1Services;
using Fdt.Dtm.Functions;
using System;
using System.Collections.Generic;
using Jigfdt.Fdt100;
using FA.Fdt1DtmContextManagement.DtmUiManager;
using FA.CommonUtil.Utility;
using Logging;

namespace Fdt1DtmHost.DtmContext
{
    internal class DtmContext : IFdt1DtmContext
    {
        private String uniqueDeviceTag;

        /// <summary>
        /// Read once from the host environment in the constructor; if it is null at that point,
        /// every event below is dropped, even if the environment gets a callback later.
        /// </summary>
        private IDtmUiContextFunctionsServicesCallback dtmUiContextFunctionsServicesCallback;

        // Holds the function Id vs the native function handle.
        private Dictionary<Int32, IntPtr> functionMap;

        internal IDtmContextFunctions DtmContextFunctions { get; private set; }

        internal DtmContext(String uniqueDeviceTag)
        {
            this.uniqueDeviceTag = uniqueDeviceTag;
            // The same DeviceServiceHandler instance is passed as both constructor arguments.
            DtmContextFunctions = new Fdt1DtmUiManager(Fdt1DtmHostEnvironment.Instance.DeviceServiceHandler, Fdt1DtmHostEnvironment.Instance.DeviceServiceHandler);
            ((Fdt1DtmUiManager)DtmContextFunctions).Initialize(this);
            dtmUiContextFunctionsServicesCallback = Fdt1DtmHostEnvironment.Instance.DtmUiContextFunctionsServicesCallback;
            functionMap = new Dictionary<Int32, IntPtr>();

            DtmContextFunctions.CloseModalUiFunctionEvent += new CloseModalUiFunctionEventHandler(OnCloseModalUiFunctionEvent);
            DtmContextFunctions.CloseNonModalUiFunctionEvent += new CloseNonModalUiFunctionEventHandler(OnCloseNonModalUiFunctionEvent);
            DtmContextFunctions.DocumentReadyEvent += new DocumentReadyEventHandler(OnDocumentReadyEvent);
            DtmContextFunctions.ExecuteCommandFinishedEvent += new ExecuteCommandFinishedEventHandler(OnExecuteCommandFinishedEvent);
            DtmContextFunctions.ExecuteCommandStartedEvent += new ExecuteCommandStartedEventHandler(OnExecuteCommandStartedEvent);
            DtmContextFunctions.FunctionChangedEvent += new FunctionChangedEventHandler(OnFunctionChangedEvent);
            DtmContextFunctions.UiStateChangedEvent += new UiStateChangedEventHandler(OnUiStateChangedEvent);
        }

        public String GetActiveXProgId(String functionCallXml)
        {
            string progId = string.Empty;
            try
            {
                // Forward the call to the FDT1 DTM.
                var activeXDtm = this.GetDtm() as IDtmActiveXInformation;
                // If GetDtm returns null or the DTM does not implement IDtmActiveXInformation, the
                // as cast yields null and this call throws; the catch logs it and the method
                // returns an empty string.
                progId = activeXDtm.GetActiveXProgId(functionCallXml);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Failed to get ActiveX progId : {0}", ex.Message), "DtmUiContextFunctions", "GetActiveXProgId()");
            }

            return progId;
        }

        public Jigfdt.Fdt100.IDtm GetDtm()
        {
            Jigfdt.Fdt100.IDtm dtm = null;
            try
            {
                // The DTM is looked up afresh by device tag on each call; when the lookup fails,
                // the error is logged and null is returned, so callers must handle null.
                dtm = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DevInstanceServiceHandler.GetDtm(uniqueDeviceTag) as Jigfdt.Fdt100.IDtm;
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Failed to get DTM object : {0}", ex.Message), "DtmUiContextFunctions", "GetDtm()");
            }

            return dtm;
        }

        public String UniqueDeviceTag
        {
            get { return this.uniqueDeviceTag; }
        }

        private void AddFunctionHandle(Int32 functionId, IntPtr handle)
        {
            // All access to functionMap locks on the dictionary itself, so concurrent callers are
            // serialized.
            lock (functionMap)
            {
                // For a duplicate function id the first handle is kept and the new one is ignored.
                if (!functionMap.ContainsKey(functionId))
                {
                    functionMap.Add(functionId, handle);
                }
            }
        }

        private void RemoveFunctionHandle(Int32 functionId)
        {
            lock (functionMap)
            {
                if (functionMap.ContainsKey(functionId))
                {
                    // An unknown id is ignored rather than raising an error.
                    functionMap.Remove(functionId);
                }
            }
        }

        private IntPtr GetFunctionHandle(Int32 functionId)
        {
            IntPtr functionHandle = IntPtr.Zero;

            lock (functionMap)
            {
                // On a miss TryGetValue sets the out value to its default, so an unknown id
                // returns IntPtr.Zero.
                functionMap.TryGetValue(functionId, out functionHandle);
            }

            return functionHandle;
        }

        private void OnCloseModalUiFunctionEvent(Guid invokeId)
        {
            if (null != dtmUiContextFunctionsServicesCallback)
            {
                // The two close events are passed through ThreadUtility.DoEvents, while the other
                // handlers call the callback directly on the thread that raised the event.
                ThreadUtility.DoEvents(() => dtmUiContextFunctionsServicesCallback.OnCloseModalUiFunctionEvent(uniqueDeviceTag, invokeId));
            }
        }

        private void OnCloseNonModalUiFunctionEvent(Guid invokeId)
        {
            if (null != dtmUiContextFunctionsServicesCallback)
            {
                ThreadUtility.DoEvents(() => dtmUiContextFunctionsServicesCallback.OnCloseNonModalUiFunctionEvent(uniqueDeviceTag, invokeId));
            }
        }

        private void OnUiStateChangedEvent(FAStatusItem statusItem)
        {
            if (null != dtmUiContextFunctionsServicesCallback)
            {
                dtmUiContextFunctionsServicesCallback.OnUiStateChangedEvent(uniqueDeviceTag, statusItem);
            }
        }

        private void OnFunctionChangedEvent(FunctionInfo functionInfo)
        {
            if (null != dtmUiContextFunctionsServicesCallback)
            {
                dtmUiContextFunctionsServicesCallback.OnFunctionChangedEvent(uniqueDeviceTag, functionInfo);
            }
        }

        private void OnExecuteCommandStartedEvent(Guid transactionId)
        {
            if (null != dtmUiContextFunctionsServicesCallback)
            {
                dtmUiContextFunctionsServicesCallback.OnExecuteCommandStartedEvent(uniqueDeviceTag, transactionId);
            }
        }

        private void OnExecuteCommandFinishedEvent(Guid transactionId, FunctionResult result, FAOperationStatusInfo operationStatusInfo)
        {
            if (null != dtmUiContextFunctionsServicesCallback)
            {
                dtmUiContextFunctionsServicesCallback.OnExecuteCommandFinishedEvent(uniqueDeviceTag, transactionId, result, operationStatusInfo);
            }
        }

        /// <summary>
        /// The uniqueDeviceTag parameter hides the field, so the tag forwarded here is the one
        /// supplied by the event and not this context's own tag.
        /// </summary>
        private void OnDocumentReadyEvent(String uniqueDeviceTag, Uri documentPath, String mediaType, String label)
        {
            if (null != dtmUiContextFunctionsServicesCallback)
            {
                dtmUiContextFunctionsServicesCallback.OnDocumentReadyEvent(uniqueDeviceTag, documentPath, mediaType, label);
            }
        }
    }
}
