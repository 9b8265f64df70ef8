/*
 * A per-session WCF service that relays frame UI requests, raised as events on the host's shared
 * frame event source, to the connected client's duplex callback, stamping each with this session's
 * id. Initialize must run first: it takes the callback channel from the current operation, stores
 * it in the host environment where other host code can reach it, and hooks one handler per event.
 * Dispose unhooks those handlers. EnableFrameUi and CancelProgress accept their calls but do
 * nothing with the arguments.
 */
using System;
using System.Windows;
using FA.ServiceClients;
using Fdt.Dtm.Functions;
using Fdt1DtmHost.Dispatcher;
using FA;
using FAService;
using System.ServiceModel;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>   FA presentation view services dispatcher. </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = int.MaxValue)]
    public class FAPresentationViewServicesDispatcher : IFAPresentationViewServices, IDisposable
    {
        /// <summary>
        /// Null until Initialize runs. While it is null, Dispose skips unsubscribing, since no
        /// handlers were added.
        /// </summary>
        private IFAPresentationViewServicesCallback callback;

        /// <summary>
        /// Passed with every forwarded call so the client can tell which session a request belongs
        /// to. It is overwritten on each Initialize.
        /// </summary>
        Guid sessionId;

        public void Initialize(Guid sessionId, bool hasFrameUi)
        {
            this.sessionId = sessionId;
            // OperationContext.Current is only available inside a service operation, so Initialize
            // has to be invoked through the service channel.
            this.callback = OperationContext.Current.GetCallbackChannel<IFAPresentationViewServicesCallback>();

            // This is a plain assignment on a shared object, so the session that initialized most
            // recently is the one stored there.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FAPresentationViewServicesCallback = this.callback;

            // Subscribe for events, once however often the session initializes
            Dispose();
            // Running Dispose first removes any earlier subscriptions. Without it, a second
            // Initialize would leave each handler hooked twice, and every event would reach the
            // client twice.
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.CloseNonModalUiEvent += new CloseNonModalUiHandler(OnCloseNonModalUiEvent);
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.OpenModalUiEvent += new OpenModalUiHandler(OnOpenModalUiEvent);
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.OpenNonModalUiEvent += new OpenNonModalUiHandler(OnOpenNonModalUiEvent);
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.ShowMessageBoxEvent += new ShowMessageBoxHandler(OnShowMessageBoxEvent);
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.ShowProgressEvent += new ShowProgressHandler(OnShowProgressEvent);
            Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.UpdateProgressEvent += new UpdateProgressHandler(OnUpdateProgressEvent);
        }

        /// <summary>
        /// Unsubscribes from the events when the session ends, so that they no longer reach its callback.
        /// </summary>
        public void Dispose()
        {
            if (this.callback != null)
            {
                // A new delegate for the same instance and method compares equal to the one added,
                // so -= finds and removes it. Removing a handler that was never added does
                // nothing.
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.CloseNonModalUiEvent -= new CloseNonModalUiHandler(OnCloseNonModalUiEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.OpenModalUiEvent -= new OpenModalUiHandler(OnOpenModalUiEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.OpenNonModalUiEvent -= new OpenNonModalUiHandler(OnOpenNonModalUiEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.ShowMessageBoxEvent -= new ShowMessageBoxHandler(OnShowMessageBoxEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.ShowProgressEvent -= new ShowProgressHandler(OnShowProgressEvent);
                Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.FrameEvents.UpdateProgressEvent -= new UpdateProgressHandler(OnUpdateProgressEvent);
            }
        }

        public void EnableFrameUi(Guid sessionId, bool isEnableFrameUi)
        {
            // In FA3000 FDT host, the current iteration does not take 
            // advantage of the FA Frame UI and therefore simply returns
            // when asked to disable the frame UI.

            return;
        }

        /// <summary>
        /// The result is true whatever session, device tag or progress id is passed.
        /// </summary>
        public bool CancelProgress(Guid sessionId, string uniqueDeviceTag, Guid progressId)
        {
            // In FA3000 FDT host, the current iteration does not take 
            // advantage of the progress termination via Guids and therefore
            // simply always returns true.

            return true;
        }

        private void OnUpdateProgressEvent(Guid progressId, FAProgressInfo progressInfo)
        {
            // Each handler runs on the thread that raised the event, and that thread waits until
            // the client's callback returns.
            this.callback.UpdateProgress(this.sessionId, progressId, progressInfo);
        }

        private Guid OnShowProgressEvent(string uniqueDeviceTag, string message)
        {
            // The client creates the Guid returned here. Later UpdateProgress events use it to
            // name this progress display.
            return this.callback.ShowProgress(this.sessionId, uniqueDeviceTag, message);
        }

        private MessageBoxResult OnShowMessageBoxEvent(string uniqueDeviceTag, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return this.callback.ShowMessageBox(this.sessionId, uniqueDeviceTag, messageBoxText, caption, button, icon, defaultResult);
        }

        private void OnOpenNonModalUiEvent(string uniqueDeviceTag, UiFunction function)
        {
            this.callback.OpenDtmUi(this.sessionId, uniqueDeviceTag, function);
        }

        private void OnOpenModalUiEvent(object obj, OpenUiModalEventArgs e)
        {
            // The client's answer is written back into the event args, where the code that raised
            // the event reads it once the event returns.
            e.Result = this.callback.OpenDtmUiModal(sessionId, e.UniqueDeviceTag, e.UiFunction);
        }

        private void OnCloseNonModalUiEvent(string uniqueDeviceTag, Guid invokeId)
        {
            this.callback.CloseDtmUi(this.sessionId, uniqueDeviceTag, invokeId);
        }
    }
}
