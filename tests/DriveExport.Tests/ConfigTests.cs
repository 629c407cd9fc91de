/*
 * Round-trips a DriveExportConfig through Common.WriteConfigFile and Common.ReadConfigFromFile.
 * The SMTP password must not appear in the XML as plain text yet must read back intact. IsPaid is
 * not written, so it reads back false, and DumpToStringList masks the password. The overload with
 * message and details out-parameters returns null and reports a missing or non-XML file through
 * them instead of throwing.
 */
using System.IO;
using DriveExportLIB;
using Xunit;

namespace DriveExport.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void WrittenAndReadBackWithThePasswordProtectedAndLicenceValuesLeftOut()
        {
            string file = Path.Combine(Helpers.NewTempDir(), "config.xml");
            DriveExportConfig cfg = new DriveExportConfig { LicenseCode = "ABC", OutputFolder = "/tmp/out", DeleteExtraFiles = 2, SMTPPassword = "pa55-word", IsPaid = true, MaxUsers = 7 };

            Common.WriteConfigFile(file, cfg);
            string xml = File.ReadAllText(file);
            DriveExportConfig back = Common.ReadConfigFromFile(file);

            Assert.DoesNotContain("pa55-word", xml);
            Assert.DoesNotContain("IsPaid", xml);
            // Writing must leave the password in the object being saved unchanged.
            Assert.Equal("pa55-word", cfg.SMTPPassword);
            Assert.Equal("pa55-word", back.SMTPPassword);
            Assert.Equal("ABC", back.LicenseCode);
            Assert.Equal(2, back.DeleteExtraFiles);
            Assert.False(back.IsPaid);
            Assert.Contains("SMTPPassword = ********", back.DumpToStringList(false));
        }

        [Fact]
        public void ReadErrorsAreReportedWithoutThrowing()
        {
            string dir = Helpers.NewTempDir();
            Assert.Null(Common.ReadConfigFromFile(Path.Combine(dir, "none.xml"), out string message, out string details));
            Assert.Contains("none.xml", message);

            File.WriteAllText(Path.Combine(dir, "notxml.txt"), "just text");
            Assert.Null(Common.ReadConfigFromFile(Path.Combine(dir, "notxml.txt"), out message, out details));
            Assert.NotNull(details);
        }
    }
}
