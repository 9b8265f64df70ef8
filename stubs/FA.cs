// Stand-in declarations for the maker's FA framework types this host uses: data, enums, exceptions,
// the DTM context interfaces and their delegates. Only the members that callers use.
using System;
using System.Runtime.Serialization;
using Fdt.Dtm.Functions;

namespace FA
{
    public class FAException : Exception
    {
        public FAException(string message) : this(new ErrorInfo(ErrorType.ERR_SYSTEM, message, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, ErrorCriticality.Error))
        {
        }

        public FAException(ErrorInfo error) : base(error.Description)
        {
            Error = error;
        }

        public ErrorInfo Error { get; private set; }
    }

    [DataContract]
    public class ErrorInfo
    {
        public ErrorInfo(ErrorType errorType, string description, string reason, string remedy, string descriptionId, string reasonId, string remedyId, string details, ErrorCriticality criticality)
        {
            ErrorType = errorType;
            Description = description;
            Reason = reason;
            Remedy = remedy;
            DescriptionId = descriptionId;
            ReasonId = reasonId;
            RemedyId = remedyId;
            Details = details;
            Criticality = criticality;
        }

        [DataMember] public ErrorType ErrorType { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Reason { get; set; }
        [DataMember] public string Remedy { get; set; }
        [DataMember] public string DescriptionId { get; set; }
        [DataMember] public string ReasonId { get; set; }
        [DataMember] public string RemedyId { get; set; }
        [DataMember] public string Details { get; set; }
        [DataMember] public ErrorCriticality Criticality { get; set; }
    }

    public enum ErrorType
    {
        ERR_SYSTEM,
        ERROR_TYPE_ERROR,
        InternalError,
        Actual
    }

    public enum ErrorCriticality
    {
        ERROR_CRITICALITY_INFORMATION,
        ERROR_CRITICALITY_MINOR,
        ERROR_CRITICALITY_HIGH,
        Error
    }

    [DataContract]
    public class FAProgressInfo
    {
        [DataMember] public int Percent { get; set; }
    }

    [DataContract]
    public class FAOperationStatusInfo
    {
    }

    [DataContract]
    public class FAStatusItem
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Value { get; set; }
    }
}

namespace FA.FdtFacilitation
{
    [DataContract]
    public class BLInstanceInfo
    {
        [DataMember] public string BLKey { get; set; }
        [DataMember] public string UniqueDeviceTag { get; set; }
    }
}

namespace FA.CommonUtil
{
    public class AsyncOperationCancelledException : Exception
    {
        public AsyncOperationCancelledException(string message) : base(message)
        {
        }
    }
}

namespace FA.CommonUtil.Utility
{
    public static class ThreadUtility
    {
        /// <summary>Runs the action on the calling thread (a WPF frame would pump its dispatcher here).</summary>
        public static void DoEvents(Action action)
        {
            action();
        }
    }
}

namespace FA.DtmContext
{
    public interface IFdt1DtmContext
    {
        string GetActiveXProgId(string functionCallXml);
        Jigfdt.Fdt100.IDtm GetDtm();
        string UniqueDeviceTag { get; }
    }

    public delegate void CloseModalUiFunctionEventHandler(Guid invokeId);
    public delegate void CloseNonModalUiFunctionEventHandler(Guid invokeId);
    public delegate void DocumentReadyEventHandler(string uniqueDeviceTag, Uri documentPath, string mediaType, string label);
    public delegate void ExecuteCommandFinishedEventHandler(Guid transactionId, FunctionResult result, FAOperationStatusInfo operationStatusInfo);
    public delegate void ExecuteCommandStartedEventHandler(Guid transactionId);
    public delegate void FunctionChangedEventHandler(FunctionInfo functionInfo);
    public delegate void UiStateChangedEventHandler(FAStatusItem statusItem);
    public delegate void DisplayModalUiFunctionEventHandler(object dtmUiControl, object dtmUiFunction, Guid invokeId, string title);
    public delegate void DisplayNonModalUiFunctionEventHandler(object dtmUiControl, object dtmUiFunction, Guid invokeId, string title);

    public interface IDtmContextFunctions
    {
        event CloseModalUiFunctionEventHandler CloseModalUiFunctionEvent;
        event CloseNonModalUiFunctionEventHandler CloseNonModalUiFunctionEvent;
        event DocumentReadyEventHandler DocumentReadyEvent;
        event ExecuteCommandFinishedEventHandler ExecuteCommandFinishedEvent;
        event ExecuteCommandStartedEventHandler ExecuteCommandStartedEvent;
        event FunctionChangedEventHandler FunctionChangedEvent;
        event UiStateChangedEventHandler UiStateChangedEvent;
        event DisplayModalUiFunctionEventHandler DisplayModalUiFunctionEvent;
        event DisplayNonModalUiFunctionEventHandler DisplayNonModalUiFunctionEvent;

        void CancelExecuteCommand(Guid transactionId);
        void CloseUiFunction(Guid invokeId);
        void ExecuteFunction(FunctionItem functionItem, bool isModal);
        FAStatusItem GetDataSourceStatusItem(Guid invokeId);
        int GetExecutedFunctionCount();
        FunctionItem GetFunctionItem(Guid invokeId);
        FunctionItem GetFunctionItem(int functionId);
        FunctionInfo GetFunctions(bool isGetFromMemory);
        FAStatusItem GetParameterSummaryStatusItem(Guid invokeId);
        FAStatusItem GetServiceModeStatusItem(Guid invokeId);
        FunctionItem GetDefaultFunctionItem(bool isCommunicationSet, bool flag);
        void OnControlLoaded(Guid invokeId);
    }
}
