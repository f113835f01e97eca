using System;

namespace Okta.DeviceAccess.Core.Registry
{
    /// <summary>
    /// Reads and writes registry values under a root key plus a subkey path.
    /// </summary>
    public interface IRegistryHelper
    {
        object GetRegistryValue(Microsoft.Win32.RegistryKey rootKey, string path, string valueName);
        /// <summary>
        /// The converter turns the raw registry object into T; false means the value could not be
        /// produced and the out value is not meaningful.
        /// </summary>
        bool TryGetRegistryValue<T>(Microsoft.Win32.RegistryKey rootKey, string path, string valueName, Func<object, T> converter, out T value);
        /// <summary>
        /// Returns defaultValue in place of reporting failure. Without a converter the raw value is
        /// cast to T.
        /// </summary>
        T GetRegistryValueOrDefault<T>(Microsoft.Win32.RegistryKey rootKey, string path, string valueName, Func<object, T> converter = null, T defaultValue = default);
        void SetRegistryValue(Microsoft.Win32.RegistryKey rootKey, string path, string valueName, object value, Microsoft.Win32.RegistryValueKind registryValueKind);
    }
}
