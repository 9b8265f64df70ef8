// Small working replacement for the maker's Logging library: lines go to System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Logging
{
    public enum InternalLogCategory
    {
        Start,
        Info,
        Information,
        Error,
        BUSINESS_PROCESS_LOW,
        BUSINESS_PROCESS_HIGH
    }

    public static class Logger
    {
        public static void LogInternalMessage(InternalLogCategory category, string message, string className, string methodName)
        {
            Trace.WriteLine(string.Format("{0:O} [{1}] {2}.{3}: {4}", DateTime.Now, category, className, methodName, message));
        }
    }

    [DataContract]
    public class AuditTrailLoggerInfo
    {
        [DataMember] public string UniqueDeviceTag { get; set; }
        [DataMember] public string Message { get; set; }
    }

    [DataContract]
    public class InternalLoggerInfo
    {
    }

    [DataContract]
    public class TraceLoggerInfo
    {
        [DataMember] public string UniqueDeviceTag { get; set; }
        [DataMember] public string Message { get; set; }
    }
}
