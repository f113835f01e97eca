// Stand-in for the identity server (stubs/OrgServer): the endpoints the device SDK (003) calls to
// enroll a device, ask the org's policy, bootstrap another device, answer device challenges and
// remove the enrollment; and two endpoints of its own standing for the org's web pages: the user's
// enrollment page, which issues a one-time device token (OTDT), and the sign-in page, which mints a
// device challenge for the user's device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace OrgServer
{
    internal class SdkDevice
    {
        public string Id { get; set; }

        public string ClientInstanceId { get; set; }

        public Jwk Key { get; set; }
    }

    internal class SdkEnrollment
    {
        public string Id { get; set; }

        public OrgUser User { get; set; }

        public SdkDevice Device { get; set; }

        public string MethodId { get; set; }

        public MethodKeys Keys { get; set; }

        public Jwk FindKey(string keyId)
        {
            return new[] { this.Keys.ProofOfPossession, this.Keys.UserVerification, this.Keys.UserVerificationBioOrPin }
                .FirstOrDefault(x => x != null && x.KeyId == keyId);
        }
    }

    internal class DeviceChallenge
    {
        public string TransactionId { get; set; }

        public string Nonce { get; set; }

        public OrgUser User { get; set; }

        public long Expires { get; set; }

        public bool Answered { get; set; }
    }

    /// <summary>
    /// The org's side of the device SDK: organization, logo, keys, authenticator metadata, enrollments
    /// (POST /idp/authenticators; PUT and DELETE on an enrollment's link, /idp/authenticators?id=...),
    /// the bootstrap token, and device challenges (minted by POST /device-challenge/mint?login=...,
    /// answered at POST /device-challenge/verify?tx=...).
    /// </summary>
    internal class SdkEndpoints
    {
        private const string OktaVerifyKey = "okta_verify";
        private const string SignedNonce = "signed_nonce";
        private const int ChallengeLifetimeSeconds = 300;
        private const int ClockSkewSeconds = 60;

        private readonly OrgSettings settings;
        private readonly SdkSettings sdk;
        private readonly string baseUrl;
        private readonly RSA signingKey = new RSACryptoServiceProvider(2048);
        private readonly string signingKeyId = "orgkey" + Secrets.NewToken().Substring(0, 12);
        /// <summary>
        /// Enrollments, devices, one-time tokens and challenges are held only in these in-memory
        /// dictionaries, so a restart of this stub forgets every enrolled device, unlike the real
        /// server, which keeps them.
        /// </summary>
        private readonly Dictionary<string, OrgUser> otdts = new Dictionary<string, OrgUser>();
        private readonly Dictionary<string, SdkEnrollment> enrollments = new Dictionary<string, SdkEnrollment>();
        private readonly Dictionary<string, SdkDevice> devices = new Dictionary<string, SdkDevice>();
        private readonly Dictionary<string, DeviceChallenge> challenges = new Dictionary<string, DeviceChallenge>();

        public SdkEndpoints(OrgSettings settings, SdkSettings sdk, string baseUrl)
        {
            this.settings = settings;
            this.sdk = sdk;
            this.baseUrl = baseUrl;
        }

        public void AddTo(HttpServer server)
        {
            server.Add("GET", "/.well-known/okta-organization", this.Organization);
            server.Add("GET", "/api/v1/mobile/org/logo", this.Logo);
            server.Add("GET", "/oauth2/v1/keys", x => new Answer(200, new KeysReply { Keys = new[] { Jwt.PublicKey(this.signingKey, this.signingKeyId) } }));
            server.Add("GET", "/api/v1/authenticators", this.Authenticators);
            server.Add("POST", "/idp/authenticators", this.Enroll);
            server.Add("PUT", "/idp/authenticators", this.UpdateEnrollment);
            server.Add("DELETE", "/idp/authenticators", this.RemoveEnrollment);
            server.Add("GET", "/idp/ov/otdt-token", this.BootstrapToken);
            server.Add("POST", "/enroll/otdt", this.IssueOtdt);
            server.Add("POST", "/device-challenge/mint", this.MintChallenge);
            server.Add("POST", "/device-challenge/verify", this.VerifyChallenge);
        }

        private static Answer ApiError(int status, string code, string summary)
        {
            Console.WriteLine($"  {code}: {summary}");
            return new Answer(status, new ApiErrorReply { ErrorCode = code, ErrorSummary = summary });
        }

        private Answer Organization(HttpListenerRequest request)
        {
            return new Answer(200, new OrganizationReply
            {
                Id = this.sdk.OrgId,
                Pipeline = "idx",
                Links = new Links { Organization = new Link { Href = this.baseUrl } },
                Settings = new OrganizationSettingsReply { AnalyticsCollectionEnabled = this.sdk.AnalyticsCollectionEnabled, BugReportingEnabled = this.sdk.BugReportingEnabled },
            });
        }

        /// <summary>
        /// The org's logo: its name on a square, as an SVG image.
        /// </summary>
        private Answer Logo(HttpListenerRequest request)
        {
            // The image is drawn here from the org's name or id, whereas the real server returns
            // the logo image configured for the org.
            var name = System.Security.SecurityElement.Escape(this.sdk.OrgName ?? this.sdk.OrgId ?? string.Empty);
            var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\"><rect width=\"64\" height=\"64\" fill=\"#1662dd\"/><text x=\"32\" y=\"38\" font-size=\"10\" text-anchor=\"middle\" fill=\"#fff\">{name}</text></svg>";
            return new Answer(200, Encoding.UTF8.GetBytes(svg)) { ContentType = "image/svg+xml" };
        }

        private Answer Authenticators(HttpListenerRequest request)
        {
            if (this.OtdtUser(request) == null && this.DeviceKeyCaller(request, "JWT") == null)
            {
                return ApiError(401, "E0000011", "Invalid token provided");
            }

            if (request.QueryString["key"] != OktaVerifyKey)
            {
                return new Answer(200, new AuthenticatorReply[0]);
            }

            var expandMethods = (request.QueryString["expand"] ?? string.Empty).Split(',').Contains("methods");
            return new Answer(200, new[]
            {
                new AuthenticatorReply
                {
                    Id = this.sdk.AuthenticatorId,
                    Key = OktaVerifyKey,
                    Type = "APP",
                    Status = "ACTIVE",
                    Name = "Okta Verify",
                    Settings = new AuthenticatorSettingsReply { AppInstanceId = this.sdk.ClientId, UserVerification = this.sdk.UserVerification },
                    Embedded = expandMethods ? new AuthenticatorEmbedded { Methods = new[] { new Method { Type = SignedNonce, Status = "ACTIVE", Settings = new MethodSettings { Algorithms = new[] { "RS256" } } } } } : null,
                    Links = new Links { Self = new Link { Href = $"{this.baseUrl}/api/v1/authenticators/{this.sdk.AuthenticatorId}" } },
                },
            });
        }

        /// <summary>
        /// Enrolls the device of the OTDT's user: stores the device key and the method's keys it is sent.
        /// </summary>
        private Answer Enroll(HttpListenerRequest request)
        {
            var user = this.OtdtUser(request);
            if (user == null)
            {
                return ApiError(401, "E0000011", "Invalid token provided");
            }

            var body = Json.Read<EnrollmentRequest>(HttpServer.ReadBody(request));
            var keys = body.Methods?.FirstOrDefault(x => x.Type == SignedNonce)?.Keys;
            if (body.AuthenticatorId != this.sdk.AuthenticatorId || body.Device == null || keys?.ProofOfPossession == null)
            {
                return ApiError(400, "E0000001", "The enrollment needs this org's authenticator, a device and a signed_nonce proof-of-possession key.");
            }

            var device = this.FindOrAddDevice(body.Device, out var error);
            if (device == null)
            {
                return error;
            }

            this.otdts.Remove(request.Headers["Authorization"].Substring("OTDT ".Length));
            var enrollment = new SdkEnrollment { Id = "aen" + Secrets.NewToken().Substring(0, 17), User = user, Device = device, MethodId = "mth" + Secrets.NewToken().Substring(0, 17), Keys = keys };
            this.enrollments[enrollment.Id] = enrollment;
            Console.WriteLine($"  enrolled {enrollment.Id} for {user.Login} on device {device.Id} ({body.Device.DisplayName}), keys {string.Join(", ", new[] { keys.ProofOfPossession, keys.UserVerification, keys.UserVerificationBioOrPin }.Where(x => x != null).Select(x => x.KeyId))}");
            return new Answer(200, this.EnrollmentReply(enrollment));
        }

        /// <summary>
        /// Replaces the user-verification keys of the caller's enrollment with the ones it is sent.
        /// </summary>
        private Answer UpdateEnrollment(HttpListenerRequest request)
        {
            var enrollment = this.DeviceKeyCaller(request, "JWT");
            if (enrollment == null || enrollment.Id != request.QueryString["id"])
            {
                return ApiError(401, "E0000011", "Invalid token provided");
            }

            var keys = Json.Read<EnrollmentRequest>(HttpServer.ReadBody(request)).Methods?.FirstOrDefault(x => x.Type == SignedNonce)?.Keys ?? new MethodKeys();
            enrollment.Keys.UserVerification = keys.UserVerification;
            enrollment.Keys.UserVerificationBioOrPin = keys.UserVerificationBioOrPin;
            Console.WriteLine($"  updated {enrollment.Id}: user verification key {keys.UserVerification?.KeyId ?? keys.UserVerificationBioOrPin?.KeyId ?? "none"}");
            return new Answer(200, this.EnrollmentReply(enrollment));
        }

        private Answer RemoveEnrollment(HttpListenerRequest request)
        {
            var id = request.QueryString["id"] ?? string.Empty;
            if (!this.enrollments.ContainsKey(id))
            {
                return ApiError(404, "E0000007", $"Not found: {id}");
            }

            var enrollment = this.DeviceKeyCaller(request, "JWT");
            if (enrollment?.Id != id)
            {
                return ApiError(401, "E0000011", "Invalid token provided");
            }

            this.enrollments.Remove(id);
            Console.WriteLine($"  removed {id}");
            return new Answer(200, this.EnrollmentReply(enrollment));
        }

        /// <summary>
        /// Issues a token with which another device of the enrollment's user enrolls: a new OTDT.
        /// </summary>
        private Answer BootstrapToken(HttpListenerRequest request)
        {
            var enrollment = this.DeviceKeyCaller(request, "okta-enrollmentupdate+jwt");
            if (enrollment == null)
            {
                return ApiError(401, "E0000011", "Invalid token provided");
            }

            return new Answer(200, new BootstrappingReply { TransactionHandle = this.NewOtdt(enrollment.User), AuthenticatorId = this.sdk.AuthenticatorId });
        }

        /// <summary>
        /// Stands for the org's page where the user sets up the authenticator: issues an OTDT for the user.
        /// </summary>
        private Answer IssueOtdt(HttpListenerRequest request)
        {
            var user = this.settings.FindUser(request.QueryString["login"]);
            return user == null ? HttpServer.Error(404, "not_found", "No such user.") : new Answer(200, new OtdtReply { Otdt = this.NewOtdt(user) });
        }

        /// <summary>
        /// Stands for the org's sign-in page asking the user's device: a device challenge request for
        /// the user, signed with the org's key, in the body a browser posts to the device's loopback
        /// server.
        /// </summary>
        private Answer MintChallenge(HttpListenerRequest request)
        {
            var user = this.settings.FindUser(request.QueryString["login"]);
            if (user == null)
            {
                return HttpServer.Error(404, "not_found", "No such user.");
            }

            var now = Jwt.Now();
            var challenge = new DeviceChallenge { TransactionId = "ftx" + Secrets.NewToken().Substring(0, 17), Nonce = Secrets.NewToken(), User = user, Expires = now + ChallengeLifetimeSeconds };
            this.challenges[challenge.TransactionId] = challenge;
            var claims = new JwtClaims
            {
                Id = "dcr" + Secrets.NewToken().Substring(0, 17),
                Issuer = this.baseUrl,
                Audience = this.sdk.ClientId,
                IssuedAt = now,
                NotBefore = now,
                Expires = challenge.Expires,
                OrgId = this.sdk.OrgId,
                TransactionId = challenge.TransactionId,
                Nonce = challenge.Nonce,
                VerificationUri = $"{this.baseUrl}/device-challenge/verify?tx={challenge.TransactionId}",
                Method = SignedNonce,
                Signals = new string[0],
                KeyTypes = new[] { "proofOfPossession", "userVerification" },
                UserId = UserId(user),
                LoginHint = user.Login,
                UserMediation = "OPTIONAL",
                UserVerification = this.sdk.UserVerification,
                AppInstanceName = this.sdk.OrgName,
            };
            var header = new JwtHeader { Algorithm = "RS256", Type = "okta-devicebind+jwt", KeyId = this.signingKeyId };
            Console.WriteLine($"  device challenge {challenge.TransactionId} for {user.Login}");
            return new Answer(200, new ChallengeMessage { ChallengeRequest = Jwt.Sign(this.signingKey, header, claims) });
        }

        /// <summary>
        /// The verification URI: accepts a signed_nonce response signed by a key the user enrolled,
        /// carrying the nonce issued for the transaction, once.
        /// </summary>
        private Answer VerifyChallenge(HttpListenerRequest request)
        {
            var transactionId = request.QueryString["tx"] ?? string.Empty;
            var body = Json.Read<ChallengeMessage>(HttpServer.ReadBody(request));
            if (!this.challenges.TryGetValue(transactionId, out var challenge) || challenge.Answered || challenge.Expires < Jwt.Now())
            {
                return ApiError(400, "E0000001", $"No open device challenge {transactionId}.");
            }

            var keyId = Jwt.ReadHeader(body.ChallengeResponse)?.KeyId;
            var enrollment = this.enrollments.Values.FirstOrDefault(x => x.User == challenge.User && x.FindKey(keyId) != null);
            var claims = body.Method == SignedNonce && enrollment != null ? Jwt.Verify(body.ChallengeResponse, enrollment.FindKey(keyId)) : null;
            if (claims == null || claims.Nonce != challenge.Nonce || claims.Tx != challenge.TransactionId || claims.Expires + ClockSkewSeconds < Jwt.Now())
            {
                return ApiError(403, "E0000011", $"The response to {transactionId} is not signed by an enrolled key of {challenge.User.Login} over the issued nonce.");
            }

            challenge.Answered = true;
            Console.WriteLine($"  device challenge {transactionId} answered by {enrollment.Id} with {claims.KeyType} key {keyId}");
            return new Answer(200, new EnrollmentReply { Id = enrollment.Id, User = new UserReply { Id = UserId(challenge.User), Login = challenge.User.Login } });
        }

        private static string UserId(OrgUser user)
        {
            // The id is built from the login here, while the real server assigns user ids that do
            // not depend on the login.
            return "00u" + user.Login;
        }

        private string NewOtdt(OrgUser user)
        {
            var token = Secrets.NewToken();
            this.otdts[token] = user;
            Console.WriteLine($"  OTDT issued for {user.Login}");
            return token;
        }

        private OrgUser OtdtUser(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? string.Empty;
            return header.StartsWith("OTDT ", StringComparison.Ordinal) && this.otdts.TryGetValue(header.Substring("OTDT ".Length), out var user) ? user : null;
        }

        /// <summary>
        /// The enrollment whose enrolled key signed the request's device key token (SSWS), when the
        /// token is of the type asked for, issued by that enrollment for this org and not expired.
        /// </summary>
        private SdkEnrollment DeviceKeyCaller(HttpListenerRequest request, string tokenType)
        {
            var header = request.Headers["Authorization"] ?? string.Empty;
            if (!header.StartsWith("SSWS ", StringComparison.Ordinal))
            {
                return null;
            }

            var token = header.Substring("SSWS ".Length);
            var tokenHeader = Jwt.ReadHeader(token);
            var enrollment = this.enrollments.Values.FirstOrDefault(x => tokenHeader != null && x.FindKey(tokenHeader.KeyId) != null);
            var claims = enrollment != null && tokenHeader.Type == tokenType ? Jwt.Verify(token, enrollment.FindKey(tokenHeader.KeyId)) : null;
            return claims != null && claims.Issuer == enrollment.Id && claims.Audience == this.baseUrl && claims.Expires + ClockSkewSeconds >= Jwt.Now() ? enrollment : null;
        }

        private SdkDevice FindOrAddDevice(Device sent, out Answer error)
        {
            error = null;
            if (sent.Id == null)
            {
                if (sent.ClientInstanceKey == null)
                {
                    error = ApiError(400, "E0000001", "A new device needs its client instance key.");
                    return null;
                }

                var device = new SdkDevice { Id = "guo" + Secrets.NewToken().Substring(0, 17), ClientInstanceId = "cli" + Secrets.NewToken().Substring(0, 17), Key = sent.ClientInstanceKey };
                this.devices[device.Id] = device;
                return device;
            }

            // A device enrolled before proves itself with an attestation signed by its device key.
            if (!this.devices.TryGetValue(sent.Id, out var known))
            {
                error = ApiError(410, "E0000153", $"Device {sent.Id} was deleted.");
                return null;
            }

            var attestation = sent.Attestation?.DeviceKeyAttestation;
            var claims = attestation != null && Jwt.ReadHeader(attestation)?.KeyId == known.Key.KeyId ? Jwt.Verify(attestation, known.Key) : null;
            if (claims == null || claims.Expires + ClockSkewSeconds < Jwt.Now())
            {
                error = ApiError(401, "E0000011", $"The device attestation of {sent.Id} is not signed by its key.");
                return null;
            }

            return known;
        }

        private EnrollmentReply EnrollmentReply(SdkEnrollment enrollment)
        {
            return new EnrollmentReply
            {
                Id = enrollment.Id,
                AuthenticatorId = this.sdk.AuthenticatorId,
                Device = new Device { Id = enrollment.Device.Id, ClientInstanceId = enrollment.Device.ClientInstanceId, Links = new Links { Self = new Link { Href = $"{this.baseUrl}/api/v1/devices/{enrollment.Device.Id}" } } },
                User = new UserReply { Id = UserId(enrollment.User), Login = enrollment.User.Login },
                Methods = new[] { new Method { Id = enrollment.MethodId, Type = SignedNonce, Status = "ACTIVE" } },
                Links = new Links { Self = new Link { Href = $"{this.baseUrl}/idp/authenticators?id={enrollment.Id}" } },
            };
        }
    }
}
