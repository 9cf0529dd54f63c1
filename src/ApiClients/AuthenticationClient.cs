/*
 * Signs in with the OAuth password grant and keeps the access token from the answer.
 * GetDataServiceUrl reads the data service address from that token, and GetClient puts the token
 * and the licence scope id into a new AuthenticatedHttpClient. Login must run first, on its own or
 * through GetClient with doLogin true, since the token stays null until then. The scope id is 0
 * until SetLicenseScopeId sets it.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Text;
using Newtonsoft.Json.Linq;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    /// <summary>
    /// Logs in at the login service with the password grant and hands out HTTP clients for the data
    /// service that carry the current token and the licence scope.
    /// </summary>
    internal class AuthenticationClient
    {
        private readonly string _loginServiceAddress;
        private readonly string _username;
        private readonly string _password;
        private readonly IWebProxy _proxy;
        private string _accessToken;
        private int _licenseScopeId;

        public AuthenticationClient(string loginServiceAddress, string username, string password, IWebProxy proxy)
        {
            _loginServiceAddress = loginServiceAddress;
            _username = username;
            _password = password;
            _proxy = proxy;
        }

        public void Login()
        {
            var tokenClient = new TokenClient($"{_loginServiceAddress}/connect/token",
                ClientCredentials.ClientId, ClientCredentials.SharedSecret, _proxy);
            // Blocks the calling thread until the token endpoint answers.
            var response = tokenClient.RequestResourceOwnerPasswordAsync(_username, _password).GetAwaiter().GetResult();
            if (response.IsError)
            {
                // When a login fails, any earlier token is kept.
                throw new AuthenticationException(response.Error);
            }
            _accessToken = response.AccessToken;
        }

        /// <summary>
        /// Reads the data_service claim from the payload of the access token.
        /// </summary>
        public string GetDataServiceUrl()
        {
            // Takes the middle of the three dot-separated parts and turns the URL-safe '-' and '_'
            // back into '+' and '/'.
            var payload = _accessToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops the '=' padding, so it is restored to a multiple of four: a
            // 10-character payload gets (4 - 2) % 4 = 2 signs, and a 12-character one gets (4 - 0)
            // % 4 = 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            // A token without this claim gives null.
            return (string)claims["data_service"];
        }

        public AuthenticatedHttpClient GetClient(string dataServiceAddress, bool doLogin)
        {
            if (doLogin)
            {
                Login();
            }
            return new AuthenticatedHttpClient(_proxy, dataServiceAddress, _accessToken, _licenseScopeId);
        }

        public void SetLicenseScopeId(int licenseScopeId)
        {
            _licenseScopeId = licenseScopeId;
        }
    }
}
