// Stand-in for the data that the login service and the data service keep: read from the data file
// at start, then held and changed in memory.
using System.Collections.Concurrent;
using IXVANOR.Mapping.Tool.DataContracts;
using IXVANOR.Mapping.Tool.DataContracts.FileHandling;
using IXVANOR.Mapping.Tool.DataContracts.Models;

namespace StubServer;

public class StubData
{
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public Dictionary<string, string> Users { get; set; }
    public List<string> Modules { get; set; }
    public List<ToolRecord> Tools { get; set; }
    public Dictionary<string, List<ToolState>> States { get; set; }
    public List<Machine> Machines { get; set; }
    public Dictionary<string, List<AssetFile>> Assets { get; set; }
    public List<ToolList> Lists { get; set; }
    public SystemInfo System { get; set; }

    /// <summary>Issued access tokens with their user and expiry.</summary>
    public ConcurrentDictionary<string, (string User, DateTime Expires)> Tokens { get; } = new();

    /// <summary>Open licence scopes with the time of their last heartbeat.</summary>
    public ConcurrentDictionary<int, DateTime> OpenScopes { get; } = new();

    public int LastScopeId;
}

public record ToolRecord(DateTime Changed, Tool Tool);

public record AssetFile(SolidConverterFileInfo Info, string Content);
