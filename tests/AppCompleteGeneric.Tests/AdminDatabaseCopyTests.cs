/*
 * Runs the server as a separate process three times over one temporary root, so an admin-database
 * snapshot can be carried across restarts. The first run snapshots the database. The second
 * downloads the snapshot, renames the node, and injects the snapshot back. The third checks that
 * the injected copy is the one in effect. Each ServerProcess is disposed before the next starts on
 * the same root, and WaitForExit waits for the restart that the snapshot and inject calls trigger.
 * Most web-API calls send JSON bodies, but the extract result is read with WebApiSerializer and
 * the inject body is written with it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using MDriven.WebApi.Client;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class AdminDatabaseCopyTests
    {
        /// <summary>
        /// Logs in, then finds the settings object's id in the admin page by matching the hidden
        /// objectId input that follows the AdminFunc/Settings path. It posts NameOfServer as a
        /// multipart view-model action.
        /// </summary>
        private static void SetNameAndPassword(ServerProcess server, string name, string password)
        {
            ServerProcess.Post(server.Client, "Account/Login", "Email=a&Password=" + password, "application/x-www-form-urlencoded");
            var admin = server.Client.GetStringAsync("Home/Admin").GetAwaiter().GetResult();
            var id = System.Text.RegularExpressions.Regex.Match(admin, "AdminFunc/Settings\" />\\s*<input type=\"hidden\" name=\"objectId\" value=\"([^\"]*)\"").Groups[1].Value;
            server.Client.PostAsync("Home/ViewModelAction", new MultipartFormDataContent { { new StringContent("AdminFunc"), "viewModelName" }, { new StringContent("AdminFunc/Settings"), "path" }, { new StringContent(id), "objectId" }, { new StringContent(name), "col:NameOfServer" } }).GetAwaiter().GetResult();
        }

        [Fact]
        public void SnapshotExtractAndInjectTheAdminDatabase()
        {
            var root = Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            byte[] snapshot;
            using (var server = new ServerProcess(root))
            {
                server.Client.GetAsync("Setup/Index?op=nodatabase").GetAwaiter().GetResult();
                ServerProcess.Post(server.Client, "Account/Register", "Email=a&Password=first12&ConfirmPassword=first12", "application/x-www-form-urlencoded");
                SetNameAndPassword(server, "one", "first12");
                ServerProcess.Post(server.Client, "api/ServiceAdmin_WebApi/Login", "{\"User\":\"a\",\"Password\":\"first12\"}", "application/json");
                // Before any snapshot has been taken, extract reports that no snapshot file
                // exists.
                Assert.Contains("No " + Path.DirectorySeparatorChar + "DatabaseCompact_Snapshot.dbfile found", ServerProcess.Post(server.Client, "api/ServiceAdmin_WebApi/ExtractAdminDBCopy", "{}", "application/json"));
                // The snapshot call answers first and the process then restarts. WaitForExit
                // blocks until it is gone, so the next process opens the root with the database
                // file unlocked.
                Assert.Equal("Snapshot request handled - will restart to unlock db file", ServerProcess.Post(server.Client, "api/ServiceAdmin_WebApi/SnapshotAdminDB", "", "application/json"));
                server.WaitForExit();
            }
            using (var server = new ServerProcess(root))
            {
                // Each new process needs its own web-API login.
                ServerProcess.Post(server.Client, "api/ServiceAdmin_WebApi/Login", "{\"User\":\"a\",\"Password\":\"first12\"}", "application/json");
                // The result is deserialized as DataContract XML, not JSON. The first 15 bytes of
                // the downloaded file are then compared with the SQLite header text.
                var copy = (ExtractAdminDBCopyResult)WebApiSerializer.Deserialize(server.Client.PostAsync("api/ServiceAdmin_WebApi/ExtractAdminDBCopy", new StringContent("{}", Encoding.UTF8, "application/json")).GetAwaiter().GetResult().Content.ReadAsStream(), typeof(ExtractAdminDBCopyResult));
                Assert.Equal("DatabaseCompact_Snapshot.sdf found and sent", copy.Info);
                snapshot = copy.DownloadedDB;
                Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(snapshot, 0, 15));

                // The node is renamed to "two" after the snapshot, so the last run can tell
                // whether the injected copy replaced the live database.
                SetNameAndPassword(server, "two", "first12");
                ServerProcess.Post(server.Client, "api/ServiceAdmin_WebApi/Login", "{\"User\":\"a\",\"Password\":\"first12\"}", "application/json");
                var es = new InjectAdminDBArgs { Newdb = snapshot };
                // The inject body is the DataContract serialization of the snapshot, and a success
                // status is followed by another restart.
                var result = server.Client.PostAsync("api/ServiceAdmin_WebApi/InjectAdminDB", new ByteArrayContent(WebApiSerializer.Serialize(es, typeof(InjectAdminDBArgs)))).GetAwaiter().GetResult();
                Assert.True(result.IsSuccessStatusCode);
                server.WaitForExit();
            }
            using (var server = new ServerProcess(root))
            {
                // The third run answers "one", the name stored in the snapshot, and the replaced
                // database file is kept under a moved name.
                Assert.Equal("one", server.Client.GetStringAsync("Home/ReturnNodeNameIfOk").GetAwaiter().GetResult());
                Assert.True(File.Exists(Path.Combine(root, "App_Data", "DatabaseCompact_Moved.sdf")));
            }
        }
    }
}
