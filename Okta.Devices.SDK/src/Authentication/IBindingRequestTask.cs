/*
 * Runs one challenge through an event handler; Run's task returns no value, so the result is read
 * from IsSuccess, FailureReason and FailureMessage.
 */
using Okta.Devices.SDK.Bindings;
using Okta.Devices.SDK.Exceptions;
using System.Threading.Tasks;

namespace Okta.Devices.SDK.Authentication
{
    internal interface IBindingRequestTask
    {
        bool IsSuccess { get; }

        OktaBindingFailureReason FailureReason { get; }

        string FailureMessage { get; }

        Task Run(IDeviceChallengeEvent challengeEvent, IBindingEventHandler eventHandler);
    }
}
