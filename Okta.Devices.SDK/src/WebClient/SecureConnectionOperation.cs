/*
 * Scopes a temporary exemption of one URL from secure-connection validation: constructing with the
 * bypass flag asks the validator to add the URL to its bypass list, and disposing removes it, so
 * the exemption lasts for the using block that owns this object.
 */
using System;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.WebClient
{
    public sealed class SecureConnectionOperation : IDisposable
    {
        private readonly ISecureConnnectionValidator connnectionValidator;
        private readonly ILogger logger;
        private readonly Uri url;
        private bool bypassSecureConnection;
        private bool disposed;

        public SecureConnectionOperation(ISecureConnnectionValidator connValidator, Uri url, ILogger logger, bool bypassSecureConnection = false)
        {
            this.connnectionValidator = connValidator;
            this.url = url;
            this.logger = logger;
            this.bypassSecureConnection = bypassSecureConnection;


            if (bypassSecureConnection)
            {
                BypassSecureCheck();
            }
        }

        public void Dispose()
        {
            // Repeat Dispose calls return here, so the URL is removed at most once.
            if (disposed)
            {
                return;
            }

            disposed = true;

            // Removal is requested whenever the flag was set, even if adding had failed and only a
            // warning was logged.
            if (bypassSecureConnection)
            {
                connnectionValidator.RemoveFromBypassList(url);
            }
        }

        private void BypassSecureCheck()
        {
            if (!connnectionValidator.AddToBypassList(url))
            {
                logger.WriteWarningEx($"Could not bypass domain {url} from validation");
            }
        }
    }
}
