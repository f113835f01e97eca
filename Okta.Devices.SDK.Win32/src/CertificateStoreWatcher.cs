/*
 * Watches one Windows certificate store and raises OnStoreChange whenever it may have changed. The
 * base class watches the store's registry key tree under the hive that matches the store location.
 * For a current-user store whose certificate folder under the roaming application data folder
 * exists, a FileSystemWatcher is also set up. Start and Stop switch both sources on and off
 * together, and Dispose releases the file watcher before the base. Every registry event, file
 * event or file watcher error raises the same argument-less event, so subscribers have to re-read
 * the store themselves.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Okta.Devices.SDK.Extensions;

namespace Okta.Devices.SDK.Win32
{
    internal class CertificateStoreWatcher : RegistryChangeWatcher
    {
        #region Constants

        /// <summary>
        /// Joined with the application data folder, the store key name and the suffix to build the
        /// certificate folder path, e.g. StoreName.My gives
        /// &lt;ApplicationData&gt;\Microsoft\SystemCertificates\My\Certificates.
        /// </summary>
        private const string SystemCertificateFolderPathPrefix = @"Microsoft\SystemCertificates";
        private const string SystemCertificateFolderPathSuffix = @"Certificates";

        #endregion Constants

        #region Constructor

        /// <summary>
        /// LocalMachine maps to the LocalMachine hive, and every other location maps to
        /// CurrentUser. The watch is a tree-change watch, so changes in subkeys of the store key
        /// also count.
        /// </summary>
        public CertificateStoreWatcher(StoreLocation location, StoreName name)
            : base(
                location == StoreLocation.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                $"SOFTWARE\\\\Microsoft\\\\SystemCertificates\\\\{GetStoreKeyName(name)}",
                RegistryChangeEventType.RegistryTreeChangeEvent)
        {
            Location = location;
            Name = name;

            // Must run after Location and Name are assigned, because the base constructor runs
            // first and InitializeFileWatcher reads both properties.
            InitializeFileWatcher();
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Certificate store location we are watching.
        /// </summary>
        public StoreLocation Location { get; }

        /// <summary>
        /// Certificate store name we are watching.
        /// </summary>
        public StoreName Name { get; }

        #endregion Public Properties

        #region Public Methods

        /// <inheritdoc />
        public override void Start()
        {
            base.Start();

            // fileSystemWatcher stays null for LocalMachine stores, or when the certificate folder
            // was missing at construction; then only the registry watch runs.
            if (this.fileSystemWatcher != null)
            {
                this.fileSystemWatcher.EnableRaisingEvents = true;
            }
        }

        /// <inheritdoc />
        public override void Stop()
        {
            // Stops the registry watch first, then mutes file events. The file watcher object is
            // kept so a later Start can re-enable it.
            base.Stop();

            if (this.fileSystemWatcher != null)
            {
                this.fileSystemWatcher.EnableRaisingEvents = false;
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Overriden method to implement OS-specific certificate store change functionality.
        /// </summary>
        /// <param name="changeEvent">The arguments passed to the OS-specific callback</param>
        protected override void OnRegistryChange(RegistryChangeEvent changeEvent)
        {
            OktaAuthenticator.Logger.WriteDebugEx($"Got registry change event for {this.Location}\\\\{this.Name}");

            // Raises the event with no details about what changed.
            OnStoreChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Dispose API to be used by inheriting classes for implementing IDisposable
        /// functionality
        /// </summary>
        /// <param name="disposing">True when consumer code calls managed Dispose()</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The file watcher is released only on an explicit Dispose, not from a finalizer
                // path.
                this.fileSystemWatcher?.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion Protected Methods

        #region Private Helper Methods

        /// <summary>
        /// Returns the registry key and folder name of a certificate store.
        /// </summary>
        private static string GetStoreKeyName(StoreName name)
        {
            // StoreName.CertificateAuthority is stored under "CA". Every other store uses its enum
            // name, e.g. StoreName.Root gives "Root". The same name serves both the registry key
            // and the folder.
            return name == StoreName.CertificateAuthority ? "CA" : name.ToString();
        }

        /// <summary>
        /// Initializes the file system watcher when the certificate store location is current
        /// user.
        /// </summary>
        private void InitializeFileWatcher()
        {
            // Only current-user stores get file watching; machine stores rely on the registry
            // watch alone.
            if (this.Location != StoreLocation.CurrentUser)
            {
                return;
            }

            var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var certificateFolderLocation = Path.Combine(
                applicationData,
                SystemCertificateFolderPathPrefix,
                GetStoreKeyName(this.Name),
                SystemCertificateFolderPathSuffix);

            // The folder is checked only once, here. If it is created later, no file watcher is
            // added for this instance.
            if (!Directory.Exists(certificateFolderLocation))
            {
                return;
            }

            OktaAuthenticator.Logger.WriteInfoEx($"Initializing file system watcher for certificates at {this.Location}\\{this.Name}");

            this.fileSystemWatcher = new FileSystemWatcher(certificateFolderLocation);
            // Covers content writes, access times, and file or subfolder name changes. Created,
            // Deleted, Renamed and Changed all go to the same handler.
            this.fileSystemWatcher.NotifyFilter = NotifyFilters.LastAccess |
                                                  NotifyFilters.LastWrite |
                                                  NotifyFilters.FileName |
                                                  NotifyFilters.DirectoryName;

            // Add event handlers.
            this.fileSystemWatcher.Changed += OnFileChanged;
            this.fileSystemWatcher.Created += OnFileChanged;
            this.fileSystemWatcher.Deleted += OnFileChanged;
            this.fileSystemWatcher.Renamed += OnFileChanged;
            this.fileSystemWatcher.Error += OnFileError;
        }

        private void OnFileError(object sender, ErrorEventArgs e)
        {
            // A watcher error is also reported as a store change, so subscribers re-check the
            // store even when the specific change is unknown.
            OktaAuthenticator.Logger.WriteInfoEx($"Got file error event for {this.Location}\\\\{this.Name}");

            OnStoreChange?.Invoke(this, EventArgs.Empty);
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            OktaAuthenticator.Logger.WriteInfoEx($"Got file change event for {this.Location}\\\\{this.Name}");

            OnStoreChange?.Invoke(this, EventArgs.Empty);
        }

        #endregion Private Helper Methods

        #region Public Events

        /// <summary>
        /// Event which will be triggered when certificate store is changed.
        /// </summary>
        public event EventHandler OnStoreChange;

        #endregion Public Events

        #region Private Fields

        /// <summary>
        /// Non-null only for a current-user store whose certificate folder existed at construction;
        /// owned and disposed by this instance.
        /// </summary>
        private FileSystemWatcher fileSystemWatcher;

        #endregion Private Fields
    }
}
