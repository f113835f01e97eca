// Stands in for WMI's System.Management on machines without it (Mono has none).
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// One WMI object: its class and the properties this machine could answer. A property it
    /// could not answer reads as null, as WMI gives a property without a value.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        private readonly string className;
        private readonly IDictionary<string, object> properties;

        internal ManagementBaseObject(string className, IDictionary<string, object> properties)
        {
            this.className = className;
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public ManagementPath ClassPath => new ManagementPath { ClassName = this.className };

        public object this[string propertyName] => this.GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            return this.properties.TryGetValue(propertyName, out var value) ? value : null;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A WMI class instance returned by a query.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, IDictionary<string, object> properties)
            : base(className, properties)
        {
        }

        /// <summary>
        /// The classes this machine answers have no methods, so every call is refused as WMI
        /// refuses a method its class does not have.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            throw new ManagementException("Method not found: " + methodName);
        }
    }

    /// <summary>
    /// Options of a method call; none are used here.
    /// </summary>
    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// The path of a WMI object; only its class name is kept.
    /// </summary>
    public class ManagementPath
    {
        public string ClassName { get; set; }
    }

    /// <summary>
    /// Thrown for a query WMI would refuse.
    /// </summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
