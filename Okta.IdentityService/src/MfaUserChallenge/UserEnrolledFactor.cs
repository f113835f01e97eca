using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Threading.Tasks;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.DataContracts.OfflineFactorManagementContracts;
using Okta.DeviceAccess.Core.Types;
using OtpNet;
using SQLite;

namespace Okta.IdentityService.MfaUserChallenge
{
    /// <summary>
    /// Identifiers for Auth flow
    /// </summary>
    [DataContract]
    public class UserEnrolledFactor
    {
        /// <summary>
        /// Unique to Issuer
        /// </summary>
        [DataMember(Name = "Name")]
        [PrimaryKey]
        public string Name { get; set; }

        /// <summary>
        /// Issuer of TOTP
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// Shared Secret held against the key
        /// </summary>
        [DataMember(Name = "Key")]
        public string Key { get; set; }

        /// <summary>
        /// Type of MFA Factor/OfflineFactorType
        /// </summary>
        [DataMember(Name = "Type")]
        public OfflineFactorType Type { get; set; }

        /// <summary>
        /// Created on
        /// </summary>
        [DataMember(Name = "CreatedDate")]
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// Status - Active, InActive
        /// </summary>
        [DataMember(Name = "Status")]
        public OfflineFactorStatus Status { get; set; }

        /// <summary>
        /// User Name against the factor
        /// </summary>
        [DataMember(Name = "UserName")]
        public string UserName { get; set; }

        /// <summary>
        /// Display name this user configured while creating the MFA factor
        /// </summary>
        [DataMember(Name = "DisplayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Serial Number of the Yubikey, applicable if this is a yubikey factor
        /// </summary>
        [DataMember(Name = "SerialNumber")]
        public int? SerialNumber { get; set; }

        public override string ToString()
        {
            return $"Name={Name} Type={Type} UserName=Hidden Status={Status} CreatedDate={CreateDate} DisplayName={DisplayName} SerialNumber=Hidden";
        }

        /// <summary>
        /// Creates new random secret for user. Doesn't make this permanent, just returns in case it wants to save for later
        /// </summary>
        /// <returns>New UserFactor that user can save</returns>
        public static async Task<UserEnrolledFactor> CreateNewFactor(
            string factorName, 
            string userName,
            OfflineFactorType factorType,
            string displayName)
        {
            return await Task.FromResult(
                new UserEnrolledFactor()
                {
                    Issuer = Environment.MachineName,
                    CreateDate = DateTime.UtcNow,
                    Key = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)),
                    Name = factorName,
                    UserName = userName,
                    Status = OfflineFactorStatus.Active,
                    Type = factorType,
                    DisplayName = displayName
                }
            );
        }

        /// <summary>
        /// Returns the Issuer Name to be used while saving secret in the yubikey.
        /// </summary>
        internal string GetIssuerNameForYubiKey()
        {
            return $"OKTA-{Name}";
        }

        internal OfflineMfaFactor ToOfflineMfaFactor(bool includeSecret)
        {
            return new OfflineMfaFactor()
            {
                CreateDate = CreateDate,
                Name = Name,
                Status = Status,
                Type = Type,
                UserName = UserName,
                Issuer = Issuer,
                Secret = includeSecret ? Key : null,
                DisplayName = DisplayName,
                SerialNumber = SerialNumber
            };
        }
    }
}
