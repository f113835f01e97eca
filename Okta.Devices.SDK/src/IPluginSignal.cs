using Okta.Devices.SDK.Serialization;
using System;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Result of running one integration. Signal is null on failure, in which case Error and
    /// ErrorCode describe what went wrong.
    /// </summary>
    public interface IPluginSignal
    {
        /// <summary>
        /// Gets the name of the plugin integration.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the plugin configuration that generated this integration.
        /// </summary>
        PluginConfigurationBase Configuration { get; }

        /// <summary>
        /// Gets the resulting JWS signal or a NULL if an error occurred while executing the integration.
        /// </summary>
        /// <remarks>
        /// Integration modules are locked by the framework before this exposed for consumption and only
        /// released after the device challenge signal is printed to output stream.
        /// </remarks>
        string Signal { get; }

        /// <summary>
        /// When populated, gets the error message regarding the execution error.
        /// </summary>
        string Error { get; }

        /// <summary>
        /// When populated gets the error code indicative of the result of the operation.
        /// </summary>
        int ErrorCode { get; }

        /// <summary>
        /// Gets a description of the time this integration was loaded.
        /// </summary>
        DateTime TimeCollected { get; }
    }
}
