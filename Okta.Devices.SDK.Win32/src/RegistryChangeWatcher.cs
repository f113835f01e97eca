using Microsoft.Win32;
using Okta.Devices.SDK.Extensions;
using Okta.Devices.SDK.Windows.Native.Interop;
using System;
using System.Globalization;
using System.Management;
using System.Text;

namespace Okta.Devices.SDK.Win32
{
  public abstract class RegistryChangeWatcher : IDisposable
  {
    private const string HiveNameLocalMachine = "HKEY_LOCAL_MACHINE";
    private const string HiveNameUsers = "HKEY_USERS";

    private readonly ManagementEventWatcher watcher;
    private readonly RegistryHive hive;
    private readonly string path;
    private bool disposed;

    public RegistryChangeWatcher(RegistryHive hive, string path, RegistryChangeEventType changeType)
    {
      string query = BuildQuery(hive, path, changeType);

      OktaAuthenticator.Logger.WriteDebugEx($"Creating registry watcher for {hive}\\{path}");

      // BuildQuery throws for an unsupported hive or change type, so a failed construction never
      // creates a WMI watcher.
      this.watcher = new ManagementEventWatcher(query);
      this.watcher.EventArrived += this.OnRegistryEvent;

      this.hive = hive;
      this.path = path;
    }

    public virtual void Start()
    {
      this.watcher.Start();
    }

    public virtual void Stop()
    {
      this.watcher.Stop();
    }

    /// <summary>
    /// Dispose the object
    /// </summary>
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// You must call watcher.Dispose() or watcher.Stop() before leaving the scope of your watcher object.
    /// If you do not do this, WMI continues to use resources even after your application terminates.
    /// </summary>
    /// <param name="disposing">true to dispose the object</param>
    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          this.watcher?.Dispose();
        }

        this.disposed = true;
      }
    }

    /// <summary>
    /// Builds a WQL query string for monitoring registry changes.
    /// </summary>
    /// <param name="hive">The registry hive.</param>
    /// <param name="path">The registry path.</param>
    /// <param name="eventType">The event to be watched for.</param>
    /// <returns>A WQL query string.</returns>
    private static string BuildQuery(RegistryHive hive, string path, RegistryChangeEventType eventType)
    {
      // None is not a WMI event class, so it is rejected before a query is built.
      if (eventType == RegistryChangeEventType.None)
      {
        throw new ArgumentException("Need to provide supported change type");
      }

      bool isCurrentUserRegistryHive = false;

      StringBuilder query = new StringBuilder("SELECT * FROM ");
      // The enum member name is used as the WMI event class name. TryParseChangeEvent parses the
      // class name back into the same enum, so the names must match exactly.
      query.Append(eventType);

      // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-value-change-events
      query.Append(" WHERE Hive='");
      if (hive == RegistryHive.LocalMachine)
      {
        query.Append(RegistryChangeWatcher.HiveNameLocalMachine);
      }
      else if (hive == RegistryHive.Users)
      {
        query.Append(RegistryChangeWatcher.HiveNameUsers);
      }
      else if (hive == RegistryHive.CurrentUser)
      {
        // WMI registry events cannot watch HKEY_CURRENT_USER. The current user's subtree under
        // HKEY_USERS, keyed by SID, is watched instead.
        query.Append(RegistryChangeWatcher.HiveNameUsers);
        isCurrentUserRegistryHive = true;
      }
      else
      {
        throw new NotSupportedException($"Registry hive {hive} is not supported");
      }

      query.Append("' AND RootPath='");

      // Modify the hive and path if user level is HKEY_CURRENT_USER
      // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-key-change-events
      if (isCurrentUserRegistryHive)
      {
        // In this verbatim string the two backslashes become an escaped single backslash in the
        // WQL literal. For example, RootPath becomes 'S-1-5-21-...\\Software' for path "Software".
        query.AppendFormat(CultureInfo.InvariantCulture, @"{0}\\", AccountLibrary.CurrentUserSidString);
      }

      // Single quotes are escaped so the path cannot end the string literal. A null path gives
      // RootPath=''.
      query.AppendFormat(CultureInfo.InvariantCulture, "{0}'", path?.Replace("'", "\\'"));

      return query.ToString();
    }

    /// <summary>
    /// A callback method that is invoked when a watched registry event occurs
    /// </summary>
    /// <param name="sender">The event stream object.</param>
    /// <param name="e">Event data.</param>
    private void OnRegistryEvent(object sender, EventArrivedEventArgs e)
    {
      // Events that are null or of an unknown class are only logged. The subclass is not called
      // for them.
      if (TryParseChangeEvent(e?.NewEvent, out RegistryChangeEvent changeEvent))
      {
        OktaAuthenticator.Logger.WriteDebugEx($"Received registry change event for {this.hive}\\\\{this.path}");
        this.OnRegistryChange(changeEvent);
      }
      else
      {
        OktaAuthenticator.Logger.WriteWarningEx($"Received invalid registry change event for {this.hive}\\\\{this.path}");
      }
    }

    /// <summary>
    /// When a watched registry event occurs, this method is invoked so that the inheriting class can track changes
    /// </summary>
    /// <param name="changeEvent">Event data.</param>
    protected abstract void OnRegistryChange(RegistryChangeEvent changeEvent);

    private static bool TryParseChangeEvent(ManagementBaseObject e, out RegistryChangeEvent changeEvent)
    {
      if (e == null)
      {
        changeEvent = default;
        return false;
      }

      if (!Enum.TryParse(e.ClassPath?.ClassName, out RegistryChangeEventType changeEventType))
      {
        changeEvent = default;
        return false;
      }

      // Exact docs available here
      // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-value-change-events
      // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-key-change-events
      string hive = (string)e.GetPropertyValue("Hive");
      // Tree events report the watched root as RootPath. Key and value events report the changed
      // key as KeyPath.
      string path = (string)(changeEventType == RegistryChangeEventType.RegistryTreeChangeEvent
        ? e.GetPropertyValue("RootPath")
        : e.GetPropertyValue("KeyPath"));

      // Only value events carry a value name. For other events it stays null.
      string valueName = changeEventType == RegistryChangeEventType.RegistryValueChangeEvent
         ? (string)e.GetPropertyValue("ValueName")
         : null;

      changeEvent = new RegistryChangeEvent(hive, changeEventType, path, valueName);

      return true;
    }
  }
}
