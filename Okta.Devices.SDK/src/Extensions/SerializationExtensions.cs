/*
 * Maps enum members to the strings in their EnumMember attributes and back, and DateTime values to
 * and from whole Unix seconds. Both enum directions read attributes through GetEnumMemberValue and
 * store results in concurrent caches keyed by enum type plus name or string, so repeated lookups
 * skip reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Okta.Devices.SDK.Extensions
{
    public static class SerializationExtensions
    {
        /// <summary>
        /// Every serialized name is stored here, including upper-cased fallbacks.
        /// DeserializationCache keeps only successful matches, so an unmatched string rescans the
        /// members on each call.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type Type, string Name), string> SerializationCache = new ConcurrentDictionary<(Type, string), string>();
        private static readonly ConcurrentDictionary<(Type Type, string Name), string> DeserializationCache = new ConcurrentDictionary<(Type, string), string>();

        public static string JsonSerialize<TEnum>(this TEnum value)
            where TEnum : Enum
        {
            return JsonSerializeEnum(value, typeof(TEnum));
        }

        public static TEnum JsonDeserialize<TEnum>(this string value)
            where TEnum : struct
        {
            // Null, empty or whitespace input yields the enum's zero value. So does any string
            // that no member's EnumMember value equals exactly, compared ordinally and
            // case-sensitively.
            if (string.IsNullOrWhiteSpace(value))
            {
                return default(TEnum);
            }

            Type type = typeof(TEnum);
            if (!DeserializationCache.TryGetValue((type, value), out string name))
            {
                foreach (string enumName in Enum.GetNames(type))
                {
                    if (GetEnumMemberValue(type, enumName, out string valueName) &&
                        value.Equals(valueName, StringComparison.Ordinal))
                    {
                        name = enumName;
                        DeserializationCache[(type, value)] = enumName;
                        break;
                    }
                }
            }

            return string.IsNullOrEmpty(name)
                ? default(TEnum)
                : (TEnum)Enum.Parse(type, name);
        }

        public static long JsonSerialize(this DateTime value)
        {
            // A Utc DateTime converts directly. Local or Unspecified kinds are read as local time,
            // so the local offset shifts the result. Fractions of a second are dropped.
            return new DateTimeOffset(value).ToUnixTimeSeconds();
        }

        public static DateTime JsonDeserializeAsUnixTime(this long value)
        {
            return DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
        }

        internal static string JsonSerializeEnum(this object value, Type enumType)
        {
            // GetName returns null for values with no defined member, so undefined enum values
            // serialize as null.
            string name = Enum.GetName(enumType, value);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!SerializationCache.TryGetValue((enumType, name), out string valueName))
            {
                if (!GetEnumMemberValue(enumType, name, out valueName))
                {
                    // Without an EnumMember attribute the member name is upper-cased, e.g. Push
                    // becomes PUSH. JsonDeserialize does not accept these fallback strings.
                    valueName = name.ToUpperInvariant();
                }

                SerializationCache[(enumType, name)] = valueName;
            }

            return valueName;
        }

        private static bool GetEnumMemberValue(Type type, string name, out string valueName)
        {
            valueName = null;
            object[] memberAttributes = type.GetField(name)
                .GetCustomAttributes(typeof(EnumMemberAttribute), true);
            if (memberAttributes == null || memberAttributes.Length == 0)
            {
                return false;
            }

            valueName = memberAttributes.Cast<EnumMemberAttribute>().Single().Value;
            return true;
        }
    }
}
