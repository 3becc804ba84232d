using System.Net;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class StartTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;
        public StartTests(ServerFixture server) { _server = server; }

        [Fact]
        public void SetupPageRenders()
        {
            var response = _server.NewClient().GetAsync("/Setup/Index?message=hello").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var html = response.Content.ReadAsStringAsync().Result;
            Assert.Contains("<h2>Setup</h2>", html);
            Assert.Contains("hello", html);
        }
    }
}
