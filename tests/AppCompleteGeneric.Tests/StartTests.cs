/*
 * Checks that the setup page shows a message passed in its query string. Also checks the first-run
 * path: with no admin database, Home redirects to Login and Login redirects to Setup; Setup then
 * creates DatabaseCompact.sdf, after which Login stops redirecting. A setting written through the
 * admin EcoSpace must still be there after a new ServerFixture starts on the same content root.
 */
using System.IO;
using System.Net;
using Eco.Services;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class StartTests
    {
        [Fact]
        public void SetupPageRenders()
        {
            using var server = new ServerFixture();
            // The message query value is echoed back into the page.
            var html = server.Get(server.NewClient(), "/Setup/Index?message=hello", out var response);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<h2>Setup</h2>", html);
            Assert.Contains("hello", html);
        }

        [Fact]
        public void FirstRunCreatesTheAdminDatabaseThatSurvivesARestart()
        {
            string root;
            using (var server = new ServerFixture())
            {
                root = server.ContentRoot;
                var client = server.NewClient();
                server.Get(client, "/Home/Index", out var response);
                // A client that is not signed in is sent to the login page first.
                Assert.Equal("/Account/Login", response.Headers.Location.OriginalString);
                server.Get(client, "/Account/Login", out response);
                Assert.Equal("/Setup?op=nodatabase", response.Headers.Location.OriginalString);

                var html = server.Get(client, "/Setup?op=nodatabase", out response);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("Admin database create done", html);
                Assert.Contains("Evolve success", html);
                Assert.True(File.Exists(Path.Combine(server.AppData, "DatabaseCompact.sdf")));

                server.Get(client, "/Account/Login", out response);
                // Once the database exists, Login is served instead of redirecting back to Setup.
                Assert.NotEqual(HttpStatusCode.Redirect, response.StatusCode);

                // Every Borrow is paired with BorrowedReturn. UpdateDatabase is what writes
                // NameOfServer to the file.
                var es = AppCompleteAdminEcoSpace.Borrow(true);
                es.Active = true;
                es.Ocl.Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>().NameOfServer = "node-one";
                es.UpdateDatabase();
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
            // Passing the earlier root reuses the App_Data files that the first server created.
            using (var restarted = new ServerFixture(root))
            {
                restarted.Get(restarted.NewClient(), "/Account/Login", out _);
                var es = AppCompleteAdminEcoSpace.Borrow(true);
                es.Active = true;
                Assert.Equal("node-one", es.Ocl.Evaluate("GlobalSettings.oclSingleton.NameOfServer").GetValue<string>());
                // Starting again must not add a second GlobalSettings singleton.
                Assert.Single(es.Extents.AllInstances<GlobalSettings>());
                // The main slot's application came with the admin database, once.
                Assert.Single(es.Extents.AllInstances<ACApplication>());
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
        }
    }
}
