/*
 * Reads and writes objects as JSON files through Newtonsoft.Json, and declares the exceptions for
 * a core or client that cannot be reached. DumpToFile writes the same indented text that Serialize
 * returns, so LoadFromFile can read a dumped file back when given the matching type.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace CORE
{
    public static class FileStorage
    {
        public static T LoadFromFile<T>(String filePath)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
        }

        public static void DumpToFile(String filePath, Object item)
        {
            // GetFullPath comes first so that a bare name like "a.json" gives the current folder.
            // Without it, GetDirectoryName gives an empty string, which CreateDirectory rejects.
            String folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(filePath, Serialize(item));
        }

        public static String Serialize(Object item)
        {
            return JsonConvert.SerializeObject(item, Formatting.Indented);
        }
    }

    public class CoreOfflineException : Exception
    {
        public CoreOfflineException(String message) : base(message)
        {
        }

        public CoreOfflineException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ClientOfflineException : Exception
    {
        public ClientOfflineException(String message) : base(message)
        {
        }
    }
}
