/*
 * Downloads or exports the files of one team drive into a local folder tree and brings that tree
 * in line with the drive. Exec reads the drive's full item list through GoogleServices, sanitizes
 * names and builds a parent-to-children index. BuildFoldersStructure then walks that index from
 * the drive ID, creates local folders and fills _folderLookupByGoogleID, which the download step
 * reads later. Non-folder items go into a ConcurrentQueue drained by several identical workers;
 * each hands one item to DownloadOrExportItem, which records the result in _exportHistory and the
 * saved file name in _processedFilesByFolder, each under its own lock. If the run was neither
 * cancelled nor cut off by the item limit, CleanupFolders uses those names to remove extra local
 * files. Finally the file list and the ID-to-name map are written and the drive's Status is set.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using File = Google.Apis.Drive.v3.Data.File;

namespace DriveExportLIB
{
    /// <summary>
    /// An instance serves one team drive and one Exec call: _folderLookupByGoogleID is filled by
    /// Add and never cleared, so a second Exec would throw when the root ID is added again.
    /// </summary>
    public class TeamDriveExporter
    {
        /// <summary>
        /// The mapper and file-list names are passed to RemoveExtraFiles as exclusions so cleanup
        /// leaves them in place; the deleted-items folder name goes to both removal helpers.
        /// </summary>
        private const string FILEMAPPER_FILENAME = "___mapper.xml";
        private const string FILELIST_FILENAME = "___fileList.txt";
        private const string DELETEDITEMS_FOLDERNAME = "___DeletedItems";

        private DriveExportConfig _cfg;
        /// <summary>
        /// Negative means no limit; otherwise the workers stop once the shared item counter goes
        /// past this value.
        /// </summary>
        private int _maxElements;
        private CancellationToken _cancellationToken;

        private GID2FileMap _fileMapper;

        private MyTeamDrive _myTeamDrive;
        private string _rootOutputFolder;
        private string _userFileListFileName;

        /// <summary>
        /// Holds one entry per file handled, whether exported or rejected; workers append under
        /// _exportHistoryLocker, and each Exec recreates it.
        /// </summary>
        private List<ExportedItem> _exportHistory;
        /// <summary>
        /// Maps a parent folder's Google ID to the local file names written there in this run;
        /// CleanupFolders treats these as the files to keep.
        /// </summary>
        private Dictionary<string, List<string>> _processedFilesByFolder;
        private readonly object _exportHistoryLocker = new object();
        private readonly object _processedFilesByFolderLocker = new object();

        /// <summary>
        /// Maps a folder's Google ID to its local full path, with the team drive ID mapped to the
        /// output root. Only BuildFoldersStructure writes it, and it finishes before any worker
        /// starts, so workers read it without a lock.
        /// </summary>
        private Dictionary<string, string> _folderLookupByGoogleID = new Dictionary<string, string>();

        public TelemetryGateway TelemetryAgent { get; set; }

        public Counters Counters { get; set; }

        public Log Log { get; set; }

        public LogExportedItem LogExportedItem { get; set; }

        public UserProgress UserProgress { get; set; }

        public TeamDriveExporter(MyTeamDrive myTeamDrive, string outputFolder, DriveExportConfig cfg, int maxElements, CancellationToken cancellationToken)
        {
            this._myTeamDrive = myTeamDrive;
            this._rootOutputFolder = outputFolder;
            this._cfg = cfg;
            this._maxElements = maxElements;
            this._cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Each callback helper does nothing when its delegate is unset, so the exporter runs
        /// without any sinks attached.
        /// </summary>
        private void DoLog(LogLevel level, string message)
        {
            if (this.Log != null)
            {
                this.Log(level, _myTeamDrive.TeamDriveID, message);
            }
        }

        private void DoLogExportedItem(ExportedItem item)
        {
            if (this.LogExportedItem != null)
            {
                this.LogExportedItem(item);
            }
        }

        private void DoUserProgress(int processedDocs, int totalDocs)
        {
            if (this.UserProgress != null)
            {
                this.UserProgress(_myTeamDrive.TeamDriveID, processedDocs, totalDocs);
            }
        }

        /// <summary>
        /// Returns the shared counter of dequeued items, which also counts items dequeued after the
        /// limit was passed. Exceptions inside the main block are caught here and recorded in the
        /// drive's Status and error fields instead of being thrown.
        /// </summary>
        public int Exec()
        {
            this.DoLog(LogLevel.INFOM, "Processing team drive:   [" + _myTeamDrive.TeamDriveID + "] by " + _myTeamDrive.FirstUserEmail);
            int processedItemCount = 0;

            try
            {
                if (this.TelemetryAgent != null)
                {
                    this.TelemetryAgent.NotifyEvent(this._myTeamDrive, (int)LogLevel.INFOM, "TeamDrive", "", "Start", "");
                }

                // Runs first so that a file list left by an earlier run does not remain next to
                // this run's output.
                this.SetupUserFilelist();

                try
                {
                    // If loading throws InvalidOperationException, an empty map is used and the
                    // export goes on; the failure is reported to telemetry as an error.
                    this._fileMapper = GID2FileMap.LoadFromFile(Path.Combine(this._rootOutputFolder, FILEMAPPER_FILENAME), true);
                }
                catch (InvalidOperationException ex)
                {
                    this._fileMapper = new GID2FileMap();
                    if (this.TelemetryAgent != null)
                    {
                        this.TelemetryAgent.NotifyEvent(this._myTeamDrive, (int)LogLevel.ERROR, "TeamDrive", "", "user-level-exception: " + ex.Message, ex.ToString());
                    }
                }

                bool licenseLimitReached = false;
                List<string> feedbackInfos;
                // The service stays open for the whole worker phase, because every
                // SingleFileExporter uses it.
                using (DriveService driveService = GoogleServices.BuildDriveService(this._cfg, this._myTeamDrive.FirstUserEmail, true))
                {
                    // JUST READ ALL !!!!!!!
                    List<File> allGoogleItemsBeforeSanitization = GoogleServices.GetAllItemsFromGoogleDrive(driveService, this._myTeamDrive.TeamDriveID, this._cancellationToken, this.Counters, this.Log, this._myTeamDrive.TeamDriveID, this._cfg, out feedbackInfos);
                    feedbackInfos.ForEach(x =>
                    {
                        if (this.TelemetryAgent != null)
                        {
                            this.TelemetryAgent.NotifyEvent(this._myTeamDrive, (int)LogLevel.INFOM, "TeamDrive", "", x, "");
                        }
                    });
                    this.DoLog(LogLevel.INFOM, "Number of items: " + allGoogleItemsBeforeSanitization.Count);
                    this.UpdateStatistics_Before(allGoogleItemsBeforeSanitization);

                    if (this._cfg.DebugMode)
                    {
                        DumpGoogleItemList(allGoogleItemsBeforeSanitization);
                    }
                    // Items whose parent list is null, empty or has more than one entry are only
                    // reported here. They stay in the list: files without parents are rejected one
                    // by one in DownloadOrExportItem, and files with several parents are placed
                    // under their first.
                    var wrongItems_noParent = allGoogleItemsBeforeSanitization.Where(x => x.Parents == null).Count();
                    var wrongItems_zeroParent = allGoogleItemsBeforeSanitization.Where(x => x.Parents != null && x.Parents.Count == 0).Count();
                    var wrongItems_multipleParents = allGoogleItemsBeforeSanitization.Where(x => x.Parents != null && x.Parents.Count > 1).Count();

                    if (wrongItems_noParent > 0 || wrongItems_zeroParent > 0 || wrongItems_multipleParents > 0)
                    {
                        string errormsg = "Wrong data from Google. NullParents=" + wrongItems_noParent + " ZeroParents=" + wrongItems_zeroParent + " MultiParents=" + wrongItems_multipleParents;
                        this.DoLog(LogLevel.ERROR, errormsg);
                        if (this.TelemetryAgent != null)
                        {
                            this.TelemetryAgent.NotifyEvent(this._myTeamDrive, (int)LogLevel.FATAL, "TeamDrive", "", errormsg, "");
                        }
                    }
                    // sanitization
                    CommonProcessing.SanitizeNames(allGoogleItemsBeforeSanitization);

                    // manage / setup folder structure

                    Dictionary<string, List<Google.Apis.Drive.v3.Data.File>> childrenIndex = CommonProcessing.BuildChildrenIndex(allGoogleItemsBeforeSanitization);

                    // Must finish before the queue is drained, because workers look up each file's
                    // parent path in the lookup this call fills.
                    this.BuildFoldersStructure(childrenIndex, this._rootOutputFolder, this._myTeamDrive.TeamDriveID);

                    ConcurrentQueue<File> queue = new ConcurrentQueue<File>();
                    // Folders are never queued; only files go to the workers.
                    allGoogleItemsBeforeSanitization.Where(x => x.MimeType != MimeType.DriveFolder).ToList().ForEach(x => queue.Enqueue(x));

                    // Taken before any worker starts, so progress reports use the original total.
                    var totalItemsCount = queue.Count;
                    this._exportHistory = new List<ExportedItem>();
                    _processedFilesByFolder = new Dictionary<string, List<string>>();


                    Action action = () =>
                    {
                        while (true)
                        {
                            File googleItem;
                            // A failed TryDequeue means the queue is empty, which ends this
                            // worker.
                            if (!queue.TryDequeue(out googleItem)) break;
                            // The counter is shared by all workers and also serves as the return
                            // value. Each worker decides on the value its own increment gave. Once
                            // the limit is passed it also counts the dequeued items that are never
                            // processed, one for each worker that stops there.
                            int myItemCount = Interlocked.Increment(ref processedItemCount);
                            // Example: with _maxElements 3 and 5 files, increments 1 to 3 are
                            // processed and the worker that gets 4 stops. With exactly 3 files,
                            // every increment stays within the limit, so licenseLimitReached stays
                            // false.
                            if (this._maxElements >= 0 && myItemCount > this._maxElements)
                            {
                                // Any worker may write this without a lock; it only ever changes
                                // from false to true.
                                licenseLimitReached = true;
                                break;
                            }

                            this.DoUserProgress(myItemCount, totalItemsCount);

                            DownloadOrExportItem(driveService, googleItem);

                            // Checked after each item, so on cancellation the current download
                            // finishes before the worker exits.
                            if (this._cancellationToken.IsCancellationRequested) { break; }
                        }
                    };

                    // Example: DegreeOfParallelism 8 gives ceil(sqrt(16)) = 4 workers, and 1 gives
                    // ceil(1.41) = 2.
                    int internalTasks = (int)Math.Ceiling(Math.Sqrt(_cfg.DegreeOfParallelism * 2));
                    this.DoLog(LogLevel.INFOM, "TeamDriveInternalTasks: " + internalTasks);

                    ParallelOptions opts = new ParallelOptions() { CancellationToken = this._cancellationToken };
                    // Runs internalTasks copies of the same action, which share the queue and the
                    // counter; Invoke returns once all of them have returned.
                    Parallel.Invoke(opts, Enumerable.Repeat(action, internalTasks).ToArray());

                    this.DoLog(LogLevel.INFOM, "End tasks");
                    // Runs after every worker has stopped, so _exportHistory is read without its
                    // lock.
                    this.UpdateStatistics_After();

                    // remove extra files, extra folders

                    // After a cancellation the items left in the queue are not in the processed
                    // lists, so nothing is removed.
                    if (!licenseLimitReached && !this._cancellationToken.IsCancellationRequested && this._cfg.DeleteExtraFiles > 0)
                    {
                        //RETRY LOGIC
                        XRetry.Exec(
                            () =>
                            {
                                // Walks the whole tree from the drive root; the complete walk is
                                // the single action passed to XRetry.Exec with 10 and 100.
                                this.CleanupFolders(childrenIndex, this._myTeamDrive.TeamDriveID);
                            },
                            10, 100);
                    }

                    // Written even after cancellation or when the limit is reached, and lists only
                    // the items actually handled.
                    CommonProcessing.WriteTheFileListFile(this._exportHistory, this._userFileListFileName, this._rootOutputFolder, (ex) =>
                    {
                        DoLog(LogLevel.INFOM, "Unknown error during DoLogExportedItem : " + ex.Message);
                    });
                    if (this.TelemetryAgent != null)
                    {
                        this.TelemetryAgent.NotifyDocsDownloads(this._exportHistory, this._myTeamDrive);
                    }
                }

                // Saved after the DriveService is disposed, also on cancellation or when over the
                // limit; it is skipped only when an exception reaches the outer catch.
                this._fileMapper.CleanUpAndSaveToFile(Path.Combine(this._rootOutputFolder, FILEMAPPER_FILENAME));

                // If the run was both cancelled and over the limit, cancellation decides the
                // status.
                if (this._cancellationToken.IsCancellationRequested)
                {
                    this._myTeamDrive.Status = ProcessItemStatus.Aborted;
                }
                else
                {
                    this._myTeamDrive.Status = (licenseLimitReached ? ProcessItemStatus.OverQuota : ProcessItemStatus.Processed);
                }

                if (licenseLimitReached)
                {
                    DoLog(LogLevel.ERROR, "Team Drive processing not completed. You are over license quota.");
                }

                if (this.TelemetryAgent != null)
                {
                    // Integer division truncates: 3,500,000 bytes reports 3.
                    long totMBytes = (this._exportHistory.Sum(x => x.Size) / 1024 / 1024);
                    this.TelemetryAgent.NotifyEvent(this._myTeamDrive, (int)LogLevel.INFOM, "TeamDrive", "", "End -  totSizeMB: " + totMBytes, "");
                }
            }
            catch (Exception exc)
            {
                //********* GENERIC EXCEPTION DURING TEAM DRIVE PROCESSING *********
                _myTeamDrive.Status = ProcessItemStatus.Exception_Generic;
                _myTeamDrive.ErrorDetails = "Exception: " + exc.Message;
                _myTeamDrive.ErrorMoreDetails = exc.ToString();

                this.DoLog(LogLevel.ERROR, "USER-LEVEL-EXCEPTION : " + exc.Message);
                this.DoLog(LogLevel.ERROR, exc.ToString());
                if (this.TelemetryAgent != null)
                {
                    this.TelemetryAgent.NotifyEvent(this._myTeamDrive, (int)LogLevel.FATAL, "TeamDrive", "", "user-level-exception: " + exc.Message, exc.ToString());
                }
            }

            return processedItemCount;
        }

        /// <summary>
        /// Rejects the file with an IGNORE/ERROR record when its first parent is missing or
        /// unknown. Otherwise it hands the file to a new SingleFileExporter aimed at that parent's
        /// local folder. In both cases the record goes to the history and the item log.
        /// </summary>
        private void DownloadOrExportItem(DriveService driveService, File googleItem)
        {
            string errormsg = null;
            if (googleItem.Parents == null)
            {
                errormsg = "Error - Wrong data from Google: the current Team Drive file does not have any parents: NULL";
            }
            else if (googleItem.Parents.Count == 0)
            {
                errormsg = "Error - Wrong data from Google: the current Team Drive file does not have any parents: EMPTY";
            }
            else
            {
                // Only the first parent counts, so a file with several parents is exported once,
                // under the first.
                string myGoogleParentID = googleItem.Parents.First();
                // A parent missing from the lookup was not reached by BuildFoldersStructure from
                // the drive root.
                if (!_folderLookupByGoogleID.ContainsKey(myGoogleParentID))
                {
                    errormsg = "Error - Wrong data from Google: the current Team Drive file does not have any parents: NOT_FOUND [" + myGoogleParentID + "]";
                }
            }
            ExportedItem item = null;
            if (errormsg != null)
            {
                item = new ExportedItem()
                {
                    UserName = _myTeamDrive.TeamDriveID,
                    GoogleID = googleItem.Id,
                    Title = googleItem.Name,
                    ModifiedDate = googleItem.ModifiedTime,
                    Action = ExportAction.IGNORE,
                    LocalFolder = "???",
                    LocalFileName = "",
                    Result = MediaDownloadResult.ERROR,
                    Format = "???",
                    Size = 0,
                    DownloadDate = DateTime.Now,
                    DownloadTimeMillis = 0,
                    IsOrphaned = false,
                    ErrorDetails = errormsg
                };
                this.Counters.IncrementMediaDownloadERR();
                this.DoLog(LogLevel.ERROR, item.ErrorDetails + " [File: " + googleItem.Name + "]");
            }
            else
            {
                string myGoogleParentID = googleItem.Parents.First();
                string currentFolderPath = _folderLookupByGoogleID[myGoogleParentID];
                // A new exporter is built for each item; it shares the file mapper, counters and
                // log with the other workers.
                SingleFileExporter singleFileExporter = new SingleFileExporter(driveService, this._myTeamDrive.TeamDriveID, this._fileMapper, this._cfg, this._cancellationToken)
                {
                    Counters = this.Counters,
                    Log = this.Log
                };
                item = singleFileExporter.Process(googleItem, currentFolderPath);

                // Only items that got a local file name are recorded as files to keep in that
                // folder.
                if (!String.IsNullOrEmpty(item.LocalFileName))
                {
                    // The lock makes the check-then-add on the dictionary and the append to the
                    // list atomic across workers.
                    lock (_processedFilesByFolderLocker)
                    {
                        if (!_processedFilesByFolder.ContainsKey(myGoogleParentID)) { _processedFilesByFolder.Add(myGoogleParentID, new List<string>()); }
                        try
                        {
                            _processedFilesByFolder[myGoogleParentID].Add(item.LocalFileName);
                        }
                        catch (Exception ex)
                        {
                            bool checkagain = _processedFilesByFolder.ContainsKey(myGoogleParentID);
                            // Logs the parent ID's UTF-16 bytes as hex together with a second key
                            // check, then rethrows. This item then gets no history record, and
                            // Parallel.Invoke passes the failure on to Exec's catch.
                            string bytes = myGoogleParentID == null ? "-NULL-" : BitConverter.ToString(System.Text.Encoding.Unicode.GetBytes(myGoogleParentID));
                            this.DoLog(LogLevel.ERROR, "DownloadOrExportItem-dictionary issue. parentID=[" + myGoogleParentID + "] checkAgain=[" + checkagain + "] bytes=[" + bytes + "] EXmessage=[" + ex.Message + "]");
                            throw;
                        }
                    }
                }
            }
            // Rejected and exported items both reach this call.
            AddToHistoryAndTsvLog(item);
        }

        /// <summary>
        /// Works depth-first from the drive root: in each folder it removes local files not listed
        /// in _processedFilesByFolder for that folder, then recurses into the child folders.
        /// </summary>
        private void CleanupFolders(Dictionary<string, List<File>> childrenIndex, string currentFolderID)
        {
            string currentFolderPath = _folderLookupByGoogleID[currentFolderID];
            // A missing local folder ends the walk for that branch, so its subfolders are skipped
            // as well.
            if (!Directory.Exists(currentFolderPath)) return;
            // A folder where nothing was saved gets an empty keep-list.
            List<string> googleItems = (_processedFilesByFolder.ContainsKey(currentFolderID) ? _processedFilesByFolder[currentFolderID] : new List<string>());
            // The file-list and mapper names are passed as exclusions.
            int removedCount = CommonProcessing.RemoveExtraFiles(this._rootOutputFolder, DELETEDITEMS_FOLDERNAME,
              new List<string>() { FILELIST_FILENAME, FILEMAPPER_FILENAME },
              currentFolderPath, googleItems, this._cfg,
              (msg) => { DoLog(LogLevel.DEBUG, msg); });
            this.Counters.IncrementDeletedExtraFiles(removedCount);
            if (childrenIndex.ContainsKey(currentFolderID))
            {
                var children = childrenIndex[currentFolderID].Where(x => x.MimeType == MimeType.DriveFolder).ToList();
                foreach (var child in children)
                {
                    CleanupFolders(childrenIndex, child.Id);
                }
            }
        }

        /// <summary>
        /// Works depth-first: registers this folder's path, creates each child folder under a
        /// bounded and mapped name and recurses into it. Once all children are done, it removes
        /// local subfolders that this level did not produce.
        /// </summary>
        private void BuildFoldersStructure(Dictionary<string, List<File>> childrenIndex, string currentFolderPath, string currentFolderID)
        {
            // Dictionary.Add throws ArgumentException if the same folder ID is reached twice.
            this._folderLookupByGoogleID.Add(currentFolderID, currentFolderPath);
            List<string> processedFolderNames = new List<string>();
            if (childrenIndex.ContainsKey(currentFolderID))
            {
                var children = childrenIndex[currentFolderID].Where(x => x.MimeType == MimeType.DriveFolder).ToList();
                foreach (var child in children)
                {
                    // Returning here also skips this level's removal step, where
                    // processedFolderNames would be incomplete.
                    if (_cancellationToken.IsCancellationRequested) return;
                    string childFolderName = child.Name;
                    // Example: with MaxFoldernameLength 10, a 20-character name keeps its first 10
                    // characters plus "_" and 8 hex digits, 19 characters in all. Hashing the full
                    // name keeps truncated names that share a prefix apart.
                    if (childFolderName.Length > this._cfg.MaxFoldernameLength)
                    {
                        childFolderName = childFolderName.Substring(0, this._cfg.MaxFoldernameLength) + "_" + this.CalculateHash(childFolderName);
                    }
                    // The mapper's result is the final name, and it is also what
                    // processedFolderNames records, so the removal step compares against names
                    // actually used on disk.
                    childFolderName = this._fileMapper.ResolveMapping(child.Id, currentFolderPath, childFolderName);
                    processedFolderNames.Add(childFolderName);
                    string subFolderFP = Path.Combine(currentFolderPath, childFolderName);
                    try
                    {
                        if (!Directory.Exists(subFolderFP))
                        {
                            // Creation goes through XRetry.Exec with 5 and 100, and
                            // PathTooLongException is passed to it by type.
                            XRetry.Exec(() =>
                            {
                                Directory.CreateDirectory(subFolderFP);
                            },
                            5, 100, new[] { typeof(PathTooLongException) });
                        }
                    }
                    catch (PathTooLongException ex)
                    {
                        // Without StopOnTooLongPathErrors the error is dropped, and the walk still
                        // registers and recurses into the path that was not created.
                        if (this._cfg.StopOnTooLongPathErrors)
                        {
                            throw new MyPathTooLongException("The specified path or file name is too long [" + subFolderFP + "]", ex, subFolderFP);
                        }
                    }
                    BuildFoldersStructure(childrenIndex, subFolderFP, child.Id);
                }
            }
            // Runs after all children are done and uses only this level's names; a folder whose
            // local directory does not exist is skipped.
            if (this._cfg.DeleteExtraFiles > 0 && System.IO.Directory.Exists(currentFolderPath))
            {
                //RETRY LOGIC
                XRetry.Exec(
                    () =>
                    {
                        int removedExtraFolders = CommonProcessing.RemoveExtraFolders(this._rootOutputFolder, DELETEDITEMS_FOLDERNAME, currentFolderPath, processedFolderNames, this._cfg, (msg) => { DoLog(LogLevel.INFOM, msg); });
                        this.Counters.IncrementDeletedExtraFiles(removedExtraFolders);
                    },
                    10, 100);
            }
        }

        /// <summary>
        /// The filtered counts are set equal to the raw ones; nothing is filtered here.
        /// </summary>
        private void UpdateStatistics_Before(List<File> allGoogleItems)
        {
            this._myTeamDrive.Statistics_DocCount = allGoogleItems.Count(x => x.MimeType != MimeType.DriveFolder);
            this._myTeamDrive.Statistics_FolderCount = allGoogleItems.Count(x => x.MimeType == MimeType.DriveFolder);

            this._myTeamDrive.Statistics_DocCountFiltered = this._myTeamDrive.Statistics_DocCount;
            this._myTeamDrive.Statistics_FolderCountFiltered = this._myTeamDrive.Statistics_FolderCount;

            this.DoLog(LogLevel.INFOM, "Items count (all)          : " + (_myTeamDrive.Statistics_DocCount + _myTeamDrive.Statistics_FolderCount));
            this.DoLog(LogLevel.INFOM, "Items count (folders)      : " + _myTeamDrive.Statistics_FolderCount);
            this.DoLog(LogLevel.INFOM, "Items count (not folders)  : " + _myTeamDrive.Statistics_DocCount);
        }

        /// <summary>
        /// Counts actions and results over the history, so each item is counted once by action and
        /// once by result; it is called only after the workers finish.
        /// </summary>
        private void UpdateStatistics_After()
        {
            _myTeamDrive.Statistics_ActionDownload = this._exportHistory.Where(x => x.Action == ExportAction.DOWNLOAD).Count();
            _myTeamDrive.Statistics_ActionExport = this._exportHistory.Where(x => x.Action == ExportAction.EXPORT).Count();
            _myTeamDrive.Statistics_ActionIgnore = this._exportHistory.Where(x => x.Action == ExportAction.IGNORE).Count();
            _myTeamDrive.Statistics_DownloadOK = this._exportHistory.Where(x => x.Result == MediaDownloadResult.OK).Count();
            _myTeamDrive.Statistics_DownloadERROR = this._exportHistory.Where(x => x.Result == MediaDownloadResult.ERROR).Count();
            _myTeamDrive.Statistics_DownloadSKIP = this._exportHistory.Where(x => x.Result == MediaDownloadResult.SKIP).Count();
            _myTeamDrive.Statistics_DownloadNOTMANAGED = this._exportHistory.Where(x => x.Result == MediaDownloadResult.NOT_MANAGED).Count();
            _myTeamDrive.Statistics_DownloadBytes = this._exportHistory.Sum(x => x.Size);
            this.DoLog(LogLevel.INFOM, "Items - ActionDownload     : " + _myTeamDrive.Statistics_ActionDownload);
            this.DoLog(LogLevel.INFOM, "Items - ActionExport       : " + _myTeamDrive.Statistics_ActionExport);
            this.DoLog(LogLevel.INFOM, "Items - ActionIgnore       : " + _myTeamDrive.Statistics_ActionIgnore);
            this.DoLog(LogLevel.INFOM, "Items - DownloadOK         : " + _myTeamDrive.Statistics_DownloadOK);
            this.DoLog(LogLevel.INFOM, "Items - DownloadERROR      : " + _myTeamDrive.Statistics_DownloadERROR);
            this.DoLog(LogLevel.INFOM, "Items - DownloadSKIP       : " + _myTeamDrive.Statistics_DownloadSKIP);
            this.DoLog(LogLevel.INFOM, "Items - DownloadNOTMANAGED : " + _myTeamDrive.Statistics_DownloadNOTMANAGED);
            this.DoLog(LogLevel.INFOM, "Items - DownloadBytes      : " + _myTeamDrive.Statistics_DownloadBytes);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with MD5 and returns the first 4 bytes as 8 lowercase hex digits
        /// without dashes.
        /// </summary>
        private string CalculateHash(string value)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(value)), 0, 4).Replace("-", String.Empty).ToLower();
            }
        }

        private void SetupUserFilelist()
        {
            // This is the path WriteTheFileListFile writes to at the end of Exec.
            this._userFileListFileName = Path.Combine(this._rootOutputFolder, FILELIST_FILENAME);
            if (System.IO.File.Exists(this._userFileListFileName)) { System.IO.File.Delete(this._userFileListFileName); }
        }

        /// <summary>
        /// The history append is locked against concurrent workers. The callback runs outside the
        /// lock, and its exceptions are logged rather than thrown, so a failing sink cannot stop a
        /// worker.
        /// </summary>
        private void AddToHistoryAndTsvLog(ExportedItem item)
        {
            lock (this._exportHistoryLocker)
            {
                this._exportHistory.Add(item);
            }
            try
            {
                this.DoLogExportedItem(item);
            }
            catch (Exception ex)
            {
                this.DoLog(LogLevel.INFOM, "Unknown error during DoLogExportedItem : " + ex.Message);
            }
        }

        /// <summary>
        /// Used only in debug mode: logs one line per item with its ID, name, modified time, MIME
        /// type and parents.
        /// </summary>
        private void DumpGoogleItemList(List<File> gdriveItemList)
        {
            foreach (File item in gdriveItemList)
            {
                this.DoLog(LogLevel.DEBUG, " - " + item.Id + " # "
                    + item.Name + " # " + item.ModifiedTime + " # " + item.MimeType + " # Parents: ["
                    + (item.Parents == null ? "(parents is null)" : string.Join(" ", item.Parents)) + "]");
            }
        }

        private struct TeamDriveUser
        {
            public string TeamDriveID { get; set; }

            public string TeamDriveName { get; set; }

            public string FirstUserName { get; set; }
        }

    }
}
