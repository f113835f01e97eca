using System;
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Helpers;

namespace Okta.DeviceAccess.Core.Registry
{
    /// <summary>
    /// Reads and writes registry values through Microsoft.Win32.Registry.
    /// </summary>
    public class RegistryHelper : IRegistryHelper
    {
        /// <summary>
        /// Returns null when the subkey or the value does not exist.
        /// </summary>
        public object GetRegistryValue(RegistryKey rootKey, string path, string valueName)
        {
            using (var key = rootKey.OpenSubKey(path))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// A null converter casts the raw value to T; a value that is missing or cannot be
        /// converted gives false.
        /// </summary>
        public bool TryGetRegistryValue<T>(RegistryKey rootKey, string path, string valueName, Func<object, T> converter, out T value)
        {
            value = default;
            var rawValue = this.GetRegistryValue(rootKey, path, valueName);
            if (rawValue == null)
            {
                return false;
            }

            try
            {
                value = converter != null ? converter(rawValue) : (T)rawValue;
                return true;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                value = default;
                return false;
            }
        }

        public T GetRegistryValueOrDefault<T>(RegistryKey rootKey, string path, string valueName, Func<object, T> converter = null, T defaultValue = default)
        {
            return this.TryGetRegistryValue(rootKey, path, valueName, converter, out T value) ? value : defaultValue;
        }

        /// <summary>
        /// Creates the subkey when it does not exist yet.
        /// </summary>
        public void SetRegistryValue(RegistryKey rootKey, string path, string valueName, object value, RegistryValueKind registryValueKind)
        {
            using (var key = rootKey.CreateSubKey(path, true))
            {
                key.SetValue(valueName, value, registryValueKind);
            }
        }
    }
}
