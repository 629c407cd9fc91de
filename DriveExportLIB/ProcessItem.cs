/*
 * Serves as the base for the items an export run processes, such as users and shared drives. It
 * holds a status, optional start and end times, error text and per-item counters, and each
 * subclass supplies the identifier sent to telemetry.
 */
using System;

namespace DriveExportLIB
{
    public abstract class ProcessItem
    {
        public abstract string GetIDForTelemetry();

        public ProcessItemStatus Status { get; set; }

        /// <summary>
        /// Null means the item has not started or not finished yet.
        /// </summary>
        public DateTime? StartDT { get; set; }
        public DateTime? EndDT { get; set; }

        public string ErrorDetails { get; set; }
        public string ErrorMoreDetails { get; set; }


        // ************************************
        //  Counters : exported
        // ************************************

        public int Statistics_DocCount { get; set; }
        public int Statistics_FolderCount { get; set; }

        public int Statistics_DocCountFiltered { get; set; }
        public int Statistics_FolderCountFiltered { get; set; }

        public int Statistics_ActionExport { get; set; }
        public int Statistics_ActionDownload { get; set; }
        public int Statistics_ActionIgnore { get; set; }

        public int Statistics_DownloadOK { get; set; }
        public int Statistics_DownloadSKIP { get; set; }
        public int Statistics_DownloadERROR { get; set; }
        public int Statistics_DownloadNOTMANAGED { get; set; }

        public long Statistics_DownloadBytes { get; set; }
    }
}
