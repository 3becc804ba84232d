/*
 * Converts objects to and from a compact binary XML form with DataContractSerializer. Both
 * directions get the same known types, so polymorphic members written by Serialize can be read
 * back by Deserialize.
 */
using MDriven.Persistence;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
namespace AppCompleteGeneric.admin
{
    public static class BinarySerializer
    {
        public static byte[] Serialize<T>(T obj)
        {
            var serializer = new DataContractSerializer(typeof(T),
                KnownTypesHelper.GetKnownTypes(null));
            var ms = new MemoryStream();
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(ms))
            {
                serializer.WriteObject(writer, obj);
            }
            return ms.ToArray();
        }

        public static T Deserialize<T>(byte[] data)
        {
            var serializer = new DataContractSerializer(typeof(T),
                KnownTypesHelper.GetKnownTypes(null));
            using (var ms = new MemoryStream(data))
            {
                // Any failure, such as bytes that are not valid binary XML or that hold a
                // different type, is swallowed and yields default(T), which is null for reference
                // types.
                try
                {
                    using (var reader = XmlDictionaryReader.CreateBinaryReader(
                                ms, XmlDictionaryReaderQuotas.Max))
                    {
                        return (T)serializer.ReadObject(reader);
                    }
                }
                catch
                {
                    return default(T);
                }

            }

        }
    }
}
