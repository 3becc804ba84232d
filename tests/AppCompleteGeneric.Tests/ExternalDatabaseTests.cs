/*
 * Runs slot A0 of the sample model on an external PostgreSQL or MariaDB server instead of the
 * SQLite file. Each test creates a uniquely named database and points the slot at it, then writes
 * and reads people through the persistence web API. It waits for a server-side job to fill in a
 * missing age, then swaps in a wrong password and checks that the failure is logged while the
 * server keeps answering. Both facts share one generic routine and differ only in mapper type,
 * connection factory and the SQL that reads the age directly.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using Eco.DataRepresentation;
using MDriven.WebApi.Client;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    /// <summary>Slot A0 on the PostgreSQL and MariaDB servers that .ci/run starts on 127.0.0.1 (user acg, password acgsecret).</summary>
    public class ExternalDatabaseTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();
        /// <summary>
        /// The first twelve hex digits of a new GUID keep the database name apart from other runs.
        /// </summary>
        private readonly string _database = "acg_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public void Dispose() => _server.Dispose();

        private static object Scalar(DbConnection db, string sql)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        private void StoresReadsAndRunsJobsOn<TMapper>(ConnectionType type, Func<string, string, DbConnection> connect, string ageOfBo)
        {
            // Given an empty database name, the factory connects without a target database, so the
            // new one can be created there.
            using (var admin = connect("", "acgsecret"))
                Scalar(admin, "CREATE DATABASE " + _database);
            using var db = connect(_database, "acgsecret");
            // The opened connection's string is reused and the password is appended to it
            // explicitly, so the slot's connection string carries one.
            var connectionString = db.ConnectionString + ";Password=acgsecret";
            _server.StartWithSampleModel(out _, app => { app.ConnectionType = type; app.AlternateConnectionString = connectionString; });
            // The slot's mapper made before the change is replaced once the watcher's settings check sees it.
            ServerFixture.WaitFor(() => Eco.Persistence.PersistenceMapperProvider.GetInstance<A0_PMP>().PersistenceMapper is TMapper, 60);

            var a0 = _server.PersistenceClient("A0_WebApi");
            var fixedAt = new DateTime(2026, 12, 14, 10, 30, 0, DateTimeKind.Utc);
            foreach (var (name, age) in new[] { ("Ann", (int?)30), ("Bo", null) })
            {
                // Each person goes in its own block as a new object with a negative id. Members 0,
                // 1 and 2 hold the name, the age and a time, and the time stays null when the age
                // is null.
                var block = new Datablock();
                var person = block.GetEnsuredObjectContents(new DefaultId(-1, 0));
                person.ExistenceState = ExistenceState.NotLoaded;
                person.SetMember(0, name);
                person.SetMember(1, age);
                person.SetMember(2, age == null ? null : fixedAt);
                WEBAPIProxy.GenericSend(a0, "Update", new UpdateArgs { Datablock = block }, typeof(UpdateAnswer));
            }
            // Fetches every Person on each call and picks the first whose member 0 equals the
            // name, so later calls see what the job changed.
            ObjectContents Person(string name) => ((FetchResult)WEBAPIProxy.GenericSend(a0, "Fetch", new FetchArgs { ClassName = "Person" }, typeof(FetchResult))).Datablock.List.Find(o => Equals(o.GetMember(0), name));
            Assert.Equal(30, Convert.ToInt32(Person("Ann").GetMember(1)));
            // Comparing Ticks checks the time survives the round trip through the external
            // database to the tick, regardless of DateTimeKind.
            Assert.Equal(fixedAt.Ticks, Convert.ToDateTime(Person("Ann").GetMember(2)).Ticks);
            // The server-side job fixes Bo's age, and the time it did so, in the external database.
            ServerFixture.WaitFor(() => Scalar(db, ageOfBo) is object age && !(age is DBNull), 120);
            Assert.Equal(0, Convert.ToInt32(Scalar(db, ageOfBo)));
            Assert.IsType<DateTime>(Person("Bo").GetMember(2));

            // With a wrong password the client's request fails, the error is logged, and the server goes on.
            var mapper = Eco.Persistence.PersistenceMapperProvider.GetInstance<A0_PMP>();
            ServerFixture.ChangeA0(app => app.AlternateConnectionString = connectionString.Replace("acgsecret", "wrong"), s => s.Connstr.EndsWith("wrong"));
            ServerFixture.WaitFor(() => !ReferenceEquals(mapper, Eco.Persistence.PersistenceMapperProvider.GetInstance<A0_PMP>()));
            // The server's failure reaches the client as an HttpRequestException, thrown by
            // EnsureSuccessStatusCode in GenericSend.
            Assert.ThrowsAny<HttpRequestException>(() => WEBAPIProxy.GenericSend(a0, "Fetch", new FetchArgs { ClassName = "Person" }, typeof(FetchResult)));
            ServerFixture.WaitFor(() => File.ReadAllText(Path.Combine(_server.AppData, "Logs", "AppCompleteGeneric.log")).Contains("PMP Error operation:Fetch"), 60);
            // The health probe still answers 200, so one failing slot does not mark the whole node
            // unhealthy.
            _server.Get(_server.NewClient(), "/Home/ReturnNodeNameIfOk", out var response);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public void SlotOnPostgreSQL() => StoresReadsAndRunsJobsOn<MDriven.Persistence.PersistenceMapperPostgreSQL>(ConnectionType.PostgreSQL,
            (database, password) => Open(new Npgsql.NpgsqlConnection("Host=127.0.0.1;Username=acg;Password=" + password + ";Database=" + (database == "" ? "postgres" : database))),
            "select age from person where name = 'Bo'");

        [Fact]
        public void SlotOnMariaDB() => StoresReadsAndRunsJobsOn<Eco.Persistence.PersistenceMapperMySql>(ConnectionType.MySQL,
            (database, password) => Open(new MySql.Data.MySqlClient.MySqlConnection("Server=127.0.0.1;Uid=acg;Pwd=" + password + (database == "" ? "" : ";Database=" + database))),
            "select Age from Person where Name = 'Bo'");

        /// <summary>
        /// Opens the connection and hands it back, and callers dispose it through their using
        /// statements.
        /// </summary>
        private static DbConnection Open(DbConnection connection)
        {
            connection.Open();
            return connection;
        }
    }
}
