namespace DriveExportLIB.db
{
    /// <summary>
    /// How one Drive item is saved: exported to ExportMimeTpye with FileExtension, downloaded, or
    /// ignored.
    /// </summary>
    public class MimeTypeAction
    {
        public ExportAction Type { get; set; }
        public string ExportMimeTpye { get; set; }
        public string FileExtension { get; set; }
    }
}
