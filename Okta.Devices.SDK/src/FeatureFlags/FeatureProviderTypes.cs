using System;

namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// List of providers implemented by the underlying device sdk implemented
    /// </summary>
    [Flags]
    public enum FeatureProviderTypes
    {
        /// <summary>
        /// Admin controlled policy setting provider 
        /// </summary>
        AdminConfiguration = 1 << 0, // 001

        /// <summary>
        /// Device provider configuration to move control fromm cloud to client application.
        /// </summary>
        OktaConfiguration = 1 << 1, // 010

        /// <summary>
        /// Remote configuration that is hosted externally by organization.
        /// Such configuration can be used to asynchronously muting aspects of 
        /// device SDK behavior without restart of the application or forcing a cloud upate.
        /// </summary>
        RemoteConfiguration = 1 << 2, // 100
        
        /// <summary>
        /// All providers.
        /// </summary>
        All = AdminConfiguration | OktaConfiguration | RemoteConfiguration
    }
}
