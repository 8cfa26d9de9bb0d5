/*
 * Deep-copies an object by binary-serializing it into memory and deserializing it back. The object
 * graph must therefore be serializable.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
namespace DrivePool.Integration.Extensions
{
    public static class SerializationExtensions
    {
        public static T CloneWithSerialization<T>(this T objectToClone)
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(ms, objectToClone);
            ms.Seek(0, SeekOrigin.Begin);
            return (T)bf.Deserialize(ms);
        }
    }
}
