using Okta.Devices.SDK.Credentials;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Okta.Devices.SDK.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Okta.Devices.SDK.Extensions
{
    public static class StorageExtensions
    {
        /// <summary>
        /// Set by SerializeAndEncrypt. If no encryption has run in this process yet, decryption
        /// learns it from the IV of a throwaway encryption of empty data.
        /// </summary>
        private static int ivLength;
        private const char TypeDelimiter = '|';

        internal static T DeserializeAndDecrypt<T>(this string value, IEncryptionManager encryptionManager) where T : new()
        {
            var valueBytes = Convert.FromBase64String(value);
            if (ivLength == 0)
            {
                var (_, probeIv) = encryptionManager.EncryptData(new byte[0]);
                ivLength = probeIv.Length;
            }
            // Blob layout is IV followed by ciphertext, Base64-encoded. The IV length must match
            // the one used when encrypting.
            var iv = valueBytes.Take(ivLength).ToArray();
            var encData = valueBytes.Skip(ivLength).ToArray();
            var decData = encryptionManager.DecryptData(encData, iv);
            var knownTypes = GetKnownTypesForType<T>();
            using (var ms = new MemoryStream(decData))
            {
                var ser = new DataContractJsonSerializer(typeof(T), knownTypes);
                return (T)ser.ReadObject(ms);
            }
        }

        internal static string SerializeAndEncrypt<T>(this T obj, IEncryptionManager encryptionManager) where T : new()
        {
            var knownTypes = GetKnownTypesForType<T>();


            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(T), knownTypes);
                ser.WriteObject(ms, obj);
                var rawBytes = ms.ToArray();
                var (encData, iv) = encryptionManager.EncryptData(rawBytes);
                // The IV goes in front of the ciphertext, so "iv‖data" is what
                // DeserializeAndDecrypt splits again.
                ivLength = iv.Length;
                return Convert.ToBase64String(iv.Concat(encData).ToArray());
            }
        }

        /// <summary>
        /// Deserializes the text into an object of the given type, uses type information in the text if the <see cref="type"/>
        /// provided is an interface.  The differentiation is required for serializing custom interface implementations
        /// properly. Ex. the <see cref="KeyStoreCredentialIdentifier"/> implementation should be serialized
        /// as an <see cref="IDeviceCredentialIdentifier"/> but should be deserialized as a <see cref="KeyStoreCredentialIdentifier"/>
        /// </summary>
        /// <param name="text">The text to deserialize.</param>
        /// <param name="type">The object type.</param>
        /// <returns>The deserialized object</returns>
        internal static object Deserialize(this string text, Type type)
        {
            // Format is either "base64" or "TypeFullName|base64". The type name never holds '|',
            // and Base64 has no '|' either.
            var info = text.Split(TypeDelimiter);
            var raw = info[0];
            var desType = type;
            // Only interfaces listed by name carry a type prefix. For other types, info[0] is the
            // whole Base64 payload.
            if (type.IsInterface && StoredInterfaceImplementations.Contains(type.Name))
            {
                // then we need to differentiate the actual deserialization type based on the saved type
                if (info.Length != 2)
                {
                    throw new ArgumentException($"Unable to deserialize the interface type {type.Name}");
                }

                // Type.GetType with a full name and no assembly finds only types in the calling
                // assembly or mscorlib.
                desType = Type.GetType(info[0]);

                if (desType == null)
                {
                    throw new ArgumentException($"Unable to deserialize the interface type {type.Name}, unknown serialized type {info[0]}");
                }

                if (!type.IsAssignableFrom(desType))
                {
                    throw new ArgumentException($"Serialized type {desType} is not assignable to the given deserialized type {type}");
                }

                // The type from the stored text must pass both checks, fit the requested interface
                // and be on the allow-list, before the serializer sees it.
                if (!AllowedBlobDeserializationTypes.Any(allowedType => desType == allowedType))
                {
                    throw new ArgumentException($"Serialized type {desType} is not an allowed/trusted type.");
                }

                raw = info[1];
            }

            // Known types come from the requested type, not the resolved one.
            var knownTypes = GetKnownTypesForType(type);
            var rawBytes = Convert.FromBase64String(raw);

            using (var ms = new MemoryStream(rawBytes))
            {
                var ser = new DataContractJsonSerializer(desType, knownTypes);
                return ser.ReadObject(ms);
            }
        }

        /// <summary>
        /// Serializes the given object into a serialized text blob. If the given instance is a known interface type that needs
        /// to be serialized as an interface but will have more information needed while deserializing, serializes with the type
        /// included (ex. to serialialize a <see cref="KeyStoreCredentialIdentifier"/> as a <see cref="IDeviceCredentialIdentifier"/> and still know what it should be deserialized as).
        /// </summary>
        /// <param name="data">The data to be serialized</param>
        /// <returns>The text blob of the serialized object.</returns>
        internal static string Serialize(this object data)
        {
            var desType = data.GetType();
            var knownTypes = GetKnownTypesForType(desType);

            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(desType, knownTypes);
                ser.WriteObject(ms, data);
                var rawBytes = ms.ToArray();

                var rawString = string.Empty;
                // Only the first interface the type reports is checked, so a type that also
                // implements a listed interface further down gets no prefix.
                var interfaceType = desType.GetInterfaces().FirstOrDefault();
                if (interfaceType != null && StoredInterfaceImplementations.Contains(interfaceType.Name))
                {

                    rawString = $"{desType.FullName}{TypeDelimiter}{Convert.ToBase64String(rawBytes)}";
                }
                else
                {
                    rawString = Convert.ToBase64String(rawBytes);
                }

                return rawString;
            }
        }

        /// <summary>
        /// Maps a declared type to the concrete types the serializer must be told about. The lookup
        /// also tries the interfaces the type implements (GetInterfaces returns them in no set order).
        /// </summary>
        public static Dictionary<Type, List<Type>> KnownTypesSerialization = new Dictionary<Type, List<Type>>
        {
            {
                typeof(IAuthenticatorVerificationMethod), new List<Type>
                {
                        typeof(KeyStoreCredentialIdentifier)
                }
            },
            {
                typeof(IOrganizationInformation), new List<Type>
                {
                        typeof(KeyStoreCredentialIdentifier)
                }
            },
            {
                typeof(IDictionary<VerificationCredentialType, IDeviceCredentialIdentifier>), new List<Type>
                {
                        typeof(KeyStoreCredentialIdentifier)
                }
            }
        };

        private static List<Type> GetKnownTypesForType<TInterface>()
        {
            return GetKnownTypesForType(typeof(TInterface));
        }

        private static List<Type> GetKnownTypesForType(Type type)
        {
            if (!KnownTypesSerialization.TryGetValue(type, out var knownTypes))
            {
                var currentType = type.GetInterfaces().FirstOrDefault(KnownTypesSerialization.ContainsKey);
                if (currentType != null)
                {
                    KnownTypesSerialization.TryGetValue(currentType, out knownTypes);
                }
            }

            // An unmapped type gets an empty list, not null.
            return knownTypes ?? new List<Type>();
        }

        /// <summary>
        /// Interfaces that should have the implmentation types included in their serial format.
        /// </summary>
        private static readonly HashSet<string> StoredInterfaceImplementations = new HashSet<string>
        {
            typeof(IDeviceCredentialIdentifier).Name
        };

        /// <summary>
        /// Allowed Accepted for deserialization. We choose to use our blob types to determine what to deserializa (rather than storing the name of the assembly with class).
        /// We do not wish to support deserialization of any nonsdk defined type.
        /// </summary>
        private static readonly HashSet<Type> AllowedBlobDeserializationTypes = new HashSet<Type>
        {
            typeof(KeyStoreCredentialIdentifier)
        };
    }

}
