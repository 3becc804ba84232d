/*
 * Keeps a slave app slot's database in step with a master server, and declares the admin service
 * contracts. The slave pulls commit blocks from the master over HTTP, starting after the highest
 * VersionId it already holds, and stores them unmerged in the MDrivenServerSynk table. A separate
 * pass applies those rows, oldest first, through the slot's persistence mapper and stamps each one
 * with a merge time. If a stored row carries a model id that differs from the model running
 * locally, merging stops and the caller receives that id, which InitiateSlaveModelUpdate can use
 * to fetch and submit the matching model. Old rows are pruned by age in batches, and a failed
 * fetch makes later fetches wait one minute through a shared static timestamp.
 */
using AppCompleteGeneric;
using AppCompleteGenericCommon;
using Eco.Persistence;
using Eco.Persistence.Connection;
using static Eco.Persistence.PersistenceMapperDb;
using MDriven.MDrivenServer;
using MDriven.Persistence;
using MDriven.WebApi.Client;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Collections.Generic;
using System.Net;
using EcoSpaceGenericx;
using MDriven.Persistence.NetStandard;
using Eco.Services;
using AccessManagement;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using MDriven.Net.Http;
using TurnkeyInterfaces;
using static AppCompleteGeneric.ServerSideJobDefinition.Jobtype.Task;
using Microsoft.Extensions.Caching.Memory;
using Eco.Core.Utils.Threads;

namespace AppCompleteGeneric.admin
{
    /// <summary>
    /// Stateless static helpers. The only state shared between calls is the fetch hold-off
    /// timestamp declared further down.
    /// </summary>
    public static class MDrivenServerSlaveWork
    {
        /// <summary>
        /// Fetch step of the slave cycle. It reads the local cursor, logs in at the master, asks
        /// for the blocks after that cursor and inserts them in one transaction. It does nothing
        /// when no master URL is configured or when a recent failure is still holding fetches back.
        /// </summary>
        static public void GetMasterCommitBlocksForThisSlave(MDriven.MDrivenServer.DatabaseIdentity dbid, AppSlotSettings appslotSettings, out bool thereAreMoreBlocks)
        {
            // Stays false unless the master answers that it holds more blocks than it sent.
            thereAreMoreBlocks = false;
            // A slot with no master URL is not acting as a slave, so the call only logs and
            // returns with thereAreMoreBlocks still false.
            if (string.IsNullOrEmpty(appslotSettings.MasterWhenSlaveURL))
            {
                Common.CentralLogging("This slave does NOT have a MasterWhenSlaveURL");
                return;
            }
            // A failed fetch sets this timestamp one minute ahead, so calls in that minute return
            // at once instead of hitting the master again.
            if (_sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil >= DateTime.Now)
            {
                Common.CentralLogging("Due to earlier problems we let the master rest this many more Seconds: "
                    + (_sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil - DateTime.Now).TotalSeconds.ToString());
                return;
            }
            //master ~ client
            using var client = GetMasterMDrivenServerHttpClient(appslotSettings);

            // The mapper is taken from the slot pool here and handed back in the outer finally,
            // even when an exception is rethrown.
            var thePMDB = CommonServer.GetPMDBForAppSlot(dbid);
            try
            {
                // -1 is the cursor sent when the table is empty or max() yields null, so that the
                // master starts from the beginning.
                int maxVersionId = -1;
                if (thePMDB != null)
                {
                    var db = thePMDB.RetrieveDatabaseConnection();
                    db.Open();
                    try
                    {
                        var q = db.GetQuery();
                        try
                        {
                            // Blocks are inserted with the master's VersionId, so the highest
                            // local VersionId marks how far this slave has already copied.
                            q.AssignSqlText("select max(VersionId) as maxVersionId from MDrivenServerSynk");
                            q.Open();
                            while (!q.Eof)
                            {
                                var fld = q.FieldByName("maxVersionId");
                                if (fld != null && fld.Value != null)
                                    maxVersionId = fld.AsInt32;
                                q.Next();
                            }
                            q.Close();
                        }
                        finally
                        {
                            db.ReleaseQuery(q);
                        }
                    }
                    finally
                    {
                        db.Close();
                        thePMDB.ReturnDatabaseConnection(db);
                    }

                    try
                    {
                        // Login happens on every fetch, using the same HttpClient, before the
                        // block request is sent.
                        EnsureLoggedInAtMaster(client, appslotSettings.MasterWhenSlaveUser, appslotSettings.MasterWhenSlavePWD);
                        var args = new MDrivenSyncBlockArgs();
                        args.Appslot = appslotSettings.MasterWhenSlaveAppSlot;
                        // The master is asked only for blocks after this cursor. Rows that are
                        // already stored are therefore not requested again.
                        args.CursorVersionId = maxVersionId;
                        var result = MDriven.WebApi.Client.WEBAPIProxy.GenericSend(client, "GetSyncBlocksFromCursorTime", args, typeof(MDrivenSyncBlockResult)) as MDrivenSyncBlockResult;
                        // The flag is passed back to the caller, which can decide to fetch again
                        // right away.
                        thereAreMoreBlocks = result.ThereAreMoreBlocks;
                        if (result.Blocks.Count() > 0)
                        {
                            HandleInsertOfBlocks(result.Blocks, thePMDB, appslotSettings);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only failures in login, fetch or insert set the hold-off. A failure
                        // while reading the local cursor is thrown without delaying later tries.
                        _sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil = DateTime.Now.AddMinutes(1);
                        Common.CentralLogging("Problem in GetMasterCommitBlocksForThisSlave ", ex);
                        throw;
                    }
                }
            }
            finally
            {
                CommonServer.ReturnPMDBForAppSlot(dbid, thePMDB);
            }
        }

        /// <summary>
        /// Each call builds a new client pointed at the master's ServiceAdmin_WebApi route, and the
        /// caller disposes it. The operation names given to GenericSend and PostAsync are resolved
        /// against this base address.
        /// </summary>
        private static HttpClient GetMasterMDrivenServerHttpClient(AppSlotSettings appslotSettings)
        {
            var httpClient = new HttpClient();
            // The configured URL should have no trailing slash, because one is added here before
            // the route.
            var baseUrl = appslotSettings.MasterWhenSlaveURL + "/api/ServiceAdmin_WebApi/";
            httpClient.BaseAddress = new Uri(baseUrl);
            return httpClient;
        }

        /// <summary>
        /// Any answer other than "ok" throws, so no sync or model request is sent without a
        /// successful login.
        /// </summary>
        private static void EnsureLoggedInAtMaster(HttpClient client, string user, string pwd)
        {
            var args = new MDriven.WebApi.Client.Login_Args() { User = user, Password = pwd };
            var result = MDriven.WebApi.Client.WEBAPIProxy.GenericSend(client, "Login", args, typeof(MDriven.WebApi.Client.Login_Result)) as MDriven.WebApi.Client.Login_Result;
            if (result.Result != "ok")
                throw new Exception("Login failed - check url and credentials");
        }

        /// <summary>
        /// Stores fetched blocks as unmerged rows; slavemergetime is left null so the merge pass
        /// will pick them up. All rows go in one transaction, so a failure on any block stores none
        /// of them.
        /// </summary>
        static private void HandleInsertOfBlocks(MDrivenSyncBlock[] blocks, PersistenceMapperAdapter pmdb, AppSlotSettings appSlotSettings)
        {
            var db = pmdb.RetrieveDatabaseConnection();
            db.Open();
            try
            {
                // With one transaction for the batch, the cursor read on the next fetch never
                // points past a block that failed to store.
                db.StartTransaction();
                var exec = db.GetExecQuery();
                try
                {
                    // Every row in this batch gets the same copy time, which records when the
                    // slave received them, apart from the master's own Time.
                    var slaveCopyTime = DateTime.UtcNow;
                    exec.AssignSqlText("insert into MDrivenServerSynk " +
                        " (Time,CommitBlock,modelid,slaveCopyTime,VersionId) " +
                        " values (:time,:CommitBlock,:modelid,:slaveCopyTime,:VersionId) " +
                        " ");
                    foreach (var blk in blocks)
                    {
                        var time_param = exec.ParamByName("time");
                        time_param.DbType = appSlotSettings.CESafeDateTimeDBType;
                        time_param.Value = blk.Time;
                        var slaveCopyTime_param = exec.ParamByName("slaveCopyTime");
                        slaveCopyTime_param.DbType = appSlotSettings.CESafeDateTimeDBType;
                        slaveCopyTime_param.Value = slaveCopyTime;
                        var block_param = exec.ParamByName("CommitBlock");
                        block_param.DbType = DbType.Binary;
                        // Only Changes and OldValues are carried into the stored shell. The merge
                        // pass later deserializes this same type from the CommitBlock column.
                        var dataShell = new CommitBlockSerielizable();
                        dataShell.Changes = blk.CommitBlock.Changes;
                        dataShell.OldValues = blk.CommitBlock.OldValues;
                        block_param.Value = BinarySerializer.Serialize<CommitBlockSerielizable>(dataShell);
                        var modelid_param = exec.ParamByName("modelid");
                        modelid_param.DbType = DbType.String;
                        modelid_param.Value = blk.ModelId;
                        var version_param = exec.ParamByName("VersionId");
                        version_param.DbType = DbType.Int32;
                        version_param.Value = blk.VersionId;
                        // The same exec query is reused for every block; each loop pass reassigns
                        // all five parameters before executing.
                        exec.ExecSql();
                    }
                    db.Commit();
                }
                catch
                {
                    // Rollback undoes every insert made in this batch, and the rethrow reaches the
                    // caller's catch, which sets the hold-off.
                    db.RollBack();
                    throw;
                }
                finally
                {
                    db.ReleaseExecQuery(exec);
                }
            }
            finally
            {
                db.Close();
                pmdb.ReturnDatabaseConnection(db);
            }
        }
        /// <summary>
        /// Earliest time at which the next fetch from the master may run. It starts at load time,
        /// so a first call is not held back.
        /// </summary>
        static DateTime _sinceLastGetSyncBlocksFailedWeWillHoldOfOnNewTriesUntil = DateTime.Now;

        /// <summary>
        /// Merge step of the slave cycle. It applies stored blocks one at a time, each in its own
        /// transaction, oldest Time first, until none are left, 5000 iterations have run, or a
        /// block needs a different model. In that last case modelOutOfSync is true and
        /// modelidForNeededModel holds the id found on the row.
        /// </summary>
        internal static void CheckAndPerformMergeInThisSlave(MDriven.MDrivenServer.DatabaseIdentity dbid, AppSlotSettings appslotSettings, out bool modelOutOfSync, out string modelidForNeededModel)
        { 
            modelOutOfSync = false;
            modelidForNeededModel = "";
            var started = DateTime.UtcNow;

            // Both the mapper and its connection are returned in the finally, after every path
            // including the model-mismatch break.
            var thePMDB = CommonServer.GetPMDBForAppSlot(dbid);
            var db = thePMDB.RetrieveDatabaseConnection();
            try
            {
                var thePMP = CommonServer.GetPMPInstanceForAppSlot(dbid);

                if (thePMDB != null && thePMP != null)
                {
                    // The type system checksum identifies the model this slot is running, and it
                    // is compared with the modelid stored on each block.
                    var typesystem = thePMP.GetTypeSystemService(true);
                    var modelOnServer = typesystem.TypeSystem.CheckSum.ToString();
                    // In Release mode the comparison uses the configured
                    // ModelIdBeforeHistoryTransformation instead of the live checksum.
                    if (appslotSettings.ServerMode == ServerMode.Release)
                        modelOnServer = appslotSettings.ModelIdBeforeHistoryTransformation; //a hack

                    // Status fields are refreshed once, before any merging, so they describe the
                    // table as it was at the start of this call.
                    UpdateMergeStatusFields(appslotSettings, db);

                    bool hadRows = true;
                    int blocksMerged = 0;
                    // blocksMerged counts loop passes, including the last one that finds no row.
                    // At most 5000 blocks are handled per call, and the rest wait for the next
                    // call.
                    while (hadRows && blocksMerged<5000)
                    {
                        hadRows = false;
                        started = DateTime.UtcNow;
                        blocksMerged++;

                        // Each pass has its own transaction, so applying a block and marking it
                        // merged either both commit or both roll back.
                        db.Open();
                        db.StartTransaction();
                        IQuery q = db.GetQuery();
                        bool queryIsOpen = false;
                        var execQ = db.GetExecQuery();
                        try
                        {
                            // One row per pass, oldest first by Time, among rows not yet merged.
                            // This keeps blocks in the order the master produced them.
                            q.AssignSqlText("select top 1 id,[time],CommitBlock,modelid from MDrivenServerSynk where slavemergetime is null order by [time]");
                            q.Open();
                            queryIsOpen = true;
                            if (!q.Eof)
                            {
                                var modelid = q.FieldByName("modelid").Value as string;
                                // On a model mismatch the row stays unmerged. The next merge, once
                                // the right model is in place, starts again from this same block.
                                if (modelid.CompareTo(modelOnServer) != 0)
                                {
                                    modelOutOfSync = true;
                                    modelidForNeededModel = modelid;
                                    q.Close();
                                    queryIsOpen = false;
                                    db.Commit();
                                    break;
                                }
                                hadRows = true;
                                // The block is decoded from the bytes written by
                                // HandleInsertOfBlocks.
                                var blockBytes = q.FieldByName("CommitBlock").Value as byte[];
                                CommitBlockSerielizable dataContent = null;
                                // An empty CommitBlock applies no changes, but the row is still
                                // marked as merged below.
                                if (blockBytes.Length != 0)
                                    dataContent = BinarySerializer.Deserialize<CommitBlockSerielizable>(blockBytes);
                                // The id is read before the query is closed, because the update
                                // below needs it after q.Close.
                                int idFldVal = (int)q.FieldByName("id").Value;
                                try
                                {
                                    int updateLimit = 25000; //since sqlserver default max lines =  2100/objectfields
                                    // This limit should be identical to the MDrivenserver slave_client limit 25k records
                                    if (dataContent != null)
                                    {
                                        // A block smaller than the limit is applied in one Update
                                        // call. Larger ones are cut into slices below.
                                        if (dataContent.Changes.List.Count < updateLimit)
                                            (thePMDB as IPersistenceMapper).Update(dataContent.Changes, null, out var section, out var transn, out var syncv, out var result);
                                        else //iff more than updateLimit objects are in the block - updating them one by one - since PMD.Update prohibits > updateLimit objects in 1 update
                                        {
                                            // Capacity is set to the full count, but each slice is
                                            // cleared after it is flushed, so it never holds more
                                            // than updateLimit entries.
                                            var slicedDataBlock = new Eco.DataRepresentation.Datablock(dataContent.Changes.List.Count);
                                            while (dataContent.Changes.List.Count > 0)
                                            {
                                                var dataItem = dataContent.Changes.List[0];
                                                slicedDataBlock.List.Add(dataItem);
                                                dataContent.Changes.List.RemoveAt(0);
                                                // A slice is flushed as soon as it reaches
                                                // updateLimit or the source list runs empty. Flushed
                                                // slices therefore hold updateLimit objects, and
                                                // the last one holds the remainder. For example,
                                                // 60001 objects give two slices of 25000 and a final
                                                // slice of 10001.
                                                if (slicedDataBlock.List.Count >= updateLimit || dataContent.Changes.List.Count == 0)
                                                {
                                                    (thePMDB as IPersistenceMapper).Update(slicedDataBlock, null, out var section, out var transn, out var syncv, out var result);
                                                    // Clearing the slice lets the same block object
                                                    // collect the next batch.
                                                    slicedDataBlock.List.Clear();
                                                }
                                            }
                                        }
                                    }

                                    // The read query is closed before the exec query runs on the
                                    // same connection and transaction.
                                    q.Close();
                                    queryIsOpen = false;
                                    // Marking the row as merged is what makes the next pass's
                                    // select move on to the next oldest block.
                                    execQ.AssignSqlText("update MDrivenServerSynk set slavemergetime=:mergetime where id=:id");
                                    var datetime_param = execQ.ParamByName("mergetime");
                                    datetime_param.DbType = appslotSettings.CESafeDateTimeDBType;
                                    // The merge time is the start of this pass, set in the loop,
                                    // not the moment of commit.
                                    datetime_param.Value = started;

                                    var id_param = execQ.ParamByName("id");
                                    id_param.DbType = DbType.Int32;
                                    id_param.Value = idFldVal;
                                    execQ.ExecSql();
                                    db.Commit();
                                }
                                catch (Exception ex)
                                {
                                    if (queryIsOpen)
                                        q.Close();

                                    // Rollback undoes both the applied changes and the merge mark,
                                    // so the block stays unmerged and will be tried again.
                                    db.RollBack();
                                    // Lists each object in the block as class id, key and
                                    // existence state, to identify which objects were involved in
                                    // the failure.
                                    string ids = "";
                                    if (dataContent != null)
                                    {
                                        foreach (var item in dataContent.Changes.List)
                                        {
                                            ids = ids + "\r\n" + item.ObjectId.ClassId.ToString() + "-" + item.ObjectId.Key?.ToString() + " " + item.ExistenceState.ToString();
                                        }
                                    }
                                    // The original exception is kept as the inner exception, and
                                    // it stops the whole merge loop.
                                    throw new Exception("SlaveMerge failed id:" + idFldVal.ToString() + ids, ex);
                                }
                            }
                            else
                                q.Close();
                        }
                        finally
                        {
                            db.ReleaseExecQuery(execQ);
                            db.ReleaseQuery(q);
                        }
                    }
                }
            }
            finally
            {
                db.Close();
                thePMDB.ReturnDatabaseConnection(db);
                CommonServer.ReturnPMDBForAppSlot(dbid, thePMDB);
            }
        }

        /// <summary>
        /// Fills four status fields on the settings object from the sync table: the newest block
        /// time, the newest merged block time, the latest merge stamp and the count of rows still
        /// unmerged.
        /// </summary>
        static private void UpdateMergeStatusFields(AppSlotSettings appslotSettings, IDatabase db)
        {
            var q = db.GetQuery();
            try
            {
                q.AssignSqlText("select max([time])from MDrivenServerSynk");

                q.Open();
                // q[0] is the single unnamed aggregate column that each of these selects returns.
                appslotSettings.LatestTimeSeenInSlave = (DateTime?)q[0].Value;
                q.Close();
                q.AssignSqlText("select max([time])from MDrivenServerSynk where not slavemergeTime is null");
                q.Open();
                appslotSettings.SlaveMergedToTime = (DateTime?)q[0].Value;
                q.Close();
                q.AssignSqlText("select max(slavemergeTime) from MDrivenServerSynk");
                q.Open();
                appslotSettings.LatestTimeMergeInSlave = (DateTime?)q[0].Value;
                q.Close();
                // The unmerged count here is the same set of rows the merge loop goes through.
                q.AssignSqlText("select count(*) from MDrivenServerSynk where slavemergetime is null");
                q.Open();
                appslotSettings.LatestCountUnmergedInSlave = (int?)q[0].Value;
                q.Close();
            }
            finally
            {
                db.ReleaseQuery(q);
            }
        }

        /// <summary>
        /// Sends a fire-and-forget GET to each configured URL. The call does not wait for any
        /// reply.
        /// </summary>
        static public void PingOtherServers(MDriven.MDrivenServer.DatabaseIdentity dbid, AppSlotSettings appslotSettings)
        {
            try
            {
                if (appslotSettings.PingServers != null)
                {
                    foreach (var item in appslotSettings.PingServers)
                    {
                        //HAX simple server notification
                        var wc = new WebClient();
                        // Errors from the asynchronous request are only logged, in this completion
                        // handler. They are not raised to the caller.
                        wc.DownloadStringCompleted += (s, e) =>
                        {
                            if (e.Error != null)
                                Common.CentralLogging("Problem pinging " + item, e.Error);
                        };
                        // An exception thrown while starting one request leaves this loop, so the
                        // URLs after it in the list are not pinged in this call.
                        wc.DownloadStringAsync(new Uri(item));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised while setting up the pings are logged and never rethrown.
                Common.CentralLogging("PingOtherServers ", ex);
            }
        }



        /// <summary>
        /// Deletes up to 10000 of the oldest rows in MDrivenServerSynk that are older than MasterQueueLengthInDays
        /// Only active when MasterQueueLengthInDays is set to at least 10
        /// </summary>
        static internal void TruncMDrivenServerSynkTableIfAvailable(MDriven.MDrivenServer.DatabaseIdentity dbid, AppSlotSettings appslotSettings)
        {
            // No value, or a value below 10 days, leaves the table untouched.
            if (!appslotSettings.MasterQueueLengthInDays.HasValue)
                return;
            if (appslotSettings.MasterQueueLengthInDays.Value < 10)
                return;
            var thePMDB = CommonServer.GetPMDBForAppSlot(dbid);
            var db = thePMDB.RetrieveDatabaseConnection();
            try
            {
                var thePMP = CommonServer.GetPMPInstanceForAppSlot(dbid);

                if (thePMDB != null && thePMP != null)
                {
                    // The cutoff is midnight today minus the configured days. With 30 days, rows
                    // whose Time is earlier than today's date minus 30 days qualify.
                    var checkDate = DateTime.Today.AddDays(-appslotSettings.MasterQueueLengthInDays.Value);
                    bool hadRows = false;
                    var q = db.GetQuery();
                    try
                    {
                        // A count is run first so that no transaction is started when nothing is
                        // old enough.
                        q.AssignSqlText("SELECT count(*) FROM[MDrivenServerSynk] where [time]<:theTime ");
                        var datetime_param = q.ParamByName("theTime");
                        datetime_param.DbType = appslotSettings.CESafeDateTimeDBType;
                        datetime_param.Value = checkDate;
                        q.Open();
                        if (!q.Eof)
                        {
                            var val = q[0].AsInt32;
                            if (val > 0)
                                hadRows = true;
                        }
                        q.Close();
                    }
                    finally
                    {
                        db.ReleaseQuery(q);
                    }
                    // This return still passes through the outer finally, which closes the
                    // connection and returns the mapper.
                    if (!hadRows)
                        return;

                    // Each call removes at most 10000 rows. A longer backlog is removed over
                    // several calls, oldest first.
                    db.StartTransaction();
                    var execQ = db.GetExecQuery();
                    try
                    {
                        try
                        {
                            // The ids to delete are chosen in a subquery with TOP and ORDER BY, so
                            // the oldest qualifying rows are removed first.
                            execQ.AssignSqlText("delete from MDrivenServerSynk where id in (select top 10000 id from MDrivenServerSynk where [time] < :theTime order by [time])");
                            var datetime_param = execQ.ParamByName("theTime");
                            datetime_param.DbType = appslotSettings.CESafeDateTimeDBType;
                            datetime_param.Value = checkDate;
                            execQ.ExecSql();
                            db.Commit();
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is rolled back and logged but not rethrown, so the
                            // caller carries on.
                            db.RollBack();
                            Common.CentralLogging("Problem in TruncMDrivenServerSynkTable ", ex);
                        }
                    }
                    finally
                    {
                        db.ReleaseExecQuery(execQ);
                    }
                }
            }
            finally
            {
                db.Close();
                thePMDB.ReturnDatabaseConnection(db);
                CommonServer.ReturnPMDBForAppSlot(dbid, thePMDB);
            }
        }


        /// <summary>
        /// Fetches a model from the master and submits it to this slot. It blocks on each HTTP call
        /// and throws if login or the download fails.
        /// </summary>
        static public void InitiateSlaveModelUpdate(AppSlotSettings appslotSettings, string modelidForNeededModel)
        {
            //master ~ client
            using var client = GetMasterMDrivenServerHttpClient(appslotSettings);

            EnsureLoggedInAtMaster(client, appslotSettings.MasterWhenSlaveUser, appslotSettings.MasterWhenSlavePWD);

            byte[] content;

            HttpResponseMessage response = null;

            // An empty id asks for the master's current model. Otherwise the exact model named on
            // the unmerged block is requested.
            if (string.IsNullOrEmpty(modelidForNeededModel))
            {
                response = client.PostAsync($"DownloadCurrentModel?appSlot={appslotSettings.MasterWhenSlaveAppSlot}", null).Result;
            }
            else
            {
                response = client.PostAsync($"DownloadModelWithModelId?appSlot={appslotSettings.MasterWhenSlaveAppSlot}&modelid={modelidForNeededModel}", null).Result;
            }

            if (response != null && response.IsSuccessStatusCode)
            {
                // The body is a JSON string literal holding base64 text. Removing the quotes
                // leaves the raw base64, which is decoded into the model bytes.
                var retString = response.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                content = Convert.FromBase64String(retString);
            }
            else
            {
                // A failed status throws with the HTTP reason phrase, and the model is not
                // submitted.
                throw new Exception(response.ReasonPhrase);
            }

            // The model id is used both for the "Slave" label and as its own argument. An empty id
            // gives the bare label "Slave".
            if (content != null)
                CommonServer.SubmitNewModel(content, appslotSettings.DBId, true, "Slave" + modelidForNeededModel, modelidForNeededModel, "");
        }
    }
}

namespace AppCompleteGeneric
{
    /// <summary>
    /// WCF admin contract for model deployment, status, server-side jobs, sync block export and
    /// admin database copy operations. The attribute makes WCF call KnownTypesHelper.GetKnownTypes
    /// to learn extra types it must be able to serialize.
    /// </summary>
    [ServiceKnownType("GetKnownTypes", typeof(KnownTypesHelper))]
    [ServiceContract(Namespace = "AppCompleteGeneric")]
    public interface IServiceAdmin
    {
       [OperationContract]
        string SubmitNewModel(byte[] modlrcontent, string appSlot, bool automatedDeploy, bool isOnlyCheckRequested = false, string twoFactorUploadCode="");

        [OperationContract]
        string CurrentStatus(string appSlot);

        [OperationContract]
        string UpdateServerSideJobs(string appSlot, ServerSideJobDefinition[] jobs);

        [OperationContract]
        byte[] DownloadCurrentModel(string appSlot);

        [OperationContract]
        void GetSyncBlocksFromCursorTime(string appslot, int aCursorVersionId, out MDrivenSyncBlock[] blocks, out bool thereAreMoreBlocks);

        [OperationContract]
        byte[] DownloadModelWithModelId(string appSlot, string modelid);

        [OperationContract]
        byte[] ExtractAdminDBCopy(out string infostr); //Get a copy of all the changes - with new PMP

        [OperationContract]
        string InjectAdminDB(byte[] newdb); //Put a copy of all the changes in the Admindb

        [OperationContract]
        string SnapshotAdminDB(); //Make snapshot for backup 
    }

    /// <summary>
    /// A separate WCF contract holding only the portal push operation.
    /// </summary>
    [ServiceContract(Namespace = "AppCompleteGeneric")]
    public interface IServiceAdminTurnkey
    {
        [OperationContract]
        string PortalPush(PortalPushConfiguration configuration);
    }
}
