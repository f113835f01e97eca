using System;
using System.Linq;
using System.Text;

using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.WebClient
{
    /// <summary>
    /// Builds the User-Agent string from app, SDK, OS and device details and computes it at most
    /// once per instance.
    /// </summary>
    public class OktaWebRequestProperties : IWebRequestProperties
    {
        private const string DefaultManufacturer = "Unknown";
        private const string DefaultModel = "UnknownModel";

        private readonly IDeviceInformation deviceInformation;
        private readonly IAppAssemblyInformation assemblyInformation;
        private readonly Lazy<string> lazyUserAgentString;

        public OktaWebRequestProperties(
            IDeviceInformation deviceInformation,
            IAppAssemblyInformation assemblyInformation)
        {
            this.deviceInformation = deviceInformation;
            this.assemblyInformation = assemblyInformation;

            // The string is built on first read, not in the constructor; the true flag makes Lazy
            // thread-safe, so concurrent readers share one value.
            lazyUserAgentString = new Lazy<string>(() => 
            {
                return GetUserAgentString(
                    this.deviceInformation, 
                    this.assemblyInformation);
            }, true);
        }

        public string UserAgentString 
        { 
            get 
            {
                return lazyUserAgentString.Value;
            }
        }

        /// <summary>
        /// Gets a user agent string from the parameters passed. 
        /// </summary>
        /// <param name="applicationBundleId">App unique identifer (e.g. com.okta.MyCorporateApp).</param>
        /// <param name="applicationVersion">App version (e.g. 1.0.0).</param>
        /// <param name="sdkType">SDK type (e.g. Okta.Devices.SDK).</param>
        /// <param name="sdkVersion">SDK Version (e.g. 1.0.0)</param>
        /// <param name="osName">The underlying OS name.</param>
        /// <param name="osVersion">The underlying OS Version (e.g. 7.9.3)</param>
        /// <param name="deviceManufacturer">Device manufacturer</param>
        /// <param name="deviceModel">Device model</param>
        /// <returns>User agent string</returns>
        public static string GetUserAgentString(
            string applicationBundleId,
            string applicationVersion,
            string sdkType, 
            string sdkVersion,
            string osName,
            string osVersion,
            string deviceManufacturer,
            string deviceModel)
        {
            // Four space-separated "name/version" tokens in a fixed order: app, SDK, OS, then
            // manufacturer/model. Each name is passed through NormalizeUserAgentComponent with a
            // length argument of 30.
            var builder = new StringBuilder();

            // Clients may send a User-Agent ([RFC2616], Section 14.43) header field that includes platform/version identifiers for the Client software; 
            // Authorization Servers are encouraged to use this header field when it is present.
            // https://tools.ietf.org/html/rfc7231#section-3.2.6
            builder.Append($@"{applicationBundleId.NormalizeUserAgentComponent(30)}/{applicationVersion} ");
            builder.Append($@"{sdkType.NormalizeUserAgentComponent(30)}/{sdkVersion} ");
            builder.Append($@"{osName.NormalizeUserAgentComponent(30)}/{osVersion} ");            
            // Manufacturer and model are the only parts given fallbacks ("Unknown" and
            // "UnknownModel"); a null version elsewhere leaves an empty text after the slash.
            builder.Append($@"{deviceManufacturer.NormalizeUserAgentComponent(DefaultManufacturer, 30)}/{deviceModel.NormalizeUserAgentComponent(DefaultModel, 30)}");
            
            return builder.ToString();
        }

        public static string GetUserAgentString(IDeviceInformation deviceInfo, 
                                                IAppAssemblyInformation appInfo)
        {
            deviceInfo.EnsureNotNull(nameof(deviceInfo));
            appInfo.EnsureNotNull(nameof(appInfo));

            // Null versions become null strings through ?. rather than throwing; the platform is
            // written using its ToString form.
            return GetUserAgentString(appInfo.ApplicationName, 
                            appInfo.ApplicationVersion?.ToString(),
                            appInfo.DevelopmentKitName,
                            appInfo.DevelopmentKitVersion?.ToString(),
                            deviceInfo.Platform.ToString(),
                            deviceInfo.OsVersion,
                            deviceInfo.Manufacturer,
                            deviceInfo.Model);
        }
    }
}
