namespace DriveExportLIB
{
    public static class ExitCodeDescription
    {
        public static string Get(ExitCode exitCode)
        {
            switch (exitCode)
            {
                case ExitCode.OK: return "Completed successfully";
                case ExitCode.GLOBAL_EXECPTION: return "Unmanaged exception";
                case ExitCode.ABORTED: return "Aborted";
                case ExitCode.CONFIG_FILE_NOT_SPECIFIED: return "The config file was not given";
                case ExitCode.CONFIG_FILE_DOES_NOT_EXIST: return "The config file does not exist";
                case ExitCode.CANNOT_READ_OR_INVALID_CONFIG_FILE: return "The config file cannot be read or is not valid";
                case ExitCode.LICENSE_VALIDATION_FAILED: return "License validation failed";
                case ExitCode.USER_ERROR_PRESENT: return "Some users could not be exported";
                case ExitCode.DOCUMENT_ERROR_PRESENT: return "Some documents could not be exported";
                case ExitCode.OVERQUOTA_TEAMDRIVE: return "Shared drives over the license quota";
                case ExitCode.TEAMDRIVE_ERROR_PRESENT: return "Some shared drives could not be exported";
                case ExitCode.OVERQUOTA_USER: return "Users over the license limit were excluded";
                default: return exitCode.ToString();
            }
        }
    }
}
