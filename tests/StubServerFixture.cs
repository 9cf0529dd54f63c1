using System;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVANOR.Cam.DataService.ValteRia.ApiClients;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StubServer;

namespace IXVANOR.Cam.DataService.ValteRia.Tests
{
    /// <summary>
    /// The stand-in server, started in the test process on a free loopback port.
    /// </summary>
    public sealed class StubServerFixture : IDisposable
    {
        public const string Module = "CamInterface";

        private readonly WebApplication _app;

        public StubServerFixture() : this(3600)
        { }

        internal StubServerFixture(double tokenLifetimeSeconds)
        {
            _app = Program.Build("--urls=http://127.0.0.1:0", $"--TokenLifetimeSeconds={tokenLifetimeSeconds}");
            _app.Start();
            Address = _app.Urls.First();
        }

        public string Address { get; }

        public StubData Data => _app.Services.GetRequiredService<StubData>();

        /// <summary>
        /// Logs in and builds CamApiClient exactly as DoConnect joins them, behind the licence check.
        /// </summary>
        internal CamApiClient CreateCamApiClient()
        {
            var authenticationClient = new AuthenticationClient(Address, "cam", "cam-password", null);
            authenticationClient.Login();
            var dataServiceAddress = authenticationClient.GetDataServiceUrl();
            return new CamApiClient(doLogin => authenticationClient.GetClient(dataServiceAddress, doLogin),
                dataServiceAddress, Module);
        }

        /// <summary>
        /// A client as a host builds it, with the API client handed in place of Connect.
        /// </summary>
        internal CamDataServiceClient CreateClientBehindLicence(bool debugMode = false)
        {
            var client = new CamDataServiceClient(Address, null, Module, "cam", "cam-password", null, debugMode);
            Set(client, "_camApiClient", CreateCamApiClient());
            Set(client, "_isInitialized", true);
            Set(client, "_isConnected", true);
            return client;
        }

        /// <summary>
        /// Writes an empty host assembly with the given config beside it and gives its path.
        /// </summary>
        internal static string WriteHostConfig(string config)
        {
            var assembly = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Host.dll");
            File.WriteAllText(assembly, "");
            File.WriteAllText(assembly + ".config", config);
            return assembly;
        }

        private static void Set(CamDataServiceClient client, string field, object value)
        {
            typeof(CamDataServiceClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, value);
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
        }
    }
}
