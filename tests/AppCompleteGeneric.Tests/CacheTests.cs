/*
 * Follows the cache manifest tables that the server keeps for the PersonCard view model in slot A0
 * of the sample model. After turning on cache invalidation and master mode, uploading the model
 * and adding people, the test waits for manifest heads to appear. It then renames one person,
 * deletes another, and follows the heads in the SQLite file, finally deleting one module through
 * the app bridge. Scalar opens its own connection for each query. ChangePeople borrows a
 * running-model eco space and saves before returning it, so each change is stored before the next
 * wait starts.
 */
using System;
using System.Linq;
using EcoSpaceGenericx;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AppCompleteGeneric.Tests
{
    public class CacheTests : IDisposable
    {
        private readonly ServerFixture _server = new ServerFixture();

        public CacheTests() { _server.StartWithSampleModel(out _); }
        public void Dispose() => _server.Dispose();

        /// <summary>
        /// ExecuteScalar gives the first column of the first row, or null when there is no row;
        /// SQLite counts come back as long, hence the 1L and 0L in the asserts.
        /// </summary>
        private object Scalar(string sql)
        {
            using var db = new SqliteConnection("Data Source=" + System.IO.Path.Combine(_server.AppData, "DatabaseCompact.sdf"));
            db.Open();
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        private void ChangePeople(Action<Eco.Handles.DefaultEcoSpace> change)
        {
            var es = RunningModelEcoSpaceBase.Borrow(ServerFixture.CurrentChecksum(), () => ServerFixture.SampleModel, "", "");
            es.Active = true;
            change(es);
            es.UpdateDatabase();
            RunningModelEcoSpaceBase.ReturnEcoSpace(es);
        }

        [Fact]
        public void CachedJobsKeepManifestsThatChangesInvalidate()
        {
            var api = _server.NewClient();
            _server.Api(api, "ServiceAdmin_WebApi/Login", "{\"User\":\"modeler\",\"Password\":\"secret12\"}", out _);
            ServerFixture.ChangeA0(app => { app.CacheInvalidationEnabled = true; app.ServerMode = ServerMode.Master; }, s => s.CacheInvalidationEnabled && s.ServerMode == ServerMode.Master);
            _server.Api(api, "ServiceAdmin_WebApi/SubmitNewModel", "{\"AppSlot\":\"A0\",\"Modlrcontent\":\"" + Convert.ToBase64String(ServerFixture.SampleModel) + "\"}", out _);
            // The upload runs in the background, so people are added only after the slot reports
            // version 2 with its database updated.
            ServerFixture.WaitFor(() => _server.Get(api, "/api/ServiceAdmin_WebApi/CurrentStatus?appSlot=A0", out _).Contains("Current Version 2 DatabaseUpdated"));
            RunningModelEcoSpaceBase.ReturnEcoSpace(ServerFixture.AddPeople(out var annId));
            // The returned id carries a prefix before '!'. The numeric part after it is the root
            // id stored in the manifest tables and later parsed as an int.
            var ann = annId.Split('!')[1];

            // Counts PersonCard heads that are not invalidated; two are expected here, and after
            // one person is deleted only one remains.
            const string heads = "select count(*) from A0_MDrivenCache_ManifestHead where viewmodel='PersonCard' and invalidated is null";
            ServerFixture.WaitFor(() => Convert.ToInt32(Scalar(heads)) == 2, 120);
            Assert.Equal(1L, Scalar("select count(*) from A0_MDrivenCache_ManifestRow r join A0_MDrivenCache_ManifestHead h on r.HeadID=h.RowID where h.rootid='" + ann + "' and r.membername='Name'"));
            Assert.Contains("PersonCard", AppCompleteGenericCommon.Common.AppBridge.GetUpdatedCacheModules(true));

            // Keeps the head's current updated stamp, so the wait below can see it change after
            // the rename.
            var updated = Scalar("select updated from A0_MDrivenCache_ManifestHead where rootid='" + ann + "'");
            ChangePeople(es => es.Ocl.Evaluate("Person.allInstances->select(p|p.Name='Ann')->first").GetValue<Eco.ObjectRepresentation.IObject>().Properties["Name"].SetValue("Annie"));
            // Requires both a new stamp and a head that is not invalidated, so a head that has
            // been invalidated but not yet rebuilt does not pass.
            ServerFixture.WaitFor(() => !Equals(Scalar("select updated from A0_MDrivenCache_ManifestHead where rootid='" + ann + "' and invalidated is null"), updated) && Scalar("select updated from A0_MDrivenCache_ManifestHead where rootid='" + ann + "' and invalidated is null") != null);

            ChangePeople(es => es.Ocl.Evaluate("Person.allInstances->select(p|p.Name='Bo')->first").GetValue<Eco.ObjectRepresentation.IObject>().Delete());
            // After the delete, the other person's head is gone from the table altogether, not
            // merely invalidated.
            ServerFixture.WaitFor(() => Convert.ToInt32(Scalar("select count(*) from A0_MDrivenCache_ManifestHead where viewmodel='PersonCard'")) == 1);

            // Deleting the module by view model and root id removes that root's head rows at once,
            // with no wait needed.
            AppCompleteGenericCommon.Common.AppBridge.DeleteCacheModule("PersonCard", int.Parse(ann));
            Assert.Equal(0L, Scalar("select count(*) from A0_MDrivenCache_ManifestHead where rootid='" + ann + "'"));
        }
    }
}
