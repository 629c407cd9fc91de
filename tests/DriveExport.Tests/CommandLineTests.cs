using System.IO;
using System.Linq;
using Xunit;

namespace DriveExport.Tests
{
    [Collection("LicenseServer")]
    public class CommandLineTests
    {
        private readonly LicenseServerFixture _server;

        public CommandLineTests(LicenseServerFixture server) { _server = server; }

        /// <summary>
        /// The licence code is spliced into the XML as it is, so it must hold no XML markup.
        /// </summary>
        private static string WriteConfig(string dir, string licenseCode)
        {
            string file = Path.Combine(dir, "config.xml");
            File.WriteAllText(file, "<DriveExportConfig><LicenseCode>" + licenseCode + "</LicenseCode><OutputFolder>out</OutputFolder><LogFolder>logs</LogFolder></DriveExportConfig>");
            return file;
        }

        [Fact]
        public void ExitCodesForMissingOrBadInput()
        {
            string dir = Helpers.NewTempDir();
            string output;

            Assert.Equal(10, Helpers.RunProgram("DriveExport.exe", "", dir, out output));
            Assert.Contains("Usage", output);
            Assert.Equal(11, Helpers.RunProgram("DriveExport.exe", "missing.xml", dir, out output));

            File.WriteAllText(Path.Combine(dir, "broken.xml"), "<DriveExportConfig><LicenseCode>");
            Assert.Equal(12, Helpers.RunProgram("DriveExport.exe", "broken.xml", dir, out output));
            Assert.Contains("Cannot read xml config file", output);

            WriteConfig(dir, "");
            // With -silentmode the message is not asserted in the captured output but read from
            // DriveExportSilent.txt in the working folder.
            Assert.Equal(12, Helpers.RunProgram("DriveExport.exe", "config.xml -silentmode", dir, out output));
            Assert.Contains("LicenseCode in the config file is empty", File.ReadAllText(Path.Combine(dir, "DriveExportSilent.txt")));
        }

        [Fact]
        public void LicenseRefusedByTheServerGivesExitCode13()
        {
            string dir = Helpers.NewTempDir();
            WriteConfig(dir, "DEBUG-REFUSED-CODE");

            Assert.Equal(13, Helpers.RunProgram("DriveExport.exe", "config.xml", dir, out string output));

            // Single() fails the test unless exactly one log file matches the pattern.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs"), "*_all_1.log").Single());
            Assert.Contains("API call result: 100 : License code is invalid", log);
            Assert.Contains("CheckLicense: License code is invalid", log);
            Assert.Contains("CheckLicense code=DEBUG-REFUSED-CODE", _server.Output);
        }
    }
}
