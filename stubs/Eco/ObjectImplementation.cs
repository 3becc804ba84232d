// Stand-in for the framework's object base (Eco.ObjectImplementation): the base of model classes and of
// the objects of an uploaded model. An object belongs to the space it was made in; its members are the
// features of its class in that space's type system.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.ObjectImplementation
{
    public abstract class EcoObject : IObjectInstance
    {
        private readonly IEcoServiceProvider _serviceProvider;
        private readonly Dictionary<string, object> _dynamicValues = new Dictionary<string, object>();
        private EcoClass _class;

        protected EcoObject(IEcoServiceProvider serviceProvider) : this(serviceProvider, null) { }

        protected EcoObject(IEcoServiceProvider serviceProvider, EcoClass ecoClass)
        {
            _serviceProvider = serviceProvider;
            _class = ecoClass;
            Space?.AddNewObject(this);
        }

        public IObject AsIObject() => this;
        public IEcoServiceProvider ServiceProvider() => _serviceProvider;

        internal Eco.Handles.DefaultEcoSpace Space => _serviceProvider as Eco.Handles.DefaultEcoSpace;
        internal int? EcoKey { get; set; }
        internal bool IsDeleted { get; set; }

        internal EcoClass EcoClass => _class ??= (Space?.TypeSystem as EcoTypeSystem)?.ClassFor(GetType());

        internal object GetDynamicValue(string name) => _dynamicValues.TryGetValue(name, out var v) ? v : null;
        internal void SetDynamicValue(string name, object value) => _dynamicValues[name] = value;

        internal IList GetDynamicLinkList(EcoAssociationEnd end)
        {
            if (!_dynamicValues.TryGetValue(end.Name, out var v))
                _dynamicValues[end.Name] = v = new EcoLinkList<EcoObject>(this, end);
            return (IList)v;
        }

        IEcoServiceProvider IObject.ServiceProvider => _serviceProvider;
        IClass IObject.UmlClass => EcoClass;
        bool IObject.Deleted => IsDeleted;
        IPropertyList IObject.Properties => new PropertyList(this);
        IStateMachine IObject.StateMachine => new StateMachine(this);
        void IObject.Delete() => Space?.DeleteObject(this);
        object IElement.AsObject { get => this; set => throw new InvalidOperationException("An object element cannot be assigned"); }
        object IElement.GetValue() => this;
        T IElement.GetValue<T>() => (T)(object)this;
        IList<T> IElement.GetAsIList<T>() => new List<T> { (T)(object)this };
        IClassifier IElement.UmlType => EcoClass;

        private class PropertyList : IPropertyList
        {
            private readonly EcoObject _obj;
            public PropertyList(EcoObject obj) { _obj = obj; }
            public IProperty this[string name] => _obj.EcoClass?.Properties[name] is EcoFeature f ? new Property(_obj, f) : null;
        }

        private class Property : IProperty
        {
            private readonly EcoObject _obj;
            private readonly EcoFeature _feature;
            public Property(EcoObject obj, EcoFeature feature) { _obj = obj; _feature = feature; }
            public object GetValue() => _feature.GetValue(_obj);
            public void SetValue(object value) => _feature.SetValue(_obj, value);
        }

        /// <summary>The state of an object is the value of its State member.</summary>
        private class StateMachine : IStateMachine
        {
            private readonly EcoObject _obj;
            public StateMachine(EcoObject obj) { _obj = obj; }
            public bool IsInState(IState state) => (_obj.EcoClass?.Properties["State"] as EcoFeature)?.GetValue(_obj) as string == state.Name;
        }
    }

    /// <summary>An object of a class that has no CLR type, such as the classes of an uploaded model.</summary>
    public class GenericEcoObject : EcoObject
    {
        public GenericEcoObject(IEcoServiceProvider serviceProvider, EcoClass ecoClass) : base(serviceProvider, ecoClass) { }
    }

    /// <summary>
    /// The objects at a multi link end. Where the opposite end is single, the list is the objects that
    /// point at the owner and changing it sets their opposite end; otherwise the list holds its objects.
    /// </summary>
    public class EcoLinkList<T> : IList<T>, IList where T : class
    {
        private readonly EcoObject _owner;
        private readonly string _name;
        private EcoAssociationEnd _end;
        private readonly List<T> _items = new List<T>();

        public EcoLinkList(EcoObject owner, [CallerMemberName] string name = null) { _owner = owner; _name = name; }
        internal EcoLinkList(EcoObject owner, EcoAssociationEnd end) { _owner = owner; _end = end; _name = end.Name; }

        private EcoAssociationEnd End => _end ??= _owner.EcoClass?.AllStructuralFeatures[_name] as EcoAssociationEnd;
        private EcoFeature Opposite => End != null && End.IsComputedFromOpposite ? (EcoFeature)End.OppositeEnd : null;

        private bool PointsHere(T item, EcoFeature opposite)
            => opposite.GetValue(item as EcoObject) is IList l ? l.Contains(_owner) : opposite.GetValue(item as EcoObject) == _owner;

        private List<T> Current
        {
            get
            {
                var opposite = Opposite;
                if (opposite == null || _owner.Space == null) return _items;
                return _owner.Space.AllObjects.OfType<T>().Where(o => (o as EcoObject).EcoClass.ConformsTo(opposite.Owner) && PointsHere(o, opposite)).ToList();
            }
        }

        public IEnumerable<T> OrderBy(Func<T, T, int> comparer)
        {
            var res = new List<T>(Current);
            res.Sort((a, b) => comparer(a, b));
            return res;
        }

        public int Count => Current.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => Current[index];
            // Setting an element throws NotSupportedException here even though IsReadOnly is
            // false. Under the IList<T> contract, that exception marks a read-only list, and a
            // writable list replaces the item at the index.
            set => throw new NotSupportedException();
        }

        public void Add(T item)
        {
            var opposite = Opposite;
            if (opposite == null) { if (!_items.Contains(item)) _items.Add(item); }
            else if (opposite.GetValue(item as EcoObject) is IList l) { if (!l.Contains(_owner)) l.Add(_owner); }
            else opposite.SetValue(item as EcoObject, _owner);
        }

        public bool Remove(T item)
        {
            var opposite = Opposite;
            if (opposite == null) return _items.Remove(item);
            if (!PointsHere(item, opposite)) return false;
            if (opposite.GetValue(item as EcoObject) is IList l) l.Remove(_owner);
            else opposite.SetValue(item as EcoObject, null);
            return true;
        }

        public void Clear() { foreach (var i in Current) Remove(i); }
        public bool Contains(T item) => Current.Contains(item);
        public int IndexOf(T item) => Current.IndexOf(item);
        /// <summary>
        /// The index is ignored and the item goes through Add. IList&lt;T&gt;.Insert instead places
        /// the item at that index and shifts the items after it.
        /// </summary>
        public void Insert(int index, T item) => Add(item);
        public void RemoveAt(int index) => Remove(Current[index]);
        public void CopyTo(T[] array, int arrayIndex) => Current.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => Current.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IList.this[int index] { get => this[index]; set => throw new NotSupportedException(); }
        bool IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        /// <summary>
        /// When the item is already linked, Add adds nothing, yet this still returns Count - 1.
        /// IList.Add returns -1 for an item it did not insert.
        /// </summary>
        int IList.Add(object value) { Add((T)value); return Count - 1; }
        bool IList.Contains(object value) => value is T t && Contains(t);
        int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;
        /// <summary>
        /// As with the generic Insert, the index is ignored. IList.Insert places the value at that
        /// index.
        /// </summary>
        void IList.Insert(int index, object value) => Add((T)value);
        void IList.Remove(object value) { if (value is T t) Remove(t); }
        void ICollection.CopyTo(Array array, int index) => ((ICollection)Current).CopyTo(array, index);

        /// <summary>The stored objects, for a list whose end is kept in a link table.</summary>
        internal List<T> StoredItems => _items;
    }
}
