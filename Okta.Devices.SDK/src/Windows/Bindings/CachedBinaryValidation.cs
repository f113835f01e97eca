/*
 * Caches the result of a signature check on one binary file for a set time, so repeated callers
 * can reuse it. EnsureValidated is the entry point. When the cached result has expired, it calls
 * CheckBinarySignature under a lock. That method asks BinaryLibrary to validate the file and
 * stores the status code. It then replaces the certificate chain, derives the issuer subject and a
 * SHA-256 hash of the first certificate's public key, and reads the file's version details. The
 * object owns the certificates it holds and disposes them on each refresh and on Dispose.
 */
namespace Okta.Devices.SDK.Windows.Bindings
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using Okta.Devices.SDK.Communication;
    using Okta.Devices.SDK.Extensions;
    using Okta.Devices.SDK.SDK.Extensions.FileSystem;
    using Okta.Devices.SDK.WebClient.Payloads.Authentication;
    using Okta.Devices.SDK.Windows.Native;
    using Okta.Devices.SDK.Windows.Native.Interop;
    using static Okta.Devices.SDK.Extensions.LoggerExtensions;
    using static Okta.Devices.SDK.Extensions.ValidationExtensions;

    public class CachedBinaryValidation : IDisposable
    {
        private readonly List<X509Certificate2> chainCertificates;
        private readonly TimeSpan validationCacheDuration;
        private readonly string fullImagePath;
        /// <summary>
        /// Guards the refresh in EnsureValidated so that two threads do not run
        /// CheckBinarySignature at the same time for this object.
        /// </summary>
        private readonly object validationSyncRoot;

        private bool disposed;

        public CachedBinaryValidation(string imagePath, TimeSpan validationCacheDuration)
        {
            imagePath.EnsureNotNullOrBlank(nameof(imagePath));

            this.validationSyncRoot = new object();

            this.fullImagePath = imagePath;
            this.validationCacheDuration = validationCacheDuration;
            // MinValue is earlier than any current time, so the first EnsureValidated call runs
            // the check.
            this.ValidationCacheExpiryTime = DateTime.MinValue;

            // Force validation
            this.chainCertificates = new List<X509Certificate2>();
            // Preset non-zero status that IsValid and ToString report until the first check
            // replaces it.
            this.SignatureCheckStatus = unchecked((int)0x80070015);
        }

        public bool IsValid => NativeOperationResult.IsSuccessStatus(this.SignatureCheckStatus);

        /// <summary>
        /// Null until the first check. After that it holds the display form of the path, not the
        /// full path used for validation.
        /// </summary>
        public string ImagePath { get; private set; }

        public string FileDescription { get; private set; }

        public string AppVersion { get; private set; }

        public int SignatureCheckStatus { get; private set; }

        public IEnumerable<X509Certificate2> SignatureChain => this.chainCertificates;

        public string IssuerCertSubject { get; private set; }

        public string PublicKeyHashSha256 { get; private set; }

        private DateTime ValidationCacheExpiryTime { get; set; }

        public bool EnsureValidated()
        {
            // The expiry is checked once without the lock, so a fresh result is returned cheaply.
            // It is checked again inside the lock, so threads that waited do not repeat a check
            // another thread just finished. Example: with a 30 second duration, a check at time T
            // serves every call until T+30s.
            if (DateTime.UtcNow > this.ValidationCacheExpiryTime)
            {
                lock (this.validationSyncRoot)
                {
                    if (DateTime.UtcNow > this.ValidationCacheExpiryTime)
                    {
                        this.CheckBinarySignature();
                    }
                }
            }

            return this.IsValid;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Binary validation result for {this.ImagePath}, {this.FileDescription}, {this.AppVersion}: 0x{this.SignatureCheckStatus:x8} [{this.ValidationCacheExpiryTime}]");
            foreach (var certificate in this.SignatureChain)
            {
                builder.AppendLine($"\tChain certificate: {certificate.Subject}");
            }
            return builder.ToString();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.ResetCertificateChain();
                }

                this.disposed = true;
            }
        }

        private void CheckBinarySignature()
        {
            var result = BinaryLibrary.ValidateBinaryImageSignature(this.fullImagePath);

            this.ImagePath = this.fullImagePath.ReplaceWellknownLocationsInPath();
            this.SignatureCheckStatus = result.Code;
            // Expiry counts from the end of the native check, not from the first request that
            // asked for it.
            this.ValidationCacheExpiryTime = DateTime.UtcNow.Add(this.validationCacheDuration);

            // Old certificates are disposed before the new chain is stored, because this object
            // owns them. Null entries in the native result are dropped.
            this.ResetCertificateChain();
            this.chainCertificates.AddRange(result.Result.Where(c => c != null));

            if (this.chainCertificates != null && this.chainCertificates.Count > 0)
            {
                this.IssuerCertSubject = this.chainCertificates[0].Subject;
                var publicKey = this.chainCertificates[0].GetPublicKey();
                if (publicKey != null && publicKey.Length > 0)
                {
                    // BitConverter gives dash-separated hex such as AB-CD-EF. Removing the dashes
                    // yields ABCDEF: uppercase, two characters per byte.
                    this.PublicKeyHashSha256 = BitConverter.ToString(publicKey.CreateSha256Hash()).Replace("-", string.Empty);
                }
            }

            // Version data is read from the full path after the status, expiry and chain have
            // already been set.
            var imageInfo = FileVersionInfo.GetVersionInfo(this.fullImagePath);
            this.FileDescription = imageInfo?.FileDescription;
            this.AppVersion = imageInfo?.FileVersion;
        }

        private void ResetCertificateChain()
        {
            if (this.chainCertificates != null)
            {
                foreach (var certificate in this.chainCertificates)
                {
                    certificate?.Dispose();
                }

                this.chainCertificates.Clear();
            }
        }
    }
}
