/*
 * Holds MIME type strings as static readonly fields in two groups. The first group names Google
 * Drive's native item kinds, each built on the application/vnd.google-apps prefix. The second
 * group lists the formats those items can be exported to. Since every value is static, instances
 * of the class carry no state.
 */
namespace DriveExportLIB {
    // https://developers.google.com/drive/v2/web/mime-types
    // https://developers.google.com/drive/v3/web/mime-types
    public class MimeType {
        public MimeType() { }

        // Drive's own formats
        public static readonly string DriveGenericApps = "application/vnd.google-apps";
        /// <summary>
        /// Each native type adds a dot suffix to the DriveGenericApps value, so a prefix test
        /// against DriveGenericApps matches all of them.
        /// </summary>
        public static readonly string DriveDocument = "application/vnd.google-apps.document";
        public static readonly string DriveDrawing = "application/vnd.google-apps.drawing";
        public static readonly string DriveFile = "application/vnd.google-apps.file";
        public static readonly string DriveFolder = "application/vnd.google-apps.folder";
        public static readonly string DriveForm = "application/vnd.google-apps.form";
        public static readonly string DriveFusionTable = "application/vnd.google-apps.fusiontable";
        public static readonly string DrivePhoto = "application/vnd.google-apps.photo";
        public static readonly string DrivePresentation = "application/vnd.google-apps.presentation";
        public static readonly string DriveScript = "application/vnd.google-apps.script";
        public static readonly string DriveSites = "application/vnd.google-apps.sites";
        public static readonly string DriveSpreadsheet = "application/vnd.google-apps.spreadsheet";
        public static readonly string DriveUnknown = "application/vnd.google-apps.unknown";
        public static readonly string DriveVideo = "application/vnd.google-apps.video";
        public static readonly string DriveAppSDK = "application/vnd.google-apps.drive-sdk";
        public static readonly string DriveMap = "application/vnd.google-apps.map";


        // Export formats
        public static readonly string HTML = "text/html";
        public static readonly string TXT = "text/plain";
        public static readonly string RTF = "application/rtf";
        public static readonly string ODT = "application/vnd.oasis.opendocument.text";
        /// <summary>
        /// ODS uses the x- prefixed form, unlike ODT, so exact string comparisons must use this
        /// value as written.
        /// </summary>
        public static readonly string ODS = "application/x-vnd.oasis.opendocument.spreadsheet";
        public static readonly string PDF = "application/pdf";
        public static readonly string DOCX = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        public static readonly string PPTX = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
        public static readonly string XLSX = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        public static readonly string CSV = "text/csv";
        public static readonly string JPEG = "image/jpeg";
        public static readonly string PNG = "image/png";
        public static readonly string SVG = "image/svg+xml";
        /// <summary>
        /// This value also starts with the DriveGenericApps prefix, so a prefix test for native
        /// Drive types matches this export format too.
        /// </summary>
        public static readonly string JSON = "application/vnd.google-apps.script+json"; // Google Apps Script
    }
}
