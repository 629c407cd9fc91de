/*
 * Runs the command-line export. Main sets up long-path and certificate-validation settings and
 * checks the runtime. If -silentmode appears among the arguments, it sends console output to a log
 * file, then hands over to Main_Internal. Main_Internal reads the XML config named by the first
 * argument, starts the library loggers and validates the license, copying the license limits into
 * the config. It then builds an Exporter, wires its events to the loggers and to the progress
 * writers here, runs it, and reports counters and telemetry. The static fields carry state between
 * these steps, and each path ends in an integer exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using DriveExportLIB;
using DriveExportLIB.DriveExportAPI;

namespace DriveExport
{
	class Program
    {
        /// <summary>
        /// Set once in Main before Main_Internal runs; when true, WriteToConsole writes to
        /// _silentModeLogFile instead of the console and WriteUserProgress draws nothing.
        /// </summary>
        static bool _silentMode = false;
        /// <summary>
        /// Non-null only when silent mode is on and CreateSilentOutFile succeeded; it is handed to
        /// the loggers in Loggers.Init and closed only by Main's finally, so it stays open for the
        /// whole run.
        /// </summary>
        private static StreamWriter _silentModeLogFile = null;

        private static DriveExportConfig _cfg = null;
        /// <summary>
        /// Serialises the cursor save, write and restore in WriteUserProgress so overlapping
        /// callers do not interleave their cursor moves.
        /// </summary>
        static object _writeUserProgressLocker = new object();
        /// <summary>
        /// Time of the last spinner redraw; WriteUserProgress draws again only once more than one
        /// second has passed since this value.
        /// </summary>
        static DateTime _writeUserProgressDT = DateTime.UtcNow;

        public static int Main(string[] args)
        {
            FSUtility.TryToActivateLongPaths();
            // ServicePointManager is static, so this callback applies to later HTTPS calls in the
            // process, including the license and crash-notice services.
            Common.CustomSSLCertificateValidationCallback();

            try
            {
                // Under Mono only the framework version check is skipped; elsewhere a too-old
                // framework throws, and the catch below turns that into GLOBAL_EXECPTION.
                if (!DetectEnvironment.IsMono() && !DetectEnvironment.VerifyMinimumDotNetVersion())
                {
                    throw new System.ApplicationException("ERROR: DriveExport requires Microsoft .NET Framework 4.5.2 Please, install it and run DriveExport again.");
                }

                //**********************************************************************
                //  Support for silent mode : DriveExport.exe -silentmode
                //**********************************************************************

                if ((args != null) && (args.Contains("-silentmode")))
                {
                    // The flag is set before the file is created, so if CreateSilentOutFile
                    // throws, the catch sees silent mode with a null writer and takes the
                    // standard-output fallback.
                    _silentMode = true;

                    //Create output file for silent mode
                    CreateSilentOutFile();
                }

                // The inner exit code is returned unchanged; the finally still closes the silent
                // log file afterwards.
                return Main_Internal(args);
            }
            catch (Exception ex)
            {
                List<string> lines = new List<string>();
                lines.Add("GLOBAL-EXECPTION: " + ex.Message);
                lines.Add(new string('-', 40));
                lines.Add("Details:");
                lines.Add(ex.ToString());
                lines.Add(new string('-', 40));
                lines.Add("\n\n");

                // In silent mode this goes to the log file when it exists; the block below covers
                // the case where it does not.
                lines.ForEach(msg => WriteToConsole(msg));

                if (_silentMode && _silentModeLogFile == null) //if the write to silent file fails, we print to standard output.
                {
                    lines.ForEach(msg => Console.WriteLine(msg));
                }

                // The fixed code passed here does not start with DEBUG, so NotifyGlobalCrash uses
                // the production endpoint; it swallows its own exceptions, so the return below is
                // still reached.
                Common.NotifyGlobalCrash("UNDEFINED-6847390278674", "CMD VERSION - Exception : " + ex.ToString());

                return (int)ExitCode.GLOBAL_EXECPTION;
            }
            finally
            {
                if (_silentModeLogFile != null) _silentModeLogFile.Close();
            }
        }

        private static void CreateSilentOutFile()
        {
            // Created in the working directory, replacing any earlier file; the header is flushed
            // at once so it is on disk even if the run stops early.
            _silentModeLogFile = File.CreateText("DriveExportSilent.txt");
            _silentModeLogFile.WriteLine("[Creation: " + DateTime.Now + "]");
            _silentModeLogFile.WriteLine("");
            _silentModeLogFile.Flush();
        }


        /// <summary>
        /// 10 - the user must provide the config file as input parameter
        /// 11 - the config file does not exit
        /// 12 - cannot read or parse the xml config file
        /// 13 - licese code not valid = not authorized
        /// </summary>
        /// <param name="args"></param>
        static int Main_Internal(string[] args)
        {
            //***********************
            //  Write Header
            //***********************

            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            WriteToConsole("DriveExport - " + v.ToString());
            WriteToConsole("");

            //***********************
            //  Check Input Params
            //***********************

            if (args.Length == 0)
            {
                WriteToConsole("Usage: DriveExport.exe configfile.xml\n\n\n");
                return (int)ExitCode.CONFIG_FILE_NOT_SPECIFIED;
            }

            // Only args[0] is taken as the config path, so the path must come before -silentmode,
            // which Main finds anywhere in the list.
            if (!File.Exists(args[0]))
            {
                WriteToConsole("ERROR: the config file does not exist\n\n\n", ConsoleColor.Red);
                return (int)ExitCode.CONFIG_FILE_DOES_NOT_EXIST;
            }

            // ParseConfigFile returns null both on read failure and on an empty license code,
            // having already printed the reason.
            _cfg = ParseConfigFile(args[0]);
            if (_cfg == null)
            {
                //the error message is written into ParseConfigFile
                return (int)ExitCode.CANNOT_READ_OR_INVALID_CONFIG_FILE;
            }

            //***********************
            //  Init logger
            //***********************

            _cfg.DomainName = "dummy.local"; //We don't know this for now
            _cfg.TelemetryLevel = 0; //We don't know this for now

            // DomainName and TelemetryLevel are placeholders until the license data overwrites
            // them after validation; passing the silent writer lets library log output share the
            // same file.
            DriveExportLIB.Loggers.Init(_cfg, true, _silentMode, _silentModeLogFile);
            DriveExportLIB.Loggers.SetupLogFiles();

            DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.INFOM, "-", "DriveExport " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());

            DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.INFOM, "-", $"DefaultConnectionLimit={System.Net.ServicePointManager.DefaultConnectionLimit}");
            // Raises the per-host HTTP connection cap to at least 100 and leaves a higher value
            // alone; the log lines around it record the value before and after.
            if (System.Net.ServicePointManager.DefaultConnectionLimit < 100)
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            }
            DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.INFOM, "-", $"DefaultConnectionLimit={System.Net.ServicePointManager.DefaultConnectionLimit}");

            // Adapts Loggers.WriteLog to Common.WriteLog so the license calls below log through
            // the same loggers.
            Common.WriteLog codeLoggerDelegate = new Common.WriteLog(DriveExportLIB.Loggers.WriteLog);

            //***********************
            //  Verify license Code
            //***********************

            DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.INFOM, "-", "Verifing license...");

            // The DEBUG prefix is passed to license retrieval as its debug flag and, further down,
            // selects the debug telemetry endpoint.
            bool licenseCodeIsDebug = _cfg.LicenseCode.StartsWith("DEBUG");
            ApiResult apiResult;
            LicenseData licenseData = LicenseManager.RetrieveLicenseData(_cfg.LicenseCode, licenseCodeIsDebug, v, _cfg.OutputFolder, out apiResult, codeLoggerDelegate);


            // Returns the literal 13, the not-authorized code listed in the summary above.
            if (!LicenseManager.CheckLicense(licenseData, apiResult, codeLoggerDelegate))
            {
                DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.FATAL, "-", "License validation was unsuccessful.");
                return 13;
            }
            else
            {
                //OK - let's start
                DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.INFOM, "-", "License is valid");


                // Only the first licensed domain is used; GADomains must be non-empty, and this
                // line is outside the inner try, so an indexing failure reaches Main's catch.
                _cfg.DomainName = licenseData.GADomains[0];
                _cfg.MaxUsers = licenseData.GAMaxUser;
                _cfg.TelemetryLevel = licenseData.TelemetryLevel;
                _cfg.IsPaid = licenseData.IsPaid;
                _cfg.TeamDriveDocsQuota = licenseData.TeamDriveDocsQuota;

                //***********************
                //  Dumping Config
                //***********************

                _cfg.DumpToStringList(false).ForEach(x => WriteToConsole(x));
                _cfg.DumpToStringList(false).ForEach(x => DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.INFOM, "-", x));

                //***********************
                //  Start Telemetry
                //***********************

                TelemetryGateway telemetryAgent = new TelemetryGateway(_cfg.LicenseCode, _cfg.LicenseCode.StartsWith("DEBUG") ? Common.TELEMETRYAPI_DEBG : Common.TELEMETRYAPI_PROD, _cfg.TelemetryLevel);
                telemetryAgent.NotifyStart(v, "CMD", _cfg);

                //***********************
                //  DO THE JOB
                //***********************

                try
                {
                    Exporter exporter = new Exporter(_cfg);

                    // Handlers are attached before DoJob so every log line, exported-item row and
                    // progress update raised during the run reaches the loggers and the console.
                    exporter.Log += new Log(DriveExportLIB.Loggers.WriteLog);
                    exporter.LogExportedItem += new LogExportedItem(DriveExportLIB.Loggers.WriteTSV);
                    exporter.GlobalProgress += new GlobalProgress(WriteGlobalProgress);
                    exporter.UserProgress += new UserProgress(WriteUserProgress);
                    exporter.TelemetryAgent = telemetryAgent;

                    // DoJob's ExitCode becomes the process exit code unless an exception escapes
                    // it.
                    ExitCode exitCode = exporter.DoJob();

                    //***********************
                    //  Dumping Statistics
                    //***********************

                    WriteToConsole(new string('-', 60));
                    WriteToConsole(exporter.Counters.ToString());
                    WriteToConsole(new string('-', 60));

                    //***********************
                    //  End Telemetry
                    //***********************

                    telemetryAgent.NotifyEnd(exitCode, null, null, exporter.Counters);

                    //***********************
                    //  Dumping ExitCode
                    //***********************

                    WriteToConsole("Exit code: " + (int)exitCode + " [" + exitCode.ToString() + "]");
                    WriteToConsole("");

                    return (int)exitCode;
                }
                catch (Exception ex)
                {
                    DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.FATAL, "-", "Unmanaged exception: " + ex.Message);
                    DriveExportLIB.Loggers.WriteLog(DriveExportLIB.LogLevel.FATAL, "-", "Exception details: " + ex.ToString());

                    // With a debugger attached the exception is rethrown and end telemetry is
                    // skipped; the finally below still runs, then Main's catch handles it.
                    if (System.Diagnostics.Debugger.IsAttached) throw;

                    telemetryAgent.NotifyEnd(ExitCode.GLOBAL_EXECPTION, "Unmanaged exception: " + ex.Message, ex.ToString(), null);

                    return (int)ExitCode.GLOBAL_EXECPTION;
                }
                finally
                {
                    // Runs on success, failure and rethrow alike, so library log files are closed
                    // before Main's finally closes the silent file.
                    DriveExportLIB.Loggers.CloseAllFiles();
                }
            }
        }

        private static void WriteToConsole(string line, ConsoleColor color = ConsoleColor.Gray)
        {
            if (!_silentMode)
            {
                // The previous colour is restored after each line, so a red error line does not
                // tint later output.
                ConsoleColor origColor = System.Console.ForegroundColor;
                System.Console.ForegroundColor = color;
                System.Console.WriteLine(line);
                System.Console.ForegroundColor = origColor;
            }
            else //Silent Mode
            {
                // Colour has no effect here, and with no writer the line is dropped.
                if (_silentModeLogFile != null) _silentModeLogFile.WriteLine(line);
            }
        }

        private static DriveExportConfig ParseConfigFile(string fileName)
        {
            DriveExportConfig cfg = null;
            try
            {
                // Any exception from reading or deserialising, including a missing file, is
                // printed here and turned into a null result.
                cfg = DriveExportLIB.Common.ReadConfigFromFile(fileName);
            }
            catch (Exception ex)
            {
                WriteToConsole("Cannot read xml config file.", ConsoleColor.Red);
                WriteToConsole(ex.ToString(), ConsoleColor.Red);
                return null;
            }

            // A config without a license code is rejected, since license retrieval and the DEBUG
            // prefix checks later need it.
            if (String.IsNullOrEmpty(cfg.LicenseCode))
            {
                WriteToConsole("LicenseCode in the config file is empty", ConsoleColor.Red);
                return null;
            }

            return cfg;
        }

        private static void WriteUserProgress(string userName, int processedDocs, int totalDocs)
        {
            if (_silentMode) return; //no progress in silet mode
            
            // The elapsed-time check runs outside the lock, so two callers can both pass it; the
            // lock then only keeps their cursor moves apart.
            if (DateTime.UtcNow.Subtract(_writeUserProgressDT).TotalSeconds > 1)
            {
                lock (_writeUserProgressLocker)
                {
                    _writeUserProgressDT = DateTime.UtcNow;

                    int l = Console.CursorLeft;
                    int t = Console.CursorTop;
                    // Alternates / and \ on the parity of processedDocs, then puts the cursor back
                    // so the next redraw overwrites the same cell; for example 4 docs draws / and
                    // 5 draws \.
                    Console.Write(((processedDocs % 2) == 0) ? '/' : '\\');
                    Console.SetCursorPosition(l, t);
                }
            }
        }

        private static void WriteGlobalProgress(int stepNumber, int processedUsers, int totUsers, string message)
        {
            // Prints lines such as " > [step=2 - 3/10] : message"; unlike the spinner, these also
            // go to the silent log file.
            WriteToConsole(" > [step=" + stepNumber + " - " + processedUsers + "/" + totUsers + "] : " + message);
        }

    }
}
