/*
 * Keeps typed records in one JSON file on disk as an outer dictionary keyed by the type's short
 * name, whose values are inner dictionaries mapping a key to an encrypted string. The generic
 * async methods convert objects to and from those strings through the encryption manager. They
 * delegate to the internal string-level methods, and each of those opens the file exclusively,
 * reads the whole dictionary, changes it and writes all of it back. Successful put and remove
 * calls then raise OnStoreDataUpdated. The constructor validates the path through Configure before
 * the serializer is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK
{
    public class FileStorageManager : IStorageManager
    {
        private readonly IEncryptionManager encryptionManager;
        private DataContractJsonSerializer formatter;

        public FileStorageManager(string filePath, IEncryptionManager encryptionManager)
        {
            StoragePath = filePath;

            this.encryptionManager = encryptionManager;

            // Throws if the path is blank, names an existing folder or has no file name, and
            // creates the parent folder so later opens with OpenOrCreate can make the file.
            Configure(filePath);
            // The simple dictionary format stores the nested dictionaries as plain JSON objects
            // instead of arrays of key/value pairs.
            this.formatter = new DataContractJsonSerializer(typeof(Dictionary<string, Dictionary<string, string>>), new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
        }

        /// <summary>
        /// Receives the change kind and the affected objects; put and remove calls raise it, but
        /// CreateTypeAsync does not.
        /// </summary>
        public event Action<StoreChangeType, System.Collections.IList> OnStoreDataUpdated;

        public string StoragePath { get; private set; }

        public static void Configure(string filePath)
        {
            filePath.EnsureNotNullOrBlank(nameof(filePath));
            var fileInfo = new FileInfo(filePath);

            // A path ending in a directory separator, such as a folder path with a trailing slash,
            // gives an empty Name here.
            if (string.IsNullOrEmpty(fileInfo.Name))
            {
                var error = $"File name is empty in provided file path {filePath}";
                OktaAuthenticator.Logger.WriteErrorEx(error);
                throw new ArgumentException(error);
            }

            if (Directory.Exists(filePath))
            {
                var error = $"Provided file path {filePath} is a folder, not a file";
                OktaAuthenticator.Logger.WriteErrorEx(error);
                throw new ArgumentException(error);
            }

            if (!Directory.Exists(fileInfo.Directory.FullName))
            {
                Directory.CreateDirectory(fileInfo.Directory.FullName);
            }
        }

        public Task<bool> CreateTypeAsync<T>() where T : new()
        {
            return Task.FromResult(CreateType(typeof(T).Name));
        }

        public async Task<bool> RemoveTypeAsync<T>() where T : new()
        {
            // Rows are read before the table goes so subscribers receive the deleted objects; with
            // no file this read returns an empty list, but RemoveType then throws
            // FileNotFoundException.
            var results = await GetAllAsync<T>().ConfigureAwait(false);
            var isRemoved = RemoveType(typeof(T).Name);
            if (isRemoved)
            {
                OnStoreDataUpdated?.Invoke(StoreChangeType.Deleted, results);
            }
            return isRemoved;
        }

        public Task<bool> HasDataAsync<T>(string key) where T : new()
        {
            return Task.FromResult(HasData(typeof(T).Name, key));
        }

        public Task<T> GetDataAsync<T>(string key) where T : new()
        {
            // GetData throws KeyNotFoundException when the type or key is absent, so callers that
            // may miss a key should use TryGetDataAsync.
            var encryptedResult = GetData(typeof(T).Name, key);

            if (encryptedResult == null)
            {
                return null;
            }
            return Task.FromResult<T>(encryptedResult.DeserializeAndDecrypt<T>(encryptionManager));
        }

        public async Task<T> TryGetDataAsync<T>(string key) where T : new()
        {
            // Opens the file twice, once to check and once to read; a missing file or key yields
            // default(T) instead of an exception.
            return (await this.HasDataAsync<T>(key).ConfigureAwait(false)) ? await this.GetDataAsync<T>(key).ConfigureAwait(false) : default(T);
        }

        public Task<bool> PutDataAsync<T>(string key, T data) where T : new()
        {
            // Serializing and encrypting run before the file is opened, so a failure there leaves
            // the stored data untouched.
            var encryptedResult = data.SerializeAndEncrypt(encryptionManager);
            var isUpdated = PutData(typeof(T).Name, key, encryptedResult);
            if (isUpdated)
            {
                // Subscribers get the plaintext object, not the encrypted string that was stored.
                OnStoreDataUpdated?.Invoke(StoreChangeType.Updated, new List<T> {data});
            }
            return Task.FromResult(isUpdated);
        }

        public async Task<bool> RemoveDataAsync<T>(string key) where T : new()
        {
            // The row is read first so the event can carry it; a missing key makes this call throw
            // KeyNotFoundException instead of returning false.
            var removedRow = await GetDataAsync<T>(key).ConfigureAwait(false);
            var isRemoved = RemoveData(typeof(T).Name, key);
            if (isRemoved)
            {
                OnStoreDataUpdated?.Invoke(StoreChangeType.Deleted, new List<T> { removedRow });
            }
            return isRemoved;
        }

        public Task<List<T>> GetAllAsync<T>() where T : new()
        {
            // Each stored value is decrypted and deserialized back to T; an unknown type or
            // missing file gives an empty list.
            var results = GetAll(typeof(T).Name);
            var list = new List<T>(results.Count);

            foreach (KeyValuePair<string, string> pair in results)
            {
                list.Add(pair.Value.DeserializeAndDecrypt<T>(encryptionManager));
            }

            return Task.FromResult(list);
        }

        internal bool PutData(string type, string key, string value)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Writing data for {key} of type {type}");

            // Checked before opening, because OpenOrCreate makes the file; a new file starts from
            // an empty dictionary.
            var exist = File.Exists(StoragePath);

            // FileShare.None makes any other open of this file fail while this handle is held.
            using (var fs = new FileStream(StoragePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var dict = exist ? DeserializeDictionary(fs) : new Dictionary<string, Dictionary<string, string>>();

                if (!dict.ContainsKey(type))
                    dict.Add(type, new Dictionary<string, string>());

                // An existing key is overwritten, so the method returns true for both inserts and
                // updates.
                dict[type][key] = value;

                SerializeDictionary(fs, dict);
                return true;
            }
        }

        internal string GetData(string type, string key)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Getting data for {key} of type {type}");

            // Unlike HasData and GetAll, a missing file is an error here and throws
            // FileNotFoundException.
            this.CheckFile();

            using (var fs = new FileStream(StoragePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var dict = DeserializeDictionary(fs);

                if (dict.TryGetValue(type, out var table) && table != null && table.TryGetValue(key, out var result))
                {
                    return result;
                }
                else
                {
                    throw new KeyNotFoundException("Value does not exist");
                }
            }
        }

        internal bool HasData(string type, string key)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Checking if key {key} exists for {type}");

            if (!File.Exists(StoragePath))
            {
                return false;
            }

            using (var fs = new FileStream(StoragePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var dict = DeserializeDictionary(fs);

                return dict.ContainsKey(type) && dict[type].ContainsKey(key);
            }
        }

        internal bool RemoveData(string type, string key)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Removing row {key} for {type}");

            this.CheckFile();

            using (var fs = new FileStream(StoragePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var dict = DeserializeDictionary(fs);

                // Returns false without rewriting the file when the type or the key is absent.
                if (dict.ContainsKey(type) && dict[type].Remove(key))
                {
                    SerializeDictionary(fs, dict);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        internal bool CreateType(string type)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Creating table for {type}");

            var exist = File.Exists(StoragePath);

            using (var fs = new FileStream(StoragePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var dict = exist ? DeserializeDictionary(fs) : new Dictionary<string, Dictionary<string, string>>();

                // An existing table is left as it is and the file is not rewritten.
                if (dict.ContainsKey(type))
                {
                    return false;
                }

                dict.Add(type, new Dictionary<string, string>());

                SerializeDictionary(fs, dict);
                return true;
            }
        }

        internal bool RemoveType(string type)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Removing all rows for {type}");

            this.CheckFile();

            using (var fs = new FileStream(StoragePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var dict = DeserializeDictionary(fs);

                if (dict.TryGetValue(type, out var rows))
                {
                    dict.Remove(type);

                    SerializeDictionary(fs, dict);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        internal IList<string> GetAllKeys(string type)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Getting all keys for {type}");

            // Keys come from the inner dictionary, so an unknown type or missing file gives an
            // empty list.
            return GetAll(type).Keys.ToList();
        }

        internal IDictionary<string, string> GetAll(string type)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Getting all rows for {type}");

            if (!File.Exists(StoragePath))
            {
                return new Dictionary<string, string>();
            }

            using (var fs = new FileStream(StoragePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var dict = DeserializeDictionary(fs);

                return dict.TryGetValue(type, out var rows) ? rows : new Dictionary<string, string>();
            }
        }

        private void SerializeDictionary(FileStream fs, Dictionary<string, Dictionary<string, string>> dict)
        {
            // Truncating also moves the position back to the start after the earlier read left it
            // at the end; without it the new JSON would be appended after the old content.
            fs.SetLength(0);
            this.formatter.WriteObject(fs, dict);
            // Closing here flushes the write; the caller's using block then disposes the already
            // closed stream.
            fs.Close();
        }

        private Dictionary<string, Dictionary<string, string>> DeserializeDictionary(FileStream fs)
        {
            // An empty file, such as one just created by OpenOrCreate, reads as an empty
            // dictionary instead of failing to parse.
            return fs.Length == 0 ? new Dictionary<string, Dictionary<string, string>>() : (Dictionary<string, Dictionary<string, string>>)formatter.ReadObject(fs);
        }

        private void CheckFile()
        {
            if (!File.Exists(StoragePath))
            {
                OktaAuthenticator.Logger.WriteErrorEx($"No storage file exists at {StoragePath}");
                throw new FileNotFoundException($"Data file does not exist");
            }
        }
    }
}
