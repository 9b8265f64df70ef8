// Stand-in declarations of the maker's FAService WCF contracts, data contracts and fault details,
// with the attributes Mono's WCF runtime needs. Only the operations and members that callers use.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Windows;
using FA;
using FA.FdtFacilitation;
using FAService.Configuration;
using FAService.DtmMessageBox;
using FAService.FaultContracts;
using Fdt.Common.DataTypes;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Functions;
using Fdt.Dtm.Network;
using Logging;

namespace FAService
{
    [ServiceContract(CallbackContract = typeof(IFASessionCallback))]
    public interface IFASession
    {
        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        Guid Register(FAUserInfo userInfo, FAClientAppInfo clientAppInfo, AdditionalInfo additionalInfo, ref int activeSignalInterval);

        [OperationContract]
        void Unregister(Guid sessionId);

        [OperationContract]
        void SignalActiveSession(Guid sessionId);
    }

    [ServiceContract]
    public interface IFASessionCallback
    {
    }

    [ServiceContract(CallbackContract = typeof(IFADevInstanceMgmtCallback))]
    public interface IFADevInstanceMgmt
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginCheckAndPrepareLoad(Guid sessionId, string uniqueDeviceTag, string deviceDisplayLabel, FADevicePathInfo devicePathInfo, FADeviceTypeInfo typeInfo, FADtmInfo dtmInfo, FAInstanceConfig instanceConfig, FAInstanceDataInfo instanceDataInfo, AsyncCallback callback, object asyncState);
        void EndCheckAndPrepareLoad(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginLoadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);
        void EndLoadInstance(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginReloadInstance(Guid sessionId, string uniqueDeviceTag, FAInstanceDataInfo instanceDataInfo, FADtmInfo dtmInfo, AsyncCallback callback, object asyncState);
        void EndReloadInstance(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginUnloadInstance(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);
        void EndUnloadInstance(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginConnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);
        void EndConnect(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginDisconnect(Guid sessionId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);
        void EndDisconnect(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        Fdt.Dtm.TypeInfo GetTypeInfo(Guid sessionId, string uniqueDeviceTag);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginGetDtmContextInfo(Guid sessionId, string uniqueDeviceTag, FADeviceTypeInfo typeInfo, AsyncCallback callback, object asyncState);
        DtmContextInfo EndGetDtmContextInfo(IAsyncResult asyncResult);

        [OperationContract]
        void AddBLInstanceInfo(Guid sessionId, BLInstanceInfo instanceInfo);

        [OperationContract]
        void RemoveBLInstanceInfo(Guid sessionId, string BLKey);
    }

    [ServiceContract]
    public interface IFADevInstanceMgmtCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnPresentationStateChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.OnlineState onlineState);

        [OperationContract(IsOneWay = true)]
        void OnCommunicationLinkStatusChanged(Guid sessionId, string uniqueDeviceTag, bool isCommunicationSet);

        [OperationContract(IsOneWay = true)]
        void OnCommunicationInProgress(Guid sessionId, string uniqueDeviceTag, bool isCommunicating);
    }

    [ServiceContract(CallbackContract = typeof(IFADeviceServicesCallback))]
    [ServiceKnownType(typeof(Dictionary<string, string>))]
    public interface IFADeviceServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionInfo GetFunctionInfos(Guid sessionId, string uniqueDeviceTag);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginExecuteCommand(Guid sessionId, string uniqueDeviceTag, int functionId, object inputParameters, Guid transactionId, AsyncCallback callback, object asyncState);
        FunctionResult EndExecuteCommand(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CancelExecuteCommand(Guid transactionId);
    }

    [ServiceContract]
    public interface IFADeviceServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnDeviceStatusChanged(Guid sessionId, string uniqueDeviceTag, Fdt.Dtm.DeviceStatus deviceStatus);

        [OperationContract(IsOneWay = true)]
        void OnFunctionChanged(Guid sessionId, string uniqueDeviceTag, FunctionInfo functions);

        [OperationContract(IsOneWay = true)]
        void OnInstanceDataStateChanged(Guid sessionId, string uniqueDeviceTag, InstanceDataState instanceDataState);

        [OperationContract(IsOneWay = true)]
        void OnPrint(Guid sessionId, string uniqueDeviceTag, string report);

        [OperationContract(IsOneWay = true)]
        void OnProgress(string uniqueDeviceTag, FAProgressInfo progressInfo);

        [OperationContract(IsOneWay = true)]
        void OnParameterChanged(Guid sessionId, string uniqueDeviceTag, string parameter);
    }

    [ServiceContract(CallbackContract = typeof(IFAPresentationViewServicesCallback))]
    public interface IFAPresentationViewServices
    {
        [OperationContract]
        void Initialize(Guid sessionId, bool hasFrameUi);

        [OperationContract]
        void EnableFrameUi(Guid sessionId, bool isEnableFrameUi);

        [OperationContract]
        bool CancelProgress(Guid sessionId, string uniqueDeviceTag, Guid progressId);
    }

    [ServiceContract]
    public interface IFAPresentationViewServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void UpdateProgress(Guid sessionId, Guid progressId, FAProgressInfo progressInfo);

        [OperationContract]
        Guid ShowProgress(Guid sessionId, string uniqueDeviceTag, string message);

        [OperationContract]
        MessageBoxResult ShowMessageBox(Guid sessionId, string uniqueDeviceTag, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

        [OperationContract(IsOneWay = true)]
        void OpenDtmUi(Guid sessionId, string uniqueDeviceTag, UiFunction function);

        [OperationContract]
        bool OpenDtmUiModal(Guid sessionId, string uniqueDeviceTag, UiFunction function);

        [OperationContract(IsOneWay = true)]
        void CloseDtmUi(Guid sessionId, string uniqueDeviceTag, Guid invokeId);
    }

    [ServiceContract(CallbackContract = typeof(IFAEngineeringServicesCallback))]
    public interface IFAEngineeringServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        ProjectData CreateNewProject(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        bool UnloadProject(Guid sessionId, Guid projectId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FASaveProjectFault))]
        bool RenameProject(Guid sessionId, Guid projectId, string strNewLabel);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginAddProjectItem(Guid sessionId, Guid projectId, string parentUniqueDeviceTag, string parentChannelId, string childUniqueDeviceTag, string childDeviceLabel, ProtocolInfo protocol, Guid transactionId, bool isValidateAddChildRequired, bool isValidateRemoteTopology, AddressInfo addressInfo, AsyncCallback callback, object asyncState);
        ProjectItem EndAddProjectItem(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginRemoveProjectItem(Guid sessionId, Guid projectId, string uniqueDeviceTag, Guid transactionId, AsyncCallback callback, object asyncState);
        void EndRemoveProjectItem(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        CommunicationChannelInfo GetChannelInfos(Guid sessionId, string uniqueDeviceTag);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginSetAddress(Guid sessionId, string parentDeviceTag, string parentChannelId, List<string> childDeviceTags, Guid transactionId, AsyncCallback callback, object asyncState);
        void EndSetAddress(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void RenameDtm(Guid sessionId, Guid projectId, string uniqueDeviceTag, string newName);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        ProjectItem GetProjectItem(Guid sessionId, string uniqueDeviceTag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void UpdateAddressInfo(Guid sessionId, string uniqueDeviceTag, AddressInfo addressInfo);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FASaveProjectFault))]
        IAsyncResult BeginSaveProject(Guid sessionId, Guid projectId, AsyncCallback callback, object asyncState);
        bool EndSaveProject(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FASaveProjectFault))]
        IAsyncResult BeginSaveProjectAs(Guid sessionId, Guid projectId, string projectLabel, AsyncCallback callback, object asyncState);
        Guid EndSaveProjectAs(IAsyncResult asyncResult);
    }

    [ServiceContract]
    public interface IFAEngineeringServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnProjectItemAdded(Guid sessionId, Guid projectId, string parentTag, ProjectItem addedProjectItem);

        [OperationContract(IsOneWay = true)]
        void OnProjectItemModified(Guid sessionId, Guid projectId, string parentTag, ProjectItem modifiedProjectItem);

        [OperationContract(IsOneWay = true)]
        void OnProjectItemRemoved(Guid sessionId, Guid projectId, string uniqueDeviceTag, string label);
    }

    [ServiceContract(CallbackContract = typeof(Fdt.Dtm.DataAccess.IFADataAcquisitionCallback))]
    public interface IFADataAcquisition
    {
        [OperationContract]
        void Initialize(Guid sessionId);
    }

    [ServiceContract(CallbackContract = typeof(IFALoggerServiceCallback))]
    public interface IFALoggerServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        void WriteUiAuditLog(Guid sessionId, string DBKey, AuditTrailLoggerInfo auditTrailLoggerInfo);

        [OperationContract]
        void WriteUiInternalLog(Guid sessionId, InternalLoggerInfo internalLoggerInfo);

        [OperationContract]
        void WriteUiTraceLog(Guid sessionId, TraceLoggerInfo traceLoggerInfo);
    }

    [ServiceContract]
    public interface IFALoggerServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void BLTraceLogReceived(Guid sessionId, TraceLoggerInfo traceLoggerInfo);

        [OperationContract(IsOneWay = true)]
        void BLAuditTrailLogReceived(Guid sessionId, AuditTrailLoggerInfo auditTrailLoggerInfo);
    }

    [ServiceContract(CallbackContract = typeof(IFANetworkScanServiceCallback))]
    public interface IFANetworkScanService
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        [FaultContract(typeof(FAOperationCancelledFault))]
        IAsyncResult BeginScan(Guid sessionId, Guid transactionId, Guid projectId, List<string> channelIds, string uniqueDeviceTag, bool showOnlyProjectDevices, AsyncCallback callback, object asyncState);
        List<FADeviceScanInfo> EndScan(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CancelScan(Guid transactionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginStatusUpdate(Guid sessionId, Guid transactionId, Guid projectId, string uniqueDeviceTag, AsyncCallback callback, object asyncState);
        List<FADeviceScanInfo> EndStatusUpdate(IAsyncResult asyncResult);
    }

    [ServiceContract]
    public interface IFANetworkScanServiceCallback
    {
    }

    [ServiceContract]
    public interface IFAPersistency
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginGetRecordInfosForDevice(Guid sessionId, string dbKey, Guid transactionId, AsyncCallback callback, object asyncState);
        PersistentDataRecords EndGetRecordInfosForDevice(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginGetRecordInfosForDeviceType(Guid sessionId, FADeviceTypeInfo deviceTypeInfo, Guid transactionId, AsyncCallback callback, object asyncState);
        PersistentDataRecords EndGetRecordInfosForDeviceType(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        PersistentDataRecord GetDataRecordByRecordId(Guid sessionId, string dbKey, string recordId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        byte[] GetPersistentData(Guid sessionId, string uniqueDeviceTag);

        [OperationContract(AsyncPattern = true)]
        [FaultContract(typeof(FAOperationFault))]
        IAsyncResult BeginSaveData(Guid sessionId, string uniqueDeviceTag, string recordName, FAPersistentData faPersistentData, InstanceDataType persistencyType, string recordIdToOverwrite, AsyncCallback callback, object asyncState);
        void EndSaveData(IAsyncResult asyncResult);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAPersistentData ReadData(Guid sessionId, string uniqueDeviceTag, string dbKey, string dataRecordId, InstanceDataType instanceDataType, FAFdtVersion fdtVersion);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        PersistentDataState GetPersistentDataState(Guid sessionId, string uniqueDeviceTag);
    }

    [DataContract]
    public class FAClientAppInfo
    {
        [DataMember] public string Name { get; set; }
    }

    [DataContract]
    public class FADevicePathInfo
    {
    }

    [DataContract]
    public class FADeviceTypeInfo
    {
        [DataMember] public string TypeId { get; set; }
        [DataMember] public string Name { get; set; }
    }

    [DataContract]
    public class FADtmInfo
    {
        [DataMember] public string ProgId { get; set; }
    }

    [DataContract]
    public class FAInstanceConfig
    {
    }

    [DataContract]
    public class FAInstanceDataInfo
    {
        [DataMember] public Dictionary<string, string> Parameters { get; set; }
    }

    [DataContract]
    public class DtmContextInfo
    {
        [DataMember] public string UniqueDeviceTag { get; set; }
        [DataMember] public string ProgId { get; set; }
    }

    [DataContract]
    public class FADeviceScanInfo
    {
        [DataMember] public string UniqueDeviceTag { get; set; }
        [DataMember] public string Address { get; set; }
        [DataMember] public Fdt.Dtm.DeviceStatus Status { get; set; }
    }

    [DataContract]
    public class PersistentDataRecords
    {
        [DataMember] public List<PersistentDataRecord> Records { get; set; }
    }

    [DataContract]
    public class PersistentDataRecord
    {
        [DataMember] public string RecordId { get; set; }
        [DataMember] public string RecordName { get; set; }
        [DataMember] public string UniqueDeviceTag { get; set; }
    }

    [DataContract]
    public class FAPersistentData
    {
        [DataMember] public byte[] Data { get; set; }
    }

    public enum InstanceDataType
    {
        InstanceData,
        DeviceData
    }

    public enum FAFdtVersion
    {
        Fdt1,
        Fdt2
    }

    public enum PersistentDataState
    {
        INIT,
        SAVED
    }

    [DataContract]
    public class ProjectData
    {
        [DataMember] public Guid ProjectId { get; set; }
        [DataMember] public string Label { get; set; }
    }

    [DataContract]
    public class ProjectItem
    {
        [DataMember] public string UniqueDeviceTag { get; set; }
        [DataMember] public string Label { get; set; }
        [DataMember] public string ParentTag { get; set; }
        [DataMember] public string ChannelId { get; set; }
        [DataMember] public string Address { get; set; }
    }
}

namespace FAService.Configuration
{
    [DataContract]
    public class FAUserInfo
    {
        [DataMember] public string UserName { get; set; }
    }
}

namespace FAService.DtmMessageBox
{
    [DataContract]
    public class AdditionalInfo
    {
    }
}

namespace FAService.DtmContext
{
    internal class DtmContextNamespace
    {
    }
}

namespace FAService.FaultContracts
{
    [DataContract]
    public class FAOperationFault
    {
        public FAOperationFault(ErrorInfo errorInfo, Guid sessionId)
        {
            ErrorInfo = errorInfo;
            SessionId = sessionId;
        }

        [DataMember] public ErrorInfo ErrorInfo { get; set; }
        [DataMember] public Guid SessionId { get; set; }
    }

    [DataContract]
    public class FAOperationCancelledFault
    {
        public FAOperationCancelledFault(ErrorInfo errorInfo)
        {
            ErrorInfo = errorInfo;
        }

        [DataMember] public ErrorInfo ErrorInfo { get; set; }
    }

    [DataContract]
    public class FASaveProjectFault
    {
        [DataMember] public string ProjectLabel { get; set; }
    }
}

namespace FAService.FDT1Services
{
    [ServiceContract(CallbackContract = typeof(IDtmUiContextFunctionsServicesCallback))]
    public interface IDtmUiContextFunctionsServices
    {
        [OperationContract]
        void Initialize(Guid sessionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CancelExecuteCommand(string uniqueDeviceTag, Guid transactionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void CloseUiFunction(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void ExecuteFunction(string uniqueDeviceTag, Guid uiPluginId, FunctionItem functionItem, bool isModal);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAStatusItem GetDataSourceStatusItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        int GetExecutedFunctionCount(string uniqueDeviceTag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionItem GetFunctionItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionItem GetFunctionItemByFunctionId(string uniqueDeviceTag, int functionId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionInfo GetFunctions(string uniqueDeviceTag, bool isGetFromMemory);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAStatusItem GetParameterSummaryStatusItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FAStatusItem GetServiceModeStatusItem(string uniqueDeviceTag, Guid invokeId);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        FunctionItem GetDefaultFunctionItem(string uniqueDeviceTag, bool isCommunicationSet, bool flag);

        [OperationContract]
        [FaultContract(typeof(FAOperationFault))]
        void OnControlLoaded(string uniqueDeviceTag, Guid invokeId);
    }

    [ServiceContract]
    public interface IDtmUiContextFunctionsServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnCloseModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId);

        [OperationContract(IsOneWay = true)]
        void OnCloseNonModalUiFunctionEvent(string uniqueDeviceTag, Guid invokeId);

        [OperationContract(IsOneWay = true)]
        void OnUiStateChangedEvent(string uniqueDeviceTag, FAStatusItem statusItem);

        [OperationContract(IsOneWay = true)]
        void OnFunctionChangedEvent(string uniqueDeviceTag, FunctionInfo functionInfo);

        [OperationContract(IsOneWay = true)]
        void OnExecuteCommandStartedEvent(string uniqueDeviceTag, Guid transactionId);

        [OperationContract(IsOneWay = true)]
        void OnExecuteCommandFinishedEvent(string uniqueDeviceTag, Guid transactionId, FunctionResult result, FAOperationStatusInfo operationStatusInfo);

        [OperationContract(IsOneWay = true)]
        void OnDocumentReadyEvent(string uniqueDeviceTag, Uri documentPath, string mediaType, string label);

        [OperationContract(IsOneWay = true)]
        [ServiceKnownType(typeof(UiFunction))]
        void OnDisplayModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, object dtmUiFunction, Guid invokeId, string title);

        [OperationContract(IsOneWay = true)]
        [ServiceKnownType(typeof(UiFunction))]
        void OnDisplayNonModalUiFunctionEvent(string uniqueDeviceTag, Guid uiPluginId, object dtmUiFunction, Guid invokeId, string title);
    }
}

namespace Fdt.Dtm.DataAccess
{
    [ServiceContract]
    public interface IFADataAcquisitionCallback
    {
    }
}
