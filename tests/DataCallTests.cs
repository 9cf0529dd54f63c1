using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using IXVANOR.Cam.DataService.Contracts;
using IXVANOR.Mapping.Tool.DataContracts.FileHandling;
using IXVANOR.Mapping.Tool.DataContracts.Filters;
using IXVANOR.Mapping.Tool.DataContracts.Models;
using IXVANOR.Mapping.Tool.DataContracts.Requests;
using Xunit;

namespace IXVANOR.Cam.DataService.ValteRia.Tests
{
    /// <summary>
    /// The data calls that only read, against the data file of the stand-in server.
    /// </summary>
    public class DataCallTests : IClassFixture<StubServerFixture>
    {
        private readonly CamDataServiceClient _client;

        public DataCallTests(StubServerFixture server)
        {
            // xUnit creates the class anew for every test, so each test logs in with a fresh
            // client while the server and its data stay shared.
            _client = server.CreateClientBehindLicence();
        }

        [Fact]
        public void IsToolAvailable()
        {
            Assert.True(_client.IsToolAvailable("T100"));
            Assert.False(_client.IsToolAvailable("T999"));

            // From a UI thread, whose context can run nothing posted to it while the call blocks it.
            var available = false;
            // The thread's context drops every posted callback. A continuation the client awaited
            // on the caller's context would never run, and the thread would hang.
            var uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedThreadContext());
                available = _client.IsToolAvailable("T100");
            }) { IsBackground = true };
            uiThread.Start();
            // The 30-second join turns such a hang into a failed assertion instead of a run that
            // never ends.
            Assert.True(uiThread.Join(TimeSpan.FromSeconds(30)), "the blocking call hung on the caller's context");
            Assert.True(available);
        }

        private sealed class BlockedThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Discards the callback instead of queueing it, standing for a UI thread that is busy
            /// in the blocking call.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            { }
        }

        [Fact]
        public void GetTool_AndAnUnknownToolIsAValidationError()
        {
            var tool = _client.GetTool("T100");
            Assert.Equal("DRILL", tool.ClassId);
            Assert.Equal("8.5", tool.Parameters.Single(p => p.Id == "Diameter").Values[0].Value);

            // An unknown tool id is expected as ValidationException whose message names the id.
            var exception = Assert.Throws<ValidationException>(() => _client.GetTool("T999"));
            Assert.Contains("T999", exception.Message);
        }

        [Fact]
        public void GetTools_FiltersByClassParametersChangeTimeAndParameterIds()
        {
            // Ids runs a filter through GetTools and keeps the ids in returned order. Filter
            // builds one parameter condition with the type its value is compared as.
            string[] Ids(RequestFilter filter) => _client.GetTools(filter).Select(t => t.Id).ToArray();
            ParameterFilter Filter(string id, CompareExpression sign, string value, Type type) =>
                new ParameterFilter { Id = id, CompareExpression = sign, Value = value, ValueType = type };

            Assert.Equal(new[] { "T100", "T200" }, Ids(new RequestFilter { ClassId = "DRILL" }));
            // Diameter is compared as a double: T100 with 8.5 is below 10, so it alone is
            // returned.
            Assert.Equal(new[] { "T100" }, Ids(new RequestFilter
            {
                ParameterFilters = new List<ParameterFilter> { Filter("Diameter", CompareExpression.Less, "10", typeof(double)) }
            }));
            // Class and parameter filters combine: of the two drills only T200 has a material
            // other than HSS.
            Assert.Equal(new[] { "T200" }, Ids(new RequestFilter
            {
                ClassId = "DRILL",
                ParameterFilters = new List<ParameterFilter> { Filter("Material", CompareExpression.NotEqual, "HSS", typeof(string)) }
            }));
            // With the Less comparer, ChangedSince keeps tools changed before the given time,
            // which only T100 was.
            Assert.Equal(new[] { "T100" }, Ids(new RequestFilter
            {
                ChangedSince = new DateTime(2026, 6, 15, 12, 30, 0, DateTimeKind.Utc),
                ChangedSinceComparer = CompareExpression.Less
            }));

            // ParameterIds trims the returned tool to the named parameters, so the one MILL tool
            // comes back with Flutes alone.
            var tools = _client.GetTools(new RequestFilter { ClassId = "MILL", ParameterIds = new List<string> { "Flutes" } });
            Assert.Equal("Flutes", tools.Single().Parameters.Single().Id);
        }

        [Fact]
        public void GetFileInfos()
        {
            var fileInfos = _client.GetFileInfos("A1");
            Assert.Equal(new[] { MappingFileType.Model, MappingFileType.Drawing, MappingFileType.Image }, fileInfos.Select(f => f.FileType));
            Assert.Equal("T100.stp", fileInfos[0].FileName);
        }

        [Fact]
        public void GetFilePackage_IsAZipOfTheAssetsFilesOfTheType()
        {
            // With a file type, the zip holds just the Drawing file under its file name. Without
            // one, it holds all three of the asset's files.
            using (var zip = new ZipArchive(_client.GetFilePackage("A1", MappingFileType.Drawing)))
            {
                var entry = zip.Entries.Single();
                Assert.Equal("T100.dxf", entry.FullName);
                Assert.Equal("0 SECTION drill T100", new StreamReader(entry.Open()).ReadToEnd());
            }
            using (var zip = new ZipArchive(_client.GetFilePackage("A1")))
            {
                Assert.Equal(3, zip.Entries.Count);
            }
        }

        [Fact]
        public void GetToolLists_FiltersByEachGivenValue()
        {
            string[] Ids(List<SimpleToolList> lists) => lists.Select(l => l.Id).ToArray();

            // Each named argument narrows the result: STEEL gives L1 and L3, and adding M2 leaves
            // L3. Descriptions are matched both with a leading '*' and with braces.
            Assert.Equal(new[] { "L1", "L3" }, Ids(_client.GetToolLists(materialId: "STEEL")));
            Assert.Equal(new[] { "L3" }, Ids(_client.GetToolLists(materialId: "STEEL", machineId: "M2")));
            Assert.Equal(new[] { "L2" }, Ids(_client.GetToolLists(ncProgramId: "NC-4712")));
            Assert.Equal(new[] { "L1", "L3" }, Ids(_client.GetToolLists(workpieceDescription: "*W42E")));
            Assert.Equal(new[] { "L2" }, Ids(_client.GetToolLists(workpieceDescription: "Shaft {4340}")));
            Assert.Equal("M1", _client.GetToolLists(toolListId: "L1").Single().MachineId);
        }

        [Fact]
        public void ListExists()
        {
            Assert.True(_client.ListExists("L1"));
            Assert.False(_client.ListExists("L9"));
        }

        [Fact]
        public void GetToolList()
        {
            var toolList = _client.GetToolList("L1");
            Assert.Equal("NC-4711", toolList.NcProgramId);
            Assert.Equal(3, toolList.ToolListEntries.Count);
            Assert.Equal(120.5, toolList.ToolListEntries[0].OffsetRegisters.Single().NominalLength);
        }

        [Fact]
        public void GetMappedToolList_HoldsTheListsValuesAsParameters()
        {
            var mapped = _client.GetMappedToolList("L1");
            Assert.Equal("L1", mapped.Id);
            // The mapped list carries the list's own fields, such as its workpiece description, as
            // parameters keyed by field name.
            Assert.Equal("Housing W42E", mapped.Parameters.Single(p => p.Id == "WorkpieceDescription").Values.Single().Value);
        }

        [Fact]
        public void GetToolMergedWithListMapping_MergesTheEntryIntoItsTool()
        {
            // Entry 2 of L1 is expected to resolve to T300. The merged tool carries Diameter,
            // ToolNumber and Radius as parameters with one value each.
            var tool = _client.GetToolMergedWithListMapping("L1", 2);
            string Value(string id) => tool.Parameters.Single(p => p.Id == id).Values.Single().Value;

            Assert.Equal("T300", tool.Id);
            Assert.Equal("10", Value("Diameter"));
            Assert.Equal("2", Value("ToolNumber"));
            Assert.Equal("5", Value("Radius"));
        }

        [Fact]
        public void GetSystemData_NamesTheTokensUser()
        {
            Assert.Equal("cam", _client.GetSystemData().UserId);
        }

        [Fact]
        public void GetMachines()
        {
            Assert.Equal(new[] { "M1", "M2" }, _client.GetMachines().Select(m => m.Id));
        }

        [Fact]
        public void GetToolStates()
        {
            Assert.Equal(new[] { 1, 2 }, _client.GetToolStates("T100").Select(s => s.StateNumber));
        }
    }

    /// <summary>
    /// Calls that change the stand-in's data, or need a server of their own.
    /// </summary>
    public class TransferAndSessionTests : IClassFixture<StubServerFixture>
    {
        private readonly StubServerFixture _server;

        public TransferAndSessionTests(StubServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void TransferList_CreatesReplacesAndMerges()
        {
            var client = _server.CreateClientBehindLicence();
            var toolList = new ToolList
            {
                Id = "L7", Note = "created", MachineId = "M1",
                ToolListEntries = new List<ToolListEntry>
                {
                    new ToolListEntry { EntryId = 1, Type = ToolListEntryTypeFlags.Tool, ToolId = "T100", ToolNumber = 1 },
                    new ToolListEntry { EntryId = 2, Type = ToolListEntryTypeFlags.Holder, ToolId = "T100", ToolNumber = 1 }
                }
            };
            // True as second argument creates or replaces the whole list; L7 starts with a tool
            // entry and a holder entry on M1.
            Assert.True(client.TransferList(toolList, true, null));

            var change = new ToolList
            {
                Id = "L7", Note = "merged",
                ToolListEntries = new List<ToolListEntry>
                {
                    new ToolListEntry { EntryId = 1, Type = ToolListEntryTypeFlags.Tool, ToolId = "T200", ToolNumber = 4 }
                }
            };
            // False merges with Holder as third argument: the note is replaced, M1 stays since the
            // change gives no machine, and only entry 1 with T200 remains.
            Assert.True(client.TransferList(change, false, ToolListEntryTypeFlags.Holder));

            var stored = client.GetToolList("L7");
            Assert.Equal("merged", stored.Note);
            Assert.Equal("M1", stored.MachineId);
            Assert.Equal("T200", stored.ToolListEntries.Single().ToolId);

            // Replacing with the same change drops the machine, since a replace takes the list as
            // given.
            Assert.True(client.TransferList(change, true, null));
            Assert.Null(client.GetToolList("L7").MachineId);

            Assert.Throws<ValidationException>(() => client.TransferList(new ToolList(), true, null));
        }

        [Fact]
        public void DebugMode_LogsWhatIsReceived()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // Removed in finally so the shared Trace listeners stop writing into this buffer even
            // when the call throws.
            Trace.Listeners.Add(listener);
            try
            {
                _server.CreateClientBehindLicence(debugMode: true).GetTool("T100");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // The debug log is expected to show the tool's header fields joined by ' / ' and each
            // parameter value with its index.
            Assert.Contains("T100 / DRILL / G1 / Twist drill / mm", log.ToString());
            Assert.Contains("[0] 8.5 (KeyVal:", log.ToString());
        }

        [Fact]
        public void ExpiredToken_IsRenewedByANewLogin()
        {
            // A server of its own with one-second tokens, so the token count below is not touched
            // by other tests.
            using (var server = new StubServerFixture(tokenLifetimeSeconds: 1))
            {
                var client = server.CreateClientBehindLicence();
                Assert.Equal(2, client.GetMachines().Count);
                Thread.Sleep(1500);
                Assert.Equal(2, client.GetMachines().Count);
                // Two tokens: the first login's and the one issued when the expired token was
                // renewed.
                Assert.Equal(2, server.Data.Tokens.Count);
            }
        }
    }
}
