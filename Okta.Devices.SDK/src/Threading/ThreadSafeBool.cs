namespace Okta.Devices.SDK.Threading
{
    /// <summary>
    /// A flag that is read and written whole by any thread; its default value is false.
    /// </summary>
    public struct ThreadSafeBool
    {
        /// <summary>
        /// 1 for true, 0 for false; an int is always read and written in one step.
        /// </summary>
        private int value;

        /// <summary>
        /// Reads the flag.
        /// </summary>
        /// <param name="flag">The flag.</param>
        public static implicit operator bool(ThreadSafeBool flag)
        {
            return flag.value != 0;
        }

        /// <summary>
        /// Creates a flag with the given value.
        /// </summary>
        /// <param name="value">The value.</param>
        public static implicit operator ThreadSafeBool(bool value)
        {
            return new ThreadSafeBool { value = value ? 1 : 0 };
        }
    }
}
