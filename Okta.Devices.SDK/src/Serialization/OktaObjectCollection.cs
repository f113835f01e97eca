using System.Collections.Generic;
using System.Text;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// A JSON array of API objects.
    /// </summary>
    /// <typeparam name="T">The type of the objects.</typeparam>
    public class OktaObjectCollection<T> : List<T>, IOktaJsonObject
    {
        /// <inheritdoc/>
        public byte[] Serialize()
        {
            return OktaJsonObject.Serialize(this, this.GetType());
        }

        /// <inheritdoc/>
        public string SerializeToString()
        {
            return Encoding.UTF8.GetString(this.Serialize());
        }
    }
}
