using System;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Win32
{
    /// <summary>
    /// Registry change notification event arguments.
    /// </summary>
    /// <remarks>The whole event arguments structure is immutable.</remarks>
    public struct RegistryChangeEvent
    {
        #region Public Properties

        /// <summary>
        /// Hive of the registry key or root key source of the event (for example HKEY_CURRENT_USER).
        /// </summary>
        public string Hive { get; private set; }

        /// <summary>
        /// Indicates the type of the event (see description for <see cref="RegistryChangeEventType"/>).
        /// </summary>
        public RegistryChangeEventType Type { get; private set; }

        /// <summary>
        /// A full path of the monitored key or source of the event.
        /// Note that this does not include a hive name.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Name of the value when the event relates to changes under the key value (otherwise <code>null</code>).
        /// </summary>
        /// <remarks>Use the value to read/access appropriate key value and handle it.</remarks>
        public string ValueName { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a structure that carries event arguments.
        /// </summary>
        /// <param name="hive">Hive of the registry key or root key source of the event (for example HKEY_CURRENT_USER).</param>
        /// <param name="type">Indicates the type of the event (see description for <see cref="RegistryChangeEventType"/>).</param>
        /// <param name="path">A full path of the monitored key or source of the event (without the hive name).</param>
        public RegistryChangeEvent(string hive, RegistryChangeEventType type, string path) : this(hive, type, path, null)
        {
        }

        /// <summary>
        /// Creates a structure that carries event arguments.
        /// </summary>
        /// <param name="hive">Hive of the registry key or root key source of the event (for example HKEY_CURRENT_USER).</param>
        /// <param name="type">Indicates the type of the event (see description for <see cref="RegistryChangeEventType"/>).</param>
        /// <param name="path">A full path of the monitored key or source of the event (without the hive name).</param>
        /// <param name="valueName">Name of the value when the event relates to changes under the key value (otherwise <code>null</code>).</param>
        public RegistryChangeEvent(string hive, RegistryChangeEventType type, string path, string valueName)
        {
            // All four properties are set once here; private setters keep the struct immutable
            // after construction.
            this.Hive = hive;
            this.Type = type;
            this.Path = path;
            this.ValueName = valueName;
        }

        #endregion Constructor
    }
}
