/*
 * Keeps a cached signal built from the bytes of one local file, and rereads the file whenever a
 * FileSystemWatcher reports a change. The constructor and the watcher callbacks only raise request
 * counters through SetNextAction and start BackgroundProcess. BackgroundProcess lets one worker in
 * at a time, swaps the counters to zero, and then either rebuilds the watcher and rereads the file
 * or just rereads it. Failures are stored in CachedSignal as error signals rather than thrown. A
 * pass that finds no pending requests completes completionSource, which callers wait on when a
 * fresh signal is required; otherwise CollectPluginSignals returns the cache at once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.SDK.Extensions.FileSystem;
using Okta.Devices.SDK.Serialization;
using Okta.Devices.SDK.Signals.Integrations;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// A signed file signal manager, reads the specified file whenever it
    /// changes and caches its content. Requires the location to be local path,
    /// can start watching the specified file only if it's in existing directory.
    /// </summary>
    public class SignedFileSignalManager : CachePluginSignalManager, IDisposable
    {
        /// <summary>
        /// Upper bound in bytes (4096) for the file; it is also the FileStream buffer size.
        /// </summary>
        internal const int MaxFileSize = 0x1000;
        /// <summary>
        /// Compared with attempts after a pass to decide whether another pass is queued.
        /// </summary>
        internal const int MaxRetries = 3;
        /// <summary>
        /// Milliseconds waited before any pass whose attempt number is above one.
        /// </summary>
        internal const int DefaultRetryDelay = 50;

        /// <summary>
        /// Runs CheckCanInitialize once, on first access; its result gates both availability and
        /// reinitialization.
        /// </summary>
        private readonly Lazy<bool> lazyIsAvailable;

        private readonly string expandedFilePath;
        private readonly bool requireFreshSignal;
        private FileSystemWatcher fileWatcher;
        private bool disposedValue = false;
        /// <summary>
        /// Pending request counts, raised by SetNextAction and swapped to zero at the start of each
        /// background pass; reinit requests take precedence over refresh requests.
        /// </summary>
        private int reInitRequestCounter;
        private int refreshRequestCounter;
        /// <summary>
        /// Attempt count shared across passes. Each pass and each retry request raise it, and a new
        /// file event or a pass that ends without retrying resets it to zero.
        /// </summary>
        private int attempts;
        /// <summary>
        /// Number of workers currently inside BackgroundProcess; IsPrimaryWorkerThread uses it to
        /// admit one worker.
        /// </summary>
        private int backgroundTreadCounter;
        /// <summary>
        /// Completed only by a pass that finds no pending requests, and replaced by a new source
        /// once a later pass finds work.
        /// </summary>
        private TaskCompletionSource<bool> completionSource;

        private readonly string fileName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pluginConfiguration">The plugin configuration</param>
        /// <param name="requireFreshSignal">
        /// A flag that suggests whether it's important that the value needs to be
        /// refreshed when the location is requested. If set to true, communications
        /// will be deferred until the manager is popolutaed with the fresh data or
        /// when the operation is cancelled. If set to false the communications from
        /// this manager are always immediate and will be empty if the file is empty
        /// or cannot be accessed.
        /// </param>
        public SignedFileSignalManager(
            PluginConfiguration pluginConfiguration,
            bool requireFreshSignal = false)
            : base(pluginConfiguration)
        {
            // Rejects configurations whose integration type is not File.
            pluginConfiguration.EnsureValue(
                c => c.Type == PluginIntegrationType.File, nameof(pluginConfiguration));

            // With no location, both path fields stay null and CheckCanInitialize later reports
            // InvalidArgument.
            if (Configuration.Location != null)
            {
                expandedFilePath = Environment.ExpandEnvironmentVariables(Configuration.Location);
                fileName = Path.GetFileName(expandedFilePath);
            }
            this.requireFreshSignal = requireFreshSignal;
            lazyIsAvailable = new Lazy<bool>(CheckCanInitialize);
            // Starting at one queues a reinitialization, so the first background pass builds the
            // watcher and reads the file.
            reInitRequestCounter = 1;
            refreshRequestCounter = 0;
            attempts = 0;
            backgroundTreadCounter = 0;
            completionSource = new TaskCompletionSource<bool>();
            // Callers that do not wait for fresh data get this not-ready error until the first
            // pass replaces it.
            CachedSignal = PluginSignal.CreateError(
                pluginConfiguration, IntegrationErrorCodes.IntegrationNotReady, "Not done initializing.");
            EnsureBackgroundProcessing();
        }

        /// <summary>
        /// Returns the IsIntegrationAvailable
        /// </summary>
        public override async Task<bool> IsIntegrationAvailable()
        {
            // Reading the lazy value for the first time may store an InvalidArgument or
            // FileIsNetworkPath error in the cache.
            return CheckIntegrationProviderAvailability() && lazyIsAvailable.Value;
        }

        /// <summary>
        /// Returns the plugin data
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to stop the operation</param>
        /// <param name="deviceChallengeRequest">An optional device challenge request that is sent to the plugin, by default this is not used.</param>
        public override async Task<IPluginSignal> CollectPluginSignals(
            CancellationToken cancellationToken,
            string deviceChallengeRequest = null)
        {
            // Either returns at once or waits for the background pass, depending on
            // requireFreshSignal; cancellation yields a Timeout error signal rather than an
            // exception.
            var signal = await WaitForCacheAsync(cancellationToken).ConfigureAwait(false);
            OktaAuthenticator.Logger.WriteInfoEx($"Returning signal for integration {Configuration.Name}: HasSignal: {!String.IsNullOrEmpty(signal?.Signal)}, Error: {signal?.Error} [{signal?.ErrorCode}]");
            return signal;
        }

        #region IDisposable Support

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose to be called by public Dispose and destructor.
        /// </summary>
        /// <param name="disposing">Whether it's being called from an explicit dispose call or from a destructor</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (fileWatcher != null)
                    {
                        fileWatcher.EnableRaisingEvents = false;
                        fileWatcher.Dispose();
                    }
                }
                disposedValue = true;
            }
        }
        #endregion

        #region File Processing

        #region Background Processing

        /// <summary>
        /// Records a reinit or refresh request and starts a worker. A retry adds to attempts, while
        /// a fresh event resets it to zero so the retry budget starts over.
        /// </summary>
        private void SetNextAction(bool isReinit, bool isRetry)
        {
            if (!isReinit)
            {
                Interlocked.Increment(ref refreshRequestCounter);
            }
            else
            {
                Interlocked.Increment(ref reInitRequestCounter);
            }
            if (isRetry)
            {
                Interlocked.Increment(ref attempts);
            }
            else
            {
                Interlocked.Exchange(ref attempts, 0);
            }
            EnsureBackgroundProcessing();
        }

        private void EnsureBackgroundProcessing()
        {
            // The pass is not awaited here; a pass started while another is active leaves at once.
            BackgroundProcess().AsBackgroundTask($"{Configuration.Name} refresh");
        }

        /// <summary>
        /// One pass of the worker loop. Each pass that does work ends by starting another, and the
        /// loop stops only when a pass finds both counters at zero and completes completionSource.
        /// A true result from ReInitializeCache or UpdateCache means another pass is wanted.
        /// </summary>
        private async Task BackgroundProcess()
        {
            // A second concurrent worker leaves at once; its requests stay in the counters, and
            // the active worker's follow-up pass picks them up.
            if (!IsPrimaryWorkerThread())
            {
                return;
            }
            var shouldRetry = false;
            var operation = "refresh";
            var isReInit = false;
            var attempt = 0;
            try
            {
                var reInitRequests = Interlocked.Exchange(ref reInitRequestCounter, 0);
                var refreshRequests = Interlocked.Exchange(ref refreshRequestCounter, 0);
                // Example: the first pass raises attempts to 1. If it asks to retry, SetNextAction
                // raises attempts to 2 and the next pass raises it to 3. That pass waits
                // DefaultRetryDelay, and its check 3 < MaxRetries fails, which ends the retries.
                attempt = Interlocked.Increment(ref attempts);
                // Returning here skips the follow-up below, so this is where the loop stops.
                if (reInitRequests == 0 && refreshRequests == 0)
                {
                    // short circuit return
                    completionSource.TrySetResult(true);
                    return;
                }
                // Callers arriving from now on wait for the end of this round of work, not for a
                // source that has already finished.
                if (completionSource.Task.IsCompleted || completionSource.Task.IsCanceled || completionSource.Task.IsFaulted)
                {
                    completionSource = new TaskCompletionSource<bool>();
                }
                // before re-trying, wait a bit - this is to handle after effects of file writes.
                if (attempt > 1)
                {
                    await Task.Delay(DefaultRetryDelay).ConfigureAwait(false);
                }
                // A reinit also rereads the file, so any refresh requests swapped out with it need
                // no separate pass.
                if (reInitRequests > 0)
                {
                    operation = "reinitialization";
                    isReInit = true;
                    shouldRetry = await ReInitializeCache().ConfigureAwait(false);
                }
                else
                {
                    shouldRetry = await UpdateCache().ConfigureAwait(false);
                }
                // Reads the shared counter, which a file event may have reset through
                // SetNextAction in the meantime.
                shouldRetry = shouldRetry && attempts < MaxRetries;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                OktaAuthenticator.Logger.WriteErrorEx(
                    $"Failed {operation} with exception: {ex.GetType().Name} [{ex.HResult}]");
                // shouldRetry stays false here, so an exception ends the retries and the next pass
                // only drains new requests.
                PopulateError(IntegrationErrorCodes.UnexpectedError, "Failed " + operation);
            }
            finally
            {
                // Released before the follow-up pass starts, so that pass can become the primary
                // worker.
                Interlocked.Decrement(ref backgroundTreadCounter);
            }
            if (shouldRetry)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Finished {operation}, retrying for {attempt}. time.");
                // Requeues the same kind of operation this pass just ran.
                SetNextAction(isReInit, true);
            }
            else
            {
                Interlocked.Exchange(ref attempts, 0);
                OktaAuthenticator.Logger.WriteInfoEx($"Finished {operation} after {attempt} times. Not retrying.");
                // Starts a pass that either handles requests that arrived in the meantime or finds
                // none and completes completionSource.
                EnsureBackgroundProcessing();
            }
        }

        /// <summary>
        /// Admits the caller as worker only if it raised backgroundTreadCounter from zero to one. A
        /// caller that loses undoes its increment; if that brings the counter to zero, the previous
        /// worker has just left, so it tries again. After five rounds it goes ahead anyway with a
        /// warning.
        /// </summary>
        private bool IsPrimaryWorkerThread()
        {
            int retryCount = 0;
            while (retryCount++ < 5)
            {
                if (Interlocked.Increment(ref backgroundTreadCounter) > 1)
                {
                    if (Interlocked.Decrement(ref backgroundTreadCounter) > 0)
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            OktaAuthenticator.Logger.WriteWarningEx("Primary thread race condition, running more than one thread.");
            return true;
        }

        #endregion

        /// <summary>
        /// Runs once, through the lazy field; each failure stores its error in the cache before
        /// returning false.
        /// </summary>
        private bool CheckCanInitialize()
        {
            // null data - can't do anything.
            if (String.IsNullOrWhiteSpace(expandedFilePath))
            {
                PopulateError(IntegrationErrorCodes.InvalidArgument, "Location not set.");
                return false;
            }
            // Only paths this extension accepts are ever watched or read.
            if (!expandedFilePath.PathIsLocalAndInternal())
            {
                PopulateError(IntegrationErrorCodes.FileIsNetworkPath, "Location is not local.");
                return false;
            }
            return true;
        }

        private void PopulateError(IntegrationErrorCodes errorCode, string errorMessage)
        {
            PopulateError((int)errorCode, errorMessage);
        }

        /// <summary>
        /// Overload taking a raw code, so an IOException HResult can be passed straight through as
        /// the error code.
        /// </summary>
        private void PopulateError(int errorCode, string errorMessage)
        {
            CachedSignal = PluginSignal.CreateError(
                Configuration, errorCode, errorMessage);
        }

        /// <summary>
        /// Returns the cache at once unless fresh data is required; otherwise waits until
        /// completionSource completes or the token fires, whichever happens first.
        /// </summary>
        private async Task<PluginSignal> WaitForCacheAsync(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.Timeout,
                        "Collecting plugin signals cancelled");
            }
            if (!requireFreshSignal)
            {
                return CachedSignal;
            }
            // Cancellation only ends this caller's wait, the shared source is left untouched.
            var cancelled = new TaskCompletionSource<bool>();
            var registration = cancellationToken.Register(() =>
            {
                cancelled.TrySetCanceled();
            });
            try
            {
                var finished = await Task.WhenAny(completionSource.Task, cancelled.Task).ConfigureAwait(false);
                // Awaiting the finished task rethrows TaskCanceledException when the cancellation
                // task won, and the catch turns that into a Timeout error.
                await finished.ConfigureAwait(false);
                return CachedSignal;
            }
            catch (TaskCanceledException ex)
            {
                OktaAuthenticator.Logger.WriteInfoEx($"Cache signal cancelled: {ex.Message}");
                return PluginSignal.CreateError(Configuration, IntegrationErrorCodes.Timeout,
                    "Collecting plugin signals cancelled");
            }
            finally
            {
                // Removes the callback from the token, whichever way the wait ended.
                registration.Dispose();
            }
        }

        /// <summary>
        /// Maps watcher events to requests. A directory event asks for a reinit, because the
        /// watcher may sit on an ancestor and the target path may now exist or be gone. An event on
        /// the data file asks for a refresh, and anything else is only logged.
        /// </summary>
        private async void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Only a true result counts as a directory.
            var isDirectory = e.FullPath.PathIsDirectory() == true;
            // Compared with the expanded path ignoring case, so the event path must otherwise
            // match it exactly.
            var isFileName = String.Equals(expandedFilePath, e.FullPath,
                StringComparison.OrdinalIgnoreCase);
            if (isDirectory)
            {
                SetNextAction(true, false);
            }
            else if (isFileName)
            {
                SetNextAction(false, false);
            }
            OktaAuthenticator.Logger.WriteDebugEx(
                $"Handling integration file change for {fileName}: {(isDirectory ? "Directory" : isFileName ? "DataFile" : "Other")} {e.ChangeType}");
        }

        private void OnFileWatchError(object sender, ErrorEventArgs e)
        {
            // A watcher error queues a reinit marked as a retry, so the watcher is rebuilt and the
            // error counts toward attempts.
            SetNextAction(true, true);
            var exception = e.GetException();
            if (exception == null)
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Received integration file error for {fileName} from {sender.GetType().Name} {sender}.");
            }
            else
            {
                OktaAuthenticator.Logger.WriteErrorEx($"Received integration file error for {fileName} from {sender.GetType().Name} {sender}: {exception.GetType().Name} {exception.HResult}");
            }
        }

        /// <summary>
        /// Rereads the file into the cache. The result tells whether another pass is wanted: true
        /// for a missing, empty, overlong or unreadable file, and false on success or for a file
        /// over MaxFileSize.
        /// </summary>
        private async Task<bool> UpdateCache()
        {
            FileStream fileStream = null;
            try
            {
                var fileInfo = new FileInfo(expandedFilePath);
                if (!fileInfo.Exists)
                {
                    PopulateError(IntegrationErrorCodes.FileNotFound, "Location doesn't exist");
                    return true;
                }

                var fileSize = fileInfo.Length;
                // explicitly avoid "too big" files
                if (fileSize > MaxFileSize)
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"Failed to read file {fileName} for integration {Configuration.Name}, file size {fileSize} too large.");
                    PopulateError(IntegrationErrorCodes.FileTooBig, "Unsupported file size");
                    // Not retried; a later change event on the file leads to a new read.
                    return false;
                }

                // Read the file with a small buffer. Allow share write to avoid intermittently locking the file.
                fileStream = new FileStream(expandedFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, MaxFileSize, true);
                var dataBytes = await ReadFile(fileStream).ConfigureAwait(false);
                // ReadFile stops at the length seen when the stream was opened, so a byte beyond
                // it means the file grew during the read.
                var couldBeTooBig = fileStream.ReadByte();
                if (couldBeTooBig > 0)
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"File content left after reading {dataBytes.Length} bytes.");
                    PopulateError(IntegrationErrorCodes.UnexpectedError, "Unexpected more content.");
                    return true;
                }
                // Example: a zero-byte file yields an empty array and a retried NoSignalSent
                // error.
                if (dataBytes == null || dataBytes.Length == 0)
                {
                    OktaAuthenticator.Logger.WriteWarningEx($"File {fileName} for integration {Configuration.Name} has no content.");
                    PopulateError(IntegrationErrorCodes.NoSignalSent, "Empty signal.");
                    return true;
                }
                OktaAuthenticator.Logger.WriteInfoEx($"Successfully read file {fileName} for integration {Configuration.Name}, file size {dataBytes.Length}.");
                CachedSignal = PluginSignal.Create(Configuration, dataBytes);
                return false;
            }
            catch (IOException ex)
            {
                OktaAuthenticator.Logger.WriteWarningEx($"Failed to read file {fileName} with {ex.HResult} for integration {Configuration.Name}.");
                // The HResult of the IOException becomes the error code of the cached signal.
                PopulateError(ex.HResult, "Failed to read file");
                return true;
            }
            finally
            {
                fileStream?.Dispose();
            }
        }

        /// <summary>
        /// Fills a buffer sized from the stream's current length, looping because ReadAsync may
        /// return fewer bytes than asked. Once the buffer is full, the count asked for is zero and
        /// the loop ends.
        /// </summary>
        private async Task<byte[]> ReadFile(FileStream stream)
        {
            int length = (int)stream.Length;
            byte[] buffer = new byte[length];
            int readTotal = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, readTotal, length - readTotal).ConfigureAwait(false)) > 0)
            {
                readTotal += read;
            }
            return buffer;
        }

        #endregion

        #region Re-Initialization
        /// <summary>
        /// Re-initializes the status, and the watchers. Path must be validated before it's called.
        /// Returns whether it made changes.
        /// </summary>
        private async Task<bool> ReInitializeCache()
        {
            // False here means no retry; CheckCanInitialize has already stored the reason.
            if (!lazyIsAvailable.Value)
            {
                return false;
            }
            // A false or null result means only an ancestor directory is watched, so the file
            // cannot be read yet.
            if (InitializeFileWatcher() == true)
            {
                return await UpdateCache().ConfigureAwait(false);
            }
            else
            {
                OktaAuthenticator.Logger.WriteInfoEx("Full location path does not exist, watching for changes on parent directory.");
                PopulateError(IntegrationErrorCodes.PathNotFound, "Directory doesn't exist.");
                // Not retried; the ancestor watcher raises a directory event once the missing
                // directories appear, and that queues a new reinit.
                return false;
            }
        }

        /// <summary>
        /// Creates a file system watcher on the file. Sets the watcher to the most
        /// restrictive possible local dictory location. If the expected file location
        /// isn't available returns false.
        /// </summary>
        private bool? InitializeFileWatcher()
        {
            // The old watcher is dropped before a new one is searched for, so a failed search
            // leaves no watcher.
            fileWatcher?.Dispose();
            fileWatcher = null;

            var retryCount = 0;
            // FindWatcherPath assigns fileWatcher itself; found tells whether the watcher is on
            // the file's own directory.
            var found = FindWatcherPath(Path.GetDirectoryName(expandedFilePath), retryCount);
            if (fileWatcher == null)
            {
                return false;
            }

            // DirectoryName is included so that an ancestor watcher reports directories created or
            // removed beneath it.
            fileWatcher.NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName |
                NotifyFilters.LastAccess | NotifyFilters.LastWrite;
            fileWatcher.Changed += OnFileChanged;
            fileWatcher.Created += OnFileChanged;
            fileWatcher.Deleted += OnFileChanged;
            fileWatcher.Renamed += OnFileChanged;
            fileWatcher.Error += OnFileWatchError;
            fileWatcher.EnableRaisingEvents = true;
            return found;
        }

        /// <summary>
        /// Walks up from directory to the nearest existing ancestor and creates the watcher there.
        /// Example: for C:\a\b\f.json with only C:\a present, it watches C:\a unfiltered and
        /// returns false. With C:\a\b present, it watches C:\a\b filtered to f.json and returns
        /// true.
        /// </summary>
        private bool? FindWatcherPath(string directory, int retryCount = 0)
        {
            var isFull = true;
            var expandedDirectory = directory;
            // if the full path doesn't exist, look for the directory that does exist.
            while (!Directory.Exists(expandedDirectory))
            {
                isFull = false;
                var parent = Directory.GetParent(expandedDirectory);
                // root - nothing to do. Can't watch the file.
                if (parent == null)
                {
                    OktaAuthenticator.Logger.WriteErrorEx("File path root does not exist, cannot watch it.");
                    return false;
                }
                expandedDirectory = parent.FullName;
            }
            try
            {
                fileWatcher = (isFull ? new FileSystemWatcher(expandedDirectory,
                    Path.GetFileName(expandedFilePath)) :
                    new FileSystemWatcher(expandedDirectory));
            }
            catch (ArgumentException ex)
            {
                // The constructor rejected a directory that exists, so walking again would not
                // help.
                if (Directory.Exists(expandedDirectory))
                {
                    OktaAuthenticator.Logger.WriteErrorEx($"Failed to create file watcher for integration {Configuration.Name} with unexpected exception: {ex.Message}.");
                    return false;
                }
                // The directory no longer exists, so the walk restarts from the original
                // directory, at most three more times.
                if (retryCount < 3)
                {
                    OktaAuthenticator.Logger.WriteInfoEx($"Failed to create file watcher for integration {Configuration.Name}, retrying.");
                    return FindWatcherPath(directory, retryCount + 1);
                }
                else
                {
                    OktaAuthenticator.Logger.WriteErrorEx($"Failed to create file watcher for integration {Configuration.Name}, giving up after {retryCount} retries.");
                    return false;
                }
            }
            return isFull;
        }
        #endregion
    }
}
