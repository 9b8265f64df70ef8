/*
 * Gives dispatcher classes shared helpers that turn exceptions into typed WCF faults for the
 * client. Every ThrowFaultException overload ends by throwing FaultException<FAOperationFault>, so
 * none of them returns normally. An FAException passes its own ErrorInfo through. Any other
 * exception goes through the full overload, which fills in default resource IDs, looks up their
 * texts and packs the exception's message, source and stack trace into the detail.
 */
using System.Diagnostics;
using FAService.FaultContracts;
using Welbetor.ResourceLibrary.DTMWorks;
using Logging;

namespace Fdt1DtmHost.Dispatcher
{
    public class ServiceDispatcher 
    {
        /// <summary>
        /// An FAException already carries its ErrorInfo, so that ErrorInfo is forwarded unchanged
        /// together with the session id.
        /// </summary>
        protected void ThrowFaultException(FA.FAException ex, System.Guid sessionId)
        {
            FAOperationFault operationFault = new FAOperationFault(ex.Error, sessionId);

            throw new System.ServiceModel.FaultException<FAOperationFault>(operationFault);
        }
        protected void ThrowFaultException(System.Exception ex)
        {
            // Used where no session is known; the resulting fault carries Guid.Empty as its
            // session id.
            ThrowFaultException(ex, System.Guid.Empty);
        }
        protected void ThrowFaultException(System.Exception ex, System.Guid sessionId)
        {
            // Empty IDs make the full overload use its default description, reason and remedy,
            // with Error criticality.
            ThrowFaultException(ex, sessionId, string.Empty, string.Empty, string.Empty, FA.ErrorCriticality.Error);
        }
        protected void ThrowFaultException(System.Exception ex, System.Guid sessionId, string descriptionId, string reasonId, string remedyId, FA.ErrorCriticality criticality, FA.ErrorType errorType = FA.ErrorType.ERR_SYSTEM)
        {
            // Null or empty IDs fall back to defaults, so descriptionId "" becomes
            // "ID_DEFAULT_EXCEPTION_DESC", while a non-empty ID from the caller is kept as it is.
            descriptionId = string.IsNullOrEmpty(descriptionId) ? "ID_DEFAULT_EXCEPTION_DESC" : descriptionId;
            reasonId = string.IsNullOrEmpty(reasonId) ? "ID_DEFAULT_EXCEPTION_REASON" : reasonId;
            remedyId = string.IsNullOrEmpty(remedyId) ? "ID_DEFAULT_EXCEPTION_REMEDY" : remedyId;

            // Each ID is resolved through the resource library's ResourceManager for the current
            // UI culture; GetString returns null for a name the resources do not contain.
            string description = Welbetor.ResourceLibrary.DTMWorks.Properties.Resources.ResourceManager.GetString(descriptionId);
            string reason = Welbetor.ResourceLibrary.DTMWorks.Properties.Resources.ResourceManager.GetString(reasonId);
            string remedy = Welbetor.ResourceLibrary.DTMWorks.Properties.Resources.ResourceManager.GetString(remedyId);

            // Both the resolved texts and the raw IDs go into ErrorInfo, and the technical detail
            // is formatted as "message : source : stack trace".
            FA.ErrorInfo errorInfo = new FA.ErrorInfo(errorType, description, reason, remedy, descriptionId, reasonId, remedyId, string.Format("{0} : {1} : {2}", ex.Message, ex.Source, ex.StackTrace), criticality);

            FAOperationFault operationFault = new FAOperationFault(errorInfo, sessionId);

            throw new System.ServiceModel.FaultException<FAOperationFault>(operationFault);
        }
        protected void ThrowOperationCancelledFaultException(System.Exception ex)
        {
            // The cancellation fault carries only the ERR_SYSTEM type and informational
            // criticality, with every text field empty.
            FA.ErrorInfo errorInfo = new FA.ErrorInfo(FA.ErrorType.ERR_SYSTEM, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, FA.ErrorCriticality.ERROR_CRITICALITY_INFORMATION);
            FAOperationCancelledFault operationFault = new FAOperationCancelledFault(errorInfo);

            throw new System.ServiceModel.FaultException<FAOperationCancelledFault>(operationFault);
        }
    }
}
