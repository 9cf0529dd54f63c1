using System.IO;
using IXVANOR.Cam.DataService.Contracts;
using Xunit;

namespace IXVANOR.Cam.DataService.ValteRia.Tests
{
    public class ConnectTests : IClassFixture<StubServerFixture>
    {
        private readonly StubServerFixture _server;

        public ConnectTests(StubServerFixture server)
        {
            _server = server;
        }

        [Theory]
        [InlineData("cam", "wrong", StubServerFixture.Module, 0)]
        [InlineData("cam", "cam-password", "Unknown", 1)]
        [InlineData("cam", "cam-password", StubServerFixture.Module, 1)]
        public void Connect_EndsInInitializationException_AndDisposeClosesTheScope(string user, string password,
            string module, int scopesOpened)
        {
            // Reading the counter first counts only the scopes this attempt opens. A wrong
            // password is expected to open none, while both other cases open one.
            var scopesBefore = _server.Data.LastScopeId;
            var client = new CamDataServiceClient(_server.Address, null, module, user, password);

            Assert.Throws<InitializationException>(() => client.Connect());

            Assert.False(client.IsConnected);
            Assert.Equal(scopesOpened, _server.Data.LastScopeId - scopesBefore);
            // A data call after the failed connect is expected to raise InitializationException as
            // well.
            Assert.Throws<InitializationException>(() => client.GetMachines());
            client.Dispose();
            Assert.Empty(_server.Data.OpenScopes);
        }

        [Fact]
        public void ProxySettingsOn_CarryLoginAndLicenceCallsThroughTheProxy()
        {
            // The login address is pointed at a host the test never serves, and the client goes
            // through a proxy at the stub's address. The scope counted afterwards can then only
            // have been opened through the proxy.
            var assembly = StubServerFixture.WriteHostConfig(File.ReadAllText(typeof(CamDataServiceClient).Assembly.Location + ".config")
                .Replace("http://localhost:5080", "http://login.test")
                .Replace("<proxySettings mode=\"Off\" />", $"<proxySettings mode=\"On\" address=\"{_server.Address}\" />"));
            var scopesBefore = _server.Data.LastScopeId;

            using (var client = new CamDataServiceClient(assembly, "cam", "cam-password"))
            {
                Assert.Throws<InitializationException>(() => client.Connect());
            }
            Assert.Equal(1, _server.Data.LastScopeId - scopesBefore);
        }

        [Fact]
        public void Connect_ToAnUnreachableServer_EndsInInitializationException()
        {
            using (var client = new CamDataServiceClient("http://localhost:1", null, StubServerFixture.Module, "cam", "cam-password"))
            {
                Assert.Throws<InitializationException>(() => client.Connect());
            }
        }
    }
}
