/*
 * Two HttpClient subclasses, each creating its own HttpClientHandler with the given proxy. The
 * authenticated client also sets the base address, asks for JSON responses, sends a Bearer token
 * and may add a License-Scope header. The login client sets only the proxy, so the caller supplies
 * the base address and headers, as TokenClient does.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    internal sealed class AuthenticatedHttpClient : HttpClient
    {
        internal const string HeaderMediaTypeJson = "application/json";

        public AuthenticatedHttpClient(IWebProxy proxy, string baseUrl, string accessToken, int licenseScopeId)
            : base(new HttpClientHandler() {Proxy = proxy})
        {
            BaseAddress = new System.Uri(baseUrl);
            DefaultRequestHeaders.Accept.Clear();
            DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HeaderMediaTypeJson));
            DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            if (licenseScopeId > 0) // Scope 0 is default and should not be set
            {
                const string headerName = "License-Scope";
                // The en-US culture keeps the header a plain decimal number whatever the machine's
                // culture is, so a scope id of 7 is sent as "7".
                DefaultRequestHeaders.Add(headerName, System.Convert.ToString(licenseScopeId, CultureInfo.CreateSpecificCulture("en-US")));
            }
        }
    }

    internal class LoginHttpClient : HttpClient
    {
        public LoginHttpClient(IWebProxy proxy)
            : base(new HttpClientHandler() { Proxy = proxy })
        {
            // Base address has to be set manually if needed
        }
    }
}
