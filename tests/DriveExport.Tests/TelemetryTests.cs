using System;
using DriveExportLIB;
using Xunit;

namespace DriveExport.Tests
{
    [Collection("LicenseServer")]
    public class TelemetryTests
    {
        private readonly LicenseServerFixture _server;

        public TelemetryTests(LicenseServerFixture server) { _server = server; }

        [Fact]
        public void GatewayMessagesReachTheStandInDecoded()
        {
            // A random domain keeps this test's lines apart from any other output in the shared
            // server log.
            string domain = "tlm-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test";
            TelemetryGateway gateway = new TelemetryGateway("DEBUG-TLM", Common.TELEMETRYAPI_DEBG, 2);
            User user = new User { PrimayEmail = "ann@" + domain, Status = ProcessItemStatus.ToBeProcessed };

            gateway.NotifyStart(new Version(1, 2, 3), "CMD", new DriveExportConfig { DomainName = domain });
            // With no user, the event is logged with "user=-".
            gateway.NotifyEvent(null, (int)LogLevel.INFOM, "Global", "", "Start " + domain, "");
            gateway.NotifyUserStart(user);
            // The status changes only after NotifyUserStart, so the start message carries
            // ToBeProcessed and the end message carries Processed with the document count.
            user.Status = ProcessItemStatus.Processed;
            user.Statistics_DocCount = 5;
            gateway.NotifyUserEnd(user);
            Counters counters = new Counters();
            counters.IncrementUserProcessed();
            gateway.NotifyEnd(ExitCode.OK, null, null, counters);

            Helpers.WaitUntil(() => _server.Output.Contains("exitCode=-1 ended=True"), "the run's end");
            string output = _server.Output;
            Assert.Contains("TELEMETRY TRUN lc=DEBUG-TLM", output);
            Assert.Contains("domain=" + domain + " interface=CMD version=1.2.3 level=2", output);
            Assert.Contains("code=Global user=- text=Start " + domain, output);
            Assert.Contains("status=ToBeProcessed started=True ended=False", output);
            Assert.Contains("status=Processed started=True ended=True docs=5", output);
            Assert.Contains("userProcessed=1", output);
        }
    }
}
