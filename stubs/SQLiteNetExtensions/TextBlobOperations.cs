// Stand-in for the SQLiteNetExtensions package (not served by NuGet here): only what the SDK calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Extensions.TextBlob
{
    /// <summary>
    /// Turns a text-blob property's value into text and back.
    /// </summary>
    public interface ITextBlobSerializer
    {
        string Serialize(object element);

        object Deserialize(string text, Type type);
    }

    /// <summary>
    /// Fills and writes the properties marked with <see cref="TextBlobAttribute"/> through the
    /// serializer that was set.
    /// </summary>
    public static class TextBlobOperations
    {
        private static ITextBlobSerializer serializer;

        public static void SetTextSerializer(ITextBlobSerializer textSerializer)
        {
            serializer = textSerializer;
        }

        /// <summary>
        /// Sets each text-blob property from its text property; a null text gives a null value.
        /// </summary>
        internal static void GetTextBlobChildren(object element)
        {
            foreach (var (property, textProperty) in GetTextBlobProperties(element.GetType()))
            {
                var text = (string)textProperty.GetValue(element);
                property.SetValue(element, text == null ? null : GetSerializer().Deserialize(text, property.PropertyType));
            }
        }

        /// <summary>
        /// Writes each text-blob property into its text property; a null value gives a null text.
        /// </summary>
        internal static void UpdateTextBlobProperties(object element)
        {
            foreach (var (property, textProperty) in GetTextBlobProperties(element.GetType()))
            {
                var value = property.GetValue(element);
                textProperty.SetValue(element, value == null ? null : GetSerializer().Serialize(value));
            }
        }

        private static IEnumerable<(PropertyInfo, PropertyInfo)> GetTextBlobProperties(Type type)
        {
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = property.GetCustomAttribute<TextBlobAttribute>(true);
                if (attribute != null)
                {
                    var textProperty = type.GetProperty(attribute.TextProperty, BindingFlags.Public | BindingFlags.Instance);
                    if (textProperty == null || textProperty.PropertyType != typeof(string))
                    {
                        throw new InvalidOperationException($"Text property {attribute.TextProperty} of {type.Name} is missing or not a string.");
                    }

                    yield return (property, textProperty);
                }
            }
        }

        private static ITextBlobSerializer GetSerializer()
        {
            return serializer ?? throw new InvalidOperationException("No text-blob serializer was set.");
        }
    }
}
