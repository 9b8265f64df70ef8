/*
 * Exposes device instance operations (check-and-prepare, load, reload, unload, connect,
 * disconnect, type and context queries) as a per-session WCF service, and forwards each call to
 * one handler held by the shared host environment. A client must call Initialize first. It stores
 * the session id and the client's callback channel, fetches the handler, and subscribes to three
 * connection events whose handlers push notifications back through that channel. Every Begin/End
 * method and GetTypeInfo wraps its forwarded call in the same pattern: log entry, rethrow typed
 * operation faults unchanged, convert FAException and any other exception through
 * ThrowFaultException, and log exit in a finally block. Dispose removes the event subscriptions,
 * and Initialize also calls it so that repeated initialization never stacks handlers.
 */
using System;

using System.ServiceModel;

using FAService;
using FAService.FaultContracts;

using Logging;

using FA;
using FA.ServiceClients;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// PerSession gives each client session its own instance, so the fields below belong to one
    /// client. Multiple lets WCF run several calls of that session on different threads at once,
    /// and nothing here locks the fields Initialize writes. Setting MaxItemsInObjectGraph to
    /// Int32.MaxValue removes the serializer's item cap, so large instance and type info objects
    /// can cross the wire.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     MaxItemsInObjectGraph = Int32.MaxValue)]
    public class DeviceInstanceMgmtServicesDispatcher : ServiceDispatcher, IFADevInstanceMgmt, IDisposable
    {
        #region Constructor
        /// <summary>
        /// Sets nothing up. The instance cannot do work until Initialize runs, because
        /// deviceInstanceManagement stays null until then; a forwarded Begin/End or GetTypeInfo
        /// call would throw a NullReferenceException, which the general catch turns into a fault.
        /// </summary>
        public DeviceInstanceMgmtServicesDispatcher()
        {
        }
        #endregion

        #region Implementation of IFADevInstanceMgmt
        /// <summary>
        /// Full type name used as the source string of every log entry, paired with a per-method
        /// label.
        /// </summary>
        private string CLASS_NAME = typeof(DeviceInstanceMgmtServicesDispatcher).FullName;

        /// <summary>
        /// Session id recorded by Initialize. The End methods and the three event handlers use this
        /// field. The Begin methods and GetTypeInfo take their own sessionId parameter, which
        /// shadows this field inside them.
        /// </summary>
        private Guid sessionId;
        /// <summary>
        /// Duplex channel of the client that called Initialize, used only by the event handlers at
        /// the bottom. Inside each Begin method the AsyncCallback parameter, also named callback,
        /// shadows this field. Those methods therefore hand the caller's completion delegate, not
        /// this channel, to the handler.
        /// </summary>
        private IFADevInstanceMgmtCallback callback;
        /// <summary>
        /// Handler taken from the host environment in Initialize, which does the real work for
        /// every operation. Dispose reads its null state to tell whether Initialize has run.
        /// </summary>
        private IFADevInstanceMgmt deviceInstanceManagement;

        /// <summary>
        /// Binds this instance to a client session and must precede every other operation. It has
        /// to run inside a WCF call, because OperationContext.Current only refers to a call while
        /// one is being processed.
        /// </summary>
        public void Initialize(Guid sessionId)
        {
            this.sessionId = sessionId;

            // Read from the current call's context, so it reaches the client that invoked
            // Initialize and no other.
            callback = OperationContext.Current.GetCallbackChannel<IFADevInstanceMgmtCallback>();

            // Stores the channel in a single slot on the shared environment. Each Initialize, from
            // any session, overwrites that slot, so code reading it reaches the most recently
            // initialized client. This instance keeps its own copy in the field for its event
            // forwarding.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FADevInstanceMgmtCallback = callback;

            // Must be assigned before the Dispose call below, because Dispose skips unsubscribing
            // while this field is null. On a first Initialize the removal then runs against
            // handlers never added, which leaves a standard event unchanged.
            deviceInstanceManagement =
                Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1DevInstanceServiceHandler;

            //Subscribe for events, once however often the session initializes
            Dispose();
            // A new delegate is built each time, yet Dispose can still remove it, because delegate
            // equality compares target instance and method rather than object identity. The event
            // source is shared across the host, and the handlers forward each event without
            // filtering by device tag.
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.DtmConnectionManagement.CommunicationInProgressEvent += new CommunicationInProgressHandler(OnCommunicationInProgressEvent);
            // Feeds OnCommunicationSetEvent, which reports link status changes to the client; this
            // is how connect and disconnect results reach it, apart from the End methods.
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.DtmConnectionManagement.CommunicationSetEvent += new CommunicationSetHandler(OnCommunicationSetEvent);
            // The three subscriptions here match the three removals in Dispose one for one. Adding
            // an event here needs a matching removal there, or repeated Initialize calls would add
            // that handler again each time.
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.DtmConnectionManagement.PresentationStateChangedEvent += new PresentationStateChangedHandler(OnPresentationStateChangedEvent);
        }

        /// <summary>
        /// Unsubscribes from the events when the session ends, so that they no longer reach its callback.
        /// </summary>
        public void Dispose()
        {
            // Skips the removals when Initialize never ran, for example when WCF disposes an
            // instance whose session never initialized. The field is not cleared afterwards, so a
            // second Dispose repeats the removals, and those find nothing left to remove.
            if (deviceInstanceManagement != null)
            {
                // Equal delegates (same target and method) match the ones added in Initialize.
                // Only this instance's handlers come off the shared source, and other sessions
                // keep receiving events.
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.DtmConnectionManagement.CommunicationInProgressEvent -= new CommunicationInProgressHandler(OnCommunicationInProgressEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.DtmConnectionManagement.CommunicationSetEvent -= new CommunicationSetHandler(OnCommunicationSetEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.DtmConnectionManagement.PresentationStateChangedEvent -= new PresentationStateChangedHandler(OnPresentationStateChangedEvent);
            }
        }

        /// <summary>
        /// Starts the check-and-prepare step of a load by passing every argument to the handler
        /// unchanged, including the caller's completion delegate and state. The returned
        /// IAsyncResult is what the caller later passes to EndCheckAndPrepareLoad.
        /// </summary>
        public IAsyncResult BeginCheckAndPrepareLoad(Guid sessionId, string uniqueDeviceTag, string deviceDisplayLabel, 
                                                     FADevicePathInfo devicePathInfo, FADeviceTypeInfo typeInfo, 
                                                     FADtmInfo dtmInfo, FAInstanceConfig instanceConfig, 
                                                     FAInstanceDataInfo instanceDataInfo,
                                                     AsyncCallback callback, object asyncState)
        {
            // Stays null unless the handler call returns. Every catch below either rethrows or
            // calls ThrowFaultException, so null comes back only on a path where that helper
            // returns normally.
            IAsyncResult asyncResult = null;

            // Catch order matters here. The typed fault clause comes first so that the general
            // Exception clause below cannot capture it, and C# rejects a general catch placed
            // before a more specific one.
            try
            {
                // Low-priority start entry. The "Function ended" entry in finally pairs with it,
                // so every call leaves a start and an end mark in the log.
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Creating LoadInstanceSequence sequence"), 
                                                                                    CLASS_NAME, "BeginCheckAndPrepareLoad()");

                // The handler owns the asynchronous work. This class only relays the result, so
                // completion timing and the state object's meaning are decided by the handler.
                asyncResult = 
                    deviceInstanceManagement.BeginCheckAndPrepareLoad(sessionId, uniqueDeviceTag, deviceDisplayLabel, 
                                                                      devicePathInfo, typeInfo, dtmInfo, instanceConfig, 
                                                                      instanceDataInfo, 
                                                                      callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                // The message is built as "{0} on {1}:{2} -- {3}". A fault raised in method M from
                // assembly A with text "T" logs as "FaultException`1 on A:M -- T", with the type
                // name taken from GetType().Name.
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginCheckAndPrepareLoad()");

                // A bare throw keeps the original stack trace and fault detail, so a fault already
                // shaped for the client passes through without being wrapped again.
                throw;
            }
            catch (FAException ex)
            {
                // Logged with ToString, which for an exception normally includes type, message,
                // stack trace and inner exceptions. That is fuller than the short format used for
                // the other two cases.
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginCheckAndPrepareLoad()");

                // Turns the domain exception into a client-facing fault tagged with the session id
                // this call received.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                // Catches everything not caught above, including the NullReferenceException raised
                // when Initialize has not yet set the handler.
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginCheckAndPrepareLoad()");

                // Begin methods pass their sessionId parameter here. Compare the End methods,
                // whose general catch calls the overload without a session id.
                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                // Runs on success and failure alike, so the end entry is written even when a fault
                // leaves the method.
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"), 
                                                                                    CLASS_NAME, "BeginCheckAndPrepareLoad()");
            }

            // On success this is the handler's own IAsyncResult, not a wrapper, so the End call
            // below can pass it straight back to the handler.
            return asyncResult;
        }

        /// <summary>
        /// Completes the check-and-prepare step. Under the Begin/End pattern, the operation's
        /// failure surfaces from the handler's End call and is then converted by the catches here.
        /// </summary>
        public void EndCheckAndPrepareLoad(IAsyncResult asyncResult)
        {
            // Same three-way catch as the Begin methods. It differs only in which session id
            // reaches ThrowFaultException.
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Calling end sequence"),
                                                                                    CLASS_NAME, "EndCheckAndPrepareLoad()");

                // The object must be the one BeginCheckAndPrepareLoad returned, since it goes to
                // the handler unchanged.
                deviceInstanceManagement.EndCheckAndPrepareLoad(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndCheckAndPrepareLoad()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "EndCheckAndPrepareLoad()");

                // Uses the field from Initialize, because End methods get no session id argument.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndCheckAndPrepareLoad()");

                // Unlike the FAException clause above, this calls the overload that takes no
                // session id.
                ThrowFaultException(ex);
            }
            finally
            {
                // Closing log entry, written whichever way the End call finished.
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "EndCheckAndPrepareLoad()");
            }
        }


        /// <summary>
        /// Starts loading the instance identified by uniqueDeviceTag, then creates the host's DTM
        /// context for that tag. Other code in the host can look the context up from the moment
        /// this method returns.
        /// </summary>
        public IAsyncResult BeginLoadInstance(Guid sessionId, string uniqueDeviceTag,
                                              AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Creating LoadInstanceSequence sequence"),
                                                                                    CLASS_NAME, "BeginLoadInstance()");

                // The handler call runs first, so if it throws, no DTM context is created for the
                // tag. If CreateDtmContext itself throws, the load has already started, yet the
                // caller receives a fault instead of the IAsyncResult.
                asyncResult =
                    deviceInstanceManagement.BeginLoadInstance(sessionId, uniqueDeviceTag, callback, asyncState);

                //Create DTM context.
                Fdt1DtmHostEnvironment.Instance.DtmContextManager.CreateDtmContext(uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginLoadInstance()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginLoadInstance()");

                // A failed load start, from either the handler or context creation, reaches the
                // client tagged with this call's session id.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginLoadInstance()");

                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "BeginLoadInstance()");
            }

            // Returned only after the context exists, so a caller that gets this object can rely
            // on the tag's DTM context having been created.
            return asyncResult;
        }

        /// <summary>
        /// Completes the load. By this point the tag's DTM context already exists, created in
        /// BeginLoadInstance, and this method does not touch it.
        /// </summary>
        public void EndLoadInstance(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Calling end sequence"),
                                                                                    CLASS_NAME, "EndLoadInstance()");

                // The handler matches this object to the load it started; the tag itself is not
                // needed here.
                deviceInstanceManagement.EndLoadInstance(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndLoadInstance()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "EndLoadInstance()");

                // Tagged with the session id recorded by Initialize.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndLoadInstance()");

                // Uses the overload without a session id, as every End method does for this case.
                ThrowFaultException(ex);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "EndLoadInstance()");
            }
        }


        /// <summary>
        /// Forwards a reload with new instance data and DTM info. Unlike load and unload, it does
        /// not call the DTM context manager, so this class leaves the tag's existing context as it
        /// is.
        /// </summary>
        public IAsyncResult BeginReloadInstance(Guid sessionId, string uniqueDeviceTag,
                                               FAInstanceDataInfo instanceDataInfo, FADtmInfo dtmInfo,
                                               AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Creating ReloadInstanceSequence sequence"),
                                                                                    CLASS_NAME, "BeginReloadInstance()");

                // The argument order here differs from the parameter list only in line breaks;
                // every value goes through as received.
                asyncResult =
                    deviceInstanceManagement.BeginReloadInstance(sessionId, uniqueDeviceTag,
                                                instanceDataInfo, dtmInfo, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginReloadInstance()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginReloadInstance()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginReloadInstance()");

                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "BeginReloadInstance()");
            }

            return asyncResult;
        }

        /// <summary>
        /// Completes a reload begun by BeginReloadInstance. It follows the same logging and
        /// conversion pattern as the other End methods.
        /// </summary>
        public void EndReloadInstance(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Calling end sequence"),
                                                                                    CLASS_NAME, "EndReloadInstance()");

                // The handler receives the object BeginReloadInstance returned and nothing else
                // from this class.
                deviceInstanceManagement.EndReloadInstance(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndReloadInstance()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "EndReloadInstance()");

                // FAException from the reload completes as a fault carrying the session id
                // recorded by Initialize.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndReloadInstance()");

                ThrowFaultException(ex);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "EndReloadInstance()");
            }
        }


        /// <summary>
        /// Starts the unload and, once the handler call returns, removes the tag's DTM context.
        /// Removal happens before EndUnloadInstance runs, while the unload may still be in
        /// progress.
        /// </summary>
        public IAsyncResult BeginUnloadInstance(Guid sessionId, string uniqueDeviceTag,
                                                AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Creating UnloadInstanceSequence sequence"),
                                                                                    CLASS_NAME, "BeginUnloadInstance()");

                // If this call throws, the removal below is skipped and the tag's context stays
                // registered. If the removal throws, the unload is already under way but the
                // caller gets a fault.
                asyncResult = deviceInstanceManagement.BeginUnloadInstance(sessionId, uniqueDeviceTag, callback, asyncState);

                //Remove DTM context.
                Fdt1DtmHostEnvironment.Instance.DtmContextManager.RemoveDtmContext(uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginUnloadInstance()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginUnloadInstance()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginUnloadInstance()");

                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "BeginUnloadInstance()");
            }

            // Returned after the context is gone, so a caller completing the unload later will
            // find no context for the tag in the manager.
            return asyncResult;
        }

        /// <summary>
        /// Completes the unload. The tag's DTM context was already removed in BeginUnloadInstance.
        /// </summary>
        public void EndUnloadInstance(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Calling end sequence"),
                                                                                    CLASS_NAME, "EndUnloadInstance()");

                // Failures here come only from the handler; the context removal already finished
                // in the Begin step.
                deviceInstanceManagement.EndUnloadInstance(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndUnloadInstance()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "EndUnloadInstance()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndUnloadInstance()");

                ThrowFaultException(ex);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "EndUnloadInstance()");
            }
        }


        /// <summary>
        /// Starts a connect for the device tag. Link status changes raised by the shared connection
        /// management reach the client separately, through OnCommunicationSetEvent, and not through
        /// this method's result.
        /// </summary>
        public IAsyncResult BeginConnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Creating SetCommunicationLinkSequence sequence"), 
                                                                                    CLASS_NAME, "BeginConnect()");

                // The caller's completion delegate and state pass through unchanged, so the
                // client's async callback fires when the handler signals completion.
                asyncResult = deviceInstanceManagement.BeginConnect(sessionId, uniqueDeviceTag, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginConnect()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginConnect()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginConnect()");

                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"), 
                                                                                    CLASS_NAME, "BeginConnect()");
            }

            return asyncResult;
        }

        /// <summary>
        /// Completes a connect. Any failure from the link setup surfaces through the handler's End
        /// call and is converted below.
        /// </summary>
        public void EndConnect(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Calling end sequence"),
                                                                                    CLASS_NAME, "EndConnect()");

                // Passes the IAsyncResult from BeginConnect back to the handler unchanged.
                deviceInstanceManagement.EndConnect(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndConnect()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "EndConnect()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndConnect()");

                // General exceptions from completing a connect become faults without the session
                // id.
                ThrowFaultException(ex);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"), 
                                                                                    CLASS_NAME, "EndConnect()");
            }
        }


        /// <summary>
        /// Starts a disconnect for the device tag. As with connect, the resulting link status
        /// change also reaches the client through the shared event, with this session's id.
        /// </summary>
        public IAsyncResult BeginDisconnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Creating UnsetCommunicationLinkSequence sequence"), 
                                                                                    CLASS_NAME, "BeginDisconnect()");

                // The tag identifies which device's link the handler tears down; this class does
                // no validation of it.
                asyncResult = deviceInstanceManagement.BeginDisconnect(sessionId, uniqueDeviceTag, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginDisconnect()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginDisconnect()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginDisconnect()");

                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"), 
                                                                                    CLASS_NAME, "BeginDisconnect()");
            }

            return asyncResult;
        }

        /// <summary>
        /// Completes a disconnect. It leaves the DTM context alone; only unload removes it.
        /// </summary>
        public void EndDisconnect(IAsyncResult asyncResult)
        {
            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Calling end sequence"),
                                                                                    CLASS_NAME, "EndDisconnect()");

                // Passes the object from BeginDisconnect straight to the handler.
                deviceInstanceManagement.EndDisconnect(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndDisconnect()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "EndDisconnect()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndDisconnect()");

                ThrowFaultException(ex);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"), 
                                                                                    CLASS_NAME, "EndDisconnect()");
            }
        }

        /// <summary>
        /// Synchronous query wrapped in the same logging and fault pattern. It returns whatever the
        /// handler returns, null included, and null also stands when no exception escapes the
        /// catches.
        /// </summary>
        public Fdt.Dtm.TypeInfo GetTypeInfo(Guid sessionId, string uniqueDeviceTag)
        {
            Fdt.Dtm.TypeInfo typeInfo = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Getting the typeInfo of deviceTag = {0}", uniqueDeviceTag), 
                                                                                    CLASS_NAME, "GetTypInfo()");
                                
                // Runs on the calling WCF thread. With ConcurrencyMode.Multiple, this may overlap
                // other calls of the same session.
                typeInfo = deviceInstanceManagement.GetTypeInfo(sessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "GetTypInfo()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "GetTypInfo()");

                // Uses this method's sessionId parameter, which shadows the field.
                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "GetTypInfo()");

                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"), 
                                                                                    CLASS_NAME, "GetTypInfo()");
            }

            // Null when a catch path returns normally rather than throwing.
            return typeInfo;
        }

        /// <summary>
        /// Starts the DTM context info query. Its result comes back through EndGetDtmContextInfo,
        /// not through the DTM context manager used by load and unload.
        /// </summary>
        public IAsyncResult BeginGetDtmContextInfo(Guid sessionId, string uniqueDeviceTag, FADeviceTypeInfo typeInfo, 
                                                   AsyncCallback callback, object asyncState)
        {
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Creating GetDtmContextInfoSequence sequence"),
                                                                                    CLASS_NAME, "BeginGetDtmContextInfo()");

                // The type info goes to the handler unchanged; this class does not inspect it.
                asyncResult =
                    deviceInstanceManagement.BeginGetDtmContextInfo(sessionId, uniqueDeviceTag, typeInfo, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginGetDtmContextInfo()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "BeginGetDtmContextInfo()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "BeginGetDtmContextInfo()");

                ThrowFaultException(ex, sessionId);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "BeginGetDtmContextInfo()");
            }

            return asyncResult;
        }

        /// <summary>
        /// Completes the context info query and returns the handler's result. It stays null if a
        /// catch path returns without throwing.
        /// </summary>
        public DtmContextInfo EndGetDtmContextInfo(IAsyncResult asyncResult)
        {
            DtmContextInfo dtmContextInfo = null;

            try
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Calling end sequence"),
                                                                                    CLASS_NAME, "EndGetDtmContextInfo()");

                // The handler's End call yields the DtmContextInfo for the matching Begin call's
                // tag and type info.
                dtmContextInfo = deviceInstanceManagement.EndGetDtmContextInfo(asyncResult);
            }
            catch (FaultException<FAOperationFault> ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndGetDtmContextInfo()");

                throw;
            }
            catch (FAException ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0}", ex.ToString()), CLASS_NAME, "EndGetDtmContextInfo()");

                ThrowFaultException(ex, sessionId);
            }
            catch (Exception ex)
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_HIGH,
                                          string.Format("{0} on {1}:{2} -- {3}", ex.GetType().Name,
                                                                                 ex.Source,
                                                                                 ex.TargetSite,
                                                                                 ex.Message),
                                          CLASS_NAME, "EndGetDtmContextInfo()");

                // General exceptions here become faults without the session id, like the other End
                // methods.
                ThrowFaultException(ex);
            }
            finally
            {
                Logger.LogInternalMessage(InternalLogCategory.BUSINESS_PROCESS_LOW, string.Format("Function ended"),
                                                                                    CLASS_NAME, "EndGetDtmContextInfo()");
            }

            // Returned as the handler produced it; no copy or check is made.
            return dtmContextInfo;
        }

        /// <summary>
        /// Plain pass-through with no logging and no catch. Handler exceptions reach WCF
        /// unconverted, and if Initialize has not run, the null handler field throws directly.
        /// </summary>
        public void AddBLInstanceInfo(Guid sessionId, FA.FdtFacilitation.BLInstanceInfo instanceInfo)
        {
            deviceInstanceManagement.AddBLInstanceInfo(sessionId, instanceInfo);
        }

        /// <summary>
        /// Same bare pass-through as AddBLInstanceInfo: the key goes to the handler as received,
        /// and nothing is logged.
        /// </summary>
        public void RemoveBLInstanceInfo(Guid sessionId, string BLKey)
        {
            deviceInstanceManagement.RemoveBLInstanceInfo(sessionId, BLKey);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Raised when Device's presentation state changes
        /// </summary>
        /// <param name="uniqueDeviceTag">DeviceIdentifier</param>
        /// <param name="onlineState">new online state of the device</param>
        private void OnPresentationStateChangedEvent(string uniqueDeviceTag, Fdt.Dtm.OnlineState onlineState)
        {
            // Runs on whatever thread raises the event on the shared connection management,
            // possibly alongside service calls. The callback is assigned in Initialize before the
            // subscription, so it is already set whenever this can fire.
            callback.OnPresentationStateChanged(sessionId, uniqueDeviceTag, onlineState);
        }

        private void OnCommunicationSetEvent(string uniqueDeviceTag, bool isCommunicationSet)
        {
            // The flag passes through as the link status. The client sees this session's id, not
            // the id of whichever session started the connect.
            callback.OnCommunicationLinkStatusChanged(sessionId, uniqueDeviceTag, isCommunicationSet);
        }

        private void OnCommunicationInProgressEvent(string uniqueDeviceTag, bool isCommunicating)
        {
            // Forwarded under this instance's sessionId, so each subscribed session reports the
            // same device event under its own id.
            callback.OnCommunicationInProgress(sessionId, uniqueDeviceTag, isCommunicating);
        }
        #endregion
    }
}
