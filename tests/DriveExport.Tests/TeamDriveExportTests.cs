/*
 * End-to-end runs of the shared drive export against GoogleStandIn, each made through RunExport
 * and judged from the output folder, the log files and the HTML report. SkipUserDrives leaves user
 * drives out, so only shared drives are handled. The first test reruns one setup with a rename,
 * extra files, name lists and listing through users; the others check cancelling and the docs
 * quota.
 */
using System.IO;
using System.Linq;
using DriveExportLIB;
using Xunit;

namespace DriveExport.Tests
{
    [Collection("LicenseServer")]
    public class TeamDriveExportTests
    {
        /// <summary>
        /// Reads the report of the most recent run from LogFolder.
        /// </summary>
        private static string Report(DriveExportConfig cfg) => File.ReadAllText(Path.Combine(cfg.LogFolder, "DriveExport_report.html"));

        [Fact]
        public void ExportsTheSharedDrivesThatADomainUserCanOpen()
        {
            using (GoogleStandIn google = new GoogleStandIn())
            {
                DriveExportConfig cfg = google.NewConfig(Helpers.NewTempDir());
                cfg.TeamDriveDocsQuota = -1;
                cfg.SkipUserDrives = true;
                // Shared drives go under TD, each in a folder named from the drive name in lower
                // case, such as "sales team" for Sales Team.
                string td = Path.Combine(cfg.OutputFolder, "TD");

                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out Exporter exporter));
                // The expected content is the bytes 200 to 255 four times over, 224 bytes in all.
                Assert.Equal(Enumerable.Repeat(Enumerable.Range(200, 56).Select(x => (byte)x), 4).SelectMany(x => x), File.ReadAllBytes(Path.Combine(td, "sales team", "Contracts", "contract.bin")));
                Assert.Equal("Minutes of the sales meeting.", File.ReadAllText(Path.Combine(td, "sales team", "Minutes.docx")));
                Assert.Equal("The engineering spec.", File.ReadAllText(Path.Combine(td, "engineering", "spec.txt")));
                Assert.True(File.Exists(Path.Combine(td, "engineering", "Design.docx")));
                Assert.True(File.Exists(Path.Combine(td, "_TDmapping.xml")));
                // Partners may leave an empty folder, but no files in it.
                Assert.False(Directory.Exists(Path.Combine(td, "partners")) && Directory.GetFiles(Path.Combine(td, "partners")).Length > 0);
                Assert.Contains("td-eng\tEngineering\tDevelopers\tdevs@example.test\tgroup\twriter\tFalse", File.ReadAllLines(Path.Combine(cfg.LogFolder, "DriveExport_TD_perms.txt")));
                Assert.Contains("<td>Sales Team</td><td>TeamDrive</td>", Report(cfg));
                Assert.Contains("<td>Partners</td><td>TeamDrive</td><td></td><td></td><td>NoFilterMatch</td>", Report(cfg));
                // Partners is not among the two drives counted as processed.
                Assert.Contains("Cannot find a valid user associated to it.", Report(cfg));
                Assert.Equal(2, exporter.Counters.TeamdriveProcessed);

                // A renamed drive gets its folder renamed; an extra local file is moved aside.
                File.WriteAllText(Path.Combine(td, "sales team", "Contracts", "extra.txt"), "not on Drive");
                // EditData renames td-sales in the data the server reads. With DeleteExtraFiles
                // set to 1, the next run moves the folder to the new name and moves extra.txt into
                // ___DeletedItems under its path from the drive folder, counted once.
                google.EditData(data => data["Drives"].First(d => (string)d["Id"] == "td-sales")["Name"] = "Sales Renamed");
                cfg.DeleteExtraFiles = 1;
                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out exporter));
                Assert.False(Directory.Exists(Path.Combine(td, "sales team")));
                Assert.True(File.Exists(Path.Combine(td, "sales renamed", "Contracts", "contract.bin")));
                Assert.True(File.Exists(Path.Combine(td, "sales renamed", "___DeletedItems", "Contracts", "extra.txt")));
                Assert.Equal(1, exporter.Counters.DeletedExtraFiles);

                // Drives selected by name.
                string names = Path.Combine(cfg.LogFolder, "drives.txt");
                File.WriteAllLines(names, new[] { "Engineering" });
                cfg.SkipTeamDriveListFileName = names;
                // The same one-name file serves first as a skip list, which leaves Engineering as
                // NoFilterMatch, and then as an include list, which leaves Sales Renamed out. One
                // setting is cleared before the other is set.
                google.RunExport(cfg, out exporter);
                Assert.Contains("<td>Engineering</td><td>TeamDrive</td><td></td><td></td><td>NoFilterMatch</td>", Report(cfg));
                cfg.SkipTeamDriveListFileName = null;
                cfg.TeamDriveListFileName = names;
                google.RunExport(cfg, out exporter);
                Assert.Contains("<td>Sales Renamed</td><td>TeamDrive</td><td></td><td></td><td>NoFilterMatch</td>", Report(cfg));
                Assert.Equal(1, exporter.Counters.TeamdriveProcessed);

                // Listed through each user instead.
                cfg.TeamDriveListFileName = null;
                // With RevertToOldTDCollect, both drives are still processed, but Partners does
                // not appear in the report at all.
                cfg.RevertToOldTDCollect = true;
                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out exporter));
                Assert.Equal(2, exporter.Counters.TeamdriveProcessed);
                Assert.DoesNotContain("<td>Partners</td>", Report(cfg));
            }
        }

        [Fact]
        public void ACancelledDriveMovesNoneOfTheFilesItDidNotReachAside()
        {
            using (GoogleStandIn google = new GoogleStandIn())
            {
                DriveExportConfig cfg = google.NewConfig(Helpers.NewTempDir());
                cfg.TeamDriveDocsQuota = -1;
                cfg.SkipUserDrives = true;
                google.EditData(data =>
                {
                    // Ten plain-text notes at the root of td-eng, so the first run writes ten
                    // files into the engineering folder.
                    for (int i = 0; i < 10; i++)
                        ((Newtonsoft.Json.Linq.JArray)data["Files"]).Add(Newtonsoft.Json.Linq.JObject.FromObject(new { Id = "td-eng-note" + i, Name = "note" + i + ".txt", MimeType = "text/plain", Drive = "td-eng", Parents = new[] { "root" }, ModifiedTime = "2026-03-01T10:00:00.000Z", Content = "Note " + i }));
                });
                string eng = Path.Combine(cfg.OutputFolder, "TD", "engineering");
                google.RunExport(cfg, out Exporter exporter);
                Assert.Equal(10, Directory.GetFiles(eng, "note*.txt").Length);

                // Cancelled while the drive's workers run, with extra files moved aside.
                cfg.DeleteExtraFiles = 1;
                System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
                google.RunExport(cfg, out exporter, e =>
                {
                    e.SetCancellationToken(cts.Token);
                    // Cancel fires when td-eng reports four items done. The notes not reached must
                    // not count as extra files, so all ten stay and no ___DeletedItems folder is
                    // made.
                    e.UserProgress = (name, done, total) => { if (name == "td-eng" && done == 4) cts.Cancel(); };
                });
                Assert.True(cts.IsCancellationRequested);
                Assert.Equal(10, Directory.GetFiles(eng, "note*.txt").Length);
                Assert.False(Directory.Exists(Path.Combine(eng, "___DeletedItems")));
            }
        }

        [Fact]
        public void QuotaStopsADriveAsOverQuotaAndZeroLeavesDrivesOut()
        {
            using (GoogleStandIn google = new GoogleStandIn())
            {
                DriveExportConfig cfg = google.NewConfig(Helpers.NewTempDir());
                cfg.SkipUserDrives = true;
                // A quota of 1 makes the run end with OVERQUOTA_TEAMDRIVE and an OverQuota row; a
                // quota of 0 leaves shared drives out, so the report has no TeamDrive rows.
                cfg.TeamDriveDocsQuota = 1;

                Assert.Equal(ExitCode.OVERQUOTA_TEAMDRIVE, google.RunExport(cfg, out Exporter exporter));
                Assert.Contains("<th>OverQuota: </th>", Report(cfg));

                cfg.TeamDriveDocsQuota = 0;
                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out exporter));
                Assert.DoesNotContain("TeamDrive</td>", Report(cfg));
            }
        }
    }
}
