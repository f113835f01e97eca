using System.Collections.Generic;

namespace Okta.Devices.SDK.Communication.Cbor
{
    /// <summary>
    /// Base interface for the CBOR models in the application.
    /// </summary>
    public interface ICborModel
    {
        /// <summary>
        /// Gets the map entries of the CBOR message.
        /// </summary>
        Dictionary<string, object> MapEntries { get; }
    }
}
