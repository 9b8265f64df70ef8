/*
 * Receives device-service calls over a WCF session and passes each one unchanged to the FDT1
 * device services handler reached through Fdt1DtmHostEnvironment.Instance, logging a start and an
 * end entry around it. Initialize gets the client's callback channel and gives it to the
 * DeviceServiceHandler. It then registers that handler as the FDT1 services' device callback, so
 * device events can flow back to the client. Initialize also stores the session id that
 * EndExecuteCommand and CancelExecuteCommand report in faults, since they take none of their own.
 * Errors leave as faults: an FAOperationFault fault is logged and rethrown as it is, and any other
 * exception is logged and handed to ThrowFaultException. The ServiceBehavior allows several calls
 * of one session to run at once, so the shared handlers can be entered from more than one thread.
 */
using System;
using System.ServiceModel;
using FA;
using FAService;
using FAService.FaultContracts;
using Fdt.Dtm.Functions;
using Logging;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// Dispatcher of the device services: hands each call on to the FDT1 device services handler.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     MaxItemsInObjectGraph = Int32.MaxValue)]
    public class DeviceServicesDispatcher : ServiceDispatcher, IFADeviceServices
    {
        /// <summary>
        /// Full type name, passed to every log entry as the class that wrote it.
        /// </summary>
        private string CLASS_NAME = typeof(DeviceServicesDispatcher).FullName;

        /// <summary>
        /// Set only by Initialize. The operations without a sessionId parameter report this value
        /// when they convert an exception to a fault, so they depend on Initialize having run in
        /// this session.
        /// </summary>
        private Guid sessionId;

        /// <summary>
        /// Takes the client's callback, so that device events reach it through the DeviceServiceHandler.
        /// </summary>
        public void Initialize(Guid sessionId)
        {
            this.sessionId = sessionId;

            // GetCallbackChannel reads the context of the call in progress, so Initialize has to
            // arrive as a service operation on a duplex channel. Outside an operation,
            // OperationContext.Current is null and this line throws NullReferenceException.
            Fdt1DtmHostEnvironment.Instance.DeviceServiceHandler.Callback = OperationContext.Current.GetCallbackChannel<IFADeviceServicesCallback>();

            // The callback is stored on the handler before the handler is registered, so events
            // the FDT1 services forward to it already find a channel to the client.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FADeviceServicesCallback = Fdt1DtmHostEnvironment.Instance.DeviceServiceHandler;
        }

        public FunctionInfo GetFunctionInfos(Guid sessionId, string uniqueDeviceTag)
        {
            // Stays null if the handler throws; that null is what returns if ThrowFaultException
            // comes back without throwing.
            FunctionInfo functionInfo = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "GetFunctionInfos()");
                functionInfo = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.GetFunctionInfos(sessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // An FAOperationFault fault is already in the client's contract, so it is rethrown
                // with throw; (stack kept) rather than converted again. This catch must come
                // before the Exception catch, which would otherwise take it.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "GetFunctionInfos()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "GetFunctionInfos()");
                // Uses the sessionId argument of this call, not the stored field.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "GetFunctionInfos()");
                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                // Runs on success and on every error path, including after a rethrow, so each
                // start entry has a matching end entry.
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "GetFunctionInfos()");
            }
            return functionInfo;
        }

        public IAsyncResult BeginExecuteCommand(Guid sessionId, string uniqueDeviceTag, int functionId, object inputParameters, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "BeginExecuteCommand()");
                // The callback and asyncState go through untouched, so the IAsyncResult returned
                // is the handler's own. EndExecuteCommand passes exactly that object back to the
                // handler.
                asyncResult = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.BeginExecuteCommand(sessionId, uniqueDeviceTag, functionId, inputParameters, transactionId, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginExecuteCommand()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginExecuteCommand()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginExecuteCommand()");
                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "BeginExecuteCommand()");
            }
            return asyncResult;
        }

        public FunctionResult EndExecuteCommand(IAsyncResult asyncResult)
        {
            FunctionResult result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "EndExecuteCommand()");
                result = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.EndExecuteCommand(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "EndExecuteCommand()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "EndExecuteCommand()");
                // No session parameter here, so the fault carries the session id stored by
                // Initialize.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "EndExecuteCommand()");
                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "EndExecuteCommand()");
            }
            return result;
        }

        public void CancelExecuteCommand(Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "CancelExecuteCommand()");
                // Only the transaction id returned by the matching BeginExecuteCommand identifies
                // what to cancel; no session or device tag is passed.
                Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DeviceServicesHandler.CancelExecuteCommand(transactionId);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "CancelExecuteCommand()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "CancelExecuteCommand()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "CancelExecuteCommand()");
                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "CancelExecuteCommand()");
            }
        }
    }
}
