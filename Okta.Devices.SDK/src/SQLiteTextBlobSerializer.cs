/*
 * Converts objects to and from text for the SQLite extension's text blob columns, using the SDK's
 * Serialize and Deserialize extension methods.
 */
using System;
using Okta.Devices.SDK.Extensions;
using SQLiteNetExtensions.Extensions.TextBlob;

namespace Okta.Devices.SDK
{
    public class SQLiteTextBlobSerializer : ITextBlobSerializer
    {
        public object Deserialize(string text, Type type)
        {
            if (type == null || string.IsNullOrWhiteSpace(text))
            {
                // Blank or whitespace text is rejected, so an empty column value throws instead of
                // yielding null.
                throw new ArgumentException("Provided invalid arguments for deserialization");
            }
            return text.Deserialize(type);
        }

        public string Serialize(object element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            return element.Serialize();
        }
    }
}
