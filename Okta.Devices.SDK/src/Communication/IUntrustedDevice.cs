using System;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Untrusted peer that searches for and requests to pair with an Okta Verify Mobile device.
    /// </summary>
    public interface IUntrustedDevice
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
        /// Scan for trusted devices that are willing to enroll.
        /// </summary>
        /// <param name="guid">Guid of service that this device will be able to process.</param>
        void ScanForTrustedDevices(Guid guid);

        /// <summary>
        /// Stop scanning for trusted devices that are willing to enroll.
        /// </summary>
        void StopScanningForTrustedDevices();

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
