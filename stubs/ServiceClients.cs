// Plain in-process stand-in for the maker's business-logic (BL) framework server client: the plant's
// BL server is not rebuilt. It keeps the host and port it was given, hands out session ids, and raises
// its events when the FDT1 environment stand-in reports the matching work.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using FA;
using FAService;
using FAService.Configuration;
using FAService.DtmMessageBox;
using Fdt.Dtm.Functions;
using Logging;

namespace FA.ServiceClients
{
    public enum ServiceClientType
    {
        WSDual
    }

    public delegate void CloseNonModalUiHandler(string uniqueDeviceTag, Guid invokeId);
    public delegate void OpenModalUiHandler(object obj, OpenUiModalEventArgs e);
    public delegate void OpenNonModalUiHandler(string uniqueDeviceTag, UiFunction function);
    public delegate MessageBoxResult ShowMessageBoxHandler(string uniqueDeviceTag, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);
    public delegate Guid ShowProgressHandler(string uniqueDeviceTag, string message);
    public delegate void UpdateProgressHandler(Guid progressId, FAProgressInfo progressInfo);
    public delegate void ProjectItemAddedDelegate(Guid projectId, string parentTag, ProjectItem addedProjectItem, FAOperationStatusInfo operationStatus);
    public delegate void ProjectItemModifiedDelegate(Guid projectId, string parentTag, ProjectItem modifiedProjectItem, FAOperationStatusInfo operationStatus);
    public delegate void ProjectItemRemovedDelegate(Guid projectId, string uniqueDeviceTag, FAOperationStatusInfo operationStatus);
    public delegate void CommunicationInProgressHandler(string uniqueDeviceTag, bool isCommunicating);
    public delegate void CommunicationSetHandler(string uniqueDeviceTag, bool isCommunicationSet);
    public delegate void PresentationStateChangedHandler(string uniqueDeviceTag, Fdt.Dtm.OnlineState onlineState);
    public delegate void BLAuditLogReceivedHandler(AuditTrailLoggerInfo auditTrailLoggerInfo);
    public delegate void BLTraceLogReceivedHandler(TraceLoggerInfo traceLoggerInfo);

    public class OpenUiModalEventArgs : EventArgs
    {
        public OpenUiModalEventArgs(string uniqueDeviceTag, UiFunction uiFunction)
        {
            UniqueDeviceTag = uniqueDeviceTag;
            UiFunction = uiFunction;
        }

        public string UniqueDeviceTag { get; private set; }
        public UiFunction UiFunction { get; private set; }
        public bool Result { get; set; }
    }

    /// <summary>Raises an event to each subscriber in turn; a subscriber whose client has gone does not stop the others.</summary>
    internal static class BLEvents
    {
        internal static object Raise(Delegate handlers, params object[] args)
        {
            object result = null;
            if (handlers != null)
            {
                foreach (Delegate handler in handlers.GetInvocationList())
                {
                    try
                    {
                        result = handler.DynamicInvoke(args);
                    }
                    catch (TargetInvocationException ex)
                    {
                        Logger.LogInternalMessage(InternalLogCategory.Error, ex.InnerException.Message, "FA.ServiceClients", handler.Method.Name);
                    }
                }
            }
            return result;
        }
    }

    public class FrameEvents
    {
        public event CloseNonModalUiHandler CloseNonModalUiEvent;
        public event OpenModalUiHandler OpenModalUiEvent;
        public event OpenNonModalUiHandler OpenNonModalUiEvent;
        public event ShowMessageBoxHandler ShowMessageBoxEvent;
        public event ShowProgressHandler ShowProgressEvent;
        public event UpdateProgressHandler UpdateProgressEvent;

        internal void CloseNonModalUi(string uniqueDeviceTag, Guid invokeId)
        {
            BLEvents.Raise(CloseNonModalUiEvent, uniqueDeviceTag, invokeId);
        }

        internal bool OpenModalUi(string uniqueDeviceTag, UiFunction function)
        {
            var args = new OpenUiModalEventArgs(uniqueDeviceTag, function);
            BLEvents.Raise(OpenModalUiEvent, this, args);
            return args.Result;
        }

        internal void OpenNonModalUi(string uniqueDeviceTag, UiFunction function)
        {
            BLEvents.Raise(OpenNonModalUiEvent, uniqueDeviceTag, function);
        }

        internal MessageBoxResult ShowMessageBox(string uniqueDeviceTag, string text, string caption)
        {
            object answer = BLEvents.Raise(ShowMessageBoxEvent, uniqueDeviceTag, text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            return answer == null ? MessageBoxResult.None : (MessageBoxResult)answer;
        }

        internal Guid ShowProgress(string uniqueDeviceTag, string message)
        {
            object progressId = BLEvents.Raise(ShowProgressEvent, uniqueDeviceTag, message);
            return progressId == null ? Guid.Empty : (Guid)progressId;
        }

        internal void UpdateProgress(Guid progressId, int percent)
        {
            BLEvents.Raise(UpdateProgressEvent, progressId, new FAProgressInfo { Percent = percent });
        }
    }

    public class FrameLogger
    {
        public event BLAuditLogReceivedHandler BLAuditLogReceivedHandlerEvent;
        public event BLTraceLogReceivedHandler BLTraceLogReceivedHandlerEvent;

        internal void Audit(string uniqueDeviceTag, string message)
        {
            BLEvents.Raise(BLAuditLogReceivedHandlerEvent, new AuditTrailLoggerInfo { UniqueDeviceTag = uniqueDeviceTag, Message = message });
        }

        internal void Trace(string uniqueDeviceTag, string message)
        {
            BLEvents.Raise(BLTraceLogReceivedHandlerEvent, new TraceLoggerInfo { UniqueDeviceTag = uniqueDeviceTag, Message = message });
        }
    }

    public class ProjectEngineering
    {
        public event ProjectItemAddedDelegate ProjectItemAddedEvent;
        public event ProjectItemModifiedDelegate ProjectItemModifiedEvent;
        public event ProjectItemRemovedDelegate ProjectItemRemovedEvent;

        internal void Added(Guid projectId, ProjectItem item)
        {
            BLEvents.Raise(ProjectItemAddedEvent, projectId, item.ParentTag, item, new FAOperationStatusInfo());
        }

        internal void Modified(Guid projectId, ProjectItem item)
        {
            BLEvents.Raise(ProjectItemModifiedEvent, projectId, item.ParentTag, item, new FAOperationStatusInfo());
        }

        internal void Removed(Guid projectId, string uniqueDeviceTag)
        {
            BLEvents.Raise(ProjectItemRemovedEvent, projectId, uniqueDeviceTag, new FAOperationStatusInfo());
        }
    }

    public class DtmConnectionManagement
    {
        public event CommunicationInProgressHandler CommunicationInProgressEvent;
        public event CommunicationSetHandler CommunicationSetEvent;
        public event PresentationStateChangedHandler PresentationStateChangedEvent;

        internal void CommunicationInProgress(string uniqueDeviceTag, bool isCommunicating)
        {
            BLEvents.Raise(CommunicationInProgressEvent, uniqueDeviceTag, isCommunicating);
        }

        internal void CommunicationSet(string uniqueDeviceTag, bool isCommunicationSet)
        {
            BLEvents.Raise(CommunicationSetEvent, uniqueDeviceTag, isCommunicationSet);
        }

        internal void PresentationStateChanged(string uniqueDeviceTag, Fdt.Dtm.OnlineState onlineState)
        {
            BLEvents.Raise(PresentationStateChangedEvent, uniqueDeviceTag, onlineState);
        }
    }

    public class ServiceClientProvider
    {
        /// <summary>The active-signal interval (seconds) the server asks of a client that names none.</summary>
        private const int DefaultActiveSignalInterval = 30;

        private readonly Dictionary<Guid, string> sessions = new Dictionary<Guid, string>();

        public ServiceClientProvider(string serverHostName, string serverPort, bool isDuplex, ServiceClientType clientType)
        {
            ServerHostName = serverHostName;
            ServerPort = serverPort;
            FrameEvents = new FrameEvents();
            FrameLogger = new FrameLogger();
            ProjectEngineering = new ProjectEngineering();
            DtmConnectionManagement = new DtmConnectionManagement();
        }

        public string ServerHostName { get; private set; }
        public string ServerPort { get; private set; }
        public FrameEvents FrameEvents { get; private set; }
        public FrameLogger FrameLogger { get; private set; }
        public ProjectEngineering ProjectEngineering { get; private set; }
        public DtmConnectionManagement DtmConnectionManagement { get; private set; }

        public Guid Initialize(FAUserInfo userInfo, FAClientAppInfo clientAppInfo, AdditionalInfo additionalInfo, ref int activeSignalInterval)
        {
            if (activeSignalInterval <= 0)
            {
                activeSignalInterval = DefaultActiveSignalInterval;
            }
            Guid sessionId = Guid.NewGuid();
            lock (sessions)
            {
                sessions.Add(sessionId, string.Format("{0}@{1}", userInfo.UserName, clientAppInfo.Name));
            }
            Logger.LogInternalMessage(InternalLogCategory.Info, string.Format("Session {0} for {1} on {2}:{3}", sessionId, sessions[sessionId], ServerHostName, ServerPort), GetType().FullName, "Initialize");
            return sessionId;
        }

        public void Uninitialize()
        {
            lock (sessions)
            {
                sessions.Clear();
            }
        }
    }
}
