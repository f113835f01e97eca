namespace Okta.Devices.SDK.WebClient
{
    using System.Net;

    /// <summary>
    /// Web Request properties abstraction that the SDK can conume to define certain user agent strings
    /// </summary>
    public interface IWebRequestProperties
    {
        /// <summary>
        /// Gets the user agent string for the SDK.
        /// </summary>
        string UserAgentString { get; }
    }
}
