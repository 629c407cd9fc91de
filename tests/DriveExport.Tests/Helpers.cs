/*
 * Starts the built programs under Mono and waits for them. StartProgram collects both output
 * streams into one StringBuilder, and the fixtures poll that text through WaitUntil until a ready
 * word appears. The LicenseServer collection gives every test class marked with it one licence
 * server that runs for the whole collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DriveExport.Tests
{
    public static class Helpers
    {
        public static string BinDir => AppDomain.CurrentDomain.BaseDirectory;

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener stops at once so the caller
            // can bind that number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string NewTempDir()
        {
            // The N format gives 32 hex digits without dashes, so each call makes its own
            // directory.
            string dir = Path.Combine(Path.GetTempPath(), "de-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Starts one of the built programs under Mono; its output is collected in output.
        /// </summary>
        public static Process StartProgram(string exe, string args, string workDir, StringBuilder output)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, exe) + "\" " + args)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process p = new Process { StartInfo = psi };
            // Both handlers run on other threads and append to the same builder, so they lock it,
            // as the Output properties do when they read; a null Data ends a stream.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public static int RunProgram(string exe, string args, string workDir, out string output)
        {
            StringBuilder sb = new StringBuilder();
            using (Process p = StartProgram(exe, args, workDir, sb))
            {
                Assert.True(p.WaitForExit(120000), exe + " did not end");
                // After the timed wait succeeds, this untimed wait also lets the asynchronous
                // output handlers finish, so sb holds all the output.
                p.WaitForExit();
                output = sb.ToString();
                return p.ExitCode;
            }
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls up to 200 times, 100 ms apart, about 20 seconds in all; the assert checks once
            // more, so a condition that turns true at the end still passes.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition(), "Timed out waiting for " + what);
        }
    }

    /// <summary>
    /// The licence server stand-in on its default port, as the programs expect for DEBUG codes.
    /// </summary>
    public class LicenseServerFixture : IDisposable
    {
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;

        public LicenseServerFixture()
        {
            _process = Helpers.StartProgram("LicenseServer.exe", "", Helpers.BinDir, _output);
            Helpers.WaitUntil(() => Output.Contains("listening"), "the licence server stand-in");
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already ended, and that
            // case is ignored.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one LicenseServerFixture for all classes in this collection and runs them one
    /// after another, not in parallel.
    /// </summary>
    [CollectionDefinition("LicenseServer")]
    public class LicenseServerCollection : ICollectionFixture<LicenseServerFixture> { }
}
