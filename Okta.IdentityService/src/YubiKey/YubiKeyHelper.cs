/*
 * Finds attached YubiKeys over the HID keyboard transport and manages a TOTP credential in their
 * OATH application: storing it, computing a code from it and removing it. Device lookups filter
 * the attached keys by serial number and return the first match or null. Every credential
 * operation rebuilds the same credential description from issuer and account name, so the entry
 * written by SaveYubiKeyCredential is the one later read and removed. Each operation opens its own
 * OathSession and first checks for a password-protected key. That check raises
 * YubiKeyPasswordProtectedException in save and code reading, but makes delete skip the removal.
 */
using Okta.DeviceAccess.Core.Exceptions;
using Okta.DeviceAccess.Core.Helpers;
using Okta.Devices.SDK;
using Okta.Devices.SDK.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Yubico.PlatformInterop;
using Yubico.YubiKey;
using Yubico.YubiKey.Oath;

namespace Okta.IdentityService.YubiKey
{
    internal class YubiKeyHelper : IYubiKeyHelper
    {
        private ILogger logger;

        public YubiKeyHelper(ILogger logger)
        {
            this.logger = logger;
        }

        public IYubiKeyDevice GetAttachedEnrolledYubiKey(IEnumerable<int?> listOfEnrolledSerialNumbers)
        {
            // A null or empty list returns null without querying devices. Otherwise the result is
            // the first attached key whose serial is in the list, or null if none is.
            if (listOfEnrolledSerialNumbers == null || listOfEnrolledSerialNumbers.Count() == 0)
            {
                this.logger.WriteWarningEx("User has not enolled any yubiKey factor.");
                return null;
            }

            this.logger.WriteInfoEx($"Found {listOfEnrolledSerialNumbers.Count()} Serialnumbers = {string.Join(";", listOfEnrolledSerialNumbers.Select(x => x.ToString()))}");
            return this.GetYubiKeyDevice(x => listOfEnrolledSerialNumbers.Contains(x));
        }

        public IEnumerable<IYubiKeyDevice> GetAllYubiKeys()
        {
            return YubiKeyDevice.FindByTransport(Transport.HidKeyboard);
        }

        public async Task<string> GetTotpAsync(IYubiKeyDevice yubiKeyDevice, string issuer, string accountName)
        {
            // Built without a secret, since the issuer and shortened account name alone identify
            // which stored credential to compute.
            var cred = BuildOathTotpCredential(issuer, accountName);
            try
            {
                using (var oathSession = new OathSession(yubiKeyDevice))
                {
                    this.CheckIfYubiKeyIsPasswordProtected(oathSession);

                    // Logs and answers true for every collector request.
                    oathSession.KeyCollector = x =>
                    {
                        this.logger.WriteInfoEx("KeyCollector got called.");
                        return true;
                    };

                    Code yubiKeytotp = null;
                    // The calculation runs on a worker so the wait can be bounded. Its own catch
                    // blocks swallow failures, which leave yubiKeytotp null and make the method
                    // return null.
                    var yubiKeyTotpTask = Task.Run(() =>
                    {
                        try
                        {
                            yubiKeytotp = oathSession.CalculateCredential(cred, ResponseFormat.Truncated);
                        }
                        catch (SCardException ex)
                        {
                            this.logger.WriteInfoEx($"Yubike most likely pulled out. Failed with ex={ex}");
                        }
                        catch (Exception ex) when (!ex.IsCritical(this.logger))
                        {
                            this.logger.WriteInfoEx($"Failed to get yubikey credential. ex={ex}");
                        }
                    });

                    // variable 15000 refers to 15 seconds. User has around 15 sec only to touch the key for totp code.
                    if (await Task.WhenAny(yubiKeyTotpTask, Task.Delay(15000)).ConfigureAwait(false) == yubiKeyTotpTask)
                    {
                        // Reached when the calculation finishes within 15 seconds. A failed
                        // calculation still yields null here.
                        return yubiKeytotp?.Value;
                    }

                    // On timeout the method still waits for the worker to end before leaving the
                    // using block, so the session is not disposed while CalculateCredential is
                    // using it. Whatever the worker eventually computes is dropped, and null is
                    // returned.
                    await yubiKeyTotpTask.ConfigureAwait(false);
                    this.logger.WriteWarningEx("User didn't touch the yubikey and task timed out.");
                    return null;
                }
            }
            catch (SCardException ex)
            {
                // Failures outside the worker, such as opening the session, also yield null rather
                // than propagating.
                this.logger.WriteInfoEx($"Yubike Totp failed with ex={ex}");
                return null;
            }
            catch (Exception ex) when (!ex.IsCritical(this.logger))
            {
                this.logger.WriteInfoEx($"Yubikey exception happened. ex={ex}");
                return null;
            }
        }

        /// <summary>
        /// Gets Yubikey device based on serial number.
        /// </summary>
        /// <param name="serialNumber">Actual serial number of the YubiKey device.</param>
        /// <returns>Instance of <see cref="IYubiKeyDevice"/> based on serial number.</returns>
        public IYubiKeyDevice GetYubiKeyBySerialNumber(int? serialNumber)
        {
            // A null serialNumber matches an attached key whose SerialNumber is null.
            return this.GetYubiKeyDevice(x => serialNumber == x);
        }

        public void SaveYubiKeyCredential(IYubiKeyDevice yubiKeyDevice, string issuer, string accountName, string secret)
        {
            var cred = BuildOathTotpCredential(issuer, accountName, secret);
            using (var oathSession = new OathSession(yubiKeyDevice))
            {
                this.CheckIfYubiKeyIsPasswordProtected(oathSession);
                // The secret is the only difference from the lookup credential. The 30-second,
                // 6-digit, SHA-1, touch-required settings fix how codes are computed later.
                oathSession.AddCredential(cred);
            }
        }

        public void DeleteYubiKeyCredential(int? serialNumber, string issuer, string accountName)
        {
            // A one-item list reuses the enrolled-key search. A null serial still makes a
            // non-empty list.
            var yubiKeyDevice = this.GetAttachedEnrolledYubiKey(new List<int?>() { serialNumber });
            if (yubiKeyDevice == null)
            {
                this.logger.WriteWarningEx($"YubiKey with {serialNumber} not attched to clean credential with issuer={issuer} account={accountName}.");
                return;
            }

            using (var oathSession = new OathSession(yubiKeyDevice))
            {
                // Passing false makes a password-protected key log a warning and skip the removal
                // instead of throwing.
                if (!this.CheckIfYubiKeyIsPasswordProtected(oathSession, false))
                {
                    oathSession.RemoveCredential(BuildOathTotpCredential(issuer, accountName));
                    this.logger.WriteInfoEx($"Successfully removed enrolled credential with issuer=Hidden account=Hidden from yubikey=Hidden.");
                }
            }
        }

        private static Credential BuildOathTotpCredential(string issuer, string accountName, string secret = null)
        {
            var cred = new Credential
            {
                Issuer = issuer,
                AccountName = accountName.Split('@')[0],
                Type = CredentialType.Totp,
                Period = CredentialPeriod.Period30,
                Digits = 6,
                RequiresTouch = true,
                Algorithm = HashAlgorithm.Sha1,
            };

            // A null or empty secret leaves Secret unset, which is the form used for lookups and
            // removal.
            if (!string.IsNullOrEmpty(secret))
            {
                cred.Secret = secret;
            }

            return cred;
        }

        private IYubiKeyDevice GetYubiKeyDevice(Func<int?, bool> filterCondition)
        {
            // The result is enumerated several times below. An empty result logs a warning and
            // returns null.
            var devices = YubiKeyDevice.FindByTransport(Transport.HidKeyboard);
            if (devices.Count() == 0)
            {
                this.logger.WriteWarningEx("No YubiKey device attached.");
                return null;
            }

            this.logger.WriteInfoEx($"Found {devices.Count()} YubiKey devices attached. SerialNumbers={string.Join(";", devices.Select(x => x.SerialNumber.ToString()))}");
            // Returns the first device that passes the filter, or null when none does.
            return devices.Where(x => filterCondition(x.SerialNumber)).FirstOrDefault();
        }

        private bool CheckIfYubiKeyIsPasswordProtected(OathSession oathSession, bool shouldThrowException = true)
        {
            // Returns true when the key is protected so delete can branch on it. With
            // shouldThrowException left true, the call throws instead.
            if (oathSession.IsPasswordProtected)
            {
                this.logger.WriteWarningEx("Yubikey is password-protected and is currently not supported.");
                if (shouldThrowException)
                {
                    throw new YubiKeyPasswordProtectedException();
                }

                return true;
            }

            return false;
        }
    }
}
