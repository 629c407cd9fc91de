using System;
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
        /// <summary>
        /// Lower-case hex MD5 of the bytes, so large contents compare as short strings.
        /// </summary>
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
                // Exactly one matching log file is expected. Its text becomes the assertion
                // message, so a failing exit code shows the whole log.
                string log = File.ReadAllText(Directory.GetFiles(logs, "*_all_1.log").Single());
                Assert.True(exitCode == ExitCode.OK, log);
                string ann = Path.Combine(cfg.OutputFolder, "ann@example.test");
                // Expects the bytes 0 to 255 repeated 3 times, 768 bytes in all.
                Assert.Equal(Md5(Enumerable.Repeat(Enumerable.Range(0, 256).Select(x => (byte)x), 3).SelectMany(x => x).ToArray()), Md5(File.ReadAllBytes(Path.Combine(ann, "Projects", "2026", "photo.bin"))));
                Assert.Equal("The plan, as a document.", File.ReadAllText(Path.Combine(ann, "Projects", "Plan.docx")));
                Assert.True(File.Exists(Path.Combine(ann, "Projects", "Budget.xlsx")));
                Assert.True(File.Exists(Path.Combine(ann, "Pitch.pptx")));
                Assert.Equal("First report.", File.ReadAllText(Path.Combine(ann, "Projects", "report.txt")));
                // A second file with the same name in the same folder gets " (1)" before its
                // extension, as GID2FileMap does in the rules test.
                Assert.Equal("Second report, another file with the same name.", File.ReadAllText(Path.Combine(ann, "Projects", "report (1).txt")));
                // Items with no resolvable parent land in ___OrphanedItems, and items whose parent
                // is unknown land in ___UnknownParent.
                Assert.True(File.Exists(Path.Combine(ann, "___OrphanedItems", "lost.txt")));
                Assert.Equal("Bob's notes, shared with Ann.", File.ReadAllText(Path.Combine(ann, "___SharedWithMe", "shared-notes.txt")));
                Assert.True(File.Exists(Path.Combine(ann, "___UnknownParent", "misplaced.txt")));
                Assert.Empty(Directory.GetFiles(ann, "old.txt", SearchOption.AllDirectories));
                // Cutting the loop keeps both folders and their contents, nested in the order
                // reached from the root.
                Assert.True(File.Exists(Path.Combine(ann, "LoopA", "LoopB", "inside-loop.txt")));
                Assert.Contains("Removed loop: fld-loop-b -> fld-loop-a [LoopA]", log);
                string longName = Path.GetFileName(Directory.GetFiles(ann, "A file name that goes on*").Single());
                // An over-long name is cut to 116 characters, followed by an underscore, 8 hex
                // digits and the extension, 129 characters in all.
                Assert.Matches("^.{116}_[0-9a-f]{8}\\.txt$", longName);
                Assert.True(File.Exists(Path.Combine(ann, "___fileList.txt")));
                Assert.True(File.Exists(Path.Combine(ann, "___mapper.xml")));
                Assert.True(File.Exists(Path.Combine(cfg.OutputFolder, "bob@example.test", "Bob stuff", "bob-own.txt")));
                // The suspended user gets no output folder but is still listed in the report.
                Assert.False(Directory.Exists(Path.Combine(cfg.OutputFolder, "carl@example.test")));

                string tsv = File.ReadAllText(Directory.GetFiles(logs, "*.tsv").Single());
                Assert.Contains("\tdoc-plan\tPlan\t", tsv);
                string report = File.ReadAllText(Path.Combine(logs, "DriveExport_report.html"));
                Assert.Contains("<td>dana@example.test</td><td>User</td>", report);
                Assert.Contains("<td>carl@example.test</td><td>User</td>", report);
                // Three users are processed; the suspended one is not counted.
                Assert.Equal(3, exporter.Counters.UserProcessed);
            }
        }
    
        [Fact]
        public void SecondRunSkipsUnchangedFilesAndRemovesWhatIsGone()
        {
            using (GoogleStandIn google = new GoogleStandIn())
            {
                DriveExportConfig cfg = google.NewConfig(Helpers.NewTempDir());
                // Only one user is exported, so the counters below refer to that user's drive
                // alone.
                cfg.UserFilter = "ann@example.test";
                string projects = Path.Combine(cfg.OutputFolder, "ann@example.test", "Projects");
                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out Exporter exporter));
                int exported = exporter.Counters.MediaDownloadOK;

                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out exporter));
                // Nothing changed, so nothing is downloaded again, and every file downloaded in
                // the first run is counted as skipped.
                Assert.Equal(0, exporter.Counters.MediaDownloadOK);
                Assert.Equal(exported, exporter.Counters.MediaSkipped);

                google.RemoveFile("bin-photo");
                cfg.DeleteExtraFiles = 1;
                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out exporter));
                Assert.False(File.Exists(Path.Combine(projects, "2026", "photo.bin")));
                // Level 1 moves the file into ___DeletedItems at the root of the user folder and
                // keeps its relative path.
                Assert.True(File.Exists(Path.Combine(cfg.OutputFolder, "ann@example.test", "___DeletedItems", "Projects", "2026", "photo.bin")));
                Assert.Equal(1, exporter.Counters.DeletedExtraFiles);

                google.RemoveFile("rep-1");
                // Level 2 deletes extra files outright, so no copy of report.txt remains anywhere.
                cfg.DeleteExtraFiles = 2;
                Assert.Equal(ExitCode.OK, google.RunExport(cfg, out exporter));
                Assert.False(File.Exists(Path.Combine(projects, "report.txt")));
                // The remaining duplicate keeps its " (1)" name even though the plain name is now
                // free, because the map keeps earlier names.
                Assert.True(File.Exists(Path.Combine(projects, "report (1).txt")));
                Assert.Empty(Directory.GetFiles(cfg.OutputFolder, "report.txt", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void UsersAreSelectedByStatusFiltersAndLimit()
        {
            using (GoogleStandIn google = new GoogleStandIn())
            {
                string dir = Helpers.NewTempDir();
                Func<Action<DriveExportConfig>, string> select = change =>
                {
                    DriveExportConfig cfg = google.NewConfig(dir);
                    change(cfg);
                    new Exporter(cfg);
                    // Clears the cache between calls, so each selection lists users afresh instead
                    // of reusing the previous call's result.
                    MyCache.Reset();
                    // Each user appears as the part of the address before the @, then a colon and
                    // the status.
                    return string.Join(" ", GoogleServices.GetUserListFromDomain(cfg.DomainName, cfg, new Counters(), null).Select(u => u.PrimayEmail.Split('@')[0] + ":" + u.Status));
                };
                // The leading space and the blank line are there to check trimming; the results
                // below show both listed users matched and the blank line ignored.
                File.WriteAllLines(Path.Combine(dir, "users.txt"), new[] { "ann@example.test", " dana@example.test", "" });

                // By default, a suspended user is marked Suspended rather than selected.
                Assert.Equal("ann:ToBeProcessed bob:ToBeProcessed carl:Suspended dana:ToBeProcessed", select(c => { }));
                Assert.Equal("ann:ToBeProcessed bob:ToBeProcessed carl:ToBeProcessed dana:ToBeProcessed", select(c => c.ProcessSuspendedUsers = true));
                // Entries in the org-unit list are separated by '#'; a user outside every listed
                // unit becomes NoFilterMatch.
                Assert.Equal("ann:ToBeProcessed bob:ToBeProcessed carl:Suspended dana:NoFilterMatch", select(c => c.OrgUnitsProcessList = "/Sales#/Other"));
                Assert.Equal("ann:NoFilterMatch bob:NoFilterMatch carl:Suspended dana:ToBeProcessed", select(c => c.OrgUnitsSkipList = "/Sales"));
                Assert.Equal("ann:ToBeProcessed bob:NoFilterMatch carl:Suspended dana:ToBeProcessed", select(c => c.GroupFilter = "team@example.test"));
                Assert.Equal("ann:NoFilterMatch bob:ToBeProcessed carl:Suspended dana:NoFilterMatch", select(c => c.UserFilterRegEx = "^b"));
                Assert.Equal("ann:ToBeProcessed bob:NoFilterMatch carl:Suspended dana:ToBeProcessed", select(c => c.UserListFileName = Path.Combine(dir, "users.txt")));
                Assert.Equal("ann:NoFilterMatch bob:ToBeProcessed carl:Suspended dana:NoFilterMatch", select(c => c.SkipUserListFileName = Path.Combine(dir, "users.txt")));
                Assert.Equal("ann:NoFilterMatch bob:NoFilterMatch carl:Suspended dana:ToBeProcessed", select(c => c.UserFilter = "dana@example.test"));
                // With IsPaid false, the user filter and org-unit skip list have no effect, and
                // every user who is not suspended is selected.
                Assert.Equal("ann:ToBeProcessed bob:ToBeProcessed carl:Suspended dana:ToBeProcessed", select(c => { c.IsPaid = false; c.UserFilter = "dana@example.test"; c.OrgUnitsSkipList = "/Sales"; }));
                // Once two users are selected, the next eligible user is marked Excluded.
                Assert.Equal("ann:ToBeProcessed bob:ToBeProcessed carl:Suspended dana:Excluded", select(c => c.MaxUsers = 2));
                // A group that does not exist ends the listing with an ApplicationException naming
                // the group.
                Assert.Contains("Group not found [nobody@example.test]", Assert.Throws<ApplicationException>(() => select(c => c.GroupFilter = "nobody@example.test")).Message);

                DriveExportConfig limited = google.NewConfig(dir);
                limited.MaxUsers = 2;
                limited.SkipUserDrives = true;
                // Going over MaxUsers ends the run with OVERQUOTA_USER even when user drives are
                // skipped.
                Assert.Equal(ExitCode.OVERQUOTA_USER, google.RunExport(limited, out Exporter exporter));
            }
        }
    }
}
