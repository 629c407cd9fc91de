namespace DriveExportLIB.DriveExportAPI {
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    [DataContract(Namespace = "http://service.example/api")]
    public class ApiResult {
        /// <summary>
        /// -1 means success.
        /// </summary>
        [DataMember] public int ErrorCode { get; set; }
        [DataMember] public string ErrorDescr { get; set; }
    }

    [DataContract(Namespace = "http://service.example/api")]
    public class LicenseData {
        [DataMember] public string[] GADomains { get; set; }
        [DataMember] public int GAMaxUser { get; set; }
        [DataMember] public int TelemetryLevel { get; set; }
        [DataMember] public bool IsPaid { get; set; }
        [DataMember] public int TeamDriveDocsQuota { get; set; }
    }

    /// <summary>
    /// WCF client of the licence service.
    /// </summary>
    public class IapiClient : ClientBase<Iapi>, Iapi {
        public IapiClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public System.DateTime IsAlive() {
            return Channel.IsAlive();
        }

        public ApiResult CheckLicense(out LicenseData licData, string licenseCode, string clientVersion) {
            return Channel.CheckLicense(out licData, licenseCode, clientVersion);
        }

        public ApiResult NotifyCrash(string licenseCode, string data) {
            return Channel.NotifyCrash(licenseCode, data);
        }
    }
}
