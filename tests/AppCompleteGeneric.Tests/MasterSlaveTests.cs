using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Eco.DataRepresentation;
using MDriven.WebApi.Client;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class MasterSlaveTests
    {
        internal static object Sql(string root, string sql)
        {
            using var db = new SqliteConnection("Data Source=" + Path.Combine(root, "App_Data", "DatabaseCompact.sdf"));
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        private static string Post(HttpClient client, string url, string content, string type)
            => client.PostAsync(url, new StringContent(content, Encoding.UTF8, type)).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();

        /// <summary>A fresh server with its admin database, user "a" signed in on the pages and the web API.</summary>
        internal static ServerProcess Start(string root)
        {
            Directory.CreateDirectory(root);
            var server = new ServerProcess(root);
            server.Client.GetAsync("Setup/Index?op=nodatabase").GetAwaiter().GetResult();
            Post(server.Client, "Account/Register", "Email=a&Password=secret12&ConfirmPassword=secret12", "application/x-www-form-urlencoded");
            Post(server.Client, "api/ServiceAdmin_WebApi/Login", "{\"User\":\"a\",\"Password\":\"secret12\"}", "application/json");
            ServerFixture.WaitFor(() => Sql(root, "select count(*) from admin_ACApplication").Equals(1L), 60);
            return server;
        }

        /// <summary>Saves the columns of slot A0 on the master and slave page, as a user does.</summary>
        private static void SetSlot(ServerProcess server, params (string column, string value)[] columns)
        {
            var page = server.Client.GetStringAsync("Home/MasterSlave").GetAwaiter().GetResult();
            var id = Regex.Match(page, "AdminViewModelMasterAndSlave/Applications\" />\\s*<input type=\"hidden\" name=\"objectId\" value=\"([^\"]*)\"").Groups[1].Value;
            var form = new MultipartFormDataContent { { new StringContent("AdminViewModelMasterAndSlave"), "viewModelName" }, { new StringContent("AdminViewModelMasterAndSlave/Applications"), "path" }, { new StringContent(id), "objectId" } };
            foreach (var (column, value) in columns)
                form.Add(new StringContent(value), "col:" + column);
            Assert.Equal(HttpStatusCode.Redirect, server.Client.PostAsync("Home/ViewModelAction", form).GetAwaiter().GetResult().StatusCode);
        }

        private static void Commit(HttpClient a0, Datablock block) => WEBAPIProxy.GenericSend(a0, "Update", new UpdateArgs { Datablock = block }, typeof(UpdateAnswer));

        private static Datablock Person(object key, ExistenceState state, string name, int? age)
        {
            var block = new Datablock();
            var person = block.GetEnsuredObjectContents(new DefaultId(key, 0));
            person.ExistenceState = state;
            if (state == ExistenceState.Destroyed) return block;
            person.SetMember(0, name);
            person.SetMember(1, age);
            return block;
        }

        [Fact]
        public void SlaveTakesOverTheMastersModelAndCommits()
        {
            var pings = new HttpListener();
            var pingUrl = "http://127.0.0.1:" + new Random().Next(20000, 30000) + "/";
            pings.Prefixes.Add(pingUrl);
            pings.Start();
            var pinged = pings.GetContextAsync();

            var masterRoot = Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"));
            using var master = Start(masterRoot);
            SetSlot(master, ("ServerMode", "Master"), ("MasterQueueLengthInDays", "10"));
            Post(master.Client, "api/ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(ServerFixture.SampleModel) + "\"}", "application/json");
            ServerFixture.WaitFor(() => master.Client.GetStringAsync("api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0").GetAwaiter().GetResult().Contains("DatabaseUpdated"), 60);
            // A commit older than the kept days; it was never handed out, so it has no version.
            Sql(masterRoot, "insert into MDrivenServerSynk (Time, CommitBlock, ModelId) values ('2000-01-01 00:00:00', x'', 'old')");
            var a0 = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(master.Url + "api/A0_WebApi/") };
            WEBAPIProxy.GenericSend(a0, "Login", new Login_Args { User = "a", Password = "secret12" }, typeof(Login_Result));
            Commit(a0, Person(-1, ExistenceState.NotLoaded, "Ann", 30));
            Commit(a0, Person(-1, ExistenceState.NotLoaded, "Bo", 40));

            var slaveRoot = Path.Combine(Path.GetTempPath(), "acg-tests-" + Guid.NewGuid().ToString("N"));
            using var slave = Start(slaveRoot);
            Sql(slaveRoot, "insert into admin_MDrivenServerToPingForKeepAlive (MDrivenServerToPingForKeepAliveID, Url, ACApplicationID) select 1000, '" + pingUrl + "ping', ACApplicationID from admin_ACApplication");
            SetSlot(slave, ("ServerMode", "SlaveOnly"), ("MasterWhenSlaveURL", master.Url.TrimEnd('/')), ("MasterWhenSlaveUser", "a"), ("MasterWhenSlavePWD", "secret12"), ("MasterWhenSlaveAppSlot", "A0"));
            ServerFixture.WaitFor(() => Convert.ToInt64(Sql(slaveRoot, "select count(*) from sqlite_master where name = 'A0_Person'")) == 1
                && Convert.ToInt64(Sql(slaveRoot, "select count(*) from A0_Person")) == 2, 180);
            Assert.Equal(40, Convert.ToInt32(Sql(slaveRoot, "select Age from A0_Person where Name = 'Bo'")));

            var ann = Sql(slaveRoot, "select PersonID from A0_Person where Name = 'Ann'");
            var bo = Sql(slaveRoot, "select PersonID from A0_Person where Name = 'Bo'");
            Commit(a0, Person(ann, ExistenceState.Existing, "Ann", 31));
            Commit(a0, Person(bo, ExistenceState.Destroyed, null, null));
            ServerFixture.WaitFor(() => Convert.ToInt64(Sql(slaveRoot, "select count(*) from A0_Person")) == 1 && Sql(slaveRoot, "select Age from A0_Person").Equals(31L), 120);

            ServerFixture.WaitFor(() => Sql(masterRoot, "select count(*) from MDrivenServerSynk where ModelId = 'old'").Equals(0L), 120);
            Assert.True(pinged.Wait(TimeSpan.FromSeconds(120)), "The slave's ping did not arrive");
            Assert.Equal("/ping", pinged.Result.Request.Url.AbsolutePath);
            pings.Stop();
        }
    }
}
