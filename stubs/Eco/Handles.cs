// Stand-in for the framework's object space (Eco.Handles): an EcoSpace holds its objects in memory, hands
// out its services and writes changes through its persistence mapper.
using System;
using System.Collections.Generic;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.Services;
using Eco.UmlRt;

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

        /// <summary>The type system of a space type, made once per type from a fresh instance.</summary>
        public static ITypeSystemService GetTypeSystemServiceFor(Type ecoSpaceType)
        {
            lock (_typeSystems)
            {
                if (!_typeSystems.TryGetValue(ecoSpaceType, out var res))
                {
                    using (var es = (EcoSpace)Activator.CreateInstance(ecoSpaceType))
                        res = es.TypeSystemService;
                    _typeSystems[ecoSpaceType] = res;
                }
                return res;
            }
        }

        protected readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public virtual ITypeSystemService TypeSystemService => GetEcoService<ITypeSystemService>();
        public IEcoTypeSystem TypeSystem => TypeSystemService?.TypeSystem;

        public T GetEcoService<T>() where T : class => GetEcoService(typeof(T)) as T;

        public virtual object GetEcoService(Type serviceType)
        {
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
        protected readonly List<Eco.ObjectImplementation.EcoObject> Objects = new List<Eco.ObjectImplementation.EcoObject>();
        protected readonly List<Eco.ObjectImplementation.EcoObject> Dirty = new List<Eco.ObjectImplementation.EcoObject>();

        public virtual void AddNewObject(Eco.ObjectImplementation.EcoObject obj)
        {
            lock (Objects) { Objects.Add(obj); Dirty.Add(obj); }
        }

        public virtual void DeleteObject(Eco.ObjectImplementation.EcoObject obj)
        {
            lock (Objects) { obj.IsDeleted = true; Objects.Remove(obj); if (!Dirty.Contains(obj)) Dirty.Add(obj); }
        }

        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
            }
        }

        public bool AllowDeactivateDirty { get; set; }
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
    }

    public static class DisplayQueue
    {
        public static bool DisplayQueueTurnedOn { get; set; } = true;
    }
}
