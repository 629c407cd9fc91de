using System;
using System.Runtime.InteropServices;

namespace Google.Apis.Http
{
    /// <summary>Which circumstances to add an exponential backoff on.</summary>
    [Flags]
    [ComVisible(true)]
    public enum ExponentialBackOffPolicy
    {
        /// <summary>No exponential backoff.</summary>
        None = 0,

        /// <summary>Backoff on exceptions, e.g. HttpRequestExceptions.</summary>
        Exception = 1,

        /// <summary>Backoff on a 503 server unavailable response.</summary>
        UnsuccessfulResponse503 = 2
    }
}
