using System.Collections.Generic;
using FA.DtmContext;
using FAService.DtmContext;

namespace Fdt1DtmHost.DtmContext
{
    /// <summary>
    /// Manage the FDT context
    /// </summary>
    class DtmContextManager
    {
        #region Private varibles
        /// <summary>
        /// Variable that and Holds IDtmContext objects that are related to DTMs that have an active session 
        /// </summary>
        private Dictionary<string, IFdt1DtmContext> dtmContextDict = null;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal DtmContextManager()
        {
            // The default string comparer is ordinal and case-sensitive, so tags differing only in
            // case get separate contexts. A null tag throws ArgumentNullException on every lookup.
            this.dtmContextDict = new Dictionary<string, IFdt1DtmContext>();
        }
        #endregion

        /// <summary>
        /// Create the DtmContext
        /// </summary>
        /// <returns>The IDtmContext object that is related to the DTM </returns>
        /// <param name="uniqueDeviceTag">The unique devcie tag of DTM.</param>
        internal IFdt1DtmContext CreateDtmContext(string uniqueDeviceTag)
        {
            // The lock spans both the lookup and the add, so concurrent calls for one tag return
            // the same context. The nested locks in GetDtmContext and AddDtmContext re-enter,
            // because Monitor locks are reentrant.
            lock (dtmContextDict)
            {
                var dtmContext = GetDtmContext(uniqueDeviceTag);
                if (dtmContext == null)
                {
                    dtmContext = new DtmContext(uniqueDeviceTag);
                    AddDtmContext(uniqueDeviceTag, dtmContext);
                }
                return dtmContext;
            }
        }

        /// <summary>
        /// Get the DtmContext
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique devcie tag of DTM.</param>
        /// <returns>The IDtmContext object that is related to the DTM </returns>
        internal IFdt1DtmContext GetDtmContext(string uniqueDeviceTag)
        {
            IFdt1DtmContext dtmContext = null;
            lock (dtmContextDict)
            {
                // An unknown tag leaves dtmContext null.
                dtmContextDict.TryGetValue(uniqueDeviceTag, out dtmContext);
            }
            return dtmContext;
        }

        /// <summary>
        /// Remove the DtmContext to the manager
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique devcie tag of DTM.</param>
        internal void RemoveDtmContext(string uniqueDeviceTag)
        {
            lock (dtmContextDict)
            {
                // Removing a tag that is not present does nothing.
                if (dtmContextDict.ContainsKey(uniqueDeviceTag))
                {
                    dtmContextDict.Remove(uniqueDeviceTag);
                }
            }
        }

        /// <summary>
        /// Add the DtmContext to the manager
        /// </summary>
        /// <param name="uniqueDeviceTag">The unique devcie tag of DTM.</param>
        private void AddDtmContext(string uniqueDeviceTag, IFdt1DtmContext dtmContext)
        {
            lock (dtmContextDict)
            {
                // The first context stored for a tag wins; a second add is ignored rather than
                // throwing.
                if (!dtmContextDict.ContainsKey(uniqueDeviceTag))
                {
                    dtmContextDict.Add(uniqueDeviceTag, dtmContext);
                }
            }
        }
    }
}
