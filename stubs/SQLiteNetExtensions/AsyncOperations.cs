// Stand-in for the SQLiteNetExtensions.Async package (not served by NuGet here): only what the SDK calls.
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using SQLiteNetExtensions.Extensions.TextBlob;

namespace SQLiteNetExtensionsAsync.Extensions
{
    /// <summary>
    /// Reads and writes rows together with their text-blob properties.
    /// </summary>
    public static class AsyncOperations
    {
        /// <summary>
        /// Gets the row with the primary key; throws when there is none, as <see cref="SQLiteAsyncConnection.GetAsync{T}(object)"/> does.
        /// </summary>
        public static async Task<T> GetWithChildrenAsync<T>(this SQLiteAsyncConnection connection, object pk) where T : new()
        {
            var element = await connection.GetAsync<T>(pk).ConfigureAwait(false);
            TextBlobOperations.GetTextBlobChildren(element);
            return element;
        }

        public static async Task<List<T>> GetAllWithChildrenAsync<T>(this SQLiteAsyncConnection connection) where T : new()
        {
            var elements = await connection.Table<T>().ToListAsync().ConfigureAwait(false);
            elements.ForEach(element => TextBlobOperations.GetTextBlobChildren(element));
            return elements;
        }

        public static async Task InsertWithChildrenAsync(this SQLiteAsyncConnection connection, object element)
        {
            TextBlobOperations.UpdateTextBlobProperties(element);
            await connection.InsertAsync(element).ConfigureAwait(false);
        }

        public static async Task UpdateWithChildrenAsync(this SQLiteAsyncConnection connection, object element)
        {
            TextBlobOperations.UpdateTextBlobProperties(element);
            await connection.UpdateAsync(element).ConfigureAwait(false);
        }
    }
}
