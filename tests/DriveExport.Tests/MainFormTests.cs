/*
 * Drives the GUI through a run that the licence server refuses, and checks that TaskWorker can run
 * again after a job that threw. The licence test needs the LicenseServer collection's fixture,
 * which the constructor takes, to be running.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DriveExportGUI;
using Xunit;

namespace DriveExport.Tests
{
    [Collection("LicenseServer")]
    public class MainFormTests
    {
        public MainFormTests(LicenseServerFixture server) { }

        [Fact]
        public void RunWithARefusedLicenceEndsInError()
        {
            string dir = Helpers.NewTempDir();
            string file = Path.Combine(dir, "config.xml");
            File.WriteAllText(file, "<DriveExportConfig><LicenseCode>DEBUG-GUI</LicenseCode><OutputFolder>" + Path.Combine(dir, "out") + "</OutputFolder><LogFolder>" + Path.Combine(dir, "logs") + "</LogFolder></DriveExportConfig>");
            string openedCode = null, status = null, log = null;
            Exception failure = null;

            // The form gets its own thread set to STA, which Windows Forms needs. Any exception is
            // kept in failure and asserted after Join, because an exception thrown on this thread
            // would not fail the test.
            Thread ui = new Thread(() =>
            {
                try
                {
                    using (MainForm form = new MainForm())
                    {
                        form.Show();
                        form.OpenConfigFile(file);
                        openedCode = Global.cfg.LicenseCode;
                        form.runToolStripButton.PerformClick();
                        // Messages are pumped while the run goes on; the wait ends when the button
                        // is enabled again, or after 6000 passes of 10 ms, about a minute.
                        for (int i = 0; i < 6000 && !form.runToolStripButton.Enabled; i++)
                        {
                            Application.DoEvents();
                            Thread.Sleep(10);
                        }
                        status = form.statusLabel.Text;
                        log = form.panelContent.Controls[0].Text;
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();

            Assert.Null(failure);
            Assert.Equal("DEBUG-GUI", openedCode);
            Assert.Equal("ERROR: License validation was unsuccessful.", status);
            Assert.Contains("Verifing license...", log);
            Assert.Contains("CheckLicense: License code is invalid", log);
        }

        [Fact]
        public async System.Threading.Tasks.Task WorkerRunsAgainAfterAJobThatThrew()
        {
            int calls = 0;
            // The first call throws and later calls double x, so Run(1) faults and Run(21) must
            // still give 42.
            TaskWorker<int, int, string> worker = new TaskWorker<int, int, string>((x, token) => { if (++calls == 1) throw new InvalidOperationException("first"); return x * 2; }, null, null);

            await Assert.ThrowsAsync<InvalidOperationException>(() => worker.Run(1));
            await worker.Run(21);

            Assert.Equal(42, worker.Result);
        }
    }
}
