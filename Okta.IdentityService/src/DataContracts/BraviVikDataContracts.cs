/*
 * Defines the serializable messages the identity service exchanges during a logon: starting it,
 * validating a user's answer to a challenge, initialising a challenge, completing the logon and
 * reporting a logon issue, each as a request type paired with a result type. Requests derive from
 * IdentityServiceDataContract and results from IdentityServiceResultDataContract. Both bases
 * declare the same KnownType list, including the offline factor and policy configuration
 * contracts, so a serializer given either base type can read or write any listed message.
 * StartLogonResult returns a SessionId, and each later request carries a SessionId field.
 * MfaUserChallengeDataContract carries challenge details copied from an IMfaUserChallenge.
 */
using Okta.IdentityService.Bridge;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Okta.DeviceAccess.Core.DataContracts;
using Okta.DeviceAccess.Core.DataContracts.OfflineFactorManagementContracts;
namespace Okta.IdentityService.DataContracts
{
    #region IdentityServiceDataContract

    /// <summary>
    /// Data Contract for Identity Service.
    /// </summary>
    [DataContract]
    [KnownType(typeof(StartLogonDataContract))]
    [KnownType(typeof(StartLogonResultDataContract))]
    [KnownType(typeof(ValidateUserResponseDataContract))]
    [KnownType(typeof(ValidateUserResponseResultDataContract))]
    [KnownType(typeof(InitChallengeDataContract))]
    [KnownType(typeof(InitChallengeResponseDataContract))]
    [KnownType(typeof(CompleteLogonDataContract))]
    [KnownType(typeof(CompleteLogonResultDataContract))]
    [KnownType(typeof(MfaUserChallengeDataContract))]
    [KnownType(typeof(ReportLogonIssueRequest))]
    [KnownType(typeof(ReportLogonIssueResponse))]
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
    public class IdentityServiceDataContract : BaseDataContract
    {
    }
    #endregion IdentityServiceDataContract

    #region CompleteLogon
    /// <summary>
    /// Data Contract to complete the log on.
    /// </summary>
    [DataContract(Name = "CompleteLogon")]
    internal class CompleteLogonDataContract : IdentityServiceDataContract
    {
        /// <summary>
        /// Identifies the logon session being completed; DataContractSerializer writes this
        /// internal property because it is marked DataMember.
        /// </summary>
        [DataMember]
        internal string SessionId { get; set; }

        /// <summary>
        /// Outcome of the logon as a plain integer; no enum constrains its values in this contract.
        /// </summary>
        [DataMember]
        internal int Result { get; set; }

        /// <summary>
        /// Flag sent alongside Result; it reads as false when the member is absent from the
        /// serialized message.
        /// </summary>
        [DataMember]
        internal bool IsCancelled { get; set; }
    }
    #endregion CompleteLogon

    #region CompleteLogonResult

    /// <summary>
    /// Data Contract to get the result of the complete logon.
    /// </summary>
    [DataContract(Name = "CompleteLogonResult")]
    internal class CompleteLogonResultDataContract : IdentityServiceResultDataContract
    {
        /// <summary>
        /// Acknowledgement flag for the CompleteLogon request; reads as false if the member is
        /// missing.
        /// </summary>
        [DataMember]
        internal bool Ack { get; set; }
    }
    #endregion CompleteLogonResult

    #region IdentityServiceResultDataContract

    /// <summary>
    /// Data Contract for Identity Service Result.
    /// </summary>
    [DataContract(Name = "IdentityServiceResultDataContract")]
    [KnownType(typeof(StartLogonDataContract))]
    [KnownType(typeof(StartLogonResultDataContract))]
    [KnownType(typeof(ValidateUserResponseDataContract))]
    [KnownType(typeof(ValidateUserResponseResultDataContract))]
    [KnownType(typeof(InitChallengeDataContract))]
    [KnownType(typeof(InitChallengeResponseDataContract))]
    [KnownType(typeof(CompleteLogonDataContract))]
    [KnownType(typeof(CompleteLogonResultDataContract))]
    [KnownType(typeof(MfaUserChallengeDataContract))]
    [KnownType(typeof(ReportLogonIssueRequest))]
    [KnownType(typeof(ReportLogonIssueResponse))]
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
    public class IdentityServiceResultDataContract : BaseResultDataContract
    {
    }
    #endregion IdentityServiceResultDataContract

    #region InitChallenge
    /// <summary>
    /// Data Contract to initialize the MFA challenge.
    /// </summary>
    [DataContract(Name = "InitChallenge")]
    internal class InitChallengeDataContract : IdentityServiceDataContract
    {
        /// <summary>
        /// Together with ChallengeId, selects which challenge in which session to start.
        /// </summary>
        [DataMember]
        internal string SessionId { get; set; }

        [DataMember]
        internal string ChallengeId { get; set; }
    }
    #endregion InitChallenge

    #region InitChallengeResponse
    /// <summary>
    /// Data Contract to get the result of the MFA initialization step.
    /// </summary>
    [DataContract(Name = "InitChallengeResponseResult")]
    internal class InitChallengeResponseDataContract : IdentityServiceResultDataContract
    {
        /// <summary>
        /// Uses the same ChallengeResponseValidationResult type as ValidateUserResponseResult. The
        /// wire name comes from the DataContract attribute, InitChallengeResponseResult, not the
        /// class name, so renaming the class does not change the serialized form.
        /// </summary>
        [DataMember]
        internal ChallengeResponseValidationResult Result { get; set; }

        /// <summary>
        /// Free-text message returned together with the result.
        /// </summary>
        [DataMember]
        internal string Message { get; set; }
    }
    #endregion InitChallengeResponse

    #region MfaUserChallengeDataContract
    /// <summary>
    /// Data Contract to send challenge to user.
    /// </summary>
    [DataContract(Name = "MfaUserChallenge")]
    internal class MfaUserChallengeDataContract
    {
        /// <summary>
        /// This type derives from neither base contract, yet both base contracts list it as a known
        /// type.
        /// </summary>
        [DataMember]
        internal string Id { get; set; }

        [DataMember]
        internal string UserPrompt { get; set; }

        [DataMember]
        internal string UserPromptExplained { get; set; }

        [DataMember]
        internal string ChallengeName { get; set; }

        [DataMember]
        internal UserResponseType UserResponseType { get; set; }

        [DataMember]
        internal MfaChallengeType ChallengeType { get; set; }

        /// <summary>
        /// Copies the six challenge fields one to one from the interface into a serializable
        /// contract; a null challenge throws NullReferenceException on the first property read.
        /// </summary>
        internal static MfaUserChallengeDataContract DataContractFromObject(IMfaUserChallenge challenge)
        {
            return new MfaUserChallengeDataContract
            {
                Id = challenge.Id,
                UserPrompt = challenge.UserPrompt,
                UserPromptExplained = challenge.UserPromptExplained,
                ChallengeName = challenge.ChallengeName,
                UserResponseType = challenge.UserResponseType,
                ChallengeType = challenge.ChallengeType
            };
        }
    }
    #endregion MfaUserChallengeDataContract

    #region ReportLogonIssue
    /// <summary>
    /// Data Contract to send logon issue for report logon issue endpoint.
    /// </summary>
    [DataContract(Name = "ReportLogonIssue")]
    internal class ReportLogonIssueRequest : IdentityServiceDataContract
    {
        /// <summary>
        /// Session the reported issue belongs to; the response echoes a SessionId back.
        /// </summary>
        [DataMember]
        internal string SessionId { get; set; }

        /// <summary>
        /// Issue text is passed as is; this contract applies no length or format limit.
        /// </summary>
        [DataMember]
        internal string Issue { get; set; }
    }
    #endregion ReportLogonIssue

    #region ReportLogonIssueResult
    /// <summary>
    /// Data Contract to get reported logon issues response.
    /// </summary>
    [DataContract(Name = "ReportLogonIssueResult")]
    internal class ReportLogonIssueResponse : IdentityServiceResultDataContract
    {
        /// <summary>
        /// Data Contract Session ID
        /// </summary>
        [DataMember]
        internal string SessionId { get; set; }

        /// <summary>
        /// Data Contract Reported.
        /// </summary>
        [DataMember]
        internal bool Reported { get; set; }
    }
    #endregion ReportLogonIssueResult

    #region StartLogon
    /// <summary>
    /// Data Contract to start authentication session.
    /// </summary>
    [DataContract(Name = "StartLogon")]
    internal class StartLogonDataContract : IdentityServiceDataContract
    {
        /// <summary>
        /// User name for which the authentication session is started.
        /// </summary>
        [DataMember]
        internal string UserName { get; set; }

        /// <summary>
        /// Only a flag is sent; the password itself is not part of this message.
        /// </summary>
        [DataMember]
        internal bool GotPassword { get; set; }
    }
    #endregion StartLogon

    #region StartLogonResult
    /// <summary>
    /// Data Contract to get the result of authentication session.
    /// </summary>
    [DataContract(Name = "StartLogonResult")]
    internal class StartLogonResultDataContract : IdentityServiceResultDataContract
    {
        /// <summary>
        /// Session id that the CompleteLogon, InitChallenge, ValidateUserResponse and
        /// ReportLogonIssue requests each have a field for.
        /// </summary>
        [DataMember]
        internal string SessionId { get; set; }

        /// <summary>
        /// Names one challenge id as the default; MfaUserChallenges holds the full set, each with
        /// its own Id.
        /// </summary>
        [DataMember]
        internal string DefaultChallengeId { get; set; }

        /// <summary>
        /// Null when the member is absent from the message.
        /// </summary>
        [DataMember]
        internal IList<MfaUserChallengeDataContract> MfaUserChallenges { get; set; }
    }
    #endregion StartLogonResult

    #region ValidateUserResponse
    /// <summary>
    /// Data Contract to validate user response.
    /// </summary>
    [DataContract(Name = "ValidateUserResponse")]
    internal class ValidateUserResponseDataContract : IdentityServiceDataContract
    {
        /// <summary>
        /// SessionId and ChallengeId pick the challenge that UserResponse answers.
        /// </summary>
        [DataMember]
        internal string SessionId { get; set; }

        [DataMember]
        internal string ChallengeId { get; set; }

        /// <summary>
        /// The user's answer as entered, sent as plain text inside the message.
        /// </summary>
        [DataMember]
        internal string UserResponse { get; set; }
    }
    #endregion ValidateUserResponse

    #region ValidateUserResponseResult
    /// <summary>
    /// Data Contract to get the result of the user response validation.
    /// </summary>
    [DataContract(Name = "ValidateUserResponseResult")]
    internal class ValidateUserResponseResultDataContract : IdentityServiceResultDataContract
    {
        /// <summary>
        /// Outcome of checking the answer, using the same type as
        /// InitChallengeResponseDataContract.Result.
        /// </summary>
        [DataMember]
        internal ChallengeResponseValidationResult Result { get; set; }

        /// <summary>
        /// Lets the reply carry a list of challenges along with the outcome; null when the member
        /// is absent.
        /// </summary>
        [DataMember]
        internal IList<MfaUserChallengeDataContract> MfaUserChallenges { get; set; }
    }
    #endregion ValidateUserResponseResult
}
