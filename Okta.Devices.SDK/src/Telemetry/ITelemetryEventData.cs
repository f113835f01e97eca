using System.Linq;

namespace Okta.Devices.SDK.Telemetry
{
    /// <summary>
    /// Telemetry event data.
    /// </summary>
    public interface ITelemetryEventData
    {
        /// <summary>
        /// Gets the event name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the event path.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Gets the data attached to the event.
        /// </summary>
        ILookup<string, object> DataBag { get; }
    }
}
