using System.Runtime.InteropServices;

namespace Google.Apis.Download
{
    /// <summary>
    /// An indicator if a download process is not started, still downloading, completed successfully, or failed
    /// because of an error.
    /// </summary>
    [ComVisible(true)]
    public enum DownloadStatus
    {
        /// <summary>The download process has not started yet.</summary>
        NotStarted,

        /// <summary>The download process has an ongoing status.</summary>
        Downloading,

        /// <summary>The download process is complete.</summary>
        Completed,

        /// <summary>The download process has failed.</summary>
        Failed
    }
}
