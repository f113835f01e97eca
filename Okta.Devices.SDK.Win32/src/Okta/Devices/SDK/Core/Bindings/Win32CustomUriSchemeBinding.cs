using System;
using System.Linq;
using Microsoft.Win32;
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Core.Bindings
{
    /// <summary>
    /// Implementation of <see cref="IUniversalCustomUriSchemeBinding"/> for the Windows platform.
    /// </summary>
    public class Win32CustomUriSchemeBinding : UniversalCustomUriSchemeBinding
    {
        /// <summary>
        /// The name of this binding.
        /// </summary>
        internal const string NativeCustomUriSchemeBinding = "NativeCustomUriSchemeBinding";

        /// <summary>
        /// Creates a new instance of the <see cref="Win32CustomUriSchemeBinding"/> class.
        /// </summary>
        /// <param name="scheme">Scheme to bind</param>
        /// <param name="executablePath">Path to the executable to launch when URI scheme is invoked.</param>
        /// <param name="machineContext">True to configure as machine context; false to configure as user context.</param>
        public Win32CustomUriSchemeBinding(Uri scheme, string executablePath, bool machineContext) : base(
            scheme,
            $"{nameof(NativeCustomUriSchemeBinding)}")
        {
            executablePath.EnsureNotNull(nameof(executablePath));
            ExecutablePath = executablePath;
            MachineContext = machineContext;
        }

        /// <summary>
        /// Path to the executable to launch when URI scheme is invoked.
        /// </summary>
        public string ExecutablePath { get; }

        /// <summary>
        /// Boolean to configure as machine context; false to configure as user context.
        /// </summary>
        public bool MachineContext { get; }

        #region IUniversalCustomUriSchemeBinding methods

        /// <inheritdoc />
        public override void Configure()
        {
            // Machine context writes under HKEY_LOCAL_MACHINE, which needs write access to that
            // hive; user context writes only for the current user.
            using (RegistryKey classesKey = (MachineContext ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(@"Software\Classes"))
            {
                CreateCustomUri(classesKey);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Creates the registry key for the custom URI scheme.
        /// </summary>
        /// <param name="registryKey">Machine or user context to configure</param>
        /// <remarks>
        /// Manual method for registry key: https://msdn.microsoft.com/en-us/library/aa767914.aspx
        /// </remarks>
        private void CreateCustomUri(RegistryKey registryKey)
        {
            using (RegistryKey appKey = GetOrCreateKey(registryKey, Scheme))
            {
                // The default value names the protocol, for example "URL:myapp Protocol" when the
                // scheme renders as "myapp".
                appKey.SetValue(null, $"URL:{Scheme} Protocol");
                // An empty "URL Protocol" value is what marks this key as a link scheme; its
                // presence matters, not its content.
                appKey.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
                appKey.SetValue("UseOriginalUrlEncoding", 1, RegistryValueKind.DWord);

                using (RegistryKey defaultIconKey = GetOrCreateKey(appKey, "DefaultIcon"))
                {
                    // Icon index 0 selects the first icon embedded in the executable; the quotes
                    // keep paths with spaces intact.
                    defaultIconKey.SetValue(null, $"\"{ExecutablePath}\",0");
                }

                using (RegistryKey shellKey = GetOrCreateKey(appKey, "shell"))
                using (RegistryKey openKey = GetOrCreateKey(shellKey, "open"))
                using (RegistryKey commandKey = GetOrCreateKey(openKey, "command"))
                {
                    // "%1" is replaced by the invoked link, so the executable receives the full
                    // URI as its first argument.
                    commandKey.SetValue(null, $"\"{ExecutablePath}\" \"%1\"");
                }
            }
        }

        /// <summary>
        /// Gets the specified key from the registry parent or creates it if not found.
        /// </summary>
        /// <param name="parent">Parent key to get the key from</param>
        /// <param name="name">Name of the key to search</param>
        /// <returns></returns>
        private RegistryKey GetOrCreateKey(RegistryKey parent, string name)
        {
            // Check if it's the first time creating the key
            if (!parent.GetSubKeyNames().Contains(name))
            {
                // CreateSubKey returns a writable key, so both branches hand back a key that
                // SetValue can use.
                return parent.CreateSubKey(name);
            }
            // Existing keys are reopened writable so repeated Configure calls overwrite the values
            // rather than fail.
            return parent.OpenSubKey(name, writable: true);
        }

        #endregion Helper Methods
    }
}
