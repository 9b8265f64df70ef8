/*
 * Serves one logging session per WCF client session. Initialize captures the client's callback
 * channel, publishes it to the shared FDT1 services environment and hooks two frame-logger events.
 * Business-layer audit and trace entries are then pushed back to that client, tagged with the
 * session id, until Dispose removes the hooks.
 */
using System;
using System.ServiceModel;
using FAService;
using FA;
using FA.ServiceClients;
using Logging;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// WCF keeps one instance per client session and may dispatch its calls concurrently;
    /// MaxItemsInObjectGraph is raised to its maximum so large log graphs can serialize.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerSession, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, MaxItemsInObjectGraph = Int32.MaxValue)]
    public class LoggerServicesDispatcher : IFALoggerServices, IDisposable
    {
        private IFALoggerServiceCallback callback;
        private Guid sessionId;
        public void Initialize(Guid sessionId)
        {
            this.sessionId = sessionId;
            // This must run inside a service call so that OperationContext.Current is set; the
            // event handlers below write to the channel obtained here.
            callback = OperationContext.Current.GetCallbackChannel<IFALoggerServiceCallback>();  

            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FALoggerServiceCallback = callback;
            // Subscribe for events, once however often the session initializes
            Dispose();
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameLogger.BLAuditLogReceivedHandlerEvent += OnBLAuditLogReceivedHandlerEvent;
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameLogger.BLTraceLogReceivedHandlerEvent += OnBLTraceLogReceivedHandlerEvent;
        }

        /// <summary>
        /// Unsubscribes from the events when the session ends, so that they no longer reach its callback.
        /// </summary>
        public void Dispose()
        {
            // Skipped while callback is null, which holds before Initialize has run.
            if (callback != null)
            {
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameLogger.BLAuditLogReceivedHandlerEvent -= OnBLAuditLogReceivedHandlerEvent;
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameLogger.BLTraceLogReceivedHandlerEvent -= OnBLTraceLogReceivedHandlerEvent;
            }
        }
        public void WriteUiAuditLog(Guid sessionId, string DBKey, AuditTrailLoggerInfo auditTrailLoggerInfo)
        {
        }
        public void WriteUiInternalLog(Guid sessionId, InternalLoggerInfo internalLoggerInfo)
        {
        }
        public void WriteUiTraceLog(Guid sessionId, TraceLoggerInfo traceLoggerInfo)
        {
        }
        private void OnBLTraceLogReceivedHandlerEvent(TraceLoggerInfo traceLoggerInfo)
        {
            // Runs on the thread that raises the frame-logger event and forwards the entry,
            // stamped with this session's id, to the client captured in Initialize.
            callback.BLTraceLogReceived(sessionId, traceLoggerInfo);
        }

        private void OnBLAuditLogReceivedHandlerEvent(AuditTrailLoggerInfo auditTrailLoggerInfo)
        {
            callback.BLAuditTrailLogReceived(sessionId, auditTrailLoggerInfo);
        }
    }
}
