/*
 * Runs one export job: it reads the domain's user list, exports shared team drives and then user
 * drives through pools of worker lambdas that drain concurrent queues, and tallies shared
 * Counters. It then picks an exit code, writes an HTML report and can email it. Each per-item
 * exporter receives the same Counters, config and cancellation token, so all results meet in one
 * object. The optional callbacks (Log, progress, exported item, telemetry) are all null-checked,
 * so the host can leave any of them unset. Team drives run before user drives, and the report is
 * built only after both have finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace DriveExportLIB
{
    public class Exporter
    {
        /// <summary>
        /// Static, so every new Exporter replaces the limiter seen by all code in the assembly that
        /// reads Exporter.PL.
        /// </summary>
        internal static ParallelLimiter PL;
        /// <summary>
        /// Defaults are filled in by the constructor before anything reads this config.
        /// </summary>
        private DriveExportConfig _cfg;
        /// <summary>
        /// Defaults to an uncancellable token until SetCancellationToken is called. It is passed to
        /// every worker pool and per-item exporter.
        /// </summary>
        private CancellationToken _cancellationToken;

        /// <summary>
        /// Replaced by a fresh instance at the start of every DoJob, so counts never carry over
        /// between runs.
        /// </summary>
        public Counters Counters { get; set; }
        /// <summary>
        /// The optional callbacks below are invoked only through the Do* wrappers, which skip them
        /// when null.
        /// </summary>
        public Log Log { get; set; }
        public LogExportedItem LogExportedItem { get; set; }
        public GlobalProgress GlobalProgress { get; set; }
        public UserProgress UserProgress { get; set; }

        public TelemetryGateway TelemetryAgent { get; set; }

        /// <summary>
        /// Passed as the user name for job-wide messages that belong to no single user or team
        /// drive.
        /// </summary>
        const string NOUSERLOG = "-";

        /// <summary>
        /// Shorthand that logs at INFOM level.
        /// </summary>
        private void DoLog(string userName, string message)
        {
            DoLog(LogLevel.INFOM, userName, message);
        }
        private void DoLog(LogLevel level, string userName, string message)
        {
            if (Log != null)
                Log(level, userName, message);
        }
        private void DoLogExportedItem(ExportedItem item)
        {
            if (LogExportedItem != null)
                LogExportedItem(item);
        }
        private void DoGlobalProgress(int step, int processedUsers, int totUsers, string message)
        {
            if (GlobalProgress != null)
                GlobalProgress(step, processedUsers, totUsers, message);
        }

        private void DoUserProgress(string userName, int processedDocs, int totalDocs)
        {
            if (UserProgress != null)
                UserProgress(userName, processedDocs, totalDocs);
        }


        /// <summary>
        /// Applies default values to the config before reading its API limits, so the limiter gets
        /// the filled-in values.
        /// </summary>
        public Exporter(DriveExportConfig cfg)
        {
            _cfg = cfg;
            _cfg.CheckAndApplyDefaultValues();
            PL = new ParallelLimiter(_cfg.GoogleAPILimit, 1000, _cfg.GoogleAPIMaxParallelism);
        }


        public void Cancel()
        {
            throw new NotSupportedException("Cancel operation is no more supported");
        }

        /// <summary>
        /// Must be called before DoJob for cancellation to reach the worker pools and the
        /// exporters.
        /// </summary>
        public void SetCancellationToken(CancellationToken token)
        {
            _cancellationToken = token;
        }

        /// <summary>
        /// Steps run in a fixed order: reset state, fetch users, team drives, user drives, compute
        /// the exit code, then report. The exit code is computed before the report because the
        /// report embeds it.
        /// </summary>
        public ExitCode DoJob()
        {
            DateTime RunStart = DateTime.Now;

            DoLog(NOUSERLOG, new string('#', 60));
            DoLog(NOUSERLOG, "START JOB");
            DoLog(NOUSERLOG, new string('#', 60));

            DoLog(NOUSERLOG, "Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // New counters for this run; the user and team-drive workers all increment this same
            // instance concurrently.
            Counters = new Counters();

            MyCache.Reset();

            if (TelemetryAgent != null)
                TelemetryAgent.NotifyEvent(null, 0, "Global", "", "Start", "");

            // The report is deleted up front, so a report left from an earlier run cannot survive
            // if building the new one fails.
            string htmlReport = System.IO.Path.Combine(_cfg.LogFolder, "DriveExport_report.html");

            if (System.IO.File.Exists(htmlReport))
                System.IO.File.Delete(htmlReport);

            //Get the user list of the domain from google
            List<User> userList = GoogleServices.GetUserListFromDomain(_cfg.DomainName, _cfg, Counters, Log);

            if (TelemetryAgent != null)
                TelemetryAgent.NotifyProcessItemsList(userList.Count, null, userList.ToArray());

            DoLog(LogLevel.INFOM, NOUSERLOG, "-------------- USER LIST --------------");
            userList.ForEach(x => DoLog(LogLevel.INFOM, NOUSERLOG, x.PrimayEmail + " : " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
            DoLog(LogLevel.INFOM, NOUSERLOG, "---------------------------------------");

            if (TelemetryAgent != null)
                TelemetryAgent.NotifyEvent(null, 0, "Global", "", "Users list retrieved", "");

            // Stays empty when team drives are skipped or not allowed. The exit-code checks and
            // the report then see no team drives.
            List<MyTeamDrive> tdList = new List<MyTeamDrive>();

            // Quota values: -1 means unlimited, and a positive value is a document allowance. Zero
            // or any other negative value blocks team drives entirely.
            if (_cfg.TeamDriveDocsQuota > 0 || _cfg.TeamDriveDocsQuota == -1)     //-1 avoid any control
            {
                if (!_cfg.SkipTeamDrives)
                {
                    DoLog(LogLevel.INFOM, NOUSERLOG, "Processing Team Drives");
                    tdList = ProcessTheTeamDrivesPARALLEL(userList);
                }
                else
                {
                    DoLog(LogLevel.WARNG, NOUSERLOG, "Skipping processing Team Drives");
                }
            }
            else
            {
                DoLog(LogLevel.WARNG, NOUSERLOG, "The license does not allow to process Team Drives");
            }



            // User drives are processed independently of the team-drive branch above, so skipping
            // one does not skip the other.
            if (!_cfg.SkipUserDrives)
            {
                DoLog(LogLevel.INFOM, NOUSERLOG, "Processing Users Drives");
                ProcessTheUserDrives(userList);
            }
            else
            {
                DoLog(LogLevel.WARNG, NOUSERLOG, "Skipping processing User Drives");
            }

            DoLog(NOUSERLOG, new string('#', 60));
            DoLog(NOUSERLOG, "END JOB");
            DoLog(NOUSERLOG, new string('#', 60));

            DateTime RunEnd = DateTime.Now;

            ExitCode exitCode;

            // The first matching condition wins, so quota problems outrank errors. For example, an
            // excluded user plus some media download errors gives OVERQUOTA_USER, not
            // DOCUMENT_ERROR_PRESENT.
            if (userList.Exists(x => x.Status == ProcessItemStatus.Excluded))
                exitCode = ExitCode.OVERQUOTA_USER;
            else if (tdList.Exists(x => x.Status == ProcessItemStatus.OverQuota))
                exitCode = ExitCode.OVERQUOTA_TEAMDRIVE;
            else if (Counters.UserFatalError > 0)
                exitCode = ExitCode.USER_ERROR_PRESENT;
            else if (Counters.TeamdriveFatalError > 0)
                exitCode = ExitCode.TEAMDRIVE_ERROR_PRESENT;
            else if (Counters.MediaDownloadERR > 0)
                exitCode = ExitCode.DOCUMENT_ERROR_PRESENT;
            else
                exitCode = ExitCode.OK;

            // Report and email failures are caught and logged, so DoJob still logs the summary and
            // returns the exit code.
            try
            {
                // Users and team drives are merged into one ProcessItem list, so the report shows
                // both kinds.
                List<ProcessItem> _allItems = new List<ProcessItem>();
                _allItems.AddRange(userList);
                _allItems.AddRange(tdList);

                ReportBuilder rb = new ReportBuilder(
                    _cfg,
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    RunStart,
                    RunEnd,
                    Counters,
                    _allItems,
                    exitCode);

                rb.SaveToFile(htmlReport);

                // The email reuses the HTML already built for the file; it is not rendered again.
                if (_cfg.SendReportEmail)
                    SendReportByEmail(rb.Html);
            }
            catch (Exception ex)
            {
                DoLog(LogLevel.ERROR, NOUSERLOG, "Cannot create the report - " + ex.Message);
            }

            DoLog(NOUSERLOG, "Start time: " + RunStart.ToString("yyyy-MM-dd HH:mm:ss"));
            DoLog(NOUSERLOG, "End time  : " + RunEnd.ToString("yyyy-MM-dd HH:mm:ss"));
            DoLog(NOUSERLOG, "Elapsed   : " + RunEnd.Subtract(RunStart).ToString());
            DoLog(NOUSERLOG, new string('#', 60));

            DoLog(NOUSERLOG, "COUNTERS:");
            Counters.ToLogLines().ForEach(x => DoLog(NOUSERLOG, x));
            DoLog(NOUSERLOG, new string('#', 60));
            DoLog(LogLevel.INFOM, NOUSERLOG, "ExitCode: " + exitCode.ToString() + "   [" + ExitCodeDescription.Get(exitCode) + "]");
            DoLog(NOUSERLOG, new string('#', 60));


            if (TelemetryAgent != null)
                TelemetryAgent.NotifyEvent(null, 0, "Global", "", "End", "exitCode=" + exitCode.ToString());

            return exitCode;
        }

        /// <summary>
        /// Starts DegreeOfParallelism copies of one consumer lambda. They share a queue of the
        /// users still marked ToBeProcessed, and each user is taken by exactly one consumer.
        /// </summary>
        private void ProcessTheUserDrives(List<User> userList)
        {
            var q = new ConcurrentQueue<User>();
            // Only users with ToBeProcessed status are queued; users with any other status are
            // just listed in the log at the end.
            userList.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).ToList().ForEach(x => q.Enqueue(x));
            DoLog(LogLevel.INFOM, "-", "Queue count = " + q.Count.ToString());
            int _runningProcessCounter = 0;
            int userCounter = 0;
            // The total is captured before the consumers start, so progress reports a stable
            // denominator.
            int userTotal = q.Count;

            // All copies share q, the two local counters, Counters and the callbacks. That is why
            // the local counters change only through Interlocked.
            Action action = () =>
            {

                //This  lambda-expression must run in PARALLEL with cfg.DegreeOfParallelism tasks

                DoLog(LogLevel.INFOM, "-", "Start consumer");

                User userItem;
                // TryDequeue returns false once the queue is empty, which ends this consumer.
                // Consumers that start after the queue is drained exit at once.
                while (q.TryDequeue(out userItem))
                {
                    Interlocked.Increment(ref _runningProcessCounter);

                    string UN = userItem.PrimayEmail;
                    DoLog(LogLevel.INFOM, UN, "RunningProcessCounter=" + _runningProcessCounter.ToString());

                    userItem.StartDT = DateTime.Now;
                    DoLog(UN, new string('-', 60));
                    DoLog(UN, "Processing user: " + UN);

                    Interlocked.Increment(ref userCounter);
                    DoGlobalProgress(2, userCounter, userTotal, "START: " + UN);

                    if (TelemetryAgent != null)
                        TelemetryAgent.NotifyUserStart(userItem);

                    if (TelemetryAgent != null)
                        TelemetryAgent.NotifyUpdateCounters(Counters);

                    // A new UserExporter is created for each user. Its status, set during Exec,
                    // decides which counter is incremented afterwards.
                    UserExporter _UE = new UserExporter(userItem, _cfg, _cancellationToken);

                    //Inject objects
                    _UE.Counters = Counters;
                    // User exporters get the host's own callbacks, unlike the team-drive
                    // exporters, which are given Loggers methods directly.
                    _UE.Log = Log;
                    _UE.LogExportedItem = LogExportedItem;
                    _UE.UserProgress = UserProgress;
                    _UE.TelemetryAgent = TelemetryAgent;

                    _UE.Exec();

                    // Any final status other than Processed is counted as a user fatal error, and
                    // that count feeds the USER_ERROR_PRESENT exit code.
                    DoLog(LogLevel.INFOM, UN, "User final status : " + userItem.Status.ToString());

                    if (TelemetryAgent != null)
                        TelemetryAgent.NotifyUserEnd(userItem);

                    //COUNTERS
                    if (userItem.Status == ProcessItemStatus.Processed)
                        Counters.IncrementUserProcessed();
                    else
                        Counters.IncrementUserFatalError();

                    DoGlobalProgress(2, userCounter, userTotal, "END:   " + UN);


                    userItem.EndDT = DateTime.Now;

                    Interlocked.Decrement(ref _runningProcessCounter);

                    // Cancellation is checked only between users, so a user already being exported
                    // runs until its Exec returns.
                    if (_cancellationToken != null)
                        if (_cancellationToken.IsCancellationRequested)
                            break;
                }

                DoLog(LogLevel.INFOM, "-", "End consumer");
            };

            // Repeats the same delegate, so the pool size equals DegreeOfParallelism; for example,
            // 4 gives four consumers draining one queue.
            Action[] actions = Enumerable.Repeat(action, _cfg.DegreeOfParallelism).ToArray();

            // Blocks until every consumer has returned, so the status list logged below is final.
            Parallel.Invoke(new ParallelOptions { CancellationToken = _cancellationToken }, actions);

            DoLog(NOUSERLOG, new string('-', 60));
            DoLog(NOUSERLOG, "USER_LIST:");
            userList.ForEach(x => DoLog(NOUSERLOG, x.PrimayEmail + " : " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
            DoLog(NOUSERLOG, new string('-', 60));
        }

        private List<MyTeamDrive> NOT_USED_ANY_MORE_ProcessTheTeamDrives(List<User> userList)
        {
            string errMessage;
            List<MyTeamDrive> allTeamDriveList = GoogleServices.GetAllTeamDriveAndUser(userList.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).Select(x => x.PrimayEmail).ToList(), _cfg, Counters, Log, out errMessage);


            if (TelemetryAgent != null)
                TelemetryAgent.NotifyEvent(null, 0, "Global", "", errMessage, "");

            if (TelemetryAgent != null)
                TelemetryAgent.NotifyProcessItemsList(null, allTeamDriveList.Count, allTeamDriveList.ToArray());

            DoLog(NOUSERLOG, new string('-', 60));
            DoLog(NOUSERLOG, "TEAMDRIVE_LIST:");
            allTeamDriveList.ForEach(x => DoLog(NOUSERLOG, x.TeamDriveID + " : " + x.TeamDriveName + ": " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
            DoLog(NOUSERLOG, new string('-', 60));

            int allowedItemsCounter = _cfg.TeamDriveDocsQuota;

            string TDFolder = System.IO.Path.Combine(_cfg.OutputFolder, "TD");

            //Create _TD folder
            XRetry.Exec(() => System.IO.Directory.CreateDirectory(TDFolder), 10, 100);

            var tdMap = TeamDriveFolderMap.LoadFromFile(System.IO.Path.Combine(TDFolder, "_TDmapping.xml"));
            tdMap.UpdateMapping(allTeamDriveList);

            //rename folder if needed : _TD/Conflitto_con_il_prog
            foreach (var mappingItem in tdMap.Items.Where(x => (x.OldFolderName != null)))
            {
                string oldFolder = System.IO.Path.Combine(TDFolder, mappingItem.OldFolderName);
                string newFolder = System.IO.Path.Combine(TDFolder, mappingItem.FolderName);

                if (oldFolder.ToLower() != newFolder.ToLower() && System.IO.Directory.Exists(oldFolder) && !System.IO.Directory.Exists(newFolder))
                {
                    DoLog(NOUSERLOG, "Renaming team drive folder: " + oldFolder + " --> " + newFolder);
                    XRetry.Exec(() => System.IO.Directory.Move(oldFolder, newFolder), 5, 1000);
                }
            }
            tdMap.SaveToFile(System.IO.Path.Combine(TDFolder, "_TDmapping.xml"));

            for (int i = 0; i < allTeamDriveList.Count; i++)
            {
                MyTeamDrive teamDriveItem = allTeamDriveList[i];

                teamDriveItem.StartDT = DateTime.Now;
                DoLog(teamDriveItem.TeamDriveID, new string('-', 60));
                DoLog(teamDriveItem.TeamDriveID, "Processing team drive: " + teamDriveItem.TeamDriveName + " - " + teamDriveItem.TeamDriveID);

                DoGlobalProgress(1, i, allTeamDriveList.Count, "START: " + teamDriveItem.TeamDriveID);

                if (TelemetryAgent != null)
                    TelemetryAgent.NotifyUserStart(teamDriveItem);

                if (TelemetryAgent != null)
                    TelemetryAgent.NotifyUpdateCounters(Counters);

                //_ = tdMap[teamDriveItem.TeamDriveID]; is the mapping object
                string TDTargetLocalFolder = System.IO.Path.Combine(TDFolder, tdMap[teamDriveItem.TeamDriveID].FolderName);

                //ensure that the destination folder exists
                _ = System.IO.Directory.CreateDirectory(TDTargetLocalFolder);

                TeamDriveExporter TE = new TeamDriveExporter(teamDriveItem, TDTargetLocalFolder, _cfg, allowedItemsCounter, _cancellationToken);

                //Inject objects
                TE.Counters = Counters;
                TE.Log = new Log(Loggers.WriteLog);
                TE.LogExportedItem = new LogExportedItem(Loggers.WriteTSV);
                TE.UserProgress = UserProgress;
                TE.TelemetryAgent = TelemetryAgent;

                int _howManyDocsExported = TE.Exec();

                if (allowedItemsCounter >= 0)
                {
                    allowedItemsCounter -= _howManyDocsExported;
                    if (allowedItemsCounter < 0)
                        allowedItemsCounter = 0;
                }

                DoLog(LogLevel.INFOM, teamDriveItem.TeamDriveID, "Teamdrive final status : " + teamDriveItem.Status.ToString());

                if (TelemetryAgent != null)
                    TelemetryAgent.NotifyUserEnd(teamDriveItem);

                //COUNTERS
                if (teamDriveItem.Status == ProcessItemStatus.Processed)
                    Counters.IncrementTeamdriveProcessed();
                else
                    Counters.IncrementTeamdriveFatalError();

                DoGlobalProgress(1, i + 1, allTeamDriveList.Count, "END:   " + teamDriveItem.TeamDriveID);

                teamDriveItem.EndDT = DateTime.Now;

                if (_cancellationToken != null)
                    if (_cancellationToken.IsCancellationRequested)
                        break;
            }

            DoLog(NOUSERLOG, new string('-', 60));
            DoLog(NOUSERLOG, "TEAMDRIVE_LIST:");
            allTeamDriveList.ForEach(x => DoLog(NOUSERLOG, x.TeamDriveID + " : " + x.TeamDriveName + ": " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
            DoLog(NOUSERLOG, new string('-', 60));

            return allTeamDriveList;
        }


        /// <summary>
        /// Fetches all team drives, refreshes the folder map and renames any moved folders. It then
        /// exports the drives with a pool of consumer lambdas sharing one queue and a running
        /// document allowance. It returns the full fetched list, including drives that were not
        /// queued.
        /// </summary>
        private List<MyTeamDrive> ProcessTheTeamDrivesPARALLEL(List<User> userList)
        {
            // Only emails of users still ToBeProcessed are passed in, so excluded users are not
            // used to find team drives.
            List<string> userEmails = userList.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).Select(x => x.PrimayEmail).ToList();

            string errMessage;

            // When RevertToOldTDCollect is true, drives are collected per user; otherwise the
            // admin-mode collector is used. Both report a message through errMessage, which is
            // sent to telemetry.
            List<MyTeamDrive> tdListFromApi = _cfg.RevertToOldTDCollect
                ?
                GoogleServices.GetAllTeamDriveAndUser_PARALLEL_VERSION(userEmails, _cfg, Counters, Log, out errMessage)
                :
                GoogleServices.GetAllTeamDrives_AdminMode(userEmails, _cfg, Counters, Log, out errMessage);

            if (TelemetryAgent != null)
                TelemetryAgent.NotifyEvent(null, 0, "Global", "", errMessage, "");

            if (TelemetryAgent != null)
                TelemetryAgent.NotifyProcessItemsList(null, tdListFromApi.Count, tdListFromApi.ToArray());

            DoLog(LogLevel.INFOM, NOUSERLOG, new string('-', 60));
            DoLog(LogLevel.INFOM, NOUSERLOG, "TEAMDRIVE_LIST:");
            tdListFromApi.ForEach(x => DoLog(LogLevel.INFOM, NOUSERLOG, string.Format("{0} : {1} : {2} : {3} [{4}]", x.TeamDriveID, x.TeamDriveName, x.Status, x.FirstUserEmail, x.ErrorDetails)));
            DoLog(LogLevel.INFOM, NOUSERLOG, new string('-', 60));

            // Remaining team-drive document allowance; -1 disables the limit. Each exporter
            // receives the value current when it starts.
            int allowedItemsCounter = _cfg.TeamDriveDocsQuota;

            string TDFolder = System.IO.Path.Combine(_cfg.OutputFolder, "TD");

            //Create _TD folder
            XRetry.Exec(() => System.IO.Directory.CreateDirectory(TDFolder), 10, 100);

            // The folder map must be updated before the consumers start, because each of them
            // looks up its target folder by team drive ID.
            TeamDriveFolderMap tdMap = CalculateUpdateTeamDriveFolderMap(TDFolder, tdListFromApi);

            ConcurrentQueue<MyTeamDrive> myMultiThreadQueue = new ConcurrentQueue<MyTeamDrive>();

            // Only drives with ToBeProcessed status are queued; the rest appear only in the final
            // list.
            tdListFromApi.Where(x => x.Status == ProcessItemStatus.ToBeProcessed)
                .ToList()
                .ForEach(myMultiThreadQueue.Enqueue);

            DoLog(LogLevel.INFOM, "-", "TeamDrive queue count = " + myMultiThreadQueue.Count.ToString());

            int _runningProcessCounter = 0;
            int tdCounter = 0;
            int tdTotal = myMultiThreadQueue.Count;

            Action externalTask = () =>
            {

                DoLog(LogLevel.INFOM, "-", "Start consumer");

                MyTeamDrive teamDriveItem;

                while (myMultiThreadQueue.TryDequeue(out teamDriveItem))
                {
                    Interlocked.Increment(ref _runningProcessCounter);

                    Interlocked.Increment(ref tdCounter);

                    teamDriveItem.StartDT = DateTime.Now;
                    DoLog(LogLevel.INFOM, teamDriveItem.TeamDriveID, new string('-', 60));
                    DoLog(LogLevel.INFOM, teamDriveItem.TeamDriveID, "Processing team drive: " + teamDriveItem.TeamDriveName + " - " + teamDriveItem.TeamDriveID
                        + "(RunningProcessCounter = " + _runningProcessCounter.ToString() + ")");

                    DoGlobalProgress(1, tdCounter, tdTotal, "START: " + teamDriveItem.TeamDriveID);

                    if (TelemetryAgent != null)
                        TelemetryAgent.NotifyUserStart(teamDriveItem);

                    if (TelemetryAgent != null)
                        TelemetryAgent.NotifyUpdateCounters(Counters);

                    //_ = tdMap[teamDriveItem.TeamDriveID]; is the mapping object
                    string TDTargetLocalFolder = System.IO.Path.Combine(TDFolder, tdMap[teamDriveItem.TeamDriveID].FolderName);

                    //ensure that the destination folder exists
                    _ = System.IO.Directory.CreateDirectory(TDTargetLocalFolder);

                    // Re-checks the status, so a drive whose status is no longer ToBeProcessed is
                    // logged as skipped and not exported.
                    if (teamDriveItem.Status == ProcessItemStatus.ToBeProcessed)
                    {
                        TeamDriveExporter TE = new TeamDriveExporter(teamDriveItem, TDTargetLocalFolder, _cfg, allowedItemsCounter, _cancellationToken);

                        //Inject objects
                        TE.Counters = Counters;
                        // Team-drive exporters log through Loggers.WriteLog and Loggers.WriteTSV
                        // rather than the callbacks set on this Exporter.
                        TE.Log = new Log(Loggers.WriteLog);
                        TE.LogExportedItem = new LogExportedItem(Loggers.WriteTSV);
                        TE.UserProgress = UserProgress;
                        TE.TelemetryAgent = TelemetryAgent;

                        int _howManyDocsExported = TE.Exec();

                        // Deducts exported documents from a non-negative allowance and floors the
                        // result at zero. For example, 100 allowed and 130 exported gives 0, not
                        // -30. An unlimited -1 fails this check and stays -1.
                        if (allowedItemsCounter >= 0)
                        {
                            allowedItemsCounter -= _howManyDocsExported;
                            if (allowedItemsCounter < 0)
                                allowedItemsCounter = 0;
                        }
                    }
                    else
                    {
                        DoLog(LogLevel.WARNG, teamDriveItem.TeamDriveID, "Teamdrive " + teamDriveItem.TeamDriveName + " has been skipped!  - Status=" + teamDriveItem.Status.ToString());
                    }

                    // As with users, any final status other than Processed counts as a team-drive
                    // fatal error.
                    DoLog(LogLevel.INFOM, teamDriveItem.TeamDriveID, "Teamdrive final status : " + teamDriveItem.Status.ToString());

                    if (TelemetryAgent != null)
                        TelemetryAgent.NotifyUserEnd(teamDriveItem);

                    //COUNTERS
                    if (teamDriveItem.Status == ProcessItemStatus.Processed)
                        Counters.IncrementTeamdriveProcessed();
                    else
                        Counters.IncrementTeamdriveFatalError();

                    DoGlobalProgress(1, tdCounter, tdTotal, "END:   " + teamDriveItem.TeamDriveID);

                    teamDriveItem.EndDT = DateTime.Now;

                    Interlocked.Decrement(ref _runningProcessCounter);

                    if (_cancellationToken != null)
                        if (_cancellationToken.IsCancellationRequested)
                            break;
                }


                DoLog(LogLevel.INFOM, "-", "End consumer");
            };


            // The pool size grows with the square root of twice DegreeOfParallelism, rounded up.
            // For example, 8 gives sqrt(16) = 4 consumers, and 10 gives sqrt(20) ≈ 4.47, rounded
            // up to 5.
            int TeamDriveExternalTasks = (int)Math.Ceiling(Math.Sqrt(_cfg.DegreeOfParallelism * 2));

            DoLog(LogLevel.INFOM, "-", "TeamDriveExternalTasks: " + TeamDriveExternalTasks.ToString());

            Action[] actionsLoadBalancing = Enumerable.Repeat(externalTask, TeamDriveExternalTasks).ToArray();

            // Blocks until all team-drive consumers have finished, so the list logged and returned
            // below reflects final statuses.
            Parallel.Invoke(new ParallelOptions { CancellationToken = _cancellationToken }, actionsLoadBalancing);

            DoLog(LogLevel.INFOM, NOUSERLOG, new string('-', 60));
            DoLog(LogLevel.INFOM, NOUSERLOG, "TEAMDRIVE_LIST:");
            tdListFromApi.ForEach(x => DoLog(LogLevel.INFOM, NOUSERLOG, x.TeamDriveID + " : " + x.TeamDriveName + " : " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
            DoLog(LogLevel.INFOM, NOUSERLOG, new string('-', 60));


            return tdListFromApi;
        }

        /// <summary>
        /// Loads the persisted map from _TDmapping.xml in TDFolder, merges in the current drive
        /// list and moves folders whose mapped name changed. It saves the map and returns it for
        /// the per-drive folder lookups.
        /// </summary>
        private TeamDriveFolderMap CalculateUpdateTeamDriveFolderMap(string TDFolder, List<MyTeamDrive> allTeamDriveList)
        {
            var tdMap = TeamDriveFolderMap.LoadFromFile(System.IO.Path.Combine(TDFolder, "_TDmapping.xml"));
            tdMap.UpdateMapping(allTeamDriveList);

            //rename folder if needed : _TD/Conflitto_con_il_prog
            foreach (var mappingItem in tdMap.Items.Where(x => (x.OldFolderName != null)))
            {
                string oldFolder = System.IO.Path.Combine(TDFolder, mappingItem.OldFolderName);
                string newFolder = System.IO.Path.Combine(TDFolder, mappingItem.FolderName);

                // A rename happens only if the paths differ ignoring case, the old folder exists
                // and the new one does not. A case-only change or an existing target is therefore
                // left untouched.
                if (oldFolder.ToLower() != newFolder.ToLower() && System.IO.Directory.Exists(oldFolder) && !System.IO.Directory.Exists(newFolder))
                {
                    DoLog(NOUSERLOG, "Renaming team drive folder: " + oldFolder + " --> " + newFolder);
                    XRetry.Exec(() => System.IO.Directory.Move(oldFolder, newFolder), 5, 1000);
                }
            }
            // Saved after the renames, so the file on disk matches the folders as they now stand.
            tdMap.SaveToFile(System.IO.Path.Combine(TDFolder, "_TDmapping.xml"));

            return tdMap;
        }

        /// <summary>
        /// Errors while building or sending the message are logged rather than thrown, so a mail
        /// failure never changes the job result.
        /// </summary>
        private void SendReportByEmail(string htmlBody)
        {
            try
            {

                var msg = new MailMessage();
                msg.From = new MailAddress(_cfg.EmailFromAddress);
                // The recipient setting is comma-separated; entries are trimmed and blanks
                // dropped. For example, "first, , second" yields two recipients.
                _cfg.EmailToAddresses.Split(',')
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrEmpty(x))
                    .ToList()
                    .ForEach(x => msg.To.Add(x));
                msg.Subject = "DriveExport run report";
                msg.Body = htmlBody;
                msg.IsBodyHtml = true;
                // The SmtpClient is disposed right after the single Send call.
                using (var smtp = new SmtpClient(_cfg.SMTPServer, _cfg.SMTPPort))
                {
                    smtp.EnableSsl = _cfg.SMTPEnableSSL;
                    smtp.Credentials = new System.Net.NetworkCredential(_cfg.SMTPUsername, _cfg.SMTPPassword);
                    smtp.Send(msg);
                }
            }
            catch (Exception ex)
            {
                DoLog(LogLevel.ERROR, NOUSERLOG, "Cannot send the email - " + ex.Message);
            }
        }

        /// <summary>
        /// Public entry point that sends a given HTML body with the configured mail settings,
        /// without running a job.
        /// </summary>
        public void DEBUG_SendReportByEmail(string htmlBody) { SendReportByEmail(htmlBody); }
    }
}
