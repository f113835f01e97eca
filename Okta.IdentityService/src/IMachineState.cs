/*
 * Contract for querying this machine's network availability, names and domain membership.
 */
namespace Okta.IdentityService
{
    public interface IMachineState
    {
        bool IsNetworkAvailable();

        string GetLocalMachineName();

        string GetLocalMachineFqdn();

        string GetDomainName();

        bool IsJoinedToDomain();
    }
}
