/*
 * Builds the data service's REST routes and sends every request through PerformActionWithRetry
 * from ApiClientBase, which gives the lambda an HttpClient; ReadResponse then turns the answer
 * into the result. All URLs start with the data service address followed by /api. The mapped reads
 * (one tool, the tool query, the mapped list and the merged list entry) go under Mapping/{module},
 * and the other calls go directly under /api. Each id placed in a path or query string is
 * URL-encoded first. Both list transfers use the same Lists URL, with PUT to create or replace and
 * PATCH to merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using IXVANOR.Mapping.Tool.DataContracts;
using IXVANOR.Mapping.Tool.DataContracts.FileHandling;
using IXVANOR.Mapping.Tool.DataContracts.Models;
using IXVANOR.Mapping.Tool.DataContracts.Requests;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    /// <summary>
    /// Talks to the tool, list, file, machine and system endpoints under the data service address
    /// given at construction. Mapped data is read through the routes of the interface module.
    /// </summary>
    internal class CamApiClient : ApiClientBase
    {
        private readonly string _dataServiceAddress;
        /// <summary>
        /// Encoded once here, so the module name stays a single path segment; for example, "A/B"
        /// becomes "A%2fB".
        /// </summary>
        private readonly string _mappingRoute;

        public CamApiClient(Func<bool, HttpClient> getAuthenticatedClientFunc, string dataServiceAddress, string interfaceModule)
            : base(getAuthenticatedClientFunc)
        {
            _dataServiceAddress = dataServiceAddress;
            // Note that there is no "api/" here: callers add it before this route.
            _mappingRoute = $"Mapping/{HttpUtility.UrlEncode(interfaceModule)}";
        }

        public async Task<bool> IsToolAvailableAsync(string toolId)
        {
            // Availability and the tool states use the plain Tools route, while GetToolAsync reads
            // the tool through the interface module's mapping.
            return await GetAsync<bool>($"Tools/{HttpUtility.UrlEncode(toolId)}/available");
        }

        public async Task<Tool> GetToolAsync(string toolId)
        {
            return await GetAsync<Tool>($"{_mappingRoute}/Tools/{HttpUtility.UrlEncode(toolId)}");
        }

        public async Task<List<Tool>> QueryToolsAsync(RequestFilter requestFilter)
        {
            return await PerformActionWithRetry(async (client) =>
            {
                // The filter travels as a JSON body, not in the query string.
                var url = new Uri($"{_dataServiceAddress}/api/{_mappingRoute}/Tools/query");
                var response = await client.PostAsJsonAsync(url, requestFilter);
                return await ReadResponse<List<Tool>>(response, url);
            });
        }

        public async Task<List<ToolState>> GetToolStatesAsync(string toolId)
        {
            return await GetAsync<List<ToolState>>($"Tools/{HttpUtility.UrlEncode(toolId)}/states");
        }

        public async Task<List<SolidConverterFileInfo>> GetFileInfosAsync(string assetId)
        {
            return await GetAsync<List<SolidConverterFileInfo>>($"Assets/{HttpUtility.UrlEncode(assetId)}/files");
        }

        public async Task<Stream> GetFilePackageAsync(string assetId, MappingFileType? fileTypeFilter)
        {
            var route = $"Assets/{HttpUtility.UrlEncode(assetId)}/package";
            // The enum goes by name, for example "?fileType=Drawing"; with no filter, the query
            // string is left out entirely.
            if (fileTypeFilter.HasValue)
            {
                route += $"?fileType={fileTypeFilter.Value}";
            }

            var bytes = await PerformActionWithRetry(async (client) =>
            {
                var url = new Uri($"{_dataServiceAddress}/api/{route}");
                var response = await client.GetAsync(url);
                // The untyped ReadResponse returns the raw bytes, so the whole package is held in
                // memory before it is wrapped.
                return await ReadResponse(response, url);
            });
            // The stream sits over the byte array and starts at position 0.
            return new MemoryStream(bytes);
        }

        public async Task<List<SimpleToolList>> GetListsAsync(string materialId, string machineId, string ncProgramId,
            string workpieceDescription, string toolListId)
        {
            // All five parameters are always sent. A null id gives null from UrlEncode and so an
            // empty value, for example "materialId=&machineId=M1&...".
            return await GetAsync<List<SimpleToolList>>(
                $"Lists?materialId={HttpUtility.UrlEncode(materialId)}&machineId={HttpUtility.UrlEncode(machineId)}" +
                $"&ncProgramId={HttpUtility.UrlEncode(ncProgramId)}" +
                $"&workpieceDescription={HttpUtility.UrlEncode(workpieceDescription)}&toolListId={HttpUtility.UrlEncode(toolListId)}");
        }

        public async Task<bool> ListExistsAsync(string toolListId)
        {
            return await GetAsync<bool>($"Lists/{HttpUtility.UrlEncode(toolListId)}/exists");
        }

        public async Task<ToolList> GetListAsync(string toolListId)
        {
            return await GetAsync<ToolList>($"Lists/{HttpUtility.UrlEncode(toolListId)}");
        }

        public async Task<MappedToolList> GetMappedListAsync(string toolListId)
        {
            return await GetAsync<MappedToolList>($"{_mappingRoute}/Lists/{HttpUtility.UrlEncode(toolListId)}");
        }

        public async Task<Tool> GetToolMergedWithListMappingAsync(string toolListId, int listPosition)
        {
            // The list position is an int and goes into the path as it is, for example
            // "Lists/L1/3".
            return await GetAsync<Tool>($"{_mappingRoute}/Lists/{HttpUtility.UrlEncode(toolListId)}/{listPosition}");
        }

        /// <summary>
        /// Creates the list, or replaces the stored list with the same id.
        /// </summary>
        public async Task<bool> CreateOrReplaceListAsync(ToolList toolList, ToolListEntryTypeFlags? deleteExistingEntries)
        {
            return await PerformActionWithRetry(async (client) =>
            {
                // The URL is built inside the lambda, so each attempt builds its own.
                var url = GetListTransferUrl(deleteExistingEntries);
                var response = await client.PutAsJsonAsync(url, toolList);
                return await ReadResponse<bool>(response, url);
            });
        }

        /// <summary>
        /// Merges the list into the stored list with the same id.
        /// </summary>
        public async Task<bool> MergeListAsync(ToolList toolList, ToolListEntryTypeFlags? deleteExistingEntries)
        {
            // This uses the same URL and body as CreateOrReplaceListAsync; only the PATCH verb
            // tells the two apart.
            return await PerformActionWithRetry(async (client) =>
            {
                var url = GetListTransferUrl(deleteExistingEntries);
                var response = await client.PatchAsJsonAsync(url, toolList);
                return await ReadResponse<bool>(response, url);
            });
        }

        public async Task<SystemInfo> GetSystemDataAsync()
        {
            return await GetAsync<SystemInfo>("System/Info");
        }

        public async Task<List<Machine>> GetMachinesAsync()
        {
            return await GetAsync<List<Machine>>("Machines");
        }

        /// <summary>
        /// The flags' name list is encoded, so "Tool, Holder" is sent as "Tool%2c+Holder". A null
        /// argument gives an empty value after the '='.
        /// </summary>
        private Uri GetListTransferUrl(ToolListEntryTypeFlags? deleteExistingEntries)
        {
            // The entry types go by name, for example "Tool, Holder"; without them nothing is deleted.
            return new Uri($"{_dataServiceAddress}/api/Lists?deleteExistingEntries={HttpUtility.UrlEncode(deleteExistingEntries?.ToString())}");
        }

        /// <summary>
        /// The route is placed after "/api/" as it is, so it must already contain its encoded
        /// pieces and any query string.
        /// </summary>
        private async Task<TResult> GetAsync<TResult>(string route)
        {
            return await PerformActionWithRetry(async (client) =>
            {
                var url = new Uri($"{_dataServiceAddress}/api/{route}");
                var response = await client.GetAsync(url);
                return await ReadResponse<TResult>(response, url);
            });
        }
    }
}
