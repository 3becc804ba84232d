/*
 * Runs one server-side periodic action against one application database and routes the callbacks
 * that action raises back into this server. CheckAndExecute first builds the variable list, which
 * includes running the application and view model PreEAL, through
 * HandleCreationOfVariablesExcutionOfPreEALEtc. It then takes one of two paths. When the view
 * model is cached and auto-updated and the slot has cache invalidation enabled, it fetches a batch
 * of root objects needing cache work; for each one it either deletes that object's manifest or
 * runs the view model actions and rewrites the manifest head and rows in one transaction.
 * Otherwise it hands the OCL expression to CommonServerSideJob_Run. The Cssj_ handlers pass KPIs,
 * logs, emails, realtime events and timers from CommonServerSideJobActions into this server. Apart
 * from the timer dictionary, every field is set once by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppCompleteGenericCommon;
using MDriven.MDrivenServer;
using System.Data;
using MDriven.Interfaces;
using log4net;
using Eco.Persistence;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Binds one ServerSideViewModel to the admin (server model) eco space and the running-model
    /// eco space it executes against, for a single database identity.
    /// </summary>
    public class PeriodicActionExecuter
    {
        private DatabaseIdentity _dbid;
        private Eco.Handles.DefaultEcoSpace _runnerecospace;
        private ServerSideViewModel _ssvm;
        private AppCompleteAdminEcoSpace _adminecoSpace;
        private string _tagForLogging;
        private OneSystem _theSystem;
        /// <summary>
        /// Keyed by "SysAsyncTicket¤" plus a view model name. An entry exists only between a start
        /// and a stop timer event, and disposing it closes that timing scope.
        /// </summary>
        private Dictionary<string, Eco.Persistence.PersistenceTiming> _timers = new Dictionary<string, Eco.Persistence.PersistenceTiming>();
        public PeriodicActionExecuter(DatabaseIdentity dbid, AppCompleteAdminEcoSpace adminecoSpace, Eco.Handles.DefaultEcoSpace runnerecospace, ServerSideViewModel ssvm, string tagForLogging, OneSystem theSystem)
        {
            _dbid = dbid;
            _adminecoSpace = adminecoSpace;
            _runnerecospace = runnerecospace;
            _ssvm = ssvm;
            _tagForLogging = tagForLogging;
            _theSystem = theSystem;
        }
        private string GetTagForLogging()
        {
            return _tagForLogging;
        }
        /// <summary>
        /// touchsummary is passed by ref and accumulates touched objects over the run. When it ends
        /// above zero, the touch fields on the view model are updated. The two running lists are
        /// used only by the non-cached path.
        /// </summary>
        public void CheckAndExecute(ref int touchsummary, List<string> listOfActualRunningAsyncTicket, List<string> listOfActualRunningNormals)
        {
            // Both flags must be true for the cache path. A view model that asks for caching in a
            // slot without invalidation gets a logged warning and falls back to the normal path.
            bool cache = _ssvm.CachedAndAutoUpdated && EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(_dbid).CacheInvalidationEnabled;
            if (_ssvm.CachedAndAutoUpdated && !cache)
                Common.CentralLogging(_ssvm.Name + " WARNING this is marked as CacheAndAutoupdate - but SERVER HAS NOT ENABLED CACHEINVALIDATION");
            var viewModelDefinition = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(_ssvm.Name, _runnerecospace);
            // Returns null when the view model or its application is missing, so later variable
            // merging must tolerate a null list.
            var varsToCommunicate = HandleCreationOfVariablesExcutionOfPreEALEtc(_adminecoSpace, _runnerecospace, _ssvm, _theSystem.ServerRestartedTime);
            int pmresult = 0;
            var cssj = new CommonServerSideJobActions(GetTagForLogging());
            // Handlers are attached to a fresh CommonServerSideJobActions on each call, so they
            // live only as long as this one run.
            cssj.OnKPICreate += new EventHandler<KPICreateArgs>(Cssj_OnKPICreate);
            cssj.OnLog += new EventHandler<LogArgs>(Cssj_OnLog);
            cssj.OnSendEmail += new EventHandler<EmailArgs>(Cssj_OnSendEmail);
            cssj.OnRealtimeSubscribe += new EventHandler<RealtimeSubscribeArgs>(Cssj_OnRealtimeSubscribe);
            cssj.OnRealtimeTrigger += new EventHandler<RealtimeTriggerArgs>(Cssj_OnRealtimeTrigger);
            cssj.OnTimer += Cssj_OnTimer;
            if (cache)
            {
                var thelist = HandleMDrivenCacheGetBatch(viewModelDefinition, _runnerecospace);
                // Objects flagged Deleted stay in the batch, so the loop below can detect them and
                // remove their manifests instead of skipping them.
                thelist.RemoveDeletedObjects = false; //we set to false for handling deletes!
                var batch = thelist.ToArray();
                // The count includes deleted roots, because every batch entry is counted whether
                // it is later rebuilt or deleted.
                pmresult = batch.Count();
                // A separate running-model space is borrowed for cache work, keyed by the model
                // checksum. The outer finally returns it even if an object throws.
                var runnerspaceforcache = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(_theSystem.LastCheckCheckSumstring, () => { return _theSystem.Modlr; }, "", Eco.MVC.MapPathService.GetDataDirectory());
                try
                {
                    foreach (var io in batch)
                    {
                        // Restarting the space for each object keeps state loaded for the previous
                        // root from carrying over into this one.
                        runnerspaceforcache.Active = false; runnerspaceforcache.Active = true;
                        // The root is found in the borrowed space through its external id in the
                        // runner space, which relies on both spaces using the same ids.
                        var cachedObject = runnerspaceforcache.ExternalIds.ObjectForId(_runnerecospace.ExternalIds.IdForObject(io));

                        var vmc = Eco.ViewModel.Runtime.ViewModelHelper.CreateFromViewModel(_ssvm.Name, runnerspaceforcache, cachedObject);
                        try
                        {
                            if (!string.IsNullOrEmpty(vmc.ViewModelClass.ViewModel.QueryPlanFeedback))
                                Common.CentralLogging(GetTagForLogging() + "QUERYPLANFEEDBACK " + _dbid.ToString() + " " + _ssvm.Name + " " + vmc.ViewModelClass.ViewModel.QueryPlanFeedback);
                            if (varsToCommunicate != null) //if we have any variables in need of sync
                            {
                                // Copies values by name into the view model's variables, so
                                // results of the PreEAL runs reach the view model expressions.
                                CommonServerSideJobActions.MergeVariablesBasedOnNameFromFirstToSecond(varsToCommunicate, vmc.ViewModelClass.ViewModel.GetIExternalVariableList());
                            }

                            // A deleted root has nothing to rebuild, so only its head and row
                            // records are removed.
                            if (cachedObject.AsIObject().Deleted)
                            {
                                HandleMDrivenCache_DeleteManifest(runnerspaceforcache, _ssvm.Name, cachedObject.AsIObject());
                            }
                            else
                            { 
                                var es = new Eco.Subscription.EventSubscriber(); //reates a temporary (empty) eventsubscriber - to stop autosubscription on queries
                                using (runnerspaceforcache.GetEcoService<Eco.Services.IAutoSubscriptionService>().StartSubscribe(es.AsISubscriber, ""))
                                { //now there wont bee any automatic subscriptions - no unnecessary overhead
                                    // Actions run before the manifest is built, so the rows
                                    // reflect the state after the actions. Their changes are saved
                                    // later, together with the manifest write.
                                    cssj.ExecuteAllRootClassActionsOnViewModel_OnFailWriteToModel_SkipSaving(runnerspaceforcache, vmc, _dbid, ref touchsummary);
                                    // One timing scope per database covers both building the
                                    // manifest rows and writing them.
                                    using (var pt = new Eco.Persistence.PersistenceTiming("MDrivenCache_UpdateOrCreateManifest_" + _dbid.ToString()))
                                    {
                                        var rows = cssj.HandleMDrivenCache_UpdateOrCreateManifest(runnerspaceforcache, vmc);
                                        HandleMDrivenCache_DoUpdatesInDB_ChangesAndHeadAndManifest(runnerspaceforcache, vmc, rows);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            vmc.Dispose();
                            // Allows deactivation even when objects are still dirty, for example
                            // after the manifest write rolled back. This lets the next iteration
                            // restart the space cleanly.
                            runnerspaceforcache.AllowDeactivateDirty = true;
                            runnerspaceforcache.Active = false;
                        }
                    }
                }
                finally
                {
                    EcoSpaceGenericx.RunningModelEcoSpaceBase.ReturnEcoSpace(runnerspaceforcache);
                }
            }
            else
            {
                // Non-cached path: the effective OCL, MaxAnswers and the running lists go to the
                // common job runner, and its return value becomes the handled count.
                pmresult = cssj.CommonServerSideJob_Run(ref touchsummary, varsToCommunicate, _runnerecospace,
                                                         _ssvm.OclEffective, (int)_ssvm.MaxAnswers, _ssvm.Name, _dbid, listOfActualRunningAsyncTicket, listOfActualRunningNormals);
            }

            // Measured from _ssvm.LastExecution, so that value must hold the start of this run
            // when the method is called.
            _ssvm.LastExecutionLength = DateTime.Now - _ssvm.LastExecution;
            if (touchsummary > 0)
            {
                _ssvm.LastExecutionWithThouch = _ssvm.LastExecution;

                _ssvm.LastThouchedCount = touchsummary;
            }
            if (_ssvm.Name != "SysAsyncTicket_AutoChecker") //dont log this - else pollution of kpi table
                Common.CentralLogging(GetTagForLogging() + "AFTER EXECUTE Periodic Action with OCLps: " + _ssvm.OclEffective + ", handled objects: " + pmresult);
        }

        private void Cssj_OnTimer(object sender, CommonServerSideJobActions.OnTimerArgs e)
        {
            // The key uses only the view model name, so repeated starts for the same view model
            // share one entry.
            string timername = "SysAsyncTicket¤" + e.ViewModelName;
            if (e.StartNotSTop)
            {
                // A duplicate start is ignored and the first timing keeps running. A stop without
                // a matching start does nothing.
                if (!_timers.ContainsKey(timername))
                    _timers.Add(timername, new PersistenceTiming(timername));
            }
            else
            {
                if (_timers.ContainsKey(timername))
                {
                    _timers[timername].Dispose();
                    _timers.Remove(timername);
                }
            }

        }

        private void Cssj_OnRealtimeTrigger(object sender, RealtimeTriggerArgs args)
        {
            // Forwards the event to the watcher, tagged with this executer's database identity.
            PeriodicActionWatcherAndHealth.RealtimeTrigger(_dbid, args.EventGuid, args.EventData, args.EventRemoveAfterSend);
        }

        private void Cssj_OnRealtimeSubscribe(object sender, RealtimeSubscribeArgs args)
        {
            PeriodicActionWatcherAndHealth.MaintainRealtimeSubcribers(_dbid, args.RealtimeHub, args.EventGuid, args.EventCookie);
        }

        /// <summary>
        /// Completes the caller's email settings from the ACApplication record for this database,
        /// then logs the recipients and subject and sends the mail.
        /// </summary>
        void Cssj_OnSendEmail(object sender, EmailArgs e)
        {
            var app = ACApplication.GetFromDatabaseIdentity(_adminecoSpace, _dbid);
            // SSL defaults to off and is switched on only when EmailHostSSL is set and true. A
            // null value therefore means no SSL.
            e.EmailSettings.HostSsl = false;
            if (app.EmailHostSSL.HasValue && app.EmailHostSSL.Value)
                e.EmailSettings.HostSsl = true;
            e.EmailSettings.Host = app.EmailHost;
            // When the application value is null, the caller's UseDefaultCredentials setting is
            // left unchanged.
            if (app.EmailUseDefaultCredentials.HasValue)
                e.EmailSettings.UseDefaultCredentials = app.EmailUseDefaultCredentials.Value;
            // Port falls back to 25 when the application has none; for example EmailHostPort 587
            // gives 587, and null gives 25.
            e.EmailSettings.HostPort = 25;
            if (app.EmailHostPort.HasValue)
                e.EmailSettings.HostPort = app.EmailHostPort.Value;
            e.EmailSettings.HostPwd = app.EmailHostPWD;
            // The login sender is always the application's address. From and FromPresentation are
            // filled only when the caller left them empty.
            e.EmailSettings.FromToUseAsLogin = app.EmailFrom;
            if (string.IsNullOrEmpty(e.EmailSettings.From))
                e.EmailSettings.From = app.EmailFrom;
            if (string.IsNullOrEmpty(e.EmailSettings.FromPresentation))
                e.EmailSettings.FromPresentation = app.EmailFromPresentation;
            Common.CentralLogging(GetTagForLogging() + "Sending Email To:" + e.EmailSettings.To + " Bcc:" + e.EmailSettings.Bcc + " Cc:" + e.EmailSettings.Cc + " " + e.EmailSettings.Subject);
            Emailer.SendEmail(e.EmailSettings);
        }


        void Cssj_OnLog(object sender, LogArgs e)
        {
            // Uses the overload that takes the exception when one is present, so its details reach
            // the central log.
            if (e.Exception != null)
                Common.CentralLogging(e.Log, e.Exception);
            else
                Common.CentralLogging(e.Log);
        }

        void Cssj_OnKPICreate(object sender, KPICreateArgs e)
        {
            // The KPIValue is created in the admin eco space and persisted right away by
            // UpdateDatabase on that space.
            var kpi = new KPIValue(_adminecoSpace)
            {
                TimeCollected = e.Time,
                Value = e.Value,
                DatabaseIdentity = e.DatabaseIdentity,
                GroupName = e.GroupName,
                Name = e.Name
            };
            _adminecoSpace.UpdateDatabase();
        }

        /// <summary>
        /// Asks persistence for roots of the view model's root class that need cache work: it
        /// caches uncached objects, runs invalidation and returns the list to update. The list is
        /// capped at MaxAnswers and tied to the current definition through the meta checksum.
        /// </summary>
        private Eco.ObjectRepresentation.IObjectList HandleMDrivenCacheGetBatch(Eco.ViewModel.Runtime.ViewModelRTCreator rtcreator, Eco.Handles.DefaultEcoSpace runnerecospace)
        {
            var classname = rtcreator.GetRootClassAsString();
            Eco.Ocl.Impl.MDrivenCacheCondition cond = new Eco.Ocl.Impl.MDrivenCacheCondition();
            cond.ClassName = classname;
            cond.ViewModelName = _ssvm.Name;
            cond.DoCacheUnCached = true;
            cond.DoInvalidationRun = true;
            cond.DoReturnListToUpdate = true;
            cond.MaxAnswers = (int)_ssvm.MaxAnswers;
            // The database id here comes from the view model's application record, not from _dbid.
            cond.DbId = _ssvm.ACApplication.DatabaseIdentity;

            cond.ViewModelMetaChecksum = rtcreator.GetMetaChecksum(runnerecospace.GetType());
            return runnerecospace.Persistence.GetAllWithCondition(cond);
        }
        private void HandleMDrivenCache_DeleteManifest(Eco.Handles.DefaultEcoSpace runnerspaceforcache, string viewmodelname, Eco.ObjectRepresentation.IObject io)
        {
            // External ids may carry a prefix before '!'. Only the segment after the first '!' is
            // kept, so "7!42" becomes "42".
            string rootid = runnerspaceforcache.ExternalIds.IdForObject(io);
            if (rootid.Contains("!"))
                rootid = rootid.Split('!')[1];
            DeleteManifest(viewmodelname, rootid, GetTagForLogging(), _dbid);
        }
        /// <summary>
        /// Deletes rows before the head, because rows point to heads through headid. Both deletes
        /// share one transaction. A failure is logged and rolled back without rethrowing. The
        /// connection and query are released in every case.
        /// </summary>
        public static void DeleteManifest(string viewmodelname, string rootid, string tagforlog, DatabaseIdentity dbid)
        {
            var db = CommonPMPBase.GetConfiguredSQLPMapper(dbid);
            var headTable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestHead(db);
            var rowTable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestRow(db);
            var cnn = db.GetDatabaseConnection(true);
            cnn.StartTransaction();
            var execquery = cnn.GetExecQuery();
            try
            {
                // The subquery picks the head rowids for this root and view model, so only their
                // rows are removed.
                execquery.AssignSqlText("delete from " + rowTable + " where headid in (select rowid from " + headTable + " where rootid=@id and viewmodel=@viewmodel )");

                LocalDoParam(execquery, "id", DbType.Int32, rootid);
                LocalDoParam(execquery, "viewmodel", DbType.String, viewmodelname);
                execquery.ExecSql();

                execquery.AssignSqlText("delete from " + headTable + " where rootid=@id and viewmodel=@viewmodel ");
                LocalDoParam(execquery, "id", DbType.Int32, rootid);
                LocalDoParam(execquery, "viewmodel", DbType.String, viewmodelname);
                execquery.ExecSql();

                cnn.Commit();
                Common.CentralLogging(tagforlog + "MDriveCache Success delete of missing object  " + rootid + " " + viewmodelname);
            }
            catch (Exception ex)
            {
                Common.CentralLogging("HandleMDrivenCache_DeleteManifest " + rootid + " " + viewmodelname, ex);
                cnn.RollBack();
            }
            finally
            {
                cnn.ReleaseExecQuery(execquery);
                db.ReturnDatabaseConnection(cnn);
            }
        }

        /// <summary>
        /// Saves the space's dirty objects first, then inserts or updates the head for this root
        /// and view model, and finally replaces all of its manifest rows in one transaction.
        /// </summary>
        private void HandleMDrivenCache_DoUpdatesInDB_ChangesAndHeadAndManifest(Eco.Handles.DefaultEcoSpace runnerspaceforcache, Eco.ViewModel.Runtime.VMClass vmc, List<ManifestRow> rows)
        {
            //We cannot simply Update the database because we do not know if another updater has made CHANGES that are not yet in this space's cache
            //so we need to do UpdateDatabaseWithList
            runnerspaceforcache.GetPersistenceService().UpdateDatabaseWithList(runnerspaceforcache.GetDirtyListService().AllDirtyObjects());
            // The root id is trimmed the same way as in HandleMDrivenCache_DeleteManifest, so
            // heads written here match the deletes there.
            var rootid = runnerspaceforcache.ExternalIds.IdForObject(vmc.Content as Eco.ObjectRepresentation.IEcoObject);
            if (rootid.Contains("!"))
                rootid = rootid.Split('!')[1];
            var classname = (vmc.Content as Eco.ObjectRepresentation.IEcoObject).AsIObject().UmlClass.Name;
            // The checksum comes from the definition in the runner space, the same source the
            // batch request used, so head and request compare equal.
            var vmcsum = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(vmc.ViewModelClass.Name, _runnerecospace).GetMetaChecksum(_runnerecospace.GetType());
            DateTime now = DateTime.UtcNow;
            // Default priority is 1000. A view model attribute named Priority holding an int
            // overrides it, so Priority 5 gives 5, while a non-int or missing value keeps 1000.
            int prio = 1000;
            if (vmc.AsDictionary.ContainsKey("Priority"))
            {
                var priorityAttribute = vmc.AsDictionary["Priority"] as Eco.ViewModel.Runtime.VMNativeTypeAttribute;
                if (priorityAttribute != null && priorityAttribute.Value is int)
                    prio = (int)priorityAttribute.Value;
            }

            //now perform the update of cache-invalidation database
            var db = CommonPMPBase.GetConfiguredSQLPMapper(_dbid);

            var headTable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestHead(db);
            var rowTable = CommonPMPBaseForAppSlots.GetTable_MDrivenCache_ManifestRow(db);

            var cnn = db.GetDatabaseConnection(true);
            cnn.StartTransaction();
            var execquery = cnn.GetExecQuery();
            var query = cnn.GetQuery();
            try
            {

                // Looks for an existing head for this root and view model to decide between insert
                // and update.
                query.AssignSqlText("select rowid from " + headTable + " where rootid=@rootid and viewmodel=@viewmodel");
                LocalDoParam(query, "rootid", DbType.String, rootid);
                LocalDoParam(query, "viewmodel", DbType.String, vmc.ViewModelClass.Name);
                query.Open();
                int head;
                // No head yet: one is inserted, and its new rowid is read back with @@IDENTITY on
                // the same connection inside the open transaction.
                if (query.Eof)
                {
                    execquery.AssignSqlText("insert into " + headTable + " (rootid,classname,viewmodel,viewmodelmetachecksum,updated,priority) " +
                                                          "values (@rootid,@classname,@viewmodel,@viewmodelmetachecksum,@updated,@priority)");
                    LocalDoParam(execquery, "rootid", DbType.String, rootid);
                    LocalDoParam(execquery, "classname", DbType.String, classname);
                    LocalDoParam(execquery, "viewmodel", DbType.String, vmc.ViewModelClass.Name);
                    LocalDoParam(execquery, "viewmodelmetachecksum", DbType.String, vmcsum);
                    LocalDoParam(execquery, "updated", DbType.DateTime, now);
                    LocalDoParam(execquery, "priority", DbType.Int32, prio);
                    execquery.ExecSql();
                    query.Close();
                    query.AssignSqlText("select rowid from " + headTable + " where rowid=@@IDENTITY");
                    query.Open();
                    head = query.FieldByName("rowid").AsInt32;
                    query.Close();
                }
                else
                {
                    // Existing head: it keeps its rowid, its fields are refreshed, and invalidated
                    // is cleared so the entry counts as current again.
                    head = query.FieldByName("rowid").AsInt32;
                    query.Close();
                    execquery.AssignSqlText("update " + headTable + " set rootid=@rootid,classname=@classname,viewmodel=@viewmodel,viewmodelmetachecksum=@viewmodelmetachecksum,updated=@updated,invalidated=null,priority=@priority " +
                                                                    " where rowid=@rowid");
                    LocalDoParam(execquery, "rootid", DbType.String, rootid);
                    LocalDoParam(execquery, "classname", DbType.String, classname);
                    LocalDoParam(execquery, "viewmodel", DbType.String, vmc.ViewModelClass.Name);
                    LocalDoParam(execquery, "viewmodelmetachecksum", DbType.String, vmcsum);
                    LocalDoParam(execquery, "updated", DbType.DateTime, now);
                    LocalDoParam(execquery, "priority", DbType.Int32, prio);
                    LocalDoParam(execquery, "rowid", DbType.Int32, head);
                    execquery.ExecSql();
                }
                // Rows are replaced wholesale. An empty rows list leaves the head with no rows at
                // all.
                execquery.AssignSqlText("delete from " + rowTable + " where headid=@headid");
                LocalDoParam(execquery, "headid", DbType.Int32, head);
                execquery.ExecSql();

                // The insert text is assigned once, and the parameters are reset before each row's
                // ExecSql.
                execquery.AssignSqlText("insert into " + rowTable + " (headid,id,classname,membername) " +
                                        " values (@headid,@id,@classname,@membername)");
                foreach (var r in rows)
                {
                    LocalDoParam(execquery, "headid", DbType.Int32, head);
                    LocalDoParam(execquery, "id", DbType.String, r.id);
                    LocalDoParam(execquery, "classname", DbType.String, r.classname);
                    LocalDoParam(execquery, "membername", DbType.String, r.membername);
                    execquery.ExecSql();
                }

                cnn.Commit();
                Common.CentralLogging(GetTagForLogging() + "MDriveCache Success  " + rootid + " " + vmc.ViewModelClass.Name + " subscriberrows:" + rows.Count.ToString());
            }
            catch (Exception ex)
            {
                // Errors are logged and rolled back without rethrowing, so the calling loop
                // continues with the next root.
                Common.CentralLogging("HandleMDrivenCache_UpdateOrCreateManifest " + rootid + " " + vmc.ViewModelClass.Name + " " + classname, ex);
                cnn.RollBack();
            }
            finally
            {
                cnn.ReleaseExecQuery(execquery);
                cnn.ReleaseQuery(query);
                db.ReturnDatabaseConnection(cnn);
            }
        }

        /// <summary>
        /// Sets type and value on a named parameter. Reusing a query across ExecSql calls works
        /// because each call overwrites the previous values.
        /// </summary>
        private static void LocalDoParam(Eco.Persistence.Connection.IQueryBase q, string name, System.Data.DbType thetype, object thevalue)
        {
            var newparam = q.ParamByName(name);
            newparam.DbType = thetype;
            newparam.Value = thevalue;

        }
        /// <summary>
        /// Builds the variables for the run. Application variables are parsed from
        /// ACApplication.Variables, the application PreEAL runs in the server model space and is
        /// saved, and view model variables are parsed in the app space. The first list is merged in
        /// by name, then the view model PreEAL runs. Returns null when the view model or its
        /// application is null. Any exception is logged with the trace and rethrown.
        /// </summary>
        private Eco.ObjectRepresentation.IModifiableVariableList HandleCreationOfVariablesExcutionOfPreEALEtc(AppCompleteAdminEcoSpace serverModelEs,
                                                                                                               Eco.Handles.DefaultEcoSpace appModelEs,
                                                                                                               ServerSideViewModel serversidevm,
                                                                                                               DateTime serverRestartedTime)
        {
            // These strings collect a trace of the parsed input, written to the log only when
            // something throws.
            string extraDebugInfo = "";
            string extraDebugInfo2 = "";
            string extraDebugInfo3 = "";
            try
            {
                if (serversidevm != null)
                    if (serversidevm.ACApplication != null)
                    {
                        var varserv = serverModelEs.GetEcoService<Eco.Services.IVariableFactoryService>();
                        var varlistserv = varserv.CreateVariableList();
                        FromTextToVars(varserv, varlistserv, serversidevm.ACApplication.Variables, ref extraDebugInfo3);
                        // vServerRestartedTime receives the server restart time only when it is
                        // declared, has a DateTime type and has an element.
                        var vServerRestartedTime = varlistserv["vServerRestartedTime"];
                        if (vServerRestartedTime != null)
                            if (vServerRestartedTime.StaticUmlType != null)
                                if (vServerRestartedTime.StaticUmlType.ObjectType == typeof(System.DateTime))
                                    if (vServerRestartedTime.Element != null)
                                    {
                                        vServerRestartedTime.Element.AsObject = serverRestartedTime;
                                    }
                        if (serversidevm.ACApplication.PreEAL != null)
                            if (!string.IsNullOrEmpty(serversidevm.ACApplication.PreEAL.Trim()))
                            {
                                // Application PreEAL runs against the server-model list, and its
                                // changes to the admin space are saved at once.
                                serverModelEs.GetEcoService<Eco.Services.IActionLanguageService>().Execute(serversidevm.ACApplication.PreEAL.Trim(), varlistserv);
                                serverModelEs.UpdateDatabase();
                            }

                        var varservapp = appModelEs.GetEcoService<Eco.Services.IVariableFactoryService>();
                        var varlistapp = varserv.CreateVariableList();
                        extraDebugInfo = extraDebugInfo + "Varstr:" + serversidevm.Variables + ",";
                        FromTextToVars(varservapp, varlistapp, serversidevm.Variables, ref extraDebugInfo2);

                        // Values flow by name from the application list into the view model list,
                        // so a variable set by the application PreEAL reaches the view model.
                        CommonServerSideJobActions.MergeVariablesBasedOnNameFromFirstToSecond(varlistserv, varlistapp);

                        // Runs only when the application declares no such variable, for one the
                        // view model declares.
                        if (vServerRestartedTime == null)
                        {
                            vServerRestartedTime = varlistapp["vServerRestartedTime"];
                            if (vServerRestartedTime != null)
                                if (vServerRestartedTime.StaticUmlType != null)
                                    if (vServerRestartedTime.StaticUmlType.ObjectType == typeof(System.DateTime))
                                        if (vServerRestartedTime.Element != null)
                                        {
                                            vServerRestartedTime.Element.AsObject = serverRestartedTime;
                                        }
                        }

                        extraDebugInfo = extraDebugInfo + "Act:" + appModelEs.Active.ToString() + ",varlistserv:" + varlistserv.Count.ToString() + ",varlistapp:" + varlistapp.Count.ToString();
                        // View model PreEAL runs last, after the merge, so it sees the merged
                        // values and can change them before the list is returned.
                        if (serversidevm.PreEAL != null)
                            if (!string.IsNullOrEmpty(serversidevm.PreEAL.Trim()))
                                appModelEs.GetEcoService<Eco.Services.IActionLanguageService>().Execute(serversidevm.PreEAL.Trim(), varlistapp);

                        return varlistapp;
                    }
            }
            catch
            {
                AppCompleteGenericCommon.Common.CentralLogging("HandleCreationOfVariablesExcutionOfPreEALEtc " + extraDebugInfo);
                AppCompleteGenericCommon.Common.CentralLogging("HandleCreationOfVariablesExcutionOfPreEALEtc " + extraDebugInfo2);
                throw;
            }
            return null;
        }

        /// <summary>
        /// Expects one "name:Type" per line, split on '\r', with an optional trailing ';'. For
        /// "vCount:Integer;\r\nvWhen:DateTime" the second piece starts with '\n', which Trim
        /// removes, giving vCount as Integer and vWhen as DateTime.
        /// </summary>
        private void FromTextToVars(Eco.Services.IVariableFactoryService varserv, Eco.ObjectRepresentation.IModifiableVariableList varlistserv, string variablestext, ref string extraDebugInfo)
        {
            if (variablestext != null)
                variablestext = variablestext.Trim();
            if (!string.IsNullOrEmpty(variablestext))
            {
                var vars = variablestext.Split('\r');
                extraDebugInfo = extraDebugInfo + "rows:" + vars.Count().ToString() + ",";
                foreach (var v in vars)
                {
                    var v2 = v.Trim();
                    if (!string.IsNullOrEmpty(v2))
                    {
                        extraDebugInfo = extraDebugInfo + "rowx:" + v2 + ",";
                        var parts = v2.Split(':');
                        extraDebugInfo = extraDebugInfo + "parts:" + parts.Count().ToString() + ",";
                        // Lines without a colon are skipped silently, while more than one colon
                        // throws, which aborts the whole variable setup.
                        if (parts.Count() == 2)
                        {
                            var name = parts[0].Trim();
                            var vtype = parts[1].Trim().Replace("\n", "");

                            // Only when the type ends with ';' are semicolons removed, and then
                            // every one of them is removed.
                            if (vtype.EndsWith(";"))
                                vtype = vtype.Replace(";", "");

                            extraDebugInfo = extraDebugInfo + "vtype:" + vtype + ",";

                            var newvar = varserv.CreateVariable(vtype);
                            // Variables of non-class type start with a null value; class-typed
                            // variables keep the value CreateVariable gave them.
                            if (newvar.UmlType.ClassifierType != Eco.UmlRt.ClassifierType.Class)
                                newvar.AsObject = null;
                            varlistserv.Add(name, newvar);
                        }
                        else
                            if (parts.Count() > 2)
                            throw new Exception("FromTextToVars - there is something wrong with the variable string: " + v2);
                    }
                }
            }
        }
    }
}
