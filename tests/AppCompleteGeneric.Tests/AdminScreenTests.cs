/*
 * Drives the admin pages of an in-process server as one registered user. It posts view-model
 * actions the way the pages' forms do and then reads the page each action redirects back to. The
 * constructor creates the admin database and registers the user on the client kept for the test.
 * Act builds the multipart action form, and ObjectId takes a row's id from the page just fetched,
 * so each step relies on ids rendered by the previous one. To give validation something to report,
 * the test also drops a column straight from the SQLite admin database file.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class AdminScreenTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();
        private readonly HttpClient _client;

        public AdminScreenTests()
        {
            _server.CreateAdminDatabase();
            _client = _server.NewClient();
            // Registration signs this client in, so every later page request is made as this user.
            _server.Post(_client, "/Account/Register", "Email=admin&Password=secret12&ConfirmPassword=secret12", out _);
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Each '&amp;'-separated pair becomes one field, named by the text before its first '='
        /// and valued by the rest, without url-decoding. So
        /// "col:NameOfServer=screen-node&amp;actionName=EvolveAdminDB" yields two fields, and
        /// "col:SlotOrScript=" yields an empty value. Every pair needs an '='. The asserted
        /// redirect to returnUrl checks each action, and the page is then fetched again.
        /// </summary>
        private string Act(string page, string viewModel, string path, string objectId, string form)
        {
            var content = new MultipartFormDataContent
            {
                { new StringContent(viewModel), "viewModelName" }, { new StringContent(path), "path" },
                { new StringContent(objectId), "objectId" }, { new StringContent("/Home/" + page), "returnUrl" }
            };
            foreach (var pair in form.Split('&'))
                content.Add(new StringContent(pair.Substring(pair.IndexOf('=') + 1)), pair.Substring(0, pair.IndexOf('=')));
            var response = _client.PostAsync("/Home/ViewModelAction", content).GetAwaiter().GetResult();
            Assert.Equal("/Home/" + page, response.Headers.Location.OriginalString);
            return _server.Get(_client, "/Home/" + page, out _);
        }

        /// <summary>
        /// The path is inserted into the pattern unescaped; the paths used here contain only
        /// letters and slashes, which the regex matches literally.
        /// </summary>
        private static string ObjectId(string html, string path) => Regex.Match(html, "value=\"" + path + "\" />\\s*<input type=\"hidden\" name=\"objectId\" value=\"([^\"]*)\"").Groups[1].Value;

        [Fact]
        public void AdminScreensShowDataAndTheirActionsReachTheServer()
        {
            // Adds a job with interval 3600 to slot A0, so the periodic actions page has a row to
            // act on.
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            var app = ACApplication.EnsureApp(es, MDriven.MDrivenServer.DatabaseIdentity.A0);
            new ServerSideViewModel(es) { Name = "HourlyJob", Interval = 3600, ACApplication = app };
            es.UpdateDatabase();
            AppCompleteAdminEcoSpace.BorrowedReturn(es);

            // Each admin page must render with 200 before any action runs.
            foreach (var page in new[] { "ModelInfo", "PeriodicActions", "MasterSlave", "Cacheinvalidation", "Users", "Admin" })
            {
                _server.Get(_client, "/Home/" + page, out var response);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            Assert.Contains("A0", _server.Get(_client, "/Home/ModelInfo", out _));
            // Before the first upload the slot runs no model: its class list is empty.
            Assert.Contains("Classes in A0", _server.Get(_client, "/Home/Data", out _));

            var jobs = _server.Get(_client, "/Home/PeriodicActions", out _);
            Assert.Contains("HourlyJob", jobs);
            // RunASAP on the job row queues its name. PeekRunAsapInfo reads it back, and
            // RunAsapDone then marks it handled.
            Act("PeriodicActions", "AdminViewModelPeriodicActions", "AdminViewModelPeriodicActions/Applications/ServerSideJobs", ObjectId(jobs, "AdminViewModelPeriodicActions/Applications/ServerSideJobs"), "actionName=RunASAP");
            Assert.Equal("HourlyJob", ServerSideViewModel.PeekRunAsapInfo());
            ServerSideViewModel.RunAsapDone("HourlyJob");

            var users = _server.Get(_client, "/Home/Users", out _);
            // AddSuperAdmin adds the SuperAdmin role to the listed user, and the Roles cell of the
            // returned page shows it.
            users = Act("Users", "UserAndRolesAdmin", "UserAndRolesAdmin/Users", ObjectId(users, "UserAndRolesAdmin/Users"), "actionName=AddSuperAdmin");
            Assert.Matches("<td>Roles</td>\\s*<td>\\s*SuperAdmin", users);

            var admin = _server.Get(_client, "/Home/Admin", out _);
            // A column value and an action travel in one post, so the new name is saved and the
            // evolve runs in the same request.
            admin = Act("Admin", "AdminFunc", "AdminFunc/Settings", ObjectId(admin, "AdminFunc/Settings"), "col:NameOfServer=screen-node&actionName=EvolveAdminDB");
            Assert.Contains("value=\"screen-node\"", admin);
            Assert.Contains("Evolve success", admin);

            // Removes a column from the admin database file outside the server, so validation and
            // the consistency check both have a gap to find.
            using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + System.IO.Path.Combine(_server.AppData, "DatabaseCompact.sdf")))
            {
                db.Open();
                using var cmd = db.CreateCommand();
                cmd.CommandText = "ALTER TABLE admin_KPIValue DROP COLUMN GroupName";
                cmd.ExecuteNonQuery();
            }
            // The settings id rendered after the evolve is reused for all of the following
            // actions.
            var settings = ObjectId(admin, "AdminFunc/Settings");
            admin = Act("Admin", "AdminFunc", "AdminFunc/Settings", settings, "col:SlotOrScript=Admin&actionName=ValidateDB");
            Assert.Contains("Column admin_KPIValue.GroupName is missing", admin);
            Assert.DoesNotContain("has no field", admin);
            admin = Act("Admin", "AdminFunc", "AdminFunc/Settings", settings, "col:SlotOrScript=Admin&actionName=ColumnFieldConsistencyCheck");
            Assert.Contains("Column admin_KPIValue.GroupName is missing", admin);

            // The script is written by one action and read by another. The read posts an empty
            // SlotOrScript, so the Result shown must come from the stored script and not from the
            // posted field.
            Act("Admin", "AdminFunc", "AdminFunc/Settings", settings, "col:SlotOrScript=ALTER TABLE t ADD c INTEGER&actionName=WriteEvolveScript");
            admin = Act("Admin", "AdminFunc", "AdminFunc/Settings", settings, "col:SlotOrScript=&actionName=ReadEvolveScript");
            Assert.Matches("<td>Result</td>\\s*<td>\\s*ALTER TABLE t ADD c INTEGER", admin);

            // A true/false column that is true posts back as a value its form reads again.
            var model = Act("ModelInfo", "AdminViewModel", "AdminViewModel/Applications", ObjectId(_server.Get(_client, "/Home/ModelInfo", out _), "AdminViewModel/Applications"), "col:CacheInvalidationEnabled=True");
            var value = Regex.Match(model, "name=\"col:CacheInvalidationEnabled\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.Equal("True", value);
            // The value read back from the form is posted again together with
            // RefreshServerSideJobs; Act's redirect check is the only assertion.
            Act("ModelInfo", "AdminViewModel", "AdminViewModel/Applications", ObjectId(model, "AdminViewModel/Applications"), "col:CacheInvalidationEnabled=" + value + "&actionName=RefreshServerSideJobs");
        }
    }
}
