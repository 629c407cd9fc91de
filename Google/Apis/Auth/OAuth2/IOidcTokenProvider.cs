using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Apis.Auth.OAuth2
{
    /// <summary>Provides OpenID Connect (OIDC) tokens.</summary>
    [ComVisible(true)]
    public interface IOidcTokenProvider
    {
        /// <summary>Gets an OIDC token.</summary>
        /// <param name="options">OIDC token options.</param>
        /// <param name="cancellationToken">Cancellation token to cancel operation.</param>
        Task<OidcToken> GetOidcTokenAsync(OidcTokenOptions options, CancellationToken cancellationToken = default(CancellationToken));
    }
}
