// Stand-in for the vendor's licence, crash-report and telemetry server, for licence codes that
// start with "DEBUG" (Common.SERVICEAPI_DEBG and Common.TELEMETRYAPI_DEBG). It refuses every
// licence: no code, version, date or setting makes CheckLicense accept one.
// Usage: mono LicenseServer.exe [port]   (49956 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using DriveExportLIB.DriveExportAPI;
using ProtoBuf;
using TelemetryCommon;

namespace LicenseServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ApiService : Iapi
    {
        public DateTime IsAlive()
        {
            return DateTime.Now;
        }

        public ApiResult CheckLicense(out LicenseData licData, string licenseCode, string clientVersion)
        {
            Program.Print("CheckLicense code=" + licenseCode + " version=" + clientVersion + " -> refused");
            licData = null;
            return new ApiResult { ErrorCode = 100, ErrorDescr = "License code is invalid" };
        }

        public ApiResult NotifyCrash(string licenseCode, string data)
        {
            Program.Print("NotifyCrash code=" + licenseCode + Environment.NewLine + data);
            return new ApiResult { ErrorCode = -1, ErrorDescr = "OK" };
        }
    }

    public static class Program
    {
        static readonly object _printLocker = new object();

        public static void Print(string line)
        {
            lock (_printLocker) Console.WriteLine(line);
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 49956;

            using (ServiceHost host = new ServiceHost(new ApiService(), new Uri("http://localhost:" + port + "/api.svc")))
            {
                host.AddServiceEndpoint(typeof(Iapi), new BasicHttpBinding(), "");
                host.Open();

                HttpListener telemetry = new HttpListener();
                telemetry.Prefixes.Add("http://*:" + port + "/telemetry.ashx/");
                telemetry.Start();

                Print("LicenseServer stand-in listening on http://localhost:" + port + "/api.svc and /telemetry.ashx");
                while (true)
                {
                    HttpListenerContext ctx = telemetry.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HandleTelemetry(ctx));
                }
            }
        }

        static void HandleTelemetry(HttpListenerContext ctx)
        {
            string prefix = Constants.HTTPHeaderPrefix;
            try
            {
                string licenseCode = ctx.Request.Headers[prefix + "LC"];
                string sessionID = ctx.Request.Headers[prefix + "SID"];
                DataType dataType = (DataType)Enum.Parse(typeof(DataType), ctx.Request.Headers[prefix + "DT"]);
                string parentID = ctx.Request.Headers[prefix + "PID"];

                using (MemoryStream body = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(body);
                    body.Position = 0;
                    foreach (string line in Describe(dataType, body))
                        Print("TELEMETRY " + dataType + " lc=" + licenseCode + " sid=" + sessionID.Substring(0, 8) + (string.IsNullOrEmpty(parentID) ? "" : " pid=" + parentID) + " : " + line);
                }
                ctx.Response.Headers.Add(prefix + "RES", "OK");
            }
            catch (Exception ex)
            {
                Print("TELEMETRY error: " + ex.Message);
                ctx.Response.StatusCode = 400;
                ctx.Response.Headers.Add(prefix + "RES", "ERROR");
            }
            ctx.Response.Close();
        }

        static IEnumerable<string> Describe(DataType dataType, Stream body)
        {
            switch (dataType)
            {
                case DataType.TRUN:
                case DataType.TRUN_UPDATE:
                    TRun run = Serializer.Deserialize<TRun>(body);
                    return new[] { $"domain={run.DomainName} interface={run.Interface} version={run.VersionMajor}.{run.VersionMinor}.{run.VersionRevision} level={run.TelemetryLevel} users={run.TotalUsers} teamdrives={run.TeamDrivesTotal} userProcessed={run.UserProcessed} userErrors={run.UserFatalError} docs={run.DocProcessed} downloadOK={run.MediaDownloadOK} downloadERR={run.MediaDownloadERR} bytes={run.MediaDownloadByte} requests={run.GAPIRequests} exitCode={run.GlobalErrorCode} ended={run.EndDT != null}" };
                case DataType.TUSERLIST:
                    return Serializer.Deserialize<List<TUser>>(body).Select(DescribeUser);
                case DataType.TUSER_UPDATE:
                    return new[] { DescribeUser(Serializer.Deserialize<TUser>(body)) };
                case DataType.TEVENT:
                    TEvent ev = Serializer.Deserialize<TEvent>(body);
                    return new[] { $"level={ev.Level} code={ev.Code} user={(ev.UserID == null ? "-" : Convert.ToBase64String(ev.UserID).Substring(0, 8))} text={ev.Text}" };
                default:
                    throw new InvalidDataException("Unknown data type " + dataType);
            }
        }

        static string DescribeUser(TUser user)
        {
            return $"user={Convert.ToBase64String(user.ID).Substring(0, 8)} status={user.Status} started={user.StartDT != null} ended={user.EndDT != null} docs={user.Statistics_DocCount} folders={user.Statistics_FolderCount} downloadOK={user.Statistics_DownloadOK} bytes={user.Statistics_DownloadBytes}";
        }
    }
}
