namespace Okta.Devices.SDK
{
    using System;
    using System.Security;

    /// <summary>
    /// Credential interaction data structure.
    /// </summary>
    public readonly struct CredentialUsageContext : IEquatable<CredentialUsageContext>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialUsageContext"/> struct.
        /// </summary>
        /// <param name="windowHandle">The owner window's handle.</param>
        /// <param name="message">The user message.</param>
        /// <param name="appInteraction">The application requested interaction.</param>
        /// <param name="description">The extended message.</param>
        /// <param name="pin">The pin.</param>
        /// <param name="errorCode">The platform spacific error code</param>
        public CredentialUsageContext(IntPtr windowHandle, string message, IApplicationInteraction appInteraction = null, string description = null, SecureString pin = null, PlatformErrorCode errorCode = PlatformErrorCode.None)
        {
            // Values are stored exactly as passed, with no validation, so Message and every
            // optional argument may be null.
            this.WindowHandle = windowHandle;
            this.Message = message;
            this.ApplicationInteraction = appInteraction;
            this.Description = description;
            this.UserVerificationPin = pin;
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the owner window's handle.
        /// </summary>
        public IntPtr WindowHandle { get; }

        /// <summary>
        /// Gets the application requested interaction.
        /// </summary>
        public IApplicationInteraction ApplicationInteraction { get; }

        /// <summary>
        /// Gets the user message.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Gets the extended message.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Gets the local verification pin.
        /// </summary>
        public SecureString UserVerificationPin { get; }

        /// <summary>
        /// Gets the platform spacific error code.
        /// </summary>
        /// <remarks>
        /// If this value is set, most properties will be ignored.
        /// </remarks>
        public PlatformErrorCode ErrorCode { get; }

        /// <summary>
        /// Operator overload for !=.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>
        /// <c>true</c> if the value of <paramref name="left" /> is not equal to the value of <paramref name="right" />; otherwise, <c>false</c>.
        /// </returns>
        public static bool operator !=(CredentialUsageContext left, CredentialUsageContext right) {
            // Built on == so the two operators can never disagree.
            return !(left == right);
        }

        /// <summary>
        /// Operator overload for ==.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>
        /// <c>true</c> if the value of <paramref name="left" /> is equal to the value of <paramref name="right" />; otherwise, <c>false</c>.
        /// </returns>
        public static bool operator ==(CredentialUsageContext left, CredentialUsageContext right) {
            return left.Equals(right);
        }

        /// <inheritdoc />
        public override bool Equals(object obj) {
            // A null or a value of any other type is never equal.
            if (obj is CredentialUsageContext inner) {
                return this.Equals(inner);
            }

            return false;
        }

        /// <inheritdoc />
        public override int GetHashCode() {
            // This hashes the same six fields that Equals compares, so equal contexts always get
            // the same hash.
            return HashCode.Combine(this.WindowHandle, this.Message, this.ApplicationInteraction, this.Description, this.UserVerificationPin, this.ErrorCode);
        }

        /// <inheritdoc />
        public bool Equals(CredentialUsageContext other) {
            // The strings compare by value, but the interaction and the PIN compare by reference.
            // Two contexts holding separate SecureString objects with the same PIN are therefore
            // unequal.
            return this.WindowHandle == other.WindowHandle &&
                   this.Message == other.Message &&
                   this.Description == other.Description &&
                   this.ApplicationInteraction == other.ApplicationInteraction &&
                   this.UserVerificationPin == other.UserVerificationPin &&
                   this.ErrorCode == other.ErrorCode;
        }
    }
}
