// Stand-in for the framework's object cache (Eco.Cache, Eco.Framework): locators for the objects a space
// holds, their member values and persistence state, used when a viewmodel fetch is streamed to a client.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.DataRepresentation;
using Eco.ObjectRepresentation;
using Eco.UmlRt;

namespace Eco.Cache
{
    public enum PersistenceState { Persistent, Modified, Transient }

    public class Locator
    {
        public Locator(ObjectId id) { Id = id; }
        public ObjectId Id { get; }
    }

    public interface ICache
    {
        Locator GetEnsuredLocatorById(ObjectId id);
        IClass GetUmlClass(Locator locator);
        PersistenceState GetMemberPersistenceState(Locator locator, IStructuralFeature member);
        object GetCurrentValue(Locator locator, IStructuralFeature member);
        object GetCurrentValueRaw(Locator locator, IStructuralFeature member);
        ObjectId GetIdByLocator(Locator locator);
        int GetCurrentOrderNo(Locator locator, IStructuralFeature member);
    }
}

namespace Eco.Framework
{
    public interface ICacheContentService
    {
        Eco.Cache.ICache Cache { get; }
        IObjectRepresentationProvider GetObjectRepresentationProvider();
    }
}

namespace Eco.Framework.Impl
{
    public class CacheLocator : Eco.Cache.Locator
    {
        public CacheLocator(ObjectId id) : base(id) { }
        internal Eco.ObjectImplementation.EcoObject Object { get; set; }
    }

    public abstract class CacheImpl : Eco.Cache.ICache
    {
        /// <summary>The locators touched since the set was last emptied, as the space's objects are read for a viewmodel.</summary>
        public HashSet<CacheLocator> LocatorsAccessed { get; } = new HashSet<CacheLocator>();
        public abstract object[] GetObjectContents(CacheLocator locator);
        public abstract Eco.Cache.Locator GetEnsuredLocatorById(ObjectId id);
        public abstract IClass GetUmlClass(Eco.Cache.Locator locator);
        public abstract Eco.Cache.PersistenceState GetMemberPersistenceState(Eco.Cache.Locator locator, IStructuralFeature member);
        public abstract object GetCurrentValue(Eco.Cache.Locator locator, IStructuralFeature member);
        public abstract object GetCurrentValueRaw(Eco.Cache.Locator locator, IStructuralFeature member);
        public abstract ObjectId GetIdByLocator(Eco.Cache.Locator locator);
        public abstract int GetCurrentOrderNo(Eco.Cache.Locator locator, IStructuralFeature member);
    }

    /// <summary>
    /// The cache of one space: a locator for each of its saved objects, their current member values and
    /// persistence state. Links are given as locators, multi links as a CacheMultilinkCurrentValueAdapter.
    /// </summary>
    internal class SpaceCache : CacheImpl, ICacheContentService, IObjectRepresentationProvider
    {
        private readonly Eco.Handles.DefaultEcoSpace _space;
        private readonly Dictionary<Eco.ObjectImplementation.EcoObject, Frontside.DefaultFrontsideLocator> _locators = new Dictionary<Eco.ObjectImplementation.EcoObject, Frontside.DefaultFrontsideLocator>();

        public SpaceCache(Eco.Handles.DefaultEcoSpace space) { _space = space; }

        public Eco.Cache.ICache Cache => this;
        public IObjectRepresentationProvider GetObjectRepresentationProvider() => this;

        private CacheLocator LocatorFor(Eco.ObjectImplementation.EcoObject o)
        {
            if (o?.EcoKey == null) return null;
            lock (_locators)
            {
                if (!_locators.TryGetValue(o, out var res))
                    _locators[o] = res = new Frontside.DefaultFrontsideLocator(Eco.Persistence.Datablocks.IdOf(o)) { Object = o };
                return res;
            }
        }

        /// <summary>Records that the object was read.</summary>
        internal void Touch(Eco.ObjectImplementation.EcoObject o)
        {
            var locator = LocatorFor(o);
            if (locator != null)
                lock (LocatorsAccessed) LocatorsAccessed.Add(locator);
        }

        internal void Clear()
        {
            lock (_locators) _locators.Clear();
            lock (LocatorsAccessed) LocatorsAccessed.Clear();
        }

        private static Eco.ObjectImplementation.EcoObject ObjectOf(Eco.Cache.Locator locator) => (locator as CacheLocator)?.Object;
        private static Eco.UmlRt.Impl.EcoFeature Feature(Eco.Cache.Locator locator, IStructuralFeature member)
            => ObjectOf(locator).EcoClass.AllStructuralFeatures[member.Name] as Eco.UmlRt.Impl.EcoFeature;

        public IObject IObjectForLocator(Eco.Cache.Locator locator) => ObjectOf(locator);
        public Eco.Cache.Locator LocatorForIObject(Eco.Cache.Locator locator) => locator;

        public override Eco.Cache.Locator GetEnsuredLocatorById(ObjectId id)
            => id == null ? null : LocatorFor(_space.AllObjects.FirstOrDefault(o => o.EcoKey?.ToString() == id.Key?.ToString() && o.EcoClass.InternalIndex == id.ClassId));

        public override IClass GetUmlClass(Eco.Cache.Locator locator) => ObjectOf(locator).EcoClass;
        public override ObjectId GetIdByLocator(Eco.Cache.Locator locator) => locator?.Id;
        public override int GetCurrentOrderNo(Eco.Cache.Locator locator, IStructuralFeature member) => 0;

        /// <summary>Transient for a new object, Modified for a member changed since it was loaded or saved, else Persistent.</summary>
        public override Eco.Cache.PersistenceState GetMemberPersistenceState(Eco.Cache.Locator locator, IStructuralFeature member)
        {
            var o = ObjectOf(locator);
            if (_space.IsNew(o)) return Eco.Cache.PersistenceState.Transient;
            var persistent = o.EcoClass.AllFeatures.Where(f => f.Persistent).ToList();
            var index = persistent.FindIndex(f => f.Name == member.Name);
            var old = _space.SnapshotOf(o);
            if (index < 0 || old == null) return Eco.Cache.PersistenceState.Persistent;
            return Eco.Handles.DefaultEcoSpace.SameValue(_space.ReadPersistentValues(o)[index], old[index])
                ? Eco.Cache.PersistenceState.Persistent : Eco.Cache.PersistenceState.Modified;
        }

        public override object GetCurrentValue(Eco.Cache.Locator locator, IStructuralFeature member)
        {
            var value = Feature(locator, member).GetValue(ObjectOf(locator));
            if (member is IAssociationEnd end && !end.Multiplicity.IsSingle)
                return new CacheMultilinkCurrentValueAdapter(((IEnumerable)value).Cast<Eco.ObjectImplementation.EcoObject>().Select(LocatorFor).Where(l => l != null).ToList());
            return value is Eco.ObjectImplementation.EcoObject target ? LocatorFor(target) : value;
        }

        public override object GetCurrentValueRaw(Eco.Cache.Locator locator, IStructuralFeature member) => Feature(locator, member).GetValue(ObjectOf(locator));

        /// <summary>The persistent member values of the object, in the order of its class's features.</summary>
        public override object[] GetObjectContents(CacheLocator locator) => _space.ReadPersistentValues(ObjectOf(locator));
    }

    public class CacheMultilinkCurrentValueAdapter : IEnumerable
    {
        private readonly List<CacheLocator> _locators;
        public CacheMultilinkCurrentValueAdapter(List<CacheLocator> locators) { _locators = locators; }
        public IEnumerator GetEnumerator() => _locators.GetEnumerator();
    }
}

namespace Eco.Framework.Impl.Frontside
{
    public class DefaultFrontsideLocator : Eco.Framework.Impl.CacheLocator
    {
        public DefaultFrontsideLocator(ObjectId id) : base(id) { }
    }
}

namespace Eco.ObjectRepresentation
{
    public interface IObjectRepresentationProvider
    {
        IObject IObjectForLocator(Eco.Cache.Locator locator);
        Eco.Cache.Locator LocatorForIObject(Eco.Cache.Locator locator);
    }
}
