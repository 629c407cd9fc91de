using System.Runtime.InteropServices;

namespace Google.Apis.Http
{
    /// <summary>
    /// An interface for initializing and configuring a <see cref="ConfigurableHttpClient"/>.
    /// </summary>
    [ComVisible(true)]
    public interface IConfigurableHttpClientInitializer
    {
        /// <summary>
        /// Initializes and configures the given http client.
        /// </summary>
        void Initialize(ConfigurableHttpClient httpClient);
    }
}
