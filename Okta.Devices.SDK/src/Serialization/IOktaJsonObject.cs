namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Interface representing an Okta Json Object
    /// </summary>
    public interface IOktaJsonObject
    {
        /// <summary>
        /// Serialize the instance to a byte array.
        /// </summary>
        /// <returns>Serialized instance.</returns>
        byte[] Serialize();

        /// <summary>
        /// Serialize the instance to a Json Object.
        /// </summary>
        /// <returns>Serialized instance.</returns>
        string SerializeToString();
    }
}
