/*
 * Runs device-service requests against the FDT1 device services handler in the shared host
 * environment and relays device notifications back out. Function queries and cancels pass straight
 * through, while commands run asynchronously and report completion through an event.
 * ExecuteCommand returns a new transaction id at once, and the completion callback later hands
 * that same id, the device tag and the result to subscribers. The Callback property is null until
 * assigned; while it is null, the relayed notifications are dropped, apart from the local
 * function-changed event.
 */
using System;
using System.Linq;
using FA;
using FA.ServiceClients;
using Fdt.Common.DataTypes;
using Fdt.Dtm.Functions;
using FAService;
using System.ServiceModel;
using Logging;

namespace Fdt1DtmHost.Handler
{
    public class DeviceServiceHandler : IDtmFunctions, IDtmFunctionsExt, IFADeviceServicesCallback
    {
        /// <summary>
        /// Target for every relayed device notification; assigning null silences the On... relays
        /// but not FunctionChangedEvent.
        /// </summary>
        public IFADeviceServicesCallback Callback { get; set; }

        private FunctionChangedHandler functionChangedHandler;

        /// <summary>
        /// Explicit accessors keep subscribers in the private delegate so OnFunctionChanged can
        /// copy and invoke it directly.
        /// </summary>
        public event FunctionChangedHandler FunctionChangedEvent
        {
            add { functionChangedHandler += value; }
            remove { functionChangedHandler -= value; }
        }

        /// <summary>
        /// Gets the function informations from a device
        /// </summary>
        /// <param name="uniqueDeviceTag">Unique device tag of the device to which the function has to be inviked</param>
        /// <returns>Function information that include all the function infomation and function composition</returns>
        public Fdt.Dtm.Functions.FunctionInfo GetFunctions(string uniqueDeviceTag)
        {
            // The session id comes from the shared environment, not from the caller, so the query
            // runs in whatever session the environment currently holds.
            return Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.GetFunctionInfos(Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.SessionID, uniqueDeviceTag);
        }

        /// <summary>
        /// Function to cancel the execute command that is invoked
        /// </summary>
        /// <param name="transactionId">Transaction identification that need to be cancelled</param>
        public void CancelExecuteCommand(Guid transactionId)
        {
            // Expects the id that ExecuteCommand returned; nothing here checks that the
            // transaction exists or is still running.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.CancelExecuteCommand(transactionId);
        }


        public Guid ExecuteCommand(string uniqueDeviceTag, int functionId, object inputParameters)
        {
            // Created before the begin call so the same value can be returned synchronously and
            // captured by the completion lambda, letting subscribers match results to requests.
            Guid transactionId = Guid.NewGuid();
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.BeginExecuteCommand(Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.SessionID, uniqueDeviceTag, functionId, inputParameters, transactionId,
                           new AsyncCallback((ar) =>
                           {
                               // A failed command finishes without a result; nothing may escape this pool thread.
                               Fdt.Dtm.Functions.FunctionResult retVal = null;
                               try
                               {
                                   // If EndExecuteCommand throws, the error is logged and retVal
                                   // stays null, so subscribers are still notified, with a null
                                   // result.
                                   retVal = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.EndExecuteCommand(ar);
                               }
                               catch (Exception ex)
                               {
                                   Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Failed to execute command : {0}", ex.Message), "DeviceServiceHandler", "ExecuteCommand()");
                               }

                               try
                               {
                                   // With no subscribers the result is discarded once the command
                                   // completes.
                                   if (executeCommandNotificationHandler != null)
                                   {
                                       // A newly constructed status object is passed unchanged,
                                       // whether the command succeeded or failed.
                                       FAOperationStatusInfo status = new FAOperationStatusInfo();
                                       executeCommandNotificationHandler(uniqueDeviceTag, transactionId, retVal, status);
                                   }
                               }
                               catch (Exception ex)
                               {
                                   Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("Failed to notify the executed command : {0}", ex.Message), "DeviceServiceHandler", "ExecuteCommand()");
                               }
                           }), null);
            // Returns before the command finishes; the result reaches callers only through
            // ExecuteCommandNotificationEvent.
            return transactionId;
        }

        /// <summary>
        /// Invoked from the asynchronous completion callback, so subscribers run on that callback's
        /// thread rather than the caller's.
        /// </summary>
        private ExecuteCommandNotificationDelegate executeCommandNotificationHandler;

        public event ExecuteCommandNotificationDelegate ExecuteCommandNotificationEvent
        {
            add { executeCommandNotificationHandler += value; }
            remove { executeCommandNotificationHandler -= value; }
        }

        #region IFADeviceServicesCallback Members

        public void OnDeviceStatusChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.DeviceStatus deviceStatus)
        {
            if (Callback != null)
            {
                Callback.OnDeviceStatusChanged(sessionId, uniqueDeviceTag, deviceStatus);
            }
        }

        public void OnFunctionChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.Functions.FunctionInfo functions)
        {
            // The local copy keeps the check and the call on the same delegate even if a
            // subscriber is removed in between.
            FunctionChangedHandler handler = functionChangedHandler;
            if (handler != null)
            {
                handler(uniqueDeviceTag, functions);
            }

            // Local subscribers are notified before the remote callback, so an exception from a
            // local handler stops the remote notification.
            if (Callback != null)
            {
                Callback.OnFunctionChanged(sessionId, uniqueDeviceTag, functions);
            }
        }

        public void OnInstanceDataStateChanged(Guid sessionId, string uniqueDeviceTag, InstanceDataState instanceDataState)
        {
            if (Callback != null)
            {
                Callback.OnInstanceDataStateChanged(sessionId, uniqueDeviceTag, instanceDataState);
            }
        }

        public void OnPrint(Guid sessionId, string uniqueDeviceTag, string report)
        {
            if (Callback != null)
            {
                Callback.OnPrint(sessionId, uniqueDeviceTag, report);
            }
        }

        /// <summary>
        /// Unlike the other relays, progress carries no session id and is passed through with only
        /// the device tag.
        /// </summary>
        public void OnProgress(string uniqueDeviceTag, FA.FAProgressInfo progressInfo)
        {
            if (Callback != null)
            {
                Callback.OnProgress(uniqueDeviceTag, progressInfo);
            }
        }

        public void OnParameterChanged(Guid sessionId, string uniqueDeviceTag, string parameter)
        {
            if (Callback != null)
            {
                Callback.OnParameterChanged(sessionId, uniqueDeviceTag, parameter);
            }
        }
        #endregion
    }
}
