/*
 * Gets license data from a WCF service through the generated IapiClient, and falls back to a
 * one-day cache when the service cannot be reached. RetrieveLicenseData builds the binding, probes
 * the server with IsAlive, calls CheckLicense on the service, and writes any returned data to the
 * cache. On a local connection failure, marked by error code -1000, it reads the cache instead and
 * reports -1 when the cache holds data. The static CheckLicense method then reads the ApiResult,
 * where -1 means success, and logs a FATAL message for any other code. Both cache helpers swallow
 * every exception, so cache problems never abort a license check.
 */
using DriveExportLIB.DriveExportAPI;
using System;
using System.ServiceModel;

namespace DriveExportLIB {
    public class LicenseManager {
        public static LicenseData RetrieveLicenseData( string licenseCode, bool isLocalDebug, Version appVersion, string cacheFolder, out ApiResult apiResult, Common.WriteLog writeLog ) {

            // launch the call to the API
            LicenseData licenseData = null;

            try {
                // Debug mode uses plain HTTP; otherwise Transport security requires an HTTPS
                // endpoint.
                System.ServiceModel.Channels.Binding httpBind = isLocalDebug ? new BasicHttpBinding() : new BasicHttpBinding( BasicHttpSecurityMode.Transport );
                // Each channel phase (open, send, receive, close) is limited to 40 seconds.
                httpBind.OpenTimeout = new TimeSpan(0, 0, 40);
                httpBind.SendTimeout = new TimeSpan(0, 0, 40);
                httpBind.ReceiveTimeout = new TimeSpan(0, 0, 40);
                httpBind.CloseTimeout = new TimeSpan(0, 0, 40);

                EndpointAddress endPointAddress = new EndpointAddress( isLocalDebug ? Common.SERVICEAPI_DEBG : Common.SERVICEURL_PROD );
                // If IsAlive still fails after XRetry, the exception goes to the catch below and
                // is treated as a connection error.
                using( IapiClient client = new IapiClient( httpBind, endPointAddress ) ) {

                    // check server is available
                    XRetry.Exec( () => client.IsAlive(), 2, 1000 );

                    // perform the API calls
                    apiResult = client.CheckLicense( out licenseData, licenseCode, appVersion.ToString() );
                }
            } catch( Exception ex ) {
                writeLog( LogLevel.ERROR, "-", "Exception during RetrieveLicenseData : " + ex.Message );
                // -1000 is a local marker, not a server code, and it is the only value that
                // triggers the cache fallback below.
                apiResult = new ApiResult { ErrorCode = -1000, ErrorDescr = "Connection error: [" + ex.Message + "]" };
            }

            // save licenseData to cache
            if( null != licenseData ) {
                // Data is cached whenever the service returned a LicenseData object, even if
                // apiResult reports an error code.
                writeLog( LogLevel.INFOM, "-", "Writing to cache" );
                WriteLicenseDataToCache( licenseData, cacheFolder );
            }

            // if we have a connection problem try to retrieve the new licenseData from cache
            if( apiResult.ErrorCode == -1000 ) {
                // get CACHE
                writeLog( LogLevel.INFOM, "-", "Getting license data from cache..." );
                // This replaces licenseData; on a cache miss the method returns null with the
                // -1000 result still set.
                licenseData = GetLicenseDataFromCache( cacheFolder );
                if( licenseData != null ) {
                    writeLog( LogLevel.INFOM, "-", "LicenseData from cache is NOT null" );
                    apiResult = new ApiResult { ErrorCode = -1, ErrorDescr = "OK from cache" };
                } else {
                    writeLog( LogLevel.INFOM, "-", "LicenseData from cache is null" );
                };
            }

            return licenseData;
        }

        public static bool CheckLicense( LicenseData licenseData, ApiResult apiResult, Common.WriteLog writeLog ) {

            writeLog( LogLevel.INFOM, "-", "API call result: " + apiResult.ErrorCode + " : " + apiResult.ErrorDescr );

            // -1 is the success code for both a live call and a cache hit.
            if( apiResult.ErrorCode != -1 ) { // result is NOT OK:
                writeLog( LogLevel.ERROR, "-", "Error: " + apiResult.ErrorCode + " : " + apiResult.ErrorDescr );
                string errorDescr;

                // Only codes 100 and 101 get specific messages; every other code, including -1000,
                // falls into the generic branch with the server's description.
                if( apiResult.ErrorCode == 100 )
                    errorDescr = "License code is invalid. Check it and run the app again.";
                else if( apiResult.ErrorCode == 101 )
                    errorDescr = "The version of the app is too old. Please update.";
                else {
                    errorDescr = "Generic error. [" + apiResult.ErrorCode + " - " + apiResult.ErrorDescr + "]";
                }

                writeLog( LogLevel.FATAL, "-", "CheckLicense: " + errorDescr );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the cache cannot be loaded, the LicenseData entry is missing, or its
        /// UTC expiration has passed. For example, an entry written at 10:00 UTC is rejected after
        /// 10:00 UTC the next day.
        /// </summary>
        private static LicenseData GetLicenseDataFromCache( string cacheFolder ) {
            try {
                DataCache cfgCache = DataCache.LoadFromFile( cacheFolder );
                DataCache.CacheEntry cacheEntry = cfgCache.Get( "LicenseData" );

                if( cacheEntry == null || DateTime.UtcNow > cacheEntry.ExpirationDT )
                    // cacheEntry is missing or obsolete
                    return null;

                return DataCache.Deserialize<LicenseData>( cacheEntry.Value );

            } catch( Exception ) {
                return null;
            }
        }

        /// <summary>
        /// Loads the cache from cacheFolder, sets both entries and saves it back, so every
        /// successful call gives LicenseData a fresh one-day expiration.
        /// </summary>
        private static void WriteLicenseDataToCache( LicenseData licData, string cacheFolder ) {
            try {
                DataCache cfgCache = DataCache.LoadFromFile( cacheFolder );

                // keep another entry with very long expiration
                cfgCache.Set( new DataCache.CacheEntry { Key = "Dummy", ExpirationDT = DateTime.UtcNow.AddYears( 10 ), Value = "foo" } );

                // write cache entry
                cfgCache.Set( new DataCache.CacheEntry {
                    Key = "LicenseData",
                    Value = DataCache.SerializeToXmlString( licData ),
                    ExpirationDT = DateTime.UtcNow.AddDays( 1 )
                } );
                // Any failure here, including a failed Save, is ignored and leaves the previous
                // cache file as it was.
                cfgCache.Save( cacheFolder );

            } catch( Exception ) {
                // do nothing
            }
        }
    }
}
