using System;
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AppCompleteGeneric.Tests
{
    /// <summary>The server as Program starts it, on a fresh content root whose App_Data is empty.</summary>
    public class ServerFixture : WebApplicationFactory<Program>
    {
        public string ContentRoot { get; } = Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"));

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            Directory.CreateDirectory(ContentRoot);
            builder.UseContentRoot(ContentRoot);
        }

        public HttpClient NewClient() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }
}
