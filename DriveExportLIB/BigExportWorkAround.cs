/*
 * Provides a fallback for Drive files whose export through the API fails because the export is too
 * large. CanRun recognises that failure from the first error reason of a GoogleApiException.
 * Execute closes the stream already opened for the file, downloads the document with a direct
 * export request on the Drive service's HttpClient, and writes it to the same path.
 * FakeDownloadProgress is a failed progress object whose exception carries that same reason, so
 * routing it through the usual failure handling makes CanRun return true.
 */
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;

namespace DriveExportLIB
{
    public class BigExportWorkAround
    {
        /// <summary>
        /// Only the first entry of the error list is inspected; a non-Google exception, or a null
        /// or empty level on the way, yields false.
        /// </summary>
        public static bool CanRun(Exception ex)
        {
            Google.GoogleApiException gex = ex as Google.GoogleApiException;

            if (gex == null) return false;

            if (gex.Error == null) return false;

            if (gex.Error.Errors == null) return false;
            if (gex.Error.Errors.Count == 0) return false;

            if (gex.Error.Errors[0].Reason == "exportSizeLimitExceeded")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public class Result
        {
            /// <summary>
            /// OK only when a 200 response was fully copied to disk; otherwise ERROR, with
            /// LogMessage giving the reason.
            /// </summary>
            public MediaDownloadResult DownloadResult { get; set; }
            public String LogMessage { get; set; }
            /// <summary>
            /// Bytes written to disk; stays 0 for every error result.
            /// </summary>
            public Int64 FileSize { get; set; }
        }

        public async static Task<Result> Execute(DriveService driveService, Google.Apis.Drive.v3.Data.File driveFile, FileStream currentFileOutStream)
        {
            //NEW WORK AROUND BASED ON HTTP REQUESTS
            string urlSuffix = null;

            // Documents, spreadsheets and presentations are exported as doc, xlsx and pptx
            // respectively; any other MIME type leaves the URL null.
            if (driveFile.MimeType == MimeType.DriveDocument)
            {
                urlSuffix = @"https://docs.google.com/document/d/" + driveFile.Id + "/export?format=doc";
            }

            if (driveFile.MimeType == MimeType.DriveSpreadsheet)
            {
                urlSuffix = @"https://docs.google.com/spreadsheets/d/" + driveFile.Id + "/export?format=xlsx";
            }

            if (driveFile.MimeType == MimeType.DrivePresentation)
            {
                urlSuffix = @"https://docs.google.com/presentation/d/" + driveFile.Id + "/export/pptx";
            }

            if (urlSuffix == null)
            {
                return new Result() { DownloadResult = MediaDownloadResult.ERROR, LogMessage = "MimeType not managed [" + driveFile.MimeType + "]" };
            }
            else
            {
                HttpResponseMessage rm = null;
                try
                {
                    // The caller's stream is closed because a new FileStream reopens the same path
                    // below, so the caller must not write to its stream after this call.
                    currentFileOutStream.Close(); //we will write the file with a different library
                    string fileNameFP = currentFileOutStream.Name;

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk instead of being buffered in memory first.
                    rm = await driveService.HttpClient.GetAsync(urlSuffix, HttpCompletionOption.ResponseHeadersRead);

                    if (rm.StatusCode == HttpStatusCode.OK)
                    {
                        Result r = new Result() { DownloadResult = MediaDownloadResult.OK, LogMessage = "OK" };

                        // FileMode.Create truncates whatever the closed stream had already
                        // written.
                        using (FileStream outStream = new FileStream(fileNameFP, System.IO.FileMode.Create))
                        {
                            using (System.IO.Stream httpResponseStream = await rm.Content.ReadAsStreamAsync())
                            {
                                await httpResponseStream.CopyToAsync(outStream);
                            }

                            // Length is read before the using block disposes the stream.
                            r.FileSize = outStream.Length;
                            return r;
                        }
                    }
                    else
                    {
                        return new Result() { LogMessage = "ERROR: HTTP response is " + (int)rm.StatusCode, DownloadResult = MediaDownloadResult.ERROR };
                    }
                }
                catch (Exception ex)
                {
                    // Network, HTTP and file errors all become an ERROR result instead of
                    // propagating to the caller.
                    return new Result() { DownloadResult = MediaDownloadResult.ERROR, LogMessage = "EXCEPTION: " + ex.Message };
                }
                finally
                {
                    // Disposed on every return path; still null when GetAsync itself threw.
                    rm?.Dispose();
                }
            }
        }

        public class FakeDownloadProgress : IDownloadProgress
        {
            public long BytesDownloaded
            {
                get
                {
                    return 0;
                }
            }

            public DownloadStatus Status
            {
                get
                {
                    return DownloadStatus.Failed;
                }
            }

            public Exception Exception
            {
               get
                {
                    // A new exception is built on each read of the property; its single error
                    // reason is the one CanRun checks for.
                    Google.GoogleApiException ex = new Google.GoogleApiException("fake", "fake");
                    ex.Error = new Google.Apis.Requests.RequestError();
                    ex.Error.Errors = new List<Google.Apis.Requests.SingleError>();
                    ex.Error.Errors.Add(new Google.Apis.Requests.SingleError() { Reason = "exportSizeLimitExceeded" });
                    return ex;
                }
            }
            
        }
    }

}
