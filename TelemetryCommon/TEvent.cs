/*
 * Protobuf contract for one telemetry event, with code, subcode, level and texts, and its
 * timestamp carried as ticks.
 */
using ProtoBuf;
using System;

namespace TelemetryCommon
{
    [ProtoContract]
    public class TEvent
    {
        /// <summary>
        /// Unlike TDocument and TUser, this ID is a plain string, not a hash.
        /// </summary>
        [ProtoMember(1)]
        public string ID { get; set; }

        [ProtoMember(2)]
        long __DT { get; set; }
        [ProtoMember(3)]
        public byte[] UserID { get; set; }
        [ProtoMember(4)]
        public string Code { get; set; }
        [ProtoMember(5)]
        public int Level { get; set; }
        [ProtoMember(6)]
        public string LongText { get; set; }
        [ProtoMember(7)]
        public string SubCode { get; set; }
        [ProtoMember(8)]
        public string Text { get; set; }

        /// <summary>
        /// Reads null when the backing field is 0 or -1; assigning null stores -1.
        /// </summary>
        public DateTime? DT { 
            get => InternalConvert.Long2DateTime(__DT); 
            set => __DT = InternalConvert.DateTime2Long(value);
        }
    }
}
