/*
 * Implements Google's IDataStore as an in-memory dictionary of JSON strings, with a JSON file per
 * vendor and user key on disk as a read fallback. StoreAsync and DeleteAsync touch only memory.
 * GetAsync checks memory first; on a miss it loads the file unless checkCredentialsFromScratch is
 * set, and records the file use in IsSavedFileUsed. Files are written here only by StoreUser,
 * which moves the entry stored under the initial email to the real email and persists it;
 * ClearAsync deletes that file and entry. Every dictionary access locks _storage.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZalreTra.Utils;
using Google.Apis.Json;
using Google.Apis.Util.Store;
using log4net;

#endregion

namespace ZalreTra.Api
{
    /// <summary>
    ///     memory implemented of IDataStore.
    /// </summary>
    public class MemoryDataStore : IDataStore
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(MemoryDataStore));
        private readonly string _folder;
        /// <summary>
        /// When true, GetAsync ignores saved files, so authorization starts afresh.
        /// </summary>
        private readonly bool _checkCredentialsFromScratch;
        private readonly Dictionary<string, string> _storage = new Dictionary<string, string>();
        private string _vendorId;
        /// <summary>
        /// Key of the current user's entry; StoreUser replaces it with the confirmed email.
        /// </summary>
        private string _initEmail;
        private bool _isSavedFileUsed = false;

        public bool IsSavedFileUsed => _isSavedFileUsed;

        public MemoryDataStore(string vendorId, string initEmail, string folder, bool checkCredentialsFromScratch)
        {
            _vendorId = vendorId;
            _initEmail = initEmail;
            _folder = folder;
            _checkCredentialsFromScratch = checkCredentialsFromScratch;
        }

        /// <summary>
        /// Serialization runs before the lock, so a failure throws synchronously instead of
        /// returning a faulted task; an existing value for the key is replaced.
        /// </summary>
        public Task StoreAsync<T>(string key, T value)
        {
            if (key == null)
                throw new ArgumentException("Key MUST be a not null");

            var serialized = NewtonsoftJsonSerializer.Instance.Serialize(value);
            lock (_storage)
            {
                if (_storage.ContainsKey(key))
                    _storage.Remove(key);
                _storage.Add(key, serialized);
            }
            return EmptyAsync();
        }

        public Task DeleteAsync<T>(string key)
        {
            if (key == null)
                throw new ArgumentException("Key MUST be a not null");

            lock (_storage)
            {
                if (_storage.ContainsKey(key))
                    _storage.Remove(key);
            }
            return EmptyAsync();
        }

        public Task<T> GetAsync<T>(string key)
        {
            if (key == null)
                throw new ArgumentException("Key MUST not be a null");

            // The task is completed synchronously inside the lock, so the caller receives an
            // already finished task.
            var resTask = new TaskCompletionSource<T>();
            lock (_storage)
            {
                if (_storage.ContainsKey(key))
                {
                    try
                    {
                        resTask.SetResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(_storage[key]));
                    }
                    catch (Exception ex)
                    {
                        // A bad in-memory value surfaces as a faulted task, unlike a bad file,
                        // which is logged and reported as missing.
                        resTask.SetException(ex);
                    }
                }
                else
                {
                    var fileName = GetFileName(_vendorId, key);
                    if (File.Exists(fileName) && !_checkCredentialsFromScratch)
                    {
                        try
                        {
                            var serialized = File.ReadAllText(fileName);
                            resTask.SetResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(serialized));
                            // Set only after deserialization succeeds, and reset only by
                            // ClearAsync.
                            _isSavedFileUsed = true;
                        }
                        catch (Exception ex)
                        {
                            _log.WarnFormat("Can't get stored authentication info: {0}, File: {1}, Ex: {2}", StringUtils.GetExceptionMessage(ex), fileName, ex);
                            resTask.SetResult(default(T));
                        }
                    }
                    else
                        resTask.SetResult(default(T));
                }
            }
            return resTask.Task;
        }

        public Task ClearAsync()
        {
            // Only the entry for _initEmail is cleared; any other keys stay in memory.
            if (!string.IsNullOrWhiteSpace(_initEmail))
            {
                var fileName = GetFileName(_vendorId, _initEmail);
                if (File.Exists(fileName))
                    File.Delete(fileName);
                lock (_storage)
                {
                    if (_storage.ContainsKey(_initEmail))
                        _storage.Remove(_initEmail);
                }
            }

            _isSavedFileUsed = false;

            return EmptyAsync();
        }

        /// <summary>
        /// Does nothing if no token is stored under _initEmail yet; if email is already a different
        /// key, Add throws ArgumentException after the old entry was removed.
        /// </summary>
        public void StoreUser(string email)
        {
            lock (_storage)
            {
                if (!_storage.ContainsKey(_initEmail))
                return;

                string value = _storage[_initEmail];

                _storage.Remove(_initEmail);
                _storage.Add(email, value);
                _initEmail = email;

                // Written inside the lock, so a concurrent GetAsync can't read memory and the file
                // mid-move.
                File.WriteAllText(GetFileName(_vendorId, email), value);
            }
        }

        /// <summary>
        /// Creates the folder on demand, so even GetAsync and ClearAsync may create it.
        /// </summary>
        private string GetFileName(string vendorId, string email)
        {
            if (!Directory.Exists(_folder))
                Directory.CreateDirectory(_folder);
            return Path.Combine(_folder, vendorId + '-' + email + ".json");
        }

        public static Task EmptyAsync()
        {
            // Starts a no-op task on the thread pool, giving callers an awaitable completed-soon
            // task.
            return Task.Factory.StartNew(() => { });
        }
    }
}
