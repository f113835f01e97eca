/*
 * Keeps per-user sign-in policy state as values in HKEY_LOCAL_MACHINE, with one subkey per
 * username beneath the User Policies path. InitUserPoliciesStorage must run first, because every
 * instance property reads and writes through the registryPath it builds. Reads go through the
 * injected IRegistryHelper and return null when a value is absent. Most setters open or create the
 * subkey directly and write to it. SessionLockTime combines its own stored time with the
 * machine-wide logoff time and the boot time to decide whether a lock from the current boot is on
 * record.
 */
using Microsoft.Win32;
using Okta.DeviceAccess.Core.Registry;
using Okta.IdentityService.Injector;
using System;

namespace Okta.IdentityService.Storage
{
    public class UserPolicyRegistryStorage : IUserPoliciesStorage
    {
        private const string UserPoliciesPath = @"SOFTWARE\Okta\Okta Device Access\User Policies";

        /// <summary>
        /// The Mfa Policy to adopt for the user.
        /// </summary>
        private const string IsMfaRequiredValueName = "IsMfaRequired";

        /// <summary>
        /// Number of times user decided to proceed login without any factor enrolled.
        /// </summary>
        private const string LoginsWithoutEnrolledFactorsCounterValueName = "LoginsWithoutEnrolledFactorsCounter";

        /// <summary>
        /// Number of times user decided to proceed login with an offline factor when unable to authenticate using online factor.
        /// </summary>
        private const string LoginsWithOfflineFactorCounterValueName = "LoginsWithOfflineFactorCounter";

        /// <summary>
        /// Contains user's username when user's first logged in for the first time.
        /// Username might differ every time user login due to username format, userPrincipalName, samAccountName changes.
        /// </summary>
        private const string MappedUsernameValueName = "MappedUsername";

        private const string LastUsedOnlineChallengeIdName = "LastUsedOnlineChallengeId";

        private const string LastUsedOfflineChallengeIdName = "LastUsedOfflineChallengeId";

        /// <summary>
        /// Stores last time the a session auto locks.
        /// </summary>
        private const string LastActiveSessionDateTime = "LastActiveSessionDateTime";

        /// <summary>
        /// Stores last time the a session has logged off.
        /// </summary>
        private const string LastLogoffDateTime = "LastLogOffDateTime";


        /// <summary>
        /// Per-user key path. It is null until InitUserPoliciesStorage runs, so properties accessed
        /// before then have no user subkey to address.
        /// </summary>
        private string registryPath;

        private readonly IRegistryHelper registryHelper;

        public UserPolicyRegistryStorage(IRegistryHelper registryHelper)
        {
            this.registryHelper = registryHelper;
        }

        public void InitUserPoliciesStorage(string username)
        {
            this.registryPath = $@"{UserPoliciesPath}\{username}";
        }

        public bool? IsMfaRequired
        {
            get
            {
                var value = this.GetIntRegistryValue(IsMfaRequiredValueName);
                if (value.HasValue)
                {
                    // Any nonzero DWORD reads as true. A missing value gives null rather than
                    // false, so callers can tell "never set" apart from "not required".
                    return value.Value != 0;
                }

                return null;
            }

            // Stored as 1 or 0, and both null and false write 0, so after a null assignment the
            // getter reports false, not null. CreateSubKey with writable set to true creates any
            // missing keys along the path.
            set => Registry.LocalMachine.CreateSubKey(this.registryPath, true).SetValue(IsMfaRequiredValueName, value == true ? 1 : 0);
        }

        public int? LoginsWithoutEnrolledFactorsCounter
        {
            get => this.GetIntRegistryValue(LoginsWithoutEnrolledFactorsCounterValueName);
            // Null is written as 0, so assigning null to a counter reads back as 0 rather than
            // null.
            set => Registry.LocalMachine.CreateSubKey(this.registryPath, true).SetValue(LoginsWithoutEnrolledFactorsCounterValueName, value ?? 0);
        }

        public int? LoginsWithOfflineFactorCounter
        {
            get => this.GetIntRegistryValue(LoginsWithOfflineFactorCounterValueName);
            set => Registry.LocalMachine.CreateSubKey(this.registryPath, true).SetValue(LoginsWithOfflineFactorCounterValueName, value ?? 0);
        }

        public string MappedUsername
        {
            get => this.GetStringRegistryValue(MappedUsernameValueName);
            set => Registry.LocalMachine.CreateSubKey(this.registryPath, true).SetValue(MappedUsernameValueName, value);
        }

        public string LastUsedOnlineChallengeId
        {
            get => this.GetStringRegistryValue(LastUsedOnlineChallengeIdName);
            set => Registry.LocalMachine.CreateSubKey(this.registryPath, true).SetValue(LastUsedOnlineChallengeIdName, value);
        }

        public string LastUsedOfflineChallengeId
        {
            get => this.GetStringRegistryValue(LastUsedOfflineChallengeIdName);
            set => Registry.LocalMachine.CreateSubKey(this.registryPath, true).SetValue(LastUsedOfflineChallengeIdName, value);
        }

        public DateTime SessionLockTime
        {
            get
            {
                // Boot time is estimated as now minus Environment.TickCount milliseconds.
                // TickCount turns negative after about 24.9 days of uptime, and then bootTimeUtc
                // stays MinValue, so the boot check below never discards the stored time.
                var bootTimeUtc = DateTime.MinValue;
                if (Environment.TickCount > 0)
                {
                    var bootTime = TimeSpan.FromMilliseconds(Environment.TickCount);
                    bootTimeUtc = DateTime.UtcNow.Subtract(bootTime);
                }

                // The value is stored with Convert.ToString and parsed back with
                // Convert.ToDateTime, both of which use the current culture. A missing value
                // yields MinValue.
                var lastActiveSessionTime = this.registryHelper.GetRegistryValueOrDefault(
                    Registry.LocalMachine,
                    this.registryPath,
                    LastActiveSessionDateTime,
                    x => Convert.ToDateTime(x),
                    DateTime.MinValue);

                var sesionLogOffTime = SessionLogOffTime;
                // Takes the earlier of the lock time and the logoff time. With no logoff ever
                // stored (MaxValue) and a lock at 10:00, lastTime is 10:00. That time is returned
                // if the machine booted at 09:00, but replaced by MinValue if it booted at 11:00,
                // since a time before boot belongs to an earlier session.
                var lastTime = lastActiveSessionTime > sesionLogOffTime ? sesionLogOffTime : lastActiveSessionTime;
                if (bootTimeUtc > lastTime)
                {
                    // Default return.
                    return DateTime.MinValue;
                }

                return lastTime;
            }

            set
            {
                this.registryHelper.SetRegistryValue(
                Registry.LocalMachine,
                this.registryPath,
                LastActiveSessionDateTime,
                Convert.ToString(value),
                RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Using static value here as user policy path is the path in class fields is not set when logout event occurs.
        /// </summary>
        public static DateTime SessionLogOffTime
        {
            get
            {
                // Static, so it works without InitUserPoliciesStorage. The value sits directly
                // under the shared User Policies key, one for the whole machine, and the helper is
                // resolved from the container on each access.
                var registryHelper = OktaDeviceAccessContainer.GetInstance<IRegistryHelper>();

                return registryHelper.GetRegistryValueOrDefault(
                    Registry.LocalMachine,
                    UserPoliciesPath,
                    LastLogoffDateTime,
                    x => Convert.ToDateTime(x),

                    // Setting to MaxValue ensure that we never returns true for first time.
                    DateTime.MaxValue);
            }

            set
            {
                var registryHelper = OktaDeviceAccessContainer.GetInstance<IRegistryHelper>();

                registryHelper.SetRegistryValue(
                Registry.LocalMachine,
                UserPoliciesPath,
                LastLogoffDateTime,
                Convert.ToString(value),
                RegistryValueKind.String);
            }
        }

        private int? GetIntRegistryValue(string valueName)
        {
            int value = 0;
            // Returns null whenever TryGetRegistryValue reports failure, so an absent value stays
            // distinguishable from a stored 0.
            if (this.registryHelper.TryGetRegistryValue<int>(Registry.LocalMachine, this.registryPath, valueName, null, out value))
            {
                return value;
            }

            return null;
        }

        private string GetStringRegistryValue(string valueName)
        {
            string value = null;

            // Same pattern for strings: a failed lookup returns null.
            if (this.registryHelper.TryGetRegistryValue<string>(Registry.LocalMachine, this.registryPath, valueName, null, out value))
            {
                return value;
            }

            return null;
        }
    }
}
