/*
 * Plain record of settings and counters that mirrors part of TRun, but carries no ProtoContract or
 * ProtoMember attributes, adds a UID and license code, and holds its dates directly as DateTime
 * values.
 */
using ProtoBuf;
using System;

namespace TelemetryCommon
{
    public class TSession_NOTUSED
    {
        public string UID { get; set; }
        public string LicenseCode { get; set; }

        /// <summary>
        /// StartDT is non-nullable, so until it is assigned it holds DateTime.MinValue rather than
        /// null; EndDT stays null until set.
        /// </summary>
        public DateTime StartDT {get;set;}
        public DateTime? EndDT {get;set;}

        public int GlobalErrorCode { get; set; }
        public string GlobalErrorDescr { get; set; }
        public string ExceptionDetails {get;set;}

        public string DomainName { get; set; }
        public string UserFilter { get; set; }
        public bool ManageOrphanedItems { get; set; }
        public int DegreeOfParallelism { get; set; }
        public string DocumentExportFormats { get; set; }
        public string SpreadsheetExportFormats { get; set; }
        public string PresentationExportFormats { get; set; }
        public string DrawingExportFormats { get; set; }


        /// <summary>
        /// These counters match TRun's names and types, with MediaDownloadByte a long.
        /// </summary>
        public int UserProcessed { get; set; }
        public int UserFatalError { get; set; }
        public int DocProcessed { get; set; }
        public int MediaDownloadOK { get; set; }
        public int MediaDownloadERR { get; set; }
        public int MediaSkipped { get; set; }
        public int MediaNotManaged { get; set; }
        public long MediaDownloadByte { get; set; }
        public double MediaDownloadTime { get; set; }

    }
}
