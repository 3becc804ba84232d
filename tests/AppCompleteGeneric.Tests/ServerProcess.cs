/*
 * Runs the built web app as a separate `dotnet` process on a loopback port, so that tests can
 * cover jobs that end the process. Tests get an `HttpClient` that keeps cookies and does not
 * follow redirects. `Start` prepares a ready server: it creates the content root, starts the
 * process, runs the no-database setup, registers and signs in user "a" on the pages and the web
 * API, and then waits until the admin database holds one application. `Sql` and `Post` are shared
 * helpers that other test classes call directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>The server started as its own process on a port of this machine, for jobs that end the process.</summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly Process _process;

        public ServerProcess(string contentRoot)
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped again
            // right away so that the server process can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            // The test output path, for example …/tests/AppCompleteGeneric.Tests/bin/…, becomes
            // …/src/bin/…, which is where AppCompleteGeneric.dll is expected.
            var bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "AppCompleteGeneric.Tests"), "src");
            var info = new ProcessStartInfo("dotnet", "AppCompleteGeneric.dll --urls " + Url + " --contentRoot " + contentRoot) { WorkingDirectory = bin, RedirectStandardOutput = true, RedirectStandardError = true };
            _process = Process.Start(info);
            // These empty handlers, together with the Begin…ReadLine calls, keep draining the
            // redirected streams, so the child is not stalled once a pipe buffer fills.
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // With redirects not followed, tests can read Location headers. The cookie container
            // keeps the sign-in cookies across calls.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
            // The constructor returns only after Setup/Index answers with success. Connection
            // failures while the process is still starting count as not ready.
            ServerFixture.WaitFor(() => { try { return Client.GetAsync("Setup/Index").GetAwaiter().GetResult().IsSuccessStatusCode; } catch (HttpRequestException) { return false; } });
        }

        public string Url { get; }
        public HttpClient Client { get; }

        /// <summary>
        /// Meant for jobs that end the server, so the test waits until the process has exited on
        /// its own.
        /// </summary>
        public void WaitForExit() => ServerFixture.WaitFor(() => _process.HasExited);

        /// <summary>
        /// ExecuteScalar gives the first column of the first row. A SQLite count(*) comes back as a
        /// long, which is why callers compare it with 1L.
        /// </summary>
        internal static object Sql(string root, string sql)
        {
            using var db = new SqliteConnection("Data Source=" + Path.Combine(root, "App_Data", "DatabaseCompact.sdf"));
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        internal static string Post(HttpClient client, string url, string content, string type)
            => client.PostAsync(url, new StringContent(content, Encoding.UTF8, type)).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();

        /// <summary>A fresh server with its admin database, user "a" signed in on the pages and the web API.</summary>
        internal static ServerProcess Start(string root)
        {
            Directory.CreateDirectory(root);
            var server = new ServerProcess(root);
            // Requesting op=nodatabase creates the admin database, as StartTests also checks.
            server.Client.GetAsync("Setup/Index?op=nodatabase").GetAwaiter().GetResult();
            Post(server.Client, "Account/Register", "Email=a&Password=secret12&ConfirmPassword=secret12", "application/x-www-form-urlencoded");
            // The API sign-in shares the client's cookie container, so later web API calls on this
            // client are signed in.
            Post(server.Client, "api/ServiceAdmin_WebApi/Login", "{\"User\":\"a\",\"Password\":\"secret12\"}", "application/json");
            ServerFixture.WaitFor(() => Sql(root, "select count(*) from admin_ACApplication").Equals(1L), 60);
            return server;
        }

        public void Dispose()
        {
            // The process may already have ended through a tested job, so it is killed only if it
            // is still running.
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
            Client.Dispose();
        }
    }
}
