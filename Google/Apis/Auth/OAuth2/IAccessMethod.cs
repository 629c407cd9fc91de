/*
 * Contract for placing an access token on an outgoing HTTP request and reading it back.
 */
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Google.Apis.Auth.OAuth2
{
    [ComVisible(true)]
    public interface IAccessMethod
    {
        void Intercept(HttpRequestMessage request, string accessToken);

        string GetAccessToken(HttpRequestMessage request);
    }
}
