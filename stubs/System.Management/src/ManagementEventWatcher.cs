// Stands in for WMI's System.Management on machines without it (Mono has none).
namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Watches for WMI events. Nothing on this machine produces WMI events (registry changes
    /// included), so EventArrived is never raised.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        public ManagementEventWatcher(string query)
        {
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; }
    }
}
