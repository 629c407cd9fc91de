/*
 * Protobuf contract for the telemetry record of one user or team drive: a hashed identity, status
 * and error texts, start, end and update times, and per-category statistics. Create derives the ID
 * so the real name is kept only as a SHA-256 digest, and prefixes team drives so they stay apart
 * from users.
 */
using ProtoBuf;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TelemetryCommon
{
    [ProtoContract]
    public class TUser
    {
        [ProtoMember(1)]
        public byte[] ID { get; set; }
        /// <summary>
        /// Tick backing fields for StartDT, EndDT and UpdateDT; 0 or -1 read back as null.
        /// </summary>
        [ProtoMember(2)]
        long __StartDT { get; set; }
        [ProtoMember(3)]
        long __EndDT { get; set; }
        [ProtoMember(4)]
        public string Status { get; set; }
        [ProtoMember(5)]
        public string ErrorDetails { get; set; }


        [ProtoMember(6)]
        public int Statistics_DocCount { get; set; }
        [ProtoMember(7)]
        public int Statistics_FolderCount { get; set; }
        [ProtoMember(8)]
        public int Statistics_ActionExport { get; set; }
        [ProtoMember(9)]
        public int Statistics_ActionDownload { get; set; }
        [ProtoMember(10)]
        public int Statistics_ActionIgnore { get; set; }
        [ProtoMember(11)]
        public int Statistics_DownloadOK { get; set; }
        [ProtoMember(12)]
        public int Statistics_DownloadSKIP { get; set; }
        [ProtoMember(13)]
        public int Statistics_DownloadERROR { get; set; }
        [ProtoMember(14)]
        public int Statistics_DownloadNOTMANAGED { get; set; }
        [ProtoMember(15)]
        public string ErrorMoreDetails { get; set; }
        [ProtoMember(16)]
        long __UpdateDT { get; set; }
        [ProtoMember(17)]
        public long Statistics_DownloadBytes { get; set; }

        public DateTime? StartDT { get => InternalConvert.Long2DateTime(__StartDT); set => __StartDT = InternalConvert.DateTime2Long(value); }
        public DateTime? EndDT { get => InternalConvert.Long2DateTime(__EndDT); set => __EndDT = InternalConvert.DateTime2Long(value); }
        public DateTime? UpdateDT { get => InternalConvert.Long2DateTime(__UpdateDT); set => __UpdateDT = InternalConvert.DateTime2Long(value); }

        public static TUser Create(string realUserName, bool isTeamDrive)
        {
            TUser res = new TUser();
            // The hash is computed in both cases; for a user it is the final ID.
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                res.ID = sha256.ComputeHash(Encoding.UTF8.GetBytes(realUserName));
            }
            if (isTeamDrive)
            {
                // Prepends four 0xFF bytes, giving a 36-byte ID instead of 32, so a team drive
                // never shares an ID with a user of the same name, whose ID stays 32 bytes.
                res.ID = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(res.ID).ToArray();
            }
            return res;
        }
    }
}
