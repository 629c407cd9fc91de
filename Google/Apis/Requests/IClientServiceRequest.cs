/*
 * Typed request contract that adds synchronous and asynchronous execution yielding TResponse to
 * the non-generic IClientServiceRequest.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Apis.Requests
{
    [ComVisible(true)]
    public interface IClientServiceRequest<TResponse> : IClientServiceRequest
    {
        Task<TResponse> ExecuteAsync();

        Task<TResponse> ExecuteAsync(CancellationToken cancellationToken);

        TResponse Execute();
    }
}
