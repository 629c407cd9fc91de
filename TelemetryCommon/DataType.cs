namespace TelemetryCommon
{
    /// <summary>
    /// Sent in the DT header, so the receiver knows which class the protobuf body holds.
    /// </summary>
    public enum DataType { TRUN, TRUN_UPDATE, TUSERLIST, TUSER_UPDATE, TEVENT }
}
