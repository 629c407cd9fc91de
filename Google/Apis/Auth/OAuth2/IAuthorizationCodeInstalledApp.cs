using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;

namespace Google.Apis.Auth.OAuth2
{
    /// <summary>
    /// Any IAuthorizationCodeInstalledApp class can prompt for an OAuth authorization code and
    /// monitor a localhost for the return.
    /// </summary>
    [ComVisible(true)]
    public interface IAuthorizationCodeInstalledApp
    {
        /// <summary>Gets an authorization code flow associated with the installed app.</summary>
        IAuthorizationCodeFlow Flow { get; }

        /// <summary>Gets the receiver of authentication code.</summary>
        ICodeReceiver CodeReceiver { get; }

        /// <summary>
        /// Authorizes the installed application to access user's protected data.
        /// </summary>
        /// <param name="userId">User identifier.</param>
        /// <param name="taskCancellationToken">Cancellation token to cancel operation.</param>
        Task<UserCredential> AuthorizeAsync(string userId, CancellationToken taskCancellationToken);
    }
}
