using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The Windows Security Center providers (WSC_SECURITY_PROVIDER); the EnumMember values are the
    /// signal keys.
    /// </summary>
    [DataContract]
    public enum WindowsSecurityCenterProviderType
    {
        /// <summary>
        /// The numbers are the native provider bits and must not change. Serialization uses the
        /// EnumMember strings, so renaming a member leaves its signal key unchanged.
        /// </summary>
        [EnumMember(Value = PluginIntegrationConstants.WindowsSecurityCenterFireWall)]
        FireWall = 0x1,

        [EnumMember(Value = PluginIntegrationConstants.WindowsSecurityCenterAutoUpdateSettings)]
        AutoUpdateSettings = 0x2,

        [EnumMember(Value = PluginIntegrationConstants.WindowsSecurityCenterAntiVirus)]
        AntiVirus = 0x4,

        [EnumMember(Value = PluginIntegrationConstants.WindowsSecurityCenterInternetSettings)]
        InternetSettings = 0x10,

        [EnumMember(Value = PluginIntegrationConstants.WindowsSecurityCenterUserAccountControl)]
        UserAccountControl = 0x20,

        [EnumMember(Value = PluginIntegrationConstants.WindowsSecurityCenterService)]
        Service = 0x40,
    }
}
