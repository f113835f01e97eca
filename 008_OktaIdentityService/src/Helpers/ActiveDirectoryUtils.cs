using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Okta.IdentityService.Helpers
{
    /// <summary>
    /// Reads a user's groups from the domain the machine is joined to.
    /// </summary>
    internal class ActiveDirectoryUtils : IActiveDirectoryUtils
    {
        /// <summary>
        /// The security groups of the user's token, which include those reached through nested
        /// membership. A name the directory doesn't know has no groups.
        /// </summary>
        public string[] GetRecursiveGroupsForUser(string username)
        {
            using (var context = new PrincipalContext(ContextType.Domain))
            using (var user = UserPrincipal.FindByIdentity(context, username))
            {
                if (user == null)
                {
                    return new string[0];
                }

                using (var groups = user.GetAuthorizationGroups())
                {
                    return groups.Select(group => group.Name).ToArray();
                }
            }
        }
    }
}
