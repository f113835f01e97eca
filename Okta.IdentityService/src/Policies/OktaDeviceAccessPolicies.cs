/*
 * Reads machine-wide settings from values under the local-machine policies key, each with a
 * fallback default. Each getter goes through the registry helper when it is accessed.
 * PciComplianceRequired and OfflineLoginAllowed are fixed constants and are never read from the
 * registry.
 */
using Okta.DeviceAccess.Core.Registry;
using System.Collections.Generic;

namespace Okta.IdentityService.Policies
{
    // Purpose: Defines Policies that system administrators can apply to the machine
    //   These are machine wide policies
    internal class OktaDeviceAccessPolicies : IOktaDeviceAccessPolicies
    {
        const string PoliciesPath = @"SOFTWARE\Policies\Okta\Okta Device Access";
        private readonly IRegistryHelper registryHelper;

        public OktaDeviceAccessPolicies(IRegistryHelper registryHelper)
        {
            this.registryHelper = registryHelper;
        }

        public int MaxLoginsWithOfflineFactor
        {
            // Defaults to 50 when the value is absent.
            get => registryHelper.GetRegistryValueOrDefault(Microsoft.Win32.Registry.LocalMachine, PoliciesPath, "MaxLoginsWithOfflineFactor", defaultValue: 50);
        }

        public int MaxLoginsWithoutEnrolledFactors
        {
            get => registryHelper.GetRegistryValueOrDefault(Microsoft.Win32.Registry.LocalMachine, PoliciesPath, "MaxLoginsWithoutEnrolledFactors", defaultValue: 50);
        }

        public IEnumerable<string> MfaRequiredList
        {
            // The default "*" makes every user subject to MFA when no list is configured.
            get => registryHelper.GetRegistryValueOrDefault(Microsoft.Win32.Registry.LocalMachine, PoliciesPath, "MfaRequiredList", defaultValue: new[] { "*" });
        }

        public int MfaGracePeriodInMinutes
        {
            // The value name is "MFAGracePeriodInMinutes", cased differently from the property.
            // Defaults to 60 minutes.
            get => registryHelper.GetRegistryValueOrDefault(Microsoft.Win32.Registry.LocalMachine, PoliciesPath, "MFAGracePeriodInMinutes", defaultValue: 60);
        }

        public bool PciComplianceRequired => false;

        public bool OfflineLoginAllowed => true;

        public bool LocalAccountMfaRequired
        {
            // Any non-zero value means true. Absent or 0 means false.
            get => registryHelper.GetRegistryValueOrDefault(Microsoft.Win32.Registry.LocalMachine, PoliciesPath, "LocalAccountMfaRequired", defaultValue: 0 ) == 0 ? false : true;
        }

        public string AdminContactInfo
        {
            get => registryHelper.GetRegistryValueOrDefault(Microsoft.Win32.Registry.LocalMachine, PoliciesPath, "AdminContactInfo", defaultValue: string.Empty);
        }
    }
}
