using System;
using System.Linq;
using System.ServiceModel;

using FAService;
using Logging;
using FA;
using FAService.Configuration;
using FAService.DtmMessageBox;
using FA.ServiceClients;
using Fdt1DtmHost;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// FAService dispatecher.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     MaxItemsInObjectGraph = int.MaxValue)]
    public class SessionDispatcher : IFASession
    {
        #region Implement IFASession
        /// <summary>
        /// Register a session.
        /// </summary>
        /// <param name="userInfo">user information</param>
        /// <param name="clientAppInfo">client application information</param>
        /// <param name="additionalInfo">addition</param>
        /// <param name="activeSignalInterval">active signal interval</param>
        public Guid Register(FAUserInfo userInfo, FAClientAppInfo clientAppInfo, AdditionalInfo additionalInfo, ref int activeSignalInterval)
        {
            // The provider may change activeSignalInterval; because it is passed by ref, the
            // changed value goes back to the client. The id it returns is the one used for the
            // FDT1 services and returned below.
            Guid sessiondId = Fdt1DtmHostEnvironment.Instance.RemoteServiceClientProvider.Initialize(userInfo, clientAppInfo, additionalInfo, ref activeSignalInterval);
            
            // Initialize Services for FDT1.0
            Fdt1DtmHostEnvironment.Instance.InitializeFdt1Services(sessiondId, clientAppInfo);
            
            // Get callback from client
            var callback = OperationContext.Current.GetCallbackChannel<IFASessionCallback>();
            // The environment holds a single callback, so every Register call replaces the
            // callback stored by any earlier session, even though each session has its own
            // dispatcher instance.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FAServiceCallback = callback;

            return sessiondId;
        }

        /// <summary>
        /// Give instrunction to close a session.
        /// </summary>
        /// <param name="sessionId">Session</param>
        public void Unregister(Guid sessionId)
        {
        }

        /// <summary>
        /// Sends a signal to the server to notify that the session is still alive
        /// </summary>
        /// <param name="sessionId">Session</param>
        public void SignalActiveSession(Guid sessionId)
        {
        }

        #endregion
    }
}
