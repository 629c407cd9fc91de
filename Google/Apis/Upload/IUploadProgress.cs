using System;
using System.Runtime.InteropServices;

namespace Google.Apis.Upload
{
    /// <summary>Information about the current state of a media upload.</summary>
    [ComVisible(true)]
    public interface IUploadProgress
    {
        /// <summary>Gets the current upload status.</summary>
        UploadStatus Status { get; }

        /// <summary>Gets the total number of bytes the uploader has sent so far.</summary>
        long BytesSent { get; }

        /// <summary>Gets the exception in case of a failed upload.</summary>
        Exception Exception { get; }
    }
}
