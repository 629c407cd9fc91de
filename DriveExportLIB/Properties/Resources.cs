using System.IO;

namespace DriveExportLIB.Properties
{
    /// <summary>
    /// Texts embedded in the assembly.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The HTML page that ReportBuilder fills.
        /// </summary>
        internal static string Report_Template
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("DriveExportLIB.Properties.Report_Template.html"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
