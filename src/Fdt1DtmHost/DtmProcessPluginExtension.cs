using Welbetor.Utility.ProcessPluginExtension;
using FA.ServiceClients;

namespace Fdt1DtmHost
{
    /// <summary>
    /// DTM process as plugin extension and Host DTM process.
    /// </summary>
    public class DtmProcessPluginExtension : IProcessPluginExtension
    {
        #region Public Methods

        #region Implement IProcessPluginExtension

        /// <summary>
        /// Initialize process.
        /// </summary>
        /// <param name="controlSetter">UI control setter</param>
        /// <param name="hostId">Host id of a device</param>
        public void Initialize(IUiPluginHandler controlSetter, string hostId)
        {
            // Both methods act on the one shared environment instance, so every instance of this
            // extension initializes and uninitializes the same state for this hostId.
            Fdt1DtmHostEnvironment.Instance.Initialize(controlSetter, hostId);
        }

        /// <summary>
        /// Un-initialize process.
        /// </summary>
        public void Uninitialize()
        {
            Fdt1DtmHostEnvironment.Instance.Uninitialize();
        }

        #endregion Implement IProcessPluginExtension

        #endregion Public Methods
    }
}
