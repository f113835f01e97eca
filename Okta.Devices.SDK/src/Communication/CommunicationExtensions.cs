using System;
using System.Formats.Cbor;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.Threading;
using Okta.Devices.SDK.Communication.Cbor;
using Okta.Devices.SDK.Communication.Cbor.InvalidModels;

namespace Okta.Devices.SDK.Communication
{
    /// <summary>
    /// Contains extensions for sending and receiving CBOR messages over communication channel.
    /// </summary>
    public static class CommunicationExtensions
    {
        /// <summary>
        /// Header placed in front of the 64 raw key bytes in the blob format, giving 8 + 64 = 72
        /// bytes in all.
        /// </summary>
        private static readonly byte[] ECDHPublicKeyBlobPrefix = new byte[]
        {
            0x45, 0x43, 0x4b, 0x31, // Magic word in ASCII representation.
            0x20, 0x00, 0x00, 0x00, // Length of the key in bytes (32).
        };

        /// <summary>
        /// Fixed encoding header that must precede the 64 key bytes in the ASN1 form; compared byte
        /// for byte on input.
        /// </summary>
        private static readonly byte[] ECDHASN1PublicKeyPrefix = new byte[]
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86,
            0x48, 0xce, 0x3d, 0x02, 0x01, 0x06, 0x08, 0x2a,
            0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03,
            0x42, 0x00, 0x04
        };

        /// <summary>
        /// The 27-byte prefix plus 64 key bytes gives 91; any other input length is rejected.
        /// </summary>
        private const int ECDHASN1PublicKeyLength = 91;

        /// <summary>
        /// Converts a supported type of CBOR model to bytes.
        /// </summary>
        /// <param name="data">The cbor model to serialize.</param>
        /// <returns>The cbor representation of model.</returns>
        /// <exception cref="ArgumentNullException">Thrown if data is null.</exception>
        /// <exception cref="NotSupportedException">Thrown if data type is not supported.</exception>
        public static byte[] Serialize(this ICborModel data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Each call starts a fresh writer, so exactly one top-level item is encoded per
            // message.
            var writer = new CborWriter();
            writer.WriteData(data);
            return writer.Encode();
        }

        /// <summary>
        /// Deserialize cbor representation to a cbor model.
        /// </summary>
        /// <typeparam name="TCborModel">The model type to attempt to generate from the serialized data.</typeparam>
        /// <param name="data">The serialized CBOR model.</param>
        /// <returns>The cbor model instance.</returns>
        public static TCborModel Deserialize<TCborModel>(this byte[] data) where TCborModel : class, ICborModel
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var reader = new CborReader(data);
            // The cast throws InvalidCastException if the first key picks a model of another type,
            // and yields null for an empty map.
            return (TCborModel)reader.ReadData();
        }

        /// <summary>
        /// Reads a cbor message from the channel.
        /// </summary>
        /// <typeparam name="TCborModel">The model type contained within the cbor message.</typeparam>
        /// <param name="channel">A communication channel to read from.</param>
        /// <param name="cancellationToken">The cancellation token to cancel read operation.</param>
        /// <returns>A cbor message from the channel.</returns>
        /// <exception cref="ArgumentNullException">Thrown if channel is null.</exception>
        /// <exception cref="NotSupportedException">Thrown if data type is not supported.</exception>
        /// <exception cref="TimeoutException">Thrown if timeout expired during read operation.</exception>
        public static async Task<TCborModel> Read<TCborModel>(this IChannel channel, CancellationToken cancellationToken) where TCborModel : class, ICborModel
        {
            var data = await channel.Read(cancellationToken).ConfigureAwait(false);
            // No null check on channel here; a null channel fails on the call above rather than
            // with ArgumentNullException.
            return data.Deserialize<TCborModel>();
        }

        /// <summary>
        /// Writes a cbor message to a channel.
        /// </summary>
        /// <param name="channel">A communication channel to write to.</param>
        /// <param name="data">The model contained within the cbor message.</param>
        /// <exception cref="ArgumentNullException">Thrown if channel is null.</exception>
        /// <exception cref="NotSupportedException">Thrown if data type is not supported.</exception>
        public static async Task Write(this IChannel channel, ICborModel data)
        {
            var bytes = data.Serialize();
            await channel.Write(bytes).ConfigureAwait(false);
        }

        /// <summary>
        /// Converts ASN1 public key to ECDH public key blob format.
        /// </summary>
        /// <param name="ecdhASN1PublicKey">ECDH ASN1 public key to be converted.</param>
        /// <returns>ECDH public key bytes in blob format.</returns>
        public static byte[] ConvertToECDHPublicKeyBlob(this byte[] ecdhASN1PublicKey)
        {
            if (ecdhASN1PublicKey == null)
            {
                throw new ArgumentNullException(nameof(ecdhASN1PublicKey));
            }

            // Both the length and the header are checked, so the 64 bytes copied below always
            // follow a known prefix.
            if (ecdhASN1PublicKey.Length != ECDHASN1PublicKeyLength
                || !ecdhASN1PublicKey.Take(ECDHASN1PublicKeyPrefix.Length).SequenceEqual(ECDHASN1PublicKeyPrefix))
            {
                throw new ArgumentException("Invalid key.", nameof(ecdhASN1PublicKey));
            }

            var result = new byte[ECDHPublicKeyBlobPrefix.Length + 64];
            Buffer.BlockCopy(ECDHPublicKeyBlobPrefix, 0, result, 0, ECDHPublicKeyBlobPrefix.Length);
            // Skips the 27-byte ASN1 header and copies only the 64 key bytes after the 8-byte blob
            // header.
            Buffer.BlockCopy(ecdhASN1PublicKey, ECDHASN1PublicKeyPrefix.Length, result, ECDHPublicKeyBlobPrefix.Length, 64);

            return result;
        }

        /// <summary>
        /// Converts ECDH public key blob format to ASN1 format.
        /// </summary>
        /// <param name="ecdhPublicKeyBlob">ECDH public key bytes in blob format.</param>
        /// <returns>ECDH public key bytes in ASN1 format.</returns>
        public static byte[] ConvertToECDHASN1PublicKey(this byte[] ecdhPublicKeyBlob)
        {
            if (ecdhPublicKeyBlob == null)
            {
                throw new ArgumentNullException(nameof(ecdhPublicKeyBlob));
            }

            // The output is always 91 bytes; the input length is not checked, so anything other
            // than a 72-byte blob makes the copy below throw.
            var result = new byte[ECDHASN1PublicKeyLength];
            Buffer.BlockCopy(ECDHASN1PublicKeyPrefix, 0, result, 0, ECDHASN1PublicKeyPrefix.Length);
            // Drops the 8-byte blob header; a 72-byte blob yields 64 key bytes after the 27-byte
            // prefix.
            Buffer.BlockCopy(ecdhPublicKeyBlob, 8, result, ECDHASN1PublicKeyPrefix.Length, (ecdhPublicKeyBlob.Length - 8));

            return result;
        }

        /// <summary>
        /// Only these CLR types can be written; any other value type in a model's MapEntries makes
        /// serialization throw.
        /// </summary>
        private static void WriteData(this CborWriter writer, object data)
        {
            // Null must be matched explicitly, because the default branch calls GetType and would
            // fail on null.
            switch (data)
            {
                case string strData:
                    writer.WriteTextString(strData);
                    break;
                case ICborModel modelData:
                    writer.WriteMap(modelData);
                    break;
                case null:
                    writer.WriteNull();
                    break;
                case byte[] bytesData:
                    writer.WriteByteString(bytesData);
                    break;
                case bool boolData:
                    writer.WriteBoolean(boolData);
                    break;
                case int intData:
                    writer.WriteInt32(intData);
                    break;
                case uint uIntData:
                    writer.WriteUInt32(uIntData);
                    break;
                default:
                    throw new NotSupportedException($"Data type {data.GetType()} is not supported.");
            }
        }

        /// <summary>
        /// Mirrors WriteData, but every non-negative integer comes back as uint and every negative
        /// one as int; a value written as a non-negative int is read back as uint.
        /// </summary>
        private static object ReadData(this CborReader reader)
        {
            var state = reader.PeekState();
            switch (state)
            {
                case CborReaderState.TextString:
                    return reader.ReadTextString();
                case CborReaderState.StartMap:
                    return reader.ReadMap();
                case CborReaderState.Null:
                    reader.ReadNull();
                    return null;
                case CborReaderState.ByteString:
                    return reader.ReadByteString();
                case CborReaderState.Boolean:
                    return reader.ReadBoolean();
                case CborReaderState.UnsignedInteger:
                    // Values beyond the 32-bit range make the reader throw instead of being
                    // truncated.
                    return reader.ReadUInt32();
                case CborReaderState.NegativeInteger:
                    return reader.ReadInt32();
                default:
                    throw new NotSupportedException($"Data type {state} is not supported.");
            }
        }

        /// <summary>
        /// Every entry is written, including null placeholders, so a model always serializes with
        /// its full key set.
        /// </summary>
        private static void WriteMap(this CborWriter cborWriter, ICborModel data)
        {
            cborWriter.WriteStartMap(data.MapEntries.Count);
            foreach (var item in data.MapEntries)
            {
                cborWriter.WriteTextString(item.Key);
                cborWriter.WriteData(item.Value);
            }

            cborWriter.WriteEndMap();
        }

        /// <summary>
        /// Keys must be text strings; any other key type makes ReadTextString throw.
        /// </summary>
        private static ICborModel ReadMap(this CborReader cborReader)
        {
            cborReader.ReadStartMap();
            var state = cborReader.PeekState();
            ICborModel model = null;
            // Finished is also checked, so a truncated map leaves the loop and then fails in
            // ReadEndMap.
            while (state != CborReaderState.EndMap && state != CborReaderState.Finished)
            {
                var key = cborReader.ReadTextString();
                // The model type is chosen from the first key only; later keys are stored even if
                // that model does not declare them.
                model ??= key.GetCborModel();
                var value = cborReader.ReadData();
                if (value is null)
                {
                    model.MapEntries[key] = null;
                }
                else
                {
                    // The value is converted to its own runtime type, so it is stored with the
                    // type the reader produced.
                    model.MapEntries[key] = Convert.ChangeType(value, value.GetType(), CultureInfo.InvariantCulture);
                }

                state = cborReader.PeekState();
            }

            cborReader.ReadEndMap();
            return model;
        }

        /// <summary>
        /// The first set that contains the key wins, so the order of these checks decides which
        /// model is built when key names overlap.
        /// </summary>
        private static ICborModel GetCborModel(this string key)
        {
            if (CborBootstrapEnrollmentGrant.Keys.Contains(key))
            {
                return new CborBootstrapEnrollmentGrant();
            }
            else if (CborBootstrapHandshakeVerification.Keys.Contains(key))
            {
                return new CborBootstrapHandshakeVerification();
            }
            else if (CborPublicKey.Keys.Contains(key))
            {
                return new CborPublicKey();
            }
            else if (CborSalt.Keys.Contains(key))
            {
                return new CborSalt();
            }
            else if (CborUser.Keys.Contains(key))
            {
                return new CborUser();
            }
            else if (CborSaltWithInvalidKey.Keys.Contains(key))
            {
                return new CborSaltWithInvalidKey(useInvalidKeys: false);
            }
            else if (CborPublicKeyWithInvalidKey.Keys.Contains(key))
            {
                return new CborPublicKeyWithInvalidKey(useInvalidKeys: false);
            }
            else if (CborBootstrapEnrollmentGrantWithInvalidKeys.Keys.Contains(key))
            {
                return new CborBootstrapEnrollmentGrantWithInvalidKeys(false);
            }
            else if (CborBootstrapHandshakeVerificationWithInvalidKey.Keys.Contains(key))
            {
                return new CborBootstrapHandshakeVerificationWithInvalidKey(false);
            }
            else if (CborUserWithInvalidKeys.Keys.Contains(key))
            {
                return new CborUserWithInvalidKeys(false);
            }
            else
            {
                // Also reached for an unknown first key, so one unrecognised key rejects the whole
                // message.
                throw new NotSupportedException($"Could not find model for key {key}.");
            }
        }
    }
}
