/*
 * Provides the persistence mapper for the admin eco space and, through static handlers attached to
 * the persistence controller's events, serves a server-side view model cache and streamed view
 * model fetches. For the cache, it adds manifest heads for root objects that have none, marks
 * heads invalidated when the view model checksum changes or when recorded member changes touch
 * their manifest rows, and returns the ids of invalidated heads. A view model fetch starts a
 * high-priority thread that evaluates the view model in a pooled eco space, registered under its
 * stream guid in a static dictionary. Later stream calls use that entry to return the ids the
 * cache has touched and to pack their contents. It also reports row, link and attribute statistics
 * for a class, and renders the cache tables as HTML for debugging.
 */
using AppCompleteGeneric;
using Eco.DataRepresentation;
using Eco.Framework;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.Persistence.Configuration;
using Eco.Persistence.Connection;
using Eco.Persistence.Impl;
using Eco.Persistence.ORMapping;
using Eco.Services;
using Microsoft.Data.SqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Threading;


namespace AppCompleteGeneric {
    /// <summary>
    /// The constructor replaces the designer mapper from InitializeComponent with a SQL mapper
    /// configured for the admin database identity. Most of the class is static and reaches instance
    /// state only through Instance.
    /// </summary>
    public class AppCompleteGenericPMP : CommonPMPBase {
        /// <summary>
        /// Only ever used as a lock target. The head-creation phase and the invalidation phase take
        /// it through Instance, so these database passes run one at a time within the process.
        /// </summary>
        private List<string> _LockForCacheInvalidationTransaction;
        /// <summary>
        /// Shared by every instance; a new registration prunes the fetches done more than an hour
        /// ago. All access is done while locking the dictionary itself.
        /// </summary>
        private static Dictionary<string, VMFetchInProgress> _VMFetchInProgressList = new Dictionary<string, VMFetchInProgress>();
        /// <summary>
        /// Set by InitializeComponent as the sync handler of both designer mappers, with a history
        /// length of 10000.
        /// </summary>
        private SyncHandler syncHandler1;
        /// <summary>
        /// Configured with a file under %AppData%, but InitializeComponent makes the SQL mapper the
        /// active one, not this one.
        /// </summary>
        private PersistenceMapperXml persistenceMapperXml1;
        /// <summary>
        /// Assigned as PersistenceMapper by InitializeComponent, then overwritten in the
        /// constructor.
        /// </summary>
        private PersistenceMapperSqlServer persistenceMapperSqlServer1;
        private SqlConnection sqlConnection1;
        /// <summary>
        /// Stays null in the code shown, so Dispose only forwards to the base class.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Designer setup runs first. The mapper actually kept comes from GetConfiguredSQLPMapper
        /// for the admin identity, and the configured sync handler is attached before that mapper
        /// becomes PersistenceMapper.
        /// </summary>
        public AppCompleteGenericPMP() {
            InitializeComponent();

            PersistenceMapperAdo2 pm = GetConfiguredSQLPMapper(MDriven.MDrivenServer.DatabaseIdentity.Admin);
            pm.SyncHandler = this.GetConfiguredSyncHandler();
            this.PersistenceMapper = pm;

            // Must be non-null before any cache handler locks on it through Instance, otherwise
            // the lock statement throws.
            _LockForCacheInvalidationTransaction = new List<string>();
        }

        /// <summary>
        /// Obtained from PersistenceMapperProvider.GetInstance. The static cache handlers reach the
        /// shared lock list through this property.
        /// </summary>
        public static new AppCompleteGenericPMP Instance { get { return Eco.Persistence.PersistenceMapperProvider.GetInstance<AppCompleteGenericPMP>(); } }

        /// <summary>
        /// Creates the database schema through the shared instance's mapper. Throws
        /// InvalidOperationException when that mapper is not a PersistenceMapperDb.
        /// </summary>
        public static void GenerateDB() {
            Instance.DoGenerateDB();
        }

        /// <summary>
        /// Runs once, before the type is first used. It registers the admin eco space type and
        /// subscribes the static handlers to the controller's static events, so each handler is
        /// attached once per process, however many instances exist.
        /// </summary>
        static AppCompleteGenericPMP() {
            Eco.Handles.EcoSpace.RegisterEcoSpaceType(typeof(AppCompleteAdminEcoSpace));

            // Start of a view model fetch. The handler returns at once and evaluates the view
            // model on a thread of its own.
            TBoldPersistenceControllerDefault.OnFetchViewModel_StartQuery += AbstractPersistenceMapperDb_OnFetchViewModelConditionExecute;
            // The two stream handlers are follow-up calls for a fetch that has already started.
            // They find its state by stream guid in _VMFetchInProgressList.
            TBoldPersistenceControllerDefault.OnFetchViewModel_StreamFetchObjects += TBoldPersistenceControllerDefault_OnFetchViewModel_StreamFetchObjects;
            TBoldPersistenceControllerDefault.OnFetchViewModel_StreamFetchIds += TBoldPersistenceControllerDefault_OnFetchViewModel_StreamFetchIds;

            // Server-side view model runs are only forwarded by name.
            TBoldPersistenceControllerDefault.OnRunServerSideViewModel += TBoldPersistenceControllerDefault_OnRunServerSideViewModel;

            // Cache maintenance requests. Each call can add heads, invalidate heads and return the
            // heads that need rebuilding.
            TBoldPersistenceControllerDefault.OnHandleMDrivenCacheCondition += TBoldPersistenceControllerDefault_OnHandleMDrivenCacheCondition;
        }

        /// <summary>
        /// Resolves the database from the event's id string. It runs the creation and invalidation
        /// phases and, when DoReturnListToUpdate is set, adds ids of invalidated heads to
        /// e.ResultList. One connection serves the whole call and is returned in the outer finally
        /// block, even if a phase throws.
        /// </summary>
        private static void TBoldPersistenceControllerDefault_OnHandleMDrivenCacheCondition(object sender, OnHandleMDrivenCacheConditionArgs e) {

            MDriven.MDrivenServer.DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(e.DbId);

            PersistenceMapperAdo2 pmapp = GetConfiguredSQLPMapper(dbid);

            // The names of the head, row, recently-updated and work-part tables are derived from
            // the mapper of the resolved database.
            string headtable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestHead(pmapp);
            string rowtable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestRow(pmapp);
            string recentlyupdatedtable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_RecentlyUpdated(pmapp);
            string recentlyupdatedtableWorkPart = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_RecentlyUpdatedWorkPart(pmapp);

            // The class comes from the system mapper's mapping, by the condition's class name. Its
            // ClassId tags every returned id, and its main table supplies the root objects that
            // get heads.
            ClassDefinition c = e.SystemPersistenceMapper.Mapping.Classes[e.MDrivenCacheCondition.ClassName];
            int classidtouse = c.ClassId;

            TableDefinition rootobjecttable = c.MainAlias.Table;
            // Only the first primary key column is used, so roots are treated as having a
            // single-column key.
            ColumnDefinition keycol = rootobjecttable.PrimaryKeyIndex.Columns[0];

            var db = pmapp.GetDatabaseConnection(true);
            try {

                CheckFindNewAndInvalidateChangedCaches(e, dbid,headtable, rowtable, recentlyupdatedtable, rootobjecttable, keycol, db, recentlyupdatedtableWorkPart);

                if (e.MDrivenCacheCondition.DoReturnListToUpdate) {

                    try {
                        IQuery q = db.GetQuery();
                        try {
                            // A MaxAnswers of zero or below falls back to 500. For example,
                            // MaxAnswers 0 builds " top 500 ", and MaxAnswers 20 builds " top 20
                            // ".
                            int maxanswers = e.MDrivenCacheCondition.MaxAnswers;
                            if (maxanswers < 1)
                                maxanswers = 500;
                            string toptext = " top " + maxanswers + " ";

                            // Only heads still marked invalidated for this view model are listed,
                            // lowest priority value first, because order by defaults to ascending.
                            q.AssignSqlText(@"select " + toptext + " rootid from " + headtable + " where invalidated is not null and viewmodel=@viewmodel order by priority");
                            LocalDoParam(q, "viewmodel", DbType.String, e.MDrivenCacheCondition.ViewModelName);

                            q.Open();

                            List<int> ids = new List<int>();

                            while (!q.Eof) {
                                // rootid is stored as text, so values that do not parse as an int
                                // are skipped instead of failing the request.
                                if (int.TryParse(q[0].Value.ToString(), out int theid))
                                    ids.Add(theid);

                                q.Next();
                            }
                            // All ids are read and the reader is closed before DefaultId objects
                            // are built.
                            q.Close();

                            foreach (var id in ids) {
                                // Rows whose root id is -1 are left out of the result list.
                                if (id == -1)
                                    continue;
                                // Each id is paired with the condition class's ClassId, even if
                                // the head row holds a different class name.
                                e.ResultList.Add(new DefaultId(id, classidtouse));
                            }

                            AppCompleteGenericCommon.Common.CentralLogging("DoReturnListToUpdate " + e.MDrivenCacheCondition.ViewModelName + " DoReturnListToUpdate=" + ids.Count.ToString());
                        }
                        finally {
                            db.ReleaseQuery(q);
                        }
                    }
                    catch (System.Exception ex) {
                        AppCompleteGenericCommon.Common.CentralLogging("DoReturnListToUpdate " + ex.Message);
                        // Rethrown after logging, so the caller sees the failure. The inner
                        // finally releases the query and the outer one returns the connection.
                        throw;
                    }
                }
            }
            finally {
                pmapp.ReturnDatabaseConnection(db);
            }
        }

        /// <summary>
        /// Runs two optional phases on one connection: creating heads for uncached roots, then
        /// invalidating heads affected by changes. Each phase takes the instance lock separately,
        /// so another caller's phase may run between them. Both phases log when they ask for and
        /// get the lock, which shows waiting time in the central log.
        /// </summary>
        private static void CheckFindNewAndInvalidateChangedCaches(OnHandleMDrivenCacheConditionArgs e, MDriven.MDrivenServer.DatabaseIdentity dbid, string headtable, string rowtable, string recentlyupdatedtable, TableDefinition rootobjecttable, ColumnDefinition keycol,
            IDatabase db, string recentlyupdatedtableWorkPart) {
            int howmanyeffected;
            int invalidatesfromnbadchecksum;
            int invalidatesfromrecentchanges;
            int invalidatesfromallinstances;
            int truncatedfromrecentchanges;
            // Captured once at entry, so every head invalidated by this call carries the same
            // timestamp across all three update statements.
            DateTime invalidationtime = DateTime.Now;

            AppCompleteGenericCommon.Common.CentralLogging("DoCacheUnCached  AquiringLock");
            lock (Instance._LockForCacheInvalidationTransaction) {
                AppCompleteGenericCommon.Common.CentralLogging("DoCacheUnCached  GotLock");

                // With DoCacheUnCached off, the lock is taken and released without touching the
                // database.
                if (e.MDrivenCacheCondition.DoCacheUnCached) {
                    // Named with the database identity. It is disposed in the finally block, and
                    // its DurationSoFar feeds the log lines.
                    PersistenceTiming t = new PersistenceTiming("MDrivenCacheDoCacheUnCached_" + dbid);

                    try {

                        bool runIt = true;
                        howmanyeffected = 0;
                        // Repeat while the last batch filled its top 1000 limit; runIt forces the
                        // first pass. For example, 2500 roots without heads give batches of 1000,
                        // 1000 and 500, and the loop stops after the 500.
                        while (howmanyeffected >= 1000 || runIt) {
                            runIt = false;

                            // Each batch of up to 1000 heads commits in its own transaction. A
                            // failure in a later batch rolls back only that batch and keeps the
                            // heads already committed.
                            db.StartTransaction();
                            try {
                                howmanyeffected = Create1000NewModulesIfNeeded(e, headtable, rootobjecttable, keycol, db, t);
                                db.Commit();
                            }
                            catch (System.Exception ex) {
                                AppCompleteGenericCommon.Common.CentralLogging("DoCacheUnCached " + e.MDrivenCacheCondition.ViewModelName + " " + ex.Message);
                                // Rolled back before rethrowing. The rethrow also ends the batch
                                // loop.
                                db.RollBack();
                                throw;
                            }
                        }
                    }
                    finally {
                        t?.Dispose();
                    }
                }
            }

            AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun  AquiringLock");
            lock (Instance._LockForCacheInvalidationTransaction) {
                AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun  GotLock");


                // With DoInvalidationRun off, nothing is moved from the recently-updated table and
                // no head changes.
                if (e.MDrivenCacheCondition.DoInvalidationRun) {
                    PersistenceTiming t = new PersistenceTiming("MDrivenCacheDoInvalidationRun_" + dbid);
                    try {
                        // move from recentlyupdated to workpart
                        int howmanyeffectedupdate = MoveFromRecentlyChangeToWorkPartInSmallTransactionSoThatWeDoNotKeepLongTransaction(recentlyupdatedtable,  db, recentlyupdatedtableWorkPart, t);

                        // The three invalidation updates and the work-part delete share one
                        // transaction. If any step fails, the work-part rows stay in place and are
                        // used again on the next run, together with rows moved later.
                        db.StartTransaction();
                        try {
                            IExecQuery q = db.GetExecQuery();
                            try {

                                // invalidate heads whose viewmodel definition changed
                                q.AssignSqlText(@"update " + headtable + @" set invalidated=@invalidated where invalidated is null and viewmodelmetachecksum<>@viewmodelmetachecksum and viewmodel=@viewmodel");
                                // Like the two updates below, this only stamps heads whose
                                // invalidated is null. Heads that are already invalidated keep
                                // their earlier time, and counts report newly invalidated heads
                                // only.
                                LocalDoParam(q, "viewmodel", DbType.String, e.MDrivenCacheCondition.ViewModelName);
                                LocalDoParam(q, "invalidated", DbType.DateTime, invalidationtime);
                                LocalDoParam(q, "viewmodelmetachecksum", DbType.String, e.MDrivenCacheCondition.ViewModelMetaChecksum);
                                q.ExecSql();

                                // RowsAffected is read right after each ExecSql, because the same
                                // query object is reused for the next statement.
                                invalidatesfromnbadchecksum = q.RowsAffected;
                                AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun  " + e.MDrivenCacheCondition.ViewModelName + "  inavlidatesfromnbadchecksum=" + invalidatesfromnbadchecksum + " secsSoFar" + t.DurationSoFar.TotalSeconds);

                                // invalidate heads where a subscribed member of an object changed since last update
                                q.AssignSqlText(@"update " + headtable +
                                    " set invalidated=@invalidated where invalidated is null and rowid in (select distinct htinner.rowid from " + recentlyupdatedtableWorkPart +
                                    " ru," + rowtable + " rtinner," + headtable + " htinner" +                                    
                                    " where ru.id=rtinner.id and ru.membername=rtinner.membername and rtinner.headid=htinner.rowid and ru.changetime>htinner.updated  )");

                                // A head is hit when a work-part change matches one of its
                                // manifest rows by id and member name, and the change is later
                                // than the head's updated time. For example, a head updated at
                                // time 100 is invalidated by a change at 105 but not by one at 95.
                                LocalDoParam(q, "invalidated", DbType.DateTime, invalidationtime);
                                q.ExecSql();

                                invalidatesfromrecentchanges = q.RowsAffected;
                                AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun  invalidatesfromrecentchanges=" + invalidatesfromrecentchanges + " secsSoFar" + t.DurationSoFar.TotalSeconds);

                                // invalidate heads that subscribe to all instances of a class where instances were created or deleted
                                q.AssignSqlText(@"update " + headtable +
                                    " set invalidated=@invalidated where invalidated is null and rowid in (select distinct htinner.rowid from" +
                                    
                                    " " + recentlyupdatedtableWorkPart + " ru," + rowtable + " rtinner," + headtable + " htinner" +
                                    " where ru.classname=rtinner.classname and (ru.membername='**created' or ru.membername='**deleted') and rtinner.membername='**allinstances' and rtinner.headid=htinner.rowid and ru.changetime>htinner.updated  )");

                                // Here rows match by class name instead of by id. Any created or
                                // deleted entry for a class invalidates heads whose manifest holds
                                // an all-instances row for that class, under the same changetime
                                // rule.
                                LocalDoParam(q, "invalidated", DbType.DateTime, invalidationtime);
                                q.ExecSql();

                                invalidatesfromallinstances = q.RowsAffected;
                                AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun  invalidatesfromallinstances=" + invalidatesfromallinstances + " secsSoFar" + t.DurationSoFar.TotalSeconds);


                                // kill all row changes in the work part table
                                q.AssignSqlText(@"delete from " + recentlyupdatedtableWorkPart);
                                // Deletes every work-part row, not only those that matched. This
                                // runs in the same transaction as the updates, so a change is
                                // consumed only when its invalidations commit.
                                q.ExecSql();

                                truncatedfromrecentchanges = q.RowsAffected;
                                AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun  truncatedfromrecentchanges=" + truncatedfromrecentchanges + " secsSoFar" + t.DurationSoFar.TotalSeconds);

                                db.Commit();

                                AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun  Duration(seconds)=" + t.DurationSoFar.TotalSeconds);
                            }
                            finally {
                                db.ReleaseExecQuery(q);
                            }
                        }
                        catch (System.Exception ex) {
                            // The rollback comes before logging, and the exception is rethrown
                            // after that.
                            db.RollBack();
                            AppCompleteGenericCommon.Common.CentralLogging("DoInvalidationRun " + ex.Message);
                            throw;
                        }
                    }
                    finally {
                        t?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Gathers statistics for the persistent class named by id. The result holds the row count,
        /// max, min and average child counts for multi links, and assigned and unassigned counts
        /// for single links. For the attribute named membername it adds common values, max and min,
        /// and data lengths. A null or empty membername selects every link but no attribute. An
        /// unknown or non-persistent class gives empty lists with only ClassName set.
        /// </summary>
        public static StatsVM LookUpStatValuesForMember(IEcoServiceProvider sp, string id, string membername) {
            StatsVM toReturn = new StatsVM {
                Multilinks = new List<StatsMultilink>(),
                Singlelinks = new List<StatsSinglelink>()
            };

            toReturn.ClassName = id;

            ITypeSystemService serv = EcoServiceHelper.GetTypeSystemService(sp);
            Eco.UmlRt.IClass cls = serv.TypeSystem.GetClassifierByName(id) as Eco.UmlRt.IClass;

            if (cls != null && cls.Persistent) {
                // Uses A0_PMP's mapper rather than this class's. Both the connection and the
                // mapper are handed back in the finally block, including on the early return
                // below.
                A0_PMP pmpins = A0_PMP.Instance;
                // When sqlce is true, the ordering is dropped from the top-10 queries below.
                bool sqlce = pmpins.GetSlotSettings().IsSqlCE;
                bool vistadb = pmpins.GetSlotSettings().IsVistaDBNotCompact;

                IPersistenceMapper persistenceMapper = pmpins.GetPersistenceMapper(EcoServiceHelper.GetTypeSystemService(sp));
                var db = (persistenceMapper as PersistenceMapperDb.PersistenceMapperAdapter).RetrieveDatabaseConnection();
                try {
                    var box = (persistenceMapper as PersistenceMapperDb.PersistenceMapperAdapter).PersistenceMapperDb.EffectiveRunTimeMappingProvider;
                    IQuery q = db.GetQuery();
                    try {
                        ClassDefinition clsdef = box.Mapping.Classes[cls.Name];
                        int classidtouse = clsdef.ClassId;

                        // A class with no main alias has no table of its own to count. It returns
                        // before any query runs, with empty, unsorted lists.
                        if (clsdef.MainAlias == null) {
                            return toReturn;
                        }

                        TableDefinition rootobjecttable = clsdef.MainAlias.Table;
                        ColumnDefinition keycol = rootobjecttable.PrimaryKeyIndex.Columns[0];

                        foreach (var feat in cls.AllStructuralFeatures) {


                            if (feat is Eco.UmlRt.IAssociationEnd) {
                                var end = feat as Eco.UmlRt.IAssociationEnd;
                                // multi 1-m
                                if (end.Multiplicity.Upper > 1 && (string.IsNullOrEmpty(membername) || end.ModeledName.CompareTo(membername) == 0)) {
                                    int themax = 0;
                                    int themin = 0;
                                    int theavg = 0;

                                    // Ends whose target class, link column or target main alias
                                    // cannot be found in the mapping are skipped silently and get
                                    // no entry.
                                    var cd = box.Mapping.Classes[end.Class_.Name];
                                    if (cd == null)
                                        continue;

                                    // The foreign key of a 1-m link lives in the other class,
                                    // under the opposite end's name. If there is none there, the
                                    // association class end pointing here is tried, which covers
                                    // links routed through an association class.
                                    var singlend = cd.Features[end.OppositeEnd.Name] as SingleLinkDefinition;
                                    if (singlend == null && end.Association != null && end.Association.AssociationClass != null) {
                                        cd = box.Mapping.Classes[end.Association.AssociationClass.Name];
                                        if (cd == null)
                                            continue;
                                        singlend = cd.Features[end.AssociationClassEndPointingHere.Name] as SingleLinkDefinition;
                                    }

                                    if (singlend == null)
                                        continue;

                                    if (singlend.OtherEnd.MainAlias == null)
                                        continue;

                                    // The inner query counts, for each referenced key, how many
                                    // rows of the link's table point at it. The outer query joins
                                    // these counts back onto every row of that table through its
                                    // link column, so rows with a null link get a null count that
                                    // the aggregates skip. For example, parents with 3 and 1
                                    // children give counts 3,3,3,1: max 3, min 1, and avg 10/4,
                                    // which integer averaging makes 2.
                                    string sql = string.Format("select max(cast(howmanyinmulti as bigint)) as maxcount,min(cast(howmanyinmulti as bigint)) as mincount,avg(cast(howmanyinmulti as bigint)) as avgcount from {1} as ta left join(select ar.{0} as {3}, count(*) AS howmanyinmulti from {2} a, {1} ar where ar.{0} = a.{3}  group by ar.{0} ) t1 on ta.{0} = t1.{3}",
                                        singlend.Columns[0].SqlName,
                                        singlend.Columns[0].Table.SqlName,
                                        singlend.OtherEnd.MainAlias.Table.SqlName,
                                        singlend.OtherEnd.MainAlias.Table.PrimaryKeyIndex.Columns[0].SqlName
                                    );

                                    q.AssignSqlText(sql);
                                    q.Open();
                                    while (!q.Eof) {
                                        object maxCount = q.FieldByName("maxcount").Value;
                                        object minCount = q.FieldByName("mincount").Value;
                                        object avgCount = q.FieldByName("avgcount").Value;

                                        // Only int or long values are copied. A null aggregate,
                                        // such as on an empty table, leaves the value at 0.
                                        if (maxCount is int || maxCount is long)
                                            themax = Convert.ToInt32(maxCount);
                                        if (minCount is int || minCount is long)
                                            themin = Convert.ToInt32(minCount);
                                        if (avgCount is int || avgCount is long)
                                            theavg = Convert.ToInt32(avgCount);

                                        // Only the first row is read, because the aggregate query
                                        // returns a single row.
                                        break;
                                    }
                                    q.Close();

                                    toReturn.Multilinks.Add(new StatsMultilink() { Name = end.Name, TargetClass = end.Class_.Name, Max = themax, Min = themin, Avg = theavg });
                                }
                            }
                        }

                        // The row count of the class's own table. The single-link section below
                        // uses it to derive unassigned counts.
                        q.AssignSqlText("select count(*) from " + rootobjecttable.SqlName);
                        q.Open();
                        while (!q.Eof) {
                            toReturn.Count = Convert.ToInt32(q[0].Value);
                            break;
                        }
                        q.Close();

                        foreach (var feat in cls.AllStructuralFeatures) {

                            if (feat is Eco.UmlRt.IAssociationEnd) {
                                var end = feat as Eco.UmlRt.IAssociationEnd;
                                // single 1-m
                                if (end.Multiplicity.Upper == 1 && (string.IsNullOrEmpty(membername) || end.ModeledName.CompareTo(membername) == 0)) {
                                    StatsSinglelink sl = new StatsSinglelink() { Name = end.Name, TargetClass = end.Class_.Name };
                                    // If this class's mapping holds the link column, non-null
                                    // values are counted in its own table. Otherwise the count
                                    // comes from the other class's table, where the opposite end
                                    // holds the column.
                                    if (clsdef.Features[end.Name] is SingleLinkDefinition singlend) {
                                        q.AssignSqlText("select count(*) from " + rootobjecttable.SqlName + " where " + singlend.Columns[0].SqlName + " is not null");
                                    }
                                    else {
                                        // the link column is held by the other end
                                        var cd = box.Mapping.Classes[end.Class_.Name];
                                        if (cd == null || cd.MainAlias == null)
                                            continue;

                                        var oppositeend = cd.Features[end.OppositeEnd.Name] as SingleLinkDefinition;
                                        if (oppositeend == null)
                                            continue;

                                        q.AssignSqlText("select count(*) from " + cd.MainAlias.Table.SqlName + " where " + oppositeend.Columns[0].SqlName + " is not null");
                                    }

                                    q.Open();
                                    while (!q.Eof) {
                                        sl.Assigned = Convert.ToInt32(q[0].Value);
                                        // Derived from the row count taken earlier. For example,
                                        // 120 rows with 45 non-null links gives Assigned 45 and
                                        // Unassigned 75.
                                        sl.Unassigned = toReturn.Count - sl.Assigned;
                                        break;
                                    }
                                    q.Close();
                                    // The entry is added even when the query returns no row, and
                                    // then it keeps its initial counts.
                                    toReturn.Singlelinks.Add(sl);
                                }
                            }
                        }
                        foreach (var feat in cls.AllStructuralFeatures) {
                            if (feat is Eco.UmlRt.IAttribute attr) {
                                // Only the persistent attribute whose modeled name equals
                                // membername is described. A null or empty membername matches
                                // none, so TheAttribute stays unset.
                                if (attr.Persistent && attr.ModeledName.CompareTo(membername) == 0) {

                                    StatsAttribute sa = new StatsAttribute();
                                    toReturn.TheAttribute = sa;
                                    sa.Name = attr.Name;

                                    if (clsdef.Features[attr.Name] is AttributeDefinition att) {
                                        // Byte arrays and TEXT columns are kept out of the
                                        // group-by and min/max queries.
                                        if (attr.Type_.ObjectType != typeof(byte[]) && att.ColumnTypesAsString != "TEXT") {
                                            const string orderByCountDesc = " order by count(*) desc";
                                            string thirdparamstring = orderByCountDesc;
                                            if (sqlce)
                                                thirdparamstring = "";
                                            // Returns up to ten distinct values with their counts,
                                            // most frequent first unless sqlce removed the
                                            // ordering.
                                            q.AssignSqlText("select top 10 " + att.Columns[0].SqlName + ",count(*) from " + att.Alias.Table.SqlName + " group by " + att.Columns[0].SqlName + thirdparamstring);
                                            q.Open();
                                            while (!q.Eof) {
                                                sa.AttributeExampleValues.Add(new AttributeExampleValue() { Value = q[0].Value, Count = Convert.ToInt32(q[1].Value) });
                                                q.Next();
                                            }
                                            q.Close();

                                            // BIT columns are not given max and min.
                                            if (att.ColumnTypesAsString != "BIT") {
                                                q.AssignSqlText("select max(" + att.Columns[0].SqlName + "),min(" + att.Columns[0].SqlName + ") from " + att.Alias.Table.SqlName);
                                                q.Open();
                                                while (!q.Eof) {
                                                    sa.MaxValue = q[0].Value;
                                                    sa.MinValue = q[1].Value;
                                                    q.Next();
                                                }
                                                q.Close();
                                            }
                                        }
                                        // Strings and byte arrays also get their ten most common
                                        // data lengths. datalength counts bytes, so a 5-character
                                        // nvarchar value reports 10.
                                        if (attr.Type_.ObjectType == typeof(byte[]) || attr.Type_.ObjectType == typeof(string)) {

                                            string thirdparamstring = " order by count(*) desc";
                                            if (sqlce)
                                                thirdparamstring = "";

                                            q.AssignSqlText("select top 10 datalength(" + att.Columns[0].SqlName + "),count(*) from " + att.Alias.Table.SqlName + " group by datalength(" + att.Columns[0].SqlName + ")" + thirdparamstring);
                                            q.Open();
                                            while (!q.Eof) {
                                                sa.AttributeExampleDataLengths.Add(new AttributeExampleDataLength() { Value = Convert.ToInt32(q[0].Value), Count = Convert.ToInt32(q[1].Value) });
                                                q.Next();
                                            }
                                            q.Close();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally {
                        db.ReleaseQuery(q);
                    }
                }
                finally {
                    (persistenceMapper as PersistenceMapperDb.PersistenceMapperAdapter).ReturnDatabaseConnection(db);
                    // Returns the mapper to A0_PMP after its connection has been returned.
                    pmpins.ReturnPersistenceMapper(persistenceMapper);
                }

            }

            // Sort multilinks
            toReturn.Multilinks.Sort(delegate (StatsMultilink a, StatsMultilink b) {
                // Both lists are sorted by name with string.Compare, so the output order does not
                // depend on the order of the model's features.
                return string.Compare(a.Name, b.Name);
            }
            );

            // Sort singlelinks
            toReturn.Singlelinks.Sort(delegate (StatsSinglelink a, StatsSinglelink b) {
                return string.Compare(a.Name, b.Name);
            }
            );

            return toReturn;
        }


        /// <summary>
        /// Moves recently-updated rows into the work part in chunks of up to 10000, oldest rowid
        /// first. Each chunk's insert and delete share one transaction, so a chunk is never both
        /// copied and left behind. It loops until a pass inserts nothing and returns the total
        /// count inserted.
        /// </summary>
        private static int MoveFromRecentlyChangeToWorkPartInSmallTransactionSoThatWeDoNotKeepLongTransaction(string recentlyupdatedtable, IDatabase db, string recentlyupdatedtableWorkPart, PersistenceTiming t) {            
            int moved = 0;

            bool stillwork = true;
            while (stillwork) {
                stillwork = false;

                // move from recentlyupdated to workpart
                db.StartTransaction();
                try {
                    IExecQuery q = db.GetExecQuery();
                    IQuery qq = db.GetQuery();
                    try {
                        long limitrowid;

                        // Copies whole rows with select *, so both tables must have matching
                        // column layouts. Ordering by rowid makes each chunk the lowest rowids,
                        // which lets the delete below work with a single upper bound.
                        q.AssignSqlText(@"insert into " + recentlyupdatedtableWorkPart + @" select top 10000 * from " + recentlyupdatedtable + " order by rowid");
                        q.ExecSql();
                        var af = q.RowsAffected;
                        moved += af;
                        AppCompleteGenericCommon.Common.CentralLogging("Move from RecentlyChanged to WorkPart   secsSoFar" + t.DurationSoFar.TotalSeconds);
                        if (af > 0) {
                            qq.AssignSqlText(@"select max(rowid) from " + recentlyupdatedtableWorkPart);
                            qq.Open();
                            // Stays -1 when the work part's maximum rowid is null or missing, and
                            // then nothing is deleted and no further pass is requested.
                            limitrowid = -1;
                            if (!qq.Eof && qq[0].Value != null)
                                limitrowid = qq[0].AsInt64;
                            qq.Close();

                            if (limitrowid > -1) {

                                // delete them
                                // The delete uses the work part's maximum rowid, not the count
                                // just inserted. Any rows left in the work part from an earlier
                                // run are therefore covered by the same limit.
                                q.AssignSqlText(@"delete from " + recentlyupdatedtable + @" where rowid<= @highestrowid");
                                LocalDoParam(q, "highestrowid", DbType.Int64, limitrowid);
                                q.ExecSql();

                                // Another pass follows whenever rows were moved. For example,
                                // 25000 rows take passes of 10000, 10000 and 5000, then a final
                                // empty pass that ends the loop.
                                stillwork = true;
                            }
                        }

                        db.Commit();
                        AppCompleteGenericCommon.Common.CentralLogging("Move from Recentlyupdated to RecentlyupdatedWorkLoad  Duration(seconds)=" + t.DurationSoFar.TotalSeconds);
                    }
                    finally {
                        db.ReleaseExecQuery(q);
                        db.ReleaseQuery(qq);
                    }
                }
                catch (System.Exception ex) {
                    // Rollback undoes only the current chunk. Chunks committed in earlier passes
                    // stay moved.
                    db.RollBack();
                    AppCompleteGenericCommon.Common.CentralLogging("Move from Recentlyupdated to RecentlyupdatedWorkLoad " + ex.Message);
                    throw;
                }
            }

            // Counts inserted rows only. Rows deleted by the rowid bound are not included.
            return moved;
        }

        /// <summary>
        /// Inserts heads for up to 1000 root objects of the class that have no head for this view
        /// model yet. It returns the number inserted, which drives the caller's batching loop. New
        /// heads start invalidated, with priority 1, checksum "-1" and a fixed past updated time,
        /// so the list-to-update query picks them up.
        /// </summary>
        private static int Create1000NewModulesIfNeeded(OnHandleMDrivenCacheConditionArgs e, string headtable, TableDefinition rootobjecttable, ColumnDefinition keycol, IDatabase db, PersistenceTiming t) {

            int insertedheads;
            IExecQuery q = db.GetExecQuery();
            try {
                // Keys are compared as nvarchar(30) text because rootid holds text. The not-in
                // subquery is limited to this view model, so one root can have a separate head for
                // each view model.
                q.AssignSqlText(@"insert into " + headtable + @" (rootid,classname,viewmodel,viewmodelmetachecksum,updated,priority,invalidated) select top 1000 CAST(" + keycol.SqlName + @" AS nvarchar(30)),@classname,@viewmodel,@viewmodelmetachecksum,@updated,@priority,@invalidated from " +
    rootobjecttable.SqlName + " where CAST(" + keycol.SqlName + @" AS nvarchar(30)) not in (select rootid from " + headtable + " where viewmodel=@viewmodel)");
                LocalDoParam(q, "classname", DbType.String, e.MDrivenCacheCondition.ClassName);
                LocalDoParam(q, "viewmodel", DbType.String, e.MDrivenCacheCondition.ViewModelName);
                LocalDoParam(q, "viewmodelmetachecksum", DbType.String, "-1");
                LocalDoParam(q, "updated", DbType.DateTime, new DateTime(1968, 03, 05));
                // Invalidated is set to the current time, so a new head counts as needing a build
                // right away.
                LocalDoParam(q, "invalidated", DbType.DateTime, DateTime.Now);
                LocalDoParam(q, "priority", DbType.Int32, 1);
                q.ExecSql();
                insertedheads = q.RowsAffected;
                AppCompleteGenericCommon.Common.CentralLogging("DoCacheUnCached " + e.MDrivenCacheCondition.ViewModelName + " headscreated=" + insertedheads);

                AppCompleteGenericCommon.Common.CentralLogging("DoCacheUnCached  Duration(seconds)=" + t.DurationSoFar.TotalSeconds);

            }
            finally {
                db.ReleaseExecQuery(q);
            }
            return insertedheads;
        }

        /// <summary>
        /// Sets the type and value of a named parameter. In every use here it is called after
        /// AssignSqlText, with the name given without its @ prefix.
        /// </summary>
        static void LocalDoParam(IQueryBase q, string name, DbType thetype, object thevalue) {
            IDataParameter p = q.ParamByName(name);
            p.DbType = thetype;
            p.Value = thevalue;
        }

        /// <summary>
        /// Debug listing of up to 100 invalidated heads in the application database. Ordered by
        /// invalidated time, oldest first unless freshestNotOldest adds desc.
        /// </summary>
        public static string GetInvalidatedCacheModules(bool freshestNotOldest) {
            PersistenceMapperAdo2 pmapp = GetConfiguredSQLPMapper(MDriven.MDrivenServer.DatabaseIdentity.ApplicationDB);

            string headtable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestHead(pmapp);

            string sql = "select top 100 * from " + headtable + " where invalidated is not null order by invalidated ";
            if (freshestNotOldest)
                sql += " desc";

            return DoQueryForCacheInvalDebug(pmapp, sql);
        }

        /// <summary>
        /// Lists every manifest row of one head, sorted by class and then member name.
        /// </summary>
        public static string GetManifestRowsForCacheModule(int id) {
            PersistenceMapperAdo2 pmapp = GetConfiguredSQLPMapper(MDriven.MDrivenServer.DatabaseIdentity.ApplicationDB);

            string rowtable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestRow(pmapp);

            string sql = "select * from " + rowtable + " where headid=" + id + " order by classname,membername";

            return DoQueryForCacheInvalDebug(pmapp, sql);
        }

        /// <summary>
        /// Shows up to 200 pending change rows that have not yet been moved to the work part,
        /// oldest change first.
        /// </summary>
        public static string GetRecentlyUpdated() {
            PersistenceMapperAdo2 pmapp = GetConfiguredSQLPMapper(MDriven.MDrivenServer.DatabaseIdentity.ApplicationDB);

            string recentlyupdatedtable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_RecentlyUpdated(pmapp);

            string sql = "select top 200 * from " + recentlyupdatedtable + " order by changetime,classname,membername";

            return DoQueryForCacheInvalDebug(pmapp, sql);
        }

        /// <summary>
        /// Debug listing of up to 100 heads that are not invalidated, ordered by updated time,
        /// oldest first unless freshestNotOldest is set.
        /// </summary>
        public static string GetUpdatedCacheModules(bool freshestNotOldest) {
            PersistenceMapperAdo2 pmapp = GetConfiguredSQLPMapper(MDriven.MDrivenServer.DatabaseIdentity.ApplicationDB);

            string headtable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestHead(pmapp);

            string sql = "select top 100 * from " + headtable + " where invalidated is null order by updated ";
            if (freshestNotOldest)
                sql += " desc";

            return DoQueryForCacheInvalDebug(pmapp, sql);
        }

        /// <summary>
        /// Runs the given SQL and renders each row as tab-separated values followed by &lt;br/&gt;,
        /// all wrapped in &lt;pre&gt;. Null and DBNull print as null, so a row (7, null) becomes
        /// "7\tnull\t&lt;br/&gt;". An empty result gives "&lt;pre&gt;&lt;/pre&gt;".
        /// </summary>
        private static string DoQueryForCacheInvalDebug(PersistenceMapperAdo2 pmapp,string thesql) {
            string res = "";

            var db = pmapp.GetDatabaseConnection(true);
            try {
                try {
                    IQuery q = db.GetQuery();
                    try {
                        q.AssignSqlText(thesql);
                        q.Open();

                        while (!q.Eof) {
                            string line = "";
                            for (int i = 0; i < q.FieldCount; i++) {
                                var value = q[i].Value;
                                if (value == null || value == DBNull.Value) {
                                    line += "null\t";
                                }
                                else
                                    line += value.ToString() + "\t";
                            }
                            // Rows are appended by string concatenation, so the cost grows with
                            // the size of the result.
                            res += line + "<br/>";

                            q.Next();
                        }
                        q.Close();
                    }
                    finally {
                        db.ReleaseQuery(q);
                    }
                }
                catch (System.Exception ex) {
                    AppCompleteGenericCommon.Common.CentralLogging("DoReturnListToUpdate " + ex.Message);
                    throw;
                }
            }
            finally {
                pmapp.ReturnDatabaseConnection(db);
            }

            return "<pre>" + res + "</pre>";
        }

        /// <summary>
        /// Only passes the view model name on to ServerSideViewModel.ClientWantsThisToExecuteASAP.
        /// </summary>
        private static void TBoldPersistenceControllerDefault_OnRunServerSideViewModel(object sender, OnRunServerSideViewModelFetchArgs e) {

            ServerSideViewModel.ClientWantsThisToExecuteASAP(e.ServerSideViewModelName);
        }

        /// <summary>
        /// Returns the ids of objects the fetch has touched, from the client's cursor onward. The
        /// cursor is an index into ListOfCursorRows, so CursorLastSeen 4 yields rows 5 and later,
        /// and -1 yields every row. An unknown guid adds nothing.
        /// </summary>
        private static void TBoldPersistenceControllerDefault_OnFetchViewModel_StreamFetchIds(object sender, OnFetchViewModel_StreamFetchArgs e) {

            VMFetchInProgress vm = GetVMFetchInProgress(e.Condition.StreamFetchIdGuid);
            if (vm != null) {
                // this is the part of the list that has changed

                int frompos = e.Condition.CursorLastSeen + 1;

                var esForFetch = vm.ESForFetch;
                var cacheservice = esForFetch.GetEcoService<ICacheContentService>();
                var objrepprov = cacheservice.GetObjectRepresentationProvider();
                // Moves newly accessed locators into the cursor list before it is read, so rows
                // touched since the last call are included.
                vm.UpdateListOfFetched();
                // Locking ListOfFetched keeps UpdateListOfFetched on another call from adding rows
                // while this loop reads them.
                lock (vm.ListOfFetched) {

                    for (int i = frompos; i < vm.ListOfCursorRows.Count; i++) {
                        e.ResultIds.Add(objrepprov.LocatorForIObject(vm.ListOfCursorRows[i].Locator).Id);
                    }
                }
            }

        }

        /// <summary>
        /// Fills the result datablock with the current cache contents of the requested objects.
        /// Then it makes one more pass for objects they reference that were not requested.
        /// References found in that second pass are not followed, and an unknown guid or a null
        /// datablock adds nothing.
        /// </summary>
        private static void TBoldPersistenceControllerDefault_OnFetchViewModel_StreamFetchObjects(object sender, OnFetchViewModel_StreamFetchArgs e) {

            VMFetchInProgress vm = GetVMFetchInProgress(e.Condition.StreamFetchIdGuid);
            if (vm != null) {
                vm.UpdateListOfFetched();

                lock (vm.ListOfFetched) {
                    var esForFetch = vm.ESForFetch;
                    var cacheservice = esForFetch.GetEcoService<ICacheContentService>();
                    var objrepprov = cacheservice.GetObjectRepresentationProvider();
                    var myresultDatablock = e.ResultDatablock;
                    if (myresultDatablock != null) {

                        HashSet<ObjectId> orgObjectsNotInOrgListButReferedTo;
                        PackObjectIdsInDatablock(cacheservice, e.Condition.FetchObjectsForIds, myresultDatablock, out orgObjectsNotInOrgListButReferedTo);
                        if (orgObjectsNotInOrgListButReferedTo.Count > 0) {

                            // recurse once if refered objects were not objects that were sent
                            PackObjectIdsInDatablock(cacheservice, orgObjectsNotInOrgListButReferedTo, myresultDatablock, out orgObjectsNotInOrgListButReferedTo);
                        }
                    }
                }

            }

        }

        /// <summary>
        /// For each requested id, copies every persistent member whose cache state is Persistent
        /// into the datablock at the member's index. Along the way it collects ids that links
        /// reference but that are not among the requested ids.
        /// </summary>
        private static void PackObjectIdsInDatablock(ICacheContentService cache, IEnumerable<ObjectId> fetchObjectsForIds, Datablock resultDatablock, out HashSet<ObjectId> objectsNotInOrgListButReferedTo) {
            objectsNotInOrgListButReferedTo = new HashSet<ObjectId>();
            // Makes a set of the requested ids, so reference checks do not rescan the input.
            HashSet<ObjectId> orgs = new HashSet<ObjectId>();
            foreach (var id in fetchObjectsForIds)
                orgs.Add(id);

            IObjectRepresentationProvider objrepprov = cache.GetObjectRepresentationProvider();
            foreach (var id in fetchObjectsForIds) {


                var cacheLocator = cache.Cache.GetEnsuredLocatorById(id) as Eco.Framework.Impl.CacheLocator;
                object[] objContents = (cache.Cache as Eco.Framework.Impl.CacheImpl).GetObjectContents(cacheLocator);
                ObjectContents oc = resultDatablock.GetEnsuredObjectContents(id);
                var umlmembers = cache.Cache.GetUmlClass(cacheLocator).AllStructuralFeatures;
                for (int i = 0; i < umlmembers.Count; i++) {
                    var member = umlmembers[i];
                    // Members that are not loaded, or that are modified in the cache, are left
                    // out, which leaves their slot in the datablock unset.
                    if (member.Persistent && cache.Cache.GetMemberPersistenceState(cacheLocator, member) == Eco.Cache.PersistenceState.Persistent) {
                        if (member.FeatureType == Eco.UmlRt.FeatureType.AssociationEnd) {
                            Eco.UmlRt.IAssociationEnd end = member as Eco.UmlRt.IAssociationEnd;
                            // Plain links read the target locator directly. Links through an
                            // association class go through the link object.
                            if (end.AssociationClassEndPointingHere == null) {
                                if (end.Multiplicity.IsSingle) {
                                    Eco.Cache.Locator l = (Eco.Cache.Locator)cache.Cache.GetCurrentValue(cacheLocator, member);
                                    ObjectId refid = l == null ? null : cache.Cache.GetIdByLocator(l);
                                    if (refid != null && !orgs.Contains(refid))
                                        objectsNotInOrgListButReferedTo.Add(refid);
                                    // The order number is sent along with the single reference. A
                                    // null target still writes an end holding a null id.
                                    oc.SetMember(i, new SingleAssociationEnd(refid, cache.Cache.GetCurrentOrderNo(cacheLocator, member)));
                                }
                                else {
                                    object currlink = cache.Cache.GetCurrentValue(cacheLocator, member);
                                    // Multi links whose current value is not this adapter type are
                                    // left unset.
                                    if (currlink is Eco.Framework.Impl.CacheMultilinkCurrentValueAdapter) {
                                        Eco.Framework.Impl.CacheMultilinkCurrentValueAdapter cmla = currlink as Eco.Framework.Impl.CacheMultilinkCurrentValueAdapter;
                                        ObjectIdList oids = new ObjectIdList();
                                        foreach (Eco.Framework.Impl.CacheLocator cl in cmla) {
                                            oids.Add(cl.Id);
                                            if (!orgs.Contains(cl.Id))
                                                objectsNotInOrgListButReferedTo.Add(cl.Id);
                                        }
                                        MultiAssociationEnd mae = new MultiAssociationEnd(oids);
                                        oc.SetMember(i, mae);
                                    }
                                }
                            }
                            else {
                                if (end.Multiplicity.IsSingle) {
                                    // The link object is reached through the end pointing here,
                                    // and the far object through the link. Both ids are recorded
                                    // and reported when they are outside the requested set.
                                    Eco.Cache.Locator linkLocator = cache.Cache.GetCurrentValue(cacheLocator, end.AssociationClassEndPointingHere) as Eco.Cache.Locator;
                                    Eco.Cache.Locator refLocator = cache.Cache.GetCurrentValue(linkLocator, end.AssociationClassEndPointingAway) as Eco.Cache.Locator;
                                    ObjectId thelinkedguy = linkLocator == null ? null : cache.Cache.GetIdByLocator(linkLocator);
                                    ObjectId therefguy = refLocator == null ? null : cache.Cache.GetIdByLocator(refLocator);

                                    if (thelinkedguy != null && !orgs.Contains(thelinkedguy))
                                        objectsNotInOrgListButReferedTo.Add(thelinkedguy);
                                    if (therefguy != null && !orgs.Contains(therefguy))
                                        objectsNotInOrgListButReferedTo.Add(therefguy);

                                    oc.SetMember(i, new IndirectSingleAssociationEnd(thelinkedguy, therefguy));

                                }
                                else {
                                    ObjectIdList oids = new ObjectIdList();
                                    ObjectIdList linkIds = new ObjectIdList();
                                    // A null list leaves the member unset. Otherwise, for each
                                    // link object, its id and its far object's id are added at
                                    // matching positions in the two lists.
                                    IList list = cache.Cache.GetCurrentValue(cacheLocator, end.AssociationClassEndPointingHere) as IList;
                                    if (list != null) {
                                        foreach (Eco.Framework.Impl.CacheLocator cl in list) {
                                            Eco.Cache.Locator farLocator = cache.Cache.GetCurrentValue(cl, end.AssociationClassEndPointingAway) as Eco.Cache.Locator;

                                            ObjectId refId = farLocator == null ? null : cache.Cache.GetIdByLocator(farLocator);
                                            oids.Add(cl.Id);
                                            linkIds.Add(refId);

                                            if (!orgs.Contains(cl.Id))
                                                objectsNotInOrgListButReferedTo.Add(cl.Id);
                                            if (!orgs.Contains(refId))
                                                objectsNotInOrgListButReferedTo.Add(refId);
                                        }
                                        oc.SetMember(i, new IndirectMultiAssociationEnd(oids, linkIds));
                                    }
                                }
                            }
                        }
                        else {
                            // Attribute
                            if (member.Persistent && member.IsStoredInObject) {
                                // Only attributes stored in the object are copied, as raw cache
                                // values.
                                oc.SetMember(i, cache.Cache.GetCurrentValueRaw(cacheLocator, member));
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Looks up the fetch entry by stream guid. While it is missing, it retries up to five more
        /// times with a 90 ms sleep each, about 450 ms in all, then returns null. The recursion is
        /// bounded by tries.
        /// </summary>
        private static VMFetchInProgress GetVMFetchInProgress(string streamFetchIdGuid, int tries = 0) {
            VMFetchInProgress toreturn;
            lock (_VMFetchInProgressList) {
                _VMFetchInProgressList.TryGetValue(streamFetchIdGuid, out toreturn);
            }

            // the fetch may not have been registered yet - wait a little and try again
            if (toreturn == null && tries < 5) {
                System.Threading.Thread.Sleep(90);

                toreturn = GetVMFetchInProgress(streamFetchIdGuid, tries + 1);
            }
            return toreturn;
        }

        /// <summary>
        /// Runs on its own thread. It finds or creates the fetch entry for the stream guid, then
        /// evaluates the view model in that entry's eco space until no member changes. The cache's
        /// accessed-locator set held by the entry collects what this work reads, for the stream
        /// handlers. Done is stamped in finally whatever the outcome.
        /// </summary>
        private static void OnFetchViewModelConditionExecute_MainLoop(MDriven.MDrivenServer.DatabaseIdentity dbid, OnFetchViewModel_StartQueryArgs e) {
            string streamFetchIdGuid = e.Condition.StreamFetchIdGuid;

            Eco.Handles.DefaultEcoSpace esForFetch;
            ICacheContentService cacheservice;
            VMFetchInProgress vmfetch;
            // Lookup, pruning and registration happen under one lock, so two starts with the same
            // guid end up sharing one entry and one eco space.
            lock (_VMFetchInProgressList) {
                if (!_VMFetchInProgressList.TryGetValue(streamFetchIdGuid, out vmfetch)) {
                    // A fetch done an hour ago has been streamed: it is forgotten and its space goes back to the pool.
                    foreach (var old in new List<KeyValuePair<string, VMFetchInProgress>>(_VMFetchInProgressList))
                        if (old.Value.Done != default(DateTime) && DateTime.Now.Subtract(old.Value.Done).TotalHours > 1) {
                            _VMFetchInProgressList.Remove(old.Key);
                            EcoSpaceGenericx.RunningModelEcoSpaceBase.ReturnEcoSpace(old.Value.ESForFetch);
                        }
                    // A new eco space is taken for each new stream guid. In this class it is only
                    // returned to the pool by the pruning step above.
                    esForFetch = ServicesLogic.GetEcoSpaceX(dbid);
                    cacheservice = esForFetch.GetEcoService<ICacheContentService>();
                    vmfetch = new VMFetchInProgress();
                    vmfetch.StartArgs = e;
                    vmfetch.ESForFetch = esForFetch;
                    // The entry holds the cache's own accessed-locator set. UpdateListOfFetched
                    // drains that set into the cursor list.
                    vmfetch.HashSetOfLocatorsAccessedInCache = (cacheservice.Cache as Eco.Framework.Impl.CacheImpl).LocatorsAccessed;
                    _VMFetchInProgressList.Add(streamFetchIdGuid, vmfetch);
                }
                else {
                    esForFetch = vmfetch.ESForFetch;
                    cacheservice = esForFetch.GetEcoService<ICacheContentService>();
                }
            }
            try {
                IObjectRepresentationProvider objrepprov = cacheservice.GetObjectRepresentationProvider();
                Dictionary<string, Eco.Persistence.OclCondition.IExternalVariable> theExternalVariablesToHandle = new Dictionary<string, Eco.Persistence.OclCondition.IExternalVariable>();
                Eco.Persistence.OclCondition.IExternalVariable theCurrentVariable = null;
                // External variables are indexed by name. The one named vCurrent_ followed by the
                // view model name becomes the root object when its value is an ObjectId.
                for (int i = 0; i < e.Condition.ExternalVariableCount; i++) {
                    Eco.Persistence.OclCondition.IExternalVariable extvar = e.Condition.GetExternalVariable(i);
                    theExternalVariablesToHandle.Add(extvar.Name, extvar);
                    if (extvar.Name == "vCurrent_" + e.Condition.ViewModel)
                        theCurrentVariable = extvar;
                }
                Eco.ObjectRepresentation.IEcoObject theVariableCurrentObject = null;
                if (theCurrentVariable != null) {
                    if (theCurrentVariable.Value is ObjectId) {
                        theVariableCurrentObject = (objrepprov.IObjectForLocator(cacheservice.Cache.GetEnsuredLocatorById(theCurrentVariable.Value as ObjectId)) as Eco.ObjectRepresentation.IEcoObject);
                    }
                }

                // Without a matching current variable, the root passed here is null.
                Eco.ViewModel.Runtime.VMClass vClassInstance = Eco.ViewModel.Runtime.ViewModelHelper.CreateFromViewModel(e.Condition.ViewModel, esForFetch, theVariableCurrentObject, false);
                foreach (var ev in vClassInstance.Variables) {
                    Eco.Persistence.OclCondition.IExternalVariable argev;
                    // Each view model variable with a matching external variable is filled from
                    // it. An ObjectId sets the OCL variable to its locator, an ObjectIdList fills
                    // the list and ensures its objects, and any other non-null value is assigned
                    // directly.
                    if (theExternalVariablesToHandle.TryGetValue(ev.Name, out argev)) {
                        if (argev.Value is ObjectId) {
                            Eco.Cache.Locator newloc = cacheservice.Cache.GetEnsuredLocatorById(argev.Value as ObjectId);
                            if (newloc != null) {
                                vClassInstance.ViewModelClass.ViewModel.SetOclVariableValueFromName(ev.Name, newloc);
                            }
                        }
                        else if (argev.Value is ObjectIdList) {
                            var list = ev.Element.Element as Eco.ObjectRepresentation.IObjectList;
                            foreach (ObjectId id in (argev.Value as ObjectIdList)) {
                                Eco.Cache.Locator newloc = cacheservice.Cache.GetEnsuredLocatorById(id);
                                if (newloc != null)
                                    list.Add(objrepprov.IObjectForLocator(newloc));
                            }
                            list.EnsureObjects();
                        }
                        else {
                            if (argev.Value != null)
                                ev.Element.AsObject = argev.Value;
                        }

                    }
                }
                // Starts at 1 so the loop runs at least once. It repeats until a pass reports no
                // changed members.
                int changedInThisCycle = 1;
                vClassInstance.ViewModelClass.ViewModel.EnsureSpanFetch();
                while (changedInThisCycle > 0)
                    vClassInstance.EnsureMembersAreUpToDate(out changedInThisCycle);
                List<string> exceptions = new List<string>();
                List<string> infomessages = new List<string>();
                List<string> warnmessages = new List<string>();
                vClassInstance.ViewModelClass.ViewModel.UpdateErrorsFromConstraints(exceptions, infomessages, warnmessages, null);



            }
            finally {
                // Set even when evaluation throws, so every entry becomes eligible for pruning one
                // hour after it ends.
                vmfetch.Done = DateTime.Now;
            }
        }

        /// <summary>
        /// Ignores fetches for the admin database and for an identity that did not resolve. Others
        /// run on a new highest-priority thread, so the event returns before the view model is
        /// evaluated.
        /// </summary>
        private static void AbstractPersistenceMapperDb_OnFetchViewModelConditionExecute(object sender, OnFetchViewModel_StartQueryArgs e) {

            MDriven.MDrivenServer.DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(EcoSpaceGenericx.RunningTypeSystem.GetTypestringFromTypeSystem(e.TypeSystem));

            if (dbid == default(MDriven.MDrivenServer.DatabaseIdentity) || dbid == MDriven.MDrivenServer.DatabaseIdentity.Admin) {
                return;
            }

            Thread fetchThread = new Thread(delegate () {
                OnFetchViewModelConditionExecute_MainLoop(dbid, e);
            });
            fetchThread.Priority = ThreadPriority.Highest;
            fetchThread.Name = "OnFetchViewModelConditionExecute";
            fetchThread.Start();

        }

        /// <summary>
        /// Creates the schema through the type system service, using DefaultCleanPsConfig. Any
        /// other mapper kind throws.
        /// </summary>
        void DoGenerateDB() {

            if (this.PersistenceMapper is PersistenceMapperDb) {
                (this.PersistenceMapper as PersistenceMapperDb).CreateDatabaseSchema(GetTypeSystemService(true), new DefaultCleanPsConfig(true));
            }
            else {
                throw new InvalidOperationException("The PersistenceMapper is not a PersistenceMapperDb");
            }
        }

        /// <summary>
        /// Designer setup of a SQL Server mapper marked as SQL CE, with its type mappers, key
        /// mappers and reserved words, and an XML mapper that shares the sync handler. The
        /// constructor replaces the resulting PersistenceMapper right after this runs.
        /// </summary>
        private void InitializeComponent() {
            KeyMapperDefinition keyMapperDefinition1 = new KeyMapperDefinition();
            KeyMapperDefinition keyMapperDefinition2 = new KeyMapperDefinition();
            KeyMapperDefinition keyMapperDefinition3 = new KeyMapperDefinition();
            KeyMapperDefinition keyMapperDefinition4 = new KeyMapperDefinition();
            KeyMapperDefinition keyMapperDefinition5 = new KeyMapperDefinition();
            KeyMapperDefinition keyMapperDefinition6 = new KeyMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition1 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition2 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition3 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition4 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition5 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition6 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition7 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition8 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition9 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition10 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition11 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition12 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition13 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition14 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition15 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition16 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition17 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition18 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition19 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition20 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition21 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition22 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition23 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition24 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition25 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition26 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition27 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition28 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition29 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition30 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition31 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition32 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition33 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition34 = new PersistenceMapperDefinition();
            PersistenceMapperDefinition persistenceMapperDefinition35 = new PersistenceMapperDefinition();
            this.syncHandler1 = new SyncHandler();
            this.persistenceMapperXml1 = new PersistenceMapperXml();
            this.persistenceMapperSqlServer1 = new PersistenceMapperSqlServer();
            this.sqlConnection1 = new SqlConnection();
            // 
            // syncHandler1
            // 
            this.syncHandler1.HistoryLength = 10000;
            // 
            // persistenceMapperXml1
            // 
            this.persistenceMapperXml1.FileName = "%AppData%/Data.xml";
            this.persistenceMapperXml1.SyncHandler = this.syncHandler1;
            // 
            // persistenceMapperSqlServer1
            // 
            this.persistenceMapperSqlServer1.CommandTimeout = 0;
            this.persistenceMapperSqlServer1.CompatibilityMode = Eco.Persistence.ORMapping.EcoCompatibilityMode.Eco4;
            this.persistenceMapperSqlServer1.ConnectionString = null;
            this.persistenceMapperSqlServer1.IsSQLCe = true;
            this.persistenceMapperSqlServer1.MaxOpenConnections = 10;
            this.persistenceMapperSqlServer1.MaxPoolConnections = 10;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.BooleanTrueLiteral = "1";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.DateTimeFormat = "\"'\"yyyyMMdd\"'\"";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.DefaultDateTime = new DateTime(1900, 1, 1, 0, 0, 0, 0);
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.DefaultStringLength = 255;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.DropColumnsByRecreateTableTemplate = null;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.DropColumnTemplate = "ALTER TABLE <TableName> DROP COLUMN <ColumnName>";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.DropIndexTemplate = "DROP INDEX <TableName>.<IndexName>";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.DropTableTemplate = "DROP TABLE <TableName>";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.FetchBlockSize = 250;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.GuidFormat = "D";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.IdentifierCharacterMode = default(IdentifierCharacterMode);
            keyMapperDefinition1.MapperTypeName = "Eco.Persistence.DefaultEcoIdMapper";
            keyMapperDefinition1.Name = "DefaultEcoIdMapper";
            keyMapperDefinition2.MapperTypeName = "Eco.Persistence.DefaultEcoInt64KeyMapper";
            keyMapperDefinition2.Name = "Int64";
            keyMapperDefinition3.MapperTypeName = "Eco.Persistence.AttributeKeyMapper";
            keyMapperDefinition3.Name = "Attribute";
            keyMapperDefinition4.MapperTypeName = "Eco.Persistence.AutoIncKeyMapper";
            keyMapperDefinition4.Name = "AutoInc";
            keyMapperDefinition5.MapperTypeName = "Eco.Persistence.GuidKeyMapper";
            keyMapperDefinition5.Name = "Guid";
            keyMapperDefinition6.MapperTypeName = "Eco.Persistence.AutoGuidKeyMapper";
            keyMapperDefinition6.Name = "AutoGuid";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.KeyMappers.AddRange(new KeyMapperDefinition[] {
                keyMapperDefinition1,
                keyMapperDefinition2,
                keyMapperDefinition3,
                keyMapperDefinition4,
                keyMapperDefinition5,
                keyMapperDefinition6});
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.LengthFunctionName = "LEN";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.MaxAliasNameLength = 64;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.MaxDbIdentifierLength = 64;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.MaxParamsInIdList = 20;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.MultiTenantPrefix = "";
            persistenceMapperDefinition1.MapperTypeName = "Eco.Persistence.Default.GenericEnumAsNVarChar";
            persistenceMapperDefinition1.Name = "Eco.ObjectRepresentation.DynamicEnumString";
            persistenceMapperDefinition2.MapperTypeName = "Eco.Persistence.Default.CharAsChar";
            persistenceMapperDefinition2.Name = "System.Char";
            persistenceMapperDefinition3.MapperTypeName = "Eco.Persistence.Default.StringAsChar";
            persistenceMapperDefinition3.Name = "StringAsChar";
            persistenceMapperDefinition4.MapperTypeName = "Eco.Persistence.SqlServer.SqlClient.StringAsNVarChar510";
            persistenceMapperDefinition4.Name = "System.String";
            persistenceMapperDefinition5.MapperTypeName = "Eco.Persistence.Default.DateTimeAsDateTime";
            persistenceMapperDefinition5.Name = "System.DateTime";
            persistenceMapperDefinition6.MapperTypeName = "Eco.Persistence.Default.GuidAsNVarChar32";
            persistenceMapperDefinition6.Name = "System.Guid";
            persistenceMapperDefinition7.MapperTypeName = "Eco.Persistence.Default.BooleanAsInteger";
            persistenceMapperDefinition7.Name = "System.Boolean";
            persistenceMapperDefinition8.MapperTypeName = "Eco.Persistence.Default.ByteAsSmallInt";
            persistenceMapperDefinition8.Name = "System.Byte";
            persistenceMapperDefinition9.MapperTypeName = "Eco.Persistence.Default.SByteAsSmallInt";
            persistenceMapperDefinition9.Name = "System.SByte";
            persistenceMapperDefinition10.MapperTypeName = "Eco.Persistence.Default.Int16AsSmallint";
            persistenceMapperDefinition10.Name = "System.Int16";
            persistenceMapperDefinition11.MapperTypeName = "Eco.Persistence.Default.UInt16AsLongInteger";
            persistenceMapperDefinition11.Name = "System.UInt16";
            persistenceMapperDefinition12.MapperTypeName = "Eco.Persistence.Default.Int32AsInteger";
            persistenceMapperDefinition12.Name = "System.Int32";
            persistenceMapperDefinition13.MapperTypeName = "Eco.Persistence.Default.ColorAsInteger";
            persistenceMapperDefinition13.Name = "System.Drawing.Color";
            persistenceMapperDefinition14.MapperTypeName = "Eco.Persistence.Default.UInt32AsLongInteger";
            persistenceMapperDefinition14.Name = "System.UInt32";
            persistenceMapperDefinition15.MapperTypeName = "Eco.Persistence.Default.Int64AsLongInteger";
            persistenceMapperDefinition15.Name = "System.Int64";
            persistenceMapperDefinition16.MapperTypeName = "Eco.Persistence.Default.UInt64AsDecimal";
            persistenceMapperDefinition16.Name = "System.UInt64";
            persistenceMapperDefinition17.MapperTypeName = "Eco.Persistence.Default.SingleAsSingle";
            persistenceMapperDefinition17.Name = "System.Single";
            persistenceMapperDefinition18.MapperTypeName = "Eco.Persistence.Default.DoubleAsDouble";
            persistenceMapperDefinition18.Name = "System.Double";
            persistenceMapperDefinition19.MapperTypeName = "Eco.Persistence.Default.DecimalAsDecimal";
            persistenceMapperDefinition19.Name = "System.Decimal";
            persistenceMapperDefinition20.MapperTypeName = "Eco.Persistence.Default.BooleanAsYNChar";
            persistenceMapperDefinition20.Name = "BooleanAsYN";
            persistenceMapperDefinition21.MapperTypeName = "Eco.Persistence.Default.BooleanAsInteger";
            persistenceMapperDefinition21.Name = "BooleanAsInteger";
            persistenceMapperDefinition22.MapperTypeName = "Eco.Persistence.Default.DateTimeAsSmallDateTime";
            persistenceMapperDefinition22.Name = "DateTimeAsSmallDateTime";
            persistenceMapperDefinition23.MapperTypeName = "Eco.Persistence.Default.DoubleAsNumeric";
            persistenceMapperDefinition23.Name = "DoubleAsNumeric";
            persistenceMapperDefinition24.MapperTypeName = "Eco.Persistence.Default.GuidAsNVarChar32";
            persistenceMapperDefinition24.Name = "GuidAsVarChar32";
            persistenceMapperDefinition25.MapperTypeName = "Eco.Persistence.Default.GenericEnumAsNVarChar";
            persistenceMapperDefinition25.Name = "Enum";
            persistenceMapperDefinition26.MapperTypeName = "Eco.Persistence.Default.GenericEnumAsInteger";
            persistenceMapperDefinition26.Name = "GenericEnumAsInteger";
            persistenceMapperDefinition27.MapperTypeName = "Eco.Persistence.Default.GenericAttributeMapper";
            persistenceMapperDefinition27.Name = "GenericAttributeMapper";
            persistenceMapperDefinition28.MapperTypeName = "Eco.Persistence.SqlServer.GuidAsUniqueIdentifierWithDefault";
            persistenceMapperDefinition28.Name = "AutoGuid";
            persistenceMapperDefinition29.MapperTypeName = "Eco.Persistence.SqlServer.SqlClient.ByteArrayAsImage";
            persistenceMapperDefinition29.Name = "System.Byte[]";
            persistenceMapperDefinition30.MapperTypeName = "Eco.Persistence.SqlServer.SqlClient.StringAsNText";
            persistenceMapperDefinition30.Name = "StringAsText";
            persistenceMapperDefinition31.MapperTypeName = "Eco.Persistence.SqlServer.SqlClient.StringAsNText";
            persistenceMapperDefinition31.Name = "StringAsNText";
            persistenceMapperDefinition32.MapperTypeName = "Eco.Persistence.SqlServer.SqlClient.StringAsNText";
            persistenceMapperDefinition32.Name = "EcoOrMapping";
            persistenceMapperDefinition33.MapperTypeName = "Eco.Persistence.SqlServer.SqlClient.StringAsNVarChar510";
            persistenceMapperDefinition33.Name = "StringAsNVarCharMax";
            persistenceMapperDefinition34.MapperTypeName = "Eco.Persistence.Default.TimeSpanAsDateTime";
            persistenceMapperDefinition34.Name = "System.TimeSpan";
            persistenceMapperDefinition35.MapperTypeName = "Eco.Persistence.Default.ColorAsInteger";
            persistenceMapperDefinition35.Name = "ColorAsInteger";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.PersistenceMappers.AddRange(new PersistenceMapperDefinition[] {
                persistenceMapperDefinition1,
                persistenceMapperDefinition2,
                persistenceMapperDefinition3,
                persistenceMapperDefinition4,
                persistenceMapperDefinition5,
                persistenceMapperDefinition6,
                persistenceMapperDefinition7,
                persistenceMapperDefinition8,
                persistenceMapperDefinition9,
                persistenceMapperDefinition10,
                persistenceMapperDefinition11,
                persistenceMapperDefinition12,
                persistenceMapperDefinition13,
                persistenceMapperDefinition14,
                persistenceMapperDefinition15,
                persistenceMapperDefinition16,
                persistenceMapperDefinition17,
                persistenceMapperDefinition18,
                persistenceMapperDefinition19,
                persistenceMapperDefinition20,
                persistenceMapperDefinition21,
                persistenceMapperDefinition22,
                persistenceMapperDefinition23,
                persistenceMapperDefinition24,
                persistenceMapperDefinition25,
                persistenceMapperDefinition26,
                persistenceMapperDefinition27,
                persistenceMapperDefinition28,
                persistenceMapperDefinition29,
                persistenceMapperDefinition30,
                persistenceMapperDefinition31,
                persistenceMapperDefinition32,
                persistenceMapperDefinition33,
                persistenceMapperDefinition34,
                persistenceMapperDefinition35});
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("ADD,ALL,ALTER,AND,ANY,AS,ASC,AUTHORIZATION,BACKUP,BEGIN,BETWEEN");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("BREAK,BROWSE,BULK,BY,CASCADE,CASE,CHECK,CHECKPOINT,CLOSE");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("CLUSTERED,COALESCE,COLLATE,COLUMN,COMMIT,COMPUTE,CONSTRAINT");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("CONTAINS,CONTAINSTABLE,CONTINUE,CONVERT,CREATE,CROSS,CURRENT");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("CURRENT_DATE,CURRENT_TIME,CURRENT_TIMESTAMP,CURRENT_USER,CURSOR");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("DATABASE,DBCC,DEALLOCATE,DECLARE,DEFAULT,DELETE,DENY,DESC,DISK");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("DISTINCT,DISTRIBUTED,DOUBLE,DROP,DUMMY,DUMP,ELSE,END,ERRLVL");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("ESCAPE,EXCEPT,EXEC,EXECUTE,EXISTS,EXIT,FETCH,FILE,FILLFACTOR,FOR");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("FOREIGN,FREETEXT,FREETEXTTABLE,FROM,FULL,FUNCTION,GOTO,GRANT");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("GROUP,HAVING,HOLDLOCK,IDENTITY,IDENTITYCOL,IDENTITY_INSERT,IF,IN");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("INDEX,INNER,INSERT,INTERSECT,INTO,IS,JOIN,KEY,KILL,LEFT,LIKE");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("LINENO,LOAD,NATIONAL,NOCHECK,NONCLUSTERED,NOT,NULL,NULLIF,OF,OFF");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("OFFSETS,ON,OPEN,OPENDATASOURCE,OPENQUERY,OPENROWSET,OPENXML");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("OPTION,OR,ORDER,OUTER,OVER,PERCENT,PLAN,PRECISION,PRIMARY,PRINT");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("PROC,PROCEDURE,PUBLIC,RAISERROR,READ,READTEXT,RECONFIGURE");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("REFERENCES,REPLICATION,RESTORE,RESTRICT,RETURN,REVOKE,RIGHT");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("ROLLBACK,ROWCOUNT,ROWGUIDCOL,RULE,SAVE,SCHEMA,SELECT,SESSION_USER");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("SET,SETUSER,SHUTDOWN,SOME,STATISTICS,SYSTEM_USER,TABLE,TEXTSIZE");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("THEN,TO,TOP,TRAN,TRANSACTION,TRIGGER,TRUNCATE,TSEQUAL,UNION");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("UNIQUE,UPDATE,UPDATETEXT,USE,USER,VALUES,VARYING,VIEW,WAITFOR");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.ReservedWordsList.Add("WHEN,WHERE,WHILE,WITH,WRITETEXT");
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SQLforNotNull = "NOT NULL";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlPostQuoteChar = "]";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlPreQuoteChar = "[";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlQuoteChar = "";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlScriptCommentStart = "/* ";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlScriptCommentStop = " */";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlScriptCommitTransaction = "COMMIT";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlScriptRollBackTransaction = "ROLLBACK";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlScriptSeparator = "";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlScriptStartTransaction = "BEGIN TRANSACTION";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlScriptTerminator = ";";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SqlTopKeyword = "TOP";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SupportsConstraintsInCreateTable = true;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SupportsFilteredIndex = true;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.SystemTablePrefix = "ECO";
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.TablesTableHasIndex = false;
            this.persistenceMapperSqlServer1.SqlDatabaseConfig.UseSQL92Joins = true;
            this.persistenceMapperSqlServer1.SyncHandler = this.syncHandler1;
            this.persistenceMapperSqlServer1.VersionGranularity = TimeSpan.Parse("00:00:00");
            // 
            // sqlConnection1
            // 
            this.sqlConnection1.ConnectionString = "Data Source=C:\\\\rallevex\\\\source\\\\AppCompleteGeneric\\\\AppCompleteGeneric.PServerIis\\\\App_Data\\\\DatabaseCompact.sdf";
            this.sqlConnection1.FireInfoMessageEventOnUserErrors = false;
            // 
            // AppCompleteGenericPMP
            // 
            this.EcoSpaceTypeName = "AppCompleteGeneric.AppCompleteAdminEcoSpace";
            this.PersistenceMapper = this.persistenceMapperSqlServer1;
        }

        /// <summary>
        /// Disposes the components container when it exists, then always calls the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// State of one streamed view model fetch, shared by the fetch thread and the stream
        /// handlers. ListOfFetched removes duplicate locators, and ListOfCursorRows keeps them in
        /// first-seen order, with each row's index serving as its cursor.
        /// </summary>
        public class VMFetchInProgress {
            /// <summary>
            /// Arguments of the start event that created this entry.
            /// </summary>
            public OnFetchViewModel_StartQueryArgs StartArgs;
            /// <summary>
            /// The cache's accessed-locator set. UpdateListOfFetched drains it.
            /// </summary>
            public HashSet<Eco.Framework.Impl.CacheLocator> HashSetOfLocatorsAccessedInCache { get; internal set; }
            public HashSet<Eco.Framework.Impl.Frontside.DefaultFrontsideLocator> ListOfFetched = new HashSet<Eco.Framework.Impl.Frontside.DefaultFrontsideLocator>();
            /// <summary>
            /// Set at construction. Pruning uses Done, not this value.
            /// </summary>
            public DateTime Created = DateTime.Now;
            /// <summary>
            /// Stays at its default while the fetch runs. Once set by the fetch thread, the entry
            /// is pruned on a later registration more than an hour after this time.
            /// </summary>
            public DateTime Done;

            /// <summary>
            /// Grows only at its end, so a client cursor keeps pointing at the same rows between
            /// calls.
            /// </summary>
            public List<VMCursorRow> ListOfCursorRows = new List<VMCursorRow>();

            /// <summary>
            /// Moves every accessed locator into ListOfFetched, appends a cursor row numbered by
            /// the list's current count for each new one, then clears the accessed set. For
            /// example, with 3 rows already present, two new locators get cursors 3 and 4, and a
            /// repeated locator gets none.
            /// </summary>
            internal void UpdateListOfFetched() {
                lock(HashSetOfLocatorsAccessedInCache) {
                    foreach(Eco.Framework.Impl.CacheLocator loc in HashSetOfLocatorsAccessedInCache) {
                        lock (ListOfFetched) {
                            // Add returns false for a locator that is already recorded, so each
                            // locator gets at most one cursor row.
                            if (ListOfFetched.Add(loc as Eco.Framework.Impl.Frontside.DefaultFrontsideLocator)) {
                                ListOfCursorRows.Add(new VMCursorRow { Cursor= ListOfCursorRows.Count, Locator = loc as Eco.Framework.Impl.Frontside.DefaultFrontsideLocator });
                            }
                        }
                    }
                    // Cleared while its lock is still held, after every entry has been copied
                    // across.
                    HashSetOfLocatorsAccessedInCache.Clear();
                }
            }

            /// <summary>
            /// The eco space the view model is evaluated in. It is returned to the pool when the
            /// entry is pruned.
            /// </summary>
            public Eco.Handles.DefaultEcoSpace ESForFetch;
        }

        /// <summary>
        /// Pairs a locator with its position in ListOfCursorRows. Cursor equals that index when the
        /// row is created.
        /// </summary>
        public class VMCursorRow {
            public int Cursor;
            public Eco.Framework.Impl.Frontside.DefaultFrontsideLocator Locator;
        }
    }
}
