/*
 * Supervises an application server in repeated laps. Watch keeps one admin EcoSpace in a static
 * field and replaces it when the server URL changes, a major event is newer than the last check,
 * or a lap fails. The inner Watch compares the application checksum, PMP health and deleted
 * server-side view models to decide whether to rebuild the cached OneSystem (model text, checksum
 * and job list). Once more than fifteen laps have passed, CheckPeriodicActions passes the
 * load-balancer and slave-mode gates and hands each qualifying job to a background task, throttled
 * by shared queues and OneSystem name lists under locks. ShutdownAdminEcoSpace clears this state
 * so the next lap rebuilds it, and SignalR hub connections turn realtime events into
 * SysAsyncTicket objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MDriven.MDrivenServer;
using EcoSpaceGenericx;
using System.Threading;
using System.IO;
using Eco.Services;
using Eco.UmlRt;
using Eco.ObjectRepresentation;
using Eco.SysViews.Eco_ModelTransport;
using Eco.ModGeneric.Controllers;
using System.Diagnostics;
using Eco.Web.AspProviders;
using Eco.ViewModel.Runtime;
using System.Net;
using Eco.Services.Security.Implementations.Pattern;
using MDriven.Net.Http;
using Eco.UmlFmwk;
using Eco.Services.Security;
using System.Net.Http;
using MDriven.Interfaces;
using AppCompleteGeneric.admin;
using Eco.QueryCompiler;
using Microsoft.AspNetCore.SignalR.Client;
using Eco.Handles;
using Eco.Persistence;

namespace AppCompleteGeneric
{
    /// <summary>
    /// All state is static, so every caller shares one admin space, one set of job queues and one
    /// OneSystem per database. Watch is the public entry, and each call counts as one lap.
    /// </summary>
    public class PeriodicActionWatcherAndHealth
    {
        /// <summary>
        /// One OneSystem per database identity. The inner Watch creates entries on demand, and
        /// ShutdownAdminEcoSpace empties the map. Several methods lock on this dictionary itself
        /// while they read or change it.
        /// </summary>
        static Dictionary<DatabaseIdentity, OneSystem> _systems = new Dictionary<DatabaseIdentity, OneSystem>();
        /// <summary>
        /// The admin space shared by the laps. Null means the next lap that does the evolve check
        /// borrows and activates a fresh one.
        /// </summary>
        static AppCompleteAdminEcoSpace _ecoSpace = null;
        /// <summary>
        /// Counts Watch calls since start or since the last URL mismatch. Laps where the count is a
        /// multiple of ten run the evolve check. Periodic actions run only once the count is above
        /// 15 after its increment, which is on the sixteenth call.
        /// </summary>
        static int _lapcount = 0;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first lap passes the more-than-60-seconds test. It
        /// is compared with MajorEventOccuredTime to detect forced re-initialisation.
        /// </summary>
        static DateTime _lastEvolveCheck;
        /// <summary>
        /// Time of the last all-is-well signal that was allowed through. It starts at MinValue, so
        /// the first request is let through.
        /// </summary>
        static DateTime _lastWeSentAllIsWell;
        static public DateTime LastWatchStarted { get; set; }
        static public DateTime LastWatchFinshed { get; set; }


        /// <summary>
        /// Set when the main database system is rebuilt, then reported with the view count when
        /// transaction counts are consolidated.
        /// </summary>
        static public int ClassCountA0 { get; private set; }
        static public int ViewCountA0 { get; private set; }

        /// <summary>
        /// This start time and the GUID below identify this process instance in the diagnostics
        /// written by LogUsage.UpdateDiagnostics.
        /// </summary>
        static DateTime _createTime = DateTime.Now;
        static Guid _createGuid = Guid.NewGuid();
        /// <summary>
        /// Incremented once for each job decision. PeriodicActionPre reads its value when a log
        /// prefix is built, so a prefix carries the counter as it stands at that moment.
        /// </summary>
        static int _UniquePeriodicActionRunId = 10000;

        /// <summary>
        /// Load-balancer cache. The default timestamp makes the first check contact the balancer.
        /// The flag starts true, so periodic actions stay off until a reply names this server.
        /// </summary>
        static DateTime _lastTimeWeTriedToCheckLoadBalancer = new DateTime();
        static bool _lastTimeCachedResultCheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions = true;
        static string _lastTimeCachedResultCheckLoadBalancerResult = "Not checked";

        /// <summary>
        /// Pairs a hub URL, as first given, with the SignalR connection built for it.
        /// </summary>
        public class RealtimeSubscriberData
        {
            public string RealtimeHub { get; set; }
            public HubConnection Connection { get; set; }
        }

        /// <summary>
        /// Keyed by the lower-cased hub URL, so differently cased spellings of one URL share a
        /// single connection and a single ReceiveEvent handler.
        /// </summary>
        static Dictionary<string, RealtimeSubscriberData> _realtimeSubscribeConnections = new Dictionary<string, RealtimeSubscriberData>();

        /// <summary>
        /// Built on first use from the server URL. It is used only to send TriggerEvent calls.
        /// </summary>
        static HubConnection _TriggerConnection;

        /// <summary>
        /// Starts at MinValue, so the first lap in a non-single-server mode truncates the sync
        /// table and pings the other servers immediately.
        /// </summary>
        static DateTime _lasttimeTrunkMDrivenServerSynk = DateTime.MinValue;

        /// <summary>
        /// When non-empty at the moment a new admin space is borrowed, it becomes the new password
        /// for user "a" and is then cleared, so it is applied once.
        /// </summary>
        static public string PwdReset { get; internal set; }

        /// <summary>
        /// Bookkeeping for one dispatched job. JobFinishedNormally is set after ActuallyExecute
        /// returns and JobFinished in the finally. Both stay MaxValue when the job quits early
        /// because no running space or view model was found.
        /// </summary>
        public class PSQueryJobInfo
        {
            public Action TheJobAction;
            public DateTime Started;
            public string ViewModelName;
            public bool IsTimeCritical;
            public DateTime JobFinishedNormally = DateTime.MaxValue;
            public DateTime JobFinished = DateTime.MaxValue;
        }

        /// <summary>
        /// Time-critical holds Blocking jobs and tractor holds the rest. Entries live from
        /// enlisting until forgetJob removes them, and their counts decide whether new jobs may
        /// start.
        /// </summary>
        static public List<PSQueryJobInfo> _PSQueryTimeCriticalJobQueue = new List<PSQueryJobInfo>();
        static public List<PSQueryJobInfo> _PSQueryTractorJobQueue = new List<PSQueryJobInfo>();
        /// <summary>
        /// Jobs for cached-and-auto-updated view models. A single worker task drains it from the
        /// end, so the newest entry runs first.
        /// </summary>
        static public List<PSQueryJobInfo> _CacheAndAutoUpdateQueue = new List<PSQueryJobInfo>();
        /// <summary>
        /// Signalled on each enqueue to wake the worker. The worker otherwise polls every 3 seconds
        /// when the queue is empty.
        /// </summary>
        static AutoResetEvent _waitForCacheAndUpdateQueue = new AutoResetEvent(false);
        /// <summary>
        /// True while the worker task exists. It is reset only when the worker's loop is left
        /// through an exception.
        /// </summary>
        static bool _CacheAndUpdateQueueRunning = false;

        /// <summary>
        /// Runs once before any static member is used, so both handlers are attached before the
        /// first lap. View-model execute errors are logged centrally with the model name.
        /// </summary>
        static PeriodicActionWatcherAndHealth()
        {
            Eco.ViewModel.Runtime.ViewModel.OnExecuteException +=
                (s, e) =>
                {
                    AppCompleteGenericCommon.Common.CentralLogging(
                      "IssuesWithVMActionExecute " + (s as ViewModel).Name + " " + e.Intro, e.ex);
                };

            RealtimeStateSubscriberService.OnActuallySignalAllIsWellLatestEvent += RealtimeStateSubscriberService_OnActuallySignalAllIsWellLatestEvent;
        }

        /// <summary>
        /// Throttles all-is-well signals. For example, with SuggestedMinSecApart 10, a last send 12
        /// seconds ago allows sending and records now as the new time, while 4 seconds ago
        /// suppresses it.
        /// </summary>
        private static void RealtimeStateSubscriberService_OnActuallySignalAllIsWellLatestEvent(object sender, MDriven.Net.Http.ActuallySendArgs e)
        {
            if ((DateTime.Now - _lastWeSentAllIsWell).TotalSeconds > e.SuggestedMinSecApart)
            {
                e.ActuallySend = true;
                _lastWeSentAllIsWell = DateTime.Now;
            }
            else
                e.ActuallySend = false;
        }

        public static void Watch()
        {
            // With no server URL configured, all admin state is torn down and the lap ends before
            // it is counted, and before the PMP and pack checks run.
            if (AppCompleteGenericCommon.Common.GetMDrivenServerUrl() == "")
            {
                ShutdownAdminEcoSpace();
                return;
            }

            // GetTheUsedUrl reports the URL the existing space was built for. On a mismatch the
            // space is discarded and the count is reset to 0. Because 0 % 10 is 0, this same lap
            // borrows anew, and periodic actions wait another sixteen laps.
            if (_ecoSpace != null)
            {
                string theDatabaseName;
                string theMDrURL;
                _ecoSpace.GetTheUsedUrl(out theDatabaseName, out theMDrURL);
                if (theMDrURL != AppCompleteGenericCommon.Common.GetMDrivenServerUrl())
                {
                    AppCompleteGenericCommon.Common.RememberThisError("Expected " + AppCompleteGenericCommon.Common.GetMDrivenServerUrl() + " but got " + theMDrURL);
                    ShutdownAdminEcoSpace();
                    _lapcount = 0;
                }
            }

            LastWatchStarted = DateTime.Now;
            try
            {
                // The heavy check runs on every tenth lap, after more than 60 seconds, or after a
                // major event. For example, lap 7 with the last check 20 seconds ago and no newer
                // event skips straight to the increment.
                if (_lapcount % 10 == 0 || DateTime.Now.Subtract(_lastEvolveCheck).TotalSeconds > 60 ||
                    _lastEvolveCheck < AppCompleteGenericCommon.Common.MajorEventOccuredTime)
                {
                    // Only an existing space needs the off/on cycle. When none exists, a fresh one
                    // is borrowed below.
                    if (_lastEvolveCheck < AppCompleteGenericCommon.Common.MajorEventOccuredTime && _ecoSpace != null) // forced recreate
                    {
                        _ecoSpace.Active = false;
                        _ecoSpace.Active = true;
                    }
                    // Set before the work, so a major event that this lap handles does not
                    // re-trigger the forced cycle on the next lap.
                    _lastEvolveCheck = DateTime.Now;
                    AppCompleteAdminEcoSpace ecoSpaceAdmin = _ecoSpace;
                    if (ecoSpaceAdmin == null)
                    {
                        // Assigns the local and the static field together so both point at the
                        // same borrowed space.
                        ecoSpaceAdmin = _ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
                        _ecoSpace.Active = true;
                        AppCompleteGenericCommon.Common.CentralLogging("New Admin EcoSpace borrowed and activated");
                        // GlobalSettings is fetched through OCL as the singleton. Registration is
                        // switched off before the password of user "a" is reset.
                        if (!string.IsNullOrEmpty(PwdReset))
                        {
                            GlobalSettings gs = _ecoSpace.Ocl.Evaluate("GlobalSettings.oclsingleton").GetValue<GlobalSettings>();
                            gs.TurnOffRegistration = true;
                            if (ASP_User.UnlockUserAndSetNewPWD(_ecoSpace, "a", PwdReset))
                            {
                                AppCompleteGenericCommon.Common.CentralLogging("PwdReset from file performed");
                            }
                            PwdReset = "";
                        }
                    }
                    // If activation did not hold, the space is returned and the field nulled. The
                    // exception then sends control to the catch, which logs and shuts down, and
                    // the next qualifying lap borrows again.
                    if (ecoSpaceAdmin != null)
                        if (!_ecoSpace.Active)
                        {
                            AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpaceAdmin);
                            _ecoSpace = null;
                            throw new Exception("Main EcoSpace not Active so it will be recreated");
                        }

                    CommonPMPBaseForAppSlots.QuicklyInitConnectionAndMasterInfo(ecoSpaceAdmin, DatabaseIdentity.MainDatabase);

                    if (ecoSpaceAdmin != null)
                    {
                        // Runs before the inner Watch so that the checksum and state comparisons
                        // read current database values.
                        ecoSpaceAdmin.Refresh(); // a refreshDB call
                        bool hadErrors = false;
                        bool hadModlrFileCRCErrors = false;
                        Watch(DatabaseIdentity.MainDatabase, ecoSpaceAdmin, out hadErrors, out hadModlrFileCRCErrors);
                        // Turning inner errors into an exception routes them to the catch below,
                        // where the admin space and all systems are discarded.
                        if (hadErrors)
                            throw new Exception("Errors in Watch so Main EcoSpace will be recreated");
                    }
                }
                _lapcount++;

                if (_ecoSpace != null)
                {
                    // Before the count passes 15, only the watch and health steps run. After that,
                    // each lap also writes diagnostics, consolidates counts, updates two-factor
                    // codes and checks periodic actions.
                    if (_lapcount > 15)
                    {
                        AppCompleteGeneric.admin.LogUsage.UpdateDiagnostics(_createGuid, _createTime,
                            Process.GetCurrentProcess().PagedMemorySize64, _systems.Count);

                        AppCompleteGeneric.admin.LogUsage.PeriodiclyConsolidateTransactionCounts(
                            PeriodicActionWatcherAndHealth.ClassCountA0, PeriodicActionWatcherAndHealth.ViewCountA0);

                        GlobalSettings gs = _ecoSpace.Ocl.Evaluate("GlobalSettings.oclsingleton").GetValue<GlobalSettings>();
                        gs.TwoFactorCodeUpdate();
                        CheckPeriodicActions(DatabaseIdentity.MainDatabase);
                    }
                }

            }
            catch (Exception ex)
            {
                // The admin-database evolve is attempted once per process, on the first failed
                // lap. The flag is never reset, so later failures only log and shut down.
                AppCompleteGenericCommon.Common.CentralLogging(ex);
                if (!_triedToEvolveAdminDBIfThatMightBeTheProblem)
                {
                    CommonServer.EvolveAdminDB();
                    _triedToEvolveAdminDBIfThatMightBeTheProblem = true;
                }
                ShutdownAdminEcoSpace();
            }
            // These steps run after every lap that got past the URL check, whether the try block
            // succeeded or not.
            LastWatchFinshed = DateTime.Now;
            CheckAllPMPs();
            CheckHiAgePossiblyPackVistaDB();
        }

        /// <summary>
        /// Packs only when HiAgePossiblyPackVistaDBCheck says so. The admin space is shut down and
        /// the pack performed while holding AppCompleteAdminEcoSpace.LockThisToFreezeJobs, so both
        /// happen under that lock.
        /// </summary>
        private static void CheckHiAgePossiblyPackVistaDB()
        {
            bool packThisTime = CommonPMPBase.HiAgePossiblyPackVistaDBCheck();

            if (packThisTime) // only if we have set pack_vistadb3_flag_datafile=1
                lock (AppCompleteAdminEcoSpace.LockThisToFreezeJobs)
                {
                    ShutdownAdminEcoSpace();
                    CommonPMPBase.HiAgePossiblyPackVistaDBDo();
                }
        }

        /// <summary>
        /// Any exception or changed app settings moves MajorEventOccuredTime to now. The next lap
        /// sees it as newer than _lastEvolveCheck and takes the forced recreate path.
        /// </summary>
        private static void CheckAllPMPs()
        {
            bool needToRecreate = false;
            try
            {
                // we want to check all PMPs every now and then...
                CheckHealthOfPMP(DatabaseIdentity.MainDatabase, ref needToRecreate);
            }
            catch (Exception ex)
            {
                AppCompleteGenericCommon.Common.CentralLogging(ex);
                needToRecreate = true;
            }
            if (needToRecreate)
            {
                AppCompleteGenericCommon.Common.CentralLogging("Found Issues in PMPs and Triggered MajorEvent for re-init");
                AppCompleteGenericCommon.Common.MajorEventOccuredTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Runs the periodic jobs of one database. The system must exist and not be shut down, the
        /// application must be in the Started state, this node must be the load-balanced one, a
        /// running space must be borrowable, and slave work must not ask to skip.
        /// </summary>
        private static void CheckPeriodicActions(DatabaseIdentity dbid)
        {
            OneSystem theSystem;
            if (_systems.TryGetValue(dbid, out theSystem))
                if (!theSystem.ShutDown)
                {
                    using (new PersistenceTiming("PeriodicActionCheck_" + dbid.ToString()))
                    {
                        ACApplication theCurrentApp = ACApplication.GetFromDatabaseIdentity(_ecoSpace, dbid);
                        if (theCurrentApp != null && theCurrentApp.AsIObject().StateMachine.IsInState(ACApplication.Eco_StateMachineConsts.Started))
                        {
                            // Uses the cached answer from an earlier balancer reply, so a change
                            // of active node takes effect a lap or more after the reply arrives.
                            if (CheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions(_ecoSpace))
                                return;

                            // A null result means the borrow failed and the system was marked shut
                            // down. Otherwise the space is returned in the finally below.
                            DefaultEcoSpace runningModelEs = TryGetNewRunningSystem(dbid, theSystem);
                            if (runningModelEs == null)
                                return;
                            try
                            {
                                bool skipPeriodicActions = false;
                                CheckAndDoSlaveWork(dbid, out skipPeriodicActions);
                                if (skipPeriodicActions)
                                    return;

                                bool isStarted = true;
                                bool firstForThisRun = false;
                                // Sorted into a copy, so theSystem's own list keeps its order
                                // while the jobs are enlisted.
                                List<ServerSideViewModel> jobs = theSystem.ServerSideViewModels.ToList();
                                jobs.Sort((a, b) => CompareSSVM(a, b));
                                foreach (ServerSideViewModel ssvm in jobs)
                                {
                                    // A deleted job object marks the system shut down and ends the
                                    // lap. The inner Watch's health check sees the deletion and
                                    // rebuilds the job list.
                                    if (ssvm.AsIObject().Deleted)
                                    {
                                        theSystem.ShutDown = true;
                                        return;
                                    }

                                    // When a run-asap name is waiting, only the job with that name
                                    // can qualify, and the running-normals check is bypassed. When
                                    // it is empty, jobs still running from earlier laps are
                                    // skipped.
                                    string runAsap = ServerSideViewModel.PeekRunAsapInfo();

                                    bool execute = true;
                                    if (runAsap == "")
                                        lock (theSystem.ListOfActualRunningNormals)
                                        {
                                            if (theSystem.ListOfActualRunningNormals.Contains(ssvm.Name))
                                            {
                                                execute = false;
                                                continue;
                                            }
                                        }

                                    if (execute)
                                    {

                                        // A job qualifies when its trigger is fulfilled and it has
                                        // effective OCL or is cached-and-auto-updated.
                                        if (runAsap == "" || runAsap == ssvm.Name)
                                            if (theSystem.IsServerSideViewModelTriggerFullfilled(ssvm) &&
                                                 (!string.IsNullOrEmpty(ssvm.OclEffective) || ssvm.CachedAndAutoUpdated))
                                            {
                                                DecisionIsMade_WeWillExecuteThis(
                                                    dbid, runningModelEs, ref firstForThisRun, ref isStarted, ssvm, theSystem);

                                            }
                                    }
                                }
                            }
                            finally
                            {
                                // Saves admin-space changes made during the lap, then sends the
                                // all-is-well signal. Errors from the signal are logged so the
                                // running space is still returned.
                                _ecoSpace.UpdateDatabase();
                                try
                                {
                                    var realtimesvc = runningModelEs.GetEcoService<IRealtimeStateSubscriberService>();
                                    if (realtimesvc != null)
                                        realtimesvc.SignalAllIsWellLatestVersionId(5);
                                }
                                catch (Exception e)
                                {
                                    AppCompleteGenericCommon.Common.CentralLogging(e);
                                }
                                RunningModelEcoSpaceBase.ReturnEcoSpace(runningModelEs);
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Decides whether this node should not run periodic actions, consulting the load balancer
        /// at most every 30 seconds. Each call returns the cached answer. A due check starts an
        /// asynchronous request whose reply only updates the cache for later calls. Without the
        /// setting or URL, it returns false, meaning run.
        /// </summary>
        private static bool CheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions(AppCompleteAdminEcoSpace ecoSpace)
        {
            var gs = ecoSpace.Ocl.Evaluate("GlobalSettings.oclsingleton").GetValue<GlobalSettings>();
            if (gs != null && gs.CheckLoadBalancerBeforeRunningJobs && !string.IsNullOrEmpty(gs.LoadBalancedMDrivenServerUrl))
            {
                if ((DateTime.Now - _lastTimeWeTriedToCheckLoadBalancer).TotalSeconds < 30)
                    return _lastTimeCachedResultCheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions; // still valid

                //http://localhost:56196/home/ReturnNodeNameIfOk
                var theloadbalancedmdrEndPoint = (gs.LoadBalancedMDrivenServerUrl + "¤/home/ReturnNodeNameIfOk").Replace("/¤/", "/").Replace("¤/", "/");
                var wc = new WebClient();
                wc.DownloadStringCompleted += (s, e) =>
             {
                 // A failed request switches periodics off until a later successful reply. A null
                 // result leaves the cached answer as it was.
                 if (e.Error != null)
                 {
                     _lastTimeCachedResultCheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions = true;
                     _lastTimeCachedResultCheckLoadBalancerResult = "Error in LB-contact - check log - will NOT run Periodics";
                     AppCompleteGenericCommon.Common.CentralLogging("CheckLoadBalancer failed  " + theloadbalancedmdrEndPoint, e.Error);
                 }
                 else
                 {
                     if (e.Result != null)
                     {
                         AppCompleteGenericCommon.Common.CentralLogging("CheckLoadBalancer " + theloadbalancedmdrEndPoint + " returned " + e.Result + ", the name of this server is " + gs.NameOfServer);
                         // The match ignores case and surrounding whitespace. For example, "
                         // Node1\n" matches a NameOfServer of "node1".
                         if (e.Result.ToLower().Trim() == gs.NameOfServer.ToLower().Trim())
                         {
                             _lastTimeCachedResultCheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions = false;
                             AppCompleteGenericCommon.Common.CentralLogging("CheckLoadBalancer " + theloadbalancedmdrEndPoint + " returned " + e.Result + " We are the Current Node - WILL RUN PERIODIC ACTIONS (if active)");
                             _lastTimeCachedResultCheckLoadBalancerResult = "Will Run Periodics on this Node";
                         }
                         else
                         {
                             _lastTimeCachedResultCheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions = true;
                             AppCompleteGenericCommon.Common.CentralLogging("CheckLoadBalancer " + theloadbalancedmdrEndPoint + " returned " + e.Result + " We are NOT the Current Node - WILL NOT RUN PERIODIC ACTIONS");
                             _lastTimeCachedResultCheckLoadBalancerResult = "Will NOT run Periodics here, - will run on " + e.Result;
                         }
                     }
                 }
                 AppCompleteGenericCommon.Common.SetLoadBalancerStatus(_lastTimeCachedResultCheckLoadBalancerResult);
             };

                // Stamped before the request starts, so a slow or failing balancer is not
                // contacted again within 30 seconds.
                _lastTimeWeTriedToCheckLoadBalancer = DateTime.Now;
                AppCompleteGenericCommon.Common.SetLoadBalancerStatus(_lastTimeCachedResultCheckLoadBalancerResult);
                wc.DownloadStringAsync(new Uri(theloadbalancedmdrEndPoint));
                return _lastTimeCachedResultCheckLoadBalancerIndicatesThatThisIsNOTTheActiveNodeAndWeShouldThusNOTRunPeriodicActions; // new is gone after this cycle    
            }
            else
            {
                _lastTimeCachedResultCheckLoadBalancerResult = "No LB check - will run Periodics";
                AppCompleteGenericCommon.Common.SetLoadBalancerStatus(_lastTimeCachedResultCheckLoadBalancerResult);
                return false;
            }

        }

        /// <summary>
        /// Subscribes to a realtime event on a hub, reusing one SignalR connection per hub URL. An
        /// empty hub or "local" means this server's own URL. The ReceiveEvent handler is attached
        /// only when the connection is created, so repeated subscriptions do not add duplicate
        /// handlers.
        /// </summary>
        public static void MaintainRealtimeSubcribers(DatabaseIdentity dbid, string realtimeHub, string eventGuid, string eventCookie)
        {
            if (String.IsNullOrEmpty(realtimeHub))
                realtimeHub = AppCompleteGenericCommon.Common.GetMDrivenServerUrl();

            if (realtimeHub.ToLower() == "local")
                realtimeHub = AppCompleteGenericCommon.Common.GetMDrivenServerUrl();

            if (!_realtimeSubscribeConnections.TryGetValue(realtimeHub.ToLower(),
                out RealtimeSubscriberData connection))
            {
                connection = new RealtimeSubscriberData();
                connection.Connection = new HubConnectionBuilder()
                        .WithUrl(realtimeHub + "RealtimeEventPushHub")
                        .Build();
                connection.RealtimeHub = realtimeHub;
                _realtimeSubscribeConnections.Add(realtimeHub.ToLower(), connection);
                // Each pushed event carries a GUID, a cookie and data. The cookie decides what
                // gets queued.
                connection.Connection.On<string, string, string>("ReceiveEvent", (theEventGuid, theEventCookie, theEventData) =>
                {
                    ActOnRealtimeSubscribedEvent(theEventGuid, theEventCookie, theEventData);
                });
            }

            if (connection.Connection.State != HubConnectionState.Connected)
            {
                try
                {
                    // Waits at most 200 ms for the connection. A start that fails within that time
                    // surfaces here and is rethrown with the hub, GUID and cookie for the log.
                    connection.Connection.StartAsync().Wait(200);
                }
                catch (Exception e)
                {
                    throw new Exception("MaintainRealtimeSubcribers-ConnectionStart" + 
                        " hub:" + realtimeHub +
                        " eventguid:" + eventGuid + " eventCookie:" + eventCookie + " " + e.Message, e);
                }
            }

            try
            {
                var r = connection.Connection.InvokeAsync("SubscribeToEvent", eventGuid, eventCookie);
            }
            catch (Exception e)
            {
                throw new Exception("MaintainRealtimeSubcribers-SubscribeToEvent" +
                    " hub:" + realtimeHub + 
                    " eventguid:" + eventGuid + " eventCookie:" + eventCookie + " " + e.Message, e);
            }
        }

        /// <summary>
        /// Turns a received event into a SysAsyncTicket in the main database's running model. The
        /// cookie is parsed as key=value pairs separated by '&amp;'. Keys match without regard to
        /// case, and values are kept verbatim. Pairs without exactly one '=' are ignored, and a
        /// later duplicate key overwrites an earlier one. The event data is only logged.
        /// </summary>
        private static void ActOnRealtimeSubscribedEvent(string theEventGuid, string theEventCookie, string theEventData)
        {
            AppCompleteGenericCommon.Common.CentralLogging(
                "ActOnRealtimeSubscribedEvent " + theEventGuid + " " + theEventCookie + " " + theEventData);
            var viewmodel = "";
            var rootid = "";
            // Stays 0 when no priority is given or it fails to parse, because int.TryParse writes
            // 0 on failure. Zero means the ticket's Priority is left unset.
            var priority = 0;
            // get viewmodelname and rootid from eventdata and execute viewmodel.executewithiout interaction(owner)
            if (!string.IsNullOrEmpty(theEventCookie))
            {
                foreach (var kv in theEventCookie.Split('&'))
                {
                    var arr = kv.Split('=');
                    if (arr.Count() == 2)
                    {
                        if (arr[0].ToLower() == "viewmodel")
                            viewmodel = arr[1];
                        if (arr[0].ToLower() == "rootid")
                            rootid = arr[1];
                        if (arr[0].ToLower() == "priority")
                            int.TryParse(arr[1], out priority);
                    }
                }
                // Both view model and root id are required. For example,
                // "viewmodel=Orders&rootid=42&priority=3" yields a ticket for Orders with root 42
                // and priority 3, while "viewmodel=Orders" alone is logged as unparsable.
                if (!string.IsNullOrEmpty(rootid) && !string.IsNullOrEmpty(viewmodel))
                {
                    OneSystem theSystem;
                    lock (_systems)
                        _systems.TryGetValue(DatabaseIdentity.MainDatabase, out theSystem);
                    if(theSystem != null)
                    {
                        if (!theSystem.ShutDown)
                        {
                            // The borrow can return null after marking the system shut down, so
                            // the lookup below uses the null-conditional operator.
                            DefaultEcoSpace runningModelEs = TryGetNewRunningSystem(DatabaseIdentity.MainDatabase, theSystem);
                            try
                            {
                                var sysasyncc = runningModelEs?.GetTheSysAsyncTicketClassIfItExists();
                                if(sysasyncc!=null)
                                {
                                    var obj = runningModelEs.ObjectFactory.CreateNewObject(sysasyncc);
                                    obj.Properties["ViewModel"].SetValue(viewmodel);
                                    obj.Properties["RootId"].SetValue(rootid);
                                    // Priority is set only when it is positive and the ticket
                                    // class defines a Priority property.
                                    if (priority > 0 && ((IFeaturedType)sysasyncc).Properties["Priority"] != null)
                                        obj.Properties["Priority"].SetValue(priority);
                                    runningModelEs.Persistence.UpdateDatabase(obj);
                                    AppCompleteGenericCommon.Common.CentralLogging(
                                        "ActOnRealtimeSubscribedEvent Saved SysAsyncTicket " + theEventCookie);
                                }
                                else
                                    AppCompleteGenericCommon.Common.CentralLogging(
                                        "ActOnRealtimeSubscribedEvent NOT EXECUTED NO SysAsyncTicket " + theEventCookie);
                            }
                            finally
                            {
                                RunningModelEcoSpaceBase.ReturnEcoSpace(runningModelEs);
                            }
                        }
                        else
                            AppCompleteGenericCommon.Common.CentralLogging(
                                "ActOnRealtimeSubscribedEvent NOT EXECUTED NO SYSTEM " + theEventCookie);
                    }
                    else
                        AppCompleteGenericCommon.Common.CentralLogging(
                            "ActOnRealtimeSubscribedEvent NOT EXECUTED NO SYSTEM " + theEventCookie);
                }
                else
                    AppCompleteGenericCommon.Common.CentralLogging(
                        "ActOnRealtimeSubscribedEvent NOT EXECUTED COULD NOT PARSE " + theEventCookie);
            }
        }

        /// <summary>
        /// Sends a TriggerEvent to this server's own hub over one lazily built connection. Unlike
        /// subscriptions, the start is waited for without a time limit, so this call blocks until
        /// the connection starts or fails.
        /// </summary>
        public static void RealtimeTrigger(DatabaseIdentity dbid, string eventGuid, string eventData, bool eventRemoveAfterSend)
        {
            if (_TriggerConnection == null)
            {
                _TriggerConnection = new HubConnectionBuilder()
                        .WithUrl(AppCompleteGenericCommon.Common.GetMDrivenServerUrl() + "RealtimeEventPushHub")
                        .Build();
            }

            if (_TriggerConnection.State != HubConnectionState.Connected)
            {
                try
                {
                    _TriggerConnection.StartAsync().Wait();
                }
                catch (Exception e)
                {
                    throw new Exception("RealtimeTrigger-ConnectionStart " +
                        " eventguid:" + eventGuid + " " + e.Message, e);
                }
            }

            try
            {
                _TriggerConnection.InvokeAsync("TriggerEvent", eventGuid, eventData, eventRemoveAfterSend);
            }
            catch (Exception e)
            {
                throw new Exception("RealtimeTrigger-TriggerEvent eventguid:" + eventGuid + " " + e.Message, e);
            }
        }

        /// <summary>
        /// Handles multi-server modes before periodics run. Any mode other than SingleServer
        /// truncates the sync table and pings peers at most once per minute. The slave modes then
        /// pull and merge master commit blocks. SlaveOnly and SlaveOut then set the flag to skip
        /// periodic actions, while SlaveOutAndBatch lets them run.
        /// </summary>
        private static void CheckAndDoSlaveWork(DatabaseIdentity dbid, out bool skipPeriodicActions)
        {
            skipPeriodicActions = false;



            var asslotsettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
            if (asslotsettings.ServerMode != ServerMode.SingleServer)
            {

                // Runs only if the last run is more than 60 seconds ago. For example, a run 30
                // seconds ago is later than now minus 60 seconds, so it is skipped.
                if (_lasttimeTrunkMDrivenServerSynk < DateTime.Now.AddSeconds(-60))
                {
                    using (new PersistenceTiming("TruncMDrivenServerSynk_" + dbid.ToString()))
                    {
                        MDrivenServerSlaveWork.TruncMDrivenServerSynkTableIfAvailable(dbid,
                            asslotsettings);
                        MDrivenServerSlaveWork.PingOtherServers(dbid, asslotsettings);
                        _lasttimeTrunkMDrivenServerSynk = DateTime.Now;
                    }
                }
            }


            if (asslotsettings.ServerMode == ServerMode.SlaveOnly ||
               asslotsettings.ServerMode == ServerMode.SlaveOut ||
              asslotsettings.ServerMode == ServerMode.SlaveOutAndBatch)
            {
                bool thereAreMoreBlocks = true;
                bool needMergeOrModelUpdate = false;
                string modelJson = "";
                int loops = 0;
                // Each round fetches blocks and then merges. Rounds stop when no more blocks are
                // reported, when the merge asks for a model update, or after 10 rounds.
                while (thereAreMoreBlocks && !needMergeOrModelUpdate && loops < 10)
                {
                    loops++;
                    using (new PersistenceTiming("GetMasterCommitBlocks_" + dbid.ToString()))
                    {
                        try
                        {
                            MDrivenServerSlaveWork.GetMasterCommitBlocksForThisSlave(dbid, asslotsettings, out thereAreMoreBlocks);
                            AppCompleteGenericCommon.Common.CentralLogging("GetMasterCommitBlocks_" + dbid.ToString() +
                                "thereAreMoreBlocks=" + thereAreMoreBlocks.ToString());
                        }
                        catch (Exception e)
                        {
                            // A failed fetch ends the rounds after this one, but the merge below
                            // still runs on the blocks already received.
                            thereAreMoreBlocks = false;
                            AppCompleteGenericCommon.Common.CentralLogging("GetMasterCommitBlocks_" + dbid.ToString()
                                + " Issue in Getting new blocks - will try to merge the ones we have", e);
                        }
                    }


                    using (new PersistenceTiming("PerformMergeOfBlocks_" + dbid.ToString()))
                    {
                        MDrivenServerSlaveWork.CheckAndPerformMergeInThisSlave(dbid, asslotsettings,
                            out needMergeOrModelUpdate, out modelJson);
                        AppCompleteGenericCommon.Common.CentralLogging("PerformMergeOfBlocks_" + dbid.ToString());
                    }
                }

                // The model JSON from the last merge is passed on, so the slave's model can be
                // updated.
                if (needMergeOrModelUpdate)
                {

                    using (new PersistenceTiming("SlaveModelUpdate_" + dbid.ToString()))
                    {
                        AppCompleteGenericCommon.Common.CentralLogging("SlaveModelUpdate_" + dbid.ToString() + " " + modelJson);
                        MDrivenServerSlaveWork.InitiateSlaveModelUpdate(asslotsettings, modelJson);
                    }
                }

                if (asslotsettings.ServerMode != ServerMode.SlaveOutAndBatch)
                    skipPeriodicActions = true; 
            }

        }

        /// <summary>
        /// Orders jobs so that SysAsyncTicket_AutoChecker comes first, then jobs that have never
        /// run, then those with the oldest LastExecution. For example, with A run five minutes ago,
        /// B never run and the checker, the order is checker, B, A.
        /// </summary>
        private static int CompareSSVM(ServerSideViewModel a, ServerSideViewModel b)
        {
            if (a.Name == "SysAsyncTicket_AutoChecker" && b.Name != "SysAsyncTicket_AutoChecker")
                return -1;
            else if (a.Name != "SysAsyncTicket_AutoChecker" && b.Name == "SysAsyncTicket_AutoChecker")
                return 1;
            else if (a.LastExecution == null && b.LastExecution != null)
                return -1;
            else if (a.LastExecution != null && b.LastExecution == null)
                return 1;
            else if (a.LastExecution == null && b.LastExecution == null)
                return 0;
            else
                return DateTime.Compare(a.LastExecution.Value, b.LastExecution.Value);
        }

        /// <summary>
        /// Adds a job for the single cache worker and starts that worker if the flag says none is
        /// running. The worker takes the last entry, runs it and removes it in a finally. It waits
        /// on the event for up to 3 seconds when the queue is empty.
        /// </summary>
        static void EnlistInCacheAndAutoUpdateQueue(PSQueryJobInfo info)
        {
            lock (_CacheAndAutoUpdateQueue)
            {
                _CacheAndAutoUpdateQueue.Add(info);
            }
            _waitForCacheAndUpdateQueue.Set();
            if (!_CacheAndUpdateQueueRunning)
            {
                _CacheAndUpdateQueueRunning = true;
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        while (true)
                        {
                            PSQueryJobInfo _info = null;
                            lock (_CacheAndAutoUpdateQueue)
                            {
                                if (_CacheAndAutoUpdateQueue.Count > 0)
                                {
                                    _info = _CacheAndAutoUpdateQueue[_CacheAndAutoUpdateQueue.Count - 1];
                                }
                            }

                            if (_info != null)
                            {
                                try
                                {
                                    // An exception here escapes the loop after the entry is
                                    // removed. The outer finally then clears the running flag, so
                                    // the next enqueue starts a new worker.
                                    _info.TheJobAction();
                                }
                                finally
                                {
                                    lock (_CacheAndAutoUpdateQueue)
                                    {
                                        _CacheAndAutoUpdateQueue.Remove(_info);
                                    }
                                }
                            }
                            else
                                _waitForCacheAndUpdateQueue.WaitOne(3000);
                        }
                    }
                    finally
                    {
                        _CacheAndUpdateQueueRunning = false;
                    }
                });
            }
        }

        /// <summary>
        /// The queues here only record the job for throttling. Each job starts its own task at once
        /// rather than waiting its turn in the list.
        /// </summary>
        private static void EnlistInPSQueryQueue(PSQueryJobInfo info)
        {
            if (info.IsTimeCritical)
            {
                lock (_PSQueryTimeCriticalJobQueue)
                {
                    _PSQueryTimeCriticalJobQueue.Add(info);
                }
            }
            else
            {
                lock (_PSQueryTractorJobQueue)
                {
                    _PSQueryTractorJobQueue.Add(info);
                }
            }

            Task.Factory.StartNew(() =>
            {
                info.TheJobAction();
            });
        }

        /// <summary>
        /// Borrows a running-model space keyed by the system's last checksum, supplying the model
        /// text lazily. A failed borrow is logged, marks the system shut down and returns null, so
        /// callers must check for null.
        /// </summary>
        private static DefaultEcoSpace TryGetNewRunningSystem(DatabaseIdentity dbid, OneSystem theSystem)
        {
            DefaultEcoSpace runningModelEs;
            try
            {
                runningModelEs = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(
                       theSystem.LastCheckCheckSumstring,
                       () => theSystem.Modlr,
                       "", Eco.MVC.MapPathService.GetDataDirectory());
            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("CheckPeriodicActions " + dbid.ToString() + "Problem RunningModelEcoSpaceBase.Borrow", e);
                theSystem.ShutDown = true;
                return null;
            }
            return runningModelEs;
        }

        /// <summary>
        /// Decides, records and dispatches one job. The parallelism limits are read from
        /// GlobalSettings through the job's own OCL service. The throttle check also reserves the
        /// job's name, and UpdateWhenRun records the run before the job is queued. The view model's
        /// external id and name are captured so the background task can find it again in its own
        /// spaces.
        /// </summary>
        private static void DecisionIsMade_WeWillExecuteThis(DatabaseIdentity dbid, DefaultEcoSpace runningModelEs, ref bool firstForThisRun,
            ref bool isStarted, ServerSideViewModel ssvm, OneSystem theSystem)
        {
            _UniquePeriodicActionRunId++; // A unique id for logging traces

            var SSJobParallellismAsyncTickets = EcoServiceHelper.GetOclService(ssvm).Evaluate("GlobalSettings.oclSingleton.SSJobParallellismAsyncTickets").GetValue<int>();
            var SSJobParallellismNormal = EcoServiceHelper.GetOclService(ssvm).Evaluate("GlobalSettings.oclSingleton.SSJobParallellismNormal").GetValue<int>();

            // do we want to execute this now?
            if (ThereAreThrottleOrParallellisAvoidanceReasonsNotToStart(theSystem, ssvm, SSJobParallellismAsyncTickets, SSJobParallellismNormal))
                return;

            theSystem.UpdateWhenRun(ssvm);            

            string ssvmexternalidtorun = ssvm.ExternalId();
            string ssmname = ssvm.Name;
            var info = new PSQueryJobInfo();
            // The job borrows its own admin and running spaces and finds the view model again by
            // external id, because the objects of the caller's spaces must not be used on another
            // thread.
            // A job that ends, run or not, leaves the queues and frees its name for the next lap.
            Action forgetJob = () =>
            {
                lock (_PSQueryTractorJobQueue)
                {
                    _PSQueryTractorJobQueue.Remove(info);
                }
                lock (_PSQueryTimeCriticalJobQueue)
                {
                    _PSQueryTimeCriticalJobQueue.Remove(info);
                }

                lock (theSystem.EnlistedNames)
                {
                    theSystem.EnlistedNames.Remove(ssmname);
                }
            };
            info.TheJobAction = () =>
            {
                // A failed borrow only releases the queue entries and the name, because no admin
                // space has been borrowed at that point.
                DefaultEcoSpace _runningModelEs = TryGetNewRunningSystem(dbid, theSystem);
                if (_runningModelEs == null)
                {
                    forgetJob();
                    return;
                }
                AppCompleteAdminEcoSpace _theAdminEcoSpace = AppCompleteAdminEcoSpace.Borrow(true);
                _theAdminEcoSpace.Active = true;
                string logPreText = PeriodicActionPre(ssmname) + "-NONBLOCK-";
                var _theCurrentApp = ACApplication.GetFromDatabaseIdentity(_theAdminEcoSpace, dbid);
                ServerSideViewModel _ssvm = null;
                foreach (ServerSideViewModel x in _theCurrentApp.ServerSideViewModel)
                    if (x.ExternalId() == ssvmexternalidtorun)
                    {
                        _ssvm = x;
                        break;
                    }
                // The job's view model no longer exists under that external id, so both borrowed
                // spaces are handed back and the job is dropped.
                if (_ssvm == null)
                {
                    RunningModelEcoSpaceBase.ReturnEcoSpace(_runningModelEs);
                    AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(_theAdminEcoSpace);
                    forgetJob();
                    return;
                }
                var _ssvmname = _ssvm.Name;

                // The ticket checker frees its name as soon as it starts, so later laps can enlist
                // more checkers while it runs. Their number is then bounded by the
                // running-async-ticket count against SSJobParallellismAsyncTickets.
                if (_ssvmname == "SysAsyncTicket_AutoChecker")
                {
                    lock (theSystem.EnlistedNames)
                    {
                        theSystem.EnlistedNames.Remove(_ssvmname);
                    }
                }

                info.Started = DateTime.Now;
                try
                {
                    bool _isStarted = true;
                    bool _firstForThisRun = false;
                    // Fresh locals are passed by ref because a lambda cannot capture the enclosing
                    // method's ref parameters.
                    ActuallyExecute(dbid, _runningModelEs, ref _firstForThisRun,
                        ref _isStarted, _ssvm, _theAdminEcoSpace, logPreText, "PANoneBlocking", theSystem);
                    info.JobFinishedNormally = DateTime.Now;
                    // Saves changes the job made in its own admin space, such as LastExecution,
                    // before that space is destroyed in the finally.
                    _theAdminEcoSpace.UpdateDatabase();
                }
                finally
                {
                    info.JobFinished = DateTime.Now;
                    RunningModelEcoSpaceBase.ReturnEcoSpace(_runningModelEs);
                    AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(_theAdminEcoSpace);
                    forgetJob();
                }

            };
            info.ViewModelName = ssvm.Name;
            // Blocking jobs count against the time-critical queue, and the rest against the
            // tractor queue.
            info.IsTimeCritical = ssvm.Blocking;
            if (ssvm.CachedAndAutoUpdated)
                EnlistInCacheAndAutoUpdateQueue(info);
            else
                EnlistInPSQueryQueue(info);
        }

        /// <summary>
        /// Returns true when the job must wait for a later lap. A cached job waits while any cache
        /// job is queued. The ticket checker waits while the running-ticket count has reached its
        /// limit. A blocking job waits while any time-critical job is queued, and any other job
        /// waits while the tractor queue has reached SSJobParallellismNormal. For example, a limit
        /// of 3 with 3 entries holds the fourth job, and a limit of 0 holds every such job.
        /// </summary>
        private static bool ThereAreThrottleOrParallellisAvoidanceReasonsNotToStart(OneSystem theSystem, ServerSideViewModel ssvm, 
            int SSJobParallellismAsyncTickets, int SSJobParallellismNormal)
        {
            if (ssvm.CachedAndAutoUpdated)
            {
                if (ssvm.CachedAndAutoUpdated && (_CacheAndAutoUpdateQueue.Count >= 1))
                    return true;
            }
            else
            {
                if (ssvm.Name == "SysAsyncTicket_AutoChecker")
                    lock (theSystem.ListOfActualRunningAsyncTicket)
                    {
                        if (theSystem.ListOfActualRunningAsyncTicket.Count >= SSJobParallellismAsyncTickets)
                            return true;
                    }
                else // ordinary querys
                if (ssvm.Blocking)
                {
                    if (_PSQueryTimeCriticalJobQueue.Count >= 1)
                        return true;
                }
                else // non time critical
                {
                    if (_PSQueryTractorJobQueue.Count >= SSJobParallellismNormal)
                        return true;
                }

            }

            // A name already enlisted means the job is still pending or running. Otherwise the
            // name is added here, so a false return reserves it until forgetJob removes it.
            lock (theSystem.EnlistedNames)
            {
                if (theSystem.EnlistedNames.Contains(ssvm.Name))
                    return true;
                theSystem.EnlistedNames.Add(ssvm.Name);
            }

            return false;

        }

        /// <summary>
        /// Activates both spaces, stamps LastExecution and hands the job to PeriodicActionExecuter
        /// along with the system's running lists. Exceptions are logged with the run prefix and not
        /// rethrown, so callers continue normally.
        /// </summary>
        private static void ActuallyExecute(DatabaseIdentity dbid, DefaultEcoSpace runningModelEs, ref bool firstForThisRun, ref bool isStarted, ServerSideViewModel ssvm, AppCompleteAdminEcoSpace theAdminEcoSpace,
            string logPreText, string timingString, OneSystem theSystem)
        {
            try
            {
                runningModelEs.Active = true;
                theAdminEcoSpace.Active = true;

                if (firstForThisRun)
                {
                    firstForThisRun = false;
                    isStarted = true; // hacked off
                }

                if (isStarted)
                {
                    // The timing key joins the given string and the job name, for example
                    // "PANoneBlocking¤Orders".
                    using (new PersistenceTiming(timingString + "¤" + ssvm.Name))
                    {
                        ssvm.LastExecution = DateTime.Now;
                        int amountDuringLastRun = 0;
                        // The ticket checker skips this log line. When created here it runs on an
                        // interval of 3.
                        if (ssvm.Name != "SysAsyncTicket_AutoChecker")
                            AppCompleteGenericCommon.Common.CentralLogging(logPreText + "BEFORE EXECUTE Periodic Action with name: " + ssvm.Name);
                        PeriodicActionExecuter e = new PeriodicActionExecuter(dbid, theAdminEcoSpace, runningModelEs, ssvm, logPreText, theSystem);

                        e.CheckAndExecute(ref amountDuringLastRun, theSystem.ListOfActualRunningAsyncTicket, theSystem.ListOfActualRunningNormals);
                    }
                }
            }
            catch (Exception err)
            {
                AppCompleteGenericCommon.Common.CentralLogging(PeriodicActionPre(ssvm.Name) +
               "Serverside viewmodel " + ssvm.Name, err);
            }

        }

        /// <summary>
        /// Builds the log prefix from the current run counter. For example, counter 10005 and
        /// "Nightly" give "PA-ID:10005:Nightly: - ".
        /// </summary>
        private static string PeriodicActionPre(string ssmname)
        {
            return "PA-ID:" + _UniquePeriodicActionRunId.ToString() + ":" + ssmname + ": - ";
        }

        /// <summary>
        /// Inspects one database in the lap. It evolves the database when a version awaits a
        /// change, and starts a slave's model update when no version exists. It then decides
        /// whether to rebuild the OneSystem from the current model and rebuilds it if needed. The
        /// progress string records the last step reached, so an exception log shows where the lap
        /// stopped. Exceptions set haderrors, and a "CRC error:" message also sets the CRC flag.
        /// </summary>
        private static void Watch(DatabaseIdentity databaseIdentity, AppCompleteAdminEcoSpace ecoSpaceAdmin,
            out bool haderrors, out bool hadModlrFileCRCerrors)
        {
            using (new PersistenceTiming("Watch_" + databaseIdentity.ToString()))
            {
                haderrors = false;
                hadModlrFileCRCerrors = false;
                string progress = "watchprogress=start";
                try
                {
                    OneSystem theSystem;
                    lock (_systems)
                    {
                        if (!_systems.TryGetValue(databaseIdentity, out theSystem))
                        {
                            theSystem = new OneSystem();
                            _systems.Add(databaseIdentity, theSystem);
                        }
                    }
                    progress="watchprogress=havesys";
                    theSystem.LastWatchStarted = DateTime.Now;
                    progress="watchprogress=preGetFromDatabaseIdentity";
                    ACApplication theCurrentApp = ACApplication.GetFromDatabaseIdentity(ecoSpaceAdmin, databaseIdentity);

                    progress="watchprogress=preGetFromDatabaseIdentityOneVersionWithDBChangeState";
                    ACApplicationVersion theCurrentStateAppVersion =
                        ACApplication.GetFromDatabaseIdentityOneVersionWithDBChangeState(ecoSpaceAdmin, databaseIdentity);

                    // A version waiting for a database change is evolved first, with webhook
                    // messages before the evolve and with the evolve log afterwards.
                    if (theCurrentStateAppVersion != null)
                    {
                        CheckAndDoSlack("EVOLVE " + databaseIdentity.ToString());
                        progress="watchprogress=preEvolve";
                        theSystem.DoDBCreateOrEvolve(theCurrentStateAppVersion, ecoSpaceAdmin);

                        if (theCurrentStateAppVersion.ACApplication != null && theCurrentStateAppVersion.ACApplication.CurrentVersion != null)
                        {
                            CheckAndDoSlack(theCurrentStateAppVersion.ACApplication.CurrentVersion.ServerDBCreateAndEvolveLog);

                            if(theCurrentApp.ServerMode == ServerMode.MainOut ||
                                theCurrentApp.ServerMode == ServerMode.SingleServer)
                                theCurrentStateAppVersion.ACApplication.RefreshSSJobs(); // we ignore CRC-error as this correct since we have just evolved
                        }
                    }
                    else
                    {
                        // A slave with no versions starts a model update with empty JSON, and the
                        // admin space is refreshed to see its result.
                        if (theCurrentApp != null && theCurrentApp.ACApplicationVersion.Count == 0
                            && (theCurrentApp.ServerMode == ServerMode.SlaveOut || theCurrentApp.ServerMode == ServerMode.SlaveOnly))
                        {
                            MDrivenServerSlaveWork.InitiateSlaveModelUpdate(
                                EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(databaseIdentity), "");
                            ecoSpaceAdmin.Refresh();
                        }
                    }

                    if (theCurrentApp != null)
                    {
                        progress="watchprogress=checkneedtorecreate";
                        // A rebuild is needed when the checksum stored in the system differs from
                        // the application's current one.
                        bool needToRecreate = theSystem.LastCheckCheckSumstring != theCurrentApp.GetCurrentCheckSumstring();
                        if (theCurrentApp.CurrentVersion != null)
                        {
                            // Clearing ShutDown here reopens a system stopped by
                            // CheckPeriodicActions. It is set again right away if the application
                            // is not Started or its version is not DatabaseUpdated.
                            theSystem.ShutDown = false;
                            if (theCurrentApp.State != ACApplication.Eco_StateMachineConsts.Started.Name ||
                                theCurrentApp.CurrentVersion.State != ACApplicationVersion.Eco_StateMachineConsts.DatabaseUpdated.Name)
                            {
                                theSystem.ShutDown = true;
                                needToRecreate = false; // some kind of failed state - we want to die for a while
                            }
                        }
                        progress="watchprogress=recreate";
                        bool pmpoffbounds = false;
                        // PMP health is checked only when the checksum alone does not force a
                        // rebuild. A flagged PMP forces one and also releases the A0_PMP instance
                        // during the rebuild.
                        if (!needToRecreate)
                        {
                            CheckHealthOfPMP(databaseIdentity, ref pmpoffbounds);
                            if (pmpoffbounds)
                                needToRecreate = true;
                        }

                        if (!needToRecreate)
                        {
                            CheckHealthOfServerSideViewModels(theSystem, ref needToRecreate);
                        }

                        if (needToRecreate && theCurrentApp.CurrentVersion!=null) // if modlr has changed, otherwise false
                        {
                            theSystem.LastReCreateStarted = DateTime.Now;
                            AppCompleteGenericCommon.Common.CentralLogging("Watcher for " + databaseIdentity.ToString() + " recreating EcoSpace");
                            theSystem.LastReCreateStarted = DateTime.Now;
                            DatabaseIdentity dbid = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(theCurrentApp.DatabaseIdentity);
                            DefaultEcoSpace runningModelEs = null;
                            try
                            {
                                // Borrows with the new checksum and the current version's model
                                // file, and records that space's code dressing info on the
                                // version.
                                runningModelEs = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(
                                     theCurrentApp.GetCurrentCheckSumstring(),
                                    () => theCurrentApp.CurrentVersion.ModlrFile,
                                    "", Eco.MVC.MapPathService.GetDataDirectory());
                                theCurrentApp.CurrentVersion.CodeDressingStatus = (runningModelEs as IEcoSpaceExecutableByTurnkey).CodeDressingInfo;
                                (runningModelEs as RunningModelEcoSpaceBase).OnIExternalLateBoundServicePatternCheck -= PeriodicActionWatcherAndHealth_OnIExternalLateBoundServicePatternCheck;
                                (runningModelEs as RunningModelEcoSpaceBase).OnIExternalLateBoundServicePatternCheck += PeriodicActionWatcherAndHealth_OnIExternalLateBoundServicePatternCheck;
                            }
                            catch (Exception e)
                            {
                                AppCompleteGenericCommon.Common.CentralLogging("Watcher for " + dbid.ToString() + " Problem RunningModelEcoSpaceBase.Borrow", e);
                                // During the first 30 seconds after supervisor start, a failed
                                // borrow only returns. Later it also marks the system shut down.
                                // Neither path sets haderrors or stamps LastWatchFinished.
                                if ((DateTime.Now - PeriodicActionSupervisor.GetStartTime()).TotalSeconds < 30)
                                {
                                    AppCompleteGenericCommon.Common.CentralLogging("System is younger than 30secs - instead of recreate", e);
                                    return;
                                }
                                else
                                {
                                    AppCompleteGenericCommon.Common.CentralLogging("System is older than 30secs - recreate triggered", e);
                                    theSystem.ShutDown = true;
                                }
                                return;
                            }

                            try
                            {


                                // These fields are what TryGetNewRunningSystem later uses to
                                // borrow the same model for jobs.
                                theSystem.ShutDown = false;
                                theSystem.Modlr = theCurrentApp.CurrentVersion.ModlrFile;
                                theSystem.LastCheckCheckSumstring = theCurrentApp.GetCurrentCheckSumstring();
                                // The job list is rebuilt from the application's view models. The
                                // two ticket jobs are kept only if the ticket class exists, and
                                // other jobs only if the model defines a view model of that name.
                                theSystem.ServerSideViewModels.Clear();


                                if (dbid == DatabaseIdentity.MainDatabase)
                                {
                                    ClassCountA0 = runningModelEs.TypeSystem.AllClasses.Count;
                                    ViewCountA0 = ViewModelDefinitionsInApplication.ViewModels(runningModelEs.GetType()).Count;
                                }

                                if (pmpoffbounds)
                                {
                                    switch (dbid)
                                    {
                                        case DatabaseIdentity.MainDatabase:
                                            PersistenceMapperProvider.ReleaseInstance<A0_PMP>();
                                            break;
                                    }
                                }

                                StringBuilder builder = new StringBuilder();
                                IClass theSysAsyncTicketClass = runningModelEs.GetTheSysAsyncTicketClassIfItExists(builder);
                                bool haveSysAsyncTicketChecker = false;
                                bool haveSysAsyncTicketCheckerTicketDelete = false;
                                foreach (ServerSideViewModel ssvm in theCurrentApp.ServerSideViewModel)
                                {
                                    if (theSysAsyncTicketClass != null && ssvm.Name == "SysAsyncTicket_AutoChecker")
                                    {
                                        haveSysAsyncTicketChecker = true;
                                        theSystem.ServerSideViewModels.Add(ssvm);
                                    }
                                    else if (theSysAsyncTicketClass != null && ssvm.Name == "SysAsyncTicket_AutoCheckerTicketDelete")
                                    {
                                        haveSysAsyncTicketCheckerTicketDelete = true;
                                        theSystem.ServerSideViewModels.Add(ssvm);
                                    }
                                    else if (ViewModelDefinitionsInApplication.HasViewModel(ssvm.Name, runningModelEs.GetType()))
                                    {
                                        theSystem.ServerSideViewModels.Add(ssvm);
                                    }
                                }

                                // Creates the ticket checker when the model has a ticket class but
                                // no such job. Ordering uses whichever of Priority and ChangeTime
                                // exist. For example, with both present the OCL ends with
                                // "->orderby(at|at.priority,at.changetime)". %AVOIDRUNNING% stays
                                // in the stored OCL text as written.
                                if (!haveSysAsyncTicketChecker && theSysAsyncTicketClass != null)
                                {
                                    string queryextra = "";
                                    bool hasChangeTime = (theSysAsyncTicketClass as IFeaturedType).Properties.Find("ChangeTime", true) != null;
                                    bool hasPriority = (theSysAsyncTicketClass as IFeaturedType).Properties.Find("Priority", true) != null;
                                    if (hasPriority && hasChangeTime)
                                        queryextra = "->orderby(at|at.priority,at.changetime)";
                                    else if (hasPriority)
                                        queryextra = "->orderby(at|at.priority)";
                                    else if (hasChangeTime)
                                        queryextra = "->orderby(at|at.changetime)";
                                    builder.AppendLine("Creating the SS SysAsyncTicket_AutoChecker");
                                    theSystem.ServerSideViewModels.Add(new ServerSideViewModel(ecoSpaceAdmin)
                                    {
                                        Name = "SysAsyncTicket_AutoChecker",
                                        Interval = 3,
                                        ACApplication = theCurrentApp,
                                        MaxAnswers = 1,
                                        Blocking = false,
                                        Ocl = theSysAsyncTicketClass.Name + ".allinstances->select(a|(a.Done.isnull or (a.Done='1900-01-01')) and a.RootId.notnull and (a.RootId<>'') and (a.ExecuteEarliest.isnull or (a.ExecuteEarliest<vNow)) %AVOIDRUNNING% )"
                                            + queryextra,
                                        Variables = "vNow:DateTime",
                                        PreEAL = "vNow:=DateTime.Now"
                                    });
                                    // Saving makes the new job an admin object, so later rebuilds
                                    // find it by name and do not create it again.
                                    ecoSpaceAdmin.UpdateDatabase();
                                }

                                // Creates the cleanup job the same way: it runs every 60, takes up
                                // to 1000 tickets that are done and past their DeleteTime, and
                                // vNow is taken in UTC.
                                if (!haveSysAsyncTicketCheckerTicketDelete && theSysAsyncTicketClass != null)
                                {
                                    builder.AppendLine("Creating the SS SysAsyncTicket_AutoCheckerTicketDelete");
                                    theSystem.ServerSideViewModels.Add(new ServerSideViewModel(ecoSpaceAdmin)
                                        {
                                            Name = "SysAsyncTicket_AutoCheckerTicketDelete",
                                            Interval = 60,
                                            ACApplication = theCurrentApp,
                                            MaxAnswers = 1000,
                                            Blocking = false,
                                            Ocl = theSysAsyncTicketClass.Name + ".allinstances->select(a|a.Done.notnull and (a.Done>'1900-01-01') and (a.DeleteTime<vNow)  )",
                                            Variables = "vNow:DateTime",
                                            PreEAL = "vNow:=DateTime.UtcNow"
                                        });
                                    ecoSpaceAdmin.UpdateDatabase();
                                }

                                AppCompleteGenericCommon.Common.CentralLogging(builder.ToString());

                                // Tell all that we need new cookies...
                                if (runningModelEs.PersistenceMapper is MDriven.WebApi.Client.PersistenceMapperWEBAPIClient pmpapi && theCurrentApp.CurrentVersion!=null)
                                {
                                    // Reading CurrentSyncVersion forces contact with the web API
                                    // server. If that fails, the version is marked evolve-failed
                                    // and the application paused where their state machines allow,
                                    // and the reason is appended to the evolve log.
                                    bool printSignalAllIsWell = false;
                                    try
                                    {
                                        var forceinit = pmpapi.CurrentSyncVersion;
                                        printSignalAllIsWell = true;
                                    }
                                    catch (Exception e)
                                    {
                                        if (theCurrentApp.CurrentVersion.EvolveFailed_CanTrigger())
                                            theCurrentApp.CurrentVersion.EvolveFailed();
                                        if (theCurrentApp.PauseApp_CanTrigger())
                                            theCurrentApp.PauseApp();
                                        theCurrentApp.CurrentVersion.ServerDBCreateAndEvolveLog +=
                                           "\r\nVersion Stopped due to " + e.Message;
                                    }

                                    if (printSignalAllIsWell)
                                    {
                                        var realtimesvc = runningModelEs.GetEcoService<IRealtimeStateSubscriberService>();
                                        if (realtimesvc != null)
                                        {
                                            // Signalled only after the sync version was read
                                            // without error.
                                            realtimesvc.SignalAllIsWellLatestVersionId(0, true);
                                        }
                                    }
                                }

                            }
                            finally
                            {
                                RunningModelEcoSpaceBase.ReturnEcoSpace(runningModelEs);
                            }

                            // The restart time is stored on the system and also passed to the
                            // shared common code.
                            theSystem.LastReCreateFinished = DateTime.Now;
                            theSystem.ServerRestartedTime = DateTime.Now;
                            AppCompleteGenericCommon.Common.SetServerRestartedTime(theSystem.ServerRestartedTime);
                        }
                    }

                    // Reached only when no exception and no early return occurred. The final save
                    // persists changes made to admin objects during the lap.
                    theSystem.LastWatchFinished = DateTime.Now;
                    ecoSpaceAdmin.UpdateDatabase();
                }
                catch (Exception e)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("Exception in Watch " + progress, e);
                    haderrors = true;
                    hadModlrFileCRCerrors = e.Message.Contains("CRC error:");
                }
            }
        }

        /// <summary>
        /// Resolves late-bound pattern method calls for the running model. The shared HttpClient
        /// comes from the object's IOpenDocumentService. The first-priority handlers are tried
        /// first, then the ASP.NET Identity ones, and the first that handles the call supplies
        /// e.result. Without the service, the result is left unset.
        /// </summary>
        private static void PeriodicActionWatcherAndHealth_OnIExternalLateBoundServicePatternCheck(object sender, OnIExternalLateBoundServicePatternCheckArgs e)
        {
            RunningModelEcoSpaceBase es = sender as RunningModelEcoSpaceBase;
            IElement res = null;
            var os = e.theobject.ServiceProvider.GetEcoService<IOpenDocumentService>();
            if (os == null)
                return;
            var sharedClient = os.GetSharedHttpClient() as HttpClient;

            var info = new InfoToDecernIfWeNeedNewAccessToken();
            bool handled = PatternBasedMethodsPrio1.CheckAndHandleSupportedImports(es, sharedClient,
                e.classifier, e.theobject, e.method, e.variableList, out res, info);

            if (handled)
            {
                e.result = res;
                return;
            }

            handled = MDriven.ASPNETIdentity.PatternBasedMethodsPrio2.CheckAndHandleSupportedImports(es, sharedClient,
                e.classifier, e.theobject, e.method, e.variableList, out res);
            if (handled)
                e.result = res;
        }

        /// <summary>
        /// Posts a text-only JSON message to the configured evolve webhook without waiting for the
        /// reply. JsonConvert.ToString quotes and escapes the text, so the body is
        /// {"text":"&lt;server url&gt; &lt;server name&gt; &lt;message&gt;"}. Any error, including
        /// one from reading settings, is only logged.
        /// </summary>
        private static void CheckAndDoSlack(string message)
        {
            try
            {
                var gs = GetGlobalSettings(_ecoSpace);
                if (gs != null && !string.IsNullOrEmpty(gs.SlackWebHookUrlEvolve))
                {
                    WebClient svc = new WebClient();
                    svc.Headers["Content-Type"] = "application/json";
                    svc.Headers["Accept"] = "application/json";
                    string data = "{\"text\":" + Newtonsoft.Json.JsonConvert.ToString(AppCompleteGenericCommon.Common.GetMDrivenServerUrl() + " " + gs.NameOfServer + " " + message) + "}";// simplest form text-only
                    svc.UploadStringAsync(new Uri(gs.SlackWebHookUrlEvolve), data);
                }
            }
            catch (Exception e)
            {
                AppCompleteGenericCommon.Common.CentralLogging("problem with slack hook", e);
            }
        }

        /// <summary>
        /// Stops at the first deleted job. A single deletion is enough to rebuild the whole list.
        /// </summary>
        private static void CheckHealthOfServerSideViewModels(OneSystem theSystem, ref bool needToRecreate)
        {
            foreach (ServerSideViewModel ssvm in theSystem.ServerSideViewModels)
                if (ssvm.AsIObject().Deleted)
                {
                    needToRecreate = true;
                    return;
                }
        }

        /// <summary>
        /// Only the main database maps to a PMP here. For app-slot PMPs, needToRecreate is assigned
        /// from HasAppSettingsChanged, which replaces the value passed in. Recorded server
        /// exceptions are logged and then cleared, so each is reported once.
        /// </summary>
        private static void CheckHealthOfPMP(DatabaseIdentity databaseIdentity, ref bool needToRecreate)
        {
            Eco.Persistence.PersistenceMapperProvider pmp = null;
            switch (databaseIdentity)
            {
                case DatabaseIdentity.MainDatabase:
                    pmp = A0_PMP.Instance;
                    break;
            }
            if (pmp is CommonPMPBaseForAppSlots comPMP)
            {
                needToRecreate = comPMP.HasAppSettingsChanged();
            }

            if (pmp != null)
            {
                var pmpErrors = pmp.GetPSServerEncounteredExceptions;
                if (pmpErrors.Length > 0)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("PMP Errors in " + databaseIdentity.ToString());
                    // Call stacks are logged once per distinct type-and-message. For example,
                    // three identical errors give three summary lines but only one stack.
                    var seenExceptions = new HashSet<string>();
                    foreach(var e in pmpErrors)
                    {
                        AppCompleteGenericCommon.Common.CentralLogging(e.When.ToLongDateString() + " "
                            + e.ExceptionTypeAndMessage);
                        AppCompleteGenericCommon.Common.CentralLogging("PMP Error operation:" + e.Operation + " PMP Error caused by:" + e.IpThatCausedProblem);
                        if (!seenExceptions.Contains(e.ExceptionTypeAndMessage))
                        {
                            AppCompleteGenericCommon.Common.CentralLogging(e.ExceptionCallStack);
                            if (!string.IsNullOrEmpty(e.InnerExceptionTypeAndMessage))
                            {
                                AppCompleteGenericCommon.Common.CentralLogging("InnerException:" + e.InnerExceptionTypeAndMessage);
                                AppCompleteGenericCommon.Common.CentralLogging("InnerExceptionCallstack:" + e.InnerExceptionCallStack);
                            }
                            seenExceptions.Add(e.ExceptionTypeAndMessage);
                        }

                    }

                    if (needToRecreate)
                        AppCompleteGenericCommon.Common.CentralLogging("PMP Errors STOP, RECREATION Initiated " + databaseIdentity.ToString());
                    else
                        AppCompleteGenericCommon.Common.CentralLogging("PMP Errors No need to Re-Create " + databaseIdentity.ToString());

                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    AppCompleteGenericCommon.Common.CentralLogging("**************************");
                    pmp.ClearPSServerEncounteredExceptions();

                }

            }
        }

        /// <summary>
        /// Reports the admin space's build date as the version info.
        /// </summary>
        public static string GetLatestVersionInfo()
        {
            return AppCompleteAdminEcoSpace.BuildDate();
        }

        /// <summary>
        /// Set after the first evolve attempt made from a failed lap.
        /// </summary>
        static bool _triedToEvolveAdminDBIfThatMightBeTheProblem = false;

        /// <summary>
        /// Trims a log file once it exceeds 500,000 bytes by keeping only its last 250,000 bytes.
        /// For example, a 600,000-byte file keeps bytes 350,000 to 599,999. The caller's stream is
        /// replaced through the ref parameter with one open on the recreated file. The database log
        /// is trimmed too.
        /// </summary>
        internal static void TruncLogFile(string strFileName, ref System.IO.FileStream fs)
        {
            if (fs.Length > 500 * 1000) //take down to about 250kb
            {
                using (new PersistenceTiming("TruncLogFile"))
                {
                    byte[] filecontent = new byte[fs.Length];
                    // Read fills from the stream's current position. The tail copy below counts
                    // from the end of the buffer, so it relies on the whole file having been read.
                    fs.Read(filecontent, 0, (int)fs.Length);
                    fs.Close();
                    System.IO.FileStream fs2 = new System.IO.FileStream(strFileName, System.IO.FileMode.Create);
                    fs2.Write(filecontent, filecontent.Length - (250 * 1000), 250 * 1000);
                    fs2.Flush();
                    fs = fs2;
                    TruncDBLog();
                }

            }
        }

        /// <summary>
        /// Deletes LogRow objects created at or before now minus KeepLogForDays. For example, 7
        /// deletes everything older than a week. The query runs through OclPs with q as a constant,
        /// and the deletes are saved together. Errors are logged only.
        /// </summary>
        private static void TruncDBLog()
        {
            if (_ecoSpace != null)
                if (_ecoSpace.Active)
                {
                    try
                    {
                        var es = _ecoSpace;
                        GlobalSettings gs = GetGlobalSettings(es);
                        var varlist = _ecoSpace.VariableFactory.CreateVariableList();
                        varlist.AddConstant("q", DateTime.Now.AddDays(-1 * gs.KeepLogForDays));
                        var all = _ecoSpace.OclPs.Execute(null, "LogRow.Allinstances->select(a|a.createtime<=q)", varlist);
                        foreach (IObjectInstance io in all.ToArray())
                        {
                            io.Delete();
                        }
                        _ecoSpace.UpdateDatabase();


                    }
                    catch (Exception e)
                    {
                        AppCompleteGenericCommon.Common.CentralLogging(e);
                    }
                }
        }

        /// <summary>
        /// Returns the GlobalSettings singleton, or null if the result is not one. The finally
        /// saves pending admin changes whether or not evaluation succeeded.
        /// </summary>
        private static GlobalSettings GetGlobalSettings(AppCompleteAdminEcoSpace ecoSpace)
        {
            try
            {
                return ecoSpace.Ocl.Evaluate("GlobalSettings.oclSingleton()").AsObject as GlobalSettings;
            }
            finally
            {
                ecoSpace.UpdateDatabase();
            }
        }



        /// <summary>
        /// Builds an HTML status fragment: the overall lap times, then watch, database change and
        /// recreate times for each known database, then the remembered errors and URL history under
        /// separator lines.
        /// </summary>
        internal static string GetStatusString()
        {
            string result = "Latest Overall Watch loop started " + LastWatchStarted.ToLongTimeString() + " and finished " + LastWatchFinshed.ToLongTimeString() + "<br/>";

            lock (_systems)
            {
                DatabaseIdentity[] dbids = AppCompleteGenericCommon.Common.GetDBIdentitiesAsArray();
                foreach (DatabaseIdentity dbid in dbids)
                {
                    OneSystem theSystem;
                    if (_systems.TryGetValue(dbid, out theSystem))
                    {

                        result += "<br/>";
                        result += "LastWatch for " + dbid.ToString() + " started " + theSystem.LastWatchStarted.ToLongTimeString() + " and ended " + theSystem.LastWatchFinished.ToLongTimeString() + "<br/>";
                        result += "LastDBChange for " + dbid.ToString() + " started " + theSystem.LastDBChangeStarted.ToLongTimeString() + " and ended " + theSystem.LastDBChangeFinished.ToLongTimeString() + "<br/>";
                        result += "LastReCreate for " + dbid.ToString() + " started " + theSystem.LastReCreateStarted.ToLongTimeString() + " and ended " + theSystem.LastReCreateFinished.ToLongTimeString() + "<br/>";
                    }
                }

                result += "<br/>===SPECIALERRORTRACKING=========<br/>";

                foreach (string s in AppCompleteGenericCommon.Common.GetRememberdErros())
                {
                    result += "<br/>" + s;
                    result += "<br/>==============================<br/>";
                }

                result += "<br/>===SPECIALURLTRACKING=========<br/>";

                foreach (string s in AppCompleteGenericCommon.Common.GetUrlHistory())
                {
                    result += "<br/>" + s;
                    result += "<br/>==============================<br/>";
                }


            }
            return result;
        }

        /// <summary>
        /// Holds the systems lock while it drops each system's model and job list, clears the map
        /// and returns the admin space. It then waits up to 10 seconds for admin spaces busy on
        /// other threads and destructs the free ones. The next lap that does the evolve check
        /// borrows anew and recreates the systems.
        /// </summary>
        internal static void ShutdownAdminEcoSpace()
        {
            lock (_systems)
            {
                foreach (OneSystem theSystem in _systems.Values)
                {
                    theSystem.Modlr = null;
                    theSystem.ServerSideViewModels.Clear();
                }
                _systems.Clear();


                if (_ecoSpace != null)
                    AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(_ecoSpace);
                _ecoSpace = null;
                AppCompleteAdminEcoSpace.WaitForAllBusyFromOtherThreads(10 * 1000);
                AppCompleteAdminEcoSpace.DestructAllFree();
                AppCompleteGenericCommon.Common.CentralLogging("Shutdown all Admin ES");
            }

        }
    }
}
