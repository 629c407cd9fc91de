using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Apis.Http
{
    /// <summary>
    /// Interface for processing HTTP requests.
    /// </summary>
    [ComVisible(true)]
    public interface IHttpExecuteInterceptor
    {
        /// <summary>
        /// Asynchronously modifies an HTTP request, after a request is created but before the actual call.
        /// </summary>
        /// <param name="request">The HTTP request to modify.</param>
        /// <param name="cancellationToken">Cancellation token to cancel operation.</param>
        Task InterceptAsync(HttpRequestMessage request, CancellationToken cancellationToken);
    }
}
