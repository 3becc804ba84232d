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

namespace Eco.UmlRt.Impl
{
    public class EcoTypeSystem : IEcoTypeSystem
    {
        public ClassCollection AllClasses { get; } = new ClassCollection();
        public Dictionary<string, IClassifier> DataTypes { get; } = new Dictionary<string, IClassifier>();

        public int CheckSum
        {
            get
            {
                unchecked
                {
                    int h = 17;
                    foreach (var c in GetCheckSumData()) h = h * 31 + c;
                    return h;
                }
            }
        }

        public IClassifier GetClassifierByName(string name)
            => (IClassifier)AllClasses[name] ?? (DataTypes.TryGetValue(name, out var dt) ? dt : null);

        /// <summary>The text the checksum is computed from: every class with its superclass and features.</summary>
        public string GetCheckSumData()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in AllClasses)
            {
                sb.Append(c.Name).Append(':').Append(c.SuperClass?.Name).Append(c.Persistent ? "P" : "T").Append('\n');
                foreach (var f in c.AllStructuralFeatures)
                    sb.Append("  ").Append(f.Name).Append(' ').Append(f is IAttribute a ? a.Type_?.Name : (f as IAssociationEnd)?.Class_?.Name).Append('\n');
            }
            return sb.ToString();
        }
    }
}
