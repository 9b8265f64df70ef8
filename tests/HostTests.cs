/*
 * Checks that the plug-in serves all ten named endpoints and that Uninitialize makes every one
 * unreachable. It then re-initializes the shared plug-in in a finally block, so later tests find
 * the host running even if this one fails.
 */
using System;
using System.ServiceModel;
using System.Threading;
using FAService;
using FAService.FDT1Services;
using Xunit;

namespace Fdt1DtmHost.Tests
{
    public class HostTests
    {
        private static readonly string[] Services =
        {
            "FASession", "FADevInstanceMgmt", "FADeviceServices", "FAPresentationViewServices", "DtmUiContextFunctionsServices",
            "FAEngineeringServices", "FADataAcquisitionServices", "FALoggerServices", "FAScanService", "FAPersistency"
        };

        /// <summary>
        /// Only whether Open reaches an endpoint matters, so every name is opened with the
        /// IFASession contract. Exceptions other than EndpointNotFoundException propagate.
        /// </summary>
        private static bool Reachable(Client client, string service)
        {
            try
            {
                client.Open<IFASession>(service);
                return true;
            }
            catch (EndpointNotFoundException)
            {
                return false;
            }
        }

        [Fact]
        public void PluginOpensTenEndpointsAndUninitializeClosesThem()
        {
            using (var client = new Client(register: false))
            {
                foreach (string service in Services)
                {
                    Assert.True(Reachable(client, service), service);
                }

                PluginHost.Instance.Plugin.Uninitialize();
                try
                {
                    foreach (string service in Services)
                    {
                        // Polls for up to 20 seconds per service, since endpoints may close after
                        // Uninitialize returns. The following Assert names the service that stayed
                        // reachable.
                        SpinWait.SpinUntil(() => !Reachable(client, service), 20000);
                        Assert.False(Reachable(client, service), service);
                    }
                }
                finally
                {
                    Thread.Sleep(500);
                    // Restores the host with the same handler and host id PluginHost uses at
                    // start-up.
                    PluginHost.Instance.Plugin.Initialize(PluginHost.Instance, PluginHost.HostId);
                }
            }
        }
    }
}
