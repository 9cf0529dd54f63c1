/*
 * Calls the data service's license endpoints over HTTP: one scopes URL takes three verbs, POST to
 * open a scope, PUT for a heartbeat and DELETE to close it, while a POST per module asks for a
 * license grant. Each public method passes its private request method to the base class's
 * PerformActionWithRetry, which supplies the HttpClient, and the base's ReadResponse or
 * CheckResponse handles the reply.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    internal class LicenseApiClient : ApiClientBase
    {
        /// <summary>
        /// Base address that every endpoint path is appended to after a slash, so a trailing slash
        /// here would give a double slash in each URL.
        /// </summary>
        private readonly string _dataServiceAddress;

        public LicenseApiClient(Func<bool, HttpClient> getAuthenticatedClientFunc, string dataServiceAddress)
            : base(getAuthenticatedClientFunc)
        {
            _dataServiceAddress = dataServiceAddress;
        }

        public async Task<LicenseScopeResponse> CreateScopeAsync()
        {
            return await PerformActionWithRetry(async (client) => await OnCreateScopeAsync(client));
        }

        private async Task<LicenseScopeResponse> OnCreateScopeAsync(HttpClient client)
        {
            var url = new Uri($"{_dataServiceAddress}/api/System/Licenses/scopes");
            // The POST is sent with a null body, so only the URL and the client's headers reach
            // the server.
            var response = await client.PostAsync(url, null);
            return await ReadResponse<LicenseScopeResponse>(response, url);
        }

        public async Task CloseScopeAsync()
        {
            await PerformActionWithRetry(async (client) => await OnCloseScopeAsync(client));
        }

        private async Task OnCloseScopeAsync(HttpClient client)
        {
            var url = new Uri($"{_dataServiceAddress}/api/System/Licenses/scopes");
            var response = await client.DeleteAsync(url);
            await CheckResponse(response, url);
        }

        public async Task SendHeartbeatAsync()
        {
            await PerformActionWithRetry(async (client) => await OnSendHeartbeatAsync(client));
        }

        private async Task OnSendHeartbeatAsync(HttpClient client)
        {
            var url = new Uri($"{_dataServiceAddress}/api/System/Licenses/scopes");
            var response = await client.PutAsync(url, null);
            await CheckResponse(response, url);
        }

        public async Task<LicenseGrantResponse> GrantLicenseAsync(string module)
        {
            return await PerformActionWithRetry(async (client) => await OnGrantLicenseAsync(client, module));
        }

        private async Task<LicenseGrantResponse> OnGrantLicenseAsync(HttpClient client, string module)
        {
            // Encoding keeps the module name inside one path segment, for example "a b/c" becomes
            // "a+b%2fc".
            var url = new Uri($"{_dataServiceAddress}/api/System/Licenses/{System.Web.HttpUtility.UrlEncode(module)}");
            var response = await client.PostAsync(url, null);
            return await ReadResponse<LicenseGrantResponse>(response, url);
        }
    }
}
