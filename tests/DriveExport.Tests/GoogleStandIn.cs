using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DriveExportLIB;

namespace DriveExport.Tests
{
    /// <summary>
    /// The Google stand-in on a free port, serving a copy of the sample domain, with a service
    /// account key made by openssl.
    /// </summary>
    public class GoogleStandIn : IDisposable
    {
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;

        public string Dir { get; } = Helpers.NewTempDir();
        public string DataFile => Path.Combine(Dir, "sample-domain.json");
        public string BaseUrl { get; }
        public string KeyFile => Path.Combine(Dir, "key.p12");

        public GoogleStandIn()
        {
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=standin -days 2");
            Openssl("pkcs12 -export -legacy -in c.pem -inkey k.pem -out key.p12 -passout pass:notasecret");
            File.Copy(Path.Combine(Helpers.BinDir, "sample-domain.json"), DataFile);

            int port = Helpers.FreePort();
            BaseUrl = "http://localhost:" + port + "/";

            _process = Helpers.StartProgram("GoogleApiServer.exe", "\"" + DataFile + "\" " + port, Dir, _output);
            Helpers.WaitUntil(() => Output.Contains("serving"), "the Google stand-in");
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        private void Openssl(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardError = true }))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("openssl " + args + " failed");
            }
        }

        /// <summary>
        /// A config as the programs have it after the licence check, with the values a licence
        /// would give.
        /// </summary>
        public DriveExportConfig NewConfig(string outDir)
        {
            return new DriveExportConfig
            {
                LicenseCode = "DEBUG-TESTS",
                GoogleServiceAccountEmail = "exporter@standin.iam.example",
                GoogleServiceAccountPKCS12FileName = KeyFile,
                DomainAdminEmail = "ann@example.test",
                GoogleAPIBaseUrl = BaseUrl,
                OutputFolder = Path.Combine(outDir, "out"),
                LogFolder = Path.Combine(outDir, "logs"),
                DomainName = "example.test",
                IsPaid = true,
                MaxUsers = 0,
                TeamDriveDocsQuota = 0,
                TelemetryLevel = 0,
            };
        }

        /// <summary>
        /// Runs the job as the command-line program joins it: loggers, Exporter, DoJob; setup may
        /// hand the exporter a cancellation token and progress handler first.
        /// </summary>
        public ExitCode RunExport(DriveExportConfig cfg, out Exporter exporter, Action<Exporter> setup = null)
        {
            Loggers.Init(cfg, true, true, null);
            Loggers.SetupLogFiles();
            try
            {
                exporter = new Exporter(cfg);
                exporter.Log += new Log(Loggers.WriteLog);
                exporter.LogExportedItem += new LogExportedItem(Loggers.WriteTSV);
                setup?.Invoke(exporter);
                return exporter.DoJob();
            }
            finally
            {
                Loggers.CloseAllFiles();
            }
        }

        /// <summary>
        /// Changes the stand-in's data; the stand-in reads the changed file again.
        /// </summary>
        public void EditData(Action<Newtonsoft.Json.Linq.JObject> edit)
        {
            Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(DataFile));
            edit(data);
            File.WriteAllText(DataFile, data.ToString());
            File.SetLastWriteTimeUtc(DataFile, DateTime.UtcNow.AddMinutes(++_edits));
        }

        public void RemoveFile(string id)
        {
            EditData(data => data["Files"].First(f => (string)f["Id"] == id).Remove());
        }

        private int _edits;

        public void Dispose()
        {
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
