using Google.Apis.Util;
using System.Runtime.InteropServices;

namespace Google.Apis.Discovery
{
    /// <summary>Features which can be specified in a client service request.</summary>
    [ComVisible(true)]
    public enum Features
    {
        /// <summary>Requests a response format where messages are encapsulated within a "data" element.
        /// </summary>
        [StringValue("dataWrapper")]
        LegacyDataResponse
    }
}
