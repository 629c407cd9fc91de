using System.Runtime.InteropServices;

namespace Google.Apis.Logging
{
    /// <summary>Log levels.</summary>
    [ComVisible(true)]
    public enum LogLevel
    {
        /// <summary>Enables all logging.</summary>
        All = 0,

        /// <summary>
        /// Enables all DEBUG messages.
        /// </summary>
        Debug = 100,

        /// <summary>
        /// Enables all INFO messages.
        /// </summary>
        Info = 200,

        /// <summary>
        /// Enables all WARN messages.
        /// </summary>
        Warning = 300,

        /// <summary>
        /// Enables all ERROR messages.
        /// </summary>
        Error = 400,

        /// <summary>
        /// Disables all logging.
        /// </summary>
        None = 1000
    }
}
