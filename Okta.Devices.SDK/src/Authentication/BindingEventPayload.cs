using Okta.Devices.SDK.Exceptions;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.WebClient.Errors;

namespace Okta.Devices.SDK.Authentication
{
    /// <summary>
    /// Represents the telemetry for a <see cref="IBindingEvent"/> types.
    /// </summary>
    public partial struct BindingEventPayload : System.IEquatable<BindingEventPayload>
    {
        /// <summary>
        /// Constructs a new instance of <see cref="BindingEventPayload"/>
        /// </summary>
        /// <param name="failureReason">The reason for failure.</param>
        /// <param name="correlationId">The request correlation id.</param>
        public BindingEventPayload(OktaBindingFailureReason failureReason, string correlationId)
            : this(null, null, null, null, null, null, correlationId, failureReason, null,
                UserMediationType.Unknown, null)
        {
        }
        
        /// <summary>
        /// Constructs a new instance of <see cref="BindingEventPayload"/>
        /// </summary>
        /// <param name="partialPayload">A partial payload to extract JWT claims from for telemetry.</param>
        public BindingEventPayload(DeviceChallengeTokenBaseRequestPayload partialPayload)
            : this(partialPayload?.OrgId, partialPayload?.Issuer, null, null, null, null, 
            partialPayload?.Id, null, UserMediationType.Unknown)
        {
        }

        /// <summary>
        /// Constructs a new instance of <see cref="BindingEventPayload"/>
        /// </summary>
        /// <param name="orgId">The org id of the request.</param>
        /// <param name="orgUrl">The org URL that this task was bound to.</param>
        /// <param name="requestReferrer">The websdk url that is referring this request to the SDK.ws</param>
        /// <param name="userId">The user id this request is for.</param>
        /// <param name="appName">The app this binding has been directed to.</param>
        /// <param name="correlationId">The correlation id for this request.</param>
        public BindingEventPayload(string orgId, string orgUrl, string requestReferrer, string userId, string appName, string correlationId)
            : this(orgId, orgUrl, requestReferrer, userId, appName, string.Empty, correlationId, null, UserMediationType.Unknown)
        {
        }
        
        /// <summary>
        /// Constructs a new instance of <see cref="BindingEventPayload"/>
        /// </summary>
        /// <param name="orgId">The org id of the request.</param>
        /// <param name="orgUrl">The org URL that this task was bound to.</param>
        /// <param name="requestReferrer">The websdk url that is referring this request to the SDK.ws</param>
        /// <param name="userId">The user id this request is for.</param>
        /// <param name="appName">The app this binding has been directed to.</param>
        /// <param name="enrollmentId">The enrollment ID related to this request.</param>
        /// <param name="correlationId">The correlation id for this request.</param>
        /// <param name="loginHint">user's login hint when enrolling via a binding flow.</param>
        /// <param name="userMediation">user's preferred mediation level to be used during self-service enrollment flows.</param>
        public BindingEventPayload(string orgId, string orgUrl, string requestReferrer, string userId, string appName, 
            string enrollmentId, string correlationId, string loginHint, UserMediationType userMediation)
            : this(orgId, orgUrl, requestReferrer, userId, appName, enrollmentId, correlationId, 
                OktaBindingFailureReason.None, loginHint, userMediation, null)
        {
        }

        /// <summary>
        /// Constructs a new instance of <see cref="BindingEventPayload"/>
        /// </summary>
        /// <param name="orgId">The org id of the request.</param>
        /// <param name="orgUrl">The org URL that this task was bound to.</param>
        /// <param name="requestReferrer">The websdk url that is referring this request to the SDK.ws</param>
        /// <param name="userId">The user id this request is for.</param>
        /// <param name="appName">The app this binding has been directed to.</param>
        /// <param name="enrollmentId">The enrollment ID related to this request.</param>
        /// <param name="correlationId">The correlation id for this request.</param>
        /// <param name="loginHint">user's login hint when enrolling via a binding flow.</param>
        /// <param name="userMediation">user's preferred mediation level to be used during self-service enrollment flows.</param>
        /// <param name="oktaApiError">The error, if any, related to this request.</param>
        /// <param name="failureReason">The FailureReason for this event.</param>
        public BindingEventPayload(string orgId, string orgUrl, string requestReferrer, string userId, string appName, 
            string enrollmentId, string correlationId, OktaBindingFailureReason failureReason, string loginHint, UserMediationType userMediation, OktaApiError oktaApiError)
        {
            // Every public constructor ends here. The (failureReason, correlationId) overload
            // leaves all identity fields null and UserMediation Unknown. The partial-payload
            // overload takes OrgId, uses Issuer as the org URL and Id as the correlation id, and
            // yields all nulls when the payload is null. The six-string overload sets EnrollmentId
            // to an empty string rather than null, and Equals treats those two as different.
            // Overloads without a failure reason pass None, and only this one sets OktaApiError.
            OrgId = orgId;
            OrgUrl = orgUrl;
            RequestReferrer = requestReferrer;
            AppName = appName;
            UserId = userId;
            UserLoginHint = loginHint;
            UserMediation = userMediation;
            EnrollmentId = enrollmentId;
            // FailureReason and OktaApiError have internal setters, so code in this assembly can
            // change them after construction. That changes Equals and GetHashCode, which breaks
            // lookup if the payload is already a dictionary key or set member. Because this is a
            // struct, setting them on a copy leaves the original as it was.
            FailureReason = failureReason;
            CorrelationId = correlationId;
            OktaApiError = oktaApiError;
        }

        /// <summary>
        /// Constructs a new instance of <see cref="BindingEventPayload"/>
        /// </summary>
        /// <param name="bindingEvent">The binding event this telemetry payload is for.</param>
        internal BindingEventPayload(IBindingEvent bindingEvent) : this(bindingEvent, null)
        {
        }

        /// <summary>
        /// Constructs a new instance of <see cref="BindingEventPayload"/>
        /// </summary>
        /// <param name="bindingEvent">The binding event this telemetry payload is for.</param>
        /// <param name="enrollment">The enrollment selected for the event, or null before one is selected.</param>
        internal BindingEventPayload(IBindingEvent bindingEvent, IDeviceEnrollment enrollment)
            : this(bindingEvent.OrgId, GetOrgUrl(bindingEvent), bindingEvent.RequestReferrer, enrollment?.UserId ?? bindingEvent.UserId,
                bindingEvent.AppName, enrollment?.AuthenticatorEnrollmentId, bindingEvent.TransactionId, bindingEvent.LoginHint, bindingEvent.UserMediation)
        {
        }



        /// <summary>
        /// Returns the plain org url, this event was bound to.
        ///
        /// There are cases where the SDK.Token may be unknown, such as when requesting a challenge, or while enrolling.
        /// In those cases, the request may only fill in the ReferrerUrl, which will be supplied by websdk in the request.
        ///
        /// But, on failure the SDK.Token will still be necessary to properly report errors.
        /// So, we added a GetOrgUrl method which will return the org url without any paths... which actually
        /// turned out to be safer in terms of knowing which server actually triggered a failure.
        /// </summary>
        public string OrgUrl { get; }
        
        /// <summary>
        /// The userid of the user this request is for.
        /// </summary>
        public string UserId { get; }
        
        /// <summary>
        /// If self-service enrolling, the user's login hint.
        /// </summary>
        public string UserLoginHint { get; }
        
        /// <summary>
        /// If self-service enrolling, the user's prefered mediation level.
        /// </summary>
        public UserMediationType UserMediation { get; }

        /// <summary>
        /// The orgId that this event was bound to.
        /// </summary>
        public string OrgId { get; }
        
        /// <summary>
        /// The app name this event was bound to.
        /// </summary>
        public string AppName { get; }
        
        /// <summary>
        /// The WebSDK url that has sent a challenge request, or enrollment request to the DesktopMFA client, on behalf of an application.
        /// </summary>
        public string RequestReferrer { get; }
        
        /// <summary>
        /// The enrollment-id representing the device fingerprint for this user.
        /// </summary>
        public string EnrollmentId { get; }

        /// <summary>
        /// The correlation id for this request.
        ///
        /// Correlation is entirely client side, if the user doesn't send these in the JWT, then the SDK will create random ones.
        /// </summary>
        public string CorrelationId { get; }
        
        /// <summary>
        /// The okta api error, if any, of the event.
        /// </summary>
        public OktaApiError OktaApiError { get; internal set; }
        
        /// <summary>
        /// The special OktaApiErrorCode for this event, if any.
        /// </summary>
        public OktaApiErrorCode OktaApiErrorCode => OktaApiError.GetApiErrorCode();
        
        /// <summary>
        /// The failure reason of this event.
        /// </summary>
        public OktaBindingFailureReason FailureReason { get; internal set; }
        
		/// <summary>
		/// Constants cannot be operator-overloaded in any JIT languagess. You are unlikely to be able to use this
		/// when writing interop code, but in the event you are in a language like C#, or other languages which support
		/// operator-overloading syntax, it will work as expected.
		/// </summary>
		/// <param name="left">The base object</param>
		/// <param name="right">Another object, which should be identical if this equality statement returns true.</param>
		public static bool operator ==(BindingEventPayload left, BindingEventPayload right) => left.Equals(right);
		
		/// <summary>
		/// Constants cannot be operator-overloaded in any JIT languagess. You are unlikely to be able to use this
		/// when writing interop code, but in the event you are in a language like C#, or other languages which support
		/// operator-overloading syntax, it will work as expected.
		/// </summary>
		/// <param name="left">The base object</param>
		/// <param name="right">Another object, which should be different if this operation returns true.</param>
		public static bool operator !=(BindingEventPayload left, BindingEventPayload right) => !(left == right);
		
		/// <inheritdoc cref="System.ValueType.Equals(object)" />
		public override bool Equals(object obj)
		{
			// A null or any other type compares unequal. A boxed payload is unboxed into a copy
			// and compared with the typed Equals.
			if (obj is BindingEventPayload instance)
                return Equals(instance);
            return false;
		}
		
		/// <inheritdoc cref="System.ValueType.GetHashCode" />
		public override int GetHashCode()
		{
            // This covers every field Equals compares except UserMediation. Leaving a field out
            // still keeps equal payloads hashing equally; payloads that differ only in mediation
            // simply share a hash. A field hashed here must also be compared in Equals, or equal
            // payloads could hash differently.
            var hash = new System.HashCode();
            hash.Add(UserId);
            hash.Add(OrgUrl);
            hash.Add(AppName);
            hash.Add(CorrelationId);
            hash.Add(EnrollmentId);
            hash.Add(FailureReason);
            hash.Add(OktaApiError);
            // OktaApiErrorCode is derived from OktaApiError each time it is read rather than
            // stored, so hashing and comparing it repeats that work.
            hash.Add(OktaApiErrorCode);
            hash.Add(OrgId);
            hash.Add(RequestReferrer);
            hash.Add(UserLoginHint);
            // System.HashCode uses a per-process random seed and the order of Add calls affects
            // the result. The value is only meaningful within one run.
            return hash.ToHashCode();
		}

        /// <inheritdoc cref="System.IEquatable{T}.Equals(T)"/>
        public bool Equals(BindingEventPayload other) =>
            UserId == other.UserId && 
            OrgUrl == other.OrgUrl && 
            AppName == other.AppName && 
            CorrelationId == other.CorrelationId && 
            EnrollmentId == other.EnrollmentId && 
            FailureReason == other.FailureReason &&
            OktaApiError == other.OktaApiError &&
            OktaApiErrorCode == other.OktaApiErrorCode &&
            OrgId == other.OrgId && 
            RequestReferrer == other.RequestReferrer && 
            UserLoginHint == other.UserLoginHint && 
            UserMediation == other.UserMediation;

        /// <summary>
        /// When TryGetUrlNoPath succeeds on the referrer, its out value is returned instead of the
        /// event's OrgUrl. Otherwise OrgUrl is returned unchanged, path and all. This lets a
        /// failure be reported against the server that sent the request even when OrgUrl is unknown
        /// or carries a path.
        /// </summary>
        private static string GetOrgUrl(IBindingEvent bindingEvent)
        {
            return bindingEvent.RequestReferrer.TryGetUrlNoPath(out var url) ? url : bindingEvent.OrgUrl;
        }
    }
}
