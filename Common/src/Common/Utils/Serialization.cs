/*
 * Writes an object to a file with BinaryFormatter and reads it back as type T.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Common.Utils
{
    /// <summary>
    /// Saves [Serializable] objects to files and loads them back.
    /// </summary>
    public static class Serialization
    {
        public static void Serialize<T>(T obj, string path)
        {
            // File.Create replaces any existing file at path.
            using (FileStream fs = File.Create(path))
                new BinaryFormatter().Serialize(fs, obj);
        }

        public static T Deserialize<T>(string path)
        {
            // The cast throws when the stored object is not a T.
            using (FileStream fs = File.OpenRead(path))
                return (T)new BinaryFormatter().Deserialize(fs);
        }
    }
}
