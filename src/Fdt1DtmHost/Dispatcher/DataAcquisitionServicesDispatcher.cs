using System;
using FA;
using FAService;
using Fdt.Common.DataTypes;
using Fdt.Dtm.DataAccess;
using FA.ServiceClients;
using System.ServiceModel;

namespace Fdt1DtmHost.Dispatcher
{
    /// <summary>
    /// One instance per client session; calls within a session may run concurrently. Serialized
    /// object graphs have no item limit.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     MaxItemsInObjectGraph = int.MaxValue)]
    public class DataAcquisitionServicesDispatcher:IFADataAcquisition
    {
        /// <summary>
        /// This method is invoked by first call of an client after a connection with WCF contract.
        /// This method is used to get a callback object. 
        /// Note: This method does not invoke by any interanl Plant Resource Manager component.
        /// </summary>
        /// <param name="sessionId"></param>
        public void Initialize(Guid sessionId)
        {
            // The callback is stored in one shared slot, so each session's Initialize replaces the
            // previous one.
            Fdt1DtmHostEnvironment.Instance.Fdt1ServicesEnvironment.FDT1ServiceCallBacks.FADataAcquisitionCallback = OperationContext.Current.GetCallbackChannel<IFADataAcquisitionCallback>();
        }
    }
}
