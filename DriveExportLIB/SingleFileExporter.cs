/*
 * Saves one Google Drive item into a local folder. Process chooses an action from the item's MIME
 * type and builds a local name, shortening it with a hash if needed and resolving it through the
 * file mapper. It skips the write when the existing local file already matches; otherwise it
 * downloads or exports the item with retries, checks the MD5, and stamps the modification time.
 * The outcome is returned as an ExportedItem and tallied in Counters. Log and Counters are set
 * after construction: Log may stay null, but Counters is used without a null check, so it must be
 * assigned before Process runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DriveExportLIB.db;
using Google;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;

namespace DriveExportLIB
{
    /// <summary>
    /// Holds the Drive service, the user or shared-drive label, the name mapper, the configuration
    /// and the cancellation token used by every download it performs.
    /// </summary>
    public class SingleFileExporter
    {
        DriveService _driveService;
        string _currentuserEmailOrTeamDrive;
        GID2FileMap _fileMapper;
        DriveExportConfig _cfg;
        CancellationToken _cancellationToken;

        public Log Log { get; set; }
        public Counters Counters { get; set; }

        /// <summary>
        /// Forwards to the Log delegate only when one is assigned, so an exporter without a logger
        /// drops its messages instead of failing.
        /// </summary>
        void DoLog(DriveExportLIB.LogLevel level, string userName, string message)
        {
            if (Log != null)
            {
                Log(level, userName, message);
            }
        }

        public SingleFileExporter(DriveService driveService, string currentuserEmailOrTeamDrive, GID2FileMap fileMapper, DriveExportConfig cfg, CancellationToken cancellationToken)
        {
            this._driveService = driveService;
            this._currentuserEmailOrTeamDrive = currentuserEmailOrTeamDrive;
            this._fileMapper = fileMapper;
            this._cfg = cfg;
            this._cancellationToken = cancellationToken;
        }


        /// <summary>
        /// Failures inside the retry loop are caught and recorded in the returned item's Result and
        /// ErrorDetails rather than thrown; the item also carries the size, the duration and the
        /// final local name.
        /// </summary>
        public ExportedItem Process(Google.Apis.Drive.v3.Data.File driveFile, string currentFolderPath)
        {
            DoLog(LogLevel.DEBUG, _currentuserEmailOrTeamDrive, "ProcFile : " + currentFolderPath + " --> " + driveFile.Name);
            Counters.IncrementDocProcessed();

            //get action
            var action = DetectTheAction(driveFile.MimeType);

            //download file
            DateTime t_begin = DateTime.Now;
            MediaDownloadResult downloadResult = MediaDownloadResult.UNDEFINED;
            string details = null;
            long bytesDownloaded = 0;
            string fileNameWithoutPath = null;

            // Fields start with placeholder values (empty name, size and time of -1, UNDEFINED
            // result) and are overwritten with the real outcome after the loop.
            ExportedItem itm = new ExportedItem()
            {
                UserName = _currentuserEmailOrTeamDrive,
                GoogleID = driveFile.Id,
                Title = driveFile.Name,
                ModifiedDate = driveFile.ModifiedTime,
                Action = action.Type,
                LocalFolder = currentFolderPath,
                LocalFileName = "",
                Result = MediaDownloadResult.UNDEFINED,
                Format = "",
                Size = -1,
                DownloadDate = DateTime.Now,
                DownloadTimeMillis = -1,
                IsOrphaned = false
            };


            // Allows up to five attempts: each pass decrements first, and the loop repeats only
            // while the result is ERROR and the counter is not zero. A first failure leaves 4, and
            // the fifth failure leaves 0, which stops the loop. Setting gaRetry to 0 inside a pass
            // forces that pass to be the last.
            int gaRetry = 5;
            do
            {
                gaRetry--;
                details = null;
                try
                {
                    if (action.Type == ExportAction.IGNORE)
                    {
                        // Braces around the name mark the recorded item as having no local file.
                        // Continue jumps to the loop test, and because NOT_MANAGED is not ERROR,
                        // the loop ends after this one pass.
                        fileNameWithoutPath = "{" + driveFile.Name + "}";
                        downloadResult = MediaDownloadResult.NOT_MANAGED;
                        continue;
                    }

                    // Exported documents get the configured prefix plus the export extension:
                    // "Budget" with an empty prefix and extension "xlsx" becomes "Budget.xlsx".
                    // Shortening runs before mapping, so the mapper sees the final, length-limited
                    // name.
                    string fileNameWithoutPathToMap = driveFile.Name + ((action.Type == ExportAction.EXPORT) ? _cfg.CustomExtensionPrefixForDocuments + "." + action.FileExtension : "");
                    fileNameWithoutPathToMap = CutTooLongFileName(fileNameWithoutPathToMap);
                    fileNameWithoutPathToMap = _fileMapper.ResolveMapping(driveFile.Id, currentFolderPath, fileNameWithoutPathToMap);

                    fileNameWithoutPath = fileNameWithoutPathToMap;
                    string fileNameFP = Path.Combine(currentFolderPath, fileNameWithoutPathToMap);
                    // Exported documents have no remote size that matches the exported bytes, so
                    // null makes CheckIfFileMustBeWrite use its zero-length test instead of a size
                    // comparison.
                    long? remoteSizeIfPresent = (action.Type == ExportAction.EXPORT) ? null : driveFile.Size;

                    if (!CheckIfFileMustBeWrite(fileNameFP, driveFile.ModifiedTime.Value, remoteSizeIfPresent, driveFile.Md5Checksum))
                    {
                        downloadResult = MediaDownloadResult.SKIP;
                        continue;
                    }

                    try
                    {
                        IDownloadProgress progress;
                        // FileMode.Create truncates any existing file, so each retry starts from
                        // an empty file instead of appending to a partial one.
                        using (FileStream outStream = new FileStream(fileNameFP, FileMode.Create))
                        {
                            progress = null;
                            Counters.IncrementGAPICalls();
                            if (action.Type == ExportAction.EXPORT)
                            {
                                itm.Format = action.FileExtension;
                                Exporter.PL.Execute(() => { progress = _driveService.Files.Export(driveFile.Id, action.ExportMimeTpye).DownloadAsync(outStream, _cancellationToken).Result; });
                                // An empty export with workaround 1 disabled is treated as final:
                                // gaRetry is set to 0, so the exception is recorded as ERROR
                                // without another attempt.
                                if ((progress.BytesDownloaded == 0) && (!_cfg.ActivateWA1))
                                {
                                    gaRetry = 0;
                                    throw new ExportedFileIsEmptyException("Exported file is zero length [" + fileNameFP + "] EXCEPTION: " + progress.Exception?.Message, fileNameFP);
                                }
                            }
                            else // file type is STANDARD
                            {
                                itm.Format = "BINARY";
                                Exporter.PL.Execute(() =>
                                {
                                    var req = _driveService.Files.Get(driveFile.Id);
                                    progress = req.DownloadAsync(outStream, _cancellationToken).Result;


                                    // When Drive answers 403 with reason cannotDownloadAbusiveFile
                                    // and the configuration confirms acknowledgment, the request
                                    // is repeated with AcknowledgeAbuse set and writes into the
                                    // same output stream.
                                    if (progress.Exception is GoogleApiException gex
                                        && gex.HttpStatusCode == HttpStatusCode.Forbidden
                                        && gex.Error != null
                                        && gex.Error.Errors != null
                                        && gex.Error.Errors.Count > 0
                                        && gex.Error.Errors[0].Reason == "cannotDownloadAbusiveFile"
                                        && _cfg.GoogleAcknowledgeAbuse == DriveExportConfig.GoogleAcknowledgeAbuseConfirm
                                        )
                                    {
                                        req = _driveService.Files.Get(driveFile.Id);
                                        req.AcknowledgeAbuse = true;
                                        progress = req.DownloadAsync(outStream, _cancellationToken).Result;
                                    }

                                });
                            }
                            // Recorded for every attempt, so a failed final attempt still reports
                            // the bytes it received.
                            bytesDownloaded = progress.BytesDownloaded;
                            if (progress.Status == DownloadStatus.Failed)
                            {
                                details = "Error in MediaDownloader. Filename: [" + fileNameFP + "]  EXCEPTION: " + progress.Exception?.Message + " {RETRY=" + gaRetry + "}";
                                //execute google bug workaround
                                if (_cfg.ActivateWA1 && BigExportWorkAround.CanRun(progress.Exception))
                                {
                                    if (_cfg.DebugMode)
                                    {
                                        DoLog(LogLevel.INFOM, _currentuserEmailOrTeamDrive, "Standard error was: " + details);
                                        DoLog(LogLevel.INFOM, _currentuserEmailOrTeamDrive, "Try WORKAROUND1");
                                    }

                                    Counters.IncrementGAPICalls();
                                    var wa1Res = BigExportWorkAround.Execute(_driveService, driveFile, outStream).Result;
                                    downloadResult = wa1Res.DownloadResult;
                                    bytesDownloaded = wa1Res.FileSize;
                                    if (downloadResult == MediaDownloadResult.OK)
                                    {
                                        details = null; //success
                                        Counters.IncrementWA1OK();
                                    }
                                    else
                                    {
                                        Counters.IncrementWA1ERR();
                                    }
                                    DoLog(downloadResult == MediaDownloadResult.OK ? LogLevel.INFOM : LogLevel.WARNG, _currentuserEmailOrTeamDrive, "WORKAROUND1 >>> Result: " + wa1Res.DownloadResult + " >>> Info: " + wa1Res.LogMessage);
                                }
                                else
                                {
                                    DoLog(LogLevel.ERROR, _currentuserEmailOrTeamDrive, details + Environment.NewLine + progress.Exception?.ToString());
                                    downloadResult = MediaDownloadResult.ERROR;
                                }
                            }
                            else if (progress.Status == DownloadStatus.Completed)
                            {
                                downloadResult = MediaDownloadResult.OK;
                            }
                            else
                            {
                                // Any status other than Failed or Completed is turned into an
                                // exception, which the generic handler below wraps and the loop
                                // retries.
                                throw new System.ApplicationException("Unmanaged MediaDownloader status [" + progress.Status + "]");
                            }
                        } //using

                        // The hash is computed after the using block has closed the output stream,
                        // so it reads the complete written file. The comparison ignores case
                        // because the local hash comes out in uppercase hex.
                        if (downloadResult == MediaDownloadResult.OK && !string.IsNullOrEmpty(driveFile.Md5Checksum))
                        {
                            string localHash = CalculateMD5(fileNameFP).ToLower();
                            if (localHash.ToLower() != driveFile.Md5Checksum.ToLower())
                            {
                                throw new WrongFileMD5("[" + fileNameFP + "] localHash={" + localHash + "} googleHash={" + driveFile.Md5Checksum + "}");
                            }
                        }

                        if (downloadResult == MediaDownloadResult.OK)
                        {
                            // Setting the write time to Drive's modified time is what later lets
                            // CheckIfFileMustBeWrite treat the file as up to date.
                            new FileInfo(fileNameFP).LastWriteTime = driveFile.ModifiedTime.Value;
                        }
                    }
                    catch (PathTooLongException ex)
                    {
                        // Retrying the same path cannot help, so the counter is cleared and the
                        // loop ends after this attempt.
                        gaRetry = 0;
                        throw new MyPathTooLongException("The specified path or file name is too long [" + fileNameFP + "]", ex, fileNameFP);
                    }
                    catch (CustomException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new GeneralErrorDownload("Filename: [" + fileNameFP + "] Exception: " + ex.Message, ex);
                    }
                }
                catch (Exception ex)
                {
                    //do retry
                    details = "ERROR - file={" + driveFile.Name + "} Exception={" + ex.Message + "} Retry={" + gaRetry + "}";
                    // Any exception from this attempt ends as ERROR. ErrorDetails keeps only the
                    // exception message, while the longer text goes to the log.
                    DoLog(LogLevel.ERROR, _currentuserEmailOrTeamDrive, details);
                    if (_cfg.DebugMode)
                    {
                        DoLog(LogLevel.ERROR, _currentuserEmailOrTeamDrive, "Exception details:" + ex.ToString());
                    }
                    downloadResult = MediaDownloadResult.ERROR;
                    details = ex.Message;
                }
            } while (downloadResult == MediaDownloadResult.ERROR && gaRetry != 0);

            DateTime t_end = DateTime.Now;
            var dur = t_end.Subtract(t_begin);
            double durTotSec = dur.TotalSeconds;
            // Throughput counters are fed only when bytes arrived, so skipped and ignored items do
            // not lower the averages.
            if (bytesDownloaded > 0)
            {
                Counters.AddToMediaDownloadByte(bytesDownloaded);
                Counters.AddToMediaDownloadTime(durTotSec);
            }

            if (details != null)
            {
                // Tabs and line breaks are removed so the stored error detail stays on one line.
                details = new Regex("\t|\r|\n").Replace(details, "");
            }

            itm.Result = downloadResult;
            itm.ErrorDetails = details;
            itm.Size = bytesDownloaded;
            // Whole milliseconds, truncated by the int cast.
            itm.DownloadTimeMillis = (int)(durTotSec * 1000);
            itm.LocalFileName = fileNameWithoutPath;


            //update counters
            UpdateMediaDownloadCounter(downloadResult);

            return itm;
        }

        MimeTypeAction DetectTheAction(string mimeType)
        {
            // SingleOrDefault throws if two list entries share the MIME type. This call runs
            // before the retry loop's try, so such an error leaves Process.
            var item = CommonProcessing.MimeTypeExportExtensionList.SingleOrDefault(x => x.ItemMimeType == mimeType);

            if (item != null)
            {//i know this mime.. hence I can export it
                return new MimeTypeAction
                {
                    Type = ExportAction.EXPORT,
                    ExportMimeTpye = item.ExportMimeType,
                    FileExtension = item.FileExtension
                };
            }

            // Known Google types were handled above; any other type under the Drive application
            // prefix has no local form and is ignored. Everything else is downloaded as plain
            // bytes.
            if (mimeType.StartsWith(MimeType.DriveGenericApps))
            {//i don't know the mime and it looks like a Google application and not a real file, I don't know how to export to local file so I ignore it
                return new MimeTypeAction { Type = ExportAction.IGNORE, ExportMimeTpye = null, FileExtension = null };
            }

            //i don't know the mime.. but it looks like a file: I try a standard download
            return new MimeTypeAction { Type = ExportAction.DOWNLOAD, ExportMimeTpye = null, FileExtension = null };
        }

        /// <summary>
        /// Reduce fileName size
        /// </summary>
        string CutTooLongFileName(string fileName)
        {
            // Keeps the extension and appends an underscore and 8 hex characters from a hash of
            // the full name, so two long names that share a prefix stay distinct. For example,
            // with a limit of 10, "averylongname.pdf" has the extension ".pdf", so keepLen is 6
            // and the result is "averyl_" plus 8 hex characters plus ".pdf". keepLen is floored at
            // 1 for extensions that alone reach the limit.
            if (fileName.Length > _cfg.MaxFilenameLength)
            {
                string ext = Path.GetExtension(fileName);
                int keepLen = _cfg.MaxFilenameLength - ext.Length;
                if (keepLen < 1)
                {
                    keepLen = 1;
                }
                fileName = fileName.Substring(0, keepLen) + "_" + CalculateHash(fileName) + ext;
            }
            return fileName;
        }

        /// <summary>
        /// Checks whether a file must be write to filesystem or not
        /// </summary>
        bool CheckIfFileMustBeWrite(string fileNameFP, DateTime modifiedDT, long? size, string md5Checksum)
        {
            // Checks run from cheapest to costliest: a missing file, then size or emptiness, then
            // the timestamp, then the optional MD5. The first check that differs forces a write,
            // and a file that passes them all is skipped.
            if (!System.IO.File.Exists(fileNameFP))
            {
                return true;
            }

            long localFileLen = new System.IO.FileInfo(fileNameFP).Length;

            if (size.HasValue)
            { //google type=FILE --> the file should have a defined size
                if (localFileLen != size.Value)
                {
                    return true;
                }
            }
            else
            {//google type=GDOC/GSHEET/GSLIDE --> these files doesn' have a defined size.  Usually this type of item have 0 lenght.. hence a zero-length file should not be exported again!
                // An exported document saved as zero bytes is treated as incomplete and written
                // again.
                if (localFileLen == 0)
                {
                    return true;
                }
            }

            // Allows up to 2 seconds of difference to absorb file-system timestamp precision. A
            // local time of 10:00:01 against a remote 10:00:00 gives 1 second, so the file is not
            // rewritten.
            var dif = Math.Abs(new System.IO.FileInfo(fileNameFP).LastWriteTime.Subtract(modifiedDT).TotalSeconds);
            if (dif > 2)
            {
                return true;
            }

            // Hashing reads the whole file, so it runs only when enabled in the configuration and
            // Drive supplied a checksum.
            if (_cfg.ActivateMD5Check && !string.IsNullOrEmpty(md5Checksum))
            {
                var localHash = CalculateMD5(fileNameFP).ToLower();
                if (localHash != md5Checksum.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the hash be read even if another handle still has the file
        /// open. Returns 32 uppercase hex characters with the dashes removed.
        /// </summary>
        string CalculateMD5(string fileNameFP)
        {
            using (var stream = new FileStream(fileNameFP, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                using (var md5 = MD5.Create())
                {
                    var hashU = md5.ComputeHash(stream);
                    var hash = BitConverter.ToString(hashU).Replace("-", ""); //without minus
                    return hash;
                }
            }
        }

        /// <summary>
        /// Uses only the first 4 bytes of the MD5 of the UTF-8 text, giving 8 lowercase hex
        /// characters for the shortened-name suffix.
        /// </summary>
        string CalculateHash(string value)
        {
            using (var md5 = MD5.Create())
            {
                var hashU = md5.ComputeHash(Encoding.UTF8.GetBytes(value));
                var hash = BitConverter.ToString(hashU, 0, 4).Replace("-", string.Empty).ToLower(); //4 bytes
                return hash;
            }
        }

        /// <summary>
        /// Each final result raises at most one counter; UNDEFINED raises none.
        /// </summary>
        void UpdateMediaDownloadCounter(MediaDownloadResult result)
        {
            if (result == MediaDownloadResult.OK)
            {
                Counters.IncrementMediaDownloadOK();
            }
            if (result == MediaDownloadResult.ERROR)
            {
                Counters.IncrementMediaDownloadERR();
            }
            if (result == MediaDownloadResult.SKIP)
            {
                Counters.IncrementMediaSkipped();
            }
            if (result == MediaDownloadResult.NOT_MANAGED)
            {
                Counters.IncrementMediaNotManaged();
            }
        }
    }
}
