using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace AppCompleteGeneric.Tests
{
    /// <summary>The server started as its own process on a port of this machine, for jobs that end the process.</summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly Process _process;

        public ServerProcess(string contentRoot)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            var bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "AppCompleteGeneric.Tests"), "src");
            var info = new ProcessStartInfo("dotnet", "AppCompleteGeneric.dll --urls " + Url + " --contentRoot " + contentRoot) { WorkingDirectory = bin, RedirectStandardOutput = true, RedirectStandardError = true };
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
            ServerFixture.WaitFor(() => { try { return Client.GetAsync("Setup/Index").GetAwaiter().GetResult().IsSuccessStatusCode; } catch (HttpRequestException) { return false; } });
        }

        public string Url { get; }
        public HttpClient Client { get; }

        public void WaitForExit() => ServerFixture.WaitFor(() => _process.HasExited);

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
            Client.Dispose();
        }
    }
}
