namespace DriveExportLIB.DriveExportAPI {
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(
        Namespace="http://service.example/api", 
        ConfigurationName="DriveExportAPI.Iapi")]
    public interface Iapi {

        [System.ServiceModel.OperationContractAttribute(
            Action="http://service.example/api/Iapi/IsAlive", 
            ReplyAction="http://service.example/api/Iapi/IsAliveResponse")]
        System.DateTime IsAlive();
        
        [System.ServiceModel.OperationContractAttribute(
            Action="http://service.example/api/Iapi/CheckLicense", 
            ReplyAction="http://service.example/api/Iapi/CheckLicenseResponse")]
        ApiResult CheckLicense(out LicenseData licData, string licenseCode, string clientVersion);
   
        [System.ServiceModel.OperationContractAttribute(
            Action="http://service.example/api/Iapi/NotifyCrash", 
            ReplyAction="http://service.example/api/Iapi/NotifyCrashResponse")]
        ApiResult NotifyCrash(string licenseCode, string data);
    }
}
