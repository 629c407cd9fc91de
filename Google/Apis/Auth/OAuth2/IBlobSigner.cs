using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Apis.Auth.OAuth2
{
    /// <summary>
    /// Each implementation signs with its own key and algorithm. The result is Base64 text, not raw
    /// bytes.
    /// </summary>
    [ComVisible(true)]
    public interface IBlobSigner
    {
        /// <summary>
        /// Signs the provided blob using this signer's algorithm.
        /// </summary>
        /// <param name="blob">Contents to be signed.</param>
        /// <param name="cancellationToken">Cancellation token to cancel operation.</param>
        /// <returns>Base64-encoded signed blob.</returns>
        Task<string> SignBlobAsync(byte[] blob, CancellationToken cancellationToken = default(CancellationToken));
    }
}
