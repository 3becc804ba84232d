// Stand-in for the framework's object cache (Eco.Cache, Eco.Framework): locators for the objects a space
// holds, their member values and persistence state, used when a viewmodel fetch is streamed to a client.
using System;
using System.Collections;
using System.Collections.Generic;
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
    }

    public abstract class CacheImpl : Eco.Cache.ICache
    {
        public abstract object[] GetObjectContents(CacheLocator locator);
        public abstract Eco.Cache.Locator GetEnsuredLocatorById(ObjectId id);
        public abstract IClass GetUmlClass(Eco.Cache.Locator locator);
        public abstract Eco.Cache.PersistenceState GetMemberPersistenceState(Eco.Cache.Locator locator, IStructuralFeature member);
        public abstract object GetCurrentValue(Eco.Cache.Locator locator, IStructuralFeature member);
        public abstract object GetCurrentValueRaw(Eco.Cache.Locator locator, IStructuralFeature member);
        public abstract ObjectId GetIdByLocator(Eco.Cache.Locator locator);
        public abstract int GetCurrentOrderNo(Eco.Cache.Locator locator, IStructuralFeature member);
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
