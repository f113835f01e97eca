/*
 * Holds the data contracts for offline factor management: create, activate, delete, list all
 * factors, and read the policy configuration. Requests derive from
 * BaseOfflineFactorManagementDataContract and responses from
 * BaseOfflineFactorManagementResultDataContract. OfflineMfaFactor describes one factor, and it is
 * returned by the create and list responses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Okta.DeviceAccess.Core.Telemetry;
using Okta.DeviceAccess.Core.Types;

namespace Okta.DeviceAccess.Core.DataContracts.OfflineFactorManagementContracts
{
    /// <summary>
    /// The data contract serializer accepts a derived type in place of this base only if it is
    /// listed here, so each new request or response type needs its own KnownType entry.
    /// </summary>
    [DataContract(Name = "BaseOfflineFactorManagementResultDataContract")]
    [KnownType(typeof(BaseResultDataContract))]
    [KnownType(typeof(ActivateOfflineFactorRequest))]
    [KnownType(typeof(ActivateOfflineFactorResponse))]
    [KnownType(typeof(CreateOfflineFactorRequest))]
    [KnownType(typeof(CreateOfflineFactorResponse))]
    [KnownType(typeof(DeleteOfflineFactorRequest))]
    [KnownType(typeof(DeleteOfflineFactorResponse))]
    [KnownType(typeof(GetAllOfflineFactorsRequest))]
    [KnownType(typeof(GetAllOfflineFactorsResponse))]
    [KnownType(typeof(GetPolicyConfigurationRequest))]
    [KnownType(typeof(GetPolicyConfigurationResponse))]
    public class BaseOfflineFactorManagementResultDataContract : BaseResultDataContract
    {
    }

    /// <summary>
    /// Base of every offline factor request; requests are read as this type.
    /// </summary>
    [DataContract(Name = "BaseOfflineFactorManagementDataContract")]
    public class BaseOfflineFactorManagementDataContract : BaseDataContract
    {
    }

    /// <summary>
    /// Names the factor to activate and carries the user's code for checking it.
    /// </summary>
    [DataContract(Name = "ActivateOfflineFactorRequest")]
    public class ActivateOfflineFactorRequest : BaseOfflineFactorManagementDataContract
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The code the user typed to prove the factor.
        /// </summary>
        [DataMember]
        public string UserResponse { get; set; }
    }

    [DataContract(Name = "ActivateOfflineFactorResponse")]
    public class ActivateOfflineFactorResponse : BaseOfflineFactorManagementResultDataContract
    {
    }

    /// <summary>
    /// The created factor comes back in CreateOfflineFactorResponse.OfflineFactor.
    /// </summary>
    [DataContract(Name = "CreateOfflineFactorRequest")]
    public class CreateOfflineFactorRequest : BaseOfflineFactorManagementDataContract
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public OfflineFactorType FactorType { get; set; }

        /// <summary>
        /// Only the display name and the factor type appear in this text.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(CreateOfflineFactorRequest)} {nameof(DisplayName)}:{DisplayName} {nameof(FactorType)}:{FactorType}.";
        }
    }

    [DataContract(Name = "CreateOfflineFactorResponse")]
    public class CreateOfflineFactorResponse : BaseOfflineFactorManagementResultDataContract
    {
        [DataMember]
        public OfflineMfaFactor OfflineFactor { get; set; }
    }

    [DataContract(Name = "DeleteOfflineFactorRequest")]
    public class DeleteOfflineFactorRequest : BaseOfflineFactorManagementDataContract
    {
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Name = "DeleteOfflineFactorResponse")]
    public class DeleteOfflineFactorResponse : BaseOfflineFactorManagementResultDataContract
    {
    }

    /// <summary>
    /// Serialized under the contract name "OfflineFactor", not the class name. It derives from
    /// BaseResultDataContract directly, not from the management result base.
    /// </summary>
    [DataContract(Name = "OfflineFactor")]
    public class OfflineMfaFactor : BaseResultDataContract
    {
        [DataMember(Name = "Name")]
        public string Name { get; set; }

        [DataMember(Name = "Issuer")]
        public string Issuer { get; set; }

        [DataMember(Name = "Secret")]
        public string Secret { get; set; }

        [DataMember(Name = "Type")]
        public OfflineFactorType Type { get; set; }

        /// <summary>
        /// On the wire this member is named "CreatedDate", unlike the property.
        /// </summary>
        [DataMember(Name = "CreatedDate")]
        public DateTime CreateDate { get; set; }

        [DataMember(Name = "Status")]
        public OfflineFactorStatus Status { get; set; }

        [DataMember(Name = "UserName")]
        public string UserName { get; set; }

        [DataMember(Name = "DisplayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// This is nullable, so a factor can carry no serial number.
        /// </summary>
        [DataMember(Name = "SerialNumber")]
        public int? SerialNumber { get; set; }

        /// <summary>
        /// UserName and SerialNumber print as "Hidden", and Issuer and Secret are left out
        /// entirely.
        /// </summary>
        public override string ToString()
        {
            return
                $"{nameof(Name)}={Name}, {nameof(Type)}={Type}, {nameof(CreateDate)}={CreateDate}, {nameof(Status)}={Status} {nameof(UserName)}=Hidden {nameof(DisplayName)}:{DisplayName} {nameof(SerialNumber)}=Hidden.";
        }
    }

    [DataContract(Name = "GetAllOfflineFactorsRequest")]
    public class GetAllOfflineFactorsRequest : BaseOfflineFactorManagementDataContract
    {
    }

    [DataContract(Name = "GetAllOfflineFactorsResponse")]
    public class GetAllOfflineFactorsResponse : BaseOfflineFactorManagementResultDataContract
    {
        /// <summary>
        /// With no Name set on DataMember, the property name as spelled is the serialized member
        /// name, so renaming it changes the wire format.
        /// </summary>
        [DataMember]
        public IList<OfflineMfaFactor> OffineMfaFactors { get; set; }
    }

    [DataContract(Name = "GetPolicyConfigurationRequest")]
    public class GetPolicyConfigurationRequest : BaseOfflineFactorManagementDataContract
    {
    }

    [DataContract(Name = "GetPolicyConfigurationResponse")]
    public class GetPolicyConfigurationResponse : BaseOfflineFactorManagementResultDataContract
    {
        /// <summary>
        /// This is an int, so a response that never sets it reports 0.
        /// </summary>
        [DataMember]
        public int LoginsRemainingWithoutEnrolledFactors { get; set; }
    }
}
