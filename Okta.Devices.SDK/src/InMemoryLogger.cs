using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Okta.Devices.SDK;

namespace Okta.Devices.SDK
{
    /// <summary>
    /// A simple logger that logs entries in memory, up to a capacity limit.
    /// </summary>
    public class InMemoryLogger : ConfigurableLogger
    {
        // Specifies the format string we need to use with DateTime.ToString for consistent timestamp serialization with TimeStampFormatString.
        internal const string TimeStampFormatString = "yyyy-MM-ddTHH:mm:ss.ffffZ";

        /// <summary>
        /// Number of slots in the ring; always at least 1, checked in the constructor.
        /// </summary>
        private readonly int capacity;
        private InMemoryLogEntry[] loggingCache;
        /// <summary>
        /// Index of the most recently written slot, or -1 when nothing has been written since the
        /// last Clear.
        /// </summary>
        private int currentPosition;

        /// <summary>
        /// Creates a new in-memory logger, using info log level.
        /// </summary>
        /// <param name="capacity">Capacity of the cache.</param>
        /// <param name="maxMessageLength">Maximum message length in bytes. Default: 8192 bytes.</param>
        public InMemoryLogger(int capacity, int maxMessageLength = DefaultMaxMessageLength)
            : this(capacity, LogLevel.Info, maxMessageLength)
        {
        }

        /// <summary>
        /// Creates a new in-memory logger.
        /// </summary>
        /// <param name="capacity">Capacity of the cache.</param>
        /// <param name="logLevel">The log level to initialize the logger to.</param>
        /// <param name="maxMessageLength">Maximum message length in bytes. Default: 8192 bytes.</param>
        public InMemoryLogger(int capacity, LogLevel logLevel, int maxMessageLength = DefaultMaxMessageLength)
            : base(logLevel, maxMessageLength)
        {
            if (capacity < 1)
            {
                throw new ArgumentException(nameof(capacity));
            }

            this.capacity = capacity;

            // Allocates the ring and resets the position; both constructors depend on this to
            // leave the cache usable.
            this.Clear();
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void Clear()
        {
            this.loggingCache = new InMemoryLogEntry[this.capacity];
            // -1 makes the first WriteLog increment land on slot 0.
            Interlocked.Exchange(ref this.currentPosition, -1);
        }

        /// <summary>
        /// Serializes log cache into a string.
        /// </summary>
        /// <returns>String representation of the log cache.</returns>
        public override string ToString()
        {
            // -1 means nothing was logged since the last Clear, so the output is empty rather than
            // a run of blank lines.
            if (this.currentPosition == -1)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            // Starts one slot after the newest entry, which is the oldest once the ring has
            // wrapped. Example: capacity 4, position 3 starts at 0; position 1 starts at 2.
            int nextPosition = this.currentPosition == this.capacity - 1 ? 0 : this.currentPosition + 1;
            for (int i = 0; i < this.capacity; ++i)
            {
                // Slots stay null until the ring first fills, so they are skipped.
                if (this.loggingCache[nextPosition] != null)
                {
                    builder.AppendLine(this.loggingCache[nextPosition].ToString());
                }

                ++nextPosition;

                if (nextPosition == this.capacity)
                {
                    nextPosition = 0;
                }
            }

            return builder.ToString();
        }

        internal static string FormatTimeStampAsString(DateTime timeStamp)
        {
            // We always need this to format to the same string, regardless of current culture
            return timeStamp.ToString(TimeStampFormatString, CultureInfo.InvariantCulture);
        }

        protected override void WriteLog(LogLevel logLevel, string component, string message)
        {
            // Increment claims a slot without a lock, so concurrent writers get distinct positions
            // until the wrap.
            int newPosition = Interlocked.Increment(ref this.currentPosition);
            // Once past the end, the index wraps. Example: capacity 4 and position 3 give 4, which
            // becomes slot 0, and the shared position is reset so it does not grow without bound.
            if (newPosition >= this.capacity)
            {
                newPosition %= this.capacity;
                Interlocked.Exchange(ref this.currentPosition, newPosition);
            }

            this.loggingCache[newPosition] = new InMemoryLogEntry(logLevel, component, message);
        }

        private class InMemoryLogEntry
        {
            public InMemoryLogEntry(LogLevel logLevel, string component, string message)
            {
                // Timestamps are UTC, to match the trailing Z in TimeStampFormatString.
                this.TimeStamp = DateTime.UtcNow;
                this.LogLevel = logLevel;
                this.Component = component;
                this.Message = message;
            }

            public LogLevel LogLevel { get; }

            public DateTime TimeStamp { get; }

            public string Component { get; }

            public string Message { get; }

            public override string ToString()
            {
                // Example of the output: "[2000-01-01T00:00:00.0000Z][✅]:[Net] message".
                return "[" + FormatTimeStampAsString(this.TimeStamp) + "][" + GetLogLevelSymbol(this.LogLevel) + "]:[" + this.Component + "] " + this.Message;
            }

            private static string GetLogLevelSymbol(LogLevel logLevel)
            {
                switch (logLevel)
                {
                    case LogLevel.Error:
                    case LogLevel.Critical:
                        return "🛑";
                    case LogLevel.Warning:
                        // The variation selector asks for the emoji form of the warning sign.
                        return "⚠\uFE0F";
                    case LogLevel.Info:
                        return "✅";
                    case LogLevel.Debug:
                        return "🔧";
                    default:
                        return "❓";
                }
            }
        }
    }
}
