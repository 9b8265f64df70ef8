// Stand-in declarations for the FDT common components (Fdt.*) and the FDT 1.x COM interop (Jigfdt.Fdt100)
// that this host uses. Only the members that callers use.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FA;

namespace Fdt.Dtm
{
    public enum DeviceStatus
    {
        Disconnected,
        Connected
    }

    public enum OnlineState
    {
        Offline,
        Online
    }

    [DataContract]
    public class TypeInfo
    {
        [DataMember] public string TypeId { get; set; }
        [DataMember] public string Name { get; set; }
    }
}

namespace Fdt.Dtm.Functions
{
    [DataContract]
    [KnownType(typeof(ExecutableFunction))]
    [KnownType(typeof(UiFunction))]
    public class FunctionItem
    {
        [DataMember] public int FunctionId { get; set; }
        [DataMember] public string Label { get; set; }
    }

    [DataContract]
    public class ExecutableFunction : FunctionItem
    {
    }

    [DataContract]
    public class UiFunction : ExecutableFunction
    {
    }

    [DataContract]
    public class FunctionInfo
    {
        [DataMember] public List<FunctionItem> Functions { get; set; }
    }

    [DataContract]
    public class FunctionResult
    {
        [DataMember] public bool Succeeded { get; set; }
        [DataMember] public Dictionary<string, string> Parameters { get; set; }
    }

    public delegate void FunctionChangedHandler(string uniqueDeviceTag, FunctionInfo functions);
    public delegate void ExecuteCommandNotificationDelegate(string uniqueDeviceTag, Guid transactionId, FunctionResult result, FAOperationStatusInfo status);

    public interface IDtmFunctions
    {
        FunctionInfo GetFunctions(string uniqueDeviceTag);
        Guid ExecuteCommand(string uniqueDeviceTag, int functionId, object inputParameters);
        void CancelExecuteCommand(Guid transactionId);
        event ExecuteCommandNotificationDelegate ExecuteCommandNotificationEvent;
    }

    public interface IDtmFunctionsExt
    {
        event FunctionChangedHandler FunctionChangedEvent;
    }
}

namespace Fdt.Dtm.Channels
{
    [DataContract]
    public class CommunicationChannelInfo
    {
        [DataMember] public List<string> ChannelIds { get; set; }
    }
}

namespace Fdt.Dtm.Network
{
    [DataContract]
    public class ProtocolInfo
    {
        [DataMember] public string Name { get; set; }
    }

    [DataContract]
    public class AddressInfo
    {
        [DataMember] public string Address { get; set; }
    }
}

namespace Fdt.Common.DataTypes
{
    public enum InstanceDataState
    {
        Unchanged,
        Modified
    }
}

namespace Jigfdt.Fdt100
{
    /// <summary>
    /// This IDtm declares no members in this stub, unlike the FDT 1.x IDtm interface, which carries
    /// the DTM's methods (for example InitNew and GetFunctions).
    /// </summary>
    public interface IDtm
    {
    }

    public interface IDtmActiveXInformation
    {
        string GetActiveXProgId(string functionCall);
    }
}
