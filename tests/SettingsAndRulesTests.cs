/*
 * Tests the client's settings and CamApiClient's rules for failed responses. QueueHandler plays
 * the data service, answering each request from a queue of prepared responses. CamApiClient gets
 * its HttpClient from a factory told whether a new login is wanted, which lets the tests record
 * logins.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using IXVANOR.Cam.DataService.Contracts;
using IXVANOR.Cam.DataService.ValteRia.ApiClients;
using IXVANOR.Cam.DataService.ValteRia.Configuration;
using Xunit;

namespace IXVANOR.Cam.DataService.ValteRia.Tests
{
    public class SettingsAndRulesTests
    {
        [Fact]
        public void Settings_AreReadFromTheLibraryConfig_AndAMissingSectionThrows()
        {
            // The library's own config beside its assembly is enough to build a client, which
            // stays unconnected until Connect.
            using (var client = new CamDataServiceClient(typeof(CamDataServiceClient).Assembly.Location, "cam", "cam-password"))
            {
                Assert.False(client.IsConnected);
            }

            var assembly = StubServerFixture.WriteHostConfig("<configuration />");
            // A config without the client's section fails already in the constructor.
            Assert.Throws<ConfigurationErrorsException>(() => new CamDataServiceClient(assembly, "cam", "cam-password"));
        }

        [Fact]
        public void CreateProxy_FollowsTheProxyMode()
        {
            Assert.Null(new ProxySettingsElement { Mode = ProxyMode.Off }.CreateProxy());
            // System mode hands back the default proxy instance itself.
            Assert.Same(WebRequest.DefaultWebProxy, new ProxySettingsElement { Mode = ProxyMode.System }.CreateProxy());

            // On mode builds a WebProxy from the address, with user name, password and domain as
            // its credentials.
            var proxy = (WebProxy)new ProxySettingsElement
            {
                Mode = ProxyMode.On, Address = "http://proxy.test:8080", Username = "u", Password = "p", Domain = "d"
            }.CreateProxy();
            Assert.Equal(new Uri("http://proxy.test:8080"), proxy.Address);
            Assert.Equal("u", ((NetworkCredential)proxy.Credentials).UserName);
        }

        [Theory]
        [InlineData(HttpStatusCode.NotFound, "", typeof(CommunicationException))]
        [InlineData(HttpStatusCode.Forbidden, "", typeof(UnauthorizedAccessException))]
        [InlineData(HttpStatusCode.BadRequest, "{\"Messages\":[\"Unknown tool 'X'.\"]}", typeof(ValidationException))]
        [InlineData(HttpStatusCode.BadRequest, "<html>bad</html>", typeof(Exception))]
        public async Task FailedResponses_BecomeExceptions(HttpStatusCode statusCode, string body, Type exceptionType)
        {
            // The content type is JSON in every row, so the HTML row checks a body that cannot be
            // read as the message list.
            var handler = new QueueHandler(new HttpResponseMessage(statusCode) { Content = new StringContent(body, null, "application/json") });
            var api = new CamApiClient(doLogin => new HttpClient(handler), "http://data.test", StubServerFixture.Module);

            var exception = await Assert.ThrowsAnyAsync<Exception>(() => api.GetToolAsync("X"));

            // IsType checks the exact type, so the unreadable body must give a plain Exception,
            // not a subclass.
            Assert.IsType(exceptionType, exception);
            if (exception is ValidationException validation)
                Assert.Equal("Unknown tool 'X'.", validation.Message);
        }

        [Fact]
        public async Task Unauthorized_RenewsTheTicketAndRetries()
        {
            var handler = new QueueHandler(new HttpResponseMessage(HttpStatusCode.Unauthorized),
                new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("true", null, "application/json") });
            var logins = new List<bool>();
            // The factory is called with false for the first client and with true after the 401.
            // Both clients share the handler, so the retry gets the queued OK answer.
            var api = new CamApiClient(doLogin => { logins.Add(doLogin); return new HttpClient(handler); },
                "http://data.test", StubServerFixture.Module);

            Assert.True(await api.IsToolAvailableAsync("T100"));
            Assert.Equal(new[] { false, true }, logins);
        }

        [Fact]
        public async Task Unauthorized_WithoutEnd_GivesUpWithAuthenticationException()
        {
            // An empty queue answers every request with 401, so renewal never helps and the client
            // is expected to give up.
            var api = new CamApiClient(doLogin => new HttpClient(new QueueHandler()), "http://data.test", StubServerFixture.Module);

            await Assert.ThrowsAsync<AuthenticationException>(() => api.GetMachinesAsync());
        }

        /// <summary>
        /// Answers with the given responses in turn, then with 401.
        /// </summary>
        private sealed class QueueHandler : HttpMessageHandler
        {
            private readonly Queue<HttpResponseMessage> _responses;

            public QueueHandler(params HttpResponseMessage[] responses)
            {
                _responses = new Queue<HttpResponseMessage>(responses);
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(_responses.Count > 0 ? _responses.Dequeue() : new HttpResponseMessage(HttpStatusCode.Unauthorized));
            }
        }
    }
}
