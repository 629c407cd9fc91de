using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Google.Apis.Http
{
    /// <summary>Defines a mechanism that can allow special response handling, e.g. exponential backoff.</summary>
    [ComVisible(true)]
    public interface IHttpUnsuccessfulResponseHandler
    {
        /// <summary>
        /// Handles a response who caused an error. Returns a boolean representing whether the response was acted
        /// upon.
        /// </summary>
        /// <param name="args">The unsuccessful response information.</param>
        /// <returns>True if this handler handled the response. False otherwise.</returns>
        Task<bool> HandleResponseAsync(HandleUnsuccessfulResponseArgs args);
    }
}
