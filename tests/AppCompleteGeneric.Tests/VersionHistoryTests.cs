/*
 * Checks that a versioned class keeps one row per committed change, and that truncating history
 * drops versions older than the kept week. The sample model's Person is marked versioned and
 * submitted as model version 2 for slot A0, with versioning turned on and one week of history
 * kept. `Commit` writes changes through a borrowed running-model EcoSpace. `TruncHistory` drives
 * the admin page's TruncHistory action and reads back its Result cell. Row counts are read
 * straight from the SQLite file.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using EcoSpaceGenericx;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class VersionHistoryTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();
        /// <summary>
        /// This is the sample model with versioned="true" added to Person. It is used both for
        /// SubmitNewModel and for every Commit.
        /// </summary>
        private static readonly byte[] Model = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(ServerFixture.SampleModel).Replace("<Class name=\"Person\">", "<Class name=\"Person\" versioned=\"true\">"));

        public void Dispose() => _server.Dispose();

        /// <summary>One commit in slot A0: a person's age set, or a new person.</summary>
        private static void Commit(string name, int age)
        {
            var es = RunningModelEcoSpaceBase.Borrow(ServerFixture.CurrentChecksum(), () => Model, "", "");
            es.Active = true;
            // When no person has the name, first yields null, and ?? creates a new Person instead.
            var person = es.Ocl.Evaluate("Person.allInstances->select(p|p.Name='" + name + "')->first").GetValue<Eco.ObjectRepresentation.IObject>()
                ?? es.ObjectFactory.CreateNewObject(es.TypeSystem.GetClassifierByName("Person") as Eco.UmlRt.IClass);
            person.Properties["Name"].SetValue(name);
            person.Properties["Age"].SetValue(age);
            // Each call saves once, so each Commit produces one new version row.
            es.UpdateDatabase();
            RunningModelEcoSpaceBase.ReturnEcoSpace(es);
        }

        private string TruncHistory(HttpClient client)
        {
            var admin = _server.Get(client, "/Home/Admin", out _);
            // Captures the objectId of the hidden input that follows the AdminFunc/Settings field.
            // The result is empty when the page does not match.
            var id = Regex.Match(admin, "AdminFunc/Settings\" />\\s*<input type=\"hidden\" name=\"objectId\" value=\"([^\"]*)\"").Groups[1].Value;
            _server.Post(client, "/Home/ViewModelAction", "viewModelName=AdminFunc&path=AdminFunc%2FSettings&objectId=" + id + "&returnUrl=%2FHome%2FAdmin&actionName=TruncHistory", out _);
            // The lazy match together with \s* returns the Result cell text trimmed.
            return Regex.Match(_server.Get(client, "/Home/Admin", out _), "<td>Result</td>\\s*<td>\\s*([^<]*?)\\s*</td>").Groups[1].Value;
        }

        [Fact]
        public void VersionsAreKeptAndOldOnesTruncated()
        {
            // The sample's Person table is made first; the model that versions it evolves the table.
            var client = _server.StartWithSampleModel(out var api, app => { app.VersioningCompatible = true; app.VersioningKeepHistoryWeeks = 1; });
            // The test goes on only once A0's database mapper uses the timestamp table, which the
            // versioning flag brings.
            ServerFixture.WaitFor(() => Eco.Persistence.PersistenceMapperProvider.GetInstance<A0_PMP>().PersistenceMapper is Eco.Persistence.PersistenceMapperDb db && db.SqlDatabaseConfig.UseTimestampTable, 60);
            _server.Api(api, "ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(Model) + "\"}", out _);
            ServerFixture.WaitFor(() => _server.Get(api, "/api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0", out _).Contains("Current Version 2 DatabaseUpdated"), 60);
            // No clock entries exist before the first commit.
            Assert.Equal(0L, ServerProcess.Sql(_server.ContentRoot, "select count(*) from A0_ECO_CLOCKLOG"));

            Commit("Ann", 30);
            Commit("Ann", 31);
            // The two first commits are a month old; Bo's is the first one of the kept week.
            ServerProcess.Sql(_server.ContentRoot, "update A0_ECO_CLOCKLOG set THISCLOCKTIME = '" + DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss") + "'");
            Commit("Bo", 1);
            Commit("Ann", 32);
            Commit("Ann", 33);
            // Ann's four commits (ages 30, 31, 32, 33) each kept a row.
            Assert.Equal(4L, ServerProcess.Sql(_server.ContentRoot, "select count(*) from A0_Person where Name = 'Ann'"));
            // The current version is the row whose stop time is 2147483647, the int maximum.
            Assert.Equal(33L, ServerProcess.Sql(_server.ContentRoot, "select Age from A0_Person where Name = 'Ann' and ECO_STOPTIME = 2147483647"));

            // Only a standalone slot has its history truncated.
            Assert.Equal("pre started", TruncHistory(client));
            Assert.Equal(4L, ServerProcess.Sql(_server.ContentRoot, "select count(*) from A0_Person where Name = 'Ann'"));
            ServerFixture.ChangeA0(app => app.ServerMode = ServerMode.Standalone, s => s.ServerMode == ServerMode.Standalone);
            TruncHistory(client);
            // Versions 30 and 31 are older than the kept week and go; 32 and 33 stay, so the
            // minimum age is 32.
            Assert.Equal(2L, ServerProcess.Sql(_server.ContentRoot, "select count(*) from A0_Person where Name = 'Ann'"));
            Assert.Equal(32L, ServerProcess.Sql(_server.ContentRoot, "select min(Age) from A0_Person where Name = 'Ann'"));
        }
    }
}
