using System;

namespace Okta.DeviceAccess.Core.Exceptions
{
    /// <summary>
    /// An issue reported for a logon session; the message is the issue itself.
    /// </summary>
    public class LogonSessionException : Exception
    {
        public LogonSessionException(string sessionId, string issue)
            : base(issue)
        {
            this.SessionId = sessionId;
        }

        public string SessionId { get; }
    }
}
