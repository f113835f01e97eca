using System;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// The dwFlags of NCryptCreatePersistedKey.
    /// </summary>
    [Flags]
    internal enum KeyCreationFlags
    {
        /// <summary>
        /// A user key that must not exist yet.
        /// </summary>
        None = 0,
    }
}
