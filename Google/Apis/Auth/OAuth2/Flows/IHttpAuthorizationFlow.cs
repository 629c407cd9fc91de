using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Http;
using System;

namespace Google.Apis.Auth.OAuth2.Flows
{
    /// <summary>Interface for an OAuth 2.0 authorization flow using an Http client for acquiring credentials</summary>
    internal interface IHttpAuthorizationFlow : IAuthorizationCodeFlow, IDisposable
    {
        /// <summary>
        /// Creates a new flow object using the supplied HTTP client factory.
        /// </summary>
        /// <param name="httpClientFactory">The factory that will be used each time a new HTTP client is requested.</param>
        IHttpAuthorizationFlow WithHttpClientFactory(IHttpClientFactory httpClientFactory);
    }
}
