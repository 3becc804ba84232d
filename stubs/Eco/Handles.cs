// Stand-in for the framework's object space (Eco.Handles): an EcoSpace holds its objects in memory, loads
// them through its persistence mapper when made Active, and writes new, changed and deleted objects on
// UpdateDatabase. It hands out the OCL, EAL, variable, extent, external id and persistence services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.ObjectImplementation;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Handles
{
    public class EcoSpace : IEcoServiceProvider, IDisposable
    {
        private static readonly List<Type> _registeredTypes = new List<Type>();
        private static readonly Dictionary<Type, ITypeSystemService> _typeSystems = new Dictionary<Type, ITypeSystemService>();

        public static void RegisterEcoSpaceType(Type ecoSpaceType)
        {
            lock (_registeredTypes)
                if (!_registeredTypes.Contains(ecoSpaceType)) _registeredTypes.Add(ecoSpaceType);
        }

        /// <summary>
        /// The type system of a space type: the one set for it, else its model classes, the EcoObject
        /// subclasses in the space type's namespace.
        /// </summary>
        public static ITypeSystemService GetTypeSystemServiceFor(Type ecoSpaceType)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(ecoSpaceType.TypeHandle);
            lock (_typeSystems)
            {
                if (!_typeSystems.TryGetValue(ecoSpaceType, out var res))
                {
                    var types = ecoSpaceType.Assembly.GetTypes().Where(t => t.Namespace == ecoSpaceType.Namespace);
                    res = new TypeSystemService(EcoTypeSystem.FromTypes(types));
                    _typeSystems[ecoSpaceType] = res;
                }
                return res;
            }
        }

        public static void SetTypeSystemServiceFor(Type ecoSpaceType, ITypeSystemService typeSystemService)
        {
            lock (_typeSystems) _typeSystems[ecoSpaceType] = typeSystemService;
        }

        protected readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public virtual ITypeSystemService TypeSystemService => GetTypeSystemServiceFor(GetType());
        public IEcoTypeSystem TypeSystem => TypeSystemService?.TypeSystem;

        public T GetEcoService<T>() where T : class => GetEcoService(typeof(T)) as T;

        public virtual object GetEcoService(Type serviceType)
        {
            if (serviceType == typeof(ITypeSystemService)) return TypeSystemService;
            lock (Services)
                return Services.TryGetValue(serviceType, out var s) ? s : null;
        }

        public void RegisterEcoService(Type serviceType, object service)
        {
            lock (Services) Services[serviceType] = service;
        }

        public virtual void Dispose() { }
    }

    public class DefaultEcoSpace : EcoSpace
    {
        private bool _active;
        private readonly List<EcoObject> _objects = new List<EcoObject>();
        private readonly HashSet<EcoObject> _new = new HashSet<EcoObject>();
        private readonly List<EcoObject> _deleted = new List<EcoObject>();
        private readonly Dictionary<EcoObject, object[]> _snapshots = new Dictionary<EcoObject, object[]>();
        internal bool Loading;
        private readonly object _loadLock = new object();
        private readonly Eco.Framework.Impl.SpaceCache _cache;

        /// <summary>Tells the space's cache that a viewmodel read the object, or each object of a list.</summary>
        internal void Touch(object value)
        {
            if (value is EcoObject o) _cache.Touch(o);
            else if (value is IEnumerable list && !(value is string))
                foreach (var item in list.OfType<EcoObject>()) _cache.Touch(item);
        }

        private static readonly List<WeakReference<DefaultEcoSpace>> _spaces = new List<WeakReference<DefaultEcoSpace>>();

        public DefaultEcoSpace()
        {
            var services = new EcoSpaceServices(this);
            foreach (var i in typeof(EcoSpaceServices).GetInterfaces())
                RegisterEcoService(i, services);
            RegisterEcoService(typeof(Eco.Framework.ICacheContentService), _cache = new Eco.Framework.Impl.SpaceCache(this));
            lock (_spaces)
            {
                _spaces.RemoveAll(w => !w.TryGetTarget(out _));
                _spaces.Add(new WeakReference<DefaultEcoSpace>(this));
            }
        }

        private string StoreKey => EffectiveMapper is PersistenceMapperAdo2 m ? m.Connection?.ConnectionString + "|" + m.SqlDatabaseConfig.MultiTenantPrefix : null;

        /// <summary>
        /// Hands what this space saved to the other active spaces on the same database and model, as the
        /// framework's sync does: new and changed objects are brought in, deleted ones taken out, except
        /// objects a space has changed itself and not saved.
        /// </summary>
        internal void SyncToOtherSpaces(List<EcoObject> saved)
        {
            var key = StoreKey;
            if (key == null) return;
            List<DefaultEcoSpace> others;
            lock (_spaces)
                others = _spaces.Select(w => w.TryGetTarget(out var s) ? s : null).Where(s => s != null && s != this && s._active).ToList();
            foreach (var other in others)
                if (other.StoreKey == key && !other.IsStale && other.TypeSystem?.CheckSum == TypeSystem?.CheckSum)
                    other.ApplyChangesFrom(saved);
        }

        private void ApplyChangesFrom(List<EcoObject> saved)
        {
            var ts = (EcoTypeSystem)TypeSystem;
            // A space that is loading takes the changes once it has loaded, so that no object is made twice.
            lock (_loadLock)
            lock (_objects)
            {
                var byKey = _objects.Where(o => o.EcoKey != null).GroupBy(o => o.EcoKey.Value).ToDictionary(g => g.Key, g => g.First());
                EcoObject Mine(EcoObject theirs) => theirs?.EcoKey != null && byKey.TryGetValue(theirs.EcoKey.Value, out var m) ? m : null;
                foreach (var o in saved.Where(o => !o.IsDeleted && Mine(o) == null))
                {
                    Loading = true;
                    try { byKey[o.EcoKey.Value] = CreateObject(ts.AllClasses[o.EcoClass.Name]); }
                    finally { Loading = false; }
                    byKey[o.EcoKey.Value].EcoKey = o.EcoKey;
                }
                foreach (var o in saved)
                {
                    var mine = Mine(o);
                    if (mine == null || (_snapshots.ContainsKey(mine) && IsDirty(mine))) continue;
                    if (o.IsDeleted)
                    {
                        mine.IsDeleted = true;
                        _objects.Remove(mine);
                        _snapshots.Remove(mine);
                        continue;
                    }
                    foreach (var f in mine.EcoClass.AllFeatures.Where(f => f.Persistent && !f.ReadOnly))
                    {
                        var theirs = (o.EcoClass.AllStructuralFeatures[f.Name] as EcoFeature)?.GetValue(o);
                        if (f is EcoAssociationEnd && theirs is IList list && f.GetValue(mine) is IList own)
                        {
                            own.Clear();
                            foreach (EcoObject t in list) if (Mine(t) is EcoObject m) own.Add(m);
                        }
                        else f.SetValue(mine, theirs is EcoObject eo ? Mine(eo) : theirs);
                    }
                    _snapshots[mine] = ReadPersistentValues(mine);
                }
            }
        }

        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                if (value) Load();
                else Clear();
            }
        }

        public bool AllowDeactivateDirty { get; set; }

        /// <summary>A persistence mapper, or a persistence mapper provider whose mapper is used.</summary>
        public object PersistenceMapper { get; set; }

        public IOclService Ocl => GetEcoService<IOclService>();
        public IOclPsService OclPs => GetEcoService<IOclPsService>();
        public IActionLanguageService ActionLanguage => GetEcoService<IActionLanguageService>();
        public IVariableFactoryService VariableFactory => GetEcoService<IVariableFactoryService>();
        public IExternalIdService ExternalIds => GetEcoService<IExternalIdService>();
        public IExtentService Extents => GetEcoService<IExtentService>();
        public IDirtyListService DirtyList => GetEcoService<IDirtyListService>();
        public IPersistenceService Persistence => GetEcoService<IPersistenceService>();
        public IObjectFactoryService ObjectFactory => GetEcoService<IObjectFactoryService>();

        public IPersistenceService GetPersistenceService() => Persistence;
        public IDirtyListService GetDirtyListService() => DirtyList;

        public void UpdateDatabase() => Persistence.UpdateDatabaseWithList(DirtyList.AllDirtyObjects());

        /// <summary>The mapper: the one set, or the mapper of the provider set (or of the provider type set).</summary>
        internal PersistenceMapperDb EffectiveMapper
        {
            get
            {
                var m = PersistenceMapper is Type t ? PersistenceMapperProvider.GetInstance(t) : PersistenceMapper;
                if (m is PersistenceMapperProvider p) m = p.PersistenceMapper;
                return m as PersistenceMapperDb ?? (m as PersistenceMapperDb.PersistenceMapperAdapter)?.PersistenceMapperDb;
            }
        }

        internal bool IsNew(EcoObject o) { lock (_objects) return _new.Contains(o); }
        internal object[] SnapshotOf(EcoObject o) { lock (_objects) return _snapshots.TryGetValue(o, out var s) ? s : null; }

        /// <summary>The version the last commit got in the commit history, when the server keeps one.</summary>
        public int LastCommitVersion { get; internal set; }

        internal void EnsureActive() { if (!_active) Active = true; }

        private string _loadedFrom;

        /// <summary>True when the space's objects were loaded from another database than its mapper now names.</summary>
        internal bool IsStale => _active && _loadedFrom != null && StoreKey != _loadedFrom;

        internal List<EcoObject> AllObjects
        {
            get
            {
                EnsureActive();
                if (IsStale) Reload();
                lock (_objects) return _objects.ToList();
            }
        }

        public virtual void AddNewObject(EcoObject obj)
        {
            lock (_objects)
            {
                _objects.Add(obj);
                if (!Loading) _new.Add(obj);
            }
        }

        public virtual void DeleteObject(EcoObject obj)
        {
            lock (_objects)
            {
                obj.IsDeleted = true;
                _objects.Remove(obj);
                if (!_new.Remove(obj)) _deleted.Add(obj);
            }
        }

        internal EcoObject CreateObject(IClass cls)
        {
            EnsureActive();
            var ec = (EcoClass)cls;
            if (ec.ObjectType != null && typeof(EcoObject).IsAssignableFrom(ec.ObjectType))
                return (EcoObject)Activator.CreateInstance(ec.ObjectType, this);
            return new GenericEcoObject(this, ec);
        }

        internal object[] ReadPersistentValues(EcoObject o)
            => o.EcoClass == null ? new object[0] : o.EcoClass.AllFeatures.Where(f => f.Persistent).Select(f => f.GetValue(o) is IList l ? l.Cast<object>().ToArray() : f.GetValue(o)).ToArray();

        internal void TakeSnapshot(EcoObject o) { lock (_objects) _snapshots[o] = ReadPersistentValues(o); }

        internal bool IsDirty(EcoObject o)
        {
            lock (_objects)
            {
                if (_new.Contains(o) || o.IsDeleted) return true;
                if (!_snapshots.TryGetValue(o, out var old)) return true;
                var now = ReadPersistentValues(o);
                for (int i = 0; i < now.Length; i++)
                {
                    if (!SameValue(now[i], old[i]))
                        return true;
                }
                return false;
            }
        }

        /// <summary>Whether a persistent value is the one in the snapshot: links by their objects, blobs by their bytes.</summary>
        internal static bool SameValue(object now, object old)
            => now is object[] a && old is object[] b ? a.SequenceEqual(b) : Equals(now, old) || now is byte[] x && old is byte[] y && x.SequenceEqual(y);

        internal List<EcoObject> DirtyObjects()
        {
            lock (_objects) return _objects.Where(IsDirty).Concat(_deleted).ToList();
        }

        /// <summary>Marks the objects as saved: new objects are no longer new, deleted ones are gone.</summary>
        internal void MarkSaved(IEnumerable<EcoObject> saved)
        {
            lock (_objects)
                foreach (var o in saved)
                {
                    _new.Remove(o);
                    if (o.IsDeleted) { _deleted.Remove(o); _snapshots.Remove(o); }
                    else TakeSnapshot(o);
                }
        }

        private void Load()
        {
            var mapper = EffectiveMapper;
            if (mapper == null) return;
            lock (_loadLock)
            {
                _loadedFrom = StoreKey;
                Loading = true;
                try { mapper.Fetch(this); }
                finally { Loading = false; }
                lock (_objects)
                    foreach (var o in _objects) _snapshots[o] = ReadPersistentValues(o);
            }
            OnActivated();
        }

        /// <summary>Called when the space has loaded its objects.</summary>
        protected virtual void OnActivated() { }

        private void Clear()
        {
            lock (_objects)
            {
                _objects.Clear(); _new.Clear(); _deleted.Clear(); _snapshots.Clear();
            }
            _cache?.Clear();
        }

        /// <summary>
        /// Reads the database again into the objects in memory, as a refresh does: objects keep their
        /// identity, what others saved is brought in, objects gone from the database are marked deleted,
        /// and objects changed here and not saved keep their changes. A space loaded from another
        /// database than its mapper now names is emptied and loaded anew.
        /// </summary>
        public void Reload()
        {
            if (!_active || _loadedFrom == null || IsStale)
            {
                Clear();
                if (_active) Load();
                return;
            }
            using var fresh = new ScratchSpace(this);
            fresh.Active = true;
            var loaded = fresh.AllObjects;
            var keys = new HashSet<int>(loaded.Select(o => o.EcoKey.Value));
            lock (_objects)
                foreach (var gone in _objects.Where(o => o.EcoKey != null && !_new.Contains(o) && !keys.Contains(o.EcoKey.Value)).ToList())
                {
                    gone.IsDeleted = true;
                    _objects.Remove(gone);
                    _snapshots.Remove(gone);
                }
            ApplyChangesFrom(loaded);
        }

        /// <summary>A space that only loads what the database holds now, with the type system and mapper of another.</summary>
        private class ScratchSpace : DefaultEcoSpace
        {
            private readonly DefaultEcoSpace _of;
            public ScratchSpace(DefaultEcoSpace of) { _of = of; PersistenceMapper = of.PersistenceMapper; }
            public override ITypeSystemService TypeSystemService => _of.TypeSystemService;
        }

        public override void Dispose()
        {
            Clear();
            _active = false;
        }
    }

    public static class DisplayQueue
    {
        public static bool DisplayQueueTurnedOn { get; set; } = true;
    }
}
