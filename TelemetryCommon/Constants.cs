/*
 * Holds the prefix added to every custom HTTP header TelemetryClient uses.
 */
namespace TelemetryCommon
{
    public class Constants
    {
        public const string HTTPHeaderPrefix = "MyTelemetry_";
    }
}
