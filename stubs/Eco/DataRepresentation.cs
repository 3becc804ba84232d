// Stand-in for the framework's wire representation of objects (Eco.DataRepresentation): object ids,
// object contents and datablocks, as sent between server, clients and slaves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Eco.DataRepresentation
{
    /// <summary>An object's state in a datablock: NotLoaded marks a new object, Destroyed (also named Deleted) a deleted one.</summary>
    public enum ExistenceState { NotLoaded = 0, Existing = 1, Destroyed = 2, Deleted = Destroyed }

    [DataContract]
    [KnownType(typeof(DefaultId))]
    public abstract class ObjectId
    {
        [DataMember] public object Key { get; set; }
        [DataMember] public int ClassId { get; set; }
        public override bool Equals(object obj) => obj is ObjectId o && o.ClassId == ClassId && Equals(o.Key?.ToString(), Key?.ToString());
        public override int GetHashCode() => (Key?.ToString() ?? "").GetHashCode() ^ ClassId;
        public override string ToString() => ClassId + "!" + Key;
    }

    [DataContract]
    public class DefaultId : ObjectId
    {
        public DefaultId() { }
        public DefaultId(object key, int classId) { Key = key; ClassId = classId; }
    }

    [CollectionDataContract]
    public class ObjectIdList : List<ObjectId>
    {
        public ObjectIdList() { }
        public ObjectIdList(IEnumerable<ObjectId> ids) : base(ids) { }
    }

    [CollectionDataContract]
    public class ObjectIdCollection : List<ObjectId> { }

    [CollectionDataContract]
    public class IdTranslationList : List<ObjectId> { }

    [DataContract]
    public class SingleAssociationEnd
    {
        public SingleAssociationEnd() { }
        public SingleAssociationEnd(ObjectId id, int orderNo) { Id = id; OrderNo = orderNo; }
        [DataMember] public ObjectId Id { get; set; }
        [DataMember] public int OrderNo { get; set; }
    }

    [DataContract]
    public class MultiAssociationEnd
    {
        public MultiAssociationEnd() { }
        public MultiAssociationEnd(ObjectIdList ids) { Ids = ids; }
        [DataMember] public ObjectIdList Ids { get; set; }
    }

    [DataContract]
    public class IndirectSingleAssociationEnd
    {
        public IndirectSingleAssociationEnd() { }
        public IndirectSingleAssociationEnd(ObjectId linkObject, ObjectId farEnd) { LinkObject = linkObject; FarEnd = farEnd; }
        [DataMember] public ObjectId LinkObject { get; set; }
        [DataMember] public ObjectId FarEnd { get; set; }
    }

    [DataContract]
    public class IndirectMultiAssociationEnd
    {
        public IndirectMultiAssociationEnd() { }
        public IndirectMultiAssociationEnd(ObjectIdList linkObjects, ObjectIdList farEnds) { LinkObjects = linkObjects; FarEnds = farEnds; }
        [DataMember] public ObjectIdList LinkObjects { get; set; }
        [DataMember] public ObjectIdList FarEnds { get; set; }
    }

    [DataContract]
    public class ObjectContents
    {
        /// <summary>Marks a member that is assigned and holds null.</summary>
        [DataContract]
        public class NullValue { }

        public ObjectContents() { }
        public ObjectContents(ObjectId id) { ObjectId = id; }

        [DataMember] public ObjectId ObjectId { get; set; }
        [DataMember] public ExistenceState ExistenceState { get; set; }
        [DataMember] public List<object> MemberValues { get; set; } = new List<object>();
        [DataMember] public List<bool> Assigned { get; set; } = new List<bool>();

        public IEnumerable Members => MemberValues;
        public int MemberCount => MemberValues.Count;
        public bool IsMemberAssigned(int index) => index < Assigned.Count && Assigned[index];
        public object GetMember(int index) => index < MemberValues.Count ? MemberValues[index] : null;

        public void SetMember(int index, object value)
        {
            while (MemberValues.Count <= index) { MemberValues.Add(null); Assigned.Add(false); }
            MemberValues[index] = value ?? new NullValue();
            Assigned[index] = true;
        }
    }

    [DataContract]
    public class Datablock
    {
        public Datablock() { }
        public Datablock(int capacity) { List = new List<ObjectContents>(capacity); }

        [DataMember] public List<ObjectContents> List { get; set; } = new List<ObjectContents>();

        public ObjectContents GetObjectContents(ObjectId id) => List.FirstOrDefault(o => Equals(o.ObjectId, id));

        public ObjectContents GetEnsuredObjectContents(ObjectId id)
        {
            var res = GetObjectContents(id);
            if (res == null)
            {
                res = new ObjectContents(id);
                List.Add(res);
            }
            return res;
        }
    }
}
