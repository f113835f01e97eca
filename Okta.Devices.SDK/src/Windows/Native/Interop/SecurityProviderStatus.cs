using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The health of a Windows Security Center provider. Unknown is the zero value, so a failed
    /// query never reads as Good; the others are WSC_SECURITY_PROVIDER_HEALTH plus one.
    /// </summary>
    [DataContract]
    public enum SecurityProviderStatus
    {
        [EnumMember(Value = PluginIntegrationConstants.EnumSecurityProviderStatusUnknown)]
        Unknown = 0,

        [EnumMember(Value = PluginIntegrationConstants.EnumSecurityProviderStatusGood)]
        Good = 1,

        [EnumMember(Value = PluginIntegrationConstants.EnumSecurityProviderStatusNotMonitored)]
        NotMonitored = 2,

        [EnumMember(Value = PluginIntegrationConstants.EnumSecurityProviderStatusPoor)]
        Poor = 3,

        [EnumMember(Value = PluginIntegrationConstants.EnumSecurityProviderStatusSnooze)]
        Snooze = 4,
    }
}
