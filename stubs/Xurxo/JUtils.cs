// Stands for: Xurxo helper classes JMath and JFile (the members the code calls), doing the real work.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Xurxo
{
    public static class JMath
    {
        public static double DegToRad(double deg) { return deg * Math.PI / 180.0; }
        public static double RadToDeg(double rad) { return rad * 180.0 / Math.PI; }
    }

    public static class JFile
    {
        /// <summary>Writes the object to the file with BinaryFormatter (creating the folder if needed).</summary>
        public static void SaveObjectToFile(string file, object obj)
        {
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(fs, obj);
            }
        }

        public static bool FileExists(string file) { return File.Exists(file); }

        public static bool DirectoryExists(string dir) { return Directory.Exists(dir); }

        /// <summary>Full paths of the sub-folders of dir whose names match the pattern (* and ?), sorted.</summary>
        public static string[] GetSubDirs(string dir, string pattern)
        {
            if (!Directory.Exists(dir)) return new string[0];
            string[] res = Directory.GetDirectories(dir, pattern);
            Array.Sort(res, StringComparer.Ordinal);
            return res;
        }
    }
}
