/*
 * Persists typed records in a SQLite file, one table per record type, looked up by string primary
 * keys, and raises OnStoreDataUpdated after writes and deletes that change rows. The constructor
 * opens a single connection and installs the text-blob serializer that the child-relationship
 * extensions use. Table names come from a static per-type cache shared by all instances. The
 * per-instance migrationMap records which tables have already been created or migrated on this
 * connection, so later reads and writes skip that step. Removing a type deletes its rows but
 * leaves the table in place.
 */
using SQLite;
using SQLiteNetExtensions.Extensions.TextBlob;
using SQLiteNetExtensionsAsync.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using static Okta.Devices.SDK.Extensions.LoggerExtensions;
using static Okta.Devices.SDK.Extensions.ValidationExtensions;

namespace Okta.Devices.SDK
{
    public class SQLiteStorageManager : IStorageManager, IDisposable
    {
        /// <summary>
        /// The only connection, opened in the constructor and closed by Dispose; every operation
        /// goes through it.
        /// </summary>
        private readonly SQLiteAsyncConnection dbConnection;

        // Assume that table is migrated if marked true
        private Dictionary<string, bool> migrationMap = new Dictionary<string, bool>();

        /// <summary>
        /// Guards Dispose(bool) so that the connection is closed only on the first call.
        /// </summary>
        private bool disposedValue;

        #region Constructors
        /// <summary>
        /// Passing a null secret makes InitializeDBConnection take the unencrypted branch.
        /// </summary>
        public SQLiteStorageManager(string storeDirectory, string storeName) : this(storeDirectory, storeName, encryptionSecret: null)
        {
        }

        public SQLiteStorageManager(string storeDirectory, string storeName, byte[] encryptionSecret)
        {
            dbConnection = InitializeDBConnection(storeDirectory, storeName, encryptionSecret);
            // SetTextSerializer is a static setting of the extensions library, so each
            // construction replaces the serializer for the whole process.
            TextBlobOperations.SetTextSerializer(new SQLiteTextBlobSerializer());
        }
        #endregion

        #region Members
        /// <summary>
        /// Carries the change kind and the affected records: a one-item list for single-record
        /// changes, or every deleted record for RemoveTypeAsync. Handlers run synchronously before
        /// the calling method returns.
        /// </summary>
        public event Action<StoreChangeType, IList> OnStoreDataUpdated;

        public string StoragePath => dbConnection.DatabasePath;
        public void Dispose()
        {
            Dispose(true);
            // we are saying that we should not call the finilizer as the we have done clean up so no need of finilizer
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Always runs CreateTableAsync and then marks the table in migrationMap, even when the
        /// result is neither Created nor Migrated, in which case it returns false.
        /// </summary>
        public async Task<bool> CreateTypeAsync<T>() where T : new()
        {
            var tableName = GetTableName<T>();
            OktaAuthenticator.Logger.WriteDebugEx($"Creating a table of type {tableName}...");

            var result = await dbConnection.CreateTableAsync<T>(CreateFlags.None).ConfigureAwait(false);
            migrationMap[tableName] = true;
            OktaAuthenticator.Logger.WriteDebugEx($"Table of type {tableName} creation result: {result}");
            return result == CreateTableResult.Created || result == CreateTableResult.Migrated;
        }

        /// <summary>
        /// A missing table counts as success and raises no event. Rows are read before the delete
        /// so that the event can carry them.
        /// </summary>
        public async Task<bool> RemoveTypeAsync<T>() where T : new()
        {
            if (!await TypeExistsAsync<T>().ConfigureAwait(false))
            {
                return true;
            }

            var tableName = GetTableName<T>();
            OktaAuthenticator.Logger.WriteDebugEx($"Deleting the table of type {tableName}...");
            var list = await GetAllAsync<T>().ConfigureAwait(false);
            var result = await dbConnection.DeleteAllAsync<T>().ConfigureAwait(false);
            // For example, 3 rows read and 3 deleted gives true; 3 read and 4 deleted, if a row
            // was added in between, gives false and no event.
            var success = list.Count == result;
            OktaAuthenticator.Logger.WriteDebugEx($"Table data of type {tableName} deleted: {success}");
            if (success && list.Count > 0)
            {
                OnStoreDataUpdated?.Invoke(StoreChangeType.Deleted, list);
            }
            return success;
        }

        /// <summary>
        /// GetTableInfoAsync lists the table's columns, so an empty list means the table does not
        /// exist; this check never creates it.
        /// </summary>
        public async Task<bool> TypeExistsAsync<T>()
        {
            var tableName = GetTableName<T>();
            var tableInfo = await dbConnection.GetTableInfoAsync(tableName).ConfigureAwait(false);
            return tableInfo.Count > 0;
        }

        /// <summary>
        /// Returns false without creating the table when it is missing; otherwise FindAsync looks
        /// the key up as the primary key and yields null on a miss.
        /// </summary>
        public async Task<bool> HasDataAsync<T>(string key) where T : new()
        {
            key.EnsureNotNullOrEmpty(nameof(key));
            var hasData = await TypeExistsAsync<T>().ConfigureAwait(false);
            if (hasData)
            {
                hasData = (await dbConnection.FindAsync<T>(key).ConfigureAwait(false)) != null;
            }

            return hasData;
        }

        /// <summary>
        /// The table is created or migrated first; the lookup then loads the row with its related
        /// children and throws on a missing key rather than returning null, which TryGetDataAsync
        /// relies on.
        /// </summary>
        public async Task<T> GetDataAsync<T>(string key) where T : new()
        {
            key.EnsureNotNullOrEmpty(nameof(key));
            await EnsureTableCreatedOrMigrated<T>().ConfigureAwait(false);

            return await dbConnection.GetWithChildrenAsync<T>(key).ConfigureAwait(false);
        }

        public async Task<T> TryGetDataAsync<T>(string key) where T : new()
        {
            // Stays default, null for reference types, when the lookup fails; exceptions for which
            // IsCritical is true still propagate.
            T data = default;
            try
            {
                data = await GetDataAsync<T>(key).ConfigureAwait(false);
            }
            catch (Exception e) when (!e.IsCritical())
            {
                OktaAuthenticator.Logger.WriteDebugEx($"Failed to find data matching the key {key}");
            }

            return data;
        }

        /// <summary>
        /// The key is used only for the existence check that chooses update or insert and the
        /// matching Updated or Created event; the row written is identified by the primary key
        /// stored inside data.
        /// </summary>
        public async Task<bool> PutDataAsync<T>(string key, T data) where T : new()
        {
            data.EnsureNotNull(nameof(data));
            key.EnsureNotNullOrEmpty(nameof(key));
            await EnsureTableCreatedOrMigrated<T>().ConfigureAwait(false);

            bool success;
            StoreChangeType type;
            if (await HasDataAsync<T>(key).ConfigureAwait(false))
            {
                await dbConnection.UpdateWithChildrenAsync(data).ConfigureAwait(false);
                type = StoreChangeType.Updated;
                success = true;
            }
            else
            {
                await dbConnection.InsertWithChildrenAsync(data).ConfigureAwait(false);
                type = StoreChangeType.Created;
                success = true;
            }

            if (success)
            {
                // Raised after the write completes, with a one-item list.
                OnStoreDataUpdated?.Invoke(type, new List<T>() { data });
            }
            return success;
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException, so false is returned only when the delete
        /// itself affects no rows. The row is read first so the Deleted event can carry it.
        /// </summary>
        public async Task<bool> RemoveDataAsync<T>(string key) where T : new()
        {
            key.EnsureNotNullOrEmpty(nameof(key));
            await EnsureTableCreatedOrMigrated<T>().ConfigureAwait(false);

            var data = await dbConnection.FindAsync<T>(key).ConfigureAwait(false);
            if (data == null)
            {
                throw new KeyNotFoundException("No data found with the key " + key);
            }

            var success = (await dbConnection.DeleteAsync<T>(key).ConfigureAwait(false)) > 0;
            if (success)
            {
                OnStoreDataUpdated?.Invoke(StoreChangeType.Deleted, new List<T>() { data });
            }
            return success;
        }

        /// <summary>
        /// A missing table yields an empty list without creating it; an existing table is migrated
        /// at most once on this instance before all rows and their children are loaded.
        /// </summary>
        public async Task<List<T>> GetAllAsync<T>() where T : new()
        {
            if (!await TypeExistsAsync<T>().ConfigureAwait(false))
            {
                return new List<T>(0);
            }

            await EnsureTableCreatedOrMigrated<T>().ConfigureAwait(false);

            return await dbConnection.GetAllWithChildrenAsync<T>().ConfigureAwait(false);
        }

        /// <summary>
        /// Closes the connection only when disposing is true, blocking until CloseAsync finishes;
        /// later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    dbConnection.CloseAsync().Wait();
                }

                disposedValue = true;
            }
        }

        #region Private methods
        // Cache reflection result for computing table name
        private static Dictionary<Type, string> tableNameMap = new Dictionary<Type, string>();

        /// <summary>
        /// Uses the Name from T's TableAttribute, or the class name when the attribute is absent or
        /// its name is empty, and caches the result; the lock guards the static cache across
        /// threads. For example, Device marked [Table("devices")] maps to devices, and without the
        /// attribute to Device.
        /// </summary>
        private static string GetTableName<T>()
        {
            lock (tableNameMap)
            {
                if (tableNameMap.TryGetValue(typeof(T), out var value))
                {
                    return value;
                }

                var schemaAttribute = Attribute.GetCustomAttribute(typeof(T), typeof(TableAttribute)) as TableAttribute;
                value = schemaAttribute == null || string.IsNullOrEmpty(schemaAttribute.Name) ? typeof(T).Name : schemaAttribute.Name;
                tableNameMap[typeof(T)] = value;
                return value;
            }
        }

        /// <summary>
        /// The directory must already exist because it is never created here. The file is storeName
        /// plus ".db", and the true argument stores DateTime values as ticks. A non-null secret
        /// goes into the connection string as the key, which opens the file as an encrypted
        /// database.
        /// </summary>
        private SQLiteAsyncConnection InitializeDBConnection(string storeDirectory, string storeName, byte[] secretBytes = null)
        {
            storeDirectory.EnsureNotNullOrBlank(nameof(storeDirectory));
            storeName.EnsureNotNullOrBlank(nameof(storeName));
            if (!Directory.Exists(storeDirectory))
            {
                throw new DirectoryNotFoundException("Directory for db location does not exist.");
            }

            var storePath = Path.Combine(storeDirectory, storeName + ".db");

            if (secretBytes == null)
            {
                return new SQLiteAsyncConnection(storePath, true);
            }

            // Create encrypted database
            var connectionString = new SQLiteConnectionString(storePath, true, secretBytes);
            return new SQLiteAsyncConnection(connectionString);
        }

        /// <summary>
        /// Runs CreateTableAsync once per table name on this instance. That call creates a missing
        /// table or adds new columns to an existing one, and the table is then recorded so later
        /// calls return immediately.
        /// </summary>
        private async Task EnsureTableCreatedOrMigrated<T>() where T : new()
        {
            var tableName = GetTableName<T>();
            // If we've already confirmed this table is migrated, don't worry about it
            if (migrationMap.TryGetValue(tableName, out var tableMigrated) && tableMigrated)
            {
                return;
            }

            // CreateTableAsync does a migration behind the scenes
            var result = await dbConnection.CreateTableAsync<T>(CreateFlags.None).ConfigureAwait(false);
            OktaAuthenticator.Logger.WriteInfoEx($"Successfully {result} table {tableName}.");
            migrationMap[tableName] = true;
        }
        #endregion
    }
}
