/*
 * Holds the process-wide state of the FDT1 DTM host as a singleton. On Initialize it opens ten
 * local named-pipe WCF services, each bound to one dispatcher type and contract. On Uninitialize
 * it closes them and releases the remote client provider. It also lazily creates the device
 * service handler, the DTM context manager and the remote service client provider, whose server
 * host and port come from configuration. InitializeFdt1Services builds the FDT1 services
 * environment that dispatchers such as the persistency one read their handlers from, so it has to
 * run before those dispatchers are initialised.
 */
using System;
using System.Resources;
using FA.Fdt1DtmContextManagement;
using FA.FDT1Environment;
using FA.ServiceClients;
using FAService;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Logging;
using FA;
using Fdt1DtmHost.DtmContext;
using Fdt1DtmHost.Handler;
using Fdt1DtmHost.Dispatcher;
using FA.CommonUtil;
using FA.DtmContext;
using Welbetor.ResourceLibrary.DTMWorks;
using Welbetor.Fa.Config.Utility;
using Welbetor.Utility.ProcessPluginExtension;
using FAService.FDT1Services;

namespace Fdt1DtmHost
{
    internal class Fdt1DtmHostEnvironment
    {
        private readonly string CLASS_NAME = typeof(Fdt1DtmHostEnvironment).FullName;

        private ServiceClientProvider remoteServiceClientProvider = null;
        /// <summary>
        /// Created when the type is initialised; Instance always returns this same object.
        /// </summary>
        private static readonly Fdt1DtmHostEnvironment instance = new Fdt1DtmHostEnvironment();
        private IFDT1Environment fdt1ServicesEnvironment = null;

        private DtmContextManager dtmContextManager = null;
        private DeviceServiceHandler deviceServiceHandler = null;

        IFADevInstanceMgmt deviceInstanceManagement = null;
        #region Service Hosts
        private ServiceHost sessionSeviceHost = null;
        private ServiceHost presentationViewSeviceHost = null;
        private ServiceHost deviceSeviceHost = null;
        private ServiceHost deviceInstanceMgmtSeviceHost = null;

        private ServiceHost dtmUiContextFunctionServiceHost = null;
        private ServiceHost dataAcquisitionServiceHost = null;
        private ServiceHost loggerServiceHost = null;
        private ServiceHost scanServiceHost = null;
        private ServiceHost persistencyServiceHost = null;
        private ServiceHost engineeringServiceHost = null;
        #endregion

        internal IDtmUiContextFunctionsServicesCallback DtmUiContextFunctionsServicesCallback { get; set; }

        public static Fdt1DtmHostEnvironment Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// DeviceServiceHandler and DtmContextManager below are each created on first read and
        /// reused afterwards.
        /// </summary>
        public DeviceServiceHandler DeviceServiceHandler
        {
            get
            {
                if (deviceServiceHandler == null)
                {
                    deviceServiceHandler = new DeviceServiceHandler();
                }
                return deviceServiceHandler;
            }
        }

        public DtmContextManager DtmContextManager
        {
            get
            {
                if (dtmContextManager == null)
                {
                    dtmContextManager = new DtmContextManager();
                }
                return dtmContextManager;
            }
        }


        /// <summary>
        /// Reading this property is what creates the provider: the first read calls
        /// InitializeServiceClients, which throws FAException when the server host or port is not
        /// configured. The field then stays null, so the next read tries again.
        /// </summary>
        public ServiceClientProvider RemoteServiceClientProvider
        {
            get
            {
                if (remoteServiceClientProvider == null)
                {
                    InitializeServiceClients();
                }
                return remoteServiceClientProvider;
            }
        }

        /// <summary>
        /// Null until InitializeFdt1Services has run.
        /// </summary>
        public IFDT1Environment Fdt1ServicesEnvironment
        {
            get
            {
                return fdt1ServicesEnvironment;
            }
        }

        public IUiPluginHandler ControlSetter { get; private set; }

        public string HostId { get; private set; }

        internal Fdt1DtmHostEnvironment()
        {
        }

        /// <summary>
        /// Stores the plug-in handler and host id, then opens the services in the order below.
        /// hostId is passed as the port argument of every endpoint, so all ten services share host
        /// and port and their addresses differ only by service name. If one Open throws, the
        /// exception leaves this method and the services after it stay unstarted.
        /// </summary>
        public void Initialize(IUiPluginHandler controlSetter, string hostId)
        {
            ControlSetter = controlSetter;
            HostId = hostId;

            string host = "localhost";

            // Start the service for opening the Session
            StartService(host, hostId, "FASession", typeof(SessionDispatcher), typeof(IFASession), ref sessionSeviceHost);

            // Start the service for Device Instance Management
            StartService(host, hostId, "FADevInstanceMgmt", typeof(DeviceInstanceMgmtServicesDispatcher), typeof(IFADevInstanceMgmt), ref deviceInstanceMgmtSeviceHost);

            // Start the service for Device Services
            StartService(host, hostId, "FADeviceServices", typeof(DeviceServicesDispatcher), typeof(IFADeviceServices), ref deviceSeviceHost);

            // Start the service for PresentationView Services
            StartService(host, hostId, "FAPresentationViewServices", typeof(FAPresentationViewServicesDispatcher), typeof(IFAPresentationViewServices), ref presentationViewSeviceHost);
           
            StartService(host, hostId, "DtmUiContextFunctionsServices", typeof(DtmUiContextFunctionsServicesDispatcher), typeof(IDtmUiContextFunctionsServices), ref dtmUiContextFunctionServiceHost);

            StartService(host, hostId, "FAEngineeringServices", typeof(EngineeringServicesDispatcher), typeof(IFAEngineeringServices), ref engineeringServiceHost);

            StartService(host, hostId, "FADataAcquisitionServices", typeof(DataAcquisitionServicesDispatcher), typeof(IFADataAcquisition), ref dataAcquisitionServiceHost);

            StartService(host, hostId, "FALoggerServices", typeof(LoggerServicesDispatcher), typeof(IFALoggerServices), ref loggerServiceHost);

            StartService(host, hostId, "FAScanService", typeof(ScanServicesDispatcher), typeof(IFANetworkScanService), ref scanServiceHost);

            // The persistency service opens here, but its dispatcher still needs
            // InitializeFdt1Services to have run before its Initialize can succeed.
            StartService(host, hostId, "FAPersistency", typeof(PersistencyServicesDispatcher), typeof(IFAPersistency), ref persistencyServiceHost);
        }

        /// <summary>
        /// Closes each host that StartService opened and clears its field, so a later Initialize
        /// can open them again. The closes do not wait for completion.
        /// </summary>
        public void Uninitialize()
        {
            // Closes the service hosts
            StopService(ref sessionSeviceHost);
            StopService(ref deviceInstanceMgmtSeviceHost);
            StopService(ref deviceSeviceHost);
            StopService(ref presentationViewSeviceHost);
            StopService(ref dtmUiContextFunctionServiceHost);
            StopService(ref engineeringServiceHost);
            StopService(ref dataAcquisitionServiceHost);
            StopService(ref loggerServiceHost);
            StopService(ref scanServiceHost);
            StopService(ref persistencyServiceHost);

            // Release the remote host service clients.
            if (remoteServiceClientProvider != null)
            {
                // Only a provider that was created by reading RemoteServiceClientProvider is
                // released; the field is not cleared here.
                remoteServiceClientProvider.Uninitialize();
            }
        }

        /// <summary>
        /// This API will create a concrete FDT Service interface class and initialize it
        /// </summary>
        public void InitializeFdt1Services(Guid sessionId, FAClientAppInfo clientAppInfo)
        {
            // Uses the field rather than the RemoteServiceClientProvider property, so the provider
            // must already exist from an earlier read of that property; nothing here creates it.
            fdt1ServicesEnvironment = new FDTEnvironment(remoteServiceClientProvider);
            fdt1ServicesEnvironment.Initialize();
            fdt1ServicesEnvironment.ClientInfo = clientAppInfo;
            // ClientInfo and SessionID are assigned after Initialize, so Initialize runs without
            // them.
            fdt1ServicesEnvironment.SessionID = sessionId;
        }

        internal IDtmContextFunctions GetDtmContexFunctions(string uniqueDeviceTag)
        {
            IDtmContextFunctions result = null;
            // The as cast yields null both when no context exists for the tag and when the context
            // is another implementation, and either case returns null.
            DtmContext.DtmContext deviceDTMContext = DtmContextManager.GetDtmContext(uniqueDeviceTag) as DtmContext.DtmContext;
            if (deviceDTMContext != null)
            {
                result = deviceDTMContext.DtmContextFunctions;
            }
            return result;
        }

        private void InitializeServiceClients()
        {
            string bfAMSServerHostName = ConfigUtility.GetInstance().CommonConfigUtility.GetValueFromKey("BLFramServerHost", string.Empty);
            string bfAMSServerPort = ConfigUtility.GetInstance().CommonConfigUtility.GetValueFromKey("BLFramServerPort", string.Empty);

            // Either key being missing or empty stops here before any connection is tried.
            if ((string.IsNullOrEmpty(bfAMSServerHostName)) || (string.IsNullOrEmpty(bfAMSServerPort)))
            {
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("Failed to connect to server. Either server name or port number is empty."), CLASS_NAME, "Initialize");
                throw new FAException(Welbetor.ResourceLibrary.DTMWorks.Properties.Resources.IDR_EXCEPTION_FAILEDTOCONNECT);
            }

            remoteServiceClientProvider = new ServiceClientProvider(bfAMSServerHostName,
                                                                          bfAMSServerPort, true, ServiceClientType.WSDual);
        }

        /// <summary>
        /// Builds a named-pipe endpoint address from host, port and service name, hosts
        /// serviceClassType behind serviceContractType with the helper's binding, and opens it. A
        /// host that is already non-null is left alone, so calling Initialize twice does not open
        /// duplicates.
        /// </summary>
        private void StartService(string hostAddress, string port, string serviceName,
                                        Type serviceClassType, Type serviceContractType, ref ServiceHost serviceHost)
        {
            if (serviceHost == null)
            {
                string endPointAddress = WCFConfigHelper.GetEndPointAddress(BindingType.NetPipeBinding,
                    hostAddress,
                    port,
                    serviceName);

                // Given a type rather than an instance, so WCF creates dispatcher objects itself
                // according to each class's ServiceBehavior, such as one per session.
                serviceHost = new ServiceHost(serviceClassType);

                NetNamedPipeBinding binding = null;
                // The binding settings come entirely from WCFConfigHelper; this method adds no
                // binding options.
                WCFConfigHelper.GetNetPipeBinding(out binding);
                serviceHost.AddServiceEndpoint(serviceContractType, binding, endPointAddress);

                serviceHost.Open();
            }
        }

        /// <summary>
        /// Starts an asynchronous close with a 500 ms timeout and no callback, so Uninitialize
        /// returns without waiting for the host to close.
        /// </summary>
        private void StopService(ref ServiceHost serviceHost)
        {
            try
            {
                if (serviceHost != null && serviceHost.State != CommunicationState.Closed)
                {
                    serviceHost.BeginClose(TimeSpan.FromMilliseconds(500), null, null);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the message only and are not rethrown, so one failing
                // host does not stop the remaining closes.
                Logger.LogInternalMessage(InternalLogCategory.Error, String.Format("Failed to stop service : {0}", ex.Message), CLASS_NAME, "StopService()");
            }
            finally
            {
                // Clears the caller's field even after a failure, which lets StartService create a
                // fresh host on the next Initialize.
                serviceHost = null;
            }
        }
    }

}
