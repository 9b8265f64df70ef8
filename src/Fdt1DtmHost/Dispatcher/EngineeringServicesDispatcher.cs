/*
 * Exposes engineering operations to one client session and forwards each call to a shared
 * engineering handler taken from the host environment singleton. Initialize must run first: it
 * records the session id, stores the client's callback channel in the environment, and attaches
 * three project-item event handlers that push added, modified and removed notifications back
 * through that callback. Every operation logs its start and end, passes typed faults through, and
 * turns other exceptions into faults through the base class. Dispose detaches the event handlers
 * when the session's instance is released.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using FA;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Network;
using FAService;
using FAService.FaultContracts;
using Logging;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// Engineering Services abstract layer
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = Int32.MaxValue)]
    public class EngineeringServicesDispatcher : ServiceDispatcher, IFAEngineeringServices, IDisposable
    {
        /// <summary>
        /// FAEngineering service proxy
        /// </summary>
        private IFAEngineeringServices engineeringServices;
        
        /// <summary>
        /// Set by Initialize. The event handlers prefix every notification with it, and the End
        /// methods, which take no session parameter, pass it when converting an FAException. In
        /// methods that do take a sessionId parameter, that parameter hides this field. PerSession
        /// instancing gives each client session its own dispatcher and so its own copy of this
        /// field. ConcurrencyMode.Multiple lets calls of one session run at the same time, and
        /// nothing in this class locks its fields.
        /// </summary>
        private Guid sessionId;

        /// <summary>
        /// Class name used for logging
        /// </summary>
        private string CLASS_NAME = typeof(EngineeringServicesDispatcher).FullName;
        
        /// <summary>
        /// For Initializing all required parameters
        /// </summary>
        /// <param name="sessionId">Host Id</param>
        public void Initialize(Guid sessionId)
        {
            // Stored so that the event handlers, which run outside any call made by this session,
            // can tag their notifications with it.
            this.sessionId = sessionId;
            // OperationContext.Current is only set while a WCF operation is executing. Initialize
            // therefore has to be invoked as a service operation on a duplex channel whose
            // callback contract is IFAEngineeringServicesCallback.
            IFAEngineeringServicesCallback engineeringServicesCallback = OperationContext.Current.GetCallbackChannel<IFAEngineeringServicesCallback>();
            // The callback goes into a slot of the process-wide environment rather than into this
            // instance. The event handlers read that slot at the moment an event fires, so they
            // use whichever callback the most recent Initialize stored there.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FAEngineeringServicesCallback = engineeringServicesCallback;            
            // Every operation below calls through this field. Calling one of them before
            // Initialize therefore dereferences null, and the resulting NullReferenceException is
            // handled by that operation's general catch and reported as an internal error.
            engineeringServices = Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1EngineeringServicesHandler;

            // Subscribe for events, once however often the session initializes
            Dispose();
            // The Dispose call just above detaches any handlers left by an earlier Initialize, so
            // initializing the same session again still leaves one handler per event instead of
            // duplicates. It runs after engineeringServices has been assigned, so its null check
            // lets the removal happen even on the first call.
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.ProjectEngineering.ProjectItemAddedEvent += new FA.ServiceClients.ProjectItemAddedDelegate(this.OnProjectItemAddedEvent);
            // The project engineering client is shared through the environment. Its events hold
            // these delegates, and with them this dispatcher, until Dispose removes them.
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.ProjectEngineering.ProjectItemModifiedEvent += new FA.ServiceClients.ProjectItemModifiedDelegate(this.OnProjectItemModifiedEvent);
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.ProjectEngineering.ProjectItemRemovedEvent += new FA.ServiceClients.ProjectItemRemovedDelegate(this.OnProjectItemRemovedEvent);
        }

        /// <summary>
        /// Unsubscribes from the events when the session ends, so that they no longer reach its callback.
        /// </summary>
        public void Dispose()
        {
            // engineeringServices is assigned only in Initialize, so for an instance that was
            // never initialized this guard skips the shared environment entirely. WCF calls
            // Dispose on a per-session service instance that implements IDisposable when its
            // instance context is released.
            if (engineeringServices != null)
            {
                // A freshly created delegate removes the handler added in Initialize, because
                // delegates with the same target object and method compare equal.
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.ProjectEngineering.ProjectItemAddedEvent -= new FA.ServiceClients.ProjectItemAddedDelegate(this.OnProjectItemAddedEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.ProjectEngineering.ProjectItemModifiedEvent -= new FA.ServiceClients.ProjectItemModifiedDelegate(this.OnProjectItemModifiedEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.ProjectEngineering.ProjectItemRemovedEvent -= new FA.ServiceClients.ProjectItemRemovedDelegate(this.OnProjectItemRemovedEvent);
            }
        }
              
        /// <summary>
        /// Implements the Create new project for engineering.
        /// </summary>
        public ProjectData CreateNewProject(Guid sessionId)
        {
            // Stays null unless the handler call returns. If a catch block finishes without
            // throwing, null is what the client receives.
            ProjectData projectData = null;

            // Every operation in this class uses this error pattern. Operation faults already
            // carry a fault contract and are rethrown as they are. FAException is handed to the
            // base class together with a session id. Any other exception is handed over as an
            // internal error with empty detail strings. The C# compiler rejects a catch clause
            // that follows a clause for one of its base types, so the catch for Exception has to
            // stay last.
            try
            {
                // The start entry is written before the handler call, so a call that never returns
                // still leaves a trace in the log.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                           CLASS_NAME, "CreateNewProject()");
                // sessionId here is the client's parameter, not the field set by Initialize, and
                // it is forwarded unchanged.
                projectData = engineeringServices.CreateNewProject(sessionId);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "CreateNewProject()");
                // A bare throw rethrows the same FaultException<FAOperationFault> with its
                // original stack trace, so the client receives the handler's fault detail
                // untouched.
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                          CLASS_NAME, "CreateNewProject()");
                // Conversion is left to the ServiceDispatcher base class, which receives the
                // exception together with the caller's session id.
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                           CLASS_NAME, "CreateNewProject()");
                // Everything else is classified as ErrorCriticality.Error with
                // ErrorType.InternalError, including a NullReferenceException raised because
                // Initialize was never called. The three empty strings fill the remaining detail
                // arguments.
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                // The finally block runs on success and on every exception path, so each start
                // entry is paired with an end entry even when a fault leaves the method.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                         CLASS_NAME, "CreateNewProject()");
            }
            // Reached only when the handler returned or a catch block completed without throwing.
            return projectData;
        }

        /// <summary>
        /// For Unloading Project
        /// </summary>
        public bool UnloadProject(Guid sessionId, Guid projectId)
        {
            // Default result for any path that does not assign the handler's return value.
            bool retVal = false;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                         CLASS_NAME, "UnloadProject()");
                // Both ids are forwarded unchanged, and the boolean comes straight from the
                // handler.
                retVal = engineeringServices.UnloadProject(sessionId, projectId);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                         CLASS_NAME, "UnloadProject()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                         CLASS_NAME, "UnloadProject()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                         CLASS_NAME, "UnloadProject()");
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                         CLASS_NAME, "UnloadProject()");
            }
            return retVal;
        }

        /// <summary>
        /// For rename Project
        /// </summary>
        public bool RenameProject(Guid sessionId, Guid projectId, String strNewLabel)
        {
            // Remains false unless the handler returns a value.
            bool retVal = false;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                         CLASS_NAME, "RenameProject()");
                // The label is not checked here, so null or empty values reach the handler as the
                // client sent them.
                retVal = engineeringServices.RenameProject(sessionId, projectId, strNewLabel);
            }
            catch (FaultException<FASaveProjectFault> faultException)
            {
                // FaultException<FASaveProjectFault> and FaultException<FAOperationFault> are
                // distinct generic types. Without this clause the save fault would not match the
                // operation-fault clause and would be converted by one of the later catches
                // instead of reaching the client with its own contract.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                         CLASS_NAME, "EndSaveProject()");
                // Throwing the variable rethrows the same fault object but restarts its stack
                // trace at this line, unlike the bare throw in the next clause.
                throw faultException;
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                         CLASS_NAME, "RenameProject()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                         CLASS_NAME, "RenameProject()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                         CLASS_NAME, "RenameProject()");
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                         CLASS_NAME, "RenameProject()");
            }

            return retVal;
        }

        /// <summary>
        /// BeginAddProjectItem
        /// </summary>
        public IAsyncResult BeginAddProjectItem(System.Guid sessionId, System.Guid projectId, string parentUniqueDeviceTag, string parentChannelId, string childUniqueDeviceTag, string childDeviceLabel, ProtocolInfo protocol, System.Guid transactionId, bool isValidateAddChildRequired, bool isValidateRemoteTopology, AddressInfo addressInfo, System.AsyncCallback callback, object asyncState)
        {
            // The handler's IAsyncResult is returned without wrapping. The caller later passes
            // this same object to EndAddProjectItem, which hands it back to the handler, so
            // replacing it would break the pairing.
            IAsyncResult asyncResult = null;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                         CLASS_NAME, "BeginAddProjectItem()");                        
                // callback and asyncState go straight to the handler, so under the Begin/End
                // pattern the handler invokes callback when the work completes. The validation
                // flags, transaction id and address info are passed through without inspection.
                asyncResult = engineeringServices.BeginAddProjectItem(sessionId, projectId, parentUniqueDeviceTag, parentChannelId, childUniqueDeviceTag, childDeviceLabel, protocol, transactionId, isValidateAddChildRequired, isValidateRemoteTopology, addressInfo, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                         CLASS_NAME, "BeginAddProjectItem()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                         CLASS_NAME, "BeginAddProjectItem()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                         CLASS_NAME, "BeginAddProjectItem()");
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                // In a Begin method this entry is written once the operation has been started, not
                // when it completes. The completing call is logged on its own by the matching End
                // method.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                         CLASS_NAME, "BeginAddProjectItem()");
            }

            return asyncResult;
        }

        /// <summary>
        /// EndAddProjectItem
        /// </summary>
        public ProjectItem EndAddProjectItem(IAsyncResult asyncResult)
        {                        
            // Null unless the handler's End call returns an item.
            ProjectItem childProjectItem = null;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                         CLASS_NAME, "EndAddProjectItem()");
                //Complete the Async operation
                childProjectItem = engineeringServices.EndAddProjectItem(asyncResult);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                         CLASS_NAME, "EndAddProjectItem()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                         CLASS_NAME, "EndAddProjectItem()");
                // EndAddProjectItem has no session parameter, so this passes the field set by
                // Initialize. The general catch below passes Guid.Empty instead.
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                         CLASS_NAME, "EndAddProjectItem()");
                // Guid.Empty is passed as the session here, whereas the general catch in
                // BeginAddProjectItem passes the caller's id.
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                         CLASS_NAME, "EndAddProjectItem()");
            }
            return childProjectItem;
        }

        /// <summary>
        /// BeginRemoveProjectItem
        /// </summary>
        public IAsyncResult BeginRemoveProjectItem(System.Guid sessionId, System.Guid projectId, string uniqueDeviceTag, System.Guid transactionId, System.AsyncCallback callback, object asyncState)
        {
            // Null unless the handler returns a result to start the removal.
            IAsyncResult asyncResult = null;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "BeginRemoveProjectItem()");
                // All arguments are forwarded unchanged, and the handler's IAsyncResult is
                // returned for the caller to pass to EndRemoveProjectItem.
                asyncResult = engineeringServices.BeginRemoveProjectItem(sessionId, projectId, uniqueDeviceTag, transactionId, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "BeginRemoveProjectItem()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "BeginRemoveProjectItem()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "BeginRemoveProjectItem()");
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                             CLASS_NAME, "BeginRemoveProjectItem()");
            }

            return asyncResult;
        }

        /// <summary>
        /// EndRemoveProjectItem
        /// </summary>
        public void EndRemoveProjectItem(IAsyncResult asyncResult)
        {
            // Returns nothing, so a removal counts as successful only by returning without an
            // exception. Under the Begin/End pattern, errors raised while the work ran surface in
            // this call rather than in the Begin call.
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "EndRemoveProjectItem()");
                //Complete Async call
                engineeringServices.EndRemoveProjectItem(asyncResult);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "EndRemoveProjectItem()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "EndRemoveProjectItem()");
                // As in every End method, sessionId here is the field, because the only argument
                // is the IAsyncResult.
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "EndRemoveProjectItem()");
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                         CLASS_NAME, "EndRemoveProjectItem()");
            }
        }

        /// <summary>
        /// GetChannelInfos
        /// </summary>
        public CommunicationChannelInfo GetChannelInfos(Guid sessionId, string uniqueDeviceTag)
        {            
            // Null unless the handler returns channel information for the tag.
            CommunicationChannelInfo communicationChannelInfo = null;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "GetChannelInfos()");
                // The tag is forwarded as given. This method does not check for null, empty or
                // unknown tags.
                communicationChannelInfo = engineeringServices.GetChannelInfos(sessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "GetChannelInfos()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "GetChannelInfos()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "GetChannelInfos()");
                // This general catch reports Guid.Empty, while the FAException catch above passes
                // the caller's session id.
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                         CLASS_NAME, "GetChannelInfos()");
            }

            return communicationChannelInfo;
        }

        /// <summary>
        /// BeginSetAddress
        /// </summary>
        public IAsyncResult BeginSetAddress(System.Guid sessionId, string parentDeviceTag, string parentChannelId, List<string> childDeviceTags, System.Guid transactionId, System.AsyncCallback callback, object asyncState)
        {
            // Null unless the handler starts the operation and returns its IAsyncResult.
            IAsyncResult asyncResult = null;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "BeginSetAddress()");
                // The list of child device tags is forwarded as received, and nothing here checks
                // it for null, empty or duplicate entries. The returned IAsyncResult must be
                // passed to EndSetAddress.
                asyncResult = engineeringServices.BeginSetAddress(sessionId, parentDeviceTag, parentChannelId, childDeviceTags, transactionId, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "BeginSetAddress()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "BeginSetAddress()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "BeginSetAddress()");
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                             CLASS_NAME, "BeginSetAddress()");
            }

            return asyncResult;
        }

        /// <summary>
        /// EndSetAddress
        /// </summary>
        public void EndSetAddress(IAsyncResult asyncResult)
        {
            // Completes the operation started by BeginSetAddress. A failure of the addressing work
            // itself is reported in this call and goes through the same catches as any other error
            // here.
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                                 CLASS_NAME, "EndSetAddress()");
                //Complete Async Operation
                engineeringServices.EndSetAddress(asyncResult);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                                 CLASS_NAME, "EndSetAddress()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                                 CLASS_NAME, "EndSetAddress()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                                 CLASS_NAME, "EndSetAddress()");
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                                 CLASS_NAME, "EndSetAddress()");
            }
        }

        /// <summary>
        /// RenameDtm
        /// </summary>
        public void RenameDtm(Guid sessionId, Guid projectId, string uniqueDeviceTag, string newName)
        {
            // Synchronous, unlike adding or removing an item: the rename is complete when the
            // handler call returns.
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "RenameDtm()");

                // Both the device tag and the new name are forwarded without checks for null or
                // empty values.
                engineeringServices.RenameDtm(sessionId, projectId, uniqueDeviceTag, newName);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "RenameDtm()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "RenameDtm()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "RenameDtm()");
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                             CLASS_NAME, "RenameDtm()");
            }
        }

        /// <summary>
        /// GetProjectItem
        /// </summary>
        public ProjectItem GetProjectItem(Guid sessionId, string uniqueDeviceTag)
        {
            // Null unless the handler returns an item for the tag.
            ProjectItem projectItem = null;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "GetProjectItem()");

                // This method does not check the tag, so what an unknown tag yields is up to the
                // handler.
                projectItem = engineeringServices.GetProjectItem(sessionId, uniqueDeviceTag);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "GetProjectItem()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "GetProjectItem()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "GetProjectItem()");
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                             CLASS_NAME, "GetProjectItem()");
            }

            return projectItem;
        }

        /// <summary>
        /// UpdateAddressInfo
        /// </summary>
        public void UpdateAddressInfo(Guid sessionId, string uniqueDeviceTag, AddressInfo addressInfo)
        {
            // Nothing is returned, so the client learns of success only by the absence of a fault.
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "UpdateAddressInfo()");

                // The address info object is forwarded unchanged and is not checked for null here.
                engineeringServices.UpdateAddressInfo(sessionId, uniqueDeviceTag, addressInfo);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "UpdateAddressInfo()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "UpdateAddressInfo()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "UpdateAddressInfo()");
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, string.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                             CLASS_NAME, "UpdateAddressInfo()");
            }
        }

        /// <summary>
        /// BeginSaveProject
        /// </summary>
        public IAsyncResult BeginSaveProject(Guid sessionId, Guid projectId, AsyncCallback callback, object asyncState)
        {
            // Null unless the handler starts the save and returns its IAsyncResult.
            IAsyncResult asyncResult = null;
            try
            {
                // The matching EndSaveProject is the only method here with a handler for the
                // save-specific fault contract besides RenameProject and EndSaveProjectAs. This
                // Begin call passes only operation faults through.
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "BeginSaveProject()");                        
                //Begin Async Operation
                asyncResult = engineeringServices.BeginSaveProject(sessionId, projectId, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "BeginSaveProject()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "BeginSaveProject()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "BeginSaveProject()");
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                             CLASS_NAME, "BeginSaveProject()");
            }

            return asyncResult;
        }

        /// <summary>
        /// BeginSaveProjectAs
        /// </summary>
        public IAsyncResult BeginSaveProjectAs(Guid sessionId, Guid projectId, string projectLabel, AsyncCallback callback, object asyncState)
        {
            // Null unless the handler starts the save and returns its IAsyncResult.
            IAsyncResult asyncResult = null;

            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                              CLASS_NAME, "BeginSaveProjectAs()");
                // The new label goes to the handler together with the project id. The Guid the
                // operation produces is obtained later from EndSaveProjectAs.
                asyncResult = engineeringServices.BeginSaveProjectAs(sessionId, projectId, projectLabel, callback, asyncState);
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                              CLASS_NAME, "BeginSaveProjectAs()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                              CLASS_NAME, "BeginSaveProjectAs()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                              CLASS_NAME, "BeginSaveProjectAs()");
                ThrowFaultException(exception, sessionId, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                              CLASS_NAME, "BeginSaveProjectAs()");
            }

            return asyncResult;
        }

        /// <summary>
        /// EndSaveProject
        /// </summary>
        public bool EndSaveProject(IAsyncResult asyncResult)
        {
            // Stays false unless the handler's End call returns a value.
            bool retVal = false;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                                 CLASS_NAME, "EndSaveProject()");                        
                // Completes the save started by BeginSaveProject, using the same IAsyncResult that
                // call returned.
                retVal = engineeringServices.EndSaveProject(asyncResult);                                                                        
            }
            catch (FaultException<FASaveProjectFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                         CLASS_NAME, "EndSaveProject()");                
                // The save fault is rethrown as the same object with its stack trace restarted
                // here, so the client receives the FASaveProjectFault detail rather than a
                // converted fault.
                throw faultException;
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                                 CLASS_NAME, "EndSaveProject()");
                throw;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                                 CLASS_NAME, "EndSaveProject()");
                // sessionId is the field set by Initialize, because this method receives only the
                // IAsyncResult.
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                                 CLASS_NAME, "EndSaveProject()");
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                                 CLASS_NAME, "EndSaveProject()");
            }
            return retVal;
        }

        /// <summary>
        /// EndSaveProjectAs
        /// </summary>
        public Guid EndSaveProjectAs(IAsyncResult asyncResult)
        {            
            // Guid.Empty is the result whenever the handler call does not return a value. A caller
            // therefore cannot tell an empty id from a catch block that finished without throwing.
            Guid projectId = Guid.Empty;
            try
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function Started"),
                                             CLASS_NAME, "EndSaveProjectAs()");

                // Completes the operation started by BeginSaveProjectAs, and the returned Guid is
                // passed to the caller unchanged.
                projectId = engineeringServices.EndSaveProjectAs(asyncResult);
            }
            catch (FaultException<FASaveProjectFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "EndSaveProjectAs()");
                // Save faults keep their own contract on the way to the client, as in
                // EndSaveProject.
                throw faultException;
            }
            catch (FaultException<FAOperationFault> faultException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faultException.ToString()),
                                             CLASS_NAME, "EndSaveProjectAs()");
                // Unlike most methods here, the operation fault is also rethrown through the
                // variable, so its stack trace restarts at this line too.
                throw faultException;
            }
            catch (FAException faException)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", faException.ToString()),
                                             CLASS_NAME, "EndSaveProjectAs()");
                ThrowFaultException(faException, sessionId);
            }
            catch (Exception exception)
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Error,
                                         String.Format("{0}", exception.ToString()),
                                             CLASS_NAME, "EndSaveProjectAs()");
                // Guid.Empty is passed as the session, matching the general catch of the other End
                // methods.
                ThrowFaultException(exception, Guid.Empty, String.Empty, String.Empty, String.Empty, ErrorCriticality.Error, ErrorType.InternalError);
            }
            finally
            {
                Logger.LogInternalMessage(Logging.InternalLogCategory.Information,
                                         String.Format("Function ended"),
                                             CLASS_NAME, "EndSaveProjectAs()");
            }

            // Reached only when the handler returned or a catch block completed without throwing.
            return projectId;
        }

        /// <summary>
        /// projectItemRemovedDelegate event handler
        /// </summary>
        /// <param name="projectId">Id of parent project for the project item removed.</param>
        /// <param name="uniqueDeviceTag">Unique device tag of the project item removed.</param>
        /// <param name="operationStatus">Indicates the status of the project item removed event.</param>
        void OnProjectItemRemovedEvent(Guid projectId, string uniqueDeviceTag, FAOperationStatusInfo operationStatus)
        {
            // Runs on whatever thread raises the event, outside any call of this session, and
            // reaches the client only through the callback stored in the environment. The device
            // tag fills both of the last two callback arguments, and operationStatus is not
            // forwarded. There is no catch here, so a failing callback propagates to the code that
            // raised the event.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FAEngineeringServicesCallback.OnProjectItemRemoved(sessionId, projectId, uniqueDeviceTag, uniqueDeviceTag);
        }
        
        /// <summary>
        /// projectItemModifiedDelegate event handler
        /// </summary>
        /// <param name="projectId">Id of parent project for the project item modified.</param>
        /// <param name="parentTag">Unique device tag of the parent project item for the project item modified.</param>
        /// <param name="modifiedProjectItem">The states and references of the modified project item.</param>
        /// <param name="operationStatus">Indicates the status of the project item modified event.</param>
        void OnProjectItemModifiedEvent(Guid projectId, string parentTag, ProjectItem modifiedProjectItem, FAOperationStatusInfo operationStatus)
        {
            // The notification is prefixed with the session id recorded by Initialize. The parent
            // tag and the modified item are passed on as received, and operationStatus is dropped.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FAEngineeringServicesCallback.OnProjectItemModified(sessionId, projectId, parentTag, modifiedProjectItem);
        }
        
        /// <summary>
        /// projectItemAddedDelegate event handler
        /// </summary>
        /// <param name="projectId">Id of parent project for the project item added.</param>
        /// <param name="parentTag">Unique device tag of the parent project item for the project item added.</param>
        /// <param name="addedProjectItem">The <see cref="ProjectItem" />object representing the added project item.</param>
        /// <param name="operationStatus">Indicates the status of the project item added event.</param>
        void OnProjectItemAddedEvent(Guid projectId, string parentTag, ProjectItem addedProjectItem, FAOperationStatusInfo operationStatus)
        {
            // Like the other two handlers, it reads the callback slot at call time, adds the
            // stored session id, and forwards the parent tag and added item without forwarding
            // operationStatus.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FAEngineeringServicesCallback.OnProjectItemAdded(sessionId, projectId, parentTag, addedProjectItem);
        }
    }
}
