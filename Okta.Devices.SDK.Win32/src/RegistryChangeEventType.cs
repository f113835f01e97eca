namespace Okta.Devices.SDK.Win32
{
    /// <summary>
    /// Defines the types of registry change events
    /// </summary>
    public enum RegistryChangeEventType
    {
        /// <summary>
        /// None registry change
        /// </summary>
        None,

        /// <summary>
        /// Child or value under a given register key changed
        /// </summary>
        RegistryKeyChangeEvent,

        /// <summary>
        /// Any sub-child changed (1st level heigher hierarchy)
        /// </summary>
        RegistryTreeChangeEvent,

        /// <summary>
        /// Value changed
        /// </summary>
        RegistryValueChangeEvent,
    }
}
