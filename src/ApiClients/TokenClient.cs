/*
 * Requests OAuth 2.0 tokens with the resource owner password grant. The constructor points a
 * LoginHttpClient at the token endpoint, asks for JSON and authenticates the client with Basic
 * credentials. RequestResourceOwnerPasswordAsync builds the form fields, Merge adds any extra
 * fields, and RequestAsync posts them form-encoded and wraps the outcome in a TokenResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    internal sealed class TokenClient
    {
        internal const string HeaderMediaTypeJson = "application/json";
        private readonly HttpClient _client;

        public TokenClient(string tokenEndpointAddress, string clientId, string clientSecret, System.Net.IWebProxy proxy)
        {
            _client = new LoginHttpClient(proxy)
            {
                BaseAddress = new Uri(tokenEndpointAddress)
            };

            _client.DefaultRequestHeaders.Accept.Clear();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HeaderMediaTypeJson));
            // Client id and secret travel in the Basic header on every request, so the form
            // carries only the user's credentials.
            _client.DefaultRequestHeaders.Authorization = new BasicAuthenticationHeaderValue(clientId, clientSecret);
        }

        public Task<TokenResponse> RequestResourceOwnerPasswordAsync(string userName, string password, string scope = null, object extra = null)
        {
            var form = new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "username", userName },
                { "password", password }
            };

            // An empty or whitespace-only scope is left out of the form entirely rather than sent
            // blank.
            if (!string.IsNullOrWhiteSpace(scope))
            {
                form.Add("scope", scope);
            }

            return RequestAsync(Merge(form, extra));
        }

        private async Task<TokenResponse> RequestAsync(IDictionary<string, string> form)
        {
            // Posting to an empty relative address sends the request to the base address, which is
            // the token endpoint itself.
            HttpResponseMessage webResponse = await _client.PostAsync(string.Empty, new FormUrlEncodedContent(form)).ConfigureAwait(false);

            // Only 200 and 400 responses have their body read; any other status is turned into a
            // TokenResponse from the status code and reason phrase alone.
            if (webResponse.StatusCode != System.Net.HttpStatusCode.OK && webResponse.StatusCode != System.Net.HttpStatusCode.BadRequest)
            {
                return new TokenResponse(webResponse.StatusCode, webResponse.ReasonPhrase);
            }

            string body = await webResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            return new TokenResponse(body);
        }
        
        private static Dictionary<string, string> Merge(Dictionary<string, string> explicitValues, object extra = null)
        {
            Dictionary<string, string> dictionary = explicitValues;
            Dictionary<string, string> extraValues = ObjectToDictionary(extra);
            if (extraValues != null)
            {
                // Explicit fields win on a key clash: an extra field with the key "username" is
                // dropped, while one with a new key is appended.
                dictionary = explicitValues.Concat(extraValues.Where(pair => !explicitValues.ContainsKey(pair.Key)))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            return dictionary;
        }

        private static Dictionary<string, string> ObjectToDictionary(object values)
        {
            if (values == null)
            {
                return null;
            }

            // A ready-made string dictionary is used as it is, without reflection.
            Dictionary<string, string> dictionary = values as Dictionary<string, string>;
            if (dictionary != null)
            {
                return dictionary;
            }

            Dictionary<string, string> propertyValues = new Dictionary<string, string>();
            foreach (PropertyInfo property in values.GetType().GetRuntimeProperties())
            {
                // Properties that are not strings yield null here and are skipped, as are null or
                // empty strings, so an object with Name = "a" and Count = 3 gives only Name.
                string text = property.GetValue(values) as string;
                if (!string.IsNullOrEmpty(text))
                {
                    propertyValues.Add(property.Name, text);
                }
            }

            return propertyValues;
        }
    }
}
