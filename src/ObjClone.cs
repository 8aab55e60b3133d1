/*
 * Deep-copies an object by serializing it with BinaryFormatter into memory and deserializing those
 * bytes into a new instance.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace WordCard
{
    public class ObjClone<T> where T : class
    {
        public static T DeepClone(T t)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(ms, t);

                    byte[] bytes = ms.ToArray();
                    ms.Seek(0, SeekOrigin.Begin);
                    object obj = bf.Deserialize(new MemoryStream(bytes));
                    ms.Close();
                    return obj as T;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a type not marked serializable, yields null instead of an
                // exception, so callers must check for null.
                return null;
            }
        }
    }
}
