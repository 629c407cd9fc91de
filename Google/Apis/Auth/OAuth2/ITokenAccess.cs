using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Apis.Auth.OAuth2
{
    /// <summary>
    /// An interface for providing an access token for new request.
    /// </summary>
    [ComVisible(true)]
    public interface ITokenAccess
    {
        /// <summary>
        /// Gets an access token for authorizing a new request. 
        /// </summary>
        /// <param name="authUri">The authorization URI which can be used to retrieve the credentials. If null, the
        /// default token URI can be used.</param>
        /// <param name="cancellationToken">Cancellation token to cancel operation.</param>
        /// <returns>String containing the header value authorizing a new request.</returns>
        Task<string> GetAccessTokenForRequestAsync(string authUri = null, CancellationToken cancellationToken = default(CancellationToken));
    }
}
