/*
 * Unit tests of single rules: the name map, loop cutting in the folder tree, XRetry, retries of
 * Drive requests against a bare HttpListener, file name cleaning, and the HTML report. The Drive
 * retry test uses GoogleStandIn only for NewConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DriveExportLIB;
using Xunit;
using File = Google.Apis.Drive.v3.Data.File;

namespace DriveExport.Tests
{
    public class RulesTests
    {
        [Fact]
        public void NameMapKeepsEarlierNamesAndSeparatesCollisions()
        {
            string mapFile = Path.Combine(Helpers.NewTempDir(), "___mapper.xml");
            GID2FileMap map = GID2FileMap.LoadFromFile(mapFile, true);
            // Within one folder, the second ID that asks for a name already taken gets " (1)"
            // before the extension; the same name in another folder is still free.
            Assert.Equal("report.pdf", map.ResolveMapping("id1", "/out/a", "report.pdf"));
            Assert.Equal("report (1).pdf", map.ResolveMapping("id2", "/out/a", "report.pdf"));
            Assert.Equal("report.pdf", map.ResolveMapping("id3", "/out/b", "report.pdf"));
            Assert.Equal("old.txt", map.ResolveMapping("gone", "/out/a", "old.txt"));
            // "gone" is resolved only in this run. The next run never asks for it, so after that
            // run's save its name is free again, as the load with false below shows.
            map.CleanUpAndSaveToFile(mapFile);

            // Next run: the items come in the other order, one is gone.
            map = GID2FileMap.LoadFromFile(mapFile, true);
            // Saved mappings count, not order: id2 keeps "report (1).pdf" although it asks first,
            // and id3 takes its new name.
            Assert.Equal("report (1).pdf", map.ResolveMapping("id2", "/out/a", "report.pdf"));
            Assert.Equal("report.pdf", map.ResolveMapping("id1", "/out/a", "report.pdf"));
            Assert.Equal("renamed.pdf", map.ResolveMapping("id3", "/out/b", "renamed.pdf"));
            map.CleanUpAndSaveToFile(mapFile);

            map = GID2FileMap.LoadFromFile(mapFile, false);
            Assert.Equal("old.txt", map.ResolveMapping("other", "/out/a", "old.txt"));
            // With false a missing map file throws; the first load shows that true works when the
            // file does not exist.
            Assert.Throws<FileNotFoundException>(() => GID2FileMap.LoadFromFile(mapFile + ".none", false));
        }

        [Fact]
        public void LoopsAreCutWhereAFolderIsItsOwnAncestor()
        {
            string folder = MimeType.DriveFolder;
            List<File> items = new List<File>
            {
                new File { Id = "A", Name = "A", MimeType = folder, Parents = new List<string> { "root", "B" } },
                new File { Id = "B", Name = "B", MimeType = folder, Parents = new List<string> { "A" } },
                new File { Id = "C", Name = "C", MimeType = folder, Parents = new List<string> { "B" } },
                new File { Id = "f", Name = "f", MimeType = "text/plain", Parents = new List<string> { "C" } },
            };
            Dictionary<string, List<File>> index = CommonProcessing.BuildChildrenIndex(items);

            // A and B name each other as parents. Walking from root, the link that leads from B
            // back to A is cut and reported once, so B keeps only C under it.
            List<string> removed = CommonProcessing.RemoveLoops("root", index);

            Assert.Equal(new[] { "B -> A [A]" }, removed);
            Assert.Equal(new[] { "C" }, index["B"].Select(x => x.Id));
            Assert.Equal(new[] { "A" }, index["root"].Select(x => x.Id));
            // A second pass finds nothing to cut.
            Assert.Empty(CommonProcessing.RemoveLoops("root", index));
        }

        [Fact]
        public void RetryRepeatsThenRethrowsTheOriginalAndStopsAtOnceForListedTypes()
        {
            int calls = 0;
            // Throws twice, then succeeds on the third of five allowed attempts.
            XRetry.Exec(() => { if (++calls < 3) throw new IOException("busy"); }, 5, 1);
            Assert.Equal(3, calls);

            calls = 0;
            // All four attempts fail, and the exception of the last one is rethrown unchanged,
            // message included.
            IOException ex = Assert.Throws<IOException>(() => XRetry.Exec(() => { calls++; throw new IOException("always"); }, 4, 1));
            Assert.Equal("always", ex.Message);
            Assert.Equal(4, calls);

            calls = 0;
            // A listed type ends the retries after the first call, although five attempts are
            // allowed.
            Assert.Throws<PathTooLongException>(() => XRetry.Exec(() => { calls++; throw new PathTooLongException(); }, 5, 1, typeof(PathTooLongException)));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void DriveRequestsRetryAServerErrorWhoseBodyIsNotAnApiError()
        {
            using (GoogleStandIn google = new GoogleStandIn())
            {
                string url = "http://localhost:" + Helpers.FreePort() + "/";
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add(url);
                listener.Start();
                int fileListCalls = 0;
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        // GetContext throws HttpListenerException once Stop is called, which ends
                        // this loop.
                        try { ctx = listener.GetContext(); } catch (HttpListenerException) { return; }
                        // The token endpoint answers; the first file list is a proxy's 503 page.
                        bool token = ctx.Request.Url.AbsolutePath == "/token";
                        // Only the first request that is not for the token fails, with a 503 and
                        // an HTML body instead of a JSON error.
                        bool fail = !token && ++fileListCalls == 1;
                        byte[] body = Encoding.UTF8.GetBytes(fail ? "<html>Service Unavailable</html>" : token ? "{\"access_token\":\"t\",\"token_type\":\"Bearer\",\"expires_in\":3600}" : "{\"files\":[]}");
                        ctx.Response.StatusCode = fail ? 503 : 200;
                        ctx.Response.ContentType = fail ? "text/html" : "application/json";
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                });
                DriveExportConfig cfg = google.NewConfig(Helpers.NewTempDir());
                cfg.GoogleAPIBaseUrl = url;

                using (Google.Apis.Drive.v3.DriveService service = GoogleServices.BuildDriveService(cfg, "ann@example.test", true))
                {
                    // The list can come back empty only if the client retried after the 503;
                    // fileListCalls of 2 shows exactly one retry.
                    Assert.Empty(service.Files.List().Execute().Files);
                }
                listener.Stop();
                Assert.Equal(2, fileListCalls);
            }
        }

        [Fact]
        public void NamesAreMadeValidForWindows()
        {
            // ":", "/" and "?" each become "_"; trailing dots and spaces are dropped; CON gets "_"
            // appended; an empty name becomes "_".
            Assert.Equal("a_b_c_", CommonProcessing.SanitizeFileName("a:b/c?"));
            Assert.Equal("notes", CommonProcessing.SanitizeFileName("notes. "));
            Assert.Equal("CON_", CommonProcessing.SanitizeFileName("CON"));
            Assert.Equal("_", CommonProcessing.SanitizeFileName(""));
            Assert.Empty("".SplitTrimToList(','));
            // Parts are trimmed, and empty parts such as the one between the two commas are
            // dropped.
            Assert.Equal(new[] { "a", "b" }, " a, ,b ".SplitTrimToList(','));
        }

        [Fact]
        public void ReportHasOneRowPerItemAndNoPlaceholderLeft()
        {
            Counters counters = new Counters();
            counters.IncrementUserProcessed();
            List<ProcessItem> items = new List<ProcessItem>
            {
                new User { PrimayEmail = "ann@example.test", Status = ProcessItemStatus.Processed },
                new User { PrimayEmail = "bob@example.test", Status = ProcessItemStatus.Suspended },
                new MyTeamDrive { TeamDriveName = "Sales <team>", Status = ProcessItemStatus.OverQuota },
            };

            string html = new ReportBuilder(new DriveExportConfig { DomainName = "example.test" }, "1.0", DateTime.Now, DateTime.Now, counters, items, ExitCode.OVERQUOTA_TEAMDRIVE).Html;

            // All ### placeholders must be replaced; HTML comments are removed first, so ###
            // inside them does not count.
            Assert.DoesNotContain("###", System.Text.RegularExpressions.Regex.Replace(html, "<!--.*?-->", ""));
            Assert.Contains("<td>ann@example.test</td><td>User</td>", html);
            // Names are HTML-encoded in the table cells.
            Assert.Contains("<td>Sales &lt;team&gt;</td><td>TeamDrive</td>", html);
            Assert.Contains("<th>Suspended: </th><td>1</td>", html);
            Assert.Contains("<th>OverQuota: </th><td>1</td>", html);
            Assert.Contains("16 - Shared drives over the license quota", html);
        }
    }
}
