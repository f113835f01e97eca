/*
 * Reports whether any network is available, and reads the local machine's NetBIOS name, fully
 * qualified DNS name and DNS domain through native computer-name queries. Domain membership is
 * judged from the domain name alone.
 */
namespace Okta.IdentityService
{
    using System.Net.NetworkInformation;
    using Okta.IdentityService.Interop;

    public class MachineState : IMachineState
    {
        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public string GetLocalMachineName()
        {
            return NativeMethods.GetComputerName(NativeMethods.COMPUTER_NAME_FORMAT.ComputerNameNetBIOS);
        }

        public string GetLocalMachineFqdn()
        {
            return NativeMethods.GetComputerName(NativeMethods.COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified);
        }

        public string GetDomainName()
        {
            return NativeMethods.GetComputerName(NativeMethods.COMPUTER_NAME_FORMAT.ComputerNameDnsDomain);
        }

        public bool IsJoinedToDomain()
        {
            string domainName = GetDomainName();
            // A null, empty or whitespace-only domain name counts as not joined to a domain.
            return !string.IsNullOrWhiteSpace(domainName);
        }
    }
}
