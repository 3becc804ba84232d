/*
 * Collects server logging and usage statistics in process-wide static state. Log requests from
 * Common.LoggingHook and from the Eco trace listener end in one private CentralLogging method,
 * which configures log4net on its first call and then writes error, info or debug lines. After
 * InitLogPath hooks the persistence timing callbacks, each timing is filed by name in a WorkInfo,
 * and each finished one is queued until PeriodiclyConsolidateTransactionCounts adds its sizes to
 * totals per transaction kind. At most every 15 minutes those totals are sent to the portal URL as
 * an XML query string, together with global settings values read once from the admin EcoSpace.
 */
using AppCompleteGenericCommon;
using Eco.Persistence;
using Eco.Services;
using log4net;
using System.Collections.Generic;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
using System.Diagnostics;

namespace AppCompleteGeneric.admin
{
    public class LogUsage
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This flag is set before the log4net setup runs, so the setup happens at most once, and a
        /// setup that throws is not tried again.
        /// </summary>
        static bool loginitdone = false;
        private static Guid _createGuid;
        private static DateTime _createTime;
        private static DateTime _latestUpdate;
        private static long _memUsage;
        private static int _systemCount;

        private static bool _assumeEventLogAccessToBetterIntegrateWithSCOM = true;

        /// <summary>
        /// Holds the paths of the file appenders found during log4net setup and is filled only by
        /// the first logging call.
        /// </summary>
        private static List<string> _theLogfilesOnTheServer = new List<string>();

        /// <summary>
        /// Holds timings that have ended but are not yet counted; consolidation swaps this list for
        /// an empty one under its lock.
        /// </summary>
        static List<PersistenceTiming> _unconsolidatedTransactions = new List<PersistenceTiming>();
        /// <summary>
        /// Running size totals keyed by transaction kind; they are never reset, so each report
        /// carries totals since the process started.
        /// </summary>
        static Dictionary<string, int> _consolidatedTransactions = new Dictionary<string, int>();
        static Dictionary<string, WorkInfo> _timings = new Dictionary<string, WorkInfo>();
        /// <summary>
        /// MinValue makes the first consolidation pass report at once; success, a network error, an
        /// unparsable reply or unchanged data all move it forward, which spaces reports 15 minutes
        /// apart.
        /// </summary>
        static DateTime _lastSuccessfullTransactionInfoCall = DateTime.MinValue;
        private static bool _currentlywaitingfortransinfo = false;
        /// <summary>
        /// Attribute string of the last report answered with valid XML; it starts as null, so the
        /// first report is always sent.
        /// </summary>
        private static string _lastsenttransinfo;

        /// <summary>
        /// A global settings guid equal to this value stops ReportTransactionInfo from sending
        /// anything, and EnsureGSValues keeps it in the database instead of replacing it.
        /// </summary>
        public const string _guidOfPortalMDrivenNet = "f9bae88c-b82c-4cc7-9049-95f21b1e028d";

        private static string _gsname;
        private static string _gsguid;

        /// <summary>
        /// Runs once, on first use of LogUsage, so hook logging and throwing trace failures only
        /// start after something touches this class.
        /// </summary>
        static LogUsage()
        {
            Common.LoggingHook += CentralLogging;
            Trace.Listeners.Add(new ThrowListener());
        }

        public static void UpdateDiagnostics(Guid createGuid, DateTime createTime, long memUsage, int systemCount)
        {
            _createGuid = createGuid;
            _createTime = createTime;
            _latestUpdate = DateTime.Now;
            _memUsage = memUsage;
            _systemCount = systemCount;
        }

        public static List<string> GetDiagnostics()
        {
            // Before UpdateDiagnostics has run, the create time is DateTime.MinValue, so the
            // reported uptime is a huge number of hours.
            var l = new List<string>();
            l.Add("***************** DIAG *************** ");
            l.Add("***************** DiagnoseInfo updated :" + _latestUpdate.ToLongTimeString());
            l.Add("***************** AppCreateGuid:" + _createGuid.ToString());
            l.Add("***************** AppCreateTime " + _createTime.ToLongTimeString() + " UpTime in Hours: " + (DateTime.Now - _createTime).TotalHours.ToString());
            l.Add("***************** MemoryUseage: " + _memUsage.ToString());
            l.Add("***************** SystemsInUse: " + _systemCount.ToString());
            l.Add("***************** A0 EcoSpaces Free/Taken " + EcoSpaceGenericx.RunningModelEcoSpaceBase.FreeEcoSpaceCount.ToString() + "/" + EcoSpaceGenericx.RunningModelEcoSpaceBase.TakenEcoSpaceCount.ToString());
            l.Add("***************** A1 EcoSpaces Free/Taken " + EcoSpaceGenericx.RunningModelEcoSpaceBase.FreeEcoSpaceCount.ToString() + "/" + EcoSpaceGenericx.RunningModelEcoSpaceBase.TakenEcoSpaceCount.ToString());
            l.Add("***************** A2 EcoSpaces Free/Taken " + EcoSpaceGenericx.RunningModelEcoSpaceBase.FreeEcoSpaceCount.ToString() + "/" + EcoSpaceGenericx.RunningModelEcoSpaceBase.TakenEcoSpaceCount.ToString());
            l.Add("***************** DIAG END *************** ");
            return l;
        }

        /// <summary>
        /// Exceptions that are not debug messages are written inside a PersistenceTiming named
        /// ExceptionLog; debug and plain messages go straight to the writer.
        /// </summary>
        public static void CentralLogging(object sender, LoggingEventArgs args)
        {
            if (args.Debug)
                CentralLogging(args.Message, args.E, args.Debug);
            else
            {
                if (args.E != null)
                {
                    using (new PersistenceTiming("ExceptionLog"))
                    {
                        CentralLogging(args.Message, args.E, args.Debug);
                    }
                }
                else
                    CentralLogging(args.Message, args.E, args.Debug);
            }
        }

        static void CentralLogging(string message, Exception e, bool debug)
        {
            if (!loginitdone)
            {
                loginitdone = true;
                //Setup trace to log4net
                Eco.Logging.EcoListener.Singleton.OnTraceLog -= Singleton_OnTraceLog;
                // Removing the handler before adding it keeps the Eco trace handler attached only
                // once.
                Eco.Logging.EcoListener.Singleton.OnTraceLog += Singleton_OnTraceLog;

                // The config file name is relative, so it is resolved against the current
                // directory, and it configures the entry assembly's repository.
                var repository = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly());

                log4net.Config.XmlConfigurator.Configure(
                    repository,
                    new FileInfo("AppCompleteGenericCore.config"));

                // Only root logger appenders are inspected; each file appender's path is
                // remembered and ActivateOptions is called so it applies its configured settings.
                foreach (var item in repository.Root.Appenders)
                {
                    if (item is log4net.Appender.FileAppender)
                    {
                        var fa = (log4net.Appender.FileAppender)item;
                        _theLogfilesOnTheServer.Add(fa.File);
                        fa.ActivateOptions();
                    }
                }
            }


            // An exception becomes one error entry holding the message, the OCL expression for an
            // EcoOclErrorException, and the demystified stack; an exception that was never thrown
            // has a null StackTrace and gets "Not available." instead.
            if (e != null)
            {
                string oclextra = "";
                if (e is Eco.Exceptions.EcoOclErrorException)
                {
                    oclextra = Environment.NewLine + (e as Eco.Exceptions.EcoOclErrorException).Expression;
                }
                string stack = "";
                if (e.StackTrace != null)
                    stack = e.ToStringDemystified();
                else
                    stack = "Not available.";


                log.Error(
                    $"EXCEPTION: {message}{Environment.NewLine}{oclextra}{Environment.NewLine}CALLSTACK:{Environment.NewLine}{stack}");
            }
            else
            {
                if (debug)
                    log.Debug(message);
                else
                    log.Info(message);
            }

        }

        /// <summary>
        /// Eco trace events are logged as debug lines made of the category, a space and the
        /// message.
        /// </summary>
        static void Singleton_OnTraceLog(object sender, Eco.Logging.TraceEventArgs e)
        {
            CentralLogging(e.Category.ToString() + " " + e.Message, null, true);
        }



        /// <summary>
        /// Stores the log path in the log4net global context and hooks the timing callbacks;
        /// removing each handler first keeps a second call from counting timings twice.
        /// </summary>
        public static void InitLogPath(string logFilePath)
        {
            GlobalContext.Properties["LogFilePath"] = logFilePath;
            PersistenceTiming.TimingCreateCallback -= PersistenceTiming_TimingCallbackStart;
            PersistenceTiming.TimingCreateCallback += PersistenceTiming_TimingCallbackStart;
            PersistenceTiming.TimingCallback -= PersistenceTiming_TimingCallback;
            PersistenceTiming.TimingCallback += PersistenceTiming_TimingCallback;
        }


        /// <summary>
        /// Returns the live list, not a copy; it stays empty until the first log call has run the
        /// setup.
        /// </summary>
        public static List<string> GettheLogfilesOnTheServer()
        {
            return _theLogfilesOnTheServer;
        }


        public static Dictionary<string, WorkInfo> Timings
        {
            get
            {
                return _timings;
            }
        }

        private static void PersistenceTiming_TimingCallbackStart(object sender, TimingCallbackArgs e)
        {
            PersistenceTiming_TimingCallback_Common(sender, e, true);
        }

        private static void PersistenceTiming_TimingCallback(object sender, TimingCallbackArgs e)
        {
            PersistenceTiming_TimingCallback_Common(sender, e, false);
        }

        /// <summary>
        /// A start only opens an ongoing entry in its WorkInfo; an end closes that entry and queues
        /// the timing for consolidation. Locks are always taken in the order _timings, then
        /// _unconsolidatedTransactions.
        /// </summary>
        private static void PersistenceTiming_TimingCallback_Common(object sender, TimingCallbackArgs e, bool isStart)
        {
            lock (_timings)
            {
                WorkInfo val;
                if (!_timings.TryGetValue(e.PersistenceTiming.Name, out val))
                {
                    val = new WorkInfo();
                    _timings.Add(e.PersistenceTiming.Name, val);
                }
                val.Add(e.PersistenceTiming, isStart);

                // A transaction is counted once, when it ends and its sizes are known.
                if (!isStart)
                    lock (_unconsolidatedTransactions)
                    {
                        _unconsolidatedTransactions.Add(e.PersistenceTiming);
                    }
            }
        }

        public static void PeriodiclyConsolidateTransactionCounts(int classcountA0, int viewcountA0)
        {
            List<PersistenceTiming> pending;
            // Swapping in a fresh list under the lock lets callbacks keep queuing while the old
            // list is counted without holding the lock.
            lock (_unconsolidatedTransactions)
            {
                pending = _unconsolidatedTransactions;
                _unconsolidatedTransactions = new List<PersistenceTiming>();
            }
            // The suffixes do not overlap, so a timing counts toward at most one kind:
            // Orders_Update with InputSize 40 adds 40 to Update, while Orders_Save adds nothing.
            foreach (var pt in pending)
            {
                if (pt.Name.EndsWith("_Fetch"))
                    AddTransactions(pt, "Fetch");
                if (pt.Name.EndsWith("_FetchDatablockWithCondition"))
                    AddTransactions(pt, "FetchDatablockWithCondition");
                if (pt.Name.EndsWith("_FetchIDListWithCondition"))
                    AddTransactions(pt, "FetchIDListWithCondition");
                if (pt.Name.EndsWith("_GetChangesSince"))
                    AddTransactions(pt, "GetChangesSince");
                if (pt.Name.EndsWith("_Update"))
                    AddTransactions(pt, "Update");
            }
            pending.Clear();

            if (DateTime.Now - _lastSuccessfullTransactionInfoCall > TimeSpan.FromMinutes(15))
            {
                ReportTransactionInfo(classcountA0, viewcountA0);
            }
        }

        private static void ReportTransactionInfo(int classcountA0, int viewcountA0)
        {
            // Skips while a request is still in flight; the completion handler clears the flag.
            if (_currentlywaitingfortransinfo)
                return;
            
            // With the special guid nothing is sent, but the timestamp moves, so the next check
            // waits another 15 minutes.
            if (GetGlobalSettingsGuid() == LogUsage._guidOfPortalMDrivenNet)
            {
                _lastSuccessfullTransactionInfoCall = DateTime.Now;
            }
            else
            {
                WebClient wc = new WebClient();
                // transinfo holds only counts and settings, with no timestamps, so it can be
                // compared with the last accepted report.
                string transinfo = GetTransactionsInfo() +
                    GetAttrib("classcountA0", classcountA0.ToString()) +
                    GetAttrib("viewcountA0", viewcountA0.ToString()) +
                    GetAttrib("url", Common.GetMDrivenServerUrl()) +
                    GetAttrib("version", "7.2.0.16763") +
                    GetAttrib("GSGuid", GetGlobalSettingsGuid()) +
                    GetAttrib("GSName", GetGlobalSettingsServerName()) +
                    GetAttrib("user", Environment.UserDomainName + "/" + Environment.UserName);

                // Every outcome clears the waiting flag, but a cancelled request leaves the
                // timestamp unchanged, so the next consolidation pass tries again.
                wc.DownloadStringCompleted += new DownloadStringCompletedEventHandler((o, args) =>
                    {
                        _currentlywaitingfortransinfo = false;

                        //Dont raise error here, just continue

                        if (args.Error == null && !args.Cancelled)
                        {
                            try
                            {
                                string result = args.Result;
                                // A reply that begins and ends with a double quote is unwrapped;
                                // for example, the 7-character quoted "<ok/>" becomes the
                                // 5-character <ok/>.
                                if (result.Length > 2 && result[0] == '"' && result[result.Length - 1] == '"')
                                    result = result.Substring(1, result.Length - 2);

                                // Only a reply that parses as XML records transinfo as sent; an
                                // unparsable reply still moves the timestamp, so the same data
                                // goes out again after 15 minutes.
                                XDocument.Parse(result);
                                _lastSuccessfullTransactionInfoCall = DateTime.Now;
                                _lastsenttransinfo = transinfo;
                            }
                            catch
                            {
                                _lastSuccessfullTransactionInfoCall = DateTime.Now;
                            }
                        }
                        else if (args.Error != null)
                        {
                            // Network errors are logged and, like a success, delay the next
                            // attempt by 15 minutes.
                            Common.CentralLogging("TransactionInfo No success, maybe behind firewall:" + args.Error.Message);
                            _lastSuccessfullTransactionInfoCall = DateTime.Now;
                        }
                    });
                // All data travels as one XML element in the query string, for example <root
                // Fetch='15' ... starttime='...' />, with both times in UTC as yyMMddHHmmss.
                var url = Common.GetPortalUrl() + "api/CheckTransactions?xml=<root " + transinfo + GetAttrib("datetime", DateTime.UtcNow.ToString("yyMMddHHmmss")) + GetAttrib("starttime", _starttime.ToString("yyMMddHHmmss")) + "/>";

                // Unchanged data is not resent; only the timestamp is moved.
                if (transinfo != _lastsenttransinfo)
                {
                    _currentlywaitingfortransinfo = true;
                    Common.CentralLogging("TransactionInfo " + url);
                    wc.DownloadStringAsync(new Uri(url));
                }
                else
                    _lastSuccessfullTransactionInfoCall = DateTime.Now;
            }
        }


        static string GetGlobalSettingsServerName()
        {
            EnsureGSValues();
            return _gsname;
        }

        /// <summary>
        /// The borrowed EcoSpace is returned in finally, so it goes back even when Guid.Parse
        /// throws on a malformed string, in which case nothing is saved or cached.
        /// </summary>
        public static void SetNewGSGuid(string gsguid)
        {
            AppCompleteAdminEcoSpace es = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                es.Active = true;
                var gs = EcoServiceHelper.GetOclService(es).Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>();
                gs.Guid = Guid.Parse(gsguid);
                es.UpdateDatabase();
                _gsguid = gs.Guid.ToString();
                CommonServer.ReCreateUniqueIdFile(_gsguid);

            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
        }

        /// <summary>
        /// This flag is set only after all values are read, so a call that throws leaves it false
        /// and the next call reads the database again.
        /// </summary>
        static bool _gsValuesInitiated = false;
        static void EnsureGSValues()
        {
            if (_gsValuesInitiated)
                return;
            AppCompleteAdminEcoSpace es = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                es.Active = true;
                var gs = EcoServiceHelper.GetOclService(es).Evaluate("GlobalSettings.oclSingleton").GetValue<GlobalSettings>();
                _gsname = gs.NameOfServer;

                var shouldBeGuid = CommonServer.EnsureUniqueIdFile();
                // The stored guid is kept when it equals the special constant or already matches
                // the unique-id file; otherwise the file's value replaces it and is saved.
                if (_guidOfPortalMDrivenNet != gs.Guid.ToString() && gs.Guid.ToString() != shouldBeGuid)
                {
                    gs.Guid = Guid.Parse(shouldBeGuid);
                    es.UpdateDatabase();
                }
                _gsguid = gs.Guid.ToString();
                _gsValuesInitiated = true;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
        }


        static string GetGlobalSettingsGuid()
        {
            EnsureGSValues();
            return _gsguid;
        }

        /// <summary>
        /// For example, GetAttrib("url", "x") returns url='x' followed by one space.
        /// </summary>
        private static string GetAttrib(string name, string value)
        {
            return name + "='" + value + "' ";
        }

        private static string GetTransactionsInfo()
        {
            var ret = "";
            DoOneTransactionInfo("Fetch", ref ret);
            DoOneTransactionInfo("FetchDatablockWithCondition", ref ret);
            DoOneTransactionInfo("FetchIDListWithCondition", ref ret);
            DoOneTransactionInfo("GetChangesSince", ref ret);
            DoOneTransactionInfo("Update", ref ret);
            return ret;
        }

        /// <summary>
        /// A kind with nothing counted yet appears as 0, so all five kinds are in every report, for
        /// example Fetch='0'.
        /// </summary>
        private static void DoOneTransactionInfo(string identifier, ref string s)
        {
            int count;
            lock (_consolidatedTransactions)
            {
                if (!_consolidatedTransactions.TryGetValue(identifier, out count))
                {
                    count = 0;
                }
            }
            s += identifier + "='" + count.ToString() + "' ";
        }

        static DateTime _starttime = DateTime.UtcNow;
        /// <summary>
        /// Update accumulates InputSize and every other kind accumulates ResultSize, so totals are
        /// sizes rather than call counts; Fetch timings with result sizes 10 and 5 make Fetch 15.
        /// </summary>
        private static void AddTransactions(PersistenceTiming pt, string name)
        {
            lock (_consolidatedTransactions)
            {
                if (!_consolidatedTransactions.ContainsKey(name))
                {
                    _consolidatedTransactions.Add(name, 0);
                }
                if (name == "Update")
                    _consolidatedTransactions[name] += pt.InputSize;
                else
                    _consolidatedTransactions[name] += pt.ResultSize;


            }
        }


    }
}
