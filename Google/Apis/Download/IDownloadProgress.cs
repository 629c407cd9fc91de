using System;
using System.Runtime.InteropServices;

namespace Google.Apis.Download
{
    /// <summary>
    /// Information about the current state of a media download.
    /// </summary>
    [ComVisible(true)]
    public interface IDownloadProgress
    {
        /// <summary>Gets the current download status.</summary>
        DownloadStatus Status { get; }

        /// <summary>Gets the total number of bytes the downloader has downloaded so far.</summary>
        long BytesDownloaded { get; }

        /// <summary>Gets the exception in case of a failed download.</summary>
        Exception Exception { get; }
    }
}
