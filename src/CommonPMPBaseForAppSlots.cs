/*
 * Configures a SQL persistence mapper for one app slot and records its settings so later changes
 * can be detected. Each submitted commit block can write cache-invalidation rows and, in master
 * mode, a serialized copy of the block to a sync table. Clients catching up read those stored
 * blocks back by version range, and static helpers page through them for slaves and for debugging.
 * Other static methods create the sync, cache, versioning and admin tables, add versioning time
 * columns and prune old version history. Database work borrows a mapper and a connection and
 * releases them in reverse order in nested finally blocks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Eco.Broker;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.Services;
using Eco.FeatureProviders;
using Eco.Persistence.Connection;
using Eco.Ocl.Impl;
using Eco.DataRepresentation;
using Eco.Expressions;
using Eco.Persistence.Impl;
using Eco.Services.Commands;
using Eco.Services.Rules;
using MDriven.MDrivenServer;
using System.Data;
using AppCompleteGenericx;
using AppCompleteGeneric.admin;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Abstract base for per-slot providers. A subclass must call SetTypeAndIdentityAndInit before
    /// anything that reads settings, because GetSlotSettings looks them up through _dbid, and
    /// HasAppSettingsChanged needs the baseline stored by that call.
    /// </summary>
    public abstract class CommonPMPBaseForAppSlots : CommonPMPBase
    {
        /// <summary>
        /// _dbid is assigned first because GetSlotSettings, used on the last line, depends on it.
        /// The sync handler is attached to the configured mapper before the mapper is assigned to
        /// PersistenceMapper, so the assigned mapper already has it. The result of Copy() on the
        /// current settings becomes the baseline that HasAppSettingsChanged compares against.
        /// </summary>
        protected void SetTypeAndIdentityAndInit(Type ecospacetype, DatabaseIdentity dbid)
        {
            _dbid = dbid;
            EcoSpaceType = ecospacetype;
            var configuredMapper = GetConfiguredSQLPMapper(dbid);
            configuredMapper.SyncHandler = GetConfiguredSyncHandler();
            PersistenceMapper = configuredMapper; //settings and create done after this call 
            _appsettingsAtCreateTime = GetSlotSettings().Copy();
        }

        /// <summary>
        /// Database identity that selects which slot settings GetSlotSettings returns. It holds its
        /// default value until SetTypeAndIdentityAndInit runs.
        /// </summary>
        private DatabaseIdentity _dbid;
        /// <summary>
        /// Baseline settings taken at creation time, compared field by field in
        /// HasAppSettingsChanged.
        /// </summary>
        private EcoSpaceGenericx.AppSlotSettings _appsettingsAtCreateTime;
        /// <summary>
        /// Name of the recently-updated cache table. It is resolved on the first cache invalidation
        /// and then reused for the life of this instance, so the mapper lookup happens only once.
        /// </summary>
        private string _recentlyUpdatedTableName;
        /// <summary>
        /// Makes the "Init" look-ahead branch in OnLoadPersistedCommitBlocks run at most once per
        /// instance. It is set before that fetch runs, so a failing fetch is not retried on later
        /// calls.
        /// </summary>
        private bool _InitialLookIntoTheFutureDone;

        /// <summary>
        /// The settings are looked up again on every call rather than cached. Callers therefore see
        /// the current values for this slot, while _appsettingsAtCreateTime keeps the values from
        /// creation time.
        /// </summary>
        public EcoSpaceGenericx.AppSlotSettings GetSlotSettings()
        {
            return EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(_dbid);
        }

        /// <summary>
        /// Reports a change only for Connstr, Conntype, ServerMode and VersioningCompatible. Other
        /// fields such as CacheInvalidationEnabled or PingServers are not compared. Returns false
        /// when either the current settings or the baseline is null. For example, a ServerMode that
        /// moved from Master to NONE returns true, and an edit to MasterQueueLengthInDays alone
        /// returns false.
        /// </summary>
        public bool HasAppSettingsChanged()
        {
            var settingsNow = GetSlotSettings();
            if (settingsNow != null && _appsettingsAtCreateTime != null)
            {
                // A null current connection string skips this comparison. Clearing Connstr alone
                // is therefore not reported as a change, while any other differing string is
                // reported.
                if (settingsNow.Connstr != null && settingsNow.Connstr.CompareTo(_appsettingsAtCreateTime.Connstr) != 0)
                {
                    return true;
                }
                if (settingsNow.Conntype.CompareTo(_appsettingsAtCreateTime.Conntype) != 0)
                {
                    return true;
                }
                if (settingsNow.ServerMode.CompareTo(_appsettingsAtCreateTime.ServerMode) != 0)
                {
                    return true;
                }
                if (settingsNow.VersioningCompatible.CompareTo(_appsettingsAtCreateTime.VersioningCompatible) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs two independent steps on the settings read once at entry. Cache invalidation runs
        /// when the slot is Master or NONE and the flag is enabled. Storing the commit block in the
        /// sync table runs only for Master. A NONE slot with invalidation on writes cache rows but
        /// stores no block.
        /// </summary>
        protected override void OnSubmittedCommitBlock(OnSubmittedCommitBlockArgs e)
        {
            var appSlotSettings = (GetSlotSettings());
            // Standalone and other modes never write cache-invalidation rows here, even when
            // CacheInvalidationEnabled is true.
            if ((appSlotSettings.ServerMode == ServerMode.Master || appSlotSettings.ServerMode == ServerMode.NONE) && appSlotSettings.CacheInvalidationEnabled)
            {
                HandleCacheInvalidation(e, appSlotSettings);
            }
            if (appSlotSettings.ServerMode == ServerMode.Master)
            {
                // Storing requires the operation parameters to be TUpdateParameters. With any
                // other type, no row is written and ReturnedPersistedCommitBlockHighestId is left
                // as the caller set it.
                var dTUpdateParameters = e.OperationsParams as TUpdateParameters;
                if (dTUpdateParameters != null)
                {
                    var modelid = e.ModelCheckSum;
                    foreach (IDatabase database in dTUpdateParameters.Databases)
                    {
                        IExecQuery ieq = database.GetExecQuery();
                        IQuery ifq = database.GetQuery();
                        // openest is raised after ifq opens and lowered after it closes. The
                        // finally block can then close ifq only if an exception left it open.
                        int openest = 0;
                        try
                        {
                            // Time and slaveMergeTime both receive the same UtcNow value. The date
                            // parameters use the slot's CESafeDateTimeDBType, while CommitBlock is
                            // bound as binary and modelid as a string.
                            ieq.AssignSqlText("insert into MDrivenServerSynk " +
                                              " (Time,CommitBlock,modelid,slaveMergeTime) " +
                                              "values (:inserttime,:CommitBlock,:modelid,:slaveMergeTime)  ");
                            var insertTimeParam = ieq.ParamByName("inserttime");
                            insertTimeParam.DbType = appSlotSettings.CESafeDateTimeDBType;
                            insertTimeParam.Value = DateTime.UtcNow;

                            var slaveMergeTimeParam = ieq.ParamByName("slaveMergeTime");
                            slaveMergeTimeParam.DbType = appSlotSettings.CESafeDateTimeDBType;
                            slaveMergeTimeParam.Value = insertTimeParam.Value;


                            var commitBlockParam = ieq.ParamByName("CommitBlock");
                            commitBlockParam.DbType = DbType.Binary;

                            // Only Changes and OldValues go into the serializable wrapper.
                            // GetPersistedCommitBlocks rebuilds a CommitBlock from exactly these
                            // two lists, so any other block data is not carried through the sync
                            // table.
                            var serializableBlock = new CommitBlockSerielizable();
                            serializableBlock.Changes = e.CommitBlock.Changes;
                            serializableBlock.OldValues = e.CommitBlock.OldValues;
                            commitBlockParam.Value = BinarySerializer.Serialize(serializableBlock);

                            var modelIdParam = ieq.ParamByName("modelid");
                            modelIdParam.DbType = DbType.String;
                            modelIdParam.Value = modelid;

                            ieq.ExecSql();

                            // Copies the new row's identity into VersionId. @@IDENTITY returns the
                            // last identity value generated in the current session, so this must
                            // run on the same connection directly after the insert. All readers
                            // filter and order by VersionId, which the table created in
                            // EnsureMDrivenServerSynk leaves nullable until this update.
                            ieq.AssignSqlText("update MDrivenServerSynk set VersionId=id where id = @@IDENTITY ");
                            ieq.ExecSql();

                            // Reads back the VersionId just written and reports it as the highest
                            // persisted id. For example, an insert that receives identity 42 gets
                            // VersionId 42, and ReturnedPersistedCommitBlockHighestId becomes 42.
                            ifq.AssignSqlText("select VersionId as highestSync from MDrivenServerSynk where id = @@IDENTITY");
                            ifq.Open();
                            openest++;
                            if (!ifq.Eof)
                            {
                                e.ReturnedPersistedCommitBlockHighestId = ifq.FieldByName("highestSync").AsInt32;
                            }
                            ifq.Close();
                            openest--;
                        }
                        finally
                        {
                            // Releases resources in order: the exec query, then ifq closed if
                            // still open, then ifq released. This runs whether or not the insert
                            // or the select failed.
                            database.ReleaseExecQuery(ieq);
                            if (openest > 0)
                                ifq.Close();
                            database.ReleaseQuery(ifq);
                        }
                        break; //since we found the one database we need, it does not support "use" loops every other query is redundant
                    }
                }
            }
        }

        /// <summary>
        /// Writes rows into the recently-updated table for every object in the commit block. A
        /// "**deleted" or "**created" marker is written by existence state, then a row for each
        /// assigned member, then rows for the opposite ends of single links in both the new and the
        /// old values. All rows from one call share one changetime.
        /// </summary>
        private void HandleCacheInvalidation(OnSubmittedCommitBlockArgs e, EcoSpaceGenericx.AppSlotSettings appSlotSettings)
        {
            var dTUpdateParameters = e.OperationsParams as TUpdateParameters;
            if (dTUpdateParameters != null)
            {
                // The table name is resolved from a separately configured mapper for the slot's
                // DBId rather than from PersistenceMapper, and is cached in the field.
                if (string.IsNullOrEmpty(_recentlyUpdatedTableName))
                {
                    var pmapp = GetConfiguredSQLPMapper(appSlotSettings.DBId);
                    _recentlyUpdatedTableName = GetTable_MDrivenCache_RecentlyUpdated(pmapp);
                }
                // The type system maps ObjectId.ClassId to a class and gives the
                // structural-feature list that SignalPerSingleLinkChanged indexes by member
                // number.
                var typeSystem = GetTypeSystemService(true).TypeSystem;
                var changetime = DateTime.UtcNow;
                foreach (IDatabase database in dTUpdateParameters.Databases)
                {
                    IExecQuery ieq = database.GetExecQuery();
                    // The insert text is assigned once. AddCacheInvalidationRecentlyChangedRow
                    // then rebinds the same four parameters and executes it once per row.
                    ieq.AssignSqlText("insert into " + _recentlyUpdatedTableName + "  (id,classname,membername,changetime) " +
                                      "values (:id,:classname,:membername,:changetime)  ");
                    try
                    {
                        // rowid counts processed changes, and old values are consulted only while
                        // rowid is below the OldValues list count. For example, with three changes
                        // and two old-value entries, old values are examined for the first two
                        // changes only.
                        int rowid = 0;
                        foreach (var objectContents in e.CommitBlock.Changes.List)
                        {
                            var umlClass = typeSystem.AllClasses[objectContents.ObjectId.ClassId];
                            var classname = umlClass.Name;
                            // The two state checks are independent. Destroyed writes "**deleted"
                            // and NotLoaded writes "**created", both with the object's key and
                            // class name. Member rows follow for either state.
                            if (objectContents.ExistenceState == ExistenceState.Destroyed)
                            {
                                AddCacheInvalidationRecentlyChangedRow(objectContents.ObjectId.Key.ToString(), classname,
                                    "**deleted", changetime, ieq);
                            }
                            if (objectContents.ExistenceState == ExistenceState.NotLoaded)
                            {
                                AddCacheInvalidationRecentlyChangedRow(objectContents.ObjectId.Key.ToString(), classname,
                                    "**created", changetime, ieq);
                            }
                            // The new-values pass writes one row per assigned member plus a row
                            // for each non-null single-link target.
                            SignalPerSingleLinkChanged(changetime, ieq, objectContents, umlClass, classname, true);

                            if (e.CommitBlock.OldValues.List.Count > rowid)
                            {
                                // The old contents are looked up by object id, not by position.
                                // Because this pass passes false, it writes only opposite-end
                                // rows, so the object a link pointed to before the change is also
                                // marked.
                                var oldobjectContents = e.CommitBlock.OldValues.GetEnsuredObjectContents(objectContents.ObjectId);
                                SignalPerSingleLinkChanged(changetime, ieq, oldobjectContents, umlClass, classname, false);
                            }
                            rowid++;
                        }
                    }
                    finally
                    {
                        database.ReleaseExecQuery(ieq);
                    }
                    break; //since we found the one database we need, it does not support "use" loops every other query is redundant
                }
            }
        }

        /// <summary>
        /// Walks member indexes from last to first. The post-decrement in idx-- &gt; 0 makes
        /// MemberCount 3 visit 2, 1, 0. Each index is used directly on c.AllStructuralFeatures, so
        /// the member order in ObjectContents must match that list for the names and association
        /// ends to line up.
        /// </summary>
        private void SignalPerSingleLinkChanged(DateTime changetime, IExecQuery query, ObjectContents row, Eco.UmlRt.IClass c,
            string classname, bool newvaluesrun)
        {
            var idx = row.MemberCount;
            while (idx-- > 0)
            {
                if (row.IsMemberAssigned(idx))
                {
                    var friendlymembername = c.AllStructuralFeatures[idx].Name;
                    var member = row.GetMember(idx);
                    // Only the new-values pass writes the member row itself. Running the old
                    // values through the same method therefore adds no duplicate member rows.
                    if (newvaluesrun)
                        AddCacheInvalidationRecentlyChangedRow(row.ObjectId.Key.ToString(),
                            classname, friendlymembername, changetime, query);
                    // For a single association end with a non-null Id, a row is written against
                    // the linked object's key. It carries the opposite end's owner class name and
                    // the opposite end name, so both sides of a link are recorded.
                    if (member is SingleAssociationEnd)
                    {
                        if ((member as SingleAssociationEnd).Id != null)
                        {
                            var oppositeEnd = (c.AllStructuralFeatures[idx] as Eco.UmlRt.IAssociationEnd).OppositeEnd;
                            //now mark the other end as touched too
                            AddCacheInvalidationRecentlyChangedRow((member as SingleAssociationEnd).Id.Key.ToString(),
                                oppositeEnd.Owner.Name,
                                oppositeEnd.Name,
                                changetime, query);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects the query to already hold an insert with the id, classname, membername and
        /// changetime parameters. changetime is typed DbType.DateTime here, whereas the sync-table
        /// insert uses the slot's CESafeDateTimeDBType.
        /// </summary>
        private void AddCacheInvalidationRecentlyChangedRow(string id, string classname, string membername, DateTime changetime, IExecQuery query)
        {
            var par = query.ParamByName("changetime");
            par.DbType = DbType.DateTime;
            par.Value = changetime;
            par = query.ParamByName("id");
            par.DbType = DbType.String;
            par.Value = id;
            par = query.ParamByName("classname");
            par.DbType = DbType.String;
            par.Value = classname;
            par = query.ParamByName("membername");
            par.DbType = DbType.String;
            par.Value = membername;
            query.ExecSql();
        }

        /// <summary>
        /// Does nothing when ServerMode is NONE. A fill-hole request returns exactly the requested
        /// range. Otherwise the requested version is compared with the current range to fill the
        /// BEFORE and AFTER lists. For example, with CurrentFromVersion 120, CurrentTopVersion 150
        /// and requested 100, BEFORE gets 100..120 and no AFTER branch matches.
        /// </summary>
        protected override void OnLoadPersistedCommitBlocks(OnLoadPersistedCommitBlocksArgs e)
        {
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = GetSlotSettings();
            if (appSlotSettings.ServerMode != ServerMode.NONE)
            {
                if (e.FillHole)
                {
                    e.OutLoadedCommitBlocksFILLHOLE = GetPersistedCommitBlocks(e.FillHoleStart, e.FillHoleStop, "FillHole");
                }
                else
                {
                    // When the requested start lies below the current start, the gap from the
                    // requested version up to the current start is loaded into BEFORE.
                    if (e.CurrentFromVersion > e.RequestedFromVersion.Version)
                    {
                        e.OutListOfLoadedCommitBlocksBEFORE = GetPersistedCommitBlocks(e.RequestedFromVersion.Version, e.CurrentFromVersion, "Curr>Req");
                    }

                    // When the requested version is beyond the current top, AFTER is loaded up to
                    // requested+10000. It starts at the requested version if the top is 0, and at
                    // CurrentFromVersion otherwise. For example, top 0 and requested 500 loads
                    // 500..10500.
                    if (e.CurrentTopVersion < e.RequestedFromVersion.Version)
                    {
                        if (e.CurrentTopVersion == 0)
                            e.OutListOfLoadedCommitBlocksAFTER = GetPersistedCommitBlocks(e.RequestedFromVersion.Version, e.RequestedFromVersion.Version + 10000, "top<Req top0"); 
                        else
                            e.OutListOfLoadedCommitBlocksAFTER = GetPersistedCommitBlocks(e.CurrentFromVersion, e.RequestedFromVersion.Version + 10000, "top<Req");

                    }
                    else if (e.CurrentTopVersion == 0 && e.RequestedFromVersion.Version == 0)
                    {
                        // When both values are 0, the range 0..1 makes GetPersistedCommitBlocks
                        // return only the row with the highest VersionId instead of a range.
                        e.OutListOfLoadedCommitBlocksBEFORE = GetPersistedCommitBlocks(0, 1, "0o1");
                    }
                    else if (e.CurrentTopVersion == e.RequestedFromVersion.Version && !_InitialLookIntoTheFutureDone)
                    {
                        // When the top equals the request, one look ahead from the top to
                        // requested+10000 is made per instance.
                        _InitialLookIntoTheFutureDone = true;
                        e.OutListOfLoadedCommitBlocksAFTER =
                            GetPersistedCommitBlocks(e.CurrentTopVersion, e.RequestedFromVersion.Version + 10000, "Init");
                    }

                    // Logged on every non-fill-hole call, whichever branches were taken.
                    AppCompleteGenericCommon.Common.CentralLogging("TEMP SyncVersionLog " + appSlotSettings.DBId.ToString() +
                        " ReqFromVer:" + e.RequestedFromVersion.Version.ToString() +
                        " CurrFromVer:" + e.CurrentFromVersion.ToString() +
                            " CurrTopVer:" + e.CurrentTopVersion.ToString());
                }
            }
        }

        /// <summary>
        /// Loads sync rows with VersionId between the two bounds inclusive, ordered by VersionId. A
        /// span over 20000 throws an exception whose message starts with a restart-client marker.
        /// For example, 100..10100 (span 10000) is served, and 0..25000 is rejected before any
        /// database access. bughuntx only appears in log lines.
        /// </summary>
        private List<CommitBlockWrapper> GetPersistedCommitBlocks(int vFromValue, int vToValue, string bughuntx)
        {
            // logstr reads "to-from=span". For example, 10100-100=10000 followed by the tag.
            string logstr = vToValue.ToString() +
                            "-" + vFromValue.ToString() +
                            "=" + (vToValue - vFromValue).ToString() + " bughuntx:" + bughuntx;
            if (((vToValue - vFromValue) > 20000))
            {
                var msg = "##RESTART-CLIENT## TOO MUCH HISTORY REQUESTED RESTART RATHER THAN REFRESH " + logstr;
                AppCompleteGenericCommon.Common.CentralLogging(msg);
                throw new Exception(msg);
            }

            AppCompleteGenericCommon.Common.CentralLogging("GetPersistedCommitBlocks " + logstr);

            var appSlotSettings = GetSlotSettings();

            // A mapper is borrowed from the CommonServer pool for the slot. The outermost finally
            // returns it even when the query or deserialization throws.
            var pmapp = AppCompleteGeneric.admin.CommonServer.GetPMDBForAppSlot(appSlotSettings.DBId);
            try
            {
                List<CommitBlockWrapper> result = new List<CommitBlockWrapper>();
                {
                    IDatabase database = pmapp.RetrieveDatabaseConnection();
                    try
                    {
                        var startTime = DateTime.Now;
                        IQuery query = database.GetQuery();
                        int openest = 0;
                        try
                        {
                            // The 0..1 pair selects only the row whose VersionId equals the
                            // table's maximum. Any other pair uses the inclusive range query.
                            if (vFromValue == 0 && vToValue == 1)
                                query.AssignSqlText("select VersionId, Commitblock from MDrivenServerSynk where VersionId in (select Max(versionid) from MDrivenServerSynk)");
                            else
                                query.AssignSqlText(
                                    "select VersionId,CommitBlock from MDrivenServerSynk where VersionId>=:fromVersionId and VersionId<=:toVersionId order by VersionId");
                            var parfrom = query.ParamByName("fromVersionId");
                            parfrom.DbType = DbType.Int32;
                            parfrom.Value = vFromValue;
                            var parto = query.ParamByName("toVersionId");
                            parto.DbType = DbType.Int32;
                            parto.Value = vToValue;
                            query.Open();
                            openest++;
                            while (!query.Eof)
                            {
                                var commitBlockWrapper = new CommitBlockWrapper();
                                commitBlockWrapper.Id = query.FieldByName("VersionId").AsInt32;
                                // A row whose blob deserializes to null is skipped, so the result
                                // can hold fewer entries than rows read. The wrapper's Id holds
                                // the row's VersionId.
                                var serializedBlock = BinarySerializer.Deserialize<CommitBlockSerielizable>(query.FieldByName("CommitBlock").Value as byte[]);
                                if (serializedBlock != null)
                                {
                                    commitBlockWrapper.CommitBlock = new CommitBlock(serializedBlock.Changes,serializedBlock.OldValues);
                                    result.Add(commitBlockWrapper);
                                }
                                query.Next();
                            }
                            query.Close();
                            openest--;
                            // The return runs from inside the try. The finally blocks still close
                            // the query if it is open, release it, log the elapsed seconds, return
                            // the connection and return the pooled mapper, in that order.
                            return result;
                        }
                        finally
                        {
                            if (openest > 0)
                                query.Close();
                            database.ReleaseQuery(query);
                            AppCompleteGenericCommon.Common.CentralLogging("GetPersistedCommitBlocks Done Secs:" + (DateTime.Now - startTime).TotalSeconds.ToString() + " " + logstr);
                        }
                    }
                    finally
                    {
                        pmapp.ReturnDatabaseConnection(database);
                    }
                }
            }
            finally
            {
                AppCompleteGeneric.admin.CommonServer.ReturnPMDBForAppSlot(appSlotSettings.DBId, pmapp);
            }
        }


        /// <summary>
        /// Makes the slot usable before a full start by copying connection, server-mode, master,
        /// versioning, cache and ping fields from the ACApplication that EnsureApp returns into the
        /// slot settings for dbid, and by setting IsInitiated.
        /// </summary>
        public static void QuicklyInitConnectionAndMasterInfo(AppCompleteAdminEcoSpace ecoSpaceRef, DatabaseIdentity dbid)
        {
            var acApplication = ACApplication.EnsureApp(ecoSpaceRef, dbid);

            //quick init to get commands trough
            var appslotsettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            appslotsettings.IsInitiated = true;
            appslotsettings.Connstr = acApplication.AlternateConnectionString;
            appslotsettings.Conntype = acApplication.ConnectionType;
            appslotsettings.ServerMode = acApplication.ServerMode;
            appslotsettings.MasterQueueLengthInDays = acApplication.MasterQueueLengthInDays;
            appslotsettings.MasterWhenSlavePWD = acApplication.MasterWhenSlavePWD;
            appslotsettings.MasterWhenSlaveURL = acApplication.MasterWhenSlaveURL;
            appslotsettings.MasterWhenSlaveUser = acApplication.MasterWhenSlaveUser;
            appslotsettings.MasterWhenSlaveAppSlot = acApplication.MasterWhenSlaveAppSlot;
            // An empty or null MasterWhenSlaveAppSlot falls back to "A0".
            if (string.IsNullOrEmpty(appslotsettings.MasterWhenSlaveAppSlot))
                appslotsettings.MasterWhenSlaveAppSlot = "A0";
            appslotsettings.VersioningCompatible = acApplication.VersioningCompatible;
            appslotsettings.VersioningKeepHistoryWeeks = acApplication.VersioningKeepHistoryWeeks;
            appslotsettings.CacheInvalidationEnabled = acApplication.CacheInvalidationEnabled;
            // Without a current version, ModelIdBeforeHistoryTransformation keeps whatever value
            // it already had.
            if (acApplication.CurrentVersion != null)
                appslotsettings.ModelIdBeforeHistoryTransformation = acApplication.CurrentVersion.ModelId;
            // The ping list is cleared and rebuilt from the application, so entries no longer
            // configured disappear. Repeated URLs in the source are kept as repeats.
            appslotsettings.PingServers.Clear();
            foreach (var mDrivenServerToPingForKeepAlive in acApplication.MDrivenServerToPingForKeepAlive)
            {
                appslotsettings.PingServers.Add(mDrivenServerToPingForKeepAlive.Url);
            }
        }
   
        /// <summary>
        /// Returns up to 50 sync rows whose time is at or after dt, ordered by time, with each
        /// commit block deserialized. blocks is always assigned, and stays empty when no pooled
        /// mapper is available for the slot or no row matches.
        /// </summary>
        public static void GetSpecificSyncBlockForDebugByTimeAnd50Block(string appslot, DateTime dt, out List<MDrivenSyncBlock> blocks)
        {
            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appslot);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            var pmapp = AppCompleteGeneric.admin.CommonServer.GetPMDBForAppSlot(dbid);
            blocks = new List<MDrivenSyncBlock>();
            int bytecount = 0;
            if (pmapp != null)
            {
                try
                {
                    IDatabase database = pmapp.RetrieveDatabaseConnection();
                    try
                    {
                        database.Open();
                        IQuery q = database.GetQuery();
                        int openest = 0;
                        try
                        {
                            // "top 50" is SQL Server syntax. Combined with the time order, it
                            // returns the earliest 50 rows from dt onward.
                            q.AssignSqlText("select top 50 id,time,CommitBlock,modelid,VersionId from MDrivenServerSynk where time>=:time order by time");
                            var pt = q.ParamByName("time");
                            pt.DbType = DbType.DateTime;
                            pt.Value = dt;

                            q.Open();
                            openest++;
                            while (!q.Eof)
                            {
                                MDrivenSyncBlock mDrivenSyncBlock = new MDrivenSyncBlock();
                                mDrivenSyncBlock.Time = (q.FieldByName("time").Value as DateTime?).Value;
                                mDrivenSyncBlock.ModelId = q.FieldByName("modelid").Value as string;
                                // VersionId is set only when the column is non-null. Rows not yet
                                // updated by OnSubmittedCommitBlock keep the default value.
                                if (q.FieldByName("VersionId").Value != null)
                                    mDrivenSyncBlock.VersionId = q.FieldByName("VersionId").AsInt32;
                                var bytes = (q.FieldByName("CommitBlock").Value as byte[]);
                                bytecount += bytes.Length;
                                mDrivenSyncBlock.CommitBlock = BinarySerializer.Deserialize<CommitBlockSerielizable>(bytes);
                                q.Next();
                                blocks.Add(mDrivenSyncBlock);
                            }
                            q.Close();
                            openest--;
                        }
                        finally
                        {
                            if (openest > 0)
                                q.Close();
                            database.ReleaseQuery(q);
                        }
                    }
                    finally
                    {
                        pmapp.ReturnDatabaseConnection(database);
                    }
                }
                finally
                {
                    AppCompleteGeneric.admin.CommonServer.ReturnPMDBForAppSlot(dbid, pmapp);
                }
            }
        }
        /// <summary>
        /// Loads the single sync row with the given identity id. block stays null when the mapper
        /// is unavailable or no row matches. If the query returned several rows, the loop keeps the
        /// last one read.
        /// </summary>
        public static void GetSpecificSyncBlockForDebug(string appslot, int id, out MDrivenSyncBlock block)
        {
            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appslot);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            var pmapp = AppCompleteGeneric.admin.CommonServer.GetPMDBForAppSlot(dbid);
            block = null;
            if (pmapp != null)
            {
                try
                {
                    IDatabase database = pmapp.RetrieveDatabaseConnection();
                    try
                    {
                        database.Open();
                        IQuery q = database.GetQuery();
                        int openest = 0;
                        try
                        {
                            q.AssignSqlText("select id,time,CommitBlock,modelid,VersionId from MDrivenServerSynk where id=:id");
                            var pid = q.ParamByName("id");
                            pid.DbType = DbType.Int32;
                            pid.Value = id;

                            q.Open();
                            openest++;
                            while (!q.Eof)
                            {
                                block = new MDrivenSyncBlock();
                                block.Time = (q.FieldByName("time").Value as DateTime?).Value;
                                block.ModelId = q.FieldByName("modelid").Value as string;
                                if (q.FieldByName("VersionId").Value != null)
                                    block.VersionId = q.FieldByName("VersionId").AsInt32;
                                block.CommitBlock = BinarySerializer.Deserialize<CommitBlockSerielizable>(q.FieldByName("CommitBlock").Value as byte[]);
                                q.Next();
                            }
                            q.Close();
                            openest--;
                        }
                        finally
                        {
                            if (openest > 0)
                                q.Close();
                            database.ReleaseQuery(q);
                        }
                    }
                    finally
                    {
                        pmapp.ReturnDatabaseConnection(database);
                    }
                }
                finally
                {
                    AppCompleteGeneric.admin.CommonServer.ReturnPMDBForAppSlot(dbid, pmapp);
                }
            }
        }

        /// <summary>
        /// Pages sync rows after a cursor in two phases. First it collects up to 50 ids whose
        /// VersionId is greater than the cursor, ordered by VersionId. Then it fetches each row on
        /// a second query. The cursor is exclusive: cursor 200 starts at VersionId 201.
        /// thereAreMoreBlocks is true when exactly 50 came back, so the caller may make one extra,
        /// empty request when exactly 50 rows remained.
        /// </summary>
        public static void GetSyncBlocksFromCursorTime(string appslot, int aCursorVersionId, out List<MDrivenSyncBlock> blocks, out bool thereAreMoreBlocks)
        {
            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appslot);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            var pmapp = AppCompleteGeneric.admin.CommonServer.GetPMDBForAppSlot(dbid);
            blocks = new List<MDrivenSyncBlock>();
            var ids = new List<int>();
            thereAreMoreBlocks = false;
            if (pmapp != null)
            {
                string debuginfo = "";
                try
                {
                    IDatabase database = pmapp.RetrieveDatabaseConnection();
                    // 30 is used only when the connection is not an Ado2IDatabaseImpl. Otherwise
                    // the connection's own timeout is saved, lowered for non-CE databases, and
                    // restored before the connection goes back to the mapper.
                    int origcommandtimeout=30;
                    if (database is Eco.Persistence.Connection.Ado2IDatabaseImpl)
                    {
                        origcommandtimeout = (database as Eco.Persistence.Connection.Ado2IDatabaseImpl).CommandTimeout;
                        if (appSlotSettings.IsSqlCE == false)
                            (database as Eco.Persistence.Connection.Ado2IDatabaseImpl).CommandTimeout = 5;//5 seconds for normal sql
                    }

                    try
                    {
                        try
                        {
                            // debuginfo records the last step reached. The outer catch adds it,
                            // together with the cursor, to the rethrown message, so a failure
                            // shows whether it happened at open, at a given lap, or during
                            // deserialization.
                            debuginfo = "pre open db";
                            database.Open();
                            IQuery query = database.GetQuery();
                            IQuery fetchQuery = database.GetQuery();
                            int queryOpen = 0;
                            int fetchQueryOpen = 0;
                            try
                            {
                                // Only id and time are read in the first phase. The CommitBlock
                                // blobs are read one row at a time in the second phase.
                                query.AssignSqlText("select top 50 id,time from MDrivenServerSynk where VersionId>:CursorVersionId order by VersionId");
                                var p1 = query.ParamByName("CursorVersionId");
                                p1.DbType = DbType.Int32;
                                p1.Value = aCursorVersionId;

                                debuginfo = "pre open qi";
                                queryOpen++;
                                query.Open();
                                while (!query.Eof)
                                {
                                    var id = query.FieldByName("id").AsInt32;
                                    ids.Add(id);
                                    query.Next();
                                }
                                query.Close();
                                queryOpen--;

                                // lap is only used to show in debuginfo which block was being
                                // fetched when something failed.
                                int lap = 0;
                                // Ids are fetched in the order collected, so blocks keeps the
                                // VersionId order of the first query.
                                foreach (var id in ids)
                                {
                                    fetchQuery.AssignSqlText("select id,time,CommitBlock,modelid,VersionId from MDrivenServerSynk where id=:theid ");
                                    var p2 = fetchQuery.ParamByName("theid");
                                    p2.DbType = DbType.Int32;
                                    p2.Value = id;
                                    debuginfo = "pre open q lap:" + lap.ToString();
                                    fetchQueryOpen++;
                                    fetchQuery.Open();
                                    MDrivenSyncBlock mDrivenSyncBlock = new MDrivenSyncBlock();
                                    mDrivenSyncBlock.Time = (fetchQuery.FieldByName("time").Value as DateTime?).Value;
                                    mDrivenSyncBlock.ModelId = fetchQuery.FieldByName("modelid").Value as string;
                                    if (fetchQuery.FieldByName("VersionId").Value != null)
                                        mDrivenSyncBlock.VersionId = fetchQuery.FieldByName("VersionId").AsInt32;
                                    debuginfo = "pre deserilize lap:" + lap.ToString();
                                    mDrivenSyncBlock.CommitBlock = BinarySerializer.Deserialize<CommitBlockSerielizable>(fetchQuery.FieldByName("CommitBlock").Value as byte[]);
                                    blocks.Add(mDrivenSyncBlock);
                                    fetchQuery.Close();
                                    fetchQueryOpen--;
                                    lap++;
                                }
                                debuginfo += ", made it all the way";
                                if (blocks.Count == 50)
                                {
                                    thereAreMoreBlocks = true;//we assume this - the client stops after a while
                                }
                            }
                            finally
                            {
                                // The open counters are appended before the cleanup, so a wrapped
                                // exception also shows which queries were still open.
                                debuginfo = debuginfo+", qiopen:" + queryOpen.ToString()+", qopen:" + fetchQueryOpen.ToString();
                                if (queryOpen > 0)
                                    query.Close();
                                database.ReleaseQuery(query);
                                if (fetchQueryOpen > 0)
                                    fetchQuery.Close();
                                database.ReleaseQuery(fetchQuery);
                            }
                        }
                        finally
                        {
                            if (database is Eco.Persistence.Connection.Ado2IDatabaseImpl)
                            {
                                (database as Eco.Persistence.Connection.Ado2IDatabaseImpl).CommandTimeout = origcommandtimeout;
                            }
                            pmapp.ReturnDatabaseConnection(database);
                        }
                    }
                    finally
                    {
                        AppCompleteGeneric.admin.CommonServer.ReturnPMDBForAppSlot(dbid, pmapp);
                    }
                }
                catch (Exception e)
                {
                    // Wraps any failure, including one raised during cleanup, in a new exception.
                    // The new message carries the original message, the step trail and the cursor,
                    // and the original exception is kept as the inner exception.
                    throw new Exception(e.Message+", GetSyncBlocksFromCursorTime: "+debuginfo+", aCursorVersionId:"+aCursorVersionId.ToString(), e);
                }
            }
        }


        /// <summary>
        /// Runs two separate transactions. The first creates the work-part table and its index. The
        /// second creates the recently-updated, manifest head and manifest row tables, the foreign
        /// key and two indexes. Each batch commits all or nothing: if any object in a batch already
        /// exists, the whole batch rolls back and the statements after it do not run. No exception
        /// reaches the caller.
        /// </summary>
        public static void EnsureCacheInvalidationTables(string dbidstr)
        {
            try
            {
                DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(dbidstr);
                EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
                // Uses a freshly configured mapper rather than the pool, so the outer finally
                // closes its connections and disposes it.
                var pmapp = CommonPMPBaseForAppSlots.GetConfiguredSQLPMapper(dbid);
                if (pmapp != null)
                {
                    try
                    {
                        IDatabase database = pmapp.GetDatabaseConnection(true);
                        try
                        {
                            database.StartTransaction();
                            try
                            {
                                var workpartname = GetTable_MDrivenCache_RecentlyUpdatedWorkPart(pmapp);

                              // The work-part table gets a plain BIGINT RowID without IDENTITY,
                              // unlike the recently-updated table created in the second batch.
                              string sql= "CREATE TABLE " + workpartname + "(RowID BIGINT NOT NULL PRIMARY KEY,[id] nvarchar(30) NOT NULL,[classname] nvarchar(100) NOT NULL ,[membername] nvarchar(100) NOT NULL ,[changetime] [datetime] NOT NULL) " ;

                                var sql2= "CREATE NONCLUSTERED INDEX [IX_MDrivenCache_RecentlyUpdatedWorkPart] ON " + workpartname + " ([RowID] ASC,[id] ASC)";

                                IExecQuery q = database.GetExecQuery();
                                try
                                {
                                    q.AssignSqlText(sql);
                                    q.ExecSql();
                                    q.AssignSqlText(sql2);
                                    q.ExecSql();
                                }
                                finally
                                {
                                    database.ReleaseExecQuery(q);
                                }
                                database.Commit();
                                AppCompleteGenericCommon.Common.CentralLogging("EnsureCacheInvalidationWorkLoadTables successfull");
                            }
                            catch (Exception x)
                            {
                                database.RollBack();
                                // An existing table is recognised by matching these two message
                                // texts as substrings. Any other error is logged with its
                                // exception, and the method continues to the second batch.
                                if (x.Message.Contains("There is already an object named") ||
                                    x.Message.Contains("The specified table already exists"))
                                    AppCompleteGenericCommon.Common.CentralLogging("EnsureCacheInvalidationTables Already in place");
                                else
                                    AppCompleteGenericCommon.Common.CentralLogging("EnsureCacheInvalidationTables_Internal", x);
                            }



                            database.StartTransaction();
                            try
                            {

                                var recentlyUpdatedTable = GetTable_MDrivenCache_RecentlyUpdated(pmapp);
                                var headTable = GetTable_MDrivenCache_ManifestHead(pmapp);
                                var rowTable = GetTable_MDrivenCache_ManifestRow(pmapp);
                                // The IDENTITY RowID numbers rows in insertion order.
                                // HandleCacheInvalidation therefore supplies only id, classname,
                                // membername and changetime.
                                string sql1CREATE_MDrivenCache_RecentlyUpdated = "CREATE TABLE " +
                                                                                 recentlyUpdatedTable +
                                                                                 "(RowID BIGINT NOT NULL IDENTITY(1,1) PRIMARY KEY,[id] nvarchar(30) NOT NULL,[classname] nvarchar(100) NOT NULL ,[membername] nvarchar(100) NOT NULL ,[changetime] [datetime] NOT NULL) ";
                                string sql2CREATE_MDrivenCache_Table2 =
                                    "CREATE TABLE " + headTable + "(RowID INT NOT NULL IDENTITY(1,1) PRIMARY KEY,"+
                                    "[rootid] nvarchar(30) NOT NULL,[classname] nvarchar(100) NOT NULL,[viewmodel] nvarchar(100) NOT NULL,[viewmodelmetachecksum] nvarchar(100) NULL,[priority] [int] NOT NULL,[updated] [datetime] NOT NULL,[invalidated] [datetime] NULL)";
                                string sql3CREATE_MDrivenCache_Table3 = "CREATE TABLE " + rowTable +
                                                                        "(RowID BIGINT NOT NULL IDENTITY(1,1) PRIMARY KEY," +
                                                                        "HeadID INT NOT NULL,"+
                                                                        "[id] nvarchar(30) NOT NULL,[classname] nvarchar(100) NOT NULL,[membername] nvarchar(100) NULL)";
                                // Links ManifestRow.HeadID to ManifestHead.RowID. The statement
                                // after it marks the constraint as checked, and that statement is
                                // skipped for CE.
                                string sql4ADDFOREIGNKEYTable3 = "ALTER TABLE " + rowTable +
                                                                 " WITH CHECK ADD CONSTRAINT" +
                                                                 "[FK_MDrivenCache_ManifestRow_MDrivenCache_ManifestHead] FOREIGN KEY([HeadID])"+
                                                                 "REFERENCES " +
                                                                 headTable+" ([RowID])";
                                string sql5ADDFOREIGNKEYTable3TrustCheck = "ALTER TABLE " + rowTable + " CHECK CONSTRAINT"+
                                                                           "[FK_MDrivenCache_ManifestRow_MDrivenCache_ManifestHead]";
                                string sql5CREATE_IX1Index = "CREATE NONCLUSTERED INDEX [IX_MDrivenCache_RecentlyUpdated] ON " + recentlyUpdatedTable + " ([RowID] ASC,[id] ASC)";
                                string sql6CREATE_IX1Index = "CREATE NONCLUSTERED INDEX MDrivenCache_ManifestRow_IX1 ON [" + rowTable +
                                    "]([id],[membername]) INCLUDE([HeadID])";

                                // For CE, the WITH CHECK clause and the INCLUDE column list are
                                // stripped from the text before execution, and the constraint
                                // check statement is not run.
                                if (appSlotSettings.IsSqlCE)
                                {   // the disable constraints part does not work with sqlce
                                    sql4ADDFOREIGNKEYTable3 = sql4ADDFOREIGNKEYTable3.Replace(" WITH CHECK ", " ");
                                    sql6CREATE_IX1Index = sql6CREATE_IX1Index.Replace("INCLUDE([HeadID])", " ");
                                }

                                IExecQuery q = database.GetExecQuery();
                                try
                                {
                                    q.AssignSqlText(sql1CREATE_MDrivenCache_RecentlyUpdated);
                                    q.ExecSql();
                                    q.AssignSqlText(sql2CREATE_MDrivenCache_Table2);
                                    q.ExecSql();
                                    q.AssignSqlText(sql3CREATE_MDrivenCache_Table3);
                                    q.ExecSql();
                                    q.AssignSqlText(sql4ADDFOREIGNKEYTable3);
                                    q.ExecSql();
                                    if (!appSlotSettings.IsSqlCE)
                                    {
                                        q.AssignSqlText(sql5ADDFOREIGNKEYTable3TrustCheck);
                                        q.ExecSql();
                                    }
                                    q.AssignSqlText(sql5CREATE_IX1Index);
                                    q.ExecSql();
                                    q.AssignSqlText(sql6CREATE_IX1Index);
                                    q.ExecSql();
                                }
                                finally
                                {
                                    database.ReleaseExecQuery(q);
                                }
                                database.Commit();
                                AppCompleteGenericCommon.Common.CentralLogging("EnsureCacheInvalidationTables successfull");
                            }
                            catch (Exception x)
                            {
                                database.RollBack();
                                if (x.Message.Contains("There is already an object named") ||
                                    x.Message.Contains("The specified table already exists"))
                                    AppCompleteGenericCommon.Common.CentralLogging("EnsureCacheInvalidationTables Already in place");
                                else
                                    AppCompleteGenericCommon.Common.CentralLogging("EnsureCacheInvalidationTables_Internal", x);
                            }
                        }
                        finally
                        {
                            pmapp.ReturnDatabaseConnection(database);
                        }
                    }
                    finally
                    {
                        pmapp.CloseConnections(true);
                        pmapp.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything from the setup itself, such as an unknown slot string or a
                // failing mapper, and only logs it.
                AppCompleteGenericCommon.Common.CentralLogging("EnsureCacheInvalidationTables", e);
            }
        }

        /// <summary>
        /// Expands the base table name with the mapper's SqlDatabaseConfig and its maximum
        /// identifier length. The three sibling helpers differ only in base name, so table creation
        /// here and the inserts in HandleCacheInvalidation resolve the same names.
        /// </summary>
        public static string GetTable_MDrivenCache_ManifestRow(PersistenceMapperAdo2 pmapp)
        {
            return Eco.Persistence.Configuration.Common.ExpandName("MDrivenCache_ManifestRow", "",
                        pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                        pmapp.SqlDatabaseConfig, "", true);
        }
        public static string GetTable_MDrivenCache_ManifestHead(PersistenceMapperAdo2 pmapp)
        {

            return Eco.Persistence.Configuration.Common.ExpandName("MDrivenCache_ManifestHead", "",
                        pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                        pmapp.SqlDatabaseConfig, "", true);
        }
        public static string GetTable_MDrivenCache_RecentlyUpdated(PersistenceMapperAdo2 pmapp)
        {

            return Eco.Persistence.Configuration.Common.ExpandName("MDrivenCache_RecentlyUpdated", "",
                        pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                        pmapp.SqlDatabaseConfig, "", true); 
        }

        public static string GetTable_MDrivenCache_RecentlyUpdatedWorkPart(PersistenceMapperAdo2 pmapp)
        {

            return Eco.Persistence.Configuration.Common.ExpandName("MDrivenCache_RecentlyUpdatedWorkPart", "",
                pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                pmapp.SqlDatabaseConfig, "", true);
        }

        /// <summary>
        /// Creates the clock tables first, then adds the time columns. An exception escaping the
        /// first step skips the second, and anything thrown is logged rather than passed to the
        /// caller.
        /// </summary>
        public static void EnsureVersioningTablesInDB(string dbidstr)
        {
            try
            {
                EnsureVersioningTablesInDB_Internal(dbidstr);
                EnsureTimeFieldsOnVersionedClassesInDB_Internal(dbidstr);
            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("EnsureVersioningTablesInDB",e);
            }
        }

        /// <summary>
        /// Builds a SystemPersistenceMapper from the current runtime mapping over one borrowed
        /// connection. For each class mapper with a start-time alias it adds the start column with
        /// default 0 and rebuilds the primary key. It adds the stop column with default
        /// int.MaxValue only when the stop-time alias is the class's main alias. The provider is
        /// A0_PMP.Instance for DatabaseIdentity.A0.
        /// </summary>
        public static void EnsureTimeFieldsOnVersionedClassesInDB_Internal(string dbidstr)
        {
            var dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(dbidstr);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            CommonPMPBaseForAppSlots commonPMP = null;
            switch (dbid)
            {
                case DatabaseIdentity.A0:
                    commonPMP = A0_PMP.Instance;
                break;
            }
            var typeSystemService = commonPMP.GetTypeSystemService(true);
            var persistenceMapper = commonPMP.GetPersistenceMapper(typeSystemService);
            IDatabase database = (persistenceMapper as PersistenceMapperDb.PersistenceMapperAdapter).RetrieveDatabaseConnection();
            PersistenceMapperDb pmPersistenceMapperDb = (persistenceMapper as PersistenceMapperDb.PersistenceMapperAdapter).PersistenceMapperDb;
            try
            {
                // The single borrowed connection is wrapped in a DatabaseCollection with a
                // LocalTransactionManager so the system mapper can be constructed. AddField still
                // runs its statements directly on the raw IDatabase.
                var dbcol = new DatabaseCollection(new LocalTransactionManager());
                dbcol.Add(database,"");
                var sysmap = new SystemPersistenceMapper(
                    commonPMP.GetTypeSystemService(true),
                    pmPersistenceMapperDb.EffectiveRunTimeMappingProvider.Mapping, dbcol);
                var sqldatabaseconfig = pmPersistenceMapperDb.SqlDatabaseConfig;
                // Entries of ObjectPersistenceMappers can be null and are skipped.
                for (int i = 0; i < sysmap.ObjectPersistenceMappers.Length; i++)
                {
                    ClassPersistenceMapper classPersistenceMapper = sysmap.ObjectPersistenceMappers[i];
                    if (classPersistenceMapper != null)
                    {
                        if (classPersistenceMapper.StartTimeAlias != null)
                        {
                            AddField(database, classPersistenceMapper.StartTimeAlias.StartTimeColumn, 0, true,
                                classPersistenceMapper, sqldatabaseconfig);
                        }
                        if (classPersistenceMapper.StopTimeAlias != null &&
                            classPersistenceMapper.StopTimeAlias == classPersistenceMapper.MainAlias)
                        {
                            AddField(database, classPersistenceMapper.StopTimeAlias.StopTimeColumn, int.MaxValue, false,
                                classPersistenceMapper, sqldatabaseconfig);
                        }
                    }
                }
            }
            finally
            {
                (persistenceMapper as PersistenceMapperDb.PersistenceMapperAdapter).ReturnDatabaseConnection(database);
                commonPMP.ReturnPersistenceMapper(persistenceMapper);
            }
        }
        /// <summary>
        /// Runs in one transaction. It adds a NOT NULL column whose DEFAULT fills existing rows,
        /// and optionally drops the primary key and recreates it from the mapping's PrimaryKeyIndex
        /// definition, then rebuilds unique single-column indexes. Any failure, such as the column
        /// already existing, rolls back every step and is only logged as "Could not add".
        /// </summary>
        private static void AddField(IDatabase db, Eco.Persistence.ORMapping.ColumnReference colref,
            int defaultvalue,bool recreateToTimeConstraint, ClassPersistenceMapper classPMapper,
            Eco.Persistence.Configuration.SqlDatabaseConfig theconfig)
        {
            db.StartTransaction();
            try
            {
                IExecQuery q = db.GetExecQuery();
                try
                {
                    q.AssignSqlText("ALTER TABLE " + classPMapper.MainAlias.Table.SqlName + " ADD " + colref.Column.SqlName + " " +
                                    colref.Column.SqlType + " not NULL DEFAULT " + defaultvalue.ToString());
                    q.ExecSql();

                    if (recreateToTimeConstraint)
                    {
                        // The constraint is dropped by the index name held in the mapping, so the
                        // name in the database must match that name for the drop to succeed.
                        q.AssignSqlText("ALTER TABLE " + classPMapper.MainAlias.Table.SqlName + " DROP CONSTRAINT  " + classPMapper.MainAlias.Table.PrimaryKeyIndex.Name);
                        q.ExecSql();
                        AppCompleteGenericCommon.Common.CentralLogging("Dropped Constraint " + classPMapper.MainAlias.Table.SqlName);

                        // The primary key SQL is generated from the mapping and the database
                        // config. It is added only after the old key is dropped, since a table can
                        // have a single primary key.
                        string primaryKeyDefintionSql = Eco.Persistence.ORMapping.DbMetaSupport.SqlForPrimaryKey(classPMapper.MainAlias.Table.PrimaryKeyIndex,theconfig);
                        q.AssignSqlText("ALTER TABLE " + classPMapper.MainAlias.Table.SqlName + " ADD   " + primaryKeyDefintionSql);
                        q.ExecSql();
                        AppCompleteGenericCommon.Common.CentralLogging("Added the new Versioning Constraint " + classPMapper.MainAlias.Table.SqlName);
                        AlsoWeNeedToRecreatIndicesThatAreNowUnique1to1(classPMapper.MainAlias.Table, theconfig, q);
                    }
                }
                finally
                {
                    db.ReleaseExecQuery(q);
                }
                db.Commit();
                AppCompleteGenericCommon.Common.CentralLogging("Added " + colref.Column.SqlName + " to " + classPMapper.MainAlias.Table.SqlName);
            }
            catch
            {
                db.RollBack();
                AppCompleteGenericCommon.Common.CentralLogging("Could not add " + colref.Column.SqlName + " to " + classPMapper.MainAlias.Table.SqlName);
            }
        }

        /// <summary>
        /// For every non-primary, single-column unique index, drops the index and recreates it as
        /// non-unique and unfiltered. The IsUnique and IsFilteredOnNotNull flags are changed on the
        /// in-memory TableDefinition itself, so later SQL generated from it is also non-unique.
        /// Multi-column indexes are left alone, and any exception reaches AddField's rollback.
        /// </summary>
        private static void AlsoWeNeedToRecreatIndicesThatAreNowUnique1to1(Eco.Persistence.ORMapping.TableDefinition table, Eco.Persistence.Configuration.SqlDatabaseConfig theconfig, IExecQuery q)
        {
            for (int ii = 0; ii < table.Indices.Count; ii++)
            {
                var idx = table.Indices[ii];
                if (idx.Columns.Count == 1 && !idx.IsPrimary)
                {
                    if (idx.IsUnique)
                    {
                        try
                        {
                        q.AssignSqlText("DROP INDEX " + table.SqlName + "." + idx.Name);
                        q.ExecSql();
                            AppCompleteGenericCommon.Common.CentralLogging("Dropped unique index " + table.SqlName + "." + idx.Columns[0].Name);
                        // The flags are cleared before SqlForSecondaryIndex runs, so the generated
                        // statement creates the non-unique form.
                        idx.IsUnique = false;
                        idx.IsFilteredOnNotNull = false;
                        string indexsqlcode = Eco.Persistence.ORMapping.DbMetaSupport.SqlForSecondaryIndex(idx, theconfig);
                        q.AssignSqlText(indexsqlcode);
                        q.ExecSql();
                            AppCompleteGenericCommon.Common.CentralLogging("Created NON-unique index " + table.SqlName + "."+ idx.Columns[0].Name);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the three clock tables under their expanded names and seeds the timestamp table
        /// with 1, all in one transaction. A committed run therefore leaves both the tables and the
        /// seed row. When the error text says an object already exists, the rollback also undoes
        /// the seed insert and the case is logged as already in place.
        /// </summary>
        public static void EnsureVersioningTablesInDB_Internal(string dbidstr)
        {
            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(dbidstr);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            var pmapp = CommonPMPBaseForAppSlots.GetConfiguredSQLPMapper(dbid);
            var ECO_TIMESTAMP = Eco.Persistence.Configuration.Common.ExpandName("ECO_TIMESTAMP", "", pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                        pmapp.SqlDatabaseConfig, "", true);
            var ECO_LASTCLOCK = Eco.Persistence.Configuration.Common.ExpandName("ECO_LASTCLOCK", "", pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                        pmapp.SqlDatabaseConfig, "", true);
            var ECO_CLOCKLOG = Eco.Persistence.Configuration.Common.ExpandName("ECO_CLOCKLOG", "", pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                        pmapp.SqlDatabaseConfig, "", true);

            if (pmapp != null)
            {
                try
                {
                    IDatabase database = pmapp.GetDatabaseConnection(true);
                    try
                    {
                        database.StartTransaction();
                        try
                        {
                            string sqlcreateECO_TIMESTAMP = "CREATE TABLE ["+ ECO_TIMESTAMP+"]([ECO_TIMESTAMP][int] NOT NULL) ";
                            string sqlcreateECO_LASTCLOCK = "CREATE TABLE [" + ECO_LASTCLOCK + "]([LASTCLOCKTIME][datetime] NOT NULL,[LASTTIMESTAMP] [int] NOT NULL) ";
                            string sqlcreateCLOCKLOG = "CREATE TABLE [" + ECO_CLOCKLOG + "]([LASTCLOCKTIME][datetime] NOT NULL,[LASTTIMESTAMP] [int] NOT NULL,[THISCLOCKTIME] [datetime]NOT NULL,[THISTIMESTAMP] [int] NOT NULL)";

                            IExecQuery q = database.GetExecQuery();
                            try
                            {
                                q.AssignSqlText(sqlcreateECO_TIMESTAMP);
                                q.ExecSql();
                                q.AssignSqlText(sqlcreateECO_LASTCLOCK);
                                q.ExecSql();
                                q.AssignSqlText(sqlcreateCLOCKLOG);
                                q.ExecSql();
                                q.AssignSqlText("insert into [" + ECO_TIMESTAMP + "] (ECO_TIMESTAMP) values (1)");
                                q.ExecSql();
                            }
                            finally
                            {
                                database.ReleaseExecQuery(q);
                            }
                            database.Commit();
                            AppCompleteGenericCommon.Common.CentralLogging("EnsureVersioningTablesInDB_Internal successfull");
                        }
                        catch (Exception x)
                        {
                            database.RollBack();
                            // Only this one message text counts as already in place. Any other
                            // failure is logged with its exception and not rethrown.
                            if (x.Message.Contains("There is already an object named"))
                                AppCompleteGenericCommon.Common.CentralLogging("EnsureVersioningTablesInDB Already in place");
                            else
                                AppCompleteGenericCommon.Common.CentralLogging("EnsureVersioningTablesInDB_Internal", x);
                        }
                    }
                    finally
                    {
                        pmapp.ReturnDatabaseConnection(database);
                    }
                }
                finally
                {
                    pmapp.CloseConnections(true);
                    pmapp.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates the sync table and then its index, each in its own transaction. A table that
        /// already exists therefore does not stop the index from being attempted. VersionId is
        /// nullable because OnSubmittedCommitBlock fills it in a separate update after the insert.
        /// </summary>
        public static void EnsureMDrivenServerSynk(string dbidstr)
        {
            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(dbidstr);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            var pmapp = CommonPMPBaseForAppSlots.GetConfiguredSQLPMapper(dbid);
            if (pmapp != null)
            {
                try
                {
                    IDatabase database = pmapp.GetDatabaseConnection(true);
                    try
                    {
                        database.StartTransaction();
                        try
                        {
                            // CommitBlock is an image column holding the BinarySerializer output
                            // written in OnSubmittedCommitBlock, and ModelId holds the model
                            // checksum string.
                            string sql1 = "CREATE TABLE [MDrivenServerSynk](" +
                                          "[Id] [int] IDENTITY(1,1) NOT NULL," +
                                          "[Time] [datetime] NOT NULL," +
                                          "[CommitBlock] [image] NOT NULL," +
                                          "[ModelId] [nvarchar](50) NOT NULL," +
                                          "[SlaveCopyTime] [datetime] NULL," +
                                          "[SlaveMergeTime] [datetime] NULL," +
                                          "[VersionId] [int] NULL)";

                            IExecQuery q = database.GetExecQuery();
                            try
                            {
                                q.AssignSqlText(sql1);
                                q.ExecSql();
                            }
                            finally
                            {
                                database.ReleaseExecQuery(q);
                            }
                            database.Commit();
                            AppCompleteGenericCommon.Common.CentralLogging("MDrivenServerSynk created successfully");
                        }
                        catch (Exception x)
                        {
                            database.RollBack();
                            if (x.Message.Contains("There is already an object named"))
                                AppCompleteGenericCommon.Common.CentralLogging("MDrivenServerSynk already in place");
                            else
                                AppCompleteGenericCommon.Common.CentralLogging("EnsureMDrivenServerSynk", x);
                        }

                        database.StartTransaction();
                        try
                        {
                            // The index covers Id, Time, SlaveMergeTime and VersionId.
                            string sql2 = "CREATE NONCLUSTERED INDEX" +
                                          "[IX_IDAndTime] ON [MDrivenServerSynk]([Id] ASC,[Time] ASC,[SlaveMergeTime] ASC,[VersionId] ASC)";

                            IExecQuery q = database.GetExecQuery();
                            try
                            {
                                q.AssignSqlText(sql2);
                                q.ExecSql();
                            }
                            finally
                            {
                                database.ReleaseExecQuery(q);
                            }
                            database.Commit();
                            AppCompleteGenericCommon.Common.CentralLogging("MDrivenServerSynk Index IX_IDAndTime created successfully");
                        }
                        catch (Exception x)
                        {
                            database.RollBack();
                            if (x.Message.Contains("There is already an object named"))
                                AppCompleteGenericCommon.Common.CentralLogging("Index IX_IDAndTime already in place?");
                            else
                                AppCompleteGenericCommon.Common.CentralLogging("EnsureMDrivenServerSynk Index IX_IDAndTime", x);
                        }
                    }
                    finally
                    {
                        pmapp.ReturnDatabaseConnection(database);
                    }
                }
                finally
                {
                    pmapp.CloseConnections(true);
                    pmapp.Dispose();
                }
            }
        }

        /// <summary>
        /// Resolves the slot's settings and passes them, with an empty string, to
        /// InitiateSlaveModelUpdate.
        /// </summary>
        public static void GetModelFromMaster(string appslot)
        {
            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appslot);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            AppCompleteGeneric.admin.MDrivenServerSlaveWork.InitiateSlaveModelUpdate(appSlotSettings, "");
        }

        /// <summary>
        /// Guards TruncHistory against re-entry. A call made while this is true logs and returns at
        /// once. The flag is set before any work and cleared in the outermost finally.
        /// </summary>
        public static bool TruncHistoryRunning { get; private set; }
        /// <summary>
        /// Holds the last stage TruncHistory reached, such as "Working on &lt;class&gt;" or "Done
        /// theupdateswentperfect:True". It keeps its value after the run ends.
        /// </summary>
        static string _lastknownTruncHistoryStatus;
        internal static string TruncHistoryStatus()
        {
            return _lastknownTruncHistoryStatus;
        }

        /// <summary>
        /// Always works on DatabaseIdentity.A0 and deletes history only when the slot is
        /// Standalone. It reads how many weeks to keep per versioned persistent class and builds
        /// delete and update SQL for each. It then turns each distinct weeks value into a clock-log
        /// timestamp, deletes older versions and raises start times class by class. Only when every
        /// step succeeded does it prune the clock log.
        /// </summary>
        internal static void TruncHistory()
        {
            if (TruncHistoryRunning)
            {
                AppCompleteGenericCommon.Common.CentralLogging("TruncHistory Already running - re-entry stopped");
                return ;
            }

            _lastknownTruncHistoryStatus = "pre started";
            TruncHistoryRunning = true;
            bool allgood = true;
            try
            {

                EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(DatabaseIdentity.A0);
                var pmapp = CommonPMPBaseForAppSlots.GetConfiguredSQLPMapper(DatabaseIdentity.A0);

                var a0 = A0_PMP.Instance;
                var typeSystemService = a0.GetTypeSystemService(true);
                // The persistence mapper is built on A0's type system and used only for its
                // runtime mapping through pmdb. Both branches below return it to a0 and then close
                // and dispose pmapp.
                var persistenceMapper = pmapp.GetPersistenceMapper(EcoServiceHelper.GetTypeSystemService(typeSystemService));
 PersistenceMapperDb pmdb = (persistenceMapper as PersistenceMapperDb.PersistenceMapperAdapter).PersistenceMapperDb;

                int versioningKeepHistoryWeeks = appSlotSettings.VersioningKeepHistoryWeeks;
                if (pmapp != null)
                {
                    if (appSlotSettings.ServerMode == ServerMode.Standalone)
                    {
                        _lastknownTruncHistoryStatus = "started";
                        try
                        {
                            List<Eco.Persistence.ORMapping.ClassDefinition> targetClasses = new List<Eco.Persistence.ORMapping.ClassDefinition>();
                            List<Eco.Persistence.ORMapping.ClassDefinition> targetClassessimpleKeys = new List<Eco.Persistence.ORMapping.ClassDefinition>();
                            Dictionary<Eco.Persistence.ORMapping.ClassDefinition, string> sqlDelete = new Dictionary<Eco.Persistence.ORMapping.ClassDefinition, string>();
                            Dictionary<Eco.Persistence.ORMapping.ClassDefinition, string> sqlUpdateto = new Dictionary<Eco.Persistence.ORMapping.ClassDefinition, string>();
                            Dictionary<Eco.Persistence.ORMapping.ClassDefinition, int> ratesofclean = new Dictionary<Eco.Persistence.ORMapping.ClassDefinition, int>();
                            Dictionary<int, int> timestampsFirstDayToKeep = new Dictionary<int, int>();
                            foreach (var iClass in A0_PMP.Instance.GetTypeSystemService(true).TypeSystem.AllClasses)
                            {
                                if (iClass.Persistent && iClass.Versioned)
                                {
                                    _lastknownTruncHistoryStatus = "Analyzing " + iClass.Name;
                                    var keepWeeksTag = iClass.TaggedValues.GetItemByTag("HistoryKeepWeeks");
                                    var keepWeeksOfHistory = 0;
                                    // A HistoryKeepWeeks tagged value overrides the slot default.
                                    // Values of 0 or below become 1, and a missing or unparsable
                                    // tag uses VersioningKeepHistoryWeeks. For example, a tag of
                                    // "0" keeps 1 week, and "abc" keeps the default.
                                    if (keepWeeksTag != null && !string.IsNullOrEmpty(keepWeeksTag.Value) &&
                                        int.TryParse(keepWeeksTag.Value, out keepWeeksOfHistory))
                                    {
                                        if (keepWeeksOfHistory<=0)
                                            keepWeeksOfHistory = 1;
                                        AppCompleteGenericCommon.Common.CentralLogging("TruncHistory HistoryKeepWeeks tag found " + iClass.Name + "=" + keepWeeksOfHistory.ToString()+" will honor instead of default "+versioningKeepHistoryWeeks.ToString()+" weeks");
                                    }
                                    else
                                    {
                                        keepWeeksOfHistory = versioningKeepHistoryWeeks;
                                    }

                                    var classDefinition = (pmdb.EffectiveRunTimeMappingProvider.Mapping).Classes[iClass.Name];
                                    // Records the class's weeks value and adds each distinct weeks
                                    // value with a placeholder of -1, filled in later. This
                                    // happens before the MainAlias check, so a class without a
                                    // main alias gets entries here but no SQL and no place in the
                                    // target lists.
                                    ratesofclean.Add(classDefinition, keepWeeksOfHistory);
                                    if (!timestampsFirstDayToKeep.ContainsKey(keepWeeksOfHistory))
                                        timestampsFirstDayToKeep.Add(keepWeeksOfHistory, -1);
                                    int classid = classDefinition.ClassId;
                                    if (classDefinition.MainAlias==null)
                                        continue;
                                    var table = classDefinition.MainAlias.Table;
                                    var startcol = classDefinition.MainAlias.StartTimeColumn;
                                    var stopcol = classDefinition.MainAlias.StopTimeColumn;
                                    if (table != null && !string.IsNullOrEmpty(table.SqlName))
                                    {
                                        //typical case that TPT members will get stopcol==null but with startcol!=null
                                        if (stopcol == null && startcol!=null)
                                        {
                                            // Takes the first alias that has a stop column. Both
                                            // the main key and that alias's key must be
                                            // single-column, otherwise allgood becomes false and
                                            // the class gets no SQL. The delete joins main rows to
                                            // the alias on their id and removes those whose alias
                                            // stop time is at or below the kill timestamp.
                                            foreach (var entry in classDefinition.AllAliases)
                                            {
                                                if (entry.StopTimeColumn != null)
                                                {
                                                    if (classDefinition.MainAlias.IdKey.KeyColumns.Count != 1 || entry.IdKey.KeyColumns.Count != 1)
                                                    {
                                                        AppCompleteGenericCommon.Common.CentralLogging("TruncHistory NO SUPPORT FOR VERSIONED THINGS WITH COMPLEX KEYS  " + classDefinition.Name);
                                                        allgood = false;
                                                        break;
                                                    }
                                                    targetClassessimpleKeys.Add(classDefinition);
                                                    var applyclusterjoinon = "main." + classDefinition.MainAlias.IdKey.KeyColumns[0].Column.SqlName + "=super." +
                                                                  entry.IdKey.KeyColumns[0].Column.SqlName;
                                                    sqlDelete.Add(classDefinition, "delete main from " + table.SqlName + " main," + entry.Table.SqlName + " super where super.[" + entry.StopTimeColumn.Column.SqlName + "]<=:killtimeastimestamp and " + applyclusterjoinon);
                                                    // Start times earlier than the kill timestamp are
                                                    // raised to it, so surviving rows begin no earlier
                                                    // than the retained boundary.
                                                    sqlUpdateto.Add(classDefinition, "update " + table.SqlName + " set [" + startcol.Column.SqlName + "]=:killtimeastimestamp where [" + startcol.Column.SqlName + "]<:killtimeastimestamp");
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            targetClasses.Add(classDefinition);
                                            // In the single-table case, rows whose own stop column
                                            // is at or below the kill timestamp are deleted.
                                            sqlDelete.Add(classDefinition, "delete from " + table.SqlName + " where [" + stopcol.Column.SqlName + "]<=:killtimeastimestamp");
                                            sqlUpdateto.Add(classDefinition, "update " + table.SqlName + " set [" + startcol.Column.SqlName + "]=:killtimeastimestamp where [" + startcol.Column.SqlName + "]<:killtimeastimestamp");
                                        }
                                    }
                                }
                            }



                            var clocklog = Eco.Persistence.Configuration.Common.ExpandName("ECO_CLOCKLOG", "",
                        pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                        pmapp.SqlDatabaseConfig, "", true);

                            // Starts at int.MaxValue and becomes the smallest timestamp kept
                            // across all weeks settings. Both the start-time update and the
                            // clock-log cleanup use it.
                            int lowestTsToKeep = Int32.MaxValue;
                            IDatabase database = pmapp.GetDatabaseConnection(true);
                            try
                            {
                                // The keys are copied into an array so the loop can write values
                                // into the same dictionary while iterating.
                                int[] keys = new int[timestampsFirstDayToKeep.Keys.Count];
                                timestampsFirstDayToKeep.Keys.CopyTo(keys,0);

                                //pre create the timestamp where we should archive everything before. This is when the Day starts at midnight for the timestamp indicated by the clocklog
                                foreach (var weekssetting in keys)
                                {
                                    // Used when the clock log has no entry after the kill time, in
                                    // which case the class deletes nothing older than this value.
                                    int thisTimestampToKeep = 2147483646;
                                    // The kill time is midnight today minus seven days per week
                                    // kept. For example, 4 weeks gives Today minus 28 days, and
                                    // the query returns the smallest THISTIMESTAMP whose clock
                                    // time is after that instant.
                                    var killtime = System.DateTime.Today.AddDays(-7 * weekssetting);
                                    database.StartTransaction();
                                    try
                                    {
                                        string offsetTimeStampQuery = "select top 1 [THISTIMESTAMP] from " + clocklog +
                                                                      " where [THISCLOCKTIME]>:killtime order by [THISTIMESTAMP]";


                                        IQuery q = database.GetQuery();
                                        q.AssignSqlText(offsetTimeStampQuery);
                                        var pe = q.ParamByName("killtime");
                                        pe.DbType = appSlotSettings.CESafeDateTimeDBType;
                                        pe.Value = killtime;

                                        try
                                        {
                                            q.Open();
                                            if (!q.Eof)
                                            {
                                                thisTimestampToKeep = q.FieldByName("THISTIMESTAMP").AsInt32;
                                            }
                                            q.Close();
                                        }
                                        finally
                                        {
                                            database.ReleaseQuery(q);
                                        }

                                        database.Commit();
                                        // For example, settings of 4 weeks giving timestamp 900
                                        // and 12 weeks giving 300 store both values, and
                                        // lowestTsToKeep ends at 300.
                                        timestampsFirstDayToKeep[weekssetting] = thisTimestampToKeep;
                                        if (lowestTsToKeep > thisTimestampToKeep)
                                            lowestTsToKeep = thisTimestampToKeep;
                                        AppCompleteGenericCommon.Common.CentralLogging("TruncHistory killtimeastimestamp found: " + thisTimestampToKeep.ToString()+" "+killtime.ToString("yyyy-MM-dd")+" corresponding to "+weekssetting.ToString()+" weeks");
                                        _lastknownTruncHistoryStatus = "KillTimeFound "+killtime.ToString("yyyy-MM-dd");
                                    }
                                    catch (Exception e)
                                    {
                                        database.RollBack();
                                        AppCompleteGenericCommon.Common.CentralLogging("TruncHistory Failed:" + e.Message);
                                        // A failure for any weeks setting rolls back and rethrows.
                                        // This ends the whole run before anything is deleted,
                                        // while the finally blocks still return and dispose
                                        // resources.
                                        throw;
                                    }
                                }

                                // Classes whose history is joined through a separate alias are
                                // processed before single-table classes. Each class gets its own
                                // transaction.
                                List<Eco.Persistence.ORMapping.ClassDefinition> allClassDefinitions = new List<Eco.Persistence.ORMapping.ClassDefinition>();
                                foreach (var separatesql in targetClassessimpleKeys)
                                    allClassDefinitions.Add(separatesql);
                                foreach (var separatesql in targetClasses)
                                    allClassDefinitions.Add(separatesql);

                                foreach (var classDefinition in allClassDefinitions)
                                {
                                    _lastknownTruncHistoryStatus = "Working on " + classDefinition.Name;
                                    // Each class deletes with the timestamp for its own weeks
                                    // setting but raises start times only to lowestTsToKeep. For
                                    // example, a 4-week class with 900 deletes stop values up to
                                    // 900 and raises starts below 300 to 300.
                                    var thisTimestampToKeep = timestampsFirstDayToKeep[ratesofclean[classDefinition] ];

                                    var tablename = classDefinition.MainAlias.Table.SqlName;

                                    database.StartTransaction();
                                    try
                                    {

                                        IExecQuery q = database.GetExecQuery();
                                        var sqlbase = sqlDelete[classDefinition];

                                        q.AssignSqlText(sqlbase);
                                        var pe = q.ParamByName("killtimeastimestamp");
                                        pe.DbType = DbType.Int32;
                                        pe.Value = thisTimestampToKeep;

                                        try
                                        {
                                            var rowsAffected = 0;
                                            q.ExecSql();
                                            rowsAffected = q.RowsAffected;
                                            AppCompleteGenericCommon.Common.CentralLogging("TruncHistory done for " + classDefinition.Name + "(" + tablename + "), deleted " + rowsAffected.ToString() + " rows, keeping " + ratesofclean[classDefinition].ToString() + " weeks");

                                            q.AssignSqlText(sqlUpdateto[classDefinition]);
                                            pe = q.ParamByName("killtimeastimestamp");
                                            pe.DbType = DbType.Int32;
                                            pe.Value = lowestTsToKeep; //cover the most thrifty versioned object since it might be used to restore an earlier version
                                            q.ExecSql();
                                            rowsAffected = q.RowsAffected;
                                            AppCompleteGenericCommon.Common.CentralLogging("TruncHistory done for " + classDefinition.Name + "(" + tablename + "), lift StartTime for " + rowsAffected.ToString()+" rows");
                                        }
                                        finally
                                        {
                                            database.ReleaseExecQuery(q);
                                        }
                                        database.Commit();

                                    }
                                    catch (Exception e)
                                    {
                                        allgood = false;
                                        database.RollBack();
                                        AppCompleteGenericCommon.Common.CentralLogging("TruncHistory Failed " + classDefinition.Name + "(" + tablename + ") , " + e.Message);
                                        // A duplicate-key error is logged for manual cleanup, and
                                        // the loop moves on to the next class with allgood false.
                                        // Any other error is rethrown and ends the run.
                                        if (e.Message.Contains("Cannot insert duplicate key"))
                                        {
                                            AppCompleteGenericCommon.Common.CentralLogging("TruncHistory - Investigate " + classDefinition.Name + "(" + tablename + "),  suspect duplicate rows that must be manually cleaned");
                                        }
                                        else
                                            throw;
                                    }
                                }

                                // The clock log is pruned only if every class succeeded and the
                                // analysis found no multi-column keys.
                                if (allgood)
                                {
                                    _lastknownTruncHistoryStatus = "Clean up clock log";
                                    database.StartTransaction();
                                    try
                                    {
                                        //NOW CLEAN OUT THE CLOCKLOG...
                                        string sql = "delete from " + clocklog + " where [THISTIMESTAMP]<:killtimeastimestamp";

                                        // Deletes clock-log rows whose timestamp is below
                                        // lowestTsToKeep. Rows at or above the oldest timestamp
                                        // any class keeps remain.
                                        IExecQuery q = database.GetExecQuery();
                                        q.AssignSqlText(sql);
                                        var pe = q.ParamByName("killtimeastimestamp");
                                        pe.DbType = DbType.Int32;
                                        pe.Value = lowestTsToKeep;
                                        try
                                        {
                                            q.ExecSql();
                                            int rowsAffected = q.RowsAffected;
                                            AppCompleteGenericCommon.Common.CentralLogging("TruncHistory - Cleaned " + clocklog + " RowsAffected:" + rowsAffected.ToString());
                                        }
                                        finally
                                        {
                                            database.ReleaseExecQuery(q);
                                        }
                                        database.Commit();
                                    }
                                    catch (Exception e)
                                    {
                                        database.RollBack();
                                        AppCompleteGenericCommon.Common.CentralLogging("TruncHistory Failed:" + e.Message);
                                        throw;
                                    }
                                }
                                else
                                {
                                    AppCompleteGenericCommon.Common.CentralLogging("TruncHistory - Since the updates did not go perfect we skip cleaning up clocklog - fix any TruncHistory issues and run again");
                                }

                                 _lastknownTruncHistoryStatus = "Done theupdateswentperfect:" + allgood.ToString();
                            }
                            finally
                            {
                                pmapp.ReturnDatabaseConnection(database);
                            }
                        }
                        finally
                        {
                            // Cleanup for the Standalone path: the persistence mapper goes back to
                            // the A0 provider, then pmapp's connections are closed and pmapp is
                            // disposed.
                            a0.ReturnPersistenceMapper(persistenceMapper);
                            pmapp.CloseConnections(true);
                            pmapp.Dispose();
                        }
                    }
                    else
                    {
                        // In any other server mode nothing is read or deleted, and only the same
                        // cleanup runs.
                        a0.ReturnPersistenceMapper(persistenceMapper);
                        pmapp.CloseConnections(true);
                        pmapp.Dispose();
                    }
                }
            }
            finally
            {
                // Cleared even when an exception escapes, so a failed run does not block the next
                // call.
                TruncHistoryRunning = false;
            }
        }


        /// <summary>
        /// If resolving the mapper or type system fails, the message is written to the version log
        /// and the exception is rethrown. Otherwise it creates the tables list and the id table
        /// when TableExists reports them missing, then syncs the mapping from the model into the
        /// database. Errors from those later steps are written to the log rather than thrown, and
        /// the collected log is appended to the best version.
        /// </summary>
        internal static void EnsureAdminTables(string dbidstr,ACApplication acApplication)
        {
            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(dbidstr);
            EcoSpaceGenericx.AppSlotSettings appSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);

            //here we are part of the dbserverbuild sequence - all the tables should exist, and we will validate, then set the build log
            StringBuilder infosb = new StringBuilder();
            PersistenceMapperAdo2 pmapp = null;
            Eco.Services.ITypeSystemService typeSystemService = null;
            try
            {
                pmapp = CommonPMPBaseForAppSlots.GetConfiguredSQLPMapper(dbid);
                var a0 = A0_PMP.Instance;
                typeSystemService = a0.GetTypeSystemService(true);
            }
            catch (Exception e)
            {
                infosb.AppendLine(e.Message);
                ReportOnBestVersion(acApplication, infosb);
                throw;
            }
            // Added only after both the mapper and the type system were obtained without an
            // exception.
            infosb.AppendLine("Mapping is ok");

            if (pmapp != null)
            {
                try
                {
                    IDatabase database = pmapp.GetDatabaseConnection(true);
                    try
                    {
                        // The presence of the table is checked with TableExists before the CREATE
                        // is attempted, instead of interpreting an error message as the other
                        // Ensure methods do.
                        var tables = Eco.Persistence.Configuration.Common.ExpandName("<Prefix>_TABLES", "",
                            pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                            pmapp.SqlDatabaseConfig, "", true);
                        if (!database.TableExists(tables))
                        {
                            AppCompleteGenericCommon.Common.CentralLogging(tables + " table not found trying to create");
                            infosb.AppendLine(tables + " table not found trying to create");
                            string sql1 = "CREATE TABLE " + tables +
                                          "(TABLENAME VARCHAR(255) NOT NULL, CONSTRAINT TABLENAME_pk PRIMARY KEY (TABLENAME) ) ";

                            database.StartTransaction();
                            try
                            {
                                IExecQuery q = database.GetExecQuery();
                                try
                                {
                                    q.AssignSqlText(sql1);
                                    q.ExecSql();
                                }
                                finally
                                {
                                    database.ReleaseExecQuery(q);
                                }
                                database.Commit();
                            }
                            catch (Exception x)
                            {
                                infosb.AppendLine(x.Message);
                                AppCompleteGenericCommon.Common.CentralLogging(x);
                                database.RollBack();
                            }
                        }
                        else
                        {
                            infosb.AppendLine(tables + " exists - no action");
                        }


                        var idtab = Eco.Persistence.Configuration.Common.ExpandName("ECO_ID", "",
                            pmapp.SqlDatabaseConfig.MaxDbIdentifierLength,
                            pmapp.SqlDatabaseConfig, "", true);
                        if (!database.TableExists(idtab))
                        {
                            AppCompleteGenericCommon.Common.CentralLogging(idtab + " table not found trying to create");
                            infosb.AppendLine(idtab + " table not found trying to create");
                            string sqle = "CREATE TABLE " + idtab +
                                          "(PK int NOT NULL, BOLD_ID int NOT NULL, CONSTRAINT pk_ecoid PRIMARY KEY (PK) ) ";

                            database.StartTransaction();
                            try
                            {
                                IExecQuery q = database.GetExecQuery();
                                try
                                {
                                    q.AssignSqlText(sqle);
                                    q.ExecSql();
                                }
                                finally
                                {
                                    database.ReleaseExecQuery(q);
                                }
                                database.Commit();
                            }
                            catch (Exception x)
                            {
                                infosb.AppendLine(x.Message);
                                AppCompleteGenericCommon.Common.CentralLogging(x);
                                database.RollBack();
                            }
                        }
                        else
                        {
                            infosb.AppendLine(idtab + " exists - no action");
                        }
                        infosb.AppendLine("syncing mapping from this model version to actual db version");
                        try
                        {
                            // Initialize must come first, because PostCreateDb and SaveMappingInfo
                            // both use the Mapping it produces from the type system. The new
                            // mapping is saved through the old mapping provider.
                            pmapp.EffectiveNewMappingProvider.Initialize(typeSystemService.TypeSystem, null,
                                pmapp.SqlDatabaseConfig, true);
                            pmapp.EffectiveNewMappingProvider.PostCreateDb(database, pmapp.SqlDatabaseConfig,
                                pmapp.EffectiveNewMappingProvider.Mapping);
                            pmapp.EffectiveOldMappingProvider.SaveMappingInfo(database, pmapp.SqlDatabaseConfig, pmapp.EffectiveNewMappingProvider.Mapping);
                            infosb.AppendLine("Script synced");
                        }
                        catch (Exception e)
                        {
                            infosb.AppendLine(e.Message);
                        }
                        // Called before the connection is returned, so the log includes the
                        // outcome of every step above. When pmapp is null, nothing is appended.
                        ReportOnBestVersion(acApplication, infosb);
                    }
                    finally
                    {
                        pmapp.ReturnDatabaseConnection(database);
                    }
                }
                finally
                {
                    pmapp.CloseConnections(true);
                    pmapp.Dispose();
                }
            }

        }

        /// <summary>
        /// Chooses CurrentVersion if set. Otherwise it takes the version with the highest
        /// VersionNumber, so numbers 1, 3, 2 give 3. If there are none, it creates a new version
        /// and adds it to the application. The log is appended to that version's
        /// ServerDBCreateAndEvolveLog, so repeated builds accumulate entries.
        /// </summary>
        private static void ReportOnBestVersion(ACApplication acApplication,
            StringBuilder infosb)
        {
            ACApplicationVersion dbApplicationVersion = acApplication.CurrentVersion ?? acApplication.ACApplicationVersion.OrderBy((a, b)=> a.VersionNumber.Value - b.VersionNumber.Value).LastOrDefault();
            if (dbApplicationVersion == null)
            {
                dbApplicationVersion = new ACApplicationVersion(acApplication.ServiceProvider());
                acApplication.ACApplicationVersion.Add(dbApplicationVersion);
            }
            if (dbApplicationVersion != null)
            {
                // A CRLF separates this run's text from the log already stored.
                dbApplicationVersion.ServerDBCreateAndEvolveLog = dbApplicationVersion.ServerDBCreateAndEvolveLog + "\r\n"+ infosb.ToString();
            }
        }
    }
}
