namespace Okta.Devices.SDK.Signals
{
    using System.Collections.Generic;

    /// <summary>
    /// Device signal provider to bulk fetch signals
    /// </summary>
    internal interface IDeviceSignalProvider
    {
        /// <summary>
        /// Gets the signal value by the name that was passed in.
        /// </summary>
        /// <param name="key">Signal name</param>
        /// <returns>Signals collection</returns>
        object this[string key] { get; }

        /// <summary>
        /// Gets the signal dictionary for the supplied list of signal names
        /// </summary>
        /// <param name="signalNames">Signal name</param>
        /// <returns>Signals collection</returns>
        IDeviceSignals GetSignals(IEnumerable<string> signalNames);
    }
}
