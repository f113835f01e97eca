using System;
using System.Diagnostics;
using System.Reflection;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Collects name and version information
    /// </summary>
    public class AppAssemblyInformation : IAppAssemblyInformation
    {
        /// <summary>
        /// Cached in static fields, so every instance shares one lookup for the life of the
        /// process. The checks are not synchronized, so concurrent first calls may each compute the
        /// value, but they get the same result.
        /// </summary>
        private static ValueTuple<string, Version>? sdkData;
        private static ValueTuple<string, Version>? appData;
        private static string appCopyrightData;

        /// <summary>
        /// Gets the DevelopmentKitVersion.
        /// </summary>
        /// <value>
        /// The DevelopmentKitVersion.
        /// </value>
        public Version DevelopmentKitVersion => this.LazySdkData().Item2;

        /// <summary>
        /// Gets the ApplicationVersion.
        /// </summary>
        /// <value>
        /// The ApplicationVersion.
        /// </value>
        public Version ApplicationVersion => this.LazyApplicationData().Item2;

        /// <summary>
        /// Gets the ApplicationName.
        /// </summary>
        /// <value>
        /// The ApplicationName.
        /// </value>
        public string ApplicationName => this.LazyApplicationData().Item1;

        /// <summary>
        /// Gets the DevelopmentKitName.
        /// </summary>
        /// <value>
        /// The DevelopmentKitName.
        /// </value>
        public string DevelopmentKitName => this.LazySdkData().Item1;

        /// <summary>
        /// Gets the ApplicationCopyright.
        /// </summary>
        /// <value>
        /// The ApplicationCopyright.
        /// </value>
        public string ApplicationCopyright => this.LazyApplicationCopyright();

        private ValueTuple<string, Version> LazyApplicationData()
        {
            if (!appData.HasValue)
            {
                // GetEntryAssembly can be null, for example when hosted from unmanaged code. The
                // fallbacks are the name "Generic" and version 0.0.0.
                var aname = Assembly.GetEntryAssembly()?.GetName();
                appData = new ValueTuple<string, Version>(
                    aname?.Name ?? "Generic",
                    aname?.Version ?? new Version("0.0.0"));
            }

            return appData.Value;
        }

        private ValueTuple<string, Version> LazySdkData()
        {
            if (!sdkData.HasValue)
            {
                // The name is fixed; only the version comes from this library's assembly.
                sdkData = new ValueTuple<string, Version>(
                    "WPFDeviceSDK",
                    typeof(AppAssemblyInformation).Assembly.GetName().Version);
            }

            return sdkData.Value;
        }

        private string LazyApplicationCopyright()
        {
            if (appCopyrightData == null)
            {
                var ass = Assembly.GetEntryAssembly();
                if (ass == null)
                {
                    return null;
                }

                appCopyrightData = FileVersionInfo.GetVersionInfo(ass.Location).LegalCopyright;
            }

            return appCopyrightData;
        }
    }
}
