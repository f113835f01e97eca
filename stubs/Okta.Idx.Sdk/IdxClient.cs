// Stand-in for the Idx packages (Okta.Idx.Sdk): the client 008 signs a user in with. It is not the
// maker's protocol: each call posts one JSON object (IdxRequest) to "<Issuer>/idx-standin/<step>" and
// reads one JSON object (IdxReply) back; stubs/OrgServer serves it.
using Okta.Idx.Sdk.Configuration;
using Okta.Sdk.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Okta.Idx.Sdk
{
    /// <summary>
    /// Signs a user in with a second factor, one step per call: authenticate (lists the user's
    /// authenticators), select, challenge (phone), then verify the code or poll the push. The org keeps
    /// the sign-in's state; the steps name it by the IdxContext the first step answered.
    /// </summary>
    public class IdxClient
    {
        private const string UnexpectedRemediationError = "unexpected_remediation";

        private static readonly HttpClient HttpClient = new HttpClient();

        public IdxClient(IdxConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public IdxConfiguration Configuration { get; }

        /// <summary>
        /// Starts a sign-in for the user. Throws <see cref="UnexpectedRemediationException"/> when the
        /// user has no authenticator to be challenged with.
        /// </summary>
        public Task<AuthenticationResponse> AuthenticateAsync(AuthenticationOptions authenticationOptions)
        {
            var request = new IdxRequest
            {
                Username = authenticationOptions.Username,
                Scopes = this.Configuration.Scopes?.ToList(),
            };
            return this.PostAsync("authenticate", request, null);
        }

        /// <summary>
        /// Selects the authenticator to be challenged. For Okta Verify by push the org sends the push
        /// here; for email it sends the code.
        /// </summary>
        public Task<AuthenticationResponse> SelectChallengeAuthenticatorAsync(SelectAuthenticatorOptions selectAuthenticatorOptions, IdxContext idxContext)
        {
            var request = new IdxRequest { AuthenticatorId = selectAuthenticatorOptions.AuthenticatorId };
            if (selectAuthenticatorOptions is SelectOktaVerifyAuthenticatorOptions oktaVerifyOptions)
            {
                request.MethodType = MethodTypeName(oktaVerifyOptions.AuthenticatorMethodType);
            }

            if (selectAuthenticatorOptions is SelectPhoneAuthenticatorOptions phoneOptions)
            {
                request.EnrollmentId = phoneOptions.EnrollmentId;
            }

            return this.PostAsync("select", request, idxContext);
        }

        /// <summary>
        /// Asks the org to send a code to the selected phone by the given method.
        /// </summary>
        public Task<AuthenticationResponse> ChallengeAuthenticatorAsync(ChallengePhoneAuthenticatorOptions challengeOptions, IdxContext idxContext)
        {
            var request = new IdxRequest
            {
                AuthenticatorId = challengeOptions.AuthenticatorId,
                EnrollmentId = challengeOptions.EnrollmentId,
                MethodType = MethodTypeName(challengeOptions.MethodType),
            };
            return this.PostAsync("challenge", request, idxContext);
        }

        /// <summary>
        /// Sends the user's code for the selected authenticator. A wrong code throws
        /// <see cref="OktaIonApiException"/> with the org's message.
        /// </summary>
        public Task<AuthenticationResponse> VerifyAuthenticatorAsync(VerifyAuthenticatorOptions verifyOptions, IdxContext idxContext)
        {
            return this.PostAsync("verify", new IdxRequest { Code = verifyOptions.Code }, idxContext);
        }

        /// <summary>
        /// Asks once how the push stands: still awaiting the user, Success or Cancelled.
        /// </summary>
        public Task<AuthenticationResponse> PollAuthenticatorPushStatusAsync(IdxContext idxContext)
        {
            return this.PostAsync("poll", new IdxRequest(), idxContext);
        }

        private static string MethodTypeName(AuthenticatorMethodType methodType)
        {
            return methodType.ToString().ToLowerInvariant();
        }

        private async Task<AuthenticationResponse> PostAsync(string step, IdxRequest request, IdxContext idxContext)
        {
            request.ClientId = this.Configuration.ClientId;
            request.ClientSecret = this.Configuration.ClientSecret;
            request.Context = idxContext?.Handle;

            var uri = new Uri(this.Configuration.Issuer.TrimEnd('/') + "/idx-standin/" + step);
            using (var content = new StringContent(IdxJson.Write(request), Encoding.UTF8, "application/json"))
            using (var httpResponse = await HttpClient.PostAsync(uri, content).ConfigureAwait(false))
            {
                var body = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var reply = string.IsNullOrWhiteSpace(body) ? new IdxReply() : IdxJson.Read<IdxReply>(body);
                if (!httpResponse.IsSuccessStatusCode)
                {
                    var message = reply.Message ?? $"{(int)httpResponse.StatusCode} {httpResponse.ReasonPhrase}";
                    if (reply.Error == UnexpectedRemediationError)
                    {
                        throw new UnexpectedRemediationException(message);
                    }

                    throw new OktaIonApiException(message);
                }

                return new AuthenticationResponse
                {
                    IdxContext = new IdxContext(reply.Context ?? idxContext?.Handle),
                    AuthenticationStatus = (AuthenticationStatus)Enum.Parse(typeof(AuthenticationStatus), reply.Status, true),
                    TokenInfo = reply.IdToken == null ? null : new TokenInfo { IdToken = reply.IdToken },
                    Authenticators = new List<IAuthenticator>(reply.Authenticators ?? new List<IdxAuthenticator>()),
                };
            }
        }
    }
}
