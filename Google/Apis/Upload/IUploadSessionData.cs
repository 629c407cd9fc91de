using System;
using System.Runtime.InteropServices;

namespace Google.Apis.Upload
{
    /// <summary>
    /// Interface for data which is half-way through a resumable upload. It allows checking the resumption URI.
    /// </summary>
    [ComVisible(true)]
    public interface IUploadSessionData
    {
        /// <summary>Gets the resumption URI or null if there isn't an active one.</summary>
        Uri UploadUri { get; }
    }
}
