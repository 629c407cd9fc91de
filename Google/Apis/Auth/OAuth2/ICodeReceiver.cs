using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;

namespace Google.Apis.Auth.OAuth2
{
    /// <summary>
    /// Receiver of authentication code which perfoms the authentication and gets the returned code.
    /// </summary>
    [ComVisible(true)]
    public interface ICodeReceiver
    {
        /// <summary>
        /// Gets the redirect URI.
        /// </summary>
        string RedirectUri { get; }

        /// <summary>Receives the authorization code.</summary>
        /// <param name="url">
        /// Authorization code request URL. The receiver must process this request.
        /// </param>
        /// <param name="taskCancellationToken">Cancellation token to cancel operation.</param>
        /// <returns>Response contains the code and state returned by the server.</returns>
        Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(
            AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken);
    }
}
