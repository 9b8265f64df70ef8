/*
 * Forwards UI-function requests from a duplex WCF client to the IDtmContextFunctions that
 * Fdt1DtmHostEnvironment returns for a unique device tag, and relays the DTM's display events
 * through the client callback. One shared instance serves concurrent calls, so all clients share
 * its session id, callback and pending-execution list. Initialize must run first, since it
 * captures the callback the display handlers use. ExecuteFunction records an ExecutableFunction as
 * pending and subscribes a display handler; the handler matches that record, passes the control to
 * the UI plugin, notifies the client, unsubscribes and drops the record. The other operations each
 * forward one call, log it and map exceptions to faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

using FA;
using FA.DtmContext;
using Logging;
using FAService.FDT1Services;
using Fdt.Dtm.Functions;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// Dispatcher of DtmUiContextFunctions for DTM
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple,
                    InstanceContextMode = InstanceContextMode.Single,
                    UseSynchronizationContext = false)]
    public class DtmUiContextFunctionsServicesDispatcher : ServiceDispatcher,
                                                            IDtmUiContextFunctionsServices
    {
        #region Private variables
        /// <summary>
        /// Guid.Empty until Initialize runs. Each error path passes it to ThrowFaultException, so
        /// faults raised before Initialize carry Guid.Empty. Because the instance is shared, the
        /// most recent Initialize sets the value for all callers.
        /// </summary>
        private Guid sessionId = Guid.Empty;
        /// <summary>
        /// Set only by Initialize. Both display handlers call through it, so a display event must
        /// not reach them before Initialize has run.
        /// </summary>
        private IDtmUiContextFunctionsServicesCallback callback = null;
        private IDtmContextFunctions dtmFuntionContext = null;

        /// <summary>
        /// Function List of a DTM which executes Function
        /// </summary>
        private List<ExecutedFunction> executedFunctions = null;

        /// <summary>
        /// Get class name
        /// </summary>
        private string CLASS_NAME = typeof(DtmUiContextFunctionsServicesDispatcher).FullName;
        #endregion Private variables

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public DtmUiContextFunctionsServicesDispatcher()
        {
            // Holds executions that are still waiting for their display event. The list is created
            // once here and not replaced, which lets it serve as the lock object in
            // ExecuteFunction and in both handlers. The lock matters because concurrent operations
            // and DTM events can touch the list on different threads.
            this.executedFunctions = new List<ExecutedFunction>();
        }
        #endregion Constructor

        /// <summary>
        /// Initialize Process
        /// </summary>
        public void Initialize(Guid sessionId)
        {
            // A later call replaces the session id and the callback for every caller of this
            // shared instance.
            this.sessionId = sessionId;
            // GetCallbackChannel reads the channel of the operation now being served. Initialize
            // must therefore be called as a service operation by the duplex client that should
            // receive display events; outside an operation, OperationContext.Current is null.
            this.callback = OperationContext.Current.GetCallbackChannel<IDtmUiContextFunctionsServicesCallback>();
            // The same channel is also published through the host environment singleton.
            Fdt1DtmHostEnvironment.Instance.DtmUiContextFunctionsServicesCallback = this.callback;
        }

        /// <summary>
        /// Give instruction to stop or cancelling on processing commands
        /// </summary>
        public void CancelExecuteCommand(string uniqueDeviceTag, Guid transactionId)
        {
            // Each forwarding operation below has this shape. A FaultException<FAOperationFault>
            // is rethrown unchanged, so a fault already in wire form is not wrapped again. An
            // FAException goes to the two-argument ThrowFaultException overload. Anything else
            // goes to the long overload with empty strings, ErrorCriticality.Error and
            // ErrorType.Actual. The fault clause must stay ahead of the Exception clause, because
            // C# rejects a derived-type catch placed after its base type as unreachable.
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "CancelExecuteCommand()");
                // The context is looked up by tag on each call rather than held in a field, so
                // calls for different devices can share this one instance.
                GetDtmContextFunction(uniqueDeviceTag).CancelExecuteCommand(transactionId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "CancelExecuteCommand()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "CancelExecuteCommand()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "CancelExecuteCommand()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                // Runs after success and after a fault alike, so each start entry in the log gets
                // a matching end entry.
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "CancelExecuteCommand()");
            }
        }

        /// <summary>
        /// Close UI function
        /// </summary>
        /// <param name="invokeId">ID of function that raising event</param>
        public void CloseUiFunction(string uniqueDeviceTag, Guid invokeId)
        {
            // Same logging and fault mapping as CancelExecuteCommand; only the forwarded call
            // differs.
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "CloseUiFunction()");
                GetDtmContextFunction(uniqueDeviceTag).CloseUiFunction(invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "CloseUiFunction()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "CloseUiFunction()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "CloseUiFunction()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "CloseUiFunction()");
            }
        }

        /// <summary>
        /// Executes a function provided by the DTM
        /// </summary>
        /// <param name="functionItem">Function info</param>
        public void ExecuteFunction(string uniqueDeviceTag, Guid uiPluginId, FunctionItem functionItem, bool isModal)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "ExecuteFunction()");

                // Looked up before the inner try so that its catch can unsubscribe from the same
                // context. A failure here reaches the outer catches with nothing recorded or
                // subscribed.
                IDtmContextFunctions dtmContext = GetDtmContextFunction(uniqueDeviceTag);

                // Only ExecutableFunction items are tracked. Any other FunctionItem is still
                // executed below, but with no record and no subscription, so this call sets up no
                // display handling for it.
                ExecutableFunction function = functionItem as ExecutableFunction;
                // Stays null unless a record is created. The catch relies on this, because
                // List.Remove(null) finds nothing in a list that holds no null entries.
                ExecutedFunction executedFunction = null;
                try
                {
                    if (function != null)
                    {
                        // The record keeps the tag and the plugin id because the later display
                        // event carries neither. The handler needs both to route the control to
                        // the plugin that asked for it.
                        executedFunction = new ExecutedFunction(function.FunctionId, uniqueDeviceTag, uiPluginId);
                        // Locked because concurrent operations and handler runs on other threads
                        // read and change the same list.
                        lock (this.executedFunctions)
                        {
                            this.executedFunctions.Add(executedFunction);
                        }

                        // Each tracked call adds one subscription, so two pending executions on
                        // one device make the handler run twice per event. Example: functions 5
                        // and 7 are pending on device A with two non-modal subscriptions. An event
                        // for function 5 runs the handler twice: the first run takes record 5 and
                        // removes one subscription, and the second finds no pending 5 and returns.
                        // Record 7 and one subscription are left for its own event.
                        if (isModal)
                        {
                            dtmContext.DisplayModalUiFunctionEvent += new DisplayModalUiFunctionEventHandler(OnDisplayModalUiFunctionEvent);
                        }
                        else
                        {
                            dtmContext.DisplayNonModalUiFunctionEvent += new DisplayNonModalUiFunctionEventHandler(OnDisplayNonModalUiFunctionEvent);
                        }
                    }

                    // Called only after the record and the subscription exist, so a display event
                    // raised while this call is still running already finds both. The original
                    // functionItem is passed, so untracked items run too.
                    dtmContext.ExecuteFunction(functionItem, isModal);
                }
                catch
                {
                    // A function that failed shows no UI: forget it, so that it does not take a later display.
                    bool isPending;
                    // Locked like the other accesses, since a handler may be removing records at
                    // the same moment.
                    lock (this.executedFunctions)
                    {
                        // Remove returns false when no record was made or when a handler has
                        // already consumed it. In either case this call has no subscription of its
                        // own left to remove.
                        isPending = this.executedFunctions.Remove(executedFunction);
                    }

                    if (isPending && dtmContext != null)
                    {
                        // Uses the same isModal choice as the subscription above, so the handler
                        // removed matches the one this call added.
                        if (isModal)
                        {
                            dtmContext.DisplayModalUiFunctionEvent -= new DisplayModalUiFunctionEventHandler(OnDisplayModalUiFunctionEvent);
                        }
                        else
                        {
                            dtmContext.DisplayNonModalUiFunctionEvent -= new DisplayNonModalUiFunctionEventHandler(OnDisplayNonModalUiFunctionEvent);
                        }
                    }
                    // Rethrows the original exception so the outer catches log it and map it to a
                    // fault like any other failure.
                    throw;
                }
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "ExecuteFunction()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "ExecuteFunction()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "ExecuteFunction()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                // Logged once per call, including when the inner catch has cleaned up and
                // rethrown.
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "ExecuteFunction()");
            }
        }

        /// <summary>
        /// Get StatusItem of DataSource
        /// </summary>
        /// <param name="invokeId">ID of function that raising event</param>
        /// <returns>StatusItem</returns>
        public FAStatusItem GetDataSourceStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            // result is assigned only when the forwarded call returns normally.
            FAStatusItem result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "GetDataSourceStatusItem()");
                result = GetDtmContextFunction(uniqueDeviceTag).GetDataSourceStatusItem(invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetDataSourceStatusItem()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetDataSourceStatusItem()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetDataSourceStatusItem()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "GetDataSourceStatusItem()");
            }

            return result;
        }

        /// <summary>
        /// Get the count of functions that have been execuded
        /// </summary>
        /// <returns>Executed function count</returns>
        public int GetExecutedFunctionCount(string uniqueDeviceTag)
        {
            // The count comes from the DTM context, not from executedFunctions, which holds only
            // executions still waiting for display.
            int result = 0;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "GetExecutedFunctionCount()");
                result = GetDtmContextFunction(uniqueDeviceTag).GetExecutedFunctionCount();
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetExecutedFunctionCount()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetExecutedFunctionCount()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetExecutedFunctionCount()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "GetExecutedFunctionCount()");
            }

            return result;
        }

        /// <summary>
        /// Get function info
        /// </summary>
        /// <param name="invokeId">ID of function that raising event</param>
        /// <returns>Function info</returns>
        public FunctionItem GetFunctionItem(string uniqueDeviceTag, Guid invokeId)
        {
            FunctionItem result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "GetFunctionItem()");
                result = GetDtmContextFunction(uniqueDeviceTag).GetFunctionItem(invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctionItem()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctionItem()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctionItem()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "GetFunctionItem()");
            }

            return result;
        }

        /// <summary>
        /// Get function info by specifing Function id 
        /// </summary>
        /// <param name="functionId">FunctionId</param>
        /// <returns>Fdt.Dtm.Functions.FunctionItem</returns>
        public FunctionItem GetFunctionItemByFunctionId(string uniqueDeviceTag, int functionId)
        {
            FunctionItem result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "GetFunctionItemByFunctionId()");
                // Calls the int overload of GetFunctionItem, which selects by function id.
                // GetFunctionItem above passes a Guid invokeId instead.
                result = GetDtmContextFunction(uniqueDeviceTag).GetFunctionItem(functionId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctionItemByFunctionId()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctionItemByFunctionId()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctionItemByFunctionId()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "GetFunctionItemByFunctionId()");
            }

            return result;
        }

        /// <summary>
        /// Get the function information of the DTM
        /// </summary>
        public FunctionInfo GetFunctions(string uniqueDeviceTag, bool isGetFromMemory)
        {
            FunctionInfo result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "GetFunctions()");
                // isGetFromMemory is passed on unchanged; this layer adds no caching of its own.
                result = GetDtmContextFunction(uniqueDeviceTag).GetFunctions(isGetFromMemory);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctions()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctions()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetFunctions()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "GetFunctions()");
            }

            return result;
        }

        /// <summary>
        /// Get StatusItem of PrameterSummary
        /// </summary>
        /// <param name="invokeId">ID of function that raising event</param>
        /// <returns>StatusItem</returns>
        public FAStatusItem GetParameterSummaryStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            // The status item is returned as the DTM context gives it for this invokeId, with no
            // changes made here.
            FAStatusItem result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "GetParameterSummaryStatusItem()");
                result = GetDtmContextFunction(uniqueDeviceTag).GetParameterSummaryStatusItem(invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetParameterSummaryStatusItem()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetParameterSummaryStatusItem()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetParameterSummaryStatusItem()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "GetParameterSummaryStatusItem()");
            }

            return result;
        }

        /// <summary>
        /// Get StatusItem of ServiceMode
        /// </summary>
        /// <param name="invokeId">ID of function that raising event</param>
        /// <returns>StatusItem</returns>
        public FAStatusItem GetServiceModeStatusItem(string uniqueDeviceTag, Guid invokeId)
        {
            FAStatusItem result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "GetServiceModeStatusItem()");
                result = GetDtmContextFunction(uniqueDeviceTag).GetServiceModeStatusItem(invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetServiceModeStatusItem()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetServiceModeStatusItem()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "GetServiceModeStatusItem()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "GetServiceModeStatusItem()");
            }

            return result;
        }

        /// <summary>
        /// Get the default function displayed by default
        /// </summary>
        /// <param name="isCommunicationSet">Communication connecting flag</param>
        /// <param name="flag">Unknown</param>
        /// <returns>Function info</returns>
        public FunctionItem GetDefaultFunctionItem(string uniqueDeviceTag, bool isCommunicationSet, bool flag)
        {
            FunctionItem result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "LaunchDtmUiFunction()");
                // Both flags are passed to the DTM context unchanged; this dispatcher does not
                // interpret them.
                result = GetDtmContextFunction(uniqueDeviceTag).GetDefaultFunctionItem(isCommunicationSet, flag);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "LaunchDtmUiFunction()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "LaunchDtmUiFunction()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "LaunchDtmUiFunction()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "LaunchDtmUiFunction()");
            }

            return result;
        }

        /// <summary>
        /// Call after IDtmUserInterface.Initiailize
        /// </summary>
        /// <param name="invokeId">ID of function that raising event</param>
        public void OnControlLoaded(string uniqueDeviceTag, Guid invokeId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"),
                    CLASS_NAME, "OnControlLoaded()");
                // Forwarded unchanged; the dispatcher keeps no state about loaded controls.
                GetDtmContextFunction(uniqueDeviceTag).OnControlLoaded(invokeId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "OnControlLoaded()");
                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "OnControlLoaded()");
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()),
                    CLASS_NAME, "OnControlLoaded()");
                ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error, ErrorType.Actual);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"),
                    CLASS_NAME, "OnControlLoaded()");
            }
        }

        #region private Methods

        /// <summary>
        /// Handler of IDtmContextFunction's Event
        /// </summary>
        /// <param name="dtmUiControl">UI control</param>
        /// <param name="invokeId">The ID of the Function that raised the Event</param>
        /// <param name="title">The title of the window </param>
        private void OnDisplayNonModalUiFunctionEvent(object dtmUiControl, object dtmUiFunction, Guid invokeId, string title)
        {
            // The event hands over the function as object, and the cast recovers the function id
            // used to match pending records.
            ExecutableFunction function = dtmUiFunction as ExecutableFunction;

            ExecutedFunction executedFunction;
            lock (this.executedFunctions)
            {
                // Find returns the first match in insertion order, so the oldest pending execution
                // of a function id is served first. Records already flagged IsSetToHandler are
                // skipped.
                executedFunction = this.executedFunctions.Find((f => f.FunctionId == function.FunctionId && !f.IsSetToHandler));
            }

            // The handler runs once for each function executed on this device; only one of them is displayed now.
            if (executedFunction == null)
            {
                return;
            }

            // The control is passed to the plugin before the client callback is made.
            SetUiControlToPlugin(dtmUiControl, executedFunction.UiPluginId);

            // Tag and plugin id come from the matched record; the function, invokeId and title
            // come from the event.
            callback.OnDisplayNonModalUiFunctionEvent(executedFunction.UniqueDeviceTag, executedFunction.UiPluginId, 
                dtmUiFunction, invokeId, title);

            // The context is looked up again by the record's tag, because the handler receives no
            // reference to the event source.
            var dtm = this.GetDtmContextFunction(executedFunction.UniqueDeviceTag);
            // Removes one subscription of this handler, balancing the one that ExecuteFunction
            // added for this record. Subscriptions of other pending executions stay in place.
            dtm.DisplayNonModalUiFunctionEvent -= new DisplayNonModalUiFunctionEventHandler(OnDisplayNonModalUiFunctionEvent);
            // The record is flagged before it is removed, so a Find that runs before the Remove
            // below skips it.
            executedFunction.IsSetToHandler = true;
            // Removing the record keeps the list to executions still waiting. It also makes the
            // catch in ExecuteFunction treat a consumed record as not pending.
            lock (this.executedFunctions) { this.executedFunctions.Remove(executedFunction); }
        }

        /// <summary>
        /// Handler of IDtmContextFunction's Event
        /// </summary>
        /// <param name="dtmUiControl">UI control</param>
        /// <param name="invokeId">The ID of the Function that raised the Event</param>
        /// <param name="title">The title of the window </param>
        private void OnDisplayModalUiFunctionEvent(object dtmUiControl, object dtmUiFunction, Guid invokeId, string title)
        {
            // Mirrors the non-modal handler, but listens to the modal event and uses the modal
            // callback.
            ExecutableFunction function = dtmUiFunction as ExecutableFunction;

            ExecutedFunction executedFunction;
            lock (this.executedFunctions)
            {
                // Modal and non-modal records share one list and the match ignores modality. A
                // modal event can therefore take a pending record with the same function id that a
                // non-modal execution created.
                executedFunction = this.executedFunctions.Find((f => f.FunctionId == function.FunctionId && !f.IsSetToHandler));
            }

            // The handler runs once for each function executed on this device; only one of them is displayed now.
            if (executedFunction == null)
            {
                return;
            }
            // Same order as the non-modal handler: the plugin gets the control first, then the
            // client is notified.
            SetUiControlToPlugin(dtmUiControl, executedFunction.UiPluginId);

            this.callback.OnDisplayModalUiFunctionEvent(executedFunction.UniqueDeviceTag, executedFunction.UiPluginId, 
                dtmUiFunction, invokeId, title);

            var dtm = GetDtmContextFunction(executedFunction.UniqueDeviceTag);
            // Removes one modal subscription of this handler, balancing the one added in
            // ExecuteFunction.
            dtm.DisplayModalUiFunctionEvent -= new DisplayModalUiFunctionEventHandler(OnDisplayModalUiFunctionEvent);
            executedFunction.IsSetToHandler = true;
            lock (this.executedFunctions) { this.executedFunctions.Remove(executedFunction); }
        }

        /// <summary>
        /// Set the UI control to IUiPluginHandler
        /// </summary>
        /// <param name="dtmUiControl">UI control</param>
        private void SetUiControlToPlugin(object dtmUiControl, Guid uiPluginId)
        {
            // Passes the control object and plugin id unchanged to the environment's
            // ControlSetter.
            Fdt1DtmHostEnvironment.Instance.ControlSetter.SetUserControl(uiPluginId, dtmUiControl);
        }

        /// <summary>
        /// Get the DTM context of FDT1.0 Services
        /// </summary>
        /// <returns></returns>
        private IDtmContextFunctions GetDtmContextFunction(string uniqueDeviceTag)
        {
            // The single lookup point used by each forwarding operation and by both handlers;
            // nothing is cached here.
            return Fdt1DtmHostEnvironment.Instance.GetDtmContexFunctions(uniqueDeviceTag);
        }

        #endregion private Methods

        #region Inner class

        /// <summary>
        /// The class that manage function
        /// </summary>
        private class ExecutedFunction
        {
            /// <summary>
            /// Function id
            /// </summary>
            public int FunctionId { get; private set; }

            /// <summary>
            /// Unique device tag.
            /// </summary>
            public string UniqueDeviceTag { get; private set; }

            /// <summary>
            /// Plugin id of UI function host
            /// </summary>
            public Guid UiPluginId { get; private set; }

            /// <summary>
            /// Value of FunctionOpenning is TRUE after handler is settted. Nomally is False
            /// </summary>
            public bool IsSetToHandler { get; set; }

            /// <summary>
            /// Initialize ExecutedFunction
            /// </summary>
            /// <param name="functionId">The id of function</param>
            /// <param name="uiPluginId">The plugin id of UI function host</param>
            public ExecutedFunction(int functionId, string uniqueDeviceTag, Guid uiPluginId)
            {
                // All values are fixed at construction except IsSetToHandler. It starts false,
                // meaning the record still waits for its display event, and only the display
                // handlers set it to true.
                FunctionId = functionId;
                UniqueDeviceTag = uniqueDeviceTag;
                UiPluginId = uiPluginId;
                IsSetToHandler = false;
            }
        }

        #endregion Inner class
    }
}
