/*
 * Response schema that exposes a settable ETag string.
 */
using System.Runtime.InteropServices;

namespace Google.Apis.Requests
{
    [ComVisible(true)]
    public interface IDirectResponseSchema
    {
        string ETag { get; set; }
    }
}
