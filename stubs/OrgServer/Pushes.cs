// Stand-in for the identity server (stubs/OrgServer): Okta Verify pushes, and the endpoint that stands
// for the user's phone answering them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace OrgServer
{
    internal class Push
    {
        public string Login { get; set; }

        public DateTime SentUtc { get; set; }

        /// <summary>
        /// Null while the user has not answered; true when approved, false when denied.
        /// </summary>
        public bool? Approved { get; set; }
    }

    internal class Pushes
    {
        private readonly List<Push> sent = new List<Push>();
        private readonly string baseUrl;

        public Pushes(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        /// <summary>
        /// Sends a push to the user's phone; the console shows how to answer it.
        /// </summary>
        public Push Send(string login)
        {
            var push = new Push { Login = login, SentUtc = DateTime.UtcNow };
            this.sent.Add(push);
            Console.WriteLine($"Push sent to {login}. Approve: curl -d '' '{this.baseUrl}/push/approve?login={Uri.EscapeDataString(login)}'");
            return push;
        }

        /// <summary>
        /// Answers every push of the user still awaiting an answer; returns how many.
        /// </summary>
        public int Answer(string login, bool approved)
        {
            var waiting = this.sent.Where(x => x.Approved == null && string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase)).ToList();
            waiting.ForEach(x => x.Approved = approved);
            this.sent.RemoveAll(x => x.Approved != null);
            return waiting.Count;
        }
    }

    /// <summary>
    /// POST /push/approve?login=... and /push/deny?login=...: the user's phone answering the pushes
    /// sent to the user.
    /// </summary>
    internal class PushEndpoints
    {
        private readonly Pushes pushes;

        public PushEndpoints(Pushes pushes)
        {
            this.pushes = pushes;
        }

        public void AddTo(HttpServer server)
        {
            server.Add("POST", "/push/approve", x => this.Answer(x, true));
            server.Add("POST", "/push/deny", x => this.Answer(x, false));
        }

        private Answer Answer(HttpListenerRequest request, bool approved)
        {
            var login = request.QueryString["login"];
            if (string.IsNullOrEmpty(login))
            {
                return HttpServer.Error(400, "invalid_request", "login is missing.");
            }

            var count = this.pushes.Answer(login, approved);
            Console.WriteLine($"{count} push(es) of {login} {(approved ? "approved" : "denied")}.");
            return new Answer(200, new PushReply { Answered = count });
        }
    }

    [DataContract]
    internal class PushReply
    {
        [DataMember(Name = "answered")]
        public int Answered { get; set; }
    }
}
