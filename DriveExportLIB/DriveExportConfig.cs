using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace DriveExportLIB
{
    /// <summary>
    /// The XML configuration file. The values that come from the licence are never read from or
    /// written to the file; the programs set them after the licence check.
    /// </summary>
    public class DriveExportConfig
    {
        /// <summary>
        /// GoogleAcknowledgeAbuse must hold exactly this text before files flagged as abusive are
        /// downloaded.
        /// </summary>
        public const string GoogleAcknowledgeAbuseConfirm = "I_ACKNOWLEDGE_THE_RISK_OF_DOWNLOADING_ABUSIVE_FILES";

        // Licence and account
        public string LicenseCode { get; set; }
        public string GoogleServiceAccountEmail { get; set; }
        public string GoogleServiceAccountPKCS12FileName { get; set; }
        public string DomainAdminEmail { get; set; }
        /// <summary>
        /// Empty: Google's own endpoints. Else the base URL (ending in '/') of a server that
        /// answers the token, Directory and Drive requests in their place.
        /// </summary>
        public string GoogleAPIBaseUrl { get; set; }

        // Folders and logs
        public string OutputFolder { get; set; }
        public string LogFolder { get; set; }
        public bool OverwriteLogs { get; set; }
        public bool DumpLogToConsole { get; set; }
        public bool DebugMode { get; set; }

        // Users
        public bool ProcessSuspendedUsers { get; set; }
        public string UserFilter { get; set; }
        public string UserFilterRegEx { get; set; }
        public string GroupFilter { get; set; }
        public string UserListFileName { get; set; }
        public string SkipUserListFileName { get; set; }
        public string OrgUnitsProcessList { get; set; }
        public string OrgUnitsSkipList { get; set; }

        // Shared drives
        public bool SkipTeamDrives { get; set; }
        public bool SkipUserDrives { get; set; }
        public string TeamDriveListFileName { get; set; }
        public string SkipTeamDriveListFileName { get; set; }
        public bool RevertToOldTDCollect { get; set; }
        public bool RevertToOldAPI { get; set; }

        // Export
        public int DegreeOfParallelism { get; set; }
        public int DeleteExtraFiles { get; set; }
        public int MaxFilenameLength { get; set; }
        public int MaxFoldernameLength { get; set; }
        public bool RemoveDomainFromFolderName { get; set; }
        public string CustomExtensionPrefixForDocuments { get; set; }
        public bool ManageExternalItems { get; set; }
        public bool ProcessMyFoldersOnly { get; set; }
        public bool RebuildMissingFolders { get; set; }
        public bool StopOnTooLongPathErrors { get; set; }
        public bool ActivateMD5Check { get; set; }
        public bool ActivateWA1 { get; set; }
        public string GoogleAcknowledgeAbuse { get; set; }
        public int GoogleAPILimit { get; set; }
        public int GoogleAPIMaxParallelism { get; set; }

        // Report by email
        public bool SendReportEmail { get; set; }
        public string EmailFromAddress { get; set; }
        public string EmailToAddresses { get; set; }
        public string SMTPServer { get; set; }
        public int SMTPPort { get; set; }
        public bool SMTPEnableSSL { get; set; }
        public string SMTPUsername { get; set; }
        /// <summary>
        /// Plain text in memory; protected (DPAPI, Base64) in the file.
        /// </summary>
        public string SMTPPassword { get; set; }

        // From the licence
        [XmlIgnore, Browsable(false)] public string DomainName { get; set; }
        [XmlIgnore, Browsable(false)] public int MaxUsers { get; set; }
        [XmlIgnore, Browsable(false)] public bool IsPaid { get; set; }
        [XmlIgnore, Browsable(false)] public int TeamDriveDocsQuota { get; set; }
        [XmlIgnore, Browsable(false)] public int TelemetryLevel { get; set; }

        /// <summary>
        /// Numeric settings left at 0 get their defaults.
        /// </summary>
        public void CheckAndApplyDefaultValues()
        {
            if (DegreeOfParallelism <= 0) DegreeOfParallelism = 4;
            if (MaxFilenameLength <= 0) MaxFilenameLength = 120;
            if (MaxFoldernameLength <= 0) MaxFoldernameLength = 60;
            if (GoogleAPILimit <= 0) GoogleAPILimit = 100;
            if (GoogleAPIMaxParallelism <= 0) GoogleAPIMaxParallelism = 20;
            if (SMTPPort <= 0) SMTPPort = 25;
        }

        /// <summary>
        /// One "Name = value" line per setting; the SMTP password is masked unless showSecrets.
        /// </summary>
        public List<string> DumpToStringList(bool showSecrets)
        {
            return GetType().GetProperties().Select(p =>
            {
                object value = p.GetValue(this);
                if (p.Name == nameof(SMTPPassword) && !showSecrets && !string.IsNullOrEmpty((string)value)) value = "********";
                return p.Name + " = " + value;
            }).ToList();
        }

        public void ProtectData()
        {
            if (!string.IsNullOrEmpty(SMTPPassword))
                SMTPPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(SMTPPassword), null, DataProtectionScope.CurrentUser));
        }

        public void UnprotectData()
        {
            if (!string.IsNullOrEmpty(SMTPPassword))
                SMTPPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(SMTPPassword), null, DataProtectionScope.CurrentUser));
        }
    }
}
