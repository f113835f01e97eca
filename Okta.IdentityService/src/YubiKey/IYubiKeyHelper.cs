using System.Collections.Generic;
using System.Threading.Tasks;
using Yubico.YubiKey;

namespace Okta.IdentityService.YubiKey
{
    /// <summary>
    /// Interface Class for managing a YubiKey using Yubico.YubiKey packages.
    /// </summary>
    internal interface IYubiKeyHelper
    {
        /// <summary>
        /// This method returns an all YubiKeys, regardless of their enrollment status.
        /// </summary>
        /// <returns>IEnumerable(IYubiKeyDevice) of all YubiKeys</returns>
        /// <see cref="GetAttachedEnrolledYubiKey(IEnumerable{int?})"/>
        IEnumerable<IYubiKeyDevice> GetAllYubiKeys();

        /// <summary>
        /// This method returns a YubiKey whose Serial number matches one in a provided list. The list would most likely have been collected from the FIDO store.
        /// </summary>
        /// <param name="listOfEnrolledSerialNumbers"></param>
        /// <returns>A YubiKeyDevice or null.</returns>
        IYubiKeyDevice GetAttachedEnrolledYubiKey(IEnumerable<int?> listOfEnrolledSerialNumbers);

        /// <summary>
        /// This method will search through all connected YubiKeys and will return the device that has the specified Serial number.
        /// </summary>
        /// <param name="serialNumber">YubiKey serial number</param>
        /// <returns>A YubiKeyDevice().</returns>
        IYubiKeyDevice GetYubiKeyBySerialNumber(int? serialNumber);

        /// <summary>
        /// Returns a TOTP for a specified YubiKey and issuer/account name.
        /// </summary>
        /// <param name="yubiKeyDevice">The YubiKey device for TOTP code calculation</param>
        /// <param name="issuer">The issuer of the account</param>
        /// <param name="accountName">Username or account name</param>
        /// <returns>TOTP code as a string.</returns>
        Task<string> GetTotpAsync(IYubiKeyDevice yubiKeyDevice, string issuer, string accountName);

        /// <summary>
        /// Saves a credential to a specific YubiKey.
        /// </summary>
        /// <param name="yubiKeyDevice">YubiKey to save context to.</param>
        /// <param name="issuer">Issuer of the Account</param>
        /// <param name="accountName">Account name (Username)</param>
        /// <param name="secret">Credential (TOTP token)</param>
        void SaveYubiKeyCredential(IYubiKeyDevice yubiKeyDevice, string issuer, string accountName, string secret);

        /// <summary>
        /// This method deletes a matching YubiKey TOTP record (by Issuer and AccountName, or SerialNumber) from from the local FIDO store.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="issuer"></param>
        /// <param name="accountName"></param>
        void DeleteYubiKeyCredential(int? serialNumber, string issuer, string accountName);
    }
}
