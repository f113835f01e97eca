using System;

namespace Okta.IdentityService.Helpers
{
    /// <summary>
    /// A Windows account name as the logon screen or a session gives it: "DOMAIN\user", a UPN
    /// "user@domain" or a bare "user". The Upn is the one key the account's policies and offline
    /// factors are stored under, so the same account gives the same Upn in every form.
    /// </summary>
    public class UserAccountName
    {
        private const char DomainSeparator = '\\';
        private const string LocalDomain = ".";

        /// <summary>
        /// Splits the given name. A bare name belongs to the machine's domain when the machine is
        /// joined to one, and to this machine otherwise.
        /// </summary>
        /// <param name="machineState">The local machine, to tell local accounts from domain accounts.</param>
        /// <param name="userName">The account name in any of the three forms.</param>
        public UserAccountName(IMachineState machineState, string userName)
        {
            userName.AssertNotNullOrEmpty(nameof(userName));

            // A UPN names a domain account and is already the storage key.
            if (!IsDownlevelFormat(userName) && userName.Contains("@"))
            {
                this.Username = userName;
                this.Upn = userName;
                this.IsLocalUserAccount = false;
                return;
            }

            string localMachineName = machineState.GetLocalMachineName();
            string domain;
            if (IsDownlevelFormat(userName))
            {
                var parts = userName.Split(DomainSeparator);
                domain = parts[0];
                this.Username = parts[1];
            }
            else
            {
                domain = machineState.IsJoinedToDomain() ? machineState.GetDomainName() : localMachineName;
                this.Username = userName;
            }

            this.IsLocalUserAccount = domain == LocalDomain || string.Equals(domain, localMachineName, StringComparison.OrdinalIgnoreCase);

            // Example: "CORP\john" on a machine of corp.example.com gives "john@corp.example.com",
            // as its UPN form would; "PC1\john" on PC1 gives "john@PC1".
            string upnSuffix = this.IsLocalUserAccount
                ? localMachineName
                : (machineState.IsJoinedToDomain() ? machineState.GetDomainName() : domain);
            this.Upn = $"{this.Username}@{upnSuffix}";
        }

        /// <summary>
        /// The account's name without its domain ("user" of "DOMAIN\user"), or the UPN as given.
        /// It is the login hint for online factors and the name looked up in the directory.
        /// </summary>
        public string Username { get; }

        /// <summary>
        /// The account as "user@domain"; the key of the user's policies and offline factors.
        /// </summary>
        public string Upn { get; }

        /// <summary>
        /// True for an account of this machine rather than of a domain.
        /// </summary>
        public bool IsLocalUserAccount { get; }

        /// <summary>
        /// True for a "DOMAIN\user" name with both parts present; a blank name, as a session
        /// without a user gives, is not.
        /// </summary>
        public static bool IsDownlevelFormat(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return false;
            }

            var parts = userName.Split(DomainSeparator);
            return parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]);
        }
    }
}
