using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient.Payloads.Authentication;

namespace Okta.Devices.SDK.Bindings
{
    public interface IDeviceChallengeEvent
    {
        /// <summary>
        /// Gets the JWT of the device challenge request.
        /// </summary>
        string ChallengeRequest { get; }

        /// <summary>
        /// Gets the value that indicates the receiver of the request.
        /// </summary>
        string Receiver { get; }

        /// <summary>
        /// Gets the value that indicates the url where the request came from.
        /// </summary>
        string Origin { get; }

        /// <summary>
        /// Gets the value that contains login hint from outside the device challenge request
        /// </summary>
        string OuterLoginHint { get; }

        /// <summary>
        /// An indication of the type of binding object invoking the request.
        /// </summary>
        AuthenticatorBindingType BindingType { get; }

        /// <summary>
        /// An indication of path to the binary which invoked the request, if available.
        /// </summary>
        string BinaryPath { get; }

        /// <summary>
        /// An indication of name of the binary that invoked the request, if available.
        /// </summary>
        string BinaryName { get; }

        /// <summary>
        /// An indication of signature validation result of the binary used to invoke the request.
        /// </summary>
        BinarySignatureValidationResult ValidationStatus { get; }

        /// <summary>
        /// An indication of application version of the binary used to invoke the request, if available.
        /// </summary>
        string AppVersion { get; }

        /// <summary>
        /// An indication of any non-repudiable signature details of the caller of the request.
        /// </summary>
        LoopbackCallerSignerContext SignerContext { get; }
    }
}
