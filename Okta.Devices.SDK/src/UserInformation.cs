/*
 * Holds a user's profile, filled either from identity token claims or from an id and org id pair.
 * It is written through a DataContract serializer under the claim names and stored as a SQLite row
 * keyed by Id.
 */
using Okta.Devices.SDK.Extensions;
using SQLite;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Claims;

namespace Okta.Devices.SDK
{
    [DataContract]
    public class UserInformation : IUserInformation
    {
        public UserInformation()
        {
        }

        public UserInformation(string id, string orgId)
        {
            this.Id = id;
            this.OrganizationId = orgId;
        }

        /// <summary>
        /// Claims of any other type are ignored, and a repeated type keeps the last value seen. A
        /// null claims argument is rejected before the loop.
        /// </summary>
        public UserInformation(IEnumerable<Claim> claims, string orgId)
        {
            claims.EnsureNotNull(nameof(claims));

            foreach (Claim c in claims)
            {
                switch (c.Type)
                {
                    case "sub":
                        Id = c.Value;
                        break;
                    case "name":
                        UserName = c.Value;
                        break;
                    case "given_name":
                        FirstName = c.Value;
                        break;
                    case "family_name":
                        LastName = c.Value;
                        break;
                    case "preferred_username":
                        Login = c.Value;
                        break;
                    case "zoneinfo":
                        ZoneInfo = c.Value;
                        break;
                }
            }

            OrganizationId = orgId;
        }

        [DataMember(Name = "id")]
        [PrimaryKey]
        public string Id { get; set; }

        [DataMember(Name = "org_id")]
        public string OrganizationId { get; set; }

        [DataMember(Name = "given_name")]
        public string FirstName { get; set; }

        [DataMember(Name = "family_name")]
        public string LastName { get; set; }

        /// <summary>
        /// Computed on each read, with a missing part becoming empty. For example, FirstName "Sam"
        /// with a null LastName gives "Sam " with a trailing space.
        /// </summary>
        public string FullName => FirstName + " " + LastName;

        [DataMember(Name = "name")]
        public string UserName { get; set; }

        /// <summary>
        /// Takes the preferred_username claim, but is stored in the SQLite column named Email.
        /// </summary>
        [DataMember(Name = "preferred_username")]
        [Column("Email")]
        public string Login { get; set; }

        [DataMember(Name = "zoneinfo")]
        public string ZoneInfo { get; set; }
    }
}
