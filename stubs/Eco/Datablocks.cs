// Stand-in for the framework's datablock handling (Eco.Persistence): objects of a space turned into
// datablocks (member i of an ObjectContents is feature i of the class's AllStructuralFeatures) and
// datablocks sent by a client applied to a space.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.DataRepresentation;
using Eco.ObjectImplementation;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Persistence
{
    public static class Datablocks
    {
        public static ObjectId IdOf(EcoObject o) => o == null ? null : new DefaultId(o.EcoKey, o.EcoClass.InternalIndex);

        private static object ToMember(EcoFeature f, object value)
        {
            if (f is EcoAssociationEnd end)
            {
                if (end.IsMulti) return new MultiAssociationEnd(new ObjectIdList(((IEnumerable)value ?? new object[0]).Cast<EcoObject>().Select(IdOf)));
                return value == null ? (object)new ObjectContents.NullValue() : new SingleAssociationEnd(IdOf((EcoObject)value), 0);
            }
            return value is Enum e ? Convert.ToInt32(e) : value ?? new ObjectContents.NullValue();
        }

        /// <summary>The persistent members of an object; with values given (as read by ReadPersistentValues) those are used.</summary>
        public static ObjectContents Contents(EcoObject o, ExistenceState state, object[] values = null)
        {
            var oc = new ObjectContents(IdOf(o)) { ExistenceState = state };
            var all = o.EcoClass.AllStructuralFeatures;
            int p = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var f = (EcoFeature)all[i];
                if (!f.Persistent) continue;
                var v = values != null ? values[p++] : f.GetValue(o);
                if (values != null && v is object[] arr) v = arr;
                oc.SetMember(i, ToMember(f, v));
            }
            return oc;
        }

        public static Datablock For(IEnumerable<EcoObject> objects)
        {
            var res = new Datablock();
            foreach (var o in objects) res.List.Add(Contents(o, ExistenceState.Existing));
            return res;
        }

        /// <summary>
        /// Applies a client's datablock to the space: NotLoaded objects are made (their keys are the
        /// client's temporary ids), Destroyed ones deleted, the assigned members of the others set. The
        /// translations from temporary ids to the new objects are given back once the space is saved.
        /// </summary>
        public static Dictionary<ObjectId, EcoObject> Apply(Eco.Handles.DefaultEcoSpace space, Datablock block)
        {
            var ts = (EcoTypeSystem)space.TypeSystem;
            var objects = space.AllObjects;
            var created = new Dictionary<ObjectId, EcoObject>();
            EcoObject Find(ObjectId id)
            {
                if (id == null) return null;
                if (created.TryGetValue(id, out var c)) return c;
                var key = Convert.ToInt32(id.Key);
                return objects.FirstOrDefault(o => o.EcoKey == key && o.EcoClass.InternalIndex == id.ClassId) ?? throw new Exception("No object " + id);
            }
            foreach (var oc in block.List.Where(c => c.ExistenceState == ExistenceState.NotLoaded))
                created[oc.ObjectId] = space.CreateObject(ts.AllClasses[oc.ObjectId.ClassId]);
            foreach (var oc in block.List)
            {
                var obj = Find(oc.ObjectId);
                if (oc.ExistenceState == ExistenceState.Destroyed) { ((Eco.ObjectRepresentation.IObject)obj).Delete(); continue; }
                var all = obj.EcoClass.AllStructuralFeatures;
                for (int i = 0; i < oc.MemberCount && i < all.Count; i++)
                {
                    if (!oc.IsMemberAssigned(i) || !(all[i] is EcoFeature f) || !f.Persistent) continue;
                    var m = oc.GetMember(i);
                    if (m is ObjectContents.NullValue) f.SetValue(obj, null);
                    else if (m is SingleAssociationEnd se) f.SetValue(obj, Find(se.Id));
                    else if (m is MultiAssociationEnd me)
                    {
                        var list = (IList)f.GetValue(obj);
                        list.Clear();
                        foreach (var id in me.Ids) list.Add(Find(id));
                    }
                    else f.SetValue(obj, m);
                }
            }
            return created;
        }

    }
}
