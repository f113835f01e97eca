using System;

namespace Okta.Devices.SDK.FeatureFlags
{
    /// <summary>
    /// Feature provider priority. This allows the underlying device sdk to discover
    /// feature flags in the order most relevant to featureng aniticipation eg. remote configuration
    /// and policy setting both exist requesting for the presence of featurefoo. Depending on the
    /// underlying priority assigned to these two settings, the remote configurtion or default policy setting will be used.
    /// In most scenarios this values will be pre-assigned by the SDK depending on the provider and not modified by the client however they can be modified if absolutely required.
    /// </summary>
    [Flags]
    public enum FeatureProviderPriority
    {
        /// <summary>
        /// Unknown priority, take the lowest severity into consideration
        /// </summary>
        Unknown = 0x0000, // 000

        /// <summary>
        /// Low priority
        /// </summary>
        Low = 0x0001, // 001

        /// <summary>
        /// Medium priority
        /// </summary>
        Medium = 0x0002, // 010

        /// <summary>
        /// High priority
        /// </summary>
        High = 0x0004 // 100
    }
}
