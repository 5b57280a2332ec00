/*
 * Holds the string keys of the task parameter table that callers fill and modules read.
 */
namespace com.branovik.agent.framework
{
    /// <summary>
    /// Several constant names differ from their strings. The string is the real hashtable key, so
    /// changing one means every writer and reader must agree on the new value.
    /// </summary>
    public static class Keys
    {
        public const string INTERFACE_JOB_ID       = "InterfaceJobID";
        public const string Customer_ID            = "CustomerID";
        public const string APPLIANCE_ID           = "ApplianceID";
        public const string INTERFACE_DEVICE_ID    = "DeviceID";
        public const string INTERFACE_DEVICE_URI   = "DeviceURI";
        public const string SNMP_COMMUNITY         = "SNMPCommunity";
        public const string SNMP_PORT              = "SNMPPort";
        public const string SNMP_VERSION           = "SNMPVersion";
        public const string INTERFACE_JOB_STATE    = "JobState";
        public const string INTERFACE_JOB_EXPIRY   = "JobExpiry";
        public const string ASSET_NOTIFY_ON_SUCESS = "NotifyOnSuccess";
        public const string ASSET_NOTIFY_FAILURE   = "NotifyOnFailure";
        public const string INTERFACE_UNPID        = "UserNotificationPreferenceID";
    }
}
