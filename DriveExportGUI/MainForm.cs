/*
 * Edits one config held in Global.cfg and runs the export with it on a background TaskWorker. The
 * content panel shows either a PropertyGrid bound to that config or a text box with the log. The
 * worker is built once with RunJob as the job and AddLogLine as the target for the text lines the
 * job reports. The Run handler gives RunJob a copy of the config and waits for it. RunJob then
 * checks the licence, copies the licence values into the copy, starts telemetry and drives the
 * Exporter. When the RunResult comes back, the handler puts it in the status bar and enables Run
 * again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DriveExportLIB;
using DriveExportLIB.DriveExportAPI;

namespace DriveExportGUI
{
    /// <summary>
    /// Edits the config kept in Global.cfg, and runs the job on a TaskWorker with its log shown.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created once in the constructor and reused for every run, so Cancel and Result always
        /// refer to the latest job.
        /// </summary>
        private TaskWorker<DriveExportConfig, RunResult, string> _taskWorker;
        /// <summary>
        /// Holds every line of the current run even while the settings view is shown, so ShowLog
        /// can rebuild the view at any time.
        /// </summary>
        private readonly List<string> _logLines = new List<string>();
        /// <summary>
        /// Stays null until ShowLog first runs, and each later call replaces it.
        /// </summary>
        private TextBox _logTextBox;

        public MainForm()
        {
            InitializeComponent();
            // Starts from a fresh config so the grid has an object to edit before any file is
            // opened.
            Global.cfg = new DriveExportConfig();
            _taskWorker = new TaskWorker<DriveExportConfig, RunResult, string>(RunJob, AddLogLine, this);
            ShowSettings();
        }

        internal void OpenConfigFile(string fileName)
        {
            // On failure cfg is null and Global.cfg is left as it was.
            DriveExportConfig cfg = Common.ReadConfigFromFile(fileName, out string errorMessage, out string errorDetails);
            if (cfg == null)
            {
                MessageBox.Show(this, errorMessage, "Cannot read the config file", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Global.cfg = cfg;
            ShowSettings();
            statusLabel.Text = "Opened " + fileName;
        }

        private void ShowSettings()
        {
            // The grid edits Global.cfg in place, so changes go into the next Save or Run without
            // an apply step.
            panelContent.SwitchContent(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = Global.cfg });
        }

        private void ShowLog()
        {
            _logTextBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
            // Filled from the stored lines, so lines logged before the view was opened also
            // appear.
            _logTextBox.Lines = _logLines.ToArray();
            panelContent.SwitchContent(_logTextBox);
        }

        private void AddLogLine(string line)
        {
            _logLines.Add(line);
            // The line is stored first, and the box is updated only if it still exists and has not
            // been disposed.
            if (_logTextBox != null && !_logTextBox.IsDisposed) _logTextBox.AppendText(line + Environment.NewLine);
        }

        private void openToolStripButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Config files (*.xml)|*.xml|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) OpenConfigFile(dialog.FileName);
            }
        }

        private void saveToolStripButton_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Config files (*.xml)|*.xml" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Common.WriteConfigFile(dialog.FileName, Global.cfg);
                    statusLabel.Text = "Saved " + dialog.FileName;
                }
            }
        }

        private void settingsToolStripButton_Click(object sender, EventArgs e)
        {
            ShowSettings();
        }

        private void logToolStripButton_Click(object sender, EventArgs e)
        {
            ShowLog();
        }

        private void cancelToolStripButton_Click(object sender, EventArgs e)
        {
            // This only requests a stop; the buttons are reset by the Run handler once the awaited
            // job returns.
            _taskWorker.Cancel();
            statusLabel.Text = "Cancelling...";
        }

        private async void runToolStripButton_Click(object sender, EventArgs e)
        {
            _logLines.Clear();
            ShowLog();
            // Run stays disabled until the job ends, so only one job uses the worker at a time.
            runToolStripButton.Enabled = false;
            cancelToolStripButton.Enabled = true;
            statusLabel.Text = "Running...";

            // The job runs on a copy, so the licence values and defaults it sets stay out of the
            // edited config.
            await _taskWorker.Run(Common.ReadConfigFromXML(Common.WriteConfigToXML(Global.cfg)));

            RunResult result = _taskWorker.Result;
            statusLabel.Text = result.GlobalStatus + ": " + result.Message;
            // The full exception text goes only to the log view; the status bar shows just its
            // message.
            if (result.Exception != null) AddLogLine(result.Exception.ToString());
            runToolStripButton.Enabled = true;
            cancelToolStripButton.Enabled = false;
        }

        /// <summary>
        /// The command-line program's steps, on the worker thread.
        /// </summary>
        private RunResult RunJob(DriveExportConfig cfg, CancellationToken cancellationToken)
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            // Every message goes to the log files, but DEBUG messages reach the screen only when
            // DebugMode is set. For example, a DEBUG line with DebugMode false is written only to
            // the file.
            Log log = (level, userName, message) =>
            {
                Loggers.WriteLog(level, userName, message);
                if (level != LogLevel.DEBUG || cfg.DebugMode) _taskWorker.ReportProgress(level + " " + userName + " > " + message);
            };

            try
            {
                cfg.DomainName = "dummy.local"; //We don't know this for now
                cfg.TelemetryLevel = 0; //We don't know this for now
                // Not silent and with no silent log file, since output goes to the window instead
                // of a console.
                Loggers.Init(cfg, false, false, null);
                Loggers.SetupLogFiles();
                log(LogLevel.INFOM, "-", "DriveExportGUI " + v);
                log(LogLevel.INFOM, "-", "Verifing license...");

                LicenseData licenseData = LicenseManager.RetrieveLicenseData(cfg.LicenseCode, cfg.LicenseCode.StartsWith("DEBUG"), v, cfg.OutputFolder, out ApiResult apiResult, new Common.WriteLog(log));
                if (!LicenseManager.CheckLicense(licenseData, apiResult, new Common.WriteLog(log)))
                {
                    log(LogLevel.FATAL, "-", "License validation was unsuccessful.");
                    return new RunResult { GlobalStatus = GlobalRunResultStatus.ERROR, Message = "License validation was unsuccessful." };
                }
                log(LogLevel.INFOM, "-", "License is valid");

                // Uses the first licensed domain; an empty list throws and ends in the catch below
                // as an ERROR result.
                cfg.DomainName = licenseData.GADomains[0];
                cfg.MaxUsers = licenseData.GAMaxUser;
                cfg.TelemetryLevel = licenseData.TelemetryLevel;
                cfg.IsPaid = licenseData.IsPaid;
                cfg.TeamDriveDocsQuota = licenseData.TeamDriveDocsQuota;
                cfg.DumpToStringList(false).ForEach(x => log(LogLevel.INFOM, "-", x));

                TelemetryGateway telemetryAgent = new TelemetryGateway(cfg.LicenseCode, cfg.LicenseCode.StartsWith("DEBUG") ? Common.TELEMETRYAPI_DEBG : Common.TELEMETRYAPI_PROD, cfg.TelemetryLevel);
                telemetryAgent.NotifyStart(v, "GUI", cfg);

                Exporter exporter = new Exporter(cfg);
                // Set before DoJob so that a Cancel click can reach the running export.
                exporter.SetCancellationToken(cancellationToken);
                exporter.Log += log;
                exporter.LogExportedItem += new LogExportedItem(Loggers.WriteTSV);
                // Only step progress is forwarded, and no per-user progress handler is attached.
                exporter.GlobalProgress += (step, processed, total, message) => _taskWorker.ReportProgress(" > [step=" + step + " - " + processed + "/" + total + "] : " + message);
                exporter.TelemetryAgent = telemetryAgent;

                ExitCode exitCode = exporter.DoJob();
                telemetryAgent.NotifyEnd(exitCode, null, null, exporter.Counters);

                // Exit code OK maps to OK and every other exit code maps to WARNING, with its
                // description added to the message.
                return new RunResult
                {
                    GlobalStatus = exitCode == ExitCode.OK ? GlobalRunResultStatus.OK : GlobalRunResultStatus.WARNING,
                    Message = "Exit code: " + (int)exitCode + " [" + exitCode + "] " + ExitCodeDescription.Get(exitCode)
                };
            }
            catch (Exception ex)
            {
                // The exception is not rethrown and no end notice goes to telemetry; it is
                // returned in the RunResult, and the Run handler writes it to the log view.
                log(LogLevel.FATAL, "-", "Unmanaged exception: " + ex.Message);
                return new RunResult { GlobalStatus = GlobalRunResultStatus.ERROR, Message = ex.Message, Exception = ex };
            }
            finally
            {
                // Runs on every path, including the early return after a failed licence check.
                Loggers.CloseAllFiles();
            }
        }
    }
}
