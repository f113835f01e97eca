namespace Okta.Devices.SDK {

    using Okta.Devices.SDK.Authentication;
    using Okta.Devices.SDK.WebClient;
    using System;

    /// <summary>
    /// Provides an abstraction over the core logic.
    /// </summary>
    public abstract class AuthenticatorManagerBase : IDisposable {

        /// <summary>
        /// Set on the first Dispose call, so the web client is released at most once however many
        /// times Dispose runs.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticatorManagerBase" /> class.
        /// </summary>
        protected AuthenticatorManagerBase() {
            // Each service is looked up once here, so this instance keeps these references for its
            // whole lifetime.
            StorageManager = OktaAuthenticator.GetService<IStorageManager>();
            DeviceInformation = OktaAuthenticator.GetService<IDeviceInformation>();

            WebClient = OktaAuthenticator.GetService<IOktaWebClient>();
            DeviceContextManager = OktaAuthenticator.GetService<IDeviceContextManager>();
            Sandbox = OktaAuthenticator.GetService<IAuthenticatorSandbox>();
            // The null-conditional means a missing options service leaves CredentialEventHandler
            // null instead of throwing, so derived classes must check it before use.
            CredentialEventHandler = OktaAuthenticator.GetService<ICredentialOptions>()?.CredentialEventHandler;
        }

        /// <summary>
        /// Gets the storage manager.
        /// </summary>
        /// <value>
        /// The storage manager.
        /// </value>
        public IStorageManager StorageManager { get; }

        /// <summary>
        /// Gets the device information.
        /// </summary>
        /// <value>
        /// The device information.
        /// </value>
        public IDeviceInformation DeviceInformation { get; }

        /// <summary>
        /// Gets or sets the device context manager.
        /// </summary>
        /// <value>
        /// The device context manager.
        /// </value>
        internal IDeviceContextManager DeviceContextManager { get; private set; }

        /// <summary>
        /// Gets or sets the web client.
        /// </summary>
        /// <value>
        /// The web client.
        /// </value>
        internal IOktaWebClient WebClient { get; private set; }

        /// <summary>
        /// Gets the sandbox.
        /// </summary>
        /// <value>
        /// The sandbox.
        /// </value>
        protected IAuthenticatorSandbox Sandbox { get; }

        /// <summary>
        /// Gets the credential event handler.
        /// </summary>
        /// <value>
        /// The credential event handler.
        /// </value>
        protected ICredentialEventHandler CredentialEventHandler { get; }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // This stops a finalizer in a derived type from running again after explicit disposal
            // has released resources.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing) {
            // The flag is set even when disposing is false, so a later Dispose() will not release
            // the web client.
            if (!isDisposed) {
                if (disposing) {
                    // Only the web client is released, and only when its runtime type implements
                    // IDisposable; a null client fails the type test and is skipped.
                    if (this.WebClient is IDisposable disposable) {
                        disposable.Dispose();
                    }
                }

                isDisposed = true;
            }
        }
    }
}
