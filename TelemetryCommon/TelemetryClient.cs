/*
 * Sends one protobuf-serialized telemetry object per call to the URL fixed in the constructor,
 * tagging it with license, session, parent and data type headers and enforcing a per-request
 * timeout.
 */
using ProtoBuf;
using System;
using System.IO;
using System.Linq;
using System.Net;
using static TelemetryCommon.Constants;

namespace TelemetryCommon
{
    public class TelemetryClient
    {
        string _url;
        string _licenseCode;
        int _timeoutMillis;

        public TelemetryClient(string url, string licenseCode,int timeoutMillis)
        {
            _url = url;
            _licenseCode = licenseCode;
            _timeoutMillis = timeoutMillis;
        }

        public void SendData(byte[] sessionID, object data, byte[] parentID, DataType dataType)
        {
            using (MemoryStream ms = new MemoryStream())
            {

                Serializer.Serialize(ms, data);
                var arr = ms.ToArray();

                using (WebClient wc = new MyWebClient(_timeoutMillis))
                {
                    wc.Headers.Add(HTTPHeaderPrefix + "LC", _licenseCode);
                    // sessionID must not be null, since Convert.ToBase64String throws on null; a
                    // null parentID is instead sent as an empty header.
                    wc.Headers.Add(HTTPHeaderPrefix + "SID", Convert.ToBase64String(sessionID));
                    wc.Headers.Add(HTTPHeaderPrefix + "PID", parentID != null ? Convert.ToBase64String(parentID) : "");
                    wc.Headers.Add(HTTPHeaderPrefix + "DT", dataType.ToString());

                    // Posts the bytes with no retry or catch, so a timeout or HTTP error reaches
                    // the caller as an exception.
                    wc.UploadData(_url, arr);

                    // The result header is read, but its value is ignored.
                    var _ = wc.ResponseHeaders[HTTPHeaderPrefix+"RES"];
                }
            }
        }

        class MyWebClient : WebClient
        {
            int _timeoutMillis;

            public MyWebClient(int timeoutMillis)
            {
                _timeoutMillis = timeoutMillis;
            }

            /// <summary>
            /// Applies the constructor's timeout, in milliseconds, to every request this client
            /// creates.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri uri)
            {
                var wr = base.GetWebRequest(uri);
                wr.Timeout = _timeoutMillis;
                return wr;
            }
        }
    }
}
