using System.Runtime.InteropServices;

namespace Google.Apis.Http
{
    /// <summary>A factory for a message handler to be used with <see cref="ConfigurableHttpClient"/>.</summary>
    [ComVisible(true)]
    public interface IHttpClientFactory
    {
        /// <summary>Creates a configurable HTTP client.</summary>
        /// <param name="args">Arguments used to create the client.</param>
        ConfigurableHttpClient CreateHttpClient(CreateHttpClientArgs args);
    }
}
