/*
 * Keeps an in-memory cache of signing certificates from the Windows personal ("My") stores, keyed
 * by issuer distinguished name, and answers lookups from it. On a lookup, issuers not yet cached
 * are loaded by searching the current-user store first, and the local-machine store only for
 * issuers with no user-store match. Both store watchers refresh every cached issuer whenever
 * either store changes. Lookups also queue a background refresh once the reinitialization interval
 * has passed. The dictionary and the next-refresh time are shared by caller threads, background
 * tasks and watcher callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using Okta.Devices.SDK.Authenticator.Integrations;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Windows.Extensions.Certificate;

namespace Okta.Devices.SDK.Win32
{
  public class CachedStoreCertificateFetcher : StoreCertificateFetcher, IDisposable
  {
    private readonly CertificateStoreWatcher userStoreWatch;
    private readonly CertificateStoreWatcher machineStoreWatch;
    /// <summary>
    /// Once an issuer has been looked up, its key stays here even when no store holds a match,
    /// because the machine pass stores an empty list. Later lookups then return nothing without
    /// searching again until a refresh runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, IList<X509Certificate2>> cachedCertificates;
    private readonly IAuthenticatorPluginConfiguration pluginConfiguration;
    private bool disposed;
    /// <summary>
    /// UTC time after which a lookup queues a background refresh. Only full refreshes move it, and
    /// MinValue counts as overdue until the first one.
    /// </summary>
    private DateTime nextFullRefresh;

    public CachedStoreCertificateFetcher(IAuthenticatorPluginConfiguration pluginConfiguration)
    {
      this.cachedCertificates = new ConcurrentDictionary<string, IList<X509Certificate2>>();
      this.pluginConfiguration = pluginConfiguration;
      this.nextFullRefresh = DateTime.MinValue;

      this.userStoreWatch = new CertificateStoreWatcher(StoreLocation.CurrentUser, StoreName.My);
      this.machineStoreWatch = new CertificateStoreWatcher(StoreLocation.LocalMachine, StoreName.My);
      this.userStoreWatch.OnStoreChange += this.OnStoreChange;
      this.machineStoreWatch.OnStoreChange += this.OnStoreChange;
      // The watchers start here, so a store change can fire before any lookup; that refresh has no
      // keys and returns after logging.
      this.userStoreWatch.Start();
      this.machineStoreWatch.Start();
    }

    public override List<X509Certificate2> GetSigningCertificateIssuedBy(IList<CertificateIssuerInfo> issuers)
    {
      IList<string> distinguishedNames = issuers.Select(issuer => issuer.X500DistinguishedName.Name).ToList();
      // This must run before the indexer below, which throws for a missing key; loading stores an
      // entry for every requested name.
      this.CacheUnknownCertificateIssuers(distinguishedNames);
      List<X509Certificate2> certificates = new List<X509Certificate2>();
      foreach (string name in distinguishedNames)
      {
        certificates.AddRange(this.cachedCertificates[name]);
      }

      // Example: with a ReinitializationInterval of 300, a lookup six minutes after the last full
      // refresh returns cached data at once and queues the refresh behind it.
      if (this.nextFullRefresh < DateTime.UtcNow)
      {
        Task.Run(() =>
        {
          this.RefreshAllKnownIssuers();
        }).AsBackgroundTaskWithLogging("refreshing cached certificate issuers");
      }

      return this.OrderCertificates(certificates);
    }

    public override bool CanAccessPrivateKey(X509Certificate2 certificate, bool requireSilent = false)
    {
      // A null certificate returns false without calling the key-access check.
      if (certificate == null)
      {
        return false;
      }

      return certificate.CheckIsPrivateKeyAccessible(requireSilent, StoreCertificateFetcher.ShortString(certificate));
    }

    /// <summary>
    /// Dispose the object
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// You must call watcher.Dispose() or watcher.Stop() before leaving the scope of your watcher object.
    /// If you do not do this, WMI continues to use resources even after your application terminates.
    /// </summary>
    /// <param name="disposing">true to dispose the object</param>
    protected virtual void Dispose(bool disposing)
    {
      // Repeat calls do nothing. Only the watchers are released; cached certificates are left as
      // they are.
      if (!this.disposed)
      {
        if (disposing)
        {
          this.userStoreWatch?.Dispose();
          this.machineStoreWatch?.Dispose();
        }

        this.disposed = true;
      }
    }

    /// <summary>
    /// Ensure the cache has certificates for each certificate issuer.
    /// </summary>
    /// <param name="issuers">The issuers we need certificates for.</param>
    private void CacheUnknownCertificateIssuers(IEnumerable<string> issuers)
    {
      if (issuers == null || !issuers.Any())
      {
        OktaAuthenticator.Logger.WriteDebugEx("Skipping certificate issuer caching, no issuers provided");
        return;
      }

      List<string> issuersNotInCache = new List<string>();

      // We are going to assume that any signing certificates issued by an issuer we have not seen before, are issued by a user store certificate.
      bool alreadyCached = true;
      // Stays true only when none of the requested issuers is cached. In that case the load counts
      // as a full refresh and moves the timer. Example: for [A, B] with A cached, only B is loaded
      // and the timer is unchanged.
      bool allIssuersNew = true;
      foreach (string issuer in issuers)
      {
        if (this.cachedCertificates.ContainsKey(issuer))
        {
          allIssuersNew = false;
        }
        else
        {
          issuersNotInCache.Add(issuer);
          alreadyCached = false;
        }
      }

      if (alreadyCached)
      {
        OktaAuthenticator.Logger.WriteDebugEx("Using cached certificates for " + StoreCertificateFetcher.GetIssuerListString(issuers));
        return;
      }

      this.CacheAllCertificateIssuers(issuersNotInCache, allIssuersNew);
    }

    private void CacheAllCertificateIssuers(IEnumerable<string> issuers, bool isFullRefresh)
    {
      if (issuers == null || !issuers.Any())
      {
        OktaAuthenticator.Logger.WriteDebugEx("Skipping certificate issuer caching, no issuers provided");
        return;
      }
      OktaAuthenticator.Logger.WriteInfoEx("Refreshing cached certificates for " + StoreCertificateFetcher.GetIssuerListString(issuers));

      IList<string> potentialMachineCertificates = new List<string>();

      if (isFullRefresh)
      {
        // Set before the stores are read, so lookups made during this refresh do not queue another
        // one.
        this.nextFullRefresh = DateTime.UtcNow.AddSeconds(this.pluginConfiguration.ReinitializationInterval);
      }

      // An issuer with at least one match in the user store is cached from that store alone, and
      // the machine store is not checked for it.
      StoreCertificateFetcher.UseCertificateStore(StoreName.My, StoreLocation.CurrentUser, (X509Store s) =>
      {
        foreach (string issuer in issuers)
        {
          IEnumerable<X509Certificate2> signingCertificatesIssuedBy = this.GetSigningCertificatesIssuedBy(s, issuer);
          if (signingCertificatesIssuedBy.Any())
          {
            this.cachedCertificates[issuer] = signingCertificatesIssuedBy.ToList();
          }
          else
          {
            potentialMachineCertificates.Add(issuer);
          }
        }
      });

      if (potentialMachineCertificates.Count == 0)
      {
        OktaAuthenticator.Logger.WriteDebugEx("Done refreshing certificates for " + StoreCertificateFetcher.GetIssuerListString(issuers) + " from user store only.");
        return;
      }

      StoreCertificateFetcher.UseCertificateStore(StoreName.My, StoreLocation.LocalMachine, (X509Store s) =>
      {
        foreach (string issuer in potentialMachineCertificates)
        {
          IEnumerable<X509Certificate2> signingCertificatesIssuedBy = this.GetSigningCertificatesIssuedBy(s, issuer);
          // Stored even when empty, which marks the issuer as known with no certificates.
          this.cachedCertificates[issuer] = signingCertificatesIssuedBy.ToList();
        }
      });

      OktaAuthenticator.Logger.WriteDebugEx("Done refreshing certificates for " + StoreCertificateFetcher.GetIssuerListString(issuers) + " from user and machine store.");
    }

    /// <summary>
    /// Runs on the watcher's callback thread, which carries out the whole refresh synchronously.
    /// </summary>
    private void OnStoreChange(object sender, EventArgs e)
    {
      this.RefreshAllKnownIssuers();
    }

    private void RefreshAllKnownIssuers()
    {
      // Copies the keys into a list first, so issuers added while the refresh runs are not part of
      // this pass.
      List<string> issuers = new List<string>(this.cachedCertificates.Keys);

      this.CacheAllCertificateIssuers(issuers, true);
    }
  }
}
