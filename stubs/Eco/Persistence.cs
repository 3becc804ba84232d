// Stand-in for the framework's persistence layer (Eco.Persistence): persistence mapper providers, the ADO
// mappers per database engine, sync handler, timing and the persistence-server events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Eco.DataRepresentation;
using Eco.Persistence.Configuration;
using Eco.Persistence.Connection;
using Eco.Persistence.ORMapping;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.Persistence
{
    public interface IPersistenceMapper
    {
        void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result);
    }

    public class UpdatePrecondition { }
    public class SyncVersion { public int Version { get; set; } }
    public class UpdateResult { }
    public class DefaultCleanPsConfig { public DefaultCleanPsConfig(bool clean) { Clean = clean; } public bool Clean { get; } }

    public class PersistenceMapperProvider : System.ComponentModel.Component
    {
        private static readonly Dictionary<Type, PersistenceMapperProvider> _instances = new Dictionary<Type, PersistenceMapperProvider>();

        public static T GetInstance<T>() where T : PersistenceMapperProvider => (T)GetInstance(typeof(T));

        public static PersistenceMapperProvider GetInstance(Type t)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(t, out var res))
                {
                    res = (PersistenceMapperProvider)Activator.CreateInstance(t);
                    _instances[t] = res;
                }
                return res;
            }
        }

        public static void ReleaseInstance<T>() where T : PersistenceMapperProvider
        {
            PersistenceMapperProvider res;
            lock (_instances)
            {
                if (!_instances.Remove(typeof(T), out res)) return;
            }
            res.Dispose();
        }

        public IPersistenceMapper PersistenceMapper { get; set; }
        public Type EcoSpaceType { get; set; }
        public string EcoSpaceTypeName { get; set; }

        public ITypeSystemService GetTypeSystemService(bool ensureFresh)
        {
            var t = EcoSpaceType ?? Eco.Support.TypeSupport.ResolveEcoSpaceType(EcoSpaceTypeName);
            return Eco.Handles.EcoSpace.GetTypeSystemServiceFor(t);
        }

        /// <summary>An adapter on the provider's database mapper, with its runtime mapping made for the type system.</summary>
        public virtual IPersistenceMapper GetPersistenceMapper(ITypeSystemService typeSystemService)
        {
            if (!(PersistenceMapper is PersistenceMapperDb db)) return PersistenceMapper;
            if (typeSystemService?.TypeSystem != null) db.EffectiveRunTimeMappingProvider?.Build(typeSystemService.TypeSystem, db.SqlDatabaseConfig);
            return new PersistenceMapperDb.PersistenceMapperAdapter(db);
        }
        public void ReturnPersistenceMapper(IPersistenceMapper mapper) { }

        private readonly List<PSServerException> _psServerExceptions = new List<PSServerException>();

        /// <summary>The exceptions that requests to the provider's persistence server ran into, since they were last cleared.</summary>
        public PSServerException[] GetPSServerEncounteredExceptions
        {
            get { lock (_psServerExceptions) return _psServerExceptions.ToArray(); }
        }

        public void ClearPSServerEncounteredExceptions()
        {
            lock (_psServerExceptions) _psServerExceptions.Clear();
        }

        internal void AddPSServerException(string operation, string ip, Exception e)
        {
            var ex = new PSServerException
            {
                When = DateTime.Now,
                Operation = operation,
                IpThatCausedProblem = ip,
                ExceptionTypeAndMessage = e.GetType().Name + ": " + e.Message,
                ExceptionCallStack = e.StackTrace,
                InnerExceptionTypeAndMessage = e.InnerException == null ? null : e.InnerException.GetType().Name + ": " + e.InnerException.Message,
                InnerExceptionCallStack = e.InnerException?.StackTrace
            };
            lock (_psServerExceptions) _psServerExceptions.Add(ex);
        }
    }

    public class PSServerException
    {
        public DateTime When { get; set; }
        public string ExceptionTypeAndMessage { get; set; }
        public string Operation { get; set; }
        public string IpThatCausedProblem { get; set; }
        public string ExceptionCallStack { get; set; }
        public string InnerExceptionTypeAndMessage { get; set; }
        public string InnerExceptionCallStack { get; set; }
    }

    public class PersistenceMapperDb : System.ComponentModel.Component, IPersistenceMapper
    {
        public SqlDatabaseConfig SqlDatabaseConfig { get; } = new SqlDatabaseConfig();
        public object RunTimeMappingProvider { get; set; }
        public object NewMappingProvider { get; set; }
        public DefaultORMappingBuilder EffectiveRunTimeMappingProvider => RunTimeMappingProvider as DefaultORMappingBuilder;
        public DefaultORMappingBuilder EffectiveNewMappingProvider => NewMappingProvider as DefaultORMappingBuilder;
        public DefaultORMappingBuilder EffectiveOldMappingProvider => RunTimeMappingProvider as DefaultORMappingBuilder;

        /// <summary>Writes a block of changes with the keys it names, in a transaction of its own.</summary>
        public virtual void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            var db = AsAdo2.GetDatabaseConnection(true);
            try
            {
                db.StartTransaction();
                Update(db, datablock, out translationList, out version, out syncVersion, out result);
                db.Commit();
            }
            catch
            {
                db.RollBack();
                throw;
            }
            finally { AsAdo2.ReturnDatabaseConnection(db); }
        }

        private void Update(IDatabase db, Datablock datablock, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            ObjectStore.ApplyBlock(AsAdo2, db, datablock);
            translationList = new IdTranslationList();
            version = 0;
            syncVersion = new SyncVersion();
            result = new UpdateResult();
        }

        public void CreateDatabaseSchema(ITypeSystemService typeSystemService, DefaultCleanPsConfig config)
            => ObjectStore.CreateSchema(AsAdo2, typeSystemService.TypeSystem, config?.Clean ?? false);

        private PersistenceMapperAdo2 AsAdo2 => this as PersistenceMapperAdo2 ?? throw new NotSupportedException(GetType().Name + " has no database");

        /// <summary>Loads every object of the space's persistent classes.</summary>
        internal void Fetch(Eco.Handles.DefaultEcoSpace space) => ObjectStore.Fetch(AsAdo2, space);

        /// <summary>Writes the new, changed and deleted objects in one transaction.</summary>
        internal void Save(Eco.Handles.DefaultEcoSpace space, List<Eco.ObjectImplementation.EcoObject> objects) => ObjectStore.Save(AsAdo2, space, objects);

        internal void AssignKey(Eco.Handles.DefaultEcoSpace space, Eco.ObjectImplementation.EcoObject obj) => ObjectStore.AssignKeys(AsAdo2, new[] { obj });

        /// <summary>The mapper as its provider hands it out. An update made while a connection of it is out
        /// runs on that connection, in the transaction that the connection may have started.</summary>
        public class PersistenceMapperAdapter : IPersistenceMapper
        {
            private IDatabase _retrieved;
            public PersistenceMapperAdapter(PersistenceMapperDb persistenceMapperDb) { PersistenceMapperDb = persistenceMapperDb; }
            public PersistenceMapperDb PersistenceMapperDb { get; }
            public IDatabase RetrieveDatabaseConnection() => _retrieved = ((PersistenceMapperAdo2)PersistenceMapperDb).GetDatabaseConnection(true);

            public void ReturnDatabaseConnection(IDatabase db)
            {
                if (db == _retrieved) _retrieved = null;
                ((PersistenceMapperAdo2)PersistenceMapperDb).ReturnDatabaseConnection(db);
            }

            public void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
            {
                if (_retrieved != null)
                    PersistenceMapperDb.Update(_retrieved, datablock, out translationList, out version, out syncVersion, out result);
                else
                    PersistenceMapperDb.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
            }
        }
    }

    public class PersistenceMapperAdo2 : PersistenceMapperDb
    {
        public AbstractSyncHandler SyncHandler { get; set; }
        public DbConnection Connection { get; set; }
        public int CommandTimeout { get; set; }
        public int MaxOpenConnections { get; set; }
        public int MaxPoolConnections { get; set; }

        /// <summary>A database on a connection of its own, made like Connection.</summary>
        public IDatabase GetDatabaseConnection(bool open)
        {
            var cn = (DbConnection)Activator.CreateInstance(Connection.GetType());
            cn.ConnectionString = Connection.ConnectionString;
            var db = new Ado2IDatabaseImpl(cn) { CommandTimeout = CommandTimeout };
            if (open) db.Open();
            return db;
        }

        public void ReturnDatabaseConnection(IDatabase db) => (db as Ado2IDatabaseImpl)?.Dispose();

        /// <summary>An adapter on this mapper, with its runtime mapping made for the type system.</summary>
        public IPersistenceMapper GetPersistenceMapper(ITypeSystemService typeSystemService)
        {
            if (typeSystemService?.TypeSystem != null) EffectiveRunTimeMappingProvider?.Build(typeSystemService.TypeSystem, SqlDatabaseConfig);
            return new PersistenceMapperAdapter(this);
        }

        public void CloseConnections(bool force) { Connection?.Close(); }

        public Evolutor.IDbEvolutor GetEvolutor(ITypeSystemService typeSystemService) => new Evolutor.TBoldDataBaseEvolutor(this, typeSystemService);

        /// <summary>Records the mapped tables of the type system in the tables table.</summary>
        public void SaveMappingInfo(ITypeSystemService typeSystemService) => ObjectStore.SaveMappingInfo(this, typeSystemService.TypeSystem);

        /// <summary>Lists the columns that differ between the mapped fields and the database, either way.</summary>
        public void ColumnFieldConsistencyCheck(List<string> result, ITypeSystemService typeSystemService, bool verbose)
            => ObjectStore.Differences(this, typeSystemService.TypeSystem, result, true);

        /// <summary>Lists the tables and columns of the mapping that the database lacks.</summary>
        public void ValidateDataStructure(List<string> result, ITypeSystemService typeSystemService, bool verbose)
            => ObjectStore.Differences(this, typeSystemService.TypeSystem, result, false);

        protected override void Dispose(bool disposing)
        {
            if (disposing) Connection?.Dispose();
            base.Dispose(disposing);
        }
    }

    public class PersistenceMapperSqlServer : PersistenceMapperAdo2
    {
        public EcoCompatibilityMode CompatibilityMode { get; set; }
        public string ConnectionString { get; set; }
        public bool IsSQLCe { get; set; }
        public TimeSpan VersionGranularity { get; set; }
    }

    public class PersistenceMapperMySql : PersistenceMapperAdo2 { }
    public class PersistenceMapperVistaDB : PersistenceMapperAdo2 { }

    public class PersistenceMapperXml : PersistenceMapperDb
    {
        public string FileName { get; set; }
        public AbstractSyncHandler SyncHandler { get; set; }
    }

    public class AbstractSyncHandler { }

    /// <summary>Tells the server of each commit, and asks it for the commits a syncing client has not seen.</summary>
    public class SyncHandler : AbstractSyncHandler
    {
        public int HistoryLength { get; set; }
        public event EventHandler<OnSubmittedCommitBlockArgs> OnSubmittedCommitBlock;
        public event EventHandler<OnLoadPersistedCommitBlocksArgs> OnLoadPersistedCommitBlocks;

        /// <summary>The highest commit version handed back for a commit since the server started.</summary>
        internal int LatestVersion { get; private set; }

        internal void RaiseSubmitted(OnSubmittedCommitBlockArgs args)
        {
            OnSubmittedCommitBlock?.Invoke(this, args);
            LatestVersion = Math.Max(LatestVersion, args.ReturnedPersistedCommitBlockHighestId);
        }
        internal void RaiseLoadPersisted(OnLoadPersistedCommitBlocksArgs args) => OnLoadPersistedCommitBlocks?.Invoke(this, args);
    }

    public class OnSubmittedCommitBlockArgs : EventArgs
    {
        public object OperationsParams { get; set; }
        public string ModelCheckSum { get; set; }
        public CommitBlock CommitBlock { get; set; }
        public int ReturnedPersistedCommitBlockHighestId { get; set; }
    }

    public class OnLoadPersistedCommitBlocksArgs : EventArgs
    {
        public bool FillHole { get; set; }
        public int FillHoleStart { get; set; }
        public int FillHoleStop { get; set; }
        public int CurrentFromVersion { get; set; }
        public int CurrentTopVersion { get; set; }
        public SyncVersion RequestedFromVersion { get; set; }
        public List<CommitBlockWrapper> OutLoadedCommitBlocksFILLHOLE { get; set; }
        public List<CommitBlockWrapper> OutListOfLoadedCommitBlocksBEFORE { get; set; }
        public List<CommitBlockWrapper> OutListOfLoadedCommitBlocksAFTER { get; set; }
    }

    public class CommitBlock
    {
        public CommitBlock(Datablock changes, Datablock oldValues) { Changes = changes; OldValues = oldValues; }
        public Datablock Changes { get; }
        public Datablock OldValues { get; }
    }

    public class CommitBlockWrapper
    {
        public int Id { get; set; }
        public CommitBlock CommitBlock { get; set; }
    }

    public class TUpdateParameters
    {
        public List<IDatabase> Databases { get; } = new List<IDatabase>();
    }

    public class LocalTransactionManager { }

    public class DatabaseCollection : IEnumerable<IDatabase>
    {
        private readonly Dictionary<string, IDatabase> _dbs = new Dictionary<string, IDatabase>();
        public DatabaseCollection(LocalTransactionManager transactionManager) { }
        public void Add(IDatabase db, string name) { _dbs[name ?? ""] = db; }
        public IEnumerator<IDatabase> GetEnumerator() => _dbs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SystemPersistenceMapper
    {
        /// <summary>A class mapper for each class whose table keeps versions, with the columns of its start and stop times.</summary>
        public SystemPersistenceMapper(ITypeSystemService typeSystemService, DatabaseDefinition mapping, DatabaseCollection databases)
        {
            Mapping = mapping;
            ObjectPersistenceMappers = mapping.Classes.Where(c => c.MainAlias.StartTimeColumn != null)
                .Select(c => new ClassPersistenceMapper { MainAlias = c.MainAlias, StartTimeAlias = c.MainAlias, StopTimeAlias = c.MainAlias }).ToArray();
        }
        public DatabaseDefinition Mapping { get; }
        public ClassPersistenceMapper[] ObjectPersistenceMappers { get; }
    }

    public class ClassPersistenceMapper
    {
        public AliasDefinition StartTimeAlias { get; set; }
        public AliasDefinition StopTimeAlias { get; set; }
        public AliasDefinition MainAlias { get; set; }
    }

    public class TimingCallbackArgs : EventArgs
    {
        public TimingCallbackArgs(PersistenceTiming timing) { PersistenceTiming = timing; }
        public PersistenceTiming PersistenceTiming { get; }
    }

    /// <summary>Times a piece of work; raises TimingCreateCallback when made and TimingCallback when disposed.</summary>
    public class PersistenceTiming : IDisposable
    {
        public static event EventHandler<TimingCallbackArgs> TimingCreateCallback;
        public static event EventHandler<TimingCallbackArgs> TimingCallback;

        private readonly DateTime _start = DateTime.Now;
        private DateTime? _end;

        public PersistenceTiming(string name)
        {
            Name = name;
            TimingCreateCallback?.Invoke(this, new TimingCallbackArgs(this));
        }

        public string Name { get; set; }
        public int InputSize { get; set; }
        public int ResultSize { get; set; }
        public DateTime Start => _start;
        public TimeSpan DurationSoFar => (_end ?? DateTime.Now) - _start;

        public void Dispose()
        {
            if (_end != null) return;
            _end = DateTime.Now;
            TimingCallback?.Invoke(this, new TimingCallbackArgs(this));
        }
    }

    public class OnFetchViewModel_StartQueryCondition
    {
        public string StreamFetchIdGuid { get; set; }
        public string ViewModel { get; set; }
        public List<OclCondition.IExternalVariable> ExternalVariables { get; } = new List<OclCondition.IExternalVariable>();
        public int ExternalVariableCount => ExternalVariables.Count;
        public OclCondition.IExternalVariable GetExternalVariable(int index) => ExternalVariables[index];
    }

    public class OnFetchViewModel_StartQueryArgs : EventArgs
    {
        public OnFetchViewModel_StartQueryCondition Condition { get; set; }
        public IEcoTypeSystem TypeSystem { get; set; }
    }

    public class OnFetchViewModel_StreamFetchCondition
    {
        public string StreamFetchIdGuid { get; set; }
        public int CursorLastSeen { get; set; }
        public IEnumerable<ObjectId> FetchObjectsForIds { get; set; }
    }

    public class OnFetchViewModel_StreamFetchArgs : EventArgs
    {
        public OnFetchViewModel_StreamFetchCondition Condition { get; set; }
        public ObjectIdList ResultIds { get; set; } = new ObjectIdList();
        public Datablock ResultDatablock { get; set; }
    }

    public class OnRunServerSideViewModelFetchArgs : EventArgs
    {
        public string ServerSideViewModelName { get; set; }
    }

    public class OnHandleMDrivenCacheConditionArgs : EventArgs
    {
        public string DbId { get; set; }
        public SystemPersistenceMapper SystemPersistenceMapper { get; set; }
        public Eco.Ocl.Impl.MDrivenCacheCondition MDrivenCacheCondition { get; set; }
        public ObjectIdList ResultList { get; set; } = new ObjectIdList();
    }

    /// <summary>The persistence server's hooks, raised for the requests a web-API client sends.</summary>
    public static class TBoldPersistenceControllerDefault
    {
        public static event EventHandler<OnFetchViewModel_StartQueryArgs> OnFetchViewModel_StartQuery;
        public static event EventHandler<OnFetchViewModel_StreamFetchArgs> OnFetchViewModel_StreamFetchObjects;
        public static event EventHandler<OnFetchViewModel_StreamFetchArgs> OnFetchViewModel_StreamFetchIds;
        public static event EventHandler<OnRunServerSideViewModelFetchArgs> OnRunServerSideViewModel;
        public static event EventHandler<OnHandleMDrivenCacheConditionArgs> OnHandleMDrivenCacheCondition;

        internal static void RaiseStartQuery(OnFetchViewModel_StartQueryArgs e) => OnFetchViewModel_StartQuery?.Invoke(null, e);
        internal static void RaiseStreamFetchIds(OnFetchViewModel_StreamFetchArgs e) => OnFetchViewModel_StreamFetchIds?.Invoke(null, e);
        internal static void RaiseStreamFetchObjects(OnFetchViewModel_StreamFetchArgs e) => OnFetchViewModel_StreamFetchObjects?.Invoke(null, e);
        internal static void RaiseRunServerSideViewModel(OnRunServerSideViewModelFetchArgs e) => OnRunServerSideViewModel?.Invoke(null, e);
        internal static void RaiseHandleMDrivenCacheCondition(OnHandleMDrivenCacheConditionArgs e) => OnHandleMDrivenCacheCondition?.Invoke(null, e);
    }
}

namespace Eco.Persistence.OclCondition
{
    public interface IExternalVariable
    {
        string Name { get; }
        object Value { get; }
    }
}

namespace Eco.Persistence.Evolutor
{
    public interface IDbEvolutor
    {
        void CalculateScript();
        string[] GenerateDbScript();
        string[] GenerateMappingScript();
        string[] GenerateWarnings();
        string[] GenerateErrors();
        void ExecuteScript();
        string[] GenerateExecutedStatements();
    }

    /// <summary>Adds the tables and columns the mapping has and the database lacks.</summary>
    public class TBoldDataBaseEvolutor : IDbEvolutor
    {
        private readonly PersistenceMapperAdo2 _mapper;
        private readonly ITypeSystemService _typeSystemService;
        private List<string> _script = new List<string>();
        private readonly List<string> _executed = new List<string>();

        public TBoldDataBaseEvolutor(PersistenceMapperAdo2 mapper, ITypeSystemService typeSystemService) { _mapper = mapper; _typeSystemService = typeSystemService; }
        public bool UnSupervisedTryToRepair { get; set; }
        public void CalculateScript() => _script = ObjectStore.EvolveScript(_mapper, _typeSystemService.TypeSystem);
        public string[] GenerateDbScript() => _script.ToArray();
        public string[] GenerateMappingScript() => new string[0];
        public string[] GenerateWarnings() => new string[0];
        public string[] GenerateErrors() => new string[0];
        public void ExecuteScript()
        {
            ObjectStore.Execute(_mapper, _script);
            _executed.AddRange(_script);
        }
        public string[] GenerateExecutedStatements() => _executed.ToArray();
    }
}

namespace Eco.Persistence.Impl { internal static class NamespaceMarker { } }
