using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DriveExportLIB;
using Xunit;

namespace DriveExport.Tests
{
    [Collection("LicenseServer")]
    public class UserExportTests
    {
        private static string Md5(byte[] bytes) => string.Concat(MD5.Create().ComputeHash(bytes).Select(b => b.ToString("x2")));

        [Fact]
        public void ExportsEachSelectedUsersDrive()
        {
            using (GoogleStandIn google = new GoogleStandIn())
            {
                string dir = Helpers.NewTempDir();
                DriveExportConfig cfg = google.NewConfig(dir);
                cfg.ManageExternalItems = true;

                ExitCode exitCode = google.RunExport(cfg, out Exporter exporter);

                string logs = Path.Combine(dir, "logs");
                string log = File.ReadAllText(Directory.GetFiles(logs, "*_all_1.log").Single());
                Assert.True(exitCode == ExitCode.OK, log);
                string ann = Path.Combine(cfg.OutputFolder, "ann@example.test");
                Assert.Equal(Md5(Enumerable.Repeat(Enumerable.Range(0, 256).Select(x => (byte)x), 3).SelectMany(x => x).ToArray()), Md5(File.ReadAllBytes(Path.Combine(ann, "Projects", "2026", "photo.bin"))));
                Assert.Equal("The plan, as a document.", File.ReadAllText(Path.Combine(ann, "Projects", "Plan.docx")));
                Assert.True(File.Exists(Path.Combine(ann, "Projects", "Budget.xlsx")));
                Assert.True(File.Exists(Path.Combine(ann, "Pitch.pptx")));
                Assert.Equal("First report.", File.ReadAllText(Path.Combine(ann, "Projects", "report.txt")));
                Assert.Equal("Second report, another file with the same name.", File.ReadAllText(Path.Combine(ann, "Projects", "report (1).txt")));
                Assert.True(File.Exists(Path.Combine(ann, "___OrphanedItems", "lost.txt")));
                Assert.Equal("Bob's notes, shared with Ann.", File.ReadAllText(Path.Combine(ann, "___SharedWithMe", "shared-notes.txt")));
                Assert.True(File.Exists(Path.Combine(ann, "___UnknownParent", "misplaced.txt")));
                Assert.Empty(Directory.GetFiles(ann, "old.txt", SearchOption.AllDirectories));
                Assert.True(File.Exists(Path.Combine(ann, "LoopA", "LoopB", "inside-loop.txt")));
                Assert.Contains("Removed loop: fld-loop-b -> fld-loop-a [LoopA]", log);
                string longName = Path.GetFileName(Directory.GetFiles(ann, "A file name that goes on*").Single());
                Assert.Matches("^.{116}_[0-9a-f]{8}\\.txt$", longName);
                Assert.True(File.Exists(Path.Combine(ann, "___fileList.txt")));
                Assert.True(File.Exists(Path.Combine(ann, "___mapper.xml")));
                Assert.True(File.Exists(Path.Combine(cfg.OutputFolder, "bob@example.test", "Bob stuff", "bob-own.txt")));
                Assert.False(Directory.Exists(Path.Combine(cfg.OutputFolder, "carl@example.test")));

                string tsv = File.ReadAllText(Directory.GetFiles(logs, "*.tsv").Single());
                Assert.Contains("\tdoc-plan\tPlan\t", tsv);
                string report = File.ReadAllText(Path.Combine(logs, "DriveExport_report.html"));
                Assert.Contains("<td>dana@example.test</td><td>User</td>", report);
                Assert.Contains("<td>carl@example.test</td><td>User</td>", report);
                Assert.Equal(3, exporter.Counters.UserProcessed);
            }
        }
    }
}
