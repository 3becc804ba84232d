// Stand-in for the framework's space services (Eco.Handles): OCL, OCL-PS, EAL, variables, extents,
// external ids, dirty list, persistence and object factory of one object space, and the elements and
// variable lists they hand out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.Ocl.Impl;
using Eco.ObjectImplementation;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Handles
{
    /// <summary>A value handed out by the OCL service; objects are their own elements.</summary>
    public class Element : IElement
    {
        public Element(object value, IClassifier type = null) { AsObject = value; UmlType = type; }
        public object AsObject { get; set; }
        public IClassifier UmlType { get; }
        public object GetValue() => AsObject;
        public T GetValue<T>() => AsObject == null ? default : (T)EcoTypeSystem.ConvertTo(AsObject, typeof(T));
        public IList<T> GetAsIList<T>() => OclInterpreter.AsList(AsObject).Cast<T>().ToList();

        public static IElement For(object value)
        {
            if (value is IElement e) return e;
            if (value is IEnumerable en && !(value is string) && !(value is byte[])) return new ObjectListElement(en.Cast<object>());
            return new Element(value);
        }
    }

    public class ObjectListElement : Element, IObjectList
    {
        private readonly List<object> _items;
        public ObjectListElement(IEnumerable<object> items) : base(null) { _items = items.ToList(); AsObject = _items; }
        public int Count => _items.Count;
        public bool RemoveDeletedObjects { get; set; } = true;
        public void Add(IObject obj) => _items.Add(obj);
        /// <summary>
        /// This does nothing, so a list holds only the objects already put in it. In the framework,
        /// EnsureObjects fetches any objects of the list that are not yet loaded.
        /// </summary>
        public void EnsureObjects() { }
        public IEnumerator<IObject> GetEnumerator() => _items.Where(o => !RemoveDeletedObjects || !(o is IObject io && io.Deleted)).OfType<IObject>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Variable : IVariable
    {
        public Variable(string name, IElement element, IClassifier type) { Name = name; Element = element; StaticUmlType = type; }
        public string Name { get; }
        public IElement Element { get; }
        public IClassifier StaticUmlType { get; }
    }

    public class VariableList : IModifiableVariableList
    {
        private readonly List<IVariable> _vars = new List<IVariable>();
        public IVariable this[string name] => _vars.FirstOrDefault(v => v.Name == name);
        public int Count => _vars.Count;
        public void Add(string name, IElement element) { _vars.RemoveAll(v => v.Name == name); _vars.Add(new Variable(name, element, element?.UmlType)); }
        public void AddConstant(string name, object value) => Add(name, new Element(value));
        public IEnumerator<IVariable> GetEnumerator() => _vars.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal class EcoSpaceServices : IOclService, IOclPsService, IActionLanguageService, IVariableFactoryService, IExternalIdService,
        IExtentService, IDirtyListService, IPersistenceService, IObjectFactoryService, IAutoSubscriptionService
    {
        private readonly DefaultEcoSpace _space;
        public EcoSpaceServices(DefaultEcoSpace space) { _space = space; }

        private static Func<string, IVariable> Lookup(IExternalVariableList vars) => name => vars?.FirstOrDefault(v => v.Name == name);

        private object Run(IElement root, string expression, IExternalVariableList vars)
        {
            _space.EnsureActive();
            return OclInterpreter.Evaluate(_space, expression, root?.AsObject, Lookup(vars));
        }

        public IElement Evaluate(string expression) => Element.For(Run(null, expression, null));
        public IElement Evaluate(string expression, IExternalVariableList variables) => Element.For(Run(null, expression, variables));
        public IElement Evaluate(IElement root, string expression) => Element.For(Run(root, expression, null));

        IObjectList IOclPsService.Execute(IElement root, string expression, IExternalVariableList variables)
            => new ObjectListElement(OclInterpreter.AsList(Run(root, expression, variables)));

        public IElement Execute(string expression, IModifiableVariableList variables) => Element.For(Run(null, expression, variables));
        public IElement Evaluate(IElement root, string expression, IModifiableVariableList variables) => Element.For(Run(root, expression, variables));

        public IModifiableVariableList CreateVariableList() => new VariableList();

        public IModifiableVariableList CreateVariableList(string name, object value)
        {
            var res = new VariableList();
            res.Add(name, new Element(value));
            return res;
        }

        public IElement CreateVariable(string typeName)
        {
            var type = _space.TypeSystem?.GetClassifierByName(typeName) ?? throw new Exception("Unknown type " + typeName);
            var t = type.ObjectType;
            return new Element(type.ClassifierType != ClassifierType.Class && t != null && t.IsValueType ? Activator.CreateInstance(t) : null, type);
        }

        /// <summary>An object's external id: its class id and its key, as ClassId!Key.</summary>
        public string IdForObject(IEcoObject obj)
        {
            var o = obj?.AsIObject() as EcoObject;
            if (o == null) return null;
            if (o.EcoKey == null) _space.EffectiveMapper?.AssignKey(_space, o);
            return o.EcoClass.InternalIndex + "!" + o.EcoKey;
        }

        /// <summary>The object with the id; an object that is gone comes back as a deleted object of its class.</summary>
        public IObject ObjectForId(string externalId)
        {
            var parts = (externalId ?? "").Split('!');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var classId) || !int.TryParse(parts[1], out var key)) return null;
            return (IObject)_space.AllObjects.FirstOrDefault(o => o.EcoKey == key && o.EcoClass.InternalIndex == classId) ?? Gone(classId, key);
        }

        private IObject Gone(int classId, int key)
        {
            var cls = classId >= 0 && classId < _space.TypeSystem.AllClasses.Count ? _space.TypeSystem.AllClasses[classId] as EcoClass : null;
            return cls == null ? null : new GenericEcoObject(null, cls) { EcoKey = key, IsDeleted = true };
        }

        public ExtentList<T> AllInstances<T>() => new ExtentList<T>(_space.AllObjects.OfType<T>());

        public IObjectList AllDirtyObjects() => new ObjectListElement(_space.DirtyObjects());

        /// <summary>The objects a cache condition gives: the persistence server's handler fills in the root ids to recompute.</summary>
        public IObjectList GetAllWithCondition(object condition)
        {
            var cond = condition as MDrivenCacheCondition ?? throw new NotSupportedException("Condition " + condition?.GetType().Name);
            var mapper = (Eco.Persistence.PersistenceMapperAdo2)_space.EffectiveMapper;
            var mapping = Eco.Persistence.ObjectStore.MappingFor(mapper, _space.TypeSystem);
            var e = new Eco.Persistence.OnHandleMDrivenCacheConditionArgs { DbId = cond.DbId, MDrivenCacheCondition = cond, SystemPersistenceMapper = new Eco.Persistence.SystemPersistenceMapper(_space.TypeSystemService, mapping, null) };
            using (var timing = new Eco.Persistence.PersistenceTiming(mapper.SqlDatabaseConfig.MultiTenantPrefix.TrimEnd('_') + "_FetchIDListWithCondition"))
            {
                Eco.Persistence.TBoldPersistenceControllerDefault.RaiseHandleMDrivenCacheCondition(e);
                timing.ResultSize = e.ResultList.Count;
            }
            return new ObjectListElement(e.ResultList.Select(id => (object)ObjectForId(id.ClassId + "!" + id.Key)).Where(o => o != null));
        }

        public void UpdateDatabase(IObject obj) => UpdateDatabaseWithList(new ObjectListElement(new object[] { obj }));

        public void UpdateDatabaseWithList(IObjectList list)
        {
            var objects = list.Cast<object>().OfType<EcoObject>().ToList();
            if (list is ObjectListElement ole) objects = OclInterpreter.AsList(ole.AsObject).OfType<EcoObject>().ToList();
            if (objects.Count == 0) return;
            if (_space.IsStale) throw new InvalidOperationException("The space was loaded from another database than its mapper now names");
            var mapper = _space.EffectiveMapper;
            mapper?.Save(_space, objects);
            _space.MarkSaved(objects);
            _space.SyncToOtherSpaces(objects);
        }

        public IObject CreateNewObject(IClass cls) => _space.CreateObject(cls);

        /// <summary>
        /// The subscriber is never registered and disposing the result does nothing, so no change
        /// reaches the subscriber. In the framework, this service subscribes the subscriber to the
        /// values read until the returned object is disposed.
        /// </summary>
        public IDisposable StartSubscribe(ISubscriber subscriber, string context) => new Eco.Support.NoSubscription();
    }
}

namespace Eco.Support
{
    internal class NoSubscription : IDisposable { public void Dispose() { } }
}
