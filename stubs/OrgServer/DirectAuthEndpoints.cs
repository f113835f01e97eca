// Stand-in for the identity server (stubs/OrgServer): DirectAuth, as the service's DirectAuthClient
// calls it (form posts with client_id and client_secret).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace OrgServer
{
    /// <summary>
    /// POST /oauth2/v1/oob-authenticate sends an Okta Verify push and answers its oob_code;
    /// POST /oauth2/v1/token takes the otp grant (an Okta Verify code) or the oob grant (polls the push).
    /// </summary>
    internal class DirectAuthEndpoints
    {
        private const string OtpGrantType = "urn:okta:params:oauth:grant-type:otp";
        private const string OobGrantType = "urn:okta:params:oauth:grant-type:oob";
        private const int OobExpiresInSeconds = 300;
        private const int PollIntervalSeconds = 5;

        private readonly OrgSettings settings;
        private readonly Pushes pushes;
        private readonly Dictionary<string, Push> pushesByOobCode = new Dictionary<string, Push>();

        public DirectAuthEndpoints(OrgSettings settings, Pushes pushes)
        {
            this.settings = settings;
            this.pushes = pushes;
        }

        public void AddTo(HttpServer server)
        {
            server.Add("POST", "/oauth2/v1/oob-authenticate", this.OobAuthenticate);
            server.Add("POST", "/oauth2/v1/token", this.Token);
        }

        private Answer OobAuthenticate(HttpListenerRequest request)
        {
            var form = HttpServer.ReadForm(request);
            if (!this.settings.IsClient(Field(form, "client_id"), Field(form, "client_secret")))
            {
                return HttpServer.Error(401, "invalid_client", "Client authentication failed.");
            }

            // Only push is accepted in this stub, whereas Okta's oob-authenticate also accepts sms
            // and voice as channel hints.
            if (Field(form, "channel_hint") != "push")
            {
                return HttpServer.Error(400, "invalid_request", "Only the push channel is supported.");
            }

            var user = this.settings.FindUser(Field(form, "login_hint"));
            if (string.IsNullOrEmpty(user?.OktaVerifyTotpSecret))
            {
                return HttpServer.Error(400, "invalid_grant", "The user has no Okta Verify enrollment.");
            }

            var oobCode = Secrets.NewToken();
            this.pushesByOobCode[oobCode] = this.pushes.Send(user.Login);
            return new Answer(200, new TokenReply { OobCode = oobCode, Channel = "push", Interval = PollIntervalSeconds, ExpiresIn = OobExpiresInSeconds });
        }

        private Answer Token(HttpListenerRequest request)
        {
            var form = HttpServer.ReadForm(request);
            if (!this.settings.IsClient(Field(form, "client_id"), Field(form, "client_secret")))
            {
                return HttpServer.Error(401, "invalid_client", "Client authentication failed.");
            }

            var scope = Field(form, "scope");
            switch (Field(form, "grant_type"))
            {
                case OtpGrantType:
                    var user = this.settings.FindUser(Field(form, "login_hint"));
                    if (user == null || !OrgUser.IsTotpValid(user.OktaVerifyTotpSecret, Field(form, "otp")))
                    {
                        return HttpServer.Error(400, "invalid_grant", "The one-time password is invalid.");
                    }

                    return Tokens(scope);

                case OobGrantType:
                    var oobCode = Field(form, "oob_code") ?? string.Empty;
                    if (!this.pushesByOobCode.TryGetValue(oobCode, out var push))
                    {
                        return HttpServer.Error(400, "invalid_grant", "The oob_code is invalid.");
                    }

                    if (push.Approved == null && DateTime.UtcNow - push.SentUtc < TimeSpan.FromSeconds(OobExpiresInSeconds))
                    {
                        return HttpServer.Error(400, "authorization_pending", "The push has not been answered yet.");
                    }

                    this.pushesByOobCode.Remove(oobCode);
                    if (push.Approved == null)
                    {
                        return HttpServer.Error(400, "expired_token", "The push expired unanswered.");
                    }

                    return push.Approved == true ? Tokens(scope) : HttpServer.Error(400, "access_denied", "The user denied the push.");

                default:
                    return HttpServer.Error(400, "unsupported_grant_type", "The grant_type is not supported.");
            }
        }

        private static Answer Tokens(string scope)
        {
            var openId = (scope ?? string.Empty).Split(' ').Contains("openid");
            // The lifetime is fixed at 3600 seconds here, while an Okta authorization server takes
            // it from its access policy.
            return new Answer(200, new TokenReply
            {
                AccessToken = Secrets.NewToken(),
                TokenType = "Bearer",
                ExpiresIn = 3600,
                Scope = scope,
                IdToken = openId ? Secrets.NewToken() : null,
            });
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            return form.TryGetValue(name, out var value) ? value : null;
        }
    }

    [DataContract]
    internal class TokenReply
    {
        [DataMember(Name = "access_token", EmitDefaultValue = false)]
        public string AccessToken { get; set; }

        [DataMember(Name = "token_type", EmitDefaultValue = false)]
        public string TokenType { get; set; }

        [DataMember(Name = "expires_in", EmitDefaultValue = false)]
        public int ExpiresIn { get; set; }

        [DataMember(Name = "scope", EmitDefaultValue = false)]
        public string Scope { get; set; }

        [DataMember(Name = "id_token", EmitDefaultValue = false)]
        public string IdToken { get; set; }

        [DataMember(Name = "oob_code", EmitDefaultValue = false)]
        public string OobCode { get; set; }

        [DataMember(Name = "channel", EmitDefaultValue = false)]
        public string Channel { get; set; }

        [DataMember(Name = "interval", EmitDefaultValue = false)]
        public int Interval { get; set; }
    }
}
