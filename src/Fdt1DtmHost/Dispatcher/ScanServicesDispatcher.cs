/*
 * Exposes network scan and status-update operations to WCF clients and forwards each call to the
 * scan service handler held by the host environment. Initialize must run first in a session: it
 * registers the client's callback channel with the environment and fetches the handler that the
 * other operations delegate to. The Begin/End pairs follow the asynchronous pattern and pass the
 * handler's IAsyncResult straight through, so each End call receives the object its Begin call
 * produced. Every operation writes start and end log entries around the call and turns failures
 * into fault exceptions for the client.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FAService;
using FA;
using Logging;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// PerSession gives each client session its own dispatcher, so the handler reference set by
    /// Initialize belongs to that session. Multiple lets several calls run on that instance at
    /// once. The maximum MaxItemsInObjectGraph removes the item limit when large results such as
    /// long device lists are serialized.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerSession, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, MaxItemsInObjectGraph = Int32.MaxValue)]
    public class ScanServicesDispatcher : ServiceDispatcher, IFANetworkScanService
    {
        /// <summary>
        /// Full type name passed to every log call as the source class.
        /// </summary>
        private string CLASS_NAME = typeof(ScanServicesDispatcher).FullName;

        /// <summary>
        /// Null until Initialize runs; a call made before then fails on the null reference, and the
        /// general handler turns that into a minor-criticality fault.
        /// </summary>
        private IFANetworkScanService scanService;

        public void Initialize(Guid sessionId)
        {
            // OperationContext.Current is set only while a service call is running, which is why
            // the callback channel is read here rather than at construction.
            IFANetworkScanServiceCallback callback = OperationContext.Current.GetCallbackChannel<IFANetworkScanServiceCallback>();
            // The channel is assigned on the host environment reached through the static Instance,
            // not kept on this per-session object.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FAScanServicesCallBack = callback;

            // Read once here, so later changes to the environment's handler are not seen by this
            // session; every operation below delegates to this reference.
            scanService = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ScanServiceHandler;
        }

        /// <summary>
        /// The returned IAsyncResult is the handler's own, so WCF hands that same object to
        /// EndScan, which passes it back to the handler. Catch order matters: an operation fault is
        /// rethrown as is, an FAException is wrapped with this session id, and anything else
        /// becomes a minor-criticality fault.
        /// </summary>
        public IAsyncResult BeginScan(Guid sessionId, Guid transactionId, Guid projectId, List<string> channelIds, string uniqueDeviceTag, bool showOnlyProjectDevices, AsyncCallback callback, object asyncState)
        {
            // Stays null unless the handler's BeginScan returns.
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "BeginScan()");
                // Delegate the call to the FDT1 service.
                asyncResult = scanService.BeginScan(sessionId, transactionId, projectId, channelIds, uniqueDeviceTag, showOnlyProjectDevices, callback, asyncState);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultException)
            {
                // Already a contract fault the client understands, so it is only logged and
                // rethrown with a bare throw, which keeps the original stack trace.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", faultException.ToString()), CLASS_NAME, "BeginScan()");
                throw;
            }
            catch (FA.FAException fAExcep)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", fAExcep.ToString()), CLASS_NAME, "BeginScan()");
                // Begin methods have the session id at hand and pass it into the fault; Cancel and
                // End methods pass Guid.Empty instead.
                this.ThrowFaultException(fAExcep, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginScan()");
                // Exceptions outside the FA hierarchy get empty text fields and minor criticality.
                this.ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, FA.ErrorCriticality.ERROR_CRITICALITY_MINOR);
            }
            finally
            {
                // Runs on success and on every failure path, so each start entry is paired with an
                // end entry.
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "BeginScan()");
            }

            return (asyncResult);
        }

        /// <summary>
        /// Only the transaction id is available here, so faults raised in this method carry
        /// Guid.Empty as the session.
        /// </summary>
        public void CancelScan(Guid transactionId)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "CancelScan()");
                // Delegate the call to the FDT1 service.
                scanService.CancelScan(transactionId);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", faultException.ToString()), CLASS_NAME, "CancelScan()");
                throw;
            }
            catch (FA.FAException fAExcep)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", fAExcep.ToString()), CLASS_NAME, "CancelScan()");
                this.ThrowFaultException(fAExcep, Guid.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "CancelScan()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, FA.ErrorCriticality.ERROR_CRITICALITY_MINOR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "CancelScan()");
            }
        }

        /// <summary>
        /// Expects the IAsyncResult returned by BeginScan and yields the devices the handler
        /// reports for that scan. A cancelled scan is reported to the client through its own
        /// cancellation fault instead of the general one.
        /// </summary>
        public List<FADeviceScanInfo> EndScan(IAsyncResult asyncResult)
        {
            List<FADeviceScanInfo> scanInfo = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "EndScan()");
                // Delegate the call to the FDT1 service.
                scanInfo = scanService.EndScan(asyncResult);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", faultException.ToString()), CLASS_NAME, "EndScan()");
                throw;
            }
            catch (FA.CommonUtil.AsyncOperationCancelledException opCancExcep)
            {
                // This handler comes before the FAException handler, so a cancellation is matched
                // here first and mapped by ThrowOperationCancelledFaultException.
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", opCancExcep.ToString()), CLASS_NAME, "EndScan()");
                this.ThrowOperationCancelledFaultException(opCancExcep);
            }
            catch (FA.FAException fAExcep)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", fAExcep.ToString()), CLASS_NAME, "EndScan()");
                this.ThrowFaultException(fAExcep, Guid.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "EndScan()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, FA.ErrorCriticality.ERROR_CRITICALITY_MINOR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "EndScan()");
            }
            // Returns the handler's list unchanged; no filtering happens in the dispatcher.
            return scanInfo;
        }

        /// <summary>
        /// Same pass-through and fault mapping as BeginScan, but without channel ids or the
        /// project-device flag. The result must be given to EndStatusUpdate, not EndScan.
        /// </summary>
        public IAsyncResult BeginStatusUpdate(Guid sessionId, Guid transactionId, Guid projectId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "BeginStatusUpdate()");
                // Delegate the call to the FDT1 service.
                asyncResult = scanService.BeginStatusUpdate(sessionId, transactionId, projectId, uniqueDeviceTag, callback, asyncState);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", faultException.ToString()), CLASS_NAME, "BeginStatusUpdate()");
                throw;
            }
            catch (FA.FAException fAExcep)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", fAExcep.ToString()), CLASS_NAME, "BeginStatusUpdate()");
                this.ThrowFaultException(fAExcep, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginStatusUpdate()");
                this.ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, FA.ErrorCriticality.ERROR_CRITICALITY_MINOR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "BeginStatusUpdate()");
            }

            return (asyncResult);
        }

        /// <summary>
        /// Unlike EndScan there is no separate cancellation handler, so a cancellation exception
        /// goes to whichever remaining handler matches its type.
        /// </summary>
        public List<FADeviceScanInfo> EndStatusUpdate(IAsyncResult asyncResult)
        {
            List<FADeviceScanInfo> scanInfo = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function Started"), CLASS_NAME, "EndStatusUpdate()");
                // Delegate the call to the FDT1 service.
                scanInfo = scanService.EndStatusUpdate(asyncResult);
            }
            catch (FaultException<FAService.FaultContracts.FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", faultException.ToString()), CLASS_NAME, "EndStatusUpdate()");
                throw;
            }
            catch (FA.FAException fAExcep)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", fAExcep.ToString()), CLASS_NAME, "EndStatusUpdate()");
                this.ThrowFaultException(fAExcep, Guid.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, string.Format("{0}", ex.ToString()), CLASS_NAME, "EndStatusUpdate()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, FA.ErrorCriticality.ERROR_CRITICALITY_MINOR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Function ended"), CLASS_NAME, "EndStatusUpdate()");
            }

            return scanInfo;
        }
    }
}
