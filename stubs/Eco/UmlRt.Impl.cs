// Stand-in for the framework's runtime type system (Eco.UmlRt.Impl): classes, attributes and association
// ends with the accessors that read and write them on objects. Built by reflection from model classes
// (public properties) or from the classes of an uploaded model file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eco.ObjectImplementation;
using Eco.Services;

namespace Eco.UmlRt.Impl
{
    public class DataType : IClassifier
    {
        public DataType(string name, Type objectType) { Name = name; ObjectType = objectType; }
        public string Name { get; }
        public Type ObjectType { get; }
        public ClassifierType ClassifierType => ObjectType.IsEnum ? ClassifierType.Enumeration : ClassifierType.DataType;
    }

    public class TaggedValue : ITaggedValue
    {
        public TaggedValue(string tag, string value) { Tag = tag; Value = value; }
        public string Tag { get; }
        public string Value { get; }
    }

    public class Multiplicity : IMultiplicity
    {
        public Multiplicity(bool single) { IsSingle = single; }
        public int Upper => IsSingle ? 1 : int.MaxValue;
        public bool IsSingle { get; }
    }

    public abstract class EcoFeature : IStructuralFeature
    {
        public string Name { get; set; }
        public string ModeledName => Name;
        public bool Persistent { get; set; }
        public abstract FeatureType FeatureType { get; }
        public bool IsStoredInObject => Persistent;
        public IClass Owner { get; set; }
        public PropertyInfo Property { get; set; }
        public bool ReadOnly => Property != null ? Property.SetMethod == null || !Property.SetMethod.IsPublic : false;

        public virtual object GetValue(EcoObject obj) => Property != null ? Property.GetValue(obj) : obj.GetDynamicValue(Name);

        public virtual void SetValue(EcoObject obj, object value)
        {
            if (Property != null) Property.SetValue(obj, value);
            else obj.SetDynamicValue(Name, value);
        }
    }

    public class EcoAttribute : EcoFeature, IAttribute
    {
        public override FeatureType FeatureType => FeatureType.Attribute;
        public IClassifier Type_ { get; set; }
        public Type ClrType => Type_.ObjectType;

        public override void SetValue(EcoObject obj, object value) => base.SetValue(obj, EcoTypeSystem.ConvertTo(value, ClrType));
    }

    public class EcoAssociation : IAssociation
    {
        public IClass AssociationClass { get; set; }
    }

    public class EcoAssociationEnd : EcoFeature, IAssociationEnd
    {
        public override FeatureType FeatureType => FeatureType.AssociationEnd;
        public IMultiplicity Multiplicity { get; set; }
        public IClass Class_ { get; set; }
        public IAssociationEnd OppositeEnd { get; set; }
        public IAssociation Association { get; } = new EcoAssociation();
        public IAssociationEnd AssociationClassEndPointingHere => null;
        public IAssociationEnd AssociationClassEndPointingAway => null;
        public bool IsMulti => !Multiplicity.IsSingle;

        /// <summary>A multi end whose opposite end is stored is computed from the objects that point here.</summary>
        public bool IsComputedFromOpposite => IsMulti && OppositeEnd is EcoAssociationEnd o && (!o.IsMulti || o.Persistent) && !Persistent;

        /// <summary>A single end whose opposite end is stored is computed from the object that points here.</summary>
        public bool IsComputedSingle => !IsMulti && !Persistent && OppositeEnd is EcoAssociationEnd o && o.Persistent;

        public override object GetValue(EcoObject obj)
        {
            if (Property != null) return Property.GetValue(obj);
            if (IsMulti) return obj.GetDynamicLinkList(this);
            if (IsComputedSingle)
            {
                var opposite = (EcoAssociationEnd)OppositeEnd;
                return obj.Space?.AllObjects.FirstOrDefault(o => o.EcoClass.ConformsTo(opposite.Owner) && (opposite.IsMulti ? ((IList)opposite.GetValue(o)).Contains(obj) : opposite.GetValue(o) == obj));
            }
            return obj.GetDynamicValue(Name);
        }

        public override void SetValue(EcoObject obj, object value)
        {
            if (Property != null || !IsComputedSingle) { base.SetValue(obj, value); return; }
            var opposite = (EcoAssociationEnd)OppositeEnd;
            if (GetValue(obj) is EcoObject old) { if (opposite.IsMulti) ((IList)opposite.GetValue(old)).Remove(obj); else opposite.SetValue(old, null); }
            if (value is EcoObject target) { if (opposite.IsMulti) ((IList)opposite.GetValue(target)).Add(obj); else opposite.SetValue(target, obj); }
        }
    }

    public class EcoClass : IClass
    {
        public EcoClass(string name, Type objectType) { Name = name; ObjectType = objectType; }
        public string Name { get; }
        public Type ObjectType { get; }
        public ClassifierType ClassifierType => ClassifierType.Class;
        public bool Persistent { get; set; } = true;
        public bool Versioned { get; set; }
        public bool IsAbstract { get; set; }
        public bool IsImplicit => false;
        public IClass SuperClass { get; set; }
        public int InternalIndex { get; set; }
        public List<EcoFeature> OwnFeatures { get; } = new List<EcoFeature>();
        public TaggedValueCollection TaggedValues { get; } = new TaggedValueCollection();

        public StructuralFeatureCollection AllStructuralFeatures
        {
            get
            {
                var res = new StructuralFeatureCollection();
                if (SuperClass != null) res.AddRange(SuperClass.AllStructuralFeatures);
                res.AddRange(OwnFeatures);
                return res;
            }
        }

        public FeatureList Properties
        {
            get
            {
                var res = new FeatureList();
                res.AddRange(AllStructuralFeatures);
                return res;
            }
        }

        public IEnumerable<EcoFeature> AllFeatures => AllStructuralFeatures.Cast<EcoFeature>();

        public bool ConformsTo(IClass other)
        {
            for (IClass c = this; c != null; c = c.SuperClass)
                if (c == other) return true;
            return false;
        }
    }

    public class TypeSystemService : ITypeSystemService
    {
        public TypeSystemService(IEcoTypeSystem typeSystem) { TypeSystem = typeSystem; }
        public IEcoTypeSystem TypeSystem { get; }
    }

    public partial class EcoTypeSystem : IEcoTypeSystem
    {
        public ClassCollection AllClasses { get; } = new ClassCollection();
        public List<Eco.ViewModel.Runtime.ViewModelDefinition> ViewModels { get; } = new List<Eco.ViewModel.Runtime.ViewModelDefinition>();
        public Dictionary<string, IClassifier> DataTypes { get; } = new Dictionary<string, IClassifier>(StringComparer.OrdinalIgnoreCase);

        public EcoTypeSystem()
        {
            foreach (var (name, t) in new[] {
                ("String", typeof(string)), ("System.String", typeof(string)), ("Integer", typeof(int)), ("System.Int32", typeof(int)), ("Int32", typeof(int)),
                ("Int64", typeof(long)), ("System.Int64", typeof(long)), ("Boolean", typeof(bool)), ("System.Boolean", typeof(bool)),
                ("Double", typeof(double)), ("System.Double", typeof(double)), ("Real", typeof(double)), ("Decimal", typeof(decimal)), ("System.Decimal", typeof(decimal)),
                ("DateTime", typeof(DateTime)), ("System.DateTime", typeof(DateTime)), ("Guid", typeof(Guid)), ("System.Guid", typeof(Guid)),
                ("Blob", typeof(byte[])), ("System.Byte[]", typeof(byte[])), ("TimeSpan", typeof(TimeSpan)), ("System.TimeSpan", typeof(TimeSpan)) })
                DataTypes[name] = new DataType(name, t);
        }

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
        {
            if (name == null) return null;
            return (IClassifier)AllClasses[name] ?? (DataTypes.TryGetValue(name, out var dt) ? dt : null);
        }

        public EcoClass ClassFor(Type t) => AllClasses.Cast<EcoClass>().FirstOrDefault(c => c.ObjectType == t);

        public IClassifier DataTypeFor(Type t)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            return DataTypes.Values.FirstOrDefault(d => d.ObjectType == u) ?? new DataType(u.Name, u);
        }

        /// <summary>The text the checksum is computed from: every class with its superclass and features.</summary>
        public string GetCheckSumData()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in AllClasses)
            {
                sb.Append(c.Name).Append(':').Append(c.SuperClass?.Name).Append(c.Persistent ? "P" : "T").Append('\n');
                foreach (var f in ((EcoClass)c).OwnFeatures)
                    sb.Append("  ").Append(f.Name).Append(' ').Append(f is IAttribute a ? a.Type_?.Name : (f as IAssociationEnd)?.Class_?.Name).Append('\n');
            }
            return sb.ToString();
        }

        public static bool IsDataType(Type t)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            return u.IsPrimitive || u.IsEnum || u == typeof(string) || u == typeof(DateTime) || u == typeof(Guid) || u == typeof(decimal) || u == typeof(byte[]) || u == typeof(TimeSpan);
        }

        /// <summary>Converts a value read from a database or a text into the CLR type of a member.</summary>
        public static object ConvertTo(object value, Type t)
        {
            if (value == null || value is DBNull) return null;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsInstanceOfType(value)) return value;
            if (u.IsEnum) return value is string s ? Enum.Parse(u, s) : Enum.ToObject(u, Convert.ToInt64(value));
            if (u == typeof(DateTime)) return value is string ds ? DateTime.Parse(ds, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDateTime(value);
            if (u == typeof(Guid)) return value is byte[] gb ? new Guid(gb) : Guid.Parse(value.ToString());
            if (u == typeof(TimeSpan)) return value is string ts ? TimeSpan.Parse(ts, System.Globalization.CultureInfo.InvariantCulture) : TimeSpan.FromTicks(Convert.ToInt64(value));
            if (u == typeof(bool) && value is string bs) return bs == "1" || bool.Parse(bs);
            return Convert.ChangeType(value, u, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The type system of model classes: every EcoObject subclass of the namespace, with their public properties as members.</summary>
        public static EcoTypeSystem FromTypes(IEnumerable<Type> types)
        {
            var ts = new EcoTypeSystem();
            var list = types.Where(t => typeof(EcoObject).IsAssignableFrom(t)).OrderBy(t => Depth(t)).ThenBy(t => t.Name).ToList();
            foreach (var t in list)
            {
                var c = new EcoClass(t.Name, t) { IsAbstract = t.IsAbstract, InternalIndex = ts.AllClasses.Count };
                c.SuperClass = ts.ClassFor(t.BaseType);
                ts.AllClasses.Add(c);
            }
            foreach (EcoClass c in ts.AllClasses)
            {
                foreach (var p in c.ObjectType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (p.GetIndexParameters().Length > 0) continue;
                    var settable = p.SetMethod != null && p.SetMethod.IsPublic && p.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute>() == null;
                    if (IsDataType(p.PropertyType))
                        c.OwnFeatures.Add(new EcoAttribute { Name = p.Name, Property = p, Owner = c, Persistent = settable, Type_ = ts.DataTypeFor(p.PropertyType) });
                    else if (typeof(EcoObject).IsAssignableFrom(p.PropertyType) && ts.ClassFor(p.PropertyType) is EcoClass target)
                        c.OwnFeatures.Add(new EcoAssociationEnd { Name = p.Name, Property = p, Owner = c, Persistent = settable, Class_ = target, Multiplicity = new Multiplicity(true) });
                    else if (ElementType(p.PropertyType) is Type et && ts.ClassFor(et) is EcoClass mtarget)
                        c.OwnFeatures.Add(new EcoAssociationEnd { Name = p.Name, Property = p, Owner = c, Persistent = p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(EcoLinkList<>), Class_ = mtarget, Multiplicity = new Multiplicity(false) });
                }
            }
            ts.PairOppositeEnds();
            return ts;
        }

        /// <summary>The type system of a model file: its classes, the association ends on them, and its viewmodels.</summary>
        public static EcoTypeSystem FromModel(ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams model)
        {
            var ts = new EcoTypeSystem();
            var pending = model.Classes.ToList();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(c => string.IsNullOrEmpty(c.SuperClass) || ts.AllClasses[c.SuperClass] != null)
                    ?? throw new InvalidOperationException("Unknown superclass of " + pending[0].Name);
                pending.Remove(next);
                var c = new EcoClass(next.Name, null) { IsAbstract = next.Abstract, Persistent = next.Persistent, Versioned = next.Versioned, InternalIndex = ts.AllClasses.Count, SuperClass = ts.AllClasses[next.SuperClass ?? ""] };
                foreach (var tv in next.TaggedValues) c.TaggedValues.Add(new TaggedValue(tv.Key, tv.Value));
                foreach (var a in next.Attributes)
                    c.OwnFeatures.Add(new EcoAttribute { Name = a.Name, Owner = c, Persistent = c.Persistent, Type_ = ts.GetClassifierByName(a.Type) ?? ts.DataTypes["String"] });
                ts.AllClasses.Add(c);
            }
            foreach (var a in model.Associations)
            {
                var c1 = (EcoClass)ts.AllClasses[a.End1.Class] ?? throw new InvalidOperationException("Unknown class " + a.End1.Class);
                var c2 = (EcoClass)ts.AllClasses[a.End2.Class] ?? throw new InvalidOperationException("Unknown class " + a.End2.Class);
                // An end is the property of the class at the other end: End1 (class c1) is navigated from c2.
                var e1 = new EcoAssociationEnd { Name = a.End1.Name, Owner = c2, Class_ = c1, Multiplicity = new Multiplicity(!a.End1.Multi), Persistent = c2.Persistent };
                var e2 = new EcoAssociationEnd { Name = a.End2.Name, Owner = c1, Class_ = c2, Multiplicity = new Multiplicity(!a.End2.Multi), Persistent = c1.Persistent };
                e1.OppositeEnd = e2;
                e2.OppositeEnd = e1;
                // One end is stored: the single end of a one-to-many, End1 of a one-to-one, End2 of a
                // many-to-many (in a link table). The other end is computed from the stored one.
                var storeE1 = !e1.IsMulti;
                e1.Persistent &= storeE1;
                e2.Persistent &= !storeE1;
                if (!string.IsNullOrEmpty(e1.Name)) c2.OwnFeatures.Add(e1);
                if (!string.IsNullOrEmpty(e2.Name)) c1.OwnFeatures.Add(e2);
            }
            ts.ViewModels.AddRange(model.ViewModels);
            return ts;
        }

        /// <summary>A multi end and a single end between the same two classes, each pointing at the other's owner, are one association.</summary>
        public void PairOppositeEnds()
        {
            var ends = AllClasses.Cast<EcoClass>().SelectMany(c => c.OwnFeatures.OfType<EcoAssociationEnd>()).ToList();
            foreach (var multi in ends.Where(e => e.IsMulti && e.OppositeEnd == null))
            {
                var single = ends.FirstOrDefault(s => !s.IsMulti && s.Persistent && s.OppositeEnd == null && s.Owner == multi.Class_ && ((EcoClass)multi.Owner).ConformsTo(s.Class_));
                if (single == null) continue;
                multi.OppositeEnd = single;
                single.OppositeEnd = multi;
                multi.Persistent = false;
            }
        }

        private static Type ElementType(Type t)
        {
            if (t == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(t)) return null;
            var ie = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? t : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return ie?.GetGenericArguments()[0];
        }

        private static int Depth(Type t)
        {
            int d = 0;
            for (var b = t.BaseType; b != null; b = b.BaseType) d++;
            return d;
        }
    }
}
