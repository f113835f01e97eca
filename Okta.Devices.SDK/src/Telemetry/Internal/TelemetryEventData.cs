/*
 * Immutable telemetry event holding a name, a path and a data bag grouped by key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Okta.Devices.SDK.Telemetry.Internal
{
    internal class TelemetryEventData : ITelemetryEventData
    {
        public TelemetryEventData(string name, string path, IEnumerable<(string Name, object Value)> eventData)
        {
            this.Name = name;
            this.Path = path;
            // Null data becomes an empty lookup; repeated names are kept, so ("a",1) and ("a",2)
            // give DataBag["a"] yielding 1 then 2.
            this.DataBag = (eventData ?? Enumerable.Empty<(string, object)>()).ToLookup(l => l.Name, l => l.Value);
        }

        /// <inheritdoc />
        public string Name { get; }

        /// <inheritdoc />
        public string Path { get; }

        /// <inheritdoc />
        public ILookup<string, object> DataBag { get; }
    }
}
