using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Google.Apis.Http
{
    /// <summary>Defines a mechanism for handling exceptions that are caused during http execution.</summary>
    [ComVisible(true)]
    public interface IHttpExceptionHandler
    {
        /// <summary>
        /// Handles an exception that was caused during http execution. Returns a boolean representing whether the
        /// exception was acted upon.
        /// </summary>
        /// <param name="args">Arguments in case of an unhandled exception during an http request.</param>
        /// <returns>True if this handler handled the exception. False otherwise.</returns>
        Task<bool> HandleExceptionAsync(HandleExceptionArgs args);
    }
}
