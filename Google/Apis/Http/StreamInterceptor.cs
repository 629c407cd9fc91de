using System.Runtime.InteropServices;

namespace Google.Apis.Http
{
    /// <summary>A method used by HTTP clients to intercept data read and write operations to a stream.</summary>
    [ComVisible(true)]
    public delegate void StreamInterceptor(byte[] buffer, int offset, int count);
}
