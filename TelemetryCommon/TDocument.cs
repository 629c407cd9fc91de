/*
 * Protobuf contract describing one processed document for telemetry; the document identifier is
 * stored only as a SHA-256 hash, and its timestamps travel as tick counts behind nullable DateTime
 * properties.
 */
using ProtoBuf;
using System;
using System.Text;

namespace TelemetryCommon
{
    [ProtoContract]
    public class TDocument
    {
        [ProtoMember(1)]
        public byte[] ID { get; set; }
        [ProtoMember(2)]
        public long size { get; set; }
        /// <summary>
        /// Private backing field serialized in place of DownloadDT; a stored 0 or -1 reads back as
        /// null.
        /// </summary>
        [ProtoMember(3)]
        long __DownloadDT { get; set; }
        [ProtoMember(4)]
        public int DownloadTimeMS { get; set; }
        [ProtoMember(5)]
        long __ModifyDT { get; set; }
        [ProtoMember(6)]
        public string Action { get; set; }
        [ProtoMember(7)]
        public string Result { get; set; }
        [ProtoMember(8)]
        public string Format { get; set; }

        public DateTime? DownloadDT { get => InternalConvert.Long2DateTime(__DownloadDT); set => __DownloadDT = InternalConvert.DateTime2Long(value); }
        public DateTime? ModifyDT { get => InternalConvert.Long2DateTime(__ModifyDT); set => __ModifyDT = InternalConvert.DateTime2Long(value); }

        public static TDocument Create(string realID)
        {
            TDocument res = new TDocument();
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // The 32-byte hash of the UTF-8 bytes replaces the identifier, so equal inputs
                // always give equal IDs.
                res.ID = sha256.ComputeHash(Encoding.UTF8.GetBytes(realID));
            }
            return res;
        }
    }
}
