// Stand-in for the host's contract assembly IXVANOR.Cam.DataService.Contracts: only the members
// that the library uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IXVANOR.Mapping.Tool.DataContracts;
using IXVANOR.Mapping.Tool.DataContracts.FileHandling;
using IXVANOR.Mapping.Tool.DataContracts.Models;
using IXVANOR.Mapping.Tool.DataContracts.Requests;

namespace IXVANOR.Cam.DataService.Contracts
{
    /// <summary>
    /// What the CAM host calls on a data service client.
    /// </summary>
    public interface ICamDataService
    {
        bool IsConnected { get; }
        void Connect();
        bool IsToolAvailable(string toolId);
        Task<bool> IsToolAvailableAsync(string toolId);
        Tool GetTool(string toolId);
        Task<Tool> GetToolAsync(string toolId);
        Stream GetFilePackage(string assetId, MappingFileType? fileTypeFilter);
        Task<Stream> GetFilePackageAsync(string assetId, MappingFileType? fileTypeFilter);
        List<SolidConverterFileInfo> GetFileInfos(string assetId);
        Task<List<SolidConverterFileInfo>> GetFileInfosAsync(string assetId);
        List<Tool> GetTools(RequestFilter requestFilter);
        Task<List<Tool>> GetToolsAsync(RequestFilter requestFilter);
        MappedToolList GetMappedToolList(string toolListId);
        Task<MappedToolList> GetMappedToolListAsync(string toolListId);
        Tool GetToolMergedWithListMapping(string toolListId, int listPosition);
        Task<Tool> GetToolMergedWithListMappingAsync(string toolListId, int listPosition);
        bool ListExists(string toolListId);
        Task<bool> ListExistsAsync(string toolListId);
        ToolList GetToolList(string toolListId);
        Task<ToolList> GetToolListAsync(string toolListId);
        List<SimpleToolList> GetToolLists(string materialId, string machineId, string ncProgramId,
            string workpieceDescription, string toolListId);
        Task<List<SimpleToolList>> GetToolListsAsync(string materialId, string machineId, string ncProgramId,
            string workpieceDescription, string toolListId);
        bool TransferList(ToolList toolList, bool deleteExistingList, ToolListEntryTypeFlags? deleteExistingEntries);
        Task<bool> TransferListAsync(ToolList toolList, bool deleteExistingList, ToolListEntryTypeFlags? deleteExistingEntries);
        SystemInfo GetSystemData();
        Task<SystemInfo> GetSystemDataAsync();
        List<Machine> GetMachines();
        Task<List<Machine>> GetMachinesAsync();
        List<ToolState> GetToolStates(string toolId);
        Task<List<ToolState>> GetToolStatesAsync(string toolId);
    }

    public class InitializationException : Exception
    {
        public InitializationException(string message) : base(message)
        { }
    }

    /// <summary>
    /// The messages that a data service sends with a 400 answer.
    /// </summary>
    public class ValidationResult
    {
        public List<string> Messages { get; set; } = new List<string>();
    }

    public class ValidationException : Exception
    {
        public ValidationException(ValidationResult validationResult)
            : base(string.Join("; ", validationResult.Messages))
        {
            ValidationResult = validationResult;
        }

        public ValidationResult ValidationResult { get; }
    }
}
