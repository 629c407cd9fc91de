/*
 * Holds shared helpers for the export library. There are endpoint addresses for the license and
 * telemetry services and a WCF client factory that picks between them by a debug flag. It also
 * installs a process-wide certificate callback, sends a best-effort crash notice, and reads and
 * writes DriveExportConfig as XML. Reading a file deserialises and then unprotects the config.
 * Writing protects and saves a deep copy made by an XML round trip, so the caller's object is left
 * unchanged.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using System.ServiceModel;
using DriveExportLIB.DriveExportAPI;

namespace DriveExportLIB
{
    public class Common
    {
        public static string SERVICEURL_PROD = "https://service.licensing.example/api.svc";
        public static string SERVICEAPI_DEBG = "http://localhost:49956/api.svc";

        public static string TELEMETRYAPI_PROD = "https://service.licensing.example/telemetry.ashx";
        public static string TELEMETRYAPI_DEBG = "http://localhost:49956/telemetry.ashx";

        /// <summary>
        /// Same shape as Loggers.WriteLog, so a logger method can be wrapped and passed to code
        /// that only knows this delegate.
        /// </summary>
        public delegate void WriteLog(LogLevel level, string userName, string message); //write log delegate


        /// <summary>
        /// This is a workaround because the ServicePointManager get its default values fron App.Config/Web.Config file. Apps and .net libraries have different App.Config/Web.Config
        /// </summary>
        public static void CustomSSLCertificateValidationCallback()
        {
            // Accepts a server certificate only when no policy errors were reported; a name
            // mismatch or chain error rejects the connection.
            ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
            {
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None) return true;

                return false;
            };
        }



        public static DriveExportLIB.DriveExportAPI.IapiClient GetAPIClient(bool isLocalDebug)
        {
            // The debug binding has no security, matching the plain http debug address; the
            // production binding uses Transport security over https.
            BasicHttpBinding binding = isLocalDebug ? new BasicHttpBinding() : new BasicHttpBinding(BasicHttpSecurityMode.Transport);

            // All four WCF timeouts are 40 seconds.
            binding.OpenTimeout = new TimeSpan(0, 0, 40);
            binding.SendTimeout = new TimeSpan(0, 0, 40);
            binding.ReceiveTimeout = new TimeSpan(0, 0, 40);
            binding.CloseTimeout = new TimeSpan(0, 0, 40);

            EndpointAddress endpoint = new EndpointAddress(isLocalDebug ? SERVICEAPI_DEBG : SERVICEURL_PROD);
            return new DriveExportLIB.DriveExportAPI.IapiClient(binding, endpoint);
        }

        /// <summary>
        /// Notify License server about main exception
        /// </summary>
        /// <param name="licenseCode"></param>
        /// <param name="data"></param>
        public static void NotifyGlobalCrash(string licenseCode, string data)
        {
            try
            {
                // The DEBUG prefix of the given code chooses the local or production endpoint;
                // failures in creating, calling or disposing the client are all swallowed, so this
                // call does not throw.
                using (DriveExportLIB.DriveExportAPI.IapiClient ws = GetAPIClient(licenseCode.StartsWith("DEBUG")))
                {
                    ws.NotifyCrash(licenseCode, data);
                }
            }
            catch (Exception)
            {
                //Eat it
            }
        }



        /// <summary>
        /// Turns exceptions from the throwing overload into a null result plus message and details;
        /// for a missing file the message also names the path.
        /// </summary>
        public static DriveExportConfig ReadConfigFromFile(string fileName, out string errorMessage, out string errorDetails)
        {
            try
            {
                errorMessage = null;
                errorDetails = null;

                return ReadConfigFromFile(fileName);
            }
            catch (FileNotFoundException ex)
            {
                errorMessage = ex.Message + " {" + ex.FileName + "}";
                errorDetails = ex.ToString();

                return null;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                errorDetails = ex.ToString();
                return null;
            }
        }

        public static DriveExportConfig ReadConfigFromFile(string fileName)
        {
            // Checked up front so a missing file raises FileNotFoundException with the path, which
            // the wrapper overload formats.
            if (!System.IO.File.Exists(fileName))
            {
                throw new System.IO.FileNotFoundException("The configuration file does not exist.", fileName);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(DriveExportConfig));
            DriveExportConfig cfg;

            using (XmlReader reader = XmlReader.Create(fileName))
            {
                cfg = (DriveExportConfig)serializer.Deserialize(reader);
            }

            // Reverses ProtectData, which WriteConfigFile applies before saving, so callers
            // receive the unprotected values.
            cfg.UnprotectData();
            return cfg;
        }

        public static void WriteConfigFile(string filename, DriveExportConfig config)
        {
            // The round trip through WriteConfigToXML and ReadConfigFromXML yields an independent
            // copy, so ProtectData does not alter the caller's config.
            DriveExportLIB.DriveExportConfig config2 = ReadConfigFromXML(WriteConfigToXML(config)); //deep cloning
            config2.ProtectData();

            XmlSerializer serializer = new XmlSerializer(typeof(DriveExportConfig));

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;

            XmlSerializerNamespaces xns = new XmlSerializerNamespaces();
            // Mapping the empty prefix suppresses the default xsi and xsd namespace declarations
            // on the root element.
            xns.Add("", "");

            using (XmlWriter writer = XmlWriter.Create(filename, settings))
            {
                serializer.Serialize(writer, config2, xns);
            }
        }

        public static DriveExportConfig ReadConfigFromXML(string xml)
        {

            XmlSerializer xs = new XmlSerializer(typeof(DriveExportConfig));
            // Unlike ReadConfigFromFile this does not call UnprotectData, so the result holds
            // exactly what the XML contained; deserialisation errors propagate.
            return (DriveExportConfig)xs.Deserialize(new StringReader(xml));
        }


        public static string WriteConfigToXML(DriveExportConfig cfg)
        {
            XmlSerializer xs = new XmlSerializer(typeof(DriveExportConfig));

            StringWriter swriter = new StringWriter();
            xs.Serialize(swriter, cfg);

            return swriter.ToString();
        }
    }
}
