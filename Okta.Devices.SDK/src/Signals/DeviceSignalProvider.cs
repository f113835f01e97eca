/*
 * Answers server requests for device signals by mapping each signal name to a value from the
 * platform device information or the application assembly information. TryGetSignal holds the only
 * name-to-value table, and both the indexer and GetSignals go through it, so a name added there
 * becomes available to both. GetSignals builds a new DeviceSignals per call, skips a fixed set of
 * names, leaves out a null tpmPublicKeyHash, adds every other known signal even when its value is
 * null, and logs a warning for unknown names.
 */
using System;
using System.Collections.Generic;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Signals
{
    /// <summary>
    /// A utility class used to provide device signals
    /// </summary>
    public class DeviceSignalProvider : IDeviceSignalProvider
    {
        /// <summary>
        /// Names the server may request that are never sent back. The set uses the default
        /// case-sensitive comparer, so "Id" is not skipped; it reaches TryGetSignal, fails and is
        /// logged as unknown.
        /// </summary>
        private static readonly HashSet<string> KnownSignalsToSkip = new ()
        {
            "id",
            "clientInstanceId",
            "deviceAttestation",
            "deviceIntegrity",
        };

        /// <summary>
        /// Both sources are queried on each signal lookup, so this class keeps no copy of any
        /// signal value.
        /// </summary>
        private readonly IDeviceInformation deviceInformation;
        private readonly IAppAssemblyInformation appAssemblyInformation;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceSignalProvider" /> class.
        /// </summary>
        /// <param name="deviceInformation">Platform specific device information</param>
        /// <param name="appAssemblyInformation">Application runtime information</param>
        public DeviceSignalProvider(IDeviceInformation deviceInformation, IAppAssemblyInformation appAssemblyInformation)
        {
            this.deviceInformation = deviceInformation;
            this.appAssemblyInformation = appAssemblyInformation;
        }

        /// <summary>
        /// Gets the value of a known signal. Returns null for unknown signal
        /// </summary>
        /// <param name="key">Name of device signal</param>
        /// <returns>the signal value</returns>
        public object this[string key]
        {
            get
            {
                // Unknown names and known signals whose value is null both come back as null, so
                // the indexer cannot tell them apart; GetSignals is where the difference is used.
                if (!this.TryGetSignal(key, out var signal))
                {
                    return null;
                }

                return signal;
            }
        }

        /// <summary>
        /// Gets the list of device signals based on the requested signal names and the signal provided that require customPublicKeyHash
        /// </summary>
        /// <param name="signalNames">name of signals we require</param>
        /// <returns>List of device signals</returns>
        public IDeviceSignals GetSignals(IEnumerable<string> signalNames)
        {
            IDeviceSignals deviceSignals = new DeviceSignals();

            // A null request list yields an empty collection instead of throwing.
            if (signalNames == null)
            {
                return deviceSignals;
            }

            // Names are handled in request order, and a name listed twice reaches AddSignal twice.
            foreach (var signal in signalNames)
            {
                // For some signals, there is no need to send these signals,
                // Since it's a client definition.
                if (KnownSignalsToSkip.Contains(signal))
                {
                    continue;
                }

                if (this.TryGetSignal(signal, out var value))
                {
                    // Only tpmPublicKeyHash is dropped when null: with no hardware key hash it is
                    // left out entirely, while a null serialNumber is still added with a null
                    // value. TryGetSignal matches names case-sensitively, so the ignore-case check
                    // only ever sees the exact spelling.
                    if (value != null || !signal.Equals("tpmPublicKeyHash", StringComparison.OrdinalIgnoreCase))
                    {
                        deviceSignals.AddSignal(signal, value);
                    }
                }
                else
                {
                    // Signal not recognized by client.
                    OktaAuthenticator.Logger.WriteWarningEx($"Server requested unknown signal {signal}.");
                }
            }

            return deviceSignals;
        }

        /// <summary>
        /// Only the default case returns false; every listed name returns true even when its value
        /// is null. The string switch is case-sensitive, and a null name also falls to default.
        /// </summary>
        private bool TryGetSignal(string name, out object signal)
        {
            switch (name)
            {
                case "displayName":
                    // The device name is passed through RemoveHtmlTagsFromString before being
                    // returned; the other device fields go out as stored.
                    signal = this.deviceInformation.DeviceName.RemoveHtmlTagsFromString();
                    return true;
                case "platform":
                    signal = this.deviceInformation.Platform;
                    return true;
                case "osVersion":
                    signal = this.deviceInformation.OsVersion;
                    return true;
                case "manufacturer":
                    signal = this.deviceInformation.Manufacturer;
                    return true;
                case "model":
                    signal = this.deviceInformation.Model;
                    return true;
                case "serialNumber":
                    signal = this.deviceInformation.SerialNumber;
                    return true;
                case "udid":
                    signal = this.deviceInformation.Udid;
                    return true;
                case "imei":
                    signal = this.deviceInformation.Imei;
                    return true;
                case "meid":
                    signal = this.deviceInformation.Meid;
                    return true;
                case "sid":
                    signal = this.deviceInformation.Sid;
                    return true;
                case "tpmPublicKeyHash":
                    signal = this.deviceInformation.HardwareKeyHash;
                    return true;
                case "domain":
                    signal = this.deviceInformation.Domain;
                    return true;
                case "screenLockType":
                    signal = this.deviceInformation.ScreenLockType;
                    return true;
                case "rootPrivileges":
                    signal = this.deviceInformation.RootPrivileges;
                    return true;
                case "fullDiskEncryption":
                    signal = this.deviceInformation.FullDiskEncryption;
                    return true;
                case "diskEncryptionType":
                    signal = this.deviceInformation.DiskEncryptionType;
                    return true;
                case "secureHardwarePresent":
                    signal = this.deviceInformation.SecureHardwarePresent;
                    return true;
                case "clientInstanceBundleId":
                    signal = this.appAssemblyInformation.ApplicationName;
                    return true;
                case "clientInstanceVersion":
                    // The version is turned into a string here, whereas the other values keep
                    // their own type.
                    signal = this.appAssemblyInformation.ApplicationVersion.ToString();
                    return true;
                case "clientInstanceDeviceSdkVersion":
                    // Kit name and version are joined with one space, so a name N with version 2.1
                    // gives "N 2.1".
                    signal = $"{this.appAssemblyInformation.DevelopmentKitName} {this.appAssemblyInformation.DevelopmentKitVersion}";
                    return true;
                default:
                    signal = null;
                    return false;
            }
        }
    }
}
