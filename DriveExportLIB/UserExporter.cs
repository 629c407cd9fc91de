/*
 * Copies one user's Google Drive into a local folder tree under the configured output folder, and
 * records the outcome on the user object. Exec runs the steps in a fixed order. It prepares the
 * local root, loads the id-to-name mapper and fetches every Drive item into a flat list. It then
 * moves items with no parent or an unknown parent under synthetic folders, drops external files
 * when configured and builds a parent-to-children index. ProcessFolder walks that index from the
 * Drive root, creating folders, handing each file to SingleFileExporter and optionally deleting or
 * moving local items that no longer match Drive. The private fields are shared state: each is
 * filled by an earlier step of Exec and read by later ones, so the methods only work when called
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using File = Google.Apis.Drive.v3.Data.File;

namespace DriveExportLIB
{
    /// <summary>
    /// One instance serves one user. Exec resets its counters and flags at the start, but the rest
    /// of the state is simply overwritten by the next run.
    /// </summary>
    public class UserExporter
    {
        /// <summary>
        /// Both bookkeeping files live in the user root folder: the file list is rewritten at the
        /// end of Exec and the mapper is saved after the walk.
        /// </summary>
        const string FILELIST_FILENAME = "___fileList.txt";
        const string FILEMAPPER_FILENAME = "___mapper.xml";

        /// <summary>
        /// Display names of the three synthetic top-level folders that AddSpecialFolderToMainList
        /// creates under the Drive root.
        /// </summary>
        const string ORPHANEDITEMS_FOLDERNAME = "___OrphanedItems";
        const string SHAREDWITHME_FOLDERNAME = "___SharedWithMe";
        const string UNKNOWNPARENT_FOLDERNAME = "___UnknownParent";
        /// <summary>
        /// Lives in the user root and receives the moved copies when DeleteExtraFiles is 1.
        /// RemoveExtraFolders takes this name out of its removal list.
        /// </summary>
        const string DELETEDITEMS_FOLDERNAME = "___DeletedItems";

        /// <summary>
        /// Synthetic Drive ids paired with the folder names above. They act as Ids of the fake
        /// folders and as parent keys in _childrenIndex for the items that are reassigned to them.
        /// </summary>
        const string ORPHANEDITEMFOLDERID = "ORPHANEDITEMFOLDERID";
        const string SHAREDWITHMEFOLDERID = "SHAREDWITHMEFOLDERID";
        const string UNKNOWNPARENTFOLDERID = "UNKNOWNPARENTFOLDERID";

        #region Events

        /// <summary>
        /// Every event delegate is optional; the Do* helpers below skip the call when it is null.
        /// </summary>
        public Log Log { get; set; }
        public LogExportedItem LogExportedItem { get; set; }

        public UserProgress UserProgress { get; set; }
        public TelemetryGateway TelemetryAgent { get; set; }
        /// <summary>
        /// Handed to the fetch, rebuild and per-file exporters. RemoveExtraFiles and
        /// RemoveExtraFolders dereference it directly, so it must be set whenever DeleteExtraFiles
        /// is above zero.
        /// </summary>
        public Counters Counters { get; set; }

        private void DoLog(LogLevel level, string userName, string message)
        {
            if (Log != null) Log(level, userName, message);
        }

        private void DoUserProgress(string userName, int processedDocs, int totalDocs)
        {
            if (UserProgress != null) UserProgress(userName, processedDocs, totalDocs);
        }
        private void DoLogExportedItem(ExportedItem item)
        {
            if (LogExportedItem != null) LogExportedItem(item);
        }

        #endregion

        /// <summary>
        /// The user being exported. Exec writes its status, error details and statistics.
        /// </summary>
        User _user;
        DriveExportConfig _cfg;
        /// <summary>
        /// Checked between items in ProcessFolder. If it is set, the walk stops early and Exec
        /// marks the user Aborted.
        /// </summary>
        CancellationToken _cancellationToken;

        /// <summary>
        /// Used both as the identity for building the DriveService and as the user name on every
        /// log line.
        /// </summary>
        private string CurrentuserEmail => _user.PrimayEmail;

        /// <summary>
        /// These three are set by CreateLocalRootFolder and SetupUserFilelist before anything else
        /// reads them.
        /// </summary>
        string _userFolderName;
        string _userRootFolder;
        string _userFileListFileName;

        /// <summary>
        /// Only valid inside Exec's using block; the service is disposed when that block ends.
        /// </summary>
        DriveService _driveService;
        /// <summary>
        /// Id of the user's My Drive root. It is the top of the walk and the parent of the
        /// synthetic folders.
        /// </summary>
        string _googleRootParentID;

        /// <summary>
        /// Flat list of all Drive items. The preprocessing steps change it in place, and
        /// PreProcessForExternalItems may replace it with a new list.
        /// </summary>
        List<File> _googleItems;
        /// <summary>
        /// Maps a parent id to its child items. It is built once after preprocessing, so later
        /// changes to _googleItems do not show here.
        /// </summary>
        Dictionary<string, List<File>> _childrenIndex;
        List<ExportedItem> _exportHistory;

        /// <summary>
        /// Decides the local name for each Drive id through ResolveMapping. It is loaded from
        /// ___mapper.xml at the start and saved back after a successful walk.
        /// </summary>
        GID2FileMap _fileMapper;

        /// <summary>
        /// Running count of files handed to SingleFileExporter. It is reset to 0 before the walk
        /// and reported against _totalFilesToBeProcessed.
        /// </summary>
        int _docCounter;
        int _totalFilesToBeProcessed;

        /// <summary>
        /// Set whenever a too-long path is caught and not rethrown. It makes Exec report
        /// Exception_Generic even though the walk finished.
        /// </summary>
        bool _globalTooLongPathErrorsPresent = false;

        /// <summary>
        /// Only stores its arguments; no I/O or Drive call happens until Exec.
        /// </summary>
        public UserExporter(User user, DriveExportConfig cfg, CancellationToken cancellationToken)
        {
            _user = user;
            _cfg = cfg;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Errors raised inside the outer try are caught and recorded on _user (status, message,
        /// stack trace) instead of being rethrown, so a caller learns the outcome from
        /// _user.Status.
        /// </summary>
        public void Exec()
        {
            DoLog(LogLevel.INFOM, CurrentuserEmail, "UserExporter : Exec start");
            // Reset so that a second Exec on the same instance does not inherit an earlier
            // failure.
            _globalTooLongPathErrorsPresent = false;

            try
            {
                TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.INFOM, "User", "", "Start", "");

                CreateLocalRootFolder();
                SetupUserFilelist();

                try
                {
                    // A mapper file that fails to load with InvalidOperationException is not
                    // fatal. The run goes on with an empty map, and an error plus a warning event
                    // are logged.
                    _fileMapper = GID2FileMap.LoadFromFile(Path.Combine(_userRootFolder, FILEMAPPER_FILENAME), true);
                }
                catch (InvalidOperationException ex)
                {
                    DoLog(LogLevel.ERROR, CurrentuserEmail, ex.ToString());
                    _fileMapper = new GID2FileMap();
                    TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.WARNG, "User", "", "user-level-exception: " + ex.Message, ex.ToString());
                }

                // Everything that needs Drive access has to happen inside this block.
                using (DriveService driveService = GoogleServices.BuildDriveService(_cfg, CurrentuserEmail, true))
                {
                    _driveService = driveService;

                    // Must come before the fetch and the preprocessing, which both use
                    // _googleRootParentID.
                    GetGoogleRootID();

                    List<string> telemetryInfo_phase1;
                    // Each telemetry line returned by the fetch is forwarded as its own INFOM
                    // event.
                    _googleItems = GoogleServices.GetAllItemsFromGoogleDrive(_driveService, null, _cancellationToken, Counters, Log, CurrentuserEmail, _cfg, out telemetryInfo_phase1);
                    telemetryInfo_phase1.ForEach(x => TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.INFOM, "User", "", x, ""));

                    string phase2_detail;
                    // Runs only when configured, and before preprocessing, so whatever it changes
                    // in the list is seen by every later step.
                    if (_cfg.RebuildMissingFolders)
                    {
                        TryToAddMissingFolder.Execute(_googleItems, _googleRootParentID, _driveService, Counters, Log, CurrentuserEmail, out phase2_detail);
                        TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.INFOM, "User", "", phase2_detail, "");
                    }

                    #region Preprocessing

                    // Order matters. StatisticsPreFiltering counts the raw list before the special folders
                    // are added. The special folders must exist before the unknown-parent check,
                    // or items reassigned to them would look unknown. Orphan and shared handling
                    // must run before PreProcessItemForUnknownParent, which reads Parents[0]
                    // without a null check.
                    StatisticsPreFiltering();
                    AddSpecialFolderToMainList();
                    PreProcessItemForSharedAndOrphaned();
                    PreProcessItemForUnknownParent();
                    // External non-folder items are dropped after parent fixing. Because of this,
                    // StatisticsPostFiltering, which sets the progress total, counts only the items that will
                    // really be exported.
                    PreProcessForExternalItems();

                    // Names are sanitized after filtering and before any name is turned into a
                    // local path.
                    CommonProcessing.SanitizeNames(_googleItems);

                    StatisticsPostFiltering();
                    // In debug mode the full flat list is logged after every list change has been
                    // made.
                    if (_cfg.DebugMode) DumpGoogleItemList(_googleItems);
                    TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.INFOM, "User", "", "PreProcessing done", "");

                    // Post a report (if needed)
                    TelemetryAgent?.NotifyUserUpdate(_user);

                    #endregion

                    // Must follow every change to _googleItems, because the index is a snapshot of
                    // the list.
                    BuildChildrenIndex();

                    // A parent cycle reachable from the root would make ProcessFolder and
                    // DumpItemsTree recurse without end. Removed loops are logged one per line,
                    // with a single warning event carrying the count.
                    List<string> removedLoops = CommonProcessing.RemoveLoops(_googleRootParentID, _childrenIndex);
                    if (removedLoops.Count > 0)
                    {
                        removedLoops.ForEach(x => { DoLog(LogLevel.INFOM, CurrentuserEmail, "Removed loop: " + x); });
                        TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.WARNG, "User", "", "removedLoops: " + removedLoops.Count.ToString(), "");
                    }

                    // Logs the whole tree at DEBUG level; this is safe only because loops were
                    // removed just above.
                    DumpItemsTree(0, _googleRootParentID);
                    TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.INFOM, "User", "", "RemovingLoop and Dump done", "");

                    _exportHistory = new List<ExportedItem>();
                    _docCounter = 0;
                    // Level 0 maps the Drive root to the user root folder, so top-level Drive
                    // items land directly in it.
                    ProcessFolder(0, _userRootFolder, _googleRootParentID);

                    // Write the 'fileList.txt' file, if already existed it is overwritten
                    CommonProcessing.WriteTheFileListFile(_exportHistory, _userFileListFileName, _userRootFolder, (ex) => { DoLog(LogLevel.INFOM, CurrentuserEmail, "Unknown error during DoLogExportedItem : " + ex.Message); });

                    // Same null-guarded call as the ?. form used elsewhere.
                    if (TelemetryAgent != null) TelemetryAgent.NotifyDocsDownloads(_exportHistory, _user);

                    // Stats
                    UpdateStatistics_After(_exportHistory);
                }

                // Saved only on the success path: if an exception reaches the catch below, the
                // mapping gathered during this run is not written.
                _fileMapper.CleanUpAndSaveToFile(Path.Combine(_userRootFolder, FILEMAPPER_FILENAME));

                // A too-long path error outranks cancellation, so such a run is reported as failed
                // rather than Aborted or Processed.
                if (_globalTooLongPathErrorsPresent)
                {
                    _user.Status = ProcessItemStatus.Exception_Generic;
                    _user.ErrorDetails = "Too long paths errors present";
                    _user.ErrorMoreDetails = "";
                }
                else
                {
                    // On cancellation the walk returns early but the file list, telemetry and
                    // statistics still cover the partial history before the status becomes
                    // Aborted.
                    _user.Status = _cancellationToken.IsCancellationRequested ? ProcessItemStatus.Aborted : ProcessItemStatus.Processed;
                }

                TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.INFOM, "User", "", "End", "");
            }

            catch (Exception ex)
            {
                // Any exception from the steps above lands here. The file list and mapper saves
                // that had not run yet are skipped.
                _user.Status = ProcessItemStatus.Exception_Generic;
                _user.ErrorDetails = "Exception: " + ex.Message;
                _user.ErrorMoreDetails = ex.ToString();

                DoLog(LogLevel.ERROR, CurrentuserEmail, "USER-LEVEL-EXCEPTION : " + ex.Message);
                DoLog(LogLevel.ERROR, CurrentuserEmail, ex.ToString());

                TelemetryAgent?.NotifyEvent(_user, (int)LogLevel.ERROR, "User", "", "user-level-exception: " + ex.Message, ex.ToString());
            }
        }

        // recursive
        private void ProcessFolder(int level, string currentFolderPath, string parentID)
        {
            // 1) Items that are folders
            DoLog(LogLevel.DEBUG, CurrentuserEmail, "ProcDir  : " + currentFolderPath);

            // These lists hold the local names actually used in this folder, after truncation and
            // mapping. Step 3 keeps exactly these and treats everything else as extra.
            List<string> processedFolderNames = new List<string>();
            List<string> processedFileNames = new List<string>();

            // A parent with no index entry has no Drive children. Both loops are skipped, but step
            // 3 still runs, so a folder emptied in Drive is emptied locally too.
            if (_childrenIndex.ContainsKey(parentID))
            {
                // Folders go first and each is recursed into right away, so the walk is
                // depth-first.
                foreach (File googleDriveFile in _childrenIndex[parentID].Where(x => x.MimeType == MimeType.DriveFolder).ToList())
                {
                    // Returning here also skips step 3 for this folder, so nothing local is
                    // removed on the basis of a half-built keep list.
                    if (_cancellationToken.IsCancellationRequested) return;

                    String safeFolderName = googleDriveFile.Name;
                    // For example, with MaxFoldernameLength 10, "Quarterly reports 2020" (22
                    // chars) becomes "Quarterly " plus "_" plus an 8-char hash of the full name,
                    // 19 chars in all. The hash keeps long names that share a prefix apart.
                    if (safeFolderName.Length > _cfg.MaxFoldernameLength)
                        safeFolderName = safeFolderName.Substring(0, _cfg.MaxFoldernameLength) + "_" + CalculateHash(safeFolderName);

                    // The returned name, not the candidate, is used for the path and for the keep
                    // list.
                    safeFolderName = _fileMapper.ResolveMapping(googleDriveFile.Id, currentFolderPath, safeFolderName);
                    string subFolderFP = Path.Combine(currentFolderPath, safeFolderName);

                    try
                    {
                        // An existing folder is reused as is.
                        if (!Directory.Exists(subFolderFP))
                        {
                            XRetry.Exec(() => Directory.CreateDirectory(subFolderFP), 5, 100, typeof(PathTooLongException));
                        }
                    }
                    catch (PathTooLongException ex)
                    {
                        _globalTooLongPathErrorsPresent = true;
                        if (_cfg.StopOnTooLongPathErrors)
                        {
                            throw new MyPathTooLongException("The specified path or file name is too long [" + subFolderFP + "]", ex, subFolderFP);
                        }
                    }

                    processedFolderNames.Add(safeFolderName);
                    ProcessFolder(level + 1, subFolderFP, googleDriveFile.Id);
                }
            }

            // 2) Items that ARE NOT folders
            if (_childrenIndex.ContainsKey(parentID))
            {
                // Files are processed in name order, which sets the order of the progress numbers
                // and the history.
                foreach (File googleDriveFile in _childrenIndex[parentID].Where(x => x.MimeType != MimeType.DriveFolder).OrderBy(x => x.Name).ToList())
                {
                    if (_cancellationToken.IsCancellationRequested) return;

                    // Pre-increment, so the first file reports 1 of the total.
                    DoUserProgress(CurrentuserEmail, ++_docCounter, _totalFilesToBeProcessed);

                    // A fresh exporter is made per file but shares the service, mapper, config,
                    // token, counters and log with this run.
                    SingleFileExporter exp = new SingleFileExporter(_driveService, CurrentuserEmail, _fileMapper, _cfg, _cancellationToken){ Counters = this.Counters, Log = this.Log };
                    ExportedItem strippedDownItem = exp.Process(googleDriveFile, currentFolderPath);
                    // Every result enters the history, including ignored and failed ones.
                    AddToHistoryAndTsvLog(_exportHistory, strippedDownItem);

                    // An item with no local file name adds nothing to the keep list, so a
                    // same-named local file would count as extra.
                    if (!string.IsNullOrEmpty(strippedDownItem.LocalFileName)) processedFileNames.Add(strippedDownItem.LocalFileName);
                }
            }

            // 3) Remove extra files and folders
            if (_cfg.DeleteExtraFiles > 0)
            {
                try
                {
                    // Runs after this folder's subfolders were walked, so cleanup happens
                    // bottom-up. Files are handled before folders; only PathTooLongException is
                    // caught here.
                    XRetry.Exec(() => RemoveExtraFiles(currentFolderPath, processedFileNames), 10, 100);
                    XRetry.Exec(() => RemoveExtraFolders(currentFolderPath, processedFolderNames), 10, 100);
                }
                catch (PathTooLongException ex)
                {
                    _globalTooLongPathErrorsPresent = true;
                    if (_cfg.StopOnTooLongPathErrors)
                    {
                        throw new MyPathTooLongException("The specified path or file name is too long [parent-path: " + currentFolderPath + "]", ex, currentFolderPath);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the local file is missing. It also returns true when a known size
        /// differs, or when the size is unknown and the local file is empty. Otherwise it compares
        /// last-write time with modifiedDT: for example, a timestamp 1.5 s off returns false and 3
        /// s off returns true.
        /// </summary>
        private static bool CheckIfFileMustBeWrite(string fileNameFP, DateTime modifiedDT, long? size)
        {
            // No file in file system
            if (!System.IO.File.Exists(fileNameFP)) return true;

            // Check 1: check if length match, if not return NeedWrite
            long fileLength = new System.IO.FileInfo(fileNameFP).Length;
            if (size != null)
            {
                if (fileLength != size.Value) return true;
            }
            else // this is the case on Google doc files that does not show the size
            {
                // Items without a reported size can only be judged by having some content plus a
                // matching time.
                if (fileLength == 0) return true;
            }

            // Check 2: check LastWriteTime, if diff > 2 second return NeedWrite
            if (Math.Abs(new System.IO.FileInfo(fileNameFP).LastWriteTime.Subtract(modifiedDT).TotalSeconds) > 2) return true;

            return false;
        }

        /// <summary>
        /// The synthetic folders are parented to the Drive root, so they show up as top-level local
        /// folders. The deleted-items folder is not among them because it is purely local.
        /// </summary>
        private void AddSpecialFolderToMainList()
        {
            // The two lists are parallel: index i pairs a name with its id.
            List<string> foldersNames = new List<string> { SHAREDWITHME_FOLDERNAME, ORPHANEDITEMS_FOLDERNAME, UNKNOWNPARENT_FOLDERNAME };
            List<string> foldersId = new List<string> { SHAREDWITHMEFOLDERID, ORPHANEDITEMFOLDERID, UNKNOWNPARENTFOLDERID };

            for (int i = 0; i < foldersNames.Count; i++)
            {
                _googleItems.Add(new File()
                {
                    Name = foldersNames[i],
                    Id = foldersId[i],
                    MimeType = MimeType.DriveFolder,
                    Parents = new List<string>() { _googleRootParentID },
                    OwnedByMe = true
                });
            }
        }

        /// <summary>
        /// Only items with a null or empty Parents list are touched. OwnedByMe true goes to the
        /// orphaned folder; false or null goes to shared-with-me.
        /// </summary>
        private void PreProcessItemForSharedAndOrphaned()
        {
            // PRE-PROCESS of the items: if one item doesn't have a parentID, be will be added to the "Shared with me" folder and "Orphaned items"
            // This artifact will help to manage this items in further processing
            _googleItems.ForEach(item =>
            {
                if (item.Parents == null || item.Parents.Count == 0)
                {
                    if (item.OwnedByMe == true)
                        item.Parents = new List<string>() { ORPHANEDITEMFOLDERID };
                    else
                        item.Parents = new List<string>() { SHAREDWITHMEFOLDERID };
                }
            });
        }

        private void PreProcessItemForUnknownParent()
        {
            // PRE-PROCESS of the items: if one item has a parentID that is unknown (not present in the user account), be will be added to the "Unknown parent" folder
            // This artifact will help to manage this items in further processing

            // Build an index withe all item IDs
            HashSet<string> tempItemIDsIndex = new HashSet<string>();
            // The set also holds the synthetic ids, since the special folders were added earlier,
            // so items just parented to them are not treated as unknown.
            _googleItems.ForEach(file => tempItemIDsIndex.Add(file.Id));

            // Loop thought all items and put special parent if unknown
            _googleItems.ForEach(item =>
            {
                // Only the first parent is checked and replaced; any further parents are left as
                // they are. For example, Parents[0] = "abc" with no item "abc" in the list becomes
                // UNKNOWNPARENTFOLDERID, and the item lands in ___UnknownParent.
                if (item.Parents[0] != _googleRootParentID)
                {
                    if (!tempItemIDsIndex.Contains(item.Parents[0]))
                    {
                        item.Parents[0] = UNKNOWNPARENTFOLDERID;
                    }
                }
            });
        }

        /// <summary>
        /// When external items are not managed, it drops files whose OwnedByMe is not true, null
        /// included. Folders are always kept, so the tree for owned items stays intact.
        /// </summary>
        private void PreProcessForExternalItems()
        {
            if (!_cfg.ManageExternalItems)
            {
                List<File> items2Remove = _googleItems.Where(item => (item.MimeType != MimeType.DriveFolder) && ((item.OwnedByMe != true))).ToList();
                _googleItems = _googleItems.Except(items2Remove).ToList();
            }
        }

        /// <summary>
        /// Returns at once if the folder does not exist locally, as after a failed creation. Names
        /// are matched case-insensitively, so a local "Report.PDF" counts as the processed
        /// "report.pdf".
        /// </summary>
        private void RemoveExtraFiles(string currentFolderPath, List<string> processedFileNames)
        {
            if (!Directory.Exists(currentFolderPath)) return;

            string deleteFolderPath = Path.Combine(_userRootFolder, DELETEDITEMS_FOLDERNAME);

            List<string> existingFileNames = new DirectoryInfo(currentFolderPath).GetFiles().Select(x => x.Name).ToList();
            List<string> extraFileNames = existingFileNames.Except(processedFileNames, StringComparer.CurrentCultureIgnoreCase).ToList();

            extraFileNames.Remove(FILELIST_FILENAME.ToLower());
            extraFileNames.Remove(FILEMAPPER_FILENAME.ToLower());

            if (extraFileNames.Count > 0)
            {
                // 2 deletes for good; each file bumps the deleted-extra counter.
                if (_cfg.DeleteExtraFiles == 2)
                {
                    // Delete extra files
                    foreach (string extraFilenameOnly in extraFileNames)
                    {
                        string extraFilenameFullPath = Path.Combine(currentFolderPath, extraFilenameOnly);
                        DoLog(LogLevel.INFOM, CurrentuserEmail, "RemoveExtraFiles - Deleting " + extraFilenameFullPath);
                        System.IO.File.Delete(extraFilenameFullPath);
                        this.Counters.IncrementDeletedExtraFiles();
                    }
                }
                else if (_cfg.DeleteExtraFiles == 1)
                {
                    string restoredPath = currentFolderPath.Replace(_userRootFolder, "");
                    if (restoredPath.Length > 0 && restoredPath[0] == Path.DirectorySeparatorChar) restoredPath = restoredPath.Remove(0, 1);
                    string userRestorePath = Path.Combine(deleteFolderPath, restoredPath);
                    Directory.CreateDirectory(userRestorePath);

                    // move extra files
                    foreach (string extraFilenameOnly in extraFileNames)
                    {
                        string source = Path.Combine(currentFolderPath, extraFilenameOnly);
                        string destination = Path.Combine(userRestorePath, extraFilenameOnly);
                        DoLog(LogLevel.INFOM, CurrentuserEmail, "RemoveExtraFiles - Moving " + source);
                        DoLog(LogLevel.INFOM, CurrentuserEmail, "RemoveExtraFiles -     to " + destination);
                        // A copy left there by an earlier run is deleted first so the Move does
                        // not fail; the latest extra file wins.
                        if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination);
                        System.IO.File.Move(source, destination);
                        this.Counters.IncrementDeletedExtraFiles();
                    }
                }
                else
                {
                    // Any positive value other than 1 or 2 throws as soon as there is something to
                    // remove.
                    throw new ApplicationException("DeleteExtraFiles value not managed here [" + _cfg.DeleteExtraFiles.ToString() + "]");
                }
            }
        }

        private void RemoveExtraFolders(string currentFolderPath, List<string> processedFolderNames)
        {
            if (!Directory.Exists(currentFolderPath)) return;

            string deleteFolderPath = Path.Combine(_userRootFolder, DELETEDITEMS_FOLDERNAME);

            List<string> existingFolderNames = new DirectoryInfo(currentFolderPath).GetDirectories().Select(x => x.Name).ToList();
            List<string> extraFolderNames = existingFolderNames.Except(processedFolderNames, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Keeps the deleted-items folder, which sits in the user root, from being removed or
            // moved into itself.
            extraFolderNames.Remove(DELETEDITEMS_FOLDERNAME);

            if (extraFolderNames.Count > 0)
            {
                if (_cfg.DeleteExtraFiles == 2)
                {
                    // Delete extra folders
                    foreach (string extraFolderNameOnly in extraFolderNames)
                    {
                        string extraFolderNameFullPath = Path.Combine(currentFolderPath, extraFolderNameOnly);
                        DoLog(LogLevel.INFOM, CurrentuserEmail, "RemoveExtraFolders - Deleting " + extraFolderNameFullPath);
                        // Files are counted before deleting, while the tree still exists, so the
                        // counter reflects every file removed.
                        int AllFiles2Delete = FSUtility.CountAllFiles(extraFolderNameFullPath);
                        FSUtility.DeleteDirectoryWithRetries(extraFolderNameFullPath, true);
                        this.Counters.IncrementDeletedExtraFiles(AllFiles2Delete);
                    }
                }
                else if (_cfg.DeleteExtraFiles == 1)
                {
                    string restoredPath = currentFolderPath.Replace(_userRootFolder, "");
                    if (restoredPath.Length > 0 && restoredPath[0] == Path.DirectorySeparatorChar) restoredPath = restoredPath.Remove(0, 1);
                    string userRestorePath = Path.Combine(deleteFolderPath, restoredPath);
                    Directory.CreateDirectory(userRestorePath);

                    // move extra folders
                    foreach (string extraFolderNameOnly in extraFolderNames)
                    {
                        string source = Path.Combine(currentFolderPath, extraFolderNameOnly);
                        string destination = Path.Combine(userRestorePath, extraFolderNameOnly);
                        DoLog(LogLevel.INFOM, CurrentuserEmail, "RemoveExtraFolders - Moving " + source);
                        // Counted before the move, while the source path still exists.
                        int AllFiles2Delete = FSUtility.CountAllFiles(source);
                        FSUtility.MoveMergeDirectory(source, destination);
                        this.Counters.IncrementDeletedExtraFiles(AllFiles2Delete);
                    }
                }
                else
                {
                    throw new ApplicationException("DeleteExtraFiles value not managed here [" + _cfg.DeleteExtraFiles.ToString() + "]");
                }
            }
        }

        void BuildChildrenIndex()
        {
            DoLog(LogLevel.DEBUG, CurrentuserEmail, "BuildChildrenIndex");
            // The index shape is decided by CommonProcessing; this only logs and stores it.
            _childrenIndex = CommonProcessing.BuildChildrenIndex(_googleItems);
        }

        void DumpGoogleItemList(List<File> gdriveItemList)
        {
            DoLog(LogLevel.DEBUG, CurrentuserEmail, "DumpGoogleItemList");
            DoLog(LogLevel.DEBUG, CurrentuserEmail, new string('-', 80));
            foreach (var item in gdriveItemList)
            {
                DoLog(LogLevel.DEBUG, CurrentuserEmail, " - " + item.Id + " # " + item.Name + " # " + item.ModifiedTime.ToString() + " # " + item.MimeType + " # Parents: [" + (item.Parents != null ? string.Join(" ", item.Parents) : "(no parents)") + "]");
            }
            DoLog(LogLevel.DEBUG, CurrentuserEmail, new string('-', 80));
        }

        /// <summary>
        /// Mirrors ProcessFolder's order, folders first then files (unsorted here), indented two
        /// spaces per level. The separator lines are written only by the level 0 call.
        /// </summary>
        void DumpItemsTree(int level, string parentID)
        {
            if (level == 0)
            {
                DoLog(LogLevel.DEBUG, CurrentuserEmail, "DumpItemsTree");
                DoLog(LogLevel.DEBUG, CurrentuserEmail, new string('-', 80));
            }

            if (!_childrenIndex.ContainsKey(parentID)) return;

            foreach (File folder in _childrenIndex[parentID].Where(x => x.MimeType == MimeType.DriveFolder).ToList())
            {
                DoLog(LogLevel.DEBUG, CurrentuserEmail, new string(' ', level * 2) + "[" + folder.Name + "] {" + folder.Id + "}");
                DumpItemsTree(level + 1, folder.Id);
            }

            foreach (File doc in _childrenIndex[parentID].Where(x => x.MimeType != MimeType.DriveFolder).ToList())
            {
                DoLog(LogLevel.DEBUG, CurrentuserEmail, new string(' ', level * 2) + " > " + doc.Name + " {" + doc.Id + "}");
            }

            if (level == 0)
            {
                DoLog(LogLevel.DEBUG, CurrentuserEmail, new string('-', 80));
            }
        }

        private void GetGoogleRootID()
        {
            // "root" is the Drive API alias for the user's My Drive root folder; the call blocks
            // until the response arrives.
            File gdriveFileRoot = _driveService.Files.Get("root").Execute();
            _googleRootParentID = gdriveFileRoot.Id;
        }

        void UpdateStatistics_After(List<ExportedItem> exportHistory)
        {
            // Each action and result count covers every history entry, including items that were
            // skipped or failed.
            _user.Statistics_ActionDownload = exportHistory.Where(x => x.Action == ExportAction.DOWNLOAD).Count();
            _user.Statistics_ActionExport = exportHistory.Where(x => x.Action == ExportAction.EXPORT).Count();
            _user.Statistics_ActionIgnore = exportHistory.Where(x => x.Action == ExportAction.IGNORE).Count();

            _user.Statistics_DownloadOK = exportHistory.Where(x => x.Result == MediaDownloadResult.OK).Count();
            _user.Statistics_DownloadERROR = exportHistory.Where(x => x.Result == MediaDownloadResult.ERROR).Count();
            _user.Statistics_DownloadSKIP = exportHistory.Where(x => x.Result == MediaDownloadResult.SKIP).Count();
            _user.Statistics_DownloadNOTMANAGED = exportHistory.Where(x => x.Result == MediaDownloadResult.NOT_MANAGED).Count();
            _user.Statistics_DownloadBytes = _exportHistory.Sum(x => x.Size);
        }

        private void CreateLocalRootFolder()
        {
            // With RemoveDomainFromFolderName, only the part of the primary email before the first
            // '@' names the folder.
            _userFolderName = _cfg.RemoveDomainFromFolderName ? _user.PrimayEmail.Split('@')[0] : _user.PrimayEmail;
            _userRootFolder = Path.Combine(_cfg.OutputFolder, _userFolderName);
            if (!Directory.Exists(_userRootFolder)) Directory.CreateDirectory(_userRootFolder);
        }

        private void SetupUserFilelist()
        {
            _userFileListFileName = Path.Combine(_userRootFolder, FILELIST_FILENAME);
            // Removed at the start so that, if the run fails before the list is written again, no
            // list from an earlier run remains.
            if (System.IO.File.Exists(_userFileListFileName))
                System.IO.File.Delete(_userFileListFileName);
        }

        private void StatisticsPreFiltering()
        {
            // Raw counts taken before the special folders are added and before external files are
            // dropped.
            _user.Statistics_DocCount = _googleItems.Count(x => x.MimeType != MimeType.DriveFolder);
            _user.Statistics_FolderCount = _googleItems.Count(x => x.MimeType == MimeType.DriveFolder);

            DoLog(LogLevel.INFOM, CurrentuserEmail, "[Pre-filtering]");
            DoLog(LogLevel.INFOM, CurrentuserEmail, "Items count (all)         : " + (_user.Statistics_DocCount + _user.Statistics_FolderCount).ToString());
            DoLog(LogLevel.INFOM, CurrentuserEmail, "Items count (folders)     : " + _user.Statistics_FolderCount.ToString());
            DoLog(LogLevel.INFOM, CurrentuserEmail, "Items count (not folders) : " + _user.Statistics_DocCount.ToString());
        }

        private void StatisticsPostFiltering()
        {
            _user.Statistics_DocCountFiltered = _googleItems.Count(x => x.MimeType != MimeType.DriveFolder);
            _user.Statistics_FolderCountFiltered = _googleItems.Count(x => x.MimeType == MimeType.DriveFolder);
            // The progress total equals the files left after filtering, so the final progress call
            // reports N of N when the walk is not cut short.
            _totalFilesToBeProcessed = _user.Statistics_DocCountFiltered;

            DoLog(LogLevel.INFOM, CurrentuserEmail, "[Post-filtering]");
            DoLog(LogLevel.INFOM, CurrentuserEmail, "Items count (all)         : " + (_user.Statistics_DocCountFiltered + _user.Statistics_FolderCountFiltered).ToString());
            DoLog(LogLevel.INFOM, CurrentuserEmail, "Items count (folders)     : " + _user.Statistics_FolderCountFiltered.ToString());
            DoLog(LogLevel.INFOM, CurrentuserEmail, "Items count (not folders) : " + _user.Statistics_DocCountFiltered.ToString());
        }

        private string CalculateHash(string value)
        {
            // Used only as a short tag to tell truncated names apart. It keeps the first 4 bytes
            // of the MD5 of the UTF-8 text as 8 lowercase hex chars.
            using (MD5 md5Hasher = MD5.Create())
            {
                byte[] valueBytes = Encoding.UTF8.GetBytes(value);
                return BitConverter.ToString(md5Hasher.ComputeHash(valueBytes), 0, 4).Replace("-", string.Empty).ToLower();
            }
        }

        private void UpdateMediaDownloadCounter(MediaDownloadResult result)
        {
            // Each result maps to exactly one counter; other values change nothing.
            if (result == MediaDownloadResult.OK) this.Counters.IncrementMediaDownloadOK();
            if (result == MediaDownloadResult.ERROR) this.Counters.IncrementMediaDownloadERR();
            if (result == MediaDownloadResult.SKIP) this.Counters.IncrementMediaSkipped();
            if (result == MediaDownloadResult.NOT_MANAGED) this.Counters.IncrementMediaNotManaged();
        }

        private void AddToHistoryAndTsvLog(List<ExportedItem> history, ExportedItem item)
        {
            // The item is recorded before the external log call, so a failing handler never loses
            // it from the history.
            history.Add(item);

            try
            {
                DoLogExportedItem(item);
            }
            catch (Exception ex)
            {
                // Handler failures are logged and swallowed so that one bad log write does not
                // stop the export.
                DoLog(LogLevel.INFOM, CurrentuserEmail, "Unknown error during DoLogExportedItem : " + ex.Message);
            }
        }

        private string CutTooLongFileName(string fileName)
        {
            // Keeps the extension and truncates the rest. For example, with MaxFilenameLength 20,
            // "annual-budget-final-version.xlsx" (32 chars, ext ".xlsx") keeps 15 chars,
            // "annual-budget-f", then adds "_", the 8-char hash and ".xlsx", 29 chars in all.
            if (fileName.Length > _cfg.MaxFilenameLength)
            {
                string ext = Path.GetExtension(fileName);
                int partialLength = _cfg.MaxFilenameLength - ext.Length;
                // An extension as long as the limit would leave zero or fewer chars, so at least
                // one char of the name is kept.
                if (partialLength < 1) partialLength = 1;
                fileName = fileName.Substring(0, partialLength) + "_" + CalculateHash(fileName) + ext;
            }
            return fileName;
        }
    }
}
