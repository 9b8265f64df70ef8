/*
 * Exposes persistency operations (record listing, record reads, persistent data reads and state,
 * and saving) as a per-session WCF service by forwarding each call to the persistency handler held
 * by the host environment. Initialize copies that handler into a field and must run before any
 * operation, because every operation calls through that field. Each operation wraps its single
 * forwarded call in the same frame: log start, call, translate failures, log end.
 * FaultException<FAOperationFault> passes through unchanged, while FA.FAException and any other
 * exception are logged and handed to the inherited ThrowFaultException. The asynchronous Begin/End
 * pairs pass the handler's IAsyncResult through untouched.
 */
using FA;
using FA.Fdt1DtmContextManagement;
using FA.FDT1Environment;
using FAService.FaultContracts;
using Fdt1DtmHost.DtmContext;
using Logging;
using System;
using FAService;
using System.ServiceModel;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// WCF creates one dispatcher per client session. With ConcurrencyMode.Multiple, calls of that
    /// session may run on it at the same time, all reading the one persistency field.
    /// MaxItemsInObjectGraph at int.MaxValue lifts the serializer's object count limit so large
    /// record sets can be sent.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = int.MaxValue)]
    public class PersistencyServicesDispatcher : ServiceDispatcher, IFAPersistency
    {
        /// <summary>
        /// This is the handler every operation forwards to, and it stays null until Initialize
        /// runs. An operation called before then fails with a NullReferenceException that the
        /// general catch turns into a fault.
        /// </summary>
        private IFAPersistency persistency = null;

        /// <summary>
        /// Full type name given to the logger as the source of every message.
        /// </summary>
        private string CLASS_NAME = typeof(PersistencyServicesDispatcher).FullName;

        /// <summary>
        /// Reads the handler from the host environment singleton. Fdt1ServicesEnvironment is only
        /// set by InitializeFdt1Services, so that must have run first or this line throws a
        /// NullReferenceException.
        /// </summary>
        public void Initialize(Guid sessionId)
        {
            persistency = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1PersistencyServiceHandler;
        }

        #region async methods
        /// <summary>
        /// Starts an asynchronous lookup of the records stored under dbKey. Callback and asyncState
        /// go to the handler unchanged, so the handler invokes the WCF completion callback, and the
        /// returned IAsyncResult is the one EndGetRecordInfosForDevice must later receive.
        /// </summary>
        public IAsyncResult BeginGetRecordInfosForDevice(Guid sessionId, string dbKey, Guid transactionId, AsyncCallback callback, Object asyncState)
        {
            // Returned as null only if ThrowFaultException comes back without throwing.
            IAsyncResult _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "BeginGetRecordInfosForDevice()");
                // The call is forwarded with every argument unchanged, so argument checks happen
                // in the handler, not here.
                _result = persistency.BeginGetRecordInfosForDevice(sessionId, dbKey, transactionId, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // Faults already in the contract's FAOperationFault form are only logged and
                // rethrown with a bare throw, so their detail and stack stay intact.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginGetRecordInfosForDevice()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginGetRecordInfosForDevice()");
                // Domain exceptions are converted by the inherited ThrowFaultException, which
                // receives the caller's sessionId.
                this.ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginGetRecordInfosForDevice()");
                // Any other exception, such as a NullReferenceException from an uninitialised
                // handler, is converted with empty strings for the three text arguments and a
                // fixed high criticality and error type.
                this.ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                // This also runs after a rethrow or converted fault, so every call logs an end
                // entry, even a failed one.
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "BeginGetRecordInfosForDevice()");
            }
            return _result;
        }

        /// <summary>
        /// Uses the same frame as BeginGetRecordInfosForDevice but selects records by device type
        /// info instead of a database key. Its IAsyncResult belongs to
        /// EndGetRecordInfosForDeviceType.
        /// </summary>
        public IAsyncResult BeginGetRecordInfosForDeviceType(Guid sessionId, FADeviceTypeInfo deviceTypeInfo, Guid transactionId, AsyncCallback callback, Object asyncState)
        {
            IAsyncResult _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "BeginGetRecordInfosForDeviceType()");
                // A null deviceTypeInfo is not checked here and reaches the handler as is.
                _result = persistency.BeginGetRecordInfosForDeviceType(sessionId, deviceTypeInfo, transactionId, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginGetRecordInfosForDeviceType()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginGetRecordInfosForDeviceType()");
                this.ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginGetRecordInfosForDeviceType()");
                this.ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "BeginGetRecordInfosForDeviceType()");
            }
            return _result;
        }

        /// <summary>
        /// Completes a BeginGetRecordInfosForDevice call and returns its records. asyncResult must
        /// be the object that Begin returned, since it is passed straight to the handler's matching
        /// End method.
        /// </summary>
        public PersistentDataRecords EndGetRecordInfosForDevice(IAsyncResult asyncResult)
        {
            PersistentDataRecords _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "EndGetRecordInfosForDevice()");
                _result = persistency.EndGetRecordInfosForDevice(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndGetRecordInfosForDevice()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndGetRecordInfosForDevice()");
                // No session id reaches End methods, so the fault is raised with Guid.Empty in
                // both conversion branches.
                this.ThrowFaultException(ex, Guid.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndGetRecordInfosForDevice()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "EndGetRecordInfosForDevice()");
            }
            return _result;
        }

        /// <summary>
        /// Completes a BeginGetRecordInfosForDeviceType call. Like the other End methods, it has no
        /// session id and converts failures with Guid.Empty.
        /// </summary>
        public PersistentDataRecords EndGetRecordInfosForDeviceType(IAsyncResult asyncResult)
        {
            PersistentDataRecords _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "EndGetRecordInfosForDeviceType()");
                _result = persistency.EndGetRecordInfosForDeviceType(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndGetRecordInfosForDeviceType()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndGetRecordInfosForDeviceType()");
                this.ThrowFaultException(ex, Guid.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndGetRecordInfosForDeviceType()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "EndGetRecordInfosForDeviceType()");
            }
            return _result;
        }

        /// <summary>
        /// Synchronously fetches a single record selected by dbKey and recordId and returns the
        /// handler's result as is.
        /// </summary>
        public PersistentDataRecord GetDataRecordByRecordId(Guid sessionId, string dbKey, string recordId)
        {
            PersistentDataRecord _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "GetDataRecordByRecordId()");
                _result = persistency.GetDataRecordByRecordId(sessionId, dbKey, recordId);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetDataRecordByRecordId()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetDataRecordByRecordId()");
                this.ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetDataRecordByRecordId()");
                // Unlike the FAException branch, which passes sessionId, this branch passes
                // Guid.Empty; the synchronous reads below follow the same split.
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "GetDataRecordByRecordId()");
            }
            // A null result from the handler and a null left by a catch branch that did not throw
            // look the same to the caller.
            return _result;
        }

        /// <summary>
        /// Returns the handler's raw byte array for the device identified by uniqueDeviceTag; the
        /// bytes are passed through without inspection.
        /// </summary>
        public byte[] GetPersistentData(Guid sessionId, string uniqueDeviceTag)
        {
            byte[] _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "GetPersistentData()");
                _result = persistency.GetPersistentData(sessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetPersistentData()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetPersistentData()");
                this.ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetPersistentData()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "GetPersistentData()");
            }
            return _result;
        }

        /// <summary>
        /// Starts saving faPersistentData under recordName for the device tag. recordIdToOverwrite
        /// and persistencyType go to the handler unchanged, and the handler decides how they are
        /// used. The returned IAsyncResult must be handed to EndSaveData.
        /// </summary>
        public IAsyncResult BeginSaveData(Guid sessionId, string uniqueDeviceTag, string recordName, FAPersistentData faPersistentData, InstanceDataType persistencyType, string recordIdToOverwrite, AsyncCallback callback, Object asyncState)
        {
            IAsyncResult _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "BeginSaveData()");
                _result = persistency.BeginSaveData(sessionId, uniqueDeviceTag, recordName, faPersistentData, persistencyType, recordIdToOverwrite, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginSaveData()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginSaveData()");
                this.ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "BeginSaveData()");
                // Here both conversion branches pass sessionId, as in the other Begin methods.
                this.ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "BeginSaveData()");
            }
            return _result;
        }

        /// <summary>
        /// Completes a BeginSaveData call. It returns nothing, so a save failure surfaces only as
        /// an exception or fault from this call.
        /// </summary>
        public void EndSaveData(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "EndSaveData()");
                persistency.EndSaveData(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndSaveData()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndSaveData()");
                // EndSaveData also converts with Guid.Empty, because only the IAsyncResult is
                // known here.
                this.ThrowFaultException(ex, Guid.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "EndSaveData()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "EndSaveData()");
            }
        }

        /// <summary>
        /// Reads one stored data record. All six arguments, including the FDT version, are passed
        /// to the handler untouched, and its FAPersistentData is returned as is.
        /// </summary>
        public FAPersistentData ReadData(Guid sessionId, string uniqueDeviceTag, string dbKey, string dataRecordId, InstanceDataType instanceDataType, FAFdtVersion fdtVersion)
        {
            FAPersistentData _result = null;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "ReadData()");
                _result = persistency.ReadData(sessionId, uniqueDeviceTag, dbKey, dataRecordId, instanceDataType, fdtVersion);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "ReadData()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "ReadData()");
                this.ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "ReadData()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "ReadData()");
            }
            return _result;
        }

        /// <summary>
        /// Returns the handler's persistency state for the device tag.
        /// </summary>
        public PersistentDataState GetPersistentDataState(Guid sessionId, string uniqueDeviceTag)
        {
            // INIT is the starting value and is returned only if a catch branch comes back without
            // throwing; otherwise the outcome is the handler's state or a fault.
            PersistentDataState _result = PersistentDataState.INIT;
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function Started"), CLASS_NAME, "GetPersistentDataState()");
                _result = persistency.GetPersistentDataState(sessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetPersistentDataState()");
                throw;
            }
            catch (FA.FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetPersistentDataState()");
                this.ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("{0}", ex.ToString()), CLASS_NAME, "GetPersistentDataState()");
                this.ThrowFaultException(ex, Guid.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.ERROR_CRITICALITY_HIGH, ErrorType.ERROR_TYPE_ERROR);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.Start, String.Format("Function ended"), CLASS_NAME, "GetPersistentDataState()");
            }
            return _result;
        }

        #endregion
    }
}
