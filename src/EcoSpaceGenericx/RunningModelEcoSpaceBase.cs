using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using AppCompleteGeneric;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;
using MDriven.MDrivenServer;
using ModlrExtendedModelLayer;

namespace EcoSpaceGenericx
{
    public class OnNewModelIsUsedForFirstTimeArgs : EventArgs
    {
        public byte[] Modlrfile;
        public string DatabaseID { get; set; }
    }

    public class OnIExternalLateBoundServicePatternCheckArgs : EventArgs
    {
        public IObject theobject;
        public IClassifier classifier;
        public string method;
        public IModifiableVariableList variableList;
        public IElement result;
    }

    /// <summary>
    /// The object space of a running app model: built from the slot's model file and pooled by the
    /// checksum of the application's current model and settings.
    /// </summary>
    public class RunningModelEcoSpaceBase : DefaultEcoSpace, IEcoSpaceExecutableByTurnkey
    {
        private static readonly Dictionary<string, List<RunningModelEcoSpaceBase>> _free = new Dictionary<string, List<RunningModelEcoSpaceBase>>();
        private static readonly HashSet<string> _modelsUsed = new HashSet<string>();
        private static int _taken;
        private ITypeSystemService _typeSystemService;
        private string _checksum;

        public static event EventHandler<OnNewModelIsUsedForFirstTimeArgs> OnNewModelIsUsedForFirstTime;

        public event EventHandler<OnIExternalLateBoundServicePatternCheckArgs> OnIExternalLateBoundServicePatternCheck;

        public static int FreeEcoSpaceCount { get { lock (_free) return _free.Values.Sum(l => l.Count); } }
        public static int TakenEcoSpaceCount => _taken;

        public override ITypeSystemService TypeSystemService => _typeSystemService ?? base.TypeSystemService;

        /// <summary>The running model here carries no code dressing.</summary>
        public string CodeDressingInfo => "No code dressing";

        public static Type GetTypeFromDBId(DatabaseIdentity dbid) => dbid == DatabaseIdentity.A0 ? typeof(RunningModelEcoSpace_A0) : null;

        public static EcoModelLayerSpace_WithDiagrams GetModelLayerForACApplicationVersion(byte[] modlr, string tempDir, ServerMode serverMode)
            => new EcoModelLayerSpace_WithDiagrams(modlr);

        /// <summary>
        /// A new space of the slot's type on the model, persisted through the slot's provider. A model
        /// that gives no type system is reported in errLog with the flag set, and null is returned.
        /// </summary>
        public static RunningModelEcoSpaceBase PrototypeRunGetNewRunningModelEcoSpace_Typed(string checksum, EcoModelLayerSpace_WithDiagrams model, string tempDir,
            StringBuilder errLog, ref bool flag, string dbIdString)
        {
            try
            {
                var type = GetTypeFromDBId(AppCompleteGenericCommon.Common.GetDatabaseIdFromString(dbIdString)) ?? throw new Exception("No running model for slot " + dbIdString);
                var ts = EcoTypeSystem.FromModel(model);
                RunningTypeSystem.Register(ts, dbIdString);
                var es = (RunningModelEcoSpaceBase)Activator.CreateInstance(type);
                es._typeSystemService = new TypeSystemService(ts);
                es._checksum = checksum;
                es.RegisterEcoService(typeof(MDriven.Net.Http.IRealtimeStateSubscriberService),
                    new MDriven.Net.Http.RealtimeStateSubscriberService(() => AppCompleteGenericCommon.Common.GetMDrivenServerUrl() + "RealtimeStateHub", es));
                return es;
            }
            catch (Exception e)
            {
                errLog.AppendLine(e.Message);
                flag = true;
                return null;
            }
        }

        /// <summary>A free space of the model with this checksum, or a new one made from the model file; the checksum of an
        /// application with no version yet is empty, and its space has a model with no classes.</summary>
        public static RunningModelEcoSpaceBase Borrow(string checksum, Func<byte[]> getModlrFile, string unused, string dataDirectory)
        {
            RunningModelEcoSpaceBase es = null;
            lock (_free)
                if (_free.TryGetValue(checksum ?? "", out var list) && list.Count > 0)
                {
                    es = list[list.Count - 1];
                    list.RemoveAt(list.Count - 1);
                }
            if (es == null)
            {
                var modlr = string.IsNullOrEmpty(checksum) ? Encoding.UTF8.GetBytes("<Model />") : getModlrFile();
                var err = new StringBuilder();
                var failed = false;
                es = PrototypeRunGetNewRunningModelEcoSpace_Typed(checksum, GetModelLayerForACApplicationVersion(modlr, "", ServerMode.NONE), "", err, ref failed, "A0");
                if (failed) throw new Exception("The model could not be run: " + err);
                SetTypeSystemServiceFor(es.GetType(), es._typeSystemService);
                bool first;
                lock (_modelsUsed) first = _modelsUsed.Add(checksum ?? "");
                if (first) OnNewModelIsUsedForFirstTime?.Invoke(es, new OnNewModelIsUsedForFirstTimeArgs { Modlrfile = modlr, DatabaseID = "A0" });
            }
            System.Threading.Interlocked.Increment(ref _taken);
            return es;
        }

        /// <summary>Takes a space back; what it did not save is dropped, and it loads afresh when borrowed again.</summary>
        public static void ReturnEcoSpace(DefaultEcoSpace es)
        {
            if (!(es is RunningModelEcoSpaceBase r)) return;
            System.Threading.Interlocked.Decrement(ref _taken);
            r.Active = false;
            lock (_free)
            {
                if (!_free.TryGetValue(r._checksum ?? "", out var list)) _free[r._checksum ?? ""] = list = new List<RunningModelEcoSpaceBase>();
                list.Add(r);
            }
        }

        /// <summary>Lets a handler answer a model method the model cannot run itself.</summary>
        public IElement CallExternalLateBoundService(IObject theobject, IClassifier classifier, string method, IModifiableVariableList variableList)
        {
            var args = new OnIExternalLateBoundServicePatternCheckArgs { theobject = theobject, classifier = classifier, method = method, variableList = variableList };
            OnIExternalLateBoundServicePatternCheck?.Invoke(this, args);
            return args.result;
        }
    }

    /// <summary>The running model of app slot A0, stored through A0_PMP.</summary>
    public class RunningModelEcoSpace_A0 : RunningModelEcoSpaceBase
    {
        public RunningModelEcoSpace_A0() { PersistenceMapper = typeof(A0_PMP); }
    }

    public static class RunningTypeSystem
    {
        private static readonly ConditionalWeakTable<IEcoTypeSystem, string> _slots = new ConditionalWeakTable<IEcoTypeSystem, string>();

        public static void Register(IEcoTypeSystem typeSystem, string slot) => _slots.AddOrUpdate(typeSystem, slot);

        /// <summary>The slot name a running type system belongs to ("A0", ...); "" for another type system.</summary>
        public static string GetTypestringFromTypeSystem(IEcoTypeSystem typeSystem)
            => typeSystem != null && _slots.TryGetValue(typeSystem, out var slot) ? slot : "";
    }

    public static class RunningModelEcoSpaceExtensions
    {
        public static IClass GetTheSysAsyncTicketClassIfItExists(this DefaultEcoSpace es) => GetTheSysAsyncTicketClassIfItExists(es, null);

        public static IClass GetTheSysAsyncTicketClassIfItExists(this DefaultEcoSpace es, StringBuilder log)
        {
            var res = es.TypeSystem?.GetClassifierByName("SysAsyncTicket") as IClass;
            log?.AppendLine(res == null ? "The model has no SysAsyncTicket class" : "The model has a SysAsyncTicket class");
            return res;
        }
    }
}
