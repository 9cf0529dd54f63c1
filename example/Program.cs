// The host's part: builds the client from the library's own config, connects, reads a little and
// disposes the client. Usage: Example <user> <password>
using System;
using System.Diagnostics;
using IXVANOR.Cam.DataService.Contracts;
using IXVANOR.Cam.DataService.ValteRia;

Trace.Listeners.Add(new ConsoleTraceListener());

using var client = new CamDataServiceClient(typeof(CamDataServiceClient).Assembly.Location, args[0], args[1], debugMode: true);
try
{
    client.Connect();
}
catch (InitializationException ex)
{
    Console.WriteLine($"Connect failed: {ex.Message}");
    return 1;
}

client.GetSystemData();
client.GetMachines();
Console.WriteLine($"Tool lists: {client.GetToolLists().Count}");
return 0;
