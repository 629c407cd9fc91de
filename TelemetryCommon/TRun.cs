/*
 * Protobuf contract for one run of the exporter, grouping version, start and end times, the global
 * error, the settings the run used and aggregate counters. Dates are serialized as tick longs
 * through private backing properties and exposed as nullable DateTime through InternalConvert.
 * Create returns an empty instance that callers then fill in.
 */
using ProtoBuf;
using System;

namespace TelemetryCommon
{
    [ProtoContract]
    public class TRun
    {
        /// <summary>
        /// Tag numbers here start at 3; each ProtoMember number identifies the field on the wire,
        /// so changing one would make previously serialized data land in a different member.
        /// </summary>
        [ProtoMember(3)]
        public int VersionMajor { get; set; }
        [ProtoMember(4)]
        public int VersionMinor { get; set; }
        [ProtoMember(5)]
        public int VersionRevision { get; set; }
        /// <summary>
        /// Ticks of StartDT; protobuf-net serializes this private property because it carries
        /// ProtoMember.
        /// </summary>
        [ProtoMember(6)]
        long __StartDT { get; set; }
        [ProtoMember(7)]
        long __EndDT { get; set; }
        [ProtoMember(8)]
        public int GlobalErrorCode { get; set; }
        [ProtoMember(9)]
        public string GlobalErrorDescr { get; set; }
        [ProtoMember(10)]
        public string ExceptionDetails { get; set; }
        [ProtoMember(11)]
        public string Interface { get; set; }
        [ProtoMember(12)]
        public string OSPlatform { get; set; }
        [ProtoMember(13)]
        public string OSVersion { get; set; }



        /// <summary>
        /// Tags 20 to 39 record the configuration the run used, as plain strings, flags and
        /// numbers.
        /// </summary>
        [ProtoMember(20)]
        public string DomainName { get; set; }
        [ProtoMember(21)]
        public string UserFilter { get; set; }
        [ProtoMember(22)]
        public bool ManageOrphanedItems { get; set; }
        [ProtoMember(23)]
        public int DegreeOfParallelism { get; set; }
        [ProtoMember(24)]
        public string DocumentExportFormats { get; set; }
        [ProtoMember(25)]
        public string SpreadsheetExportFormats { get; set; }
        [ProtoMember(26)]
        public string PresentationExportFormats { get; set; }
        [ProtoMember(27)]
        public string DrawingExportFormats { get; set; }
        [ProtoMember(28)]
        public int TelemetryLevel { get; set; }

        [ProtoMember(29)]
        public bool ManageExternalItems { get; set; }

        [ProtoMember(30)]
        public bool UserListFileUsed { get; set; }

        /// <summary>
        /// DeleteExtraFiles is an int setting, while DeletedExtraFiles at tag 49 is a separate
        /// counter.
        /// </summary>
        [ProtoMember(31)]
        public int DeleteExtraFiles { get; set; }

        [ProtoMember(32)]
        public int MaxFilenameLength { get; set; }

        [ProtoMember(33)]
        public int MaxFoldernameLength { get; set; }

        [ProtoMember(34)]
        public bool RemoveDomainFromFolderName { get; set; }

        [ProtoMember(35)]
        public bool GroupFilterUsed { get; set; }

        [ProtoMember(36)]
        public bool SendReportEmailUsed { get; set; }

        [ProtoMember(37)]
        public bool CustomExtensionPrefixUsed { get; set; }

        [ProtoMember(38)]
        public bool SkipTeamDrives { get; set; }

        [ProtoMember(39)]
        public bool SkipUserDrives { get; set; }



        /// <summary>
        /// Tags 40 to 58 are totals for the run; MediaDownloadByte is a long so large byte sums
        /// cannot overflow an int, and MediaDownloadTime is a double.
        /// </summary>
        [ProtoMember(40)]
        public int UserProcessed { get; set; }
        [ProtoMember(41)]
        public int UserFatalError { get; set; }
        [ProtoMember(42)]
        public int DocProcessed { get; set; }
        [ProtoMember(43)]
        public int MediaDownloadOK { get; set; }
        [ProtoMember(44)]
        public int MediaDownloadERR { get; set; }
        [ProtoMember(45)]
        public int MediaSkipped { get; set; }
        [ProtoMember(46)]
        public int MediaNotManaged { get; set; }
        [ProtoMember(47)]
        public long MediaDownloadByte { get; set; }
        [ProtoMember(48)]
        public double MediaDownloadTime { get; set; }
        [ProtoMember(49)]
        public int DeletedExtraFiles { get; set; }
        [ProtoMember(50)]
        public int Collisions { get; set; }


        [ProtoMember(51)]
        public int TotalUsers { get; set; }
        [ProtoMember(52)]
        public int TeamDrivesTotal { get; set; }
        [ProtoMember(53)]
        public int TeamDrivesProcessed { get; set; }
        [ProtoMember(54)]
        public int TeamDrivesError { get; set; }

        [ProtoMember(55)]
        public bool WA1Active { get; set; }
        [ProtoMember(56)]
        public int WA1OKdocuments { get; set; }
        [ProtoMember(57)]
        public int WA1ERRORdocuments { get; set; }

        [ProtoMember(58)]
        public int GAPIRequests { get; set; }

        /// <summary>
        /// Each read converts the stored ticks, so a run whose backing fields are still 0 reports
        /// null start and end.
        /// </summary>
        public DateTime? StartDT { get => InternalConvert.Long2DateTime(__StartDT); set => __StartDT = InternalConvert.DateTime2Long(value); }
        public DateTime? EndDT { get => InternalConvert.Long2DateTime(__EndDT); set => __EndDT = InternalConvert.DateTime2Long(value); }

        /// <summary>
        /// Does nothing beyond the constructor: counters are 0, flags false, strings null and both
        /// dates read null.
        /// </summary>
        public static TRun Create()
        {
            TRun res = new TRun();


            return res;
        }
    }
}
