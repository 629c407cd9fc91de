using System.Runtime.InteropServices;

namespace Google.Apis
{
    /// <summary>Defines how the ETag of a request is handled.</summary>
    [ComVisible(true)]
    public enum ETagAction
    {
        /// <summary>The default behaviour of the request is used.</summary>
        Default,

        /// <summary>The ETag is ignored.</summary>
        Ignore,

        /// <summary>The ETag is sent in an If-Match header.</summary>
        IfMatch,

        /// <summary>The ETag is sent in an If-None-Match header.</summary>
        IfNoneMatch
    }
}
