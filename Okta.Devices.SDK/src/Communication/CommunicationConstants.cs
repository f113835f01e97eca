namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Constant values that are used for device communication.
    /// </summary>
    public static class CommunicationConstants
    {
        /// <summary>
        /// The default salt length for key exchange (in bytes).
        /// </summary>
        public const int DefaultSaltLength = 16;

        /// <summary>
        /// The message sent to trusted peers during enrollment.
        /// </summary>
        public const string TrustedDeviceHelloMessage = "Hello from trusted";

        /// <summary>
        /// The message sent to untrusted peers during enrollment.
        /// </summary>
        public const string UntrustedDeviceHelloMessage = "Ack from untrusted";
    }
}
