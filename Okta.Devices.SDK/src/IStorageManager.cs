using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// Storage manager to be used by Okta Authenticator SDK.
    /// </summary>
    public interface IStorageManager
    {
        /// <summary>
        /// Occurs when data stored in the storage manager has been updated.
        /// </summary>
        event Action<StoreChangeType, IList> OnStoreDataUpdated;

        /// <summary>
        /// Gets the absolute path to the storage folder managed by this instance.
        /// </summary>
        string StoragePath { get; }

        /// <summary>
        /// Creates a store for the data type encapsulated by T.
        /// </summary>
        /// <typeparam name="T">The type definition for the object to create a store.</typeparam>
        /// <returns>A boolean value indicating success.</returns>
        Task<bool> CreateTypeAsync<T>() where T : new();

        /// <summary>
        /// Removes all data associated with the given type.
        /// </summary>
        /// <typeparam name="T">The type to be removed from store.</typeparam>
        /// <returns>A boolean value indicating success.</returns>
        Task<bool> RemoveTypeAsync<T>() where T : new();

        /// <summary>
        /// Determines whether the data store contains an object of the given type and key or not.
        /// </summary>
        /// <typeparam name="T">The type of the object to look for in storage.</typeparam>
        /// <param name="key">The identifier of the object to look for within store.</param>
        /// <returns>True if the storage exists and contains the object of the given tye and id; otherwise returns false.</returns>
        Task<bool> HasDataAsync<T>(string key) where T : new();

        /// <summary>
        /// Queries the store for an object with the given function and id. Returns default if not found.
        /// </summary>
        /// <typeparam name="T">The type of the object to look for within store.</typeparam>
        /// <param name="key">The identifier of the object to look for within store.</param>
        /// <returns>The object matching requested type and id.</returns>
        Task<T> GetDataAsync<T>(string key) where T : new();

        /// <summary>
        /// Queries the store for an object with the given type. Returns default if not found.
        /// </summary>
        /// <typeparam name="T">The type of the object to look for.</typeparam>
        /// <param name="key">The value of the key to get the data for.</param>
        /// <returns>The object matching requested type and id.</returns>
        Task<T> TryGetDataAsync<T>(string key) where T : new();

        /// <summary>
        /// Add or update the record for the given type and id.
        /// </summary>
        /// <typeparam name="T">The type of the data to add/update.</typeparam>
        /// <param name="key">The identifier for the data to add or update a record store of.</param>
        /// <param name="data">The data objects to add or update.</param>
        /// <returns>A boolean value indicating success.</returns>
        Task<bool> PutDataAsync<T>(string key, T data) where T : new();

        /// <summary>
        /// Removes the record for the given type and id pair from the store.
        /// </summary>
        /// <typeparam name="T">The type of the record object.</typeparam>
        /// <param name="key">The identifier for the data to remove.</param>
        /// <returns>A boolean value indicating success.</returns>
        Task<bool> RemoveDataAsync<T>(string key) where T : new();

        /// <summary>
        /// Get all records of the type in the store.
        /// </summary>
        /// <typeparam name="T">The type of the records to get.</typeparam>
        /// <returns>A list of objects of the given type.</returns>
        Task<List<T>> GetAllAsync<T>() where T : new();
    }
}
