/*
 * Holds one device enrollment record. It is written through a DataContract serializer under short
 * member names and stored as a SQLite row keyed by the enrollment id. The list of method
 * enrollment ids cannot be a plain column, so SQLiteNetExtensions keeps it as text in
 * SerializedEnrollments. Both filled-in constructors end in the full-argument one.
 */
using SQLite;
using SQLiteNetExtensions.Attributes;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK
{
    [DataContract]
    public class DeviceEnrollment : IDeviceEnrollment
    {
        /// <summary>
        /// Used where an object is built empty and filled in afterwards; the empty list keeps
        /// MethodEnrollmentIds non-null until then.
        /// </summary>
        public DeviceEnrollment()
        {
            MethodEnrollmentIds = new List<string>(1);
        }

        /// <summary>
        /// Wraps the single id in a one-item list, so a null id still gives a list holding one null
        /// entry.
        /// </summary>
        public DeviceEnrollment(string enrollmentId, string authenticatorId, string userId, string organizationId, string externalUrl, string deviceId, string authenticatorLink, string deviceLink, string enrollmentLink, string methodEnrollmentId) : this(enrollmentId, authenticatorId, userId, organizationId, externalUrl, deviceId, authenticatorLink, deviceLink, enrollmentLink, new List<string>() { methodEnrollmentId })
        {
        }

        public DeviceEnrollment(string enrollmentId, string authenticatorId, string userId, string organizationId, string externalUrl, string deviceId, string authenticatorLink, string deviceLink, string enrollmentLink, IEnumerable<string> methodEnrollmentIds)
        {
            this.AuthenticatorEnrollmentId = enrollmentId;
            this.AuthenticatorId = authenticatorId;
            this.UserId = userId;
            this.OrganizationId = organizationId;
            this.ExternalUrl = externalUrl;
            this.DeviceId = deviceId;
            this.AuthenticatorLink = authenticatorLink;
            this.DeviceLink = deviceLink;
            this.EnrollmentLink = enrollmentLink;
            // ToList builds a new list, so later changes to the caller's sequence do not reach
            // this object; a null sequence throws here.
            this.MethodEnrollmentIds = methodEnrollmentIds.ToList();
        }

        [DataMember(Name = "id")]
        [PrimaryKey]
        [Column("Id")]
        public string AuthenticatorEnrollmentId { get; set; }

        [DataMember(Name = "authId")]
        public string AuthenticatorId { get; set; }

        [DataMember(Name = "userId")]
        public string UserId { get; set; }

        [DataMember(Name = "orgId")]
        public string OrganizationId { get; set; }

        [DataMember(Name = "orgUrl")]
        public string ExternalUrl { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        /// <summary>
        /// Serialized as "factors" in the data contract, while for SQLite the list is turned into
        /// text held in SerializedEnrollments.
        /// </summary>
        [DataMember(Name = "factors")]
        [TextBlob(nameof(SerializedEnrollments))]
        public List<string> MethodEnrollmentIds { get; set; }

        /// <summary>
        /// Backing text for the SQLite column only; without a DataMember attribute the data
        /// contract leaves it out.
        /// </summary>
        public string SerializedEnrollments { get; set; }

        [DataMember(Name = "devLink")]
        public string DeviceLink { get; set; }

        [DataMember(Name = "authLink")]
        public string AuthenticatorLink { get; set; }

        [DataMember(Name = "enrLink")]
        public string EnrollmentLink { get; set; }
    }
}
