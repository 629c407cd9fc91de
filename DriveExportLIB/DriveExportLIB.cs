/*
 * Shared enums and callback delegates for the export library: log severity, media and item
 * processing outcomes, export choices and exit codes, plus the delegates through which logging,
 * exported items and user or global progress reach the host.
 */
namespace DriveExportLIB
{
    public enum LogLevel { DEBUG, INFOM, WARNG, ERROR, FATAL };
    public enum MediaDownloadResult { UNDEFINED, OK, SKIP, ERROR, NOT_MANAGED };
    public enum ExportAction { IGNORE, EXPORT, DOWNLOAD };
    public enum ProcessItemStatus { ToBeProcessed, Processed, Suspended, Excluded, NoFilterMatch, Exception_Generic, Exception_FolderTooLongPath, OverQuota, Aborted };
    /// <summary>
    /// Values are set explicitly and leave gaps, so an arbitrary int cast to ExitCode may match no
    /// member.
    /// </summary>
    public enum ExitCode { OK = 0, GLOBAL_EXECPTION = 1, ABORTED = 3, CONFIG_FILE_NOT_SPECIFIED = 10, CONFIG_FILE_DOES_NOT_EXIST = 11, CANNOT_READ_OR_INVALID_CONFIG_FILE = 12, LICENSE_VALIDATION_FAILED = 13, USER_ERROR_PRESENT = 14, DOCUMENT_ERROR_PRESENT = 15, OVERQUOTA_TEAMDRIVE = 16, TEAMDRIVE_ERROR_PRESENT = 17, OVERQUOTA_USER = 18 };

    public delegate void Log(LogLevel level, string userName, string message);
    public delegate void LogExportedItem(ExportedItem item);
    public delegate void UserProgress(string userName, int processedDocs, int totalDocs);
    public delegate void GlobalProgress(int stepNumber, int processedItems, int totalItems, string message);
}
