/*
 * Contract for looking up a user's groups as an array of names.
 */
namespace Okta.IdentityService.Helpers
{
    public interface IActiveDirectoryUtils
    {
        string[] GetRecursiveGroupsForUser(string username);
    }
}
