using System.Collections.Generic;
using System.Text;
using Okta.Devices.SDK.Serialization;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Named values collected by a plugin, serialized as one JSON object to form a signal.
    /// </summary>
    /// <typeparam name="T">The type of the values.</typeparam>
    public class PluginSignalCollection<T> : Dictionary<string, T>
    {
        /// <summary>
        /// Serializes the values as a JSON object, one member per name.
        /// </summary>
        /// <returns>The JSON text.</returns>
        public string Serialize()
        {
            return Encoding.UTF8.GetString(OktaJsonObject.Serialize(new Dictionary<string, T>(this), typeof(Dictionary<string, T>)));
        }
    }
}
