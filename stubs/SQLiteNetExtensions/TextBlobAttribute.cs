// Stand-in for the SQLiteNetExtensions package (not served by NuGet here): only what the SDK calls.
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    /// <summary>
    /// Marks an object property that is stored as text in another (string) property. sqlite-net
    /// ignores the marked property itself, since it derives from <see cref="IgnoreAttribute"/>.
    /// </summary>
    public class TextBlobAttribute : IgnoreAttribute
    {
        public TextBlobAttribute(string textProperty)
        {
            this.TextProperty = textProperty;
        }

        /// <summary>
        /// Gets the name of the string property that holds the serialized value.
        /// </summary>
        public string TextProperty { get; }
    }
}
