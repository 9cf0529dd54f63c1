using System.Net;
using Newtonsoft.Json.Linq;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    /// <summary>
    /// Answer of the token endpoint: either the OAuth JSON body, or only a status code and reason
    /// when the endpoint answered with neither 200 nor 400.
    /// </summary>
    internal sealed class TokenResponse
    {
        public TokenResponse(HttpStatusCode statusCode, string reason)
        {
            Error = string.Format("{0} {1}", (int)statusCode, reason);
        }

        public TokenResponse(string raw)
        {
            var json = JObject.Parse(raw);
            AccessToken = (string)json["access_token"];
            Error = (string)json["error"];
        }

        public string AccessToken { get; }

        public string Error { get; }

        public bool IsError
        {
            get { return Error != null || string.IsNullOrEmpty(AccessToken); }
        }
    }
}
