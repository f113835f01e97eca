using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Okta.Devices.SDK.Serialization
{
    /// <summary>
    /// Base of the SDK's JSON objects, and the one place where data contracts are turned into JSON
    /// and back. Dictionaries are written as plain JSON objects.
    /// </summary>
    [DataContract]
    public class OktaJsonObject : IOktaJsonObject
    {
        /// <inheritdoc/>
        public byte[] Serialize()
        {
            // The runtime type is serialized, so members of derived classes are written too.
            return Serialize(this, this.GetType());
        }

        /// <inheritdoc/>
        public string SerializeToString()
        {
            return Encoding.UTF8.GetString(this.Serialize());
        }

        /// <summary>
        /// Deserializes UTF-8 JSON into an instance of <typeparamref name="T"/>.
        /// </summary>
        /// <exception cref="SerializationException">The data is not valid JSON for the type.</exception>
        public static T Deserialize<T>(byte[] data)
        {
            return (T)Deserialize(data, typeof(T));
        }

        /// <summary>
        /// Deserializes JSON read from the stream into an instance of <typeparamref name="T"/>.
        /// </summary>
        /// <exception cref="SerializationException">The data is not valid JSON for the type.</exception>
        public static T Deserialize<T>(Stream stream)
        {
            return (T)ReadObject(stream, typeof(T));
        }

        /// <summary>
        /// Deserializes UTF-8 JSON into an instance of the given type.
        /// </summary>
        /// <exception cref="SerializationException">The data is not valid JSON for the type.</exception>
        public static object Deserialize(byte[] data, Type type)
        {
            using (var stream = new MemoryStream(data))
            {
                return ReadObject(stream, type);
            }
        }

        /// <summary>
        /// Serializes the value as the given type into UTF-8 JSON.
        /// </summary>
        public static byte[] Serialize(object value, Type type)
        {
            using (var stream = new MemoryStream())
            {
                CreateSerializer(type).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        private static object ReadObject(Stream stream, Type type)
        {
            try
            {
                return CreateSerializer(type).ReadObject(stream);
            }
            catch (Exception ex) when (ex is XmlException || ex is TargetInvocationException)
            {
                // Malformed JSON is reported like any other content that does not fit the type,
                // whichever way the serializer surfaces the reader's error.
                throw new SerializationException($"Invalid JSON for {type.Name}: {(ex.InnerException ?? ex).Message}", ex);
            }
        }

        private static DataContractJsonSerializer CreateSerializer(Type type)
        {
            return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }
    }
}
