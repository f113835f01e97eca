using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Signals;
using Okta.Devices.SDK.Signals.Integrations;
using Okta.Devices.SDK.Windows.Native.Interop;

namespace Okta.Devices.SDK.Windows.Signals
{
    /// <summary>
    /// Signals manager extracting signals from Winodws Security Center.
    /// </summary>
    public class WscSignalManager : CachePluginSignalManager
    {
        /// <summary>
        /// A list of WindowsSecurityCenterProviderType to collect.
        /// </summary>
        private static readonly WindowsSecurityCenterProviderType[] SignalsToCollect =
        {
            WindowsSecurityCenterProviderType.AntiVirus,
            WindowsSecurityCenterProviderType.FireWall,
            WindowsSecurityCenterProviderType.AutoUpdateSettings,
            WindowsSecurityCenterProviderType.InternetSettings,
            WindowsSecurityCenterProviderType.UserAccountControl,
            WindowsSecurityCenterProviderType.Service
        };

        /// <summary>
        /// An interface of Windows Security Center wrapper object.
        /// </summary>
        private readonly IWindowsSecurityCenterManager securityCenterManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="WscSignalManager"/> class.
        /// </summary>
        /// <param name="pluginConfiguration">An instance of <see cref="PluginConfiguration"/>.</param>
        /// <param name="securityCenterManager">An instance of <see cref="IWindowsSecurityCenterManager"/>.</param>
        public WscSignalManager(PluginConfiguration pluginConfiguration, IWindowsSecurityCenterManager securityCenterManager)
            : base(pluginConfiguration)
        {
            securityCenterManager.EnsureNotNull(nameof(securityCenterManager));

            this.securityCenterManager = securityCenterManager;
        }

        /// <inheritdoc />
        public override async Task<bool> IsIntegrationAvailable()
        {
            // The method is async but awaits nothing, so it completes synchronously.
            return this.CheckIntegrationProviderAvailability();
        }

        /// <inheritdoc />
        public override async Task<IPluginSignal> CollectPluginSignals(CancellationToken cancellationToken, string deviceChallengeRequest = null)
        {
            // Do not collect Signals if Security Center API is not supported.
            if (!this.CheckIntegrationProviderAvailability())
            {
                // When the provider is unavailable, the previously cached signal is returned
                // instead of an error signal.
                return this.CachedSignal;
            }

            var signalMap = new PluginSignalCollection<string>();
            var errorMap = new PluginSignalCollection<string>();

            var isAborted = false;
            var isDllNotFound = false;

            // Providers are queried in this fixed order. Cancellation is checked only between
            // calls, so a native call already running is not interrupted.
            foreach (var providerType in SignalsToCollect)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    isAborted = true;

                    OktaAuthenticator.Logger.WriteWarningEx(message: "Signal collection aborted due to time out;");

                    break;
                }

                var result = this.securityCenterManager.CheckWindowSecurityCenterStatus(providerType);
                var singalKey = providerType.JsonSerialize();
                // The status is recorded only on success; a failed provider appears in errorMap
                // instead.
                if (result.IsSuccess)
                {
                    signalMap[singalKey] = result.Result.JsonSerialize();
                }

                if (!result.IsSuccess)
                {
                    errorMap[singalKey + "CollectionError"] =
                        $"Collection failed, errorCode:{result.Code}, operation: {result.Operation}";

                    // 0x8007007E test result when dll not found
                    if (result.Code == (int)IntegrationErrorCodes.ModuleNotFound)
                    {
                        // One such code from any provider is enough to trigger the telemetry
                        // report below.
                        isDllNotFound = true;
                    }
                }
            }

            if (isDllNotFound)
            {
                OktaAuthenticator.Telemetry?.ReportError(
                    errorMessage: "Signal collection failed because 'wscapi.dll' is not found.",
                    tuples: ("errorMap", errorMap));
            }

            PluginSignal resultSignal;

            // signalMap is empty when cancellation happened before the first provider was
            // queried or when every queried provider failed.
            if (signalMap.Any())
            {
                var signalText = signalMap.Serialize();
                resultSignal = PluginSignal.Create(this.Configuration, signalText);
            }
            else
            {
                // With nothing collected, the error code distinguishes a cancelled run (Aborted)
                // from one that found nothing (Error_NotFound).
                resultSignal = PluginSignal.CreateError(
                    this.Configuration,
                    isAborted ? IntegrationErrorCodes.Aborted : IntegrationErrorCodes.Error_NotFound,
                    errorMap.Any() ? errorMap.Serialize() : "Did not collect any signals");
            }

            return resultSignal;
        }
    }
}
