/*
 * Collects the constant fields of a type, including public and non-public static ones and those
 * FlattenHierarchy brings in from base types, and maps each constant's name to its value.
 * GetConstantValues builds its dictionary from the list that GetConstants returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TorleNo
{
    public class ReflectionUtils
    {
        public static List<System.Reflection.FieldInfo> GetConstants(System.Type type)
        {

            FieldInfo[] fieldInfos = type.GetFields(
            BindingFlags.NonPublic | BindingFlags.Public |
            BindingFlags.Static | BindingFlags.FlattenHierarchy);

            // IsLiteral marks a const field. Excluding IsInitOnly keeps readonly static fields
            // out, so only compile-time constants remain.
            return fieldInfos.Where(fi => fi.IsLiteral && !fi.IsInitOnly).ToList();

        }
        public static Dictionary<string, object> GetConstantValues(System.Type type)
        {
            List<FieldInfo> fieldInfo = GetConstants(type);
            if (fieldInfo == null || fieldInfo.Count == 0)
            {
                return new Dictionary<string, object>();
            }
            else
            {
                Dictionary<string, object> retorno = new Dictionary<string, object>();
                foreach (FieldInfo fi in fieldInfo)
                {
                    // GetRawConstantValue reads the literal stored in the type's metadata, so the
                    // type never has to be initialized to get the value.
                    retorno.Add(fi.Name,fi.GetRawConstantValue());
                }
                return retorno;
            }
        }
    }
}
