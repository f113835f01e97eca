using System;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Trusted peer that establishes a pairing with an untrusted peer over a protected channel.
    /// </summary>
    public interface ITrustedDevice
    {
        /// <summary>
        /// Event is fired when the communication method encounters an error.
        /// </summary>
        event EventHandler<Exception> Error;

        /// <summary>
        /// Event is fired when advertising has started.
        /// </summary>
        event EventHandler<Guid> Advertising;

        /// <summary>
        /// Event is fired when a client subscribes for enrollment.
        /// </summary>
        event EventHandler<IChannel> ClientSubscribed;

        /// <summary>
        /// Event is fired when a PIN has been generated and needs to be confirmed with the untrusted device.
        /// </summary>
        event EventHandler<PINConfirmationEventArgs> AwaitingPinConfirmation;

        /// <summary>
        /// Tells the communication stack to begin the advertising process.
        /// </summary>
        /// <remarks>Synchronus due to Windows API.</remarks>
        /// <returns>Task that is completed when communication starts.</returns>
        Task StartAdvertising();

        /// <summary>
        /// Tells the communication stack to stop all advertisements.
        /// </summary>
        void StopAdvertising();

        /// <summary>
        /// Determines if the communication method is turned on.
        /// </summary>
        /// <returns>True communication method is on.</returns>
        Task<bool> IsCommunicationMethodOn();

        /// <summary>
        /// Tells the communication stack to turn on the method being used to send advertisements.
        /// </summary>
        /// <returns>True if success.</returns>
        Task<bool> TurnOnCommunicationMethod();
    }
}
