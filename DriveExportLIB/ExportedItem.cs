using System;

namespace DriveExportLIB
{
    /// <summary>
    /// What happened to one Drive item; one TSV row.
    /// </summary>
    public class ExportedItem
    {
        public string UserName { get; set; }
        public string GoogleID { get; set; }
        public string Title { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public ExportAction Action { get; set; }
        public string LocalFolder { get; set; }
        public string LocalFileName { get; set; }
        public MediaDownloadResult Result { get; set; }
        public string Format { get; set; }
        public long Size { get; set; }
        public DateTime DownloadDate { get; set; }
        public int DownloadTimeMillis { get; set; }
        public bool IsOrphaned { get; set; }
        public string ErrorDetails { get; set; }
    }
}
