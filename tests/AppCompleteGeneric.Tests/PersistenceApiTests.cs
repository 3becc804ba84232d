/*
 * Exercises the A0 persistence web API: fetch, update, change sync, sync blocks and streamed
 * viewmodel fetches. The server runs in process with the sample model and holds Ann, Bo and Ann's
 * car. The constructor starts the server, saves the people through a borrowed EcoSpace and logs
 * _a0 into api/A0_WebApi; Dispose stops the server. Slot modes are switched with
 * ServerFixture.ChangeA0, which writes the admin database and waits until the slot's settings
 * match before the API is called again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using EcoSpaceGenericx;
using Eco.DataRepresentation;
using MDriven.WebApi.Client;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class PersistenceApiTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();
        private readonly HttpClient _a0;

        public PersistenceApiTests()
        {
            _server.StartWithSampleModel(out _);
            RunningModelEcoSpaceBase.ReturnEcoSpace(ServerFixture.AddPeople(out _));
            _a0 = _server.PersistenceClient("A0_WebApi");
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Fetches every Person through the API and returns the Datablock of the answer.
        /// </summary>
        private Datablock FetchPersons() => ((FetchResult)WEBAPIProxy.GenericSend(_a0, "Fetch", new FetchArgs { ClassName = "Person" }, typeof(FetchResult))).Datablock;

        /// <summary>
        /// A new person with temporary key -1 and only member 0, the name, set.
        /// </summary>
        private static Datablock NewPerson(string name)
        {
            var block = new Datablock();
            var person = block.GetEnsuredObjectContents(new DefaultId(-1, 0));
            person.ExistenceState = ExistenceState.NotLoaded;
            person.SetMember(0, name);
            return block;
        }

        [Fact]
        public void FetchAndUpdateThroughThePersistenceApi()
        {
            Assert.StartsWith("MDrivenServer_1_2_", _a0.GetStringAsync("SupportsWebApi").GetAwaiter().GetResult());
            // Checksum 0 does not match the model, so the difference data, which names Person, is
            // returned.
            Assert.Contains("Person:", _a0.GetStringAsync("CompareChecksumReturnDiffData?checksum=0").GetAwaiter().GetResult());
            // With no closing scheduled the answer is an empty string.
            Assert.Equal("", _a0.GetStringAsync("GetScheduledClosing").GetAwaiter().GetResult());
            // The predicate always passes, so ChangeA0 returns after its first check of the slot
            // settings.
            ServerFixture.ChangeA0(app => { app.ScheduledClosingTime = new DateTime(2030, 1, 2, 3, 4, 0); app.ScheduledClosingMessage = "bye"; }, s => true);
            // The time is formatted as yyyy-MM-dd HH:mm inside an r element.
            Assert.Equal("<r><time>2030-01-02 03:04</time><message>bye</message></r>", _a0.GetStringAsync("GetScheduledClosing").GetAwaiter().GetResult());

            // Names are sorted before comparing, since fetch order is not relied on.
            Assert.Equal(new[] { "Ann", "Bo" }, FetchPersons().List.Select(o => o.GetMember(0)).OrderBy(n => n).ToArray());
            var answer = (UpdateAnswer)WEBAPIProxy.GenericSend(_a0, "Update", new UpdateArgs { Datablock = NewPerson("Cy") }, typeof(UpdateAnswer));
            // Translations[0] holds the temporary key -1, and Translations[1] holds the id the
            // server gave; the fetch below finds Cy under that id.
            Assert.Equal(-1, Convert.ToInt32(answer.Translations[0].Key));
            Assert.Contains(FetchPersons().List, o => Equals(o.GetMember(0), "Cy") && Equals(o.ObjectId, answer.Translations[1]));

            ServerFixture.ChangeA0(app => app.ServerMode = ServerMode.HistorySlave, s => s.ServerMode == ServerMode.HistorySlave);
            // A HistorySlave slot refuses updates with an HTTP error, and the fetch afterwards
            // shows nothing was stored.
            Assert.ThrowsAny<HttpRequestException>(() => WEBAPIProxy.GenericSend(_a0, "Update", new UpdateArgs { Datablock = NewPerson("Dee") }, typeof(UpdateAnswer)));
            Assert.DoesNotContain(FetchPersons().List, o => Equals(o.GetMember(0), "Dee"));
        }
    
        [Fact]
        public void CommitsAreKeptForSyncingClientsAndSlaves()
        {
            // Master mode with cache invalidation on; the wait ends only when the slot settings
            // show both.
            ServerFixture.ChangeA0(app => { app.ServerMode = ServerMode.Master; app.CacheInvalidationEnabled = true; }, s => s.ServerMode == ServerMode.Master && s.CacheInvalidationEnabled);
            var api = _server.NewClient();
            _server.Api(api, "ServiceAdmin_WebApi/Login", "{\"User\":\"modeler\",\"Password\":\"secret12\"}", out _);
            _server.Api(api, "ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(ServerFixture.SampleModel) + "\"}", out _);
            // Resubmitting the model makes version 2, which the wait checks for.
            ServerFixture.WaitFor(() => _server.Get(api, "/api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0", out _).Contains("Current Version 2 DatabaseUpdated"));
            // The old client is disposed, and the update below is sent through a newly logged-in
            // one.
            _a0.Dispose();
            var a0 = _server.PersistenceClient("A0_WebApi");
            var answer = (UpdateAnswer)WEBAPIProxy.GenericSend(a0, "Update", new UpdateArgs { Datablock = NewPerson("Cy") }, typeof(UpdateAnswer));
            // In master mode an update returns a positive commit version.
            Assert.True(answer.Version > 0);

            // Asking from the update's own version returns a block with that id, which Single
            // requires to appear exactly once.
            var sync = (SyncAnswer)WEBAPIProxy.GenericSend(a0, "GetChangesSince", new SyncArgs { FromVersion = answer.Version }, typeof(SyncAnswer));
            var block = sync.Blocks.Single(b => b.Id == answer.Version);
            // The created object appears in the block's changes as NotLoaded, carrying its name.
            Assert.Contains(block.Changes.List, o => o.ExistenceState == ExistenceState.NotLoaded && Equals(o.GetMember(0), "Cy"));

            // A cursor one below the version gives exactly that one block, with no more pending.
            var blocks = (MDrivenSyncBlockResult)WEBAPIProxy.GenericSend(_server.PersistenceClient("ServiceAdmin_WebApi"), "GetSyncBlocksFromCursorTime", new MDrivenSyncBlockArgs { Appslot = "A0", CursorVersionId = answer.Version - 1 }, typeof(MDrivenSyncBlockResult));
            Assert.Equal(answer.Version, blocks.Blocks.Single().VersionId);
            Assert.False(blocks.ThereAreMoreBlocks);

            using var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + System.IO.Path.Combine(_server.AppData, "DatabaseCompact.sdf"));
            db.Open();
            var cmd = db.CreateCommand();
            // The new object's id must be recorded once as a created Person in the slot's
            // recently-updated cache table.
            cmd.CommandText = "select count(*) from A0_MDrivenCache_RecentlyUpdated where classname='Person' and membername='**created' and id='" + answer.Translations[1].Key + "'";
            Assert.Equal(1L, cmd.ExecuteScalar());
        }

        /// <summary>
        /// Reads a job's LastExecution from the admin database; it is null until the job has run,
        /// and Single throws if no job or more than one has that name.
        /// </summary>
        private static DateTime? LastExecution(string job)
        {
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            es.Active = true;
            var res = es.Extents.AllInstances<ServerSideViewModel>().Single(j => j.Name == job).LastExecution;
            AppCompleteAdminEcoSpace.BorrowedReturn(es);
            return res;
        }

        /// <summary>
        /// Sends one viewmodel streaming action on _a0 and casts the answer.
        /// </summary>
        private ViewModelFetchAnswer Stream(string action, ViewModelFetchArgs args) => (ViewModelFetchAnswer)WEBAPIProxy.GenericSend(_a0, action, args, typeof(ViewModelFetchAnswer));

        [Fact]
        public void ViewModelFetchIsStreamedAndClientsAskJobsToRunAtOnce()
        {
            var start = new ViewModelFetchArgs { ViewModel = "PeopleNamed" };
            // PeopleNamed takes the vName variable, here Ann.
            start.Variables.Add(new ViewModelVariable { Name = "vName", Value = "Ann" });
            var guid = Stream("FetchViewModelStart", start).Guid;
            var ids = new ObjectIdList();
            // CursorLastSeen -1 asks for every id; the wait ends once both of Ann's ids, hers and
            // her car's, are listed.
            ServerFixture.WaitFor(() => (ids = Stream("FetchViewModelIds", new ViewModelFetchArgs { Guid = guid, CursorLastSeen = -1 }).Ids).Count == 2);
            // Cursor 0 returns the ids after the first one, here only ids[1].
            Assert.Equal(new[] { ids[1] }, Stream("FetchViewModelIds", new ViewModelFetchArgs { Guid = guid, CursorLastSeen = 0 }).Ids.ToArray());

            var objects = Stream("FetchViewModelObjects", new ViewModelFetchArgs { Guid = guid, Ids = ids }).Datablock;
            var ann = objects.GetObjectContents(ids[0]);
            // Member 0 is the name and member 1 the age, as saved by AddPeople.
            Assert.Equal(new object[] { "Ann", 30 }, new[] { ann.GetMember(0), ann.GetMember(1) });
            var car = objects.GetObjectContents(ids[1]);
            // The car's member 1 is a single association whose id is Ann's.
            Assert.Equal(ids[0], ((SingleAssociationEnd)car.GetMember(1)).Id);
            Assert.Equal(2, objects.List.Count);

            // A name that is no job is not queued; the job that is named runs, and so do the others.
            Stream("RunServerSideViewModel", new ViewModelFetchArgs { ViewModel = "NoSuchJob" });
            // After the unknown job name the run-asap queue stays empty.
            Assert.Equal("", ServerSideViewModel.PeekRunAsapInfo());
            // The time is taken before the request, so any later LastExecution shows a run caused
            // by it or after it.
            var asked = DateTime.Now;
            Stream("RunServerSideViewModel", new ViewModelFetchArgs { ViewModel = "PersonCard" });
            // By the time it is checked, the job is either still queued or has already run.
            Assert.True(ServerSideViewModel.PeekRunAsapInfo() == "PersonCard" || LastExecution("PersonCard") > asked);
            // Waits until the queue is empty and PersonCard has run, then until AgeFixer has run
            // after the request as well.
            ServerFixture.WaitFor(() => ServerSideViewModel.PeekRunAsapInfo() == "" && LastExecution("PersonCard") > asked, 120);
            ServerFixture.WaitFor(() => LastExecution("AgeFixer") > asked, 120);
        }
    }
}
