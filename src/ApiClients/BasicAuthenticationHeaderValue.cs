/*
 * Builds an HTTP Basic authorization header by joining user name and password with a colon,
 * encoding that text as UTF-8 and then encoding the bytes as Base64.
 */
using System;
using System.Net.Http.Headers;
using System.Text;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    internal class BasicAuthenticationHeaderValue : AuthenticationHeaderValue
    {
        public BasicAuthenticationHeaderValue(string userName, string password) 
            : base("Basic", EncodeCredential(userName, password))
        { }

        private static string EncodeCredential(string userName, string password)
        {
            var credential = String.Format("{0}:{1}", userName, password);

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(credential));
        }
    }
}
