// Stand-in for the identity server (stubs/OrgServer): the Idx stand-in's own protocol
// (stubs/Okta.Idx.Sdk): POST /idx-standin/<step> with a JSON body, answered with the sign-in's state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace OrgServer
{
    /// <summary>
    /// One authenticator a user has enrolled. A code is checked against Secret (TOTP) when set,
    /// otherwise against the code last sent to Profile (a phone or an email address).
    /// </summary>
    internal class Enrollment
    {
        public string Name { get; set; }

        public string AuthenticatorId { get; set; }

        public string EnrollmentId { get; set; }

        public string Profile { get; set; }

        public List<string> MethodTypes { get; set; }

        public string Secret { get; set; }

        public string WrongCodeMessage { get; set; }
    }

    /// <summary>
    /// One sign-in, from authenticate to a verified code or an answered push.
    /// </summary>
    internal class IdxTransaction
    {
        public OrgUser User { get; set; }

        public bool OpenId { get; set; }

        public Enrollment Selected { get; set; }

        public string SentCode { get; set; }

        public Push Push { get; set; }
    }

    /// <summary>
    /// The steps: authenticate (lists the user's enrollments), select, challenge (sends an SMS code),
    /// verify (checks a code), poll (how the push stands).
    /// </summary>
    internal class IdxEndpoints
    {
        private const string Awaiting = "AwaitingChallengeAuthenticatorVerification";
        private const string AwaitingExternal = "AwaitingExternalChallengeAuthenticatorVerification";
        private const string AwaitingSelection = "AwaitingAuthenticatorSelection";

        private readonly OrgSettings settings;
        private readonly Pushes pushes;
        private readonly Dictionary<string, List<Enrollment>> enrollments = new Dictionary<string, List<Enrollment>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IdxTransaction> transactions = new Dictionary<string, IdxTransaction>();

        public IdxEndpoints(OrgSettings settings, Pushes pushes)
        {
            this.settings = settings;
            this.pushes = pushes;
            var authenticatorIds = new[] { "Okta Verify", "Google Authenticator", "Phone", "Email" }.ToDictionary(x => x, x => "aut" + Secrets.NewToken().Substring(0, 17));
            foreach (var user in settings.Users ?? new List<OrgUser>())
            {
                var list = new List<Enrollment>
                {
                    new Enrollment { Name = "Okta Verify", Secret = user.OktaVerifyTotpSecret, MethodTypes = new List<string> { "totp", "push" }, WrongCodeMessage = "Invalid code. Try again." },
                    new Enrollment { Name = "Google Authenticator", Secret = user.GoogleAuthenticatorSecret, MethodTypes = new List<string> { "totp" }, WrongCodeMessage = "Your code doesn't match our records. Please try again." },
                    new Enrollment { Name = "Phone", Profile = user.Phone, MethodTypes = new List<string> { "sms" }, WrongCodeMessage = "Invalid code." },
                    new Enrollment { Name = "Email", Profile = user.Email, MethodTypes = new List<string>(), WrongCodeMessage = "Invalid code." },
                };
                list.RemoveAll(x => string.IsNullOrEmpty(x.Secret) && string.IsNullOrEmpty(x.Profile));
                list.ForEach(x => x.AuthenticatorId = authenticatorIds[x.Name]);
                list.ForEach(x => x.EnrollmentId = "enr" + Secrets.NewToken().Substring(0, 17));
                this.enrollments[user.Login] = list;
            }
        }

        public void AddTo(HttpServer server)
        {
            server.Add("POST", "/idx-standin/authenticate", x => this.Step(x, this.Authenticate));
            server.Add("POST", "/idx-standin/select", x => this.Step(x, this.Select));
            server.Add("POST", "/idx-standin/challenge", x => this.Step(x, this.Challenge));
            server.Add("POST", "/idx-standin/verify", x => this.Step(x, this.Verify));
            server.Add("POST", "/idx-standin/poll", x => this.Step(x, this.Poll));
        }

        /// <summary>
        /// Reads the request, checks the client, and for every step but authenticate finds the sign-in.
        /// </summary>
        private Answer Step(HttpListenerRequest httpRequest, Func<IdxRequest, IdxTransaction, Answer> step)
        {
            var request = Json.Read<IdxRequest>(HttpServer.ReadBody(httpRequest));
            if (!this.settings.IsClient(request.ClientId, request.ClientSecret))
            {
                return HttpServer.Error(401, "invalid_client", "Client authentication failed.");
            }

            if (step == this.Authenticate)
            {
                return step(request, null);
            }

            if (request.Context == null || !this.transactions.TryGetValue(request.Context, out var transaction))
            {
                return HttpServer.Error(400, "invalid_context", "The sign-in is unknown or has ended.");
            }

            return step(request, transaction);
        }

        private Answer Authenticate(IdxRequest request, IdxTransaction none)
        {
            var user = this.settings.FindUser(request.Username);
            if (user == null || this.enrollments[user.Login].Count == 0)
            {
                return HttpServer.Error(400, "unexpected_remediation", "The user has no authenticator to be challenged with.");
            }

            var context = Secrets.NewToken();
            this.transactions[context] = new IdxTransaction { User = user, OpenId = request.Scopes?.Contains("openid") == true };
            var authenticators = this.enrollments[user.Login]
                .Select(x => new IdxAuthenticator { Name = x.Name, Id = x.AuthenticatorId, EnrollmentId = x.EnrollmentId, Profile = x.Profile, MethodTypes = x.MethodTypes })
                .ToList();
            return new Answer(200, new IdxReply { Context = context, Status = AwaitingSelection, Authenticators = authenticators });
        }

        private Answer Select(IdxRequest request, IdxTransaction transaction)
        {
            var enrollment = this.enrollments[transaction.User.Login].FirstOrDefault(x => x.AuthenticatorId == request.AuthenticatorId && (request.EnrollmentId == null || x.EnrollmentId == request.EnrollmentId));
            if (enrollment == null || (request.MethodType != null && !enrollment.MethodTypes.Contains(request.MethodType)))
            {
                return HttpServer.Error(400, "invalid_authenticator", "The user has not enrolled this authenticator or method.");
            }

            transaction.Selected = enrollment;
            transaction.SentCode = null;
            transaction.Push = null;
            switch (enrollment.Name)
            {
                case "Okta Verify" when request.MethodType == "push":
                    transaction.Push = this.pushes.Send(transaction.User.Login);
                    return Reply(request, AwaitingExternal);
                case "Okta Verify" when request.MethodType == null:
                    return HttpServer.Error(400, "invalid_request", "Okta Verify needs a method_type (push or totp).");
                case "Phone":
                    return Reply(request, AwaitingSelection);
                case "Email":
                    transaction.SentCode = Secrets.NewCode();
                    // The code is only written to the console here, where a real org emails it to
                    // the user's address.
                    Console.WriteLine($"Email to {enrollment.Profile} ({transaction.User.Login}): code {transaction.SentCode}");
                    return Reply(request, Awaiting);
                default:
                    return Reply(request, Awaiting);
            }
        }

        private Answer Challenge(IdxRequest request, IdxTransaction transaction)
        {
            if (transaction.Selected?.Name != "Phone" || transaction.Selected.AuthenticatorId != request.AuthenticatorId || request.MethodType != "sms")
            {
                return HttpServer.Error(400, "invalid_request", "Only a selected phone can be challenged, by sms.");
            }

            transaction.SentCode = Secrets.NewCode();
            // The code is only written to the console here, where a real org sends it to the phone
            // by SMS.
            Console.WriteLine($"SMS to {transaction.Selected.Profile} ({transaction.User.Login}): code {transaction.SentCode}");
            return Reply(request, Awaiting);
        }

        private Answer Verify(IdxRequest request, IdxTransaction transaction)
        {
            var enrollment = transaction.Selected;
            if (enrollment == null || transaction.Push != null || (enrollment.Secret == null && transaction.SentCode == null))
            {
                return HttpServer.Error(400, "invalid_request", "No authenticator awaits a code.");
            }

            var valid = enrollment.Secret != null
                ? OrgUser.IsTotpValid(enrollment.Secret, request.Code)
                : request.Code?.Trim() == transaction.SentCode;
            if (!valid)
            {
                return HttpServer.Error(400, "invalid_code", enrollment.WrongCodeMessage);
            }

            return this.Success(request, transaction);
        }

        private Answer Poll(IdxRequest request, IdxTransaction transaction)
        {
            if (transaction.Push == null)
            {
                return HttpServer.Error(400, "invalid_request", "No push was sent in this sign-in.");
            }

            switch (transaction.Push.Approved)
            {
                case true:
                    return this.Success(request, transaction);
                case false:
                    this.transactions.Remove(request.Context);
                    return Reply(request, "Cancelled");
                default:
                    return Reply(request, Awaiting);
            }
        }

        private Answer Success(IdxRequest request, IdxTransaction transaction)
        {
            this.transactions.Remove(request.Context);
            // The id_token here is a random URL-safe token, not a signed JWT as a real org issues
            // for the openid scope, so it has no header, claims or signature for a client to
            // check.
            return new Answer(200, new IdxReply { Context = request.Context, Status = "Success", IdToken = transaction.OpenId ? Secrets.NewToken() : null });
        }

        private static Answer Reply(IdxRequest request, string status)
        {
            return new Answer(200, new IdxReply { Context = request.Context, Status = status });
        }
    }

    [DataContract]
    internal class IdxRequest
    {
        [DataMember(Name = "client_id")]
        public string ClientId { get; set; }

        [DataMember(Name = "client_secret")]
        public string ClientSecret { get; set; }

        [DataMember(Name = "context")]
        public string Context { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "scopes")]
        public List<string> Scopes { get; set; }

        [DataMember(Name = "authenticator_id")]
        public string AuthenticatorId { get; set; }

        [DataMember(Name = "enrollment_id")]
        public string EnrollmentId { get; set; }

        [DataMember(Name = "method_type")]
        public string MethodType { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }
    }

    [DataContract]
    internal class IdxReply
    {
        [DataMember(Name = "context", EmitDefaultValue = false)]
        public string Context { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "id_token", EmitDefaultValue = false)]
        public string IdToken { get; set; }

        [DataMember(Name = "authenticators", EmitDefaultValue = false)]
        public List<IdxAuthenticator> Authenticators { get; set; }
    }

    [DataContract]
    internal class IdxAuthenticator
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "enrollment_id")]
        public string EnrollmentId { get; set; }

        [DataMember(Name = "profile", EmitDefaultValue = false)]
        public string Profile { get; set; }

        [DataMember(Name = "method_types")]
        public List<string> MethodTypes { get; set; }
    }
}
