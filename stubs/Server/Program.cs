// Stand-in for the login service and the data service (with its licence endpoints), which can't
// be had here. One program serves both on loopback: the token endpoint, the licence server, which
// always refuses a grant, and the data endpoints, each answer computed from the data file.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using IXVANOR.Cam.DataService.Contracts;
using IXVANOR.Mapping.Tool.DataContracts;
using IXVANOR.Mapping.Tool.DataContracts.FileHandling;
using IXVANOR.Mapping.Tool.DataContracts.Filters;
using IXVANOR.Mapping.Tool.DataContracts.Models;
using IXVANOR.Mapping.Tool.DataContracts.Requests;
using Newtonsoft.Json;

namespace StubServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server from its settings (appsettings.json, then the arguments, such as
    /// --urls=http://127.0.0.1:0 or --TokenLifetimeSeconds=1).
    /// </summary>
    public static WebApplication Build(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settings = builder.Configuration;
        var data = JsonConvert.DeserializeObject<StubData>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, settings["DataFile"])));
        builder.Services.AddSingleton(data);
        var app = builder.Build();
        var tokenLifetime = TimeSpan.FromSeconds(settings.GetValue<double>("TokenLifetimeSeconds"));

        app.MapPost("/connect/token", (HttpContext ctx) => Login(ctx, data, tokenLifetime));

        // Every data service call needs a token that this server issued and that has not expired.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api"))
            {
                var token = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
                if (!data.Tokens.TryGetValue(token, out var issued) || issued.Expires <= DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Items["user"] = issued.User;
            }
            await next();
        });

        MapLicenses(app, data);
        MapData(app, data);
        return app;
    }

    private static IResult Login(HttpContext ctx, StubData data, TimeSpan tokenLifetime)
    {
        var form = ctx.Request.Form;
        var client = Encoding.UTF8.GetString(Convert.FromBase64String(ctx.Request.Headers.Authorization.ToString().Replace("Basic ", "")));
        if (client != $"{data.ClientId}:{data.ClientSecret}")
            return OAuthError("invalid_client");
        if (form["grant_type"] != "password")
            return OAuthError("unsupported_grant_type");
        var user = (string)form["username"];
        if (!data.Users.TryGetValue(user ?? "", out var password) || password != form["password"])
            return OAuthError("invalid_grant");

        var expires = DateTime.UtcNow + tokenLifetime;
        var payload = JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["sub"] = user,
            ["exp"] = new DateTimeOffset(expires).ToUnixTimeSeconds(),
            ["data_service"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}"
        });
        var token = $"{Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Base64Url(payload)}.{Guid.NewGuid():N}";
        data.Tokens[token] = (user, expires);
        return Json(new { access_token = token, token_type = "Bearer", expires_in = (int)tokenLifetime.TotalSeconds });
    }

    /// <summary>
    /// The licence server: scopes open, renew and close, and every grant is refused.
    /// </summary>
    private static void MapLicenses(WebApplication app, StubData data)
    {
        app.MapPost("/api/System/Licenses/scopes", () =>
        {
            var scopeId = Interlocked.Increment(ref data.LastScopeId);
            data.OpenScopes[scopeId] = DateTime.UtcNow;
            return Json(new { LicenseScopeId = scopeId, AllowedModules = data.Modules });
        });
        app.MapPut("/api/System/Licenses/scopes", (HttpContext ctx) =>
            data.OpenScopes.TryGetValue(Scope(ctx), out var last) && data.OpenScopes.TryUpdate(Scope(ctx), DateTime.UtcNow, last)
                ? Results.Ok() : Invalid($"The licence scope '{Scope(ctx)}' is not open."));
        app.MapDelete("/api/System/Licenses/scopes", (HttpContext ctx) =>
            data.OpenScopes.TryRemove(Scope(ctx), out _) ? Results.Ok() : Invalid($"The licence scope '{Scope(ctx)}' is not open."));
        app.MapPost("/api/System/Licenses/{module}", (string module) => Json(new
        {
            RequestedModule = module,
            Granted = false,
            ErrorReason = data.Modules.Contains(module) ? "NoFreeLicenseAvailable" : "UnknownModule"
        }));
    }

    private static void MapData(WebApplication app, StubData data)
    {
        var api = app.MapGroup("/api");
        api.MapGet("/Tools/{toolId}/available", (string toolId) => Json(FindTool(data, toolId) != null));
        api.MapGet("/Tools/{toolId}/states", (string toolId) =>
            FindTool(data, toolId) == null ? Invalid($"Unknown tool '{toolId}'.") : Json(data.States.GetValueOrDefault(toolId) ?? []));
        api.MapGet("/Assets/{assetId}/files", (string assetId) =>
            data.Assets.TryGetValue(assetId, out var files) ? Json(files.Select(f => f.Info)) : Invalid($"Unknown asset '{assetId}'."));
        api.MapGet("/Assets/{assetId}/package", (string assetId, MappingFileType? fileType) =>
            data.Assets.TryGetValue(assetId, out var files)
                ? Results.Bytes(Zip(files.Where(f => fileType == null || f.Info.FileType == fileType)), "application/zip")
                : Invalid($"Unknown asset '{assetId}'."));
        api.MapGet("/Lists", (string materialId, string machineId, string ncProgramId, string workpieceDescription, string toolListId) =>
            Json(data.Lists.Where(l => Matches(materialId, l.MaterialId) && Matches(machineId, l.MachineId) &&
                    Matches(ncProgramId, l.NcProgramId) && Matches(toolListId, l.Id) &&
                    (workpieceDescription?.StartsWith('*') == true
                        ? (l.WorkpieceDescription ?? "").EndsWith(workpieceDescription.Substring(1))
                        : Matches(workpieceDescription, l.WorkpieceDescription)))
                .Select(l => new SimpleToolList
                {
                    Id = l.Id, NcProgramId = l.NcProgramId, WorkpieceDescription = l.WorkpieceDescription,
                    MaterialId = l.MaterialId, MachineId = l.MachineId
                })));
        api.MapGet("/Lists/{toolListId}/exists", (string toolListId) => Json(FindList(data, toolListId) != null));
        api.MapGet("/Lists/{toolListId}", (string toolListId) =>
            FindList(data, toolListId) is { } list ? Json(list) : Invalid($"Unknown tool list '{toolListId}'."));
        api.MapPut("/Lists", (HttpRequest request, string deleteExistingEntries) => Transfer(request, data, deleteExistingEntries, true));
        api.MapPatch("/Lists", (HttpRequest request, string deleteExistingEntries) => Transfer(request, data, deleteExistingEntries, false));
        api.MapGet("/System/Info", (HttpContext ctx) =>
        {
            var systemInfo = Clone(data.System);
            systemInfo.UserId = (string)ctx.Items["user"];
            systemInfo.ServerUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            return Json(systemInfo);
        });
        api.MapGet("/Machines", () => Json(data.Machines));

        // Mapped data is read through the routes of an interface module that this server knows.
        var mapping = api.MapGroup("/Mapping/{module}").AddEndpointFilter(async (ctx, next) =>
            data.Modules.Contains((string)ctx.HttpContext.Request.RouteValues["module"])
                ? await next(ctx) : Invalid($"Unknown interface module '{ctx.HttpContext.Request.RouteValues["module"]}'."));
        mapping.MapGet("/Tools/{toolId}", (string toolId) =>
            FindTool(data, toolId) is { } tool ? Json(tool) : Invalid($"Unknown tool '{toolId}'."));
        mapping.MapPost("/Tools/query", async (HttpRequest request) => Json(QueryTools(data, await Read<RequestFilter>(request))));
        mapping.MapGet("/Lists/{toolListId}", (string toolListId) =>
        {
            if (FindList(data, toolListId) is not { } list)
                return Invalid($"Unknown tool list '{toolListId}'.");
            var mapped = new MappedToolList { Id = list.Id };
            AddParameters(mapped.Parameters, list, 0);
            return Json(mapped);
        });
        mapping.MapGet("/Lists/{toolListId}/{listPosition:int}", (string toolListId, int listPosition) =>
        {
            var entry = FindList(data, toolListId)?.ToolListEntries.FirstOrDefault(e => e.EntryId == listPosition);
            if (entry == null)
                return Invalid($"Tool list '{toolListId}' has no entry at position {listPosition}.");
            if (FindTool(data, entry.ToolId) is not { } tool)
                return Invalid($"Unknown tool '{entry.ToolId}'.");
            var merged = Clone(tool);
            AddParameters(merged.Parameters, entry, 0);
            var registers = entry.OffsetRegisters ?? [];
            for (var index = 0; index < registers.Count; index++)
                AddParameters(merged.Parameters, registers[index], index);
            return Json(merged);
        });
    }

    private static List<Tool> QueryTools(StubData data, RequestFilter filter)
    {
        var records = data.Tools.Where(t => string.IsNullOrEmpty(filter.ClassId) || t.Tool.ClassId == filter.ClassId);
        foreach (var parameterFilter in filter.ParameterFilters ?? [])
        {
            records = records.Where(t => t.Tool.Parameters.Any(p => p.Id == parameterFilter.Id &&
                p.Values.Any(v => Holds(Compare(v.Value, parameterFilter.Value, parameterFilter.ValueType), parameterFilter.CompareExpression))));
        }
        if (filter.ChangedSince.HasValue)
        {
            records = records.Where(t => Holds(t.Changed.CompareTo(filter.ChangedSince.Value),
                filter.ChangedSinceComparer ?? CompareExpression.NotLessThan));
        }

        var tools = records.Select(t => Clone(t.Tool)).ToList();
        if (filter.ParameterIds?.Count > 0)
            tools.ForEach(t => t.Parameters.RemoveAll(p => !filter.ParameterIds.Contains(p.Id)));
        return tools;
    }

    /// <summary>
    /// Numbers are compared as numbers, anything else as text.
    /// </summary>
    private static int Compare(string value, string filterValue, Type valueType)
    {
        var typeCode = Type.GetTypeCode(valueType);
        if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal)
            return double.Parse(value, CultureInfo.InvariantCulture).CompareTo(double.Parse(filterValue, CultureInfo.InvariantCulture));
        return string.CompareOrdinal(value, filterValue);
    }

    private static bool Holds(int comparison, CompareExpression expression) => expression switch
    {
        CompareExpression.Equal => comparison == 0,
        CompareExpression.NotEqual => comparison != 0,
        CompareExpression.Greater => comparison > 0,
        CompareExpression.NotLessThan => comparison >= 0,
        CompareExpression.Less => comparison < 0,
        CompareExpression.NotGreaterThan => comparison <= 0,
        _ => throw new NotSupportedException()
    };

    /// <summary>
    /// With replace the list is created or replaced, otherwise it is merged into the stored list:
    /// its values that are set, and its entries by entry id. Stored entries of the types in
    /// deleteExistingEntries are deleted first.
    /// </summary>
    private static async Task<IResult> Transfer(HttpRequest request, StubData data, string deleteExistingEntries, bool replace)
    {
        var list = await Read<ToolList>(request);
        if (string.IsNullOrEmpty(list?.Id))
            return Invalid("The tool list has no id.");
        lock (data)
        {
            var stored = FindList(data, list.Id);
            if (stored != null && Enum.TryParse(deleteExistingEntries, out ToolListEntryTypeFlags types))
                stored.ToolListEntries.RemoveAll(e => (e.Type & types) != 0);
            if (stored == null || replace)
            {
                data.Lists.Remove(stored);
                data.Lists.Add(list);
                return Json(true);
            }
            foreach (var property in typeof(ToolList).GetProperties().Where(p => p.Name != nameof(ToolList.ToolListEntries)))
            {
                if (property.GetValue(list) is { } value)
                    property.SetValue(stored, value);
            }
            foreach (var entry in list.ToolListEntries)
            {
                stored.ToolListEntries.RemoveAll(e => e.EntryId == entry.EntryId);
                stored.ToolListEntries.Add(entry);
            }
        }
        return Json(true);
    }

    /// <summary>
    /// Sets a parameter for each plain value of source, named after its property, at the index.
    /// </summary>
    private static void AddParameters(List<Parameter> parameters, object source, int index)
    {
        foreach (var property in source.GetType().GetProperties())
        {
            var value = property.GetValue(source);
            if (value == null || value is System.Collections.IEnumerable and not string)
                continue;
            var parameter = parameters.FirstOrDefault(p => p.Id == property.Name);
            if (parameter == null)
                parameters.Add(parameter = new Parameter { Id = property.Name });
            parameter.Values.RemoveAll(v => v.Index == index);
            parameter.Values.Add(new ParameterValue { Index = index, Value = Convert.ToString(value, CultureInfo.InvariantCulture) });
        }
    }

    private static byte[] Zip(IEnumerable<AssetFile> files)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var file in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(file.Info.FileName).Open());
                writer.Write(file.Content);
            }
        }
        return stream.ToArray();
    }

    private static Tool FindTool(StubData data, string toolId) => data.Tools.FirstOrDefault(t => t.Tool.Id == toolId)?.Tool;

    private static ToolList FindList(StubData data, string toolListId) => data.Lists.FirstOrDefault(l => l.Id == toolListId);

    private static bool Matches(string filter, string value) => string.IsNullOrEmpty(filter) || filter == value;

    private static int Scope(HttpContext ctx) => int.TryParse(ctx.Request.Headers["License-Scope"], out var scopeId) ? scopeId : 0;

    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static T Clone<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

    private static async Task<T> Read<T>(HttpRequest request) =>
        JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync());

    private static IResult Json(object value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");

    private static IResult OAuthError(string error) =>
        Results.Text(JsonConvert.SerializeObject(new { error }), "application/json", statusCode: StatusCodes.Status400BadRequest);

    private static IResult Invalid(string message) => Results.Text(
        JsonConvert.SerializeObject(new ValidationResult { Messages = { message } }), "application/json", statusCode: StatusCodes.Status400BadRequest);
}
