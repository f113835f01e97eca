using System;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Client interface to scan for and locate servers for communications.
    /// </summary>
    public interface IClient
    {
        /// <summary>
        /// Event is fired when the communication method encounters an error.
        /// </summary>
        event EventHandler<Exception> Error;

        /// <summary>
        /// Event is fired when a connection to a server is made.
        /// </summary>
        event EventHandler<IChannel> Connected;

        /// <summary>
        /// Tells the communication stack to scan for any servers.
        /// </summary>
        /// <param name="guid">Guid to scan for.</param>
        void ScanForServers(Guid guid);

        /// <summary>
        /// Tells the communication stack to stop scanning for servers.
        /// </summary>
        void StopScanningForServers();

        /// <summary>
        /// Determines if the communication method is turned on.
        /// </summary>
        /// <returns>True communication method is on.</returns>
        Task<bool> IsCommunicationMethodOn();

        /// <summary>
        /// Tells the communication stack to turn on the method being used to scan for advertisements.
        /// </summary>
        /// <returns>True if success.</returns>
        Task<bool> TurnOnCommunicationMethod();
    }
}
