/*
 * Keeps a cache of plugin signal managers, keyed by integration name, built from the JSON
 * manifests in the plugin directory and kept current by a file watcher. The constructor runs a
 * full scan, and each watcher event queues an update, delete or rename task on a shared task
 * queue. When RequireFreshSignal is set, lookups and signal collection first drain that queue so
 * pending cache work ends before the map is read. Two case-insensitive maps, name to (manager,
 * file) and file to name, are kept in step so that either a file event or a name change can find
 * the other entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Authenticator.Integrations;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.SDK.Extensions.FileSystem;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Signals.Integrations;

namespace Okta.Devices.SDK
{
    public class PluginSignalManagerFactory : IPluginSignalManagerFactory, IDisposable
    {
        /// <summary>
        /// Used only as the buffer size of the FileStream that reads each manifest.
        /// </summary>
        internal const int MaxFileSize = 4096; // 4K manifest size.
        /// <summary>
        /// ReadConfiguration gives up once retry equals this, so a file locked every time is tried
        /// four times (retry 0, 1, 2 and 3) before null is returned.
        /// </summary>
        internal const int MaxRetries = 3; // Retries for read file locks.
        /// <summary>
        /// The literal exceeds int.MaxValue, so the unchecked cast is needed to compare it with
        /// IOException.HResult.
        /// </summary>
        internal const int FileSharingViolation = unchecked((int)0x80070020); // HResult for lock violations.

        /// <summary>
        /// Serves as the watcher filter, as the pattern for the full scan through the watcher's
        /// Filter, and as the source of the extension checked on rename.
        /// </summary>
        private const string FileMatchPattern = "*.json";
        private const NotifyFilters FileWatchFilters = NotifyFilters.LastWrite | NotifyFilters.DirectoryName |
                                                       NotifyFilters.FileName | NotifyFilters.Size;

        private readonly FileSystemWatcher configurationChangeWatcher;
        /// <summary>
        /// Holds the initial scan and every watcher-driven update in order; it is drained only by
        /// EnsureFreshSignalIfConfigured.
        /// </summary>
        private readonly ConcurrentQueue<Task> cacheTasks;
        private readonly IPluginManagerProvider pluginProvider;
        /// <summary>
        /// Stores the manifest path next to the manager so that removing or replacing a name can
        /// also clear that path from fileMap.
        /// </summary>
        private readonly ConcurrentDictionary<string, (IPluginSignalManager manager, string file)> signalManagerMap;
        /// <summary>
        /// Reverse map from full manifest path to plugin name, needed because delete and rename
        /// events carry only a path.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> fileMap;
        private bool disposedValue;

        /// <summary>
        /// Set in UTC at the start of every full scan; EnsurePluginsUpdated compares against it to
        /// throttle rescans.
        /// </summary>
        internal DateTime LastInitializationCheck { get; private set; } = DateTime.MinValue;

        public PluginSignalManagerFactory(
            IAuthenticatorPluginConfiguration authenticatorPluginConfiguration, IPluginManagerProvider pluginProvider)
        {
            authenticatorPluginConfiguration.EnsureNotNull(nameof(authenticatorPluginConfiguration));
            authenticatorPluginConfiguration.PluginDirectory.EnsureNotNullOrBlank(nameof(authenticatorPluginConfiguration.PluginDirectory));

            Configuration = authenticatorPluginConfiguration;
            this.pluginProvider = pluginProvider;
            // Case-insensitive keys make "Foo" and "foo" the same integration and treat paths
            // differing only in case as one file.
            signalManagerMap = new ConcurrentDictionary<string, (IPluginSignalManager manager, string file)>(StringComparer.OrdinalIgnoreCase);
            fileMap = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            cacheTasks = new ConcurrentQueue<Task>();

            // The watcher must exist before the scan, because InitializePlugins reads its Path and
            // Filter; events raised during the scan are queued as well.
            configurationChangeWatcher = CreateFileWatcher(authenticatorPluginConfiguration.PluginDirectory);
            StartPluginInitialization();
        }

        public IAuthenticatorPluginConfiguration Configuration { get; }

        public async Task<bool> IsManagerAvailable(string integrationName)
        {
            var manager = await GetManager(integrationName).ConfigureAwait(false);
            // The && short-circuit means IsIntegrationAvailable is only called when a cached
            // manager was found.
            return manager != null && await manager.IsIntegrationAvailable().ConfigureAwait(false);
        }

        /// <summary>
        /// A cache miss returns null; GetManagerImmediately may start a rescan that only later
        /// calls will see.
        /// </summary>
        public async Task<IPluginSignalManager> GetManager(string integrationName)
        {
            await EnsureFreshSignalIfConfigured().ConfigureAwait(false);
            return GetManagerImmediately(integrationName);
        }

        public async Task<IEnumerable<IPluginSignal>> CollectIntegrationSignals(
            IEnumerable<string> integrations, string deviceChallengeRequest)
        {
            if (integrations == null)
            {
                return Enumerable.Empty<IPluginSignal>();
            }

            // Set to true by the collection task or to false by the timeout, whichever comes
            // first; TrySetResult ignores the second. Continuations run asynchronously so the
            // awaiting code does not run inline on the timer or collection thread.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var collectors = new List<SignalCollectionOperation>();
            using (var sourceToken = new CancellationTokenSource(Configuration.SignalCollectionTimeout))
            using (sourceToken.Token.Register(() => completion.TrySetResult(false)))
            {
                // Not awaited, so the timeout can release this method while collection keeps
                // running; if the task throws before calling the callback, only the timeout ends
                // the wait.
                SignalCollectionTask(integrations, deviceChallengeRequest, b => completion.TrySetResult(b), collectors, sourceToken.Token)
                    .AsBackgroundTask("collecting all integration signals");

                await completion.Task.ConfigureAwait(false);
            }

            // The background task may still be adding or disposing operations, so the list is read
            // under the same lock.
            lock (collectors)
            {
                // Empty means the timeout fired before the background task reached its loop, for
                // example while it was still draining cacheTasks, so every requested integration
                // gets a Timeout error. An empty integrations list also ends up here and yields an
                // empty result.
                if (collectors.Count == 0)
                {
                    return integrations.Select(i => PluginSignal.CreateError(i, IntegrationErrorCodes.Timeout, "Cache refresh timeout."));
                }

                // ToList copies the results while the lock is still held.
                return collectors.Select(c => c.Result).ToList();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeat calls do nothing; the watcher is the only resource released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    configurationChangeWatcher?.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Reduces a path to its file name for log messages; null passes through.
        /// </summary>
        private static string CleanFilePath(string path)
        {
            return path != null ? Path.GetFileName(path) : null;
        }

        private void StartPluginInitialization()
        {
            // InitializePlugins contains no await, so the scan runs to completion on the calling
            // thread and returns a finished task, with any exception stored in it.
            var task = InitializePlugins();
            // Enqueued so that a RequireFreshSignal drain awaits it and observes its result.
            cacheTasks.Enqueue(task);
            task.AsBackgroundTask("plugin manager reinit", TaskScheduler.Current);    // fire and forget.
        }

        private void EnsurePluginsUpdated()
        {
            // ReinitializationInterval is added as seconds: with 30 and a last scan at 10:00:00,
            // every miss before 10:00:30 skips the rescan.
            if (LastInitializationCheck.AddSeconds(Configuration.ReinitializationInterval) > DateTime.UtcNow)
            {
                OktaAuthenticator.Logger.WriteDebugEx(
                    $"Skipping plugn-ins re-initialization; last attempt was less than {Configuration.ReinitializationInterval}ms ago");
                return;
            }

            OktaAuthenticator.Logger.WriteInfoEx("Re-initializing plugins and making sure they are up to date...");
            StartPluginInitialization();
        }

        private async Task EnsureFreshSignalIfConfigured()
        {
            if (Configuration.RequireFreshSignal)
            {
                // Awaits queued tasks in FIFO order until the queue is empty, including tasks
                // added during the drain. A faulted task rethrows here, and the tasks behind it
                // stay queued.
                while (cacheTasks.TryDequeue(out var task))
                {
                    await task.ConfigureAwait(false);
                }
            }
        }

        private IPluginSignalManager GetManagerImmediately(string integrationName)
        {
            if (string.IsNullOrEmpty(integrationName))
            {
                return null;
            }

            if (signalManagerMap.TryGetValue(integrationName, out var cached))
            {
                return cached.manager;
            }

            // The throttled rescan is started, but this call still returns null and does not wait
            // for it.
            EnsurePluginsUpdated();
            return null;
        }

        private async Task SignalCollectionTask(
            IEnumerable<string> integrations, string deviceChallengeRequest, Action<bool> onCompletion,
            List<SignalCollectionOperation> collectors, CancellationToken token)
        {
            await EnsureFreshSignalIfConfigured().ConfigureAwait(false);

            // A timeout during the drain leaves collectors empty, which the caller reports as a
            // timeout for every integration.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var tasks = new List<Task>();
            try
            {
                // Filling the list under the lock keeps the caller from reading it half-built; an
                // unknown integration gets a null manager.
                lock (collectors)
                {
                    foreach (string integration in integrations)
                    {
                        var plugin = new SignalCollectionOperation(integration, GetManagerImmediately(integration));
                        collectors.Add(plugin);
                        tasks.Add(plugin.RunCollection(deviceChallengeRequest, token));
                    }
                }

                await Task.WhenAll(tasks).ConfigureAwait(false);
                // Signals success only after every per-integration collection has finished.
                onCompletion(true);
            }
            finally
            {
                // Runs on success, on exception and after a timeout, so every operation created is
                // disposed.
                lock (collectors)
                {
                    foreach (var collector in collectors)
                    {
                        collector.Dispose();
                    }
                }
            }
        }

        private async Task InitializePlugins()
        {
            // Stamped before scanning so that concurrent misses are throttled while the scan is in
            // progress.
            LastInitializationCheck = DateTime.UtcNow;
            // Both maps are cleared first, so lookups miss until each manifest is re-added. If two
            // manifests share a name, the later file wins in signalManagerMap while fileMap keeps
            // both paths.
            fileMap.Clear();
            signalManagerMap.Clear();

            foreach (string file in Directory.GetFiles(configurationChangeWatcher.Path, configurationChangeWatcher.Filter))
            {
                var configuration = ReadConfiguration(file);

                // Manifests that fail to parse or that the provider has no manager for are left
                // out of the cache.
                if (configuration != null && pluginProvider.TryGetPluginManager(configuration, out var manager))
                {
                    fileMap[file] = configuration.Name;
                    signalManagerMap[configuration.Name] = (manager, file);
                }
            }
        }

        private FileSystemWatcher CreateFileWatcher(string pluginDirectory)
        {
            var watcher = new FileSystemWatcher(pluginDirectory, FileMatchPattern)
            {
                EnableRaisingEvents = true,
                NotifyFilter = FileWatchFilters
            };

            // Change, create and delete share one handler; rename is separate because it carries
            // the old path.
            watcher.Changed += OnConfigurationChanged;
            watcher.Created += OnConfigurationChanged;
            watcher.Deleted += OnConfigurationChanged;
            watcher.Renamed += OnFileRenamed;
            watcher.Error += OnConfigurationChangeWatchError;
            return watcher;
        }

        /// <summary>
        /// Each event runs as its own Task.Run, so events may run concurrently and out of order;
        /// the queue only fixes the order in which they are awaited.
        /// </summary>
        private void OnConfigurationChanged(object source, FileSystemEventArgs e)
        {
            OktaAuthenticator.Logger.WriteDebugEx(
                $"Received change notification of type {e.ChangeType} for {CleanFilePath(e.FullPath)}");

            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                // Directory deletions arrive here too, and DeleteConfiguration handles them.
                cacheTasks.Enqueue(Task.Run(() => DeleteConfiguration(e.FullPath)));
            }
            else
            {
                cacheTasks.Enqueue(Task.Run(() => UpdateConfiguration(e.FullPath)));
            }
        }

        /// <summary>
        /// Only logs; the watcher is not recreated here.
        /// </summary>
        private void OnConfigurationChangeWatchError(object sender, ErrorEventArgs e)
        {
            var exception = e.GetException();
            if (exception == null)
            {
                OktaAuthenticator.Logger.WriteErrorEx("Encountered error listening for integration manifest changes.");
            }
            else
            {
                OktaAuthenticator.Logger.WriteErrorEx("Encountered error listening for integration manifest: " +
                                                      exception.GetType().Name + " " + exception.Message);
            }
        }

        private void UpdateConfiguration(string path)
        {
            bool? isDir;
            try
            {
                // Only a definite true skips the path; false or null continues as a file.
                isDir = path.PathIsDirectory();
                if (isDir == true)
                {
                    return;
                }
            }
            catch (IOException ex)
            {
                OktaAuthenticator.Logger.WriteErrorEx(
                    $"Failed to process configuration update for {CleanFilePath(path)}: {ex.Message}");
                return;
            }

            var configuration = ReadConfiguration(path);

            // An unreadable or empty manifest is treated as deleted, dropping whatever plugin this
            // path supplied.
            if (configuration == null)
            {
                DeleteConfiguration(path);
                return;
            }

            // Handles a name change in place: if a.json held "Foo" and now holds "Bar", "Foo" is
            // removed before "Bar" is added.
            if (fileMap.TryGetValue(path, out var previousName) &&
                !previousName.Equals(configuration.Name, StringComparison.OrdinalIgnoreCase))
            {
                DeleteConfiguration(path);
            }

            if (pluginProvider.TryGetPluginManager(configuration, out var manager))
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Refreshing plugin {configuration.Name}.");
                // If the name was loaded from another file, that file's reverse entry is dropped
                // so the name follows the latest path. The removal is idempotent, so a repeated
                // call of the update delegate under contention is harmless.
                signalManagerMap.AddOrUpdate(
                    configuration.Name, (manager, path), (key, old) =>
                    {
                        if (!old.file.Equals(path, StringComparison.OrdinalIgnoreCase))
                        {
                            fileMap.TryRemove(old.file, out _);
                        }

                        return (manager, path);
                    });

                fileMap[path] = configuration.Name;
            }
            else if (signalManagerMap.TryRemove(configuration.Name, out var old))
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Removing unsupported plugin {configuration.Name} after refresh.");
                fileMap.TryRemove(old.file, out _);
            }
        }

        private void DeleteConfiguration(string path)
        {
            // A path equal to the watched directory means the directory itself was deleted, so the
            // whole cache is emptied.
            if (StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(configurationChangeWatcher.Path), path))
            {
                OktaAuthenticator.Logger.WriteErrorEx(
                    $"Plugin directory {CleanFilePath(path)} was deleted, removing all plugins from cache.");
                signalManagerMap.Clear();
                fileMap.Clear();
                return;
            }

            // Paths that never produced a cached plugin, such as a manifest that failed to load,
            // are only logged.
            if (!fileMap.TryRemove(path, out var pluginName))
            {
                OktaAuthenticator.Logger.WriteDebugEx(
                    $"Ignoring update to file {CleanFilePath(path)} not mapped to a cached manifest.");
                return;
            }

            if (signalManagerMap.TryRemove(pluginName, out _))
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Removed plugin {pluginName} after manifest delete.");
            }
            else
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Failed to remove plugin {pluginName} after manifest delete.");
            }
        }

        /// <summary>
        /// Renames drop the plugin under the old path and load the manifest under the new path.
        /// </summary>
        private void OnFileRenamed(object source, RenamedEventArgs e)
        {
            OktaAuthenticator.Logger.WriteDebugEx(
                $"Received file rename notification for {CleanFilePath(e.OldFullPath)} to {CleanFilePath(e.FullPath)}");
            // Delete and load run in one task, so the old entry is always gone before the new path
            // loads. Renaming to a non-.json extension therefore just removes the plugin.
            cacheTasks.Enqueue(Task.Run(() =>
            {
                DeleteConfiguration(e.OldFullPath);
                if (string.Equals(Path.GetExtension(e.FullPath), Path.GetExtension(FileMatchPattern), StringComparison.OrdinalIgnoreCase))
                {
                    UpdateConfiguration(e.FullPath);
                }
            }));
        }

        private PluginConfiguration ReadConfiguration(string file)
        {
            FileStream fileReadHandle = null;
            var retry = 0;
            while (true)
            {
                try
                {
                    OktaAuthenticator.Logger.WriteDebugEx("Loading plugin file " + CleanFilePath(file));
                    // FileShare.ReadWrite allows reading while another process has the file open
                    // for writing; sharing violations still fall into the retry below.
                    fileReadHandle = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, MaxFileSize, true);
                    return OktaJsonObject.Deserialize<PluginConfiguration>(fileReadHandle);
                }
                catch (IOException ex)
                {
                    // Retries happen at once, with no delay, and only for sharing violations; any
                    // other IOException fails on the first attempt.
                    if (retry == MaxRetries || ex.HResult != FileSharingViolation)
                    {
                        OktaAuthenticator.Logger.WriteWarningEx(
                            $"Failed to read plugin manifest {CleanFilePath(file)} with {ex.GetType().Name}: {ex.Message}");

                        return null;
                    }

                    OktaAuthenticator.Logger.WriteInfoEx("Retry reading plugin manifest " + CleanFilePath(file));
                    retry++;
                }
                catch (Exception ex) when (!ex.IsCritical())
                {
                    OktaAuthenticator.Logger.WriteErrorEx(
                        $"Failed to read plugin manifest {CleanFilePath(file)} with {ex.GetType().Name}: {ex.Message}");

                    return null;
                }
                finally
                {
                    // Runs after every attempt, including after Deserialize has produced the
                    // returned value, so each stream is closed before the next retry opens one.
                    fileReadHandle?.Dispose();
                }
            }
        }
    }
}
