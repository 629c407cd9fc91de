using System.Runtime.InteropServices;

namespace Google.Apis.Discovery
{
    /// <summary>Supported versions of the discovery document.</summary>
    [ComVisible(true)]
    public enum DiscoveryVersion
    {
        /// <summary>
        /// Discovery v1.0 which is our base version.
        /// </summary>
        Version_1_0
    }
}
