/*
 * Runs a master and a slave server as separate processes and checks that the slave copies the
 * master's model and data, then follows later commits. The master is configured through its admin
 * page form and given the sample model over the service admin API. Persons are then written to it
 * through the A0 persistence API, using Datablocks built by Person and sent by Commit. The slave
 * is pointed at the master the same way, and the test polls the slave's SQLite database. A local
 * HttpListener catches the slave's keep-alive ping, and the master's removal of an outdated commit
 * row is checked as well.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Eco.DataRepresentation;
using MDriven.WebApi.Client;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class MasterSlaveTests
    {
        /// <summary>Saves the columns of slot A0 on the master and slave page, as a user does.</summary>
        private static void SetSlot(ServerProcess server, params (string column, string value)[] columns) => Post(server, "Applications", "", columns);

        /// <summary>Saves the columns of the first row of a list on the master and slave page and runs the action named.</summary>
        private static void Post(ServerProcess server, string list, string action, params (string column, string value)[] columns)
        {
            // The page is read fresh on every call because the object id of the list's first row
            // is taken from its HTML.
            var page = server.Client.GetStringAsync("Home/MasterSlave").GetAwaiter().GetResult();
            // Captures the value of the hidden objectId input that follows the list's path marker;
            // when nothing matches, Groups[1].Value is empty and that is what gets posted.
            var id = Regex.Match(page, "AdminViewModelMasterAndSlave/" + list + "\" />\\s*<input type=\"hidden\" name=\"objectId\" value=\"([^\"]*)\"").Groups[1].Value;
            var form = new MultipartFormDataContent { { new StringContent("AdminViewModelMasterAndSlave"), "viewModelName" }, { new StringContent("AdminViewModelMasterAndSlave/" + list), "path" }, { new StringContent(id), "objectId" }, { new StringContent(action), "actionName" } };
            foreach (var (column, value) in columns)
                form.Add(new StringContent(value), "col:" + column);
            // Requiring a redirect makes any other answer, such as an error page, fail the test at
            // the step that sent it.
            Assert.Equal(HttpStatusCode.Redirect, server.Client.PostAsync("Home/ViewModelAction", form).GetAwaiter().GetResult().StatusCode);
        }

        /// <summary>
        /// The UpdateAnswer that comes back is parsed but not used here.
        /// </summary>
        private static void Commit(HttpClient a0, Datablock block) => WEBAPIProxy.GenericSend(a0, "Update", new UpdateArgs { Datablock = block }, typeof(UpdateAnswer));

        /// <summary>
        /// Builds a one-object block in which member 0 is the name and member 1 the age. Key -1
        /// with NotLoaded is used for new persons, while a PersonID read from the slave with
        /// Existing or Destroyed is used to change or remove one.
        /// </summary>
        private static Datablock Person(object key, ExistenceState state, string name, int? age)
        {
            var block = new Datablock();
            var person = block.GetEnsuredObjectContents(new DefaultId(key, 0));
            person.ExistenceState = state;
            // A destroyed object is sent with its state only, so name and age are not set on it.
            if (state == ExistenceState.Destroyed) return block;
            person.SetMember(0, name);
            person.SetMember(1, age);
            return block;
        }

        [Fact]
        public void SlaveTakesOverTheMastersModelAndCommits()
        {
            // The listener starts and GetContextAsync is requested before the slave exists, so a
            // ping sent at any later time is caught.
            var pings = new HttpListener();
            // Next(20000, 30000) gives a port from 20000 to 29999.
            var pingUrl = "http://127.0.0.1:" + new Random().Next(20000, 30000) + "/";
            pings.Prefixes.Add(pingUrl);
            pings.Start();
            var pinged = pings.GetContextAsync();

            var masterRoot = Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"));
            using var master = ServerProcess.Start(masterRoot);
            // The master mode is saved before the model is uploaded; the old row inserted below
            // falls outside the ten kept days.
            SetSlot(master, ("ServerMode", "Master"), ("MasterQueueLengthInDays", "10"));
            ServerProcess.Post(master.Client, "api/ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(ServerFixture.SampleModel) + "\"}", "application/json");
            ServerFixture.WaitFor(() => master.Client.GetStringAsync("api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0").GetAwaiter().GetResult().Contains("DatabaseUpdated"), 60);
            // A commit older than the kept days; it was never handed out, so it has no version.
            ServerProcess.Sql(masterRoot, "insert into MDrivenServerSynk (Time, CommitBlock, ModelId) values ('2000-01-01 00:00:00', x'', 'old')");
            // The cookie container keeps the Login session, so the Update calls that follow are
            // sent as the logged-in user.
            var a0 = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(master.Url + "api/A0_WebApi/") };
            WEBAPIProxy.GenericSend(a0, "Login", new Login_Args { User = "a", Password = "secret12" }, typeof(Login_Result));
            // Each commit is its own block, so both new persons can use the temporary key -1.
            Commit(a0, Person(-1, ExistenceState.NotLoaded, "<Ann>", 30));
            Commit(a0, Person(-1, ExistenceState.NotLoaded, "Bo", 40));
            // The debug page shows a stored name of the first commit as text.
            Post(master, "SyncBlocks", "SyncBlock", ("SlotOrTime", "A0"), ("Id", "2"));
            // The stored name comes back HTML-encoded, so its angle brackets show as entities in
            // the debug result.
            Assert.Contains("Value:&lt;Ann&gt;", (string)ServerProcess.Sql(masterRoot, "select DebugResult from admin_GlobalSettings"));

            var slaveRoot = Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"));
            using var slave = ServerProcess.Start(slaveRoot);
            // Adds a keep-alive target at the listener's /ping path for each application in the
            // slave's admin database, before the slave mode is set.
            ServerProcess.Sql(slaveRoot, "insert into admin_MDrivenServerToPingForKeepAlive (MDrivenServerToPingForKeepAliveID, Url, ACApplicationID) select 1000, '" + pingUrl + "ping', ACApplicationID from admin_ACApplication");
            SetSlot(slave, ("ServerMode", "SlaveOnly"), ("MasterWhenSlaveURL", master.Url.TrimEnd('/')), ("MasterWhenSlaveUser", "a"), ("MasterWhenSlavePWD", "secret12"), ("MasterWhenSlaveAppSlot", "A0"));
            // The table's existence is tested first, because counting rows of a missing table
            // would make the query fail; the wait is at most 180 seconds.
            ServerFixture.WaitFor(() => Convert.ToInt64(ServerProcess.Sql(slaveRoot, "select count(*) from sqlite_master where name = 'A0_Person'")) == 1
                && Convert.ToInt64(ServerProcess.Sql(slaveRoot, "select count(*) from A0_Person")) == 2, 180);
            Assert.Equal(40, Convert.ToInt32(ServerProcess.Sql(slaveRoot, "select Age from A0_Person where Name = 'Bo'")));

            // The slave's PersonIDs are used as keys on the master below, so the test relies on
            // the slave storing the master's ids.
            var ann = ServerProcess.Sql(slaveRoot, "select PersonID from A0_Person where Name = '<Ann>'");
            var bo = ServerProcess.Sql(slaveRoot, "select PersonID from A0_Person where Name = 'Bo'");
            Commit(a0, Person(ann, ExistenceState.Existing, "<Ann>", 31));
            Commit(a0, Person(bo, ExistenceState.Destroyed, null, null));
            // Integer columns come back from Sql as long values, hence 31L; the wait ends once Bo
            // is gone and Ann's age is 31.
            ServerFixture.WaitFor(() => Convert.ToInt64(ServerProcess.Sql(slaveRoot, "select count(*) from A0_Person")) == 1 && ServerProcess.Sql(slaveRoot, "select Age from A0_Person").Equals(31L), 120);

            // The master removes the row dated 2000 from MDrivenServerSynk.
            ServerFixture.WaitFor(() => ServerProcess.Sql(masterRoot, "select count(*) from MDrivenServerSynk where ModelId = 'old'").Equals(0L), 120);
            Assert.True(pinged.Wait(TimeSpan.FromSeconds(120)), "The slave's ping did not arrive");
            Assert.Equal("/ping", pinged.Result.Request.Url.AbsolutePath);
            pings.Stop();
        }
    }
}
