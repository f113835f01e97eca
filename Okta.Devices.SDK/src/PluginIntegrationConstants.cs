/*
 * Holds the string keys used in plugin settings: plugin types, signal formats, authentication
 * placement, and the names and status values of the Windows Security Center integration.
 */
namespace Okta.Devices.SDK
{
    public static class PluginIntegrationConstants
    {
        /// <summary>
        /// The five plugin type strings match the EnumMember names of PluginIntegrationType, in the
        /// same order as its values 1 to 5.
        /// </summary>
        public const string DefaultPluginType = "DEFAULT";

        public const string FilePluginType = "FILE";

        public const string BinaryPluginType = "BINARY";

        public const string LoopbackApiType = "LOOPBACKAPI";

        public const string NativePluginType = "NATIVE";

        /// <summary>
        /// This one has no counterpart in PluginIntegrationType.
        /// </summary>
        public const string InvalidPluginType = "INVALIDCONFIGTYPE";

        /// <summary>
        /// The three format strings match PluginIntegrationFormat's EnumMember names for values 1
        /// to 3.
        /// </summary>
        public const string JsonFormat = "JSON";

        public const string JwtFormat = "JWT";

        public const string JwtWithJweClaimFormat = "JWT_WITH_JWE_CLAIM";

        // Authentication types
        public const string HeaderAuthenticationType = "DeviceChallengeAuthorizationHeader";

        /// <summary>
        /// Both authentication strings match PluginAuthenticationType's Header and Body names; the
        /// enum's "None" has no constant.
        /// </summary>
        public const string BodyAuthenticationType = "DeviceChallengeBody";

        // Windows security center specific constants for Windows integration
        public const string WindowsSecurityCenterIntegrationName = "com.okta.windowsSecurityCenter";

        /// <summary>
        /// The keys for each Security Center component, listed under the integration name above.
        /// </summary>
        public const string WindowsSecurityCenterAntiVirus = "antiVirus";

        public const string WindowsSecurityCenterFireWall = "fireWall";

        public const string WindowsSecurityCenterAutoUpdateSettings = "autoUpdateSettings";

        public const string WindowsSecurityCenterInternetSettings = "internetSettings";

        public const string WindowsSecurityCenterAntiSpyWare = "antiSpyWare";

        public const string WindowsSecurityCenterUserAccountControl = "userAccountControl";

        public const string WindowsSecurityCenterService = "securityCenterService";

        /// <summary>
        /// Status values are uppercase, with underscores between words.
        /// </summary>
        public const string EnumSecurityProviderStatusUnknown = "UNKNOWN";

        public const string EnumSecurityProviderStatusGood = "GOOD";

        public const string EnumSecurityProviderStatusNotMonitored = "NOT_MONITORED";

        public const string EnumSecurityProviderStatusPoor = "POOR";

        public const string EnumSecurityProviderStatusSnooze = "SNOOZE";
    }
}
