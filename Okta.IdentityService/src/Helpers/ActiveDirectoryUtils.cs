using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;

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

                // A loop rather than a lambda: no compiler-made type of this assembly names a
                // directory type, so the assembly's types load where the directory assembly is
                // absent (Mono), as the data contracts' known-type scan needs.
                var groupNames = new List<string>();
                using (var groups = user.GetAuthorizationGroups())
                {
                    foreach (var group in groups)
                    {
                        groupNames.Add(group.Name);
                    }
                }

                return groupNames.ToArray();
            }
        }
    }
}
