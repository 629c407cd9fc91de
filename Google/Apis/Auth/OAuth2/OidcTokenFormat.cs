using System.Runtime.InteropServices;

namespace Google.Apis.Auth.OAuth2
{
    /// <summary>
    /// The format options for the OIDC Token payload.
    /// </summary>
    [ComVisible(true)]
    public enum OidcTokenFormat
    {
        /// <summary>
        /// Standard JWT.
        /// </summary>
        Standard,

        /// <summary>
        /// Full JWT.
        /// </summary>
        Full,

        /// <summary>
        /// Full JWT with licences.
        /// </summary>
        FullWithLicences
    }
}
