using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Apis.Download
{
    /// <summary>
    /// Handles downloads of media content.
    /// </summary>
    [ComVisible(true)]
    public interface IMediaDownloader
    {
        /// <summary>
        /// Sets the chunk size for downloads.
        /// </summary>
        int ChunkSize { get; set; }

        /// <summary>
        /// Requests a media object using the specified service.
        /// </summary>
        /// <param name="url">The URL pointing to the desired download resource.</param>
        /// <param name="stream">A stream to recieve the media download.</param>
        /// <returns>The final download progress.</returns>
        IDownloadProgress Download(string url, Stream stream);

        /// <summary>
        /// Requests a media object using the specified service asynchronously.
        /// </summary>
        /// <param name="url">The URL pointing to the desired download resource.</param>
        /// <param name="stream">A stream to recieve the media download.</param>
        /// <returns>A Task returning the final download progress</returns>
        Task<IDownloadProgress> DownloadAsync(string url, Stream stream);

        /// <summary>
        /// Requests a media object using the specified service asynchronously.
        /// </summary>
        /// <param name="url">The URL pointing to the desired download resource.</param>
        /// <param name="stream">A stream to recieve the media download.</param>
        /// <param name="cancellationToken">Cancellation token to cancel operation.</param>
        /// <returns>A Task returning the final download progress</returns>
        Task<IDownloadProgress> DownloadAsync(string url, Stream stream, CancellationToken cancellationToken);

        /// <summary>An progress changed event.</summary>
        event Action<IDownloadProgress> ProgressChanged;
    }
}
