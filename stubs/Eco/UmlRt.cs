// Stand-in for the framework's runtime model (Eco.UmlRt): classes, attributes and association ends of a
// type system, built from the admin classes by reflection or from an uploaded model file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eco.UmlRt
{
    public enum ClassifierType { Class, DataType, Enumeration, Collection, Tuple }
    public enum FeatureType { Attribute, AssociationEnd, Method }

    public interface IClassifier
    {
        string Name { get; }
        Type ObjectType { get; }
        ClassifierType ClassifierType { get; }
    }

    public interface IFeaturedType : IClassifier
    {
        FeatureList Properties { get; }
    }

    public interface ITaggedValue { string Tag { get; } string Value { get; } }

    public class TaggedValueCollection : List<ITaggedValue>
    {
        public ITaggedValue GetItemByTag(string tag) => this.FirstOrDefault(t => t.Tag == tag);
        public string ValueForTag(string tag) => GetItemByTag(tag)?.Value;
    }

    public interface IClass : IFeaturedType
    {
        bool Persistent { get; }
        bool Versioned { get; }
        bool IsAbstract { get; }
        bool IsImplicit { get; }
        IClass SuperClass { get; }
        StructuralFeatureCollection AllStructuralFeatures { get; }
        TaggedValueCollection TaggedValues { get; }
        int InternalIndex { get; }
    }

    public interface IStructuralFeature
    {
        string Name { get; }
        string ModeledName { get; }
        bool Persistent { get; }
        FeatureType FeatureType { get; }
        bool IsStoredInObject { get; }
        IClass Owner { get; }
    }

    public interface IAttribute : IStructuralFeature
    {
        IClassifier Type_ { get; }
    }

    public interface IMultiplicity
    {
        int Upper { get; }
        bool IsSingle { get; }
    }

    public interface IAssociation
    {
        IClass AssociationClass { get; }
    }

    public interface IAssociationEnd : IStructuralFeature
    {
        IMultiplicity Multiplicity { get; }
        IClass Class_ { get; }
        IAssociationEnd OppositeEnd { get; }
        IAssociation Association { get; }
        IAssociationEnd AssociationClassEndPointingHere { get; }
        IAssociationEnd AssociationClassEndPointingAway { get; }
    }

    public class StructuralFeatureCollection : List<IStructuralFeature>
    {
        public IStructuralFeature this[string name] => this.FirstOrDefault(f => f.Name == name);
    }

    public class FeatureList : List<IStructuralFeature>
    {
        public IStructuralFeature this[string name] => Find(name, false);
        public IStructuralFeature Find(string name, bool ignoreCase)
            => this.FirstOrDefault(f => string.Equals(f.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    }

    public class ClassCollection : List<IClass>
    {
        public IClass this[string name] => this.FirstOrDefault(c => c.Name == name);
    }

    public interface IEcoTypeSystem
    {
        ClassCollection AllClasses { get; }
        int CheckSum { get; }
        IClassifier GetClassifierByName(string name);
    }
}
