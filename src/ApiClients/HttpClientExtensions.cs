/*
 * Adds PATCH support to HttpClient by building the request message with a custom HttpMethod. It
 * also offers a JSON variant that wraps a value in ObjectContent with a JsonMediaTypeFormatter and
 * sends it through the same path.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    internal static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PatchAsync(this HttpClient client, Uri requestUri, HttpContent content)
        {
            var requestMessage = new HttpRequestMessage
                                     {
                                         Method = new HttpMethod("PATCH"),
                                         RequestUri = requestUri,
                                         Content = content
                                     };
            // The request message is built here and passed to SendAsync; callers receive only the
            // response task.
            return client.SendAsync(requestMessage);
        }

        public static Task<HttpResponseMessage> PatchAsJsonAsync<T>(this HttpClient client, Uri requestUri, T value)
        {
            return client.PatchAsync(
                requestUri,
                new ObjectContent(typeof(T), value, new System.Net.Http.Formatting.JsonMediaTypeFormatter()));
        }
    }
}
