// Stand-in for the maker's data contracts IXVANOR.Mapping.Tool.DataContracts: the types and
// members that the library reads, and the tool id of a list entry.
using System;
using System.Collections.Generic;
using IXVANOR.Mapping.Tool.DataContracts.FileHandling;
using IXVANOR.Mapping.Tool.DataContracts.Filters;

namespace IXVANOR.Mapping.Tool.DataContracts
{
    public class Tool
    {
        public string Id { get; set; }
        public string ClassId { get; set; }
        public string GroupId { get; set; }
        public string ToolType { get; set; }
        public string UnitOfMeasure { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
    }

    public class Parameter
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public int MaxLength { get; set; }
        public int MaxPrecision { get; set; }
        public string UnitName { get; set; }
        public List<ParameterValue> Values { get; set; } = new List<ParameterValue>();
    }

    public class ParameterValue
    {
        public int Index { get; set; }
        public string Value { get; set; }
        public string KeyValue1 { get; set; }
        public string KeyValue2 { get; set; }
        public string KeyValue3 { get; set; }
    }
}

namespace IXVANOR.Mapping.Tool.DataContracts.Filters
{
    public enum CompareExpression
    {
        Equal,
        NotEqual,
        Greater,
        NotLessThan,
        Less,
        NotGreaterThan
    }

    /// <summary>
    /// Compares a parameter's values with Value, as numbers or as text by ValueType.
    /// </summary>
    public class ParameterFilter
    {
        public string Id { get; set; }
        public CompareExpression CompareExpression { get; set; }
        public string Value { get; set; }
        public Type ValueType { get; set; } = typeof(string);
    }
}

namespace IXVANOR.Mapping.Tool.DataContracts.Requests
{
    public class RequestFilter
    {
        public string ClassId { get; set; }
        public List<string> ParameterIds { get; set; } = new List<string>();
        public List<ParameterFilter> ParameterFilters { get; set; }
        public DateTime? ChangedSince { get; set; }
        public CompareExpression? ChangedSinceComparer { get; set; }
    }
}

namespace IXVANOR.Mapping.Tool.DataContracts.FileHandling
{
    public enum MappingFileType
    {
        Model,
        Drawing,
        Image
    }

    public class SolidConverterFileInfo
    {
        public string FileName { get; set; }
        public MappingFileType FileType { get; set; }
        public string MediaType { get; set; }
        public DateTime LastModified { get; set; }
    }
}

namespace IXVANOR.Mapping.Tool.DataContracts.Models
{
    public class SystemInfo
    {
        public string UserId { get; set; }
        public string Language { get; set; }
        public string DataLanguage { get; set; }
        public string ConnectionString { get; set; }
        public string ProviderName { get; set; }
        public string DataSource { get; set; }
        public string InitialCatalog { get; set; }
        public string Hotfix { get; set; }
        public string HotfixVersion { get; set; }
        public string FileVersion { get; set; }
        public string CadDestination { get; set; }
        public DateTime FileCreationTimeUtc { get; set; }
        public string ServerUrl { get; set; }
    }

    public class Machine
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ToolState
    {
        public string Id { get; set; }
        public int StateNumber { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
    }

    public class SimpleToolList
    {
        public string Id { get; set; }
        public string NcProgramId { get; set; }
        public string WorkpieceDescription { get; set; }
        public string MaterialId { get; set; }
        public string MachineId { get; set; }
    }

    public class ToolList : SimpleToolList
    {
        public string WorkPlan { get; set; }
        public string WorkProcess { get; set; }
        public string MachineGroupId { get; set; }
        public string Fixture { get; set; }
        public string Note { get; set; }
        public int? PrimaryStateId { get; set; }
        public int? SecondaryStateId { get; set; }
        public string WorkpieceClassId { get; set; }
        public string UserName { get; set; }
        public List<ToolListEntry> ToolListEntries { get; set; } = new List<ToolListEntry>();
    }

    [Flags]
    public enum ToolListEntryTypeFlags
    {
        None = 0,
        Tool = 1,
        Holder = 2,
        Accessory = 4
    }

    public class ToolListEntry
    {
        public int EntryId { get; set; }
        public ToolListEntryTypeFlags Type { get; set; }
        public string ToolId { get; set; }
        public int ToolNumber { get; set; }
        public int DuploNumber { get; set; }
        public List<ToolListEntryOffsetRegister> OffsetRegisters { get; set; }
    }

    public class ToolListEntryOffsetRegister
    {
        public int LengthOffsetRegister { get; set; }
        public double NominalLength { get; set; }
        public int RadiusOffsetRegister { get; set; }
        public double Radius { get; set; }
        public double CuttingEdgeRadius { get; set; }
        public double Height { get; set; }
    }

    public class MappedToolList
    {
        public string Id { get; set; }
        public string ClassId { get; set; }
        public string GroupId { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
    }
}
