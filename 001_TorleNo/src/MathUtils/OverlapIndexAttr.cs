/*
 * Attribute that marks a double field or property as a named similarity or distance index and,
 * once gathered, reads its value. GetAllIndexesInfo reflects over an object's public instance
 * members, binds each attribute it finds to that member and that object, and returns them.
 * getIndexValue and getDistanceValue then read the live member value through that binding.
 * getdescription and getDistanceValue use OneMinusValue to present a similarity as a distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MathUtils
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class OverlapIndexAttr : Attribute
    {
        public string name;
        public string _description;
        public IndexType indextype;

        public enum IndexType
        {
            distance,
            similarity_transformable_to_dist,
            similarity_not_transformable
        }
        /// <summary>
        /// When true, the distance form of the index is 1 - value, and the distance-mode
        /// description says so.
        /// </summary>
        public bool OneMinusValue = false;

        /// <summary>
        /// Set by GetAllIndexesInfo to the FieldInfo or PropertyInfo found and the instance to read
        /// it from. Until they are set, getIndexValue throws.
        /// </summary>
        public object associatedMetaObject = null;
        public object associatedObject = null;

        public string getdescription(bool distanceMode)
        {
            if (distanceMode && OneMinusValue)
            {
                return _description + "\nTo be used as a distance, (1-value) is calculated";
            }
            else { return _description; }
        }
        public void setdescription(string d)
        {
            _description = d;
        }

        public static List<OverlapIndexAttr> GetAllIndexesInfo(object indexObject)
        {
            Type dummyType = indexObject.GetType();
            List<OverlapIndexAttr> results = new List<OverlapIndexAttr>();
            // Fields are scanned before properties, so fields come first in the result. One
            // HashSet spans both loops, so a field and a property cannot share a name.
            FieldInfo[] fieldInfos = dummyType.GetFields(BindingFlags.Instance | BindingFlags.Public);
            HashSet<string> HS = new HashSet<string>();

            foreach (FieldInfo fi in fieldInfos)
            {
                // The exact type match skips subclasses of this attribute, and only the first
                // matching attribute on each member is used.
                object attribute = fi.GetCustomAttributes(false).FirstOrDefault((at) => at.GetType() == typeof(OverlapIndexAttr));
                if (attribute != null)
                {
                    var index = attribute as OverlapIndexAttr;
                    index.associatedMetaObject = fi;
                    index.associatedObject = indexObject;
                    // An unnamed attribute falls back to the member name, for example YuleQ.
                    if (string.IsNullOrWhiteSpace(index.name)) index.name = fi.Name;
                    results.Add(index);
                    // A repeated name aborts the whole call, which keeps names unique for the
                    // lookups by name in IndexCollectionClass.
                    if (HS.Contains(index.name))
                    {
                        throw new Exception("Error GetAllIndexesInfo: duplicate names");
                    }
                    HS.Add(index.name);
                }
            }

            PropertyInfo[] propertyInfos = dummyType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (PropertyInfo fi in propertyInfos)
            {
                object attribute = fi.GetCustomAttributes(false).FirstOrDefault((at) => at.GetType() == typeof(OverlapIndexAttr));
                if (attribute != null)
                {
                    var index = attribute as OverlapIndexAttr;
                    index.associatedMetaObject = fi;
                    index.associatedObject = indexObject;
                    if (string.IsNullOrWhiteSpace(index.name)) index.name = fi.Name;
                    results.Add(index);
                    if (HS.Contains(index.name))
                    {
                        throw new Exception("Error GetAllIndexesInfo: duplicate names");
                    }
                    HS.Add(index.name);
                }
            }
            return results;
        }
        public double getDistanceValue()
        {
            var T = getIndexValue();
            if (OneMinusValue)
            {
                // Example: a similarity of 0.8 is returned as a distance of 0.2.
                return 1 - T;
            }
            else
             {
                return T;
            }
        }

        public double getIndexValue()
        {
            double ret;
            if (associatedMetaObject is FieldInfo)
            {
                // The unboxing cast requires the member to be exactly double; a float or int
                // member throws InvalidCastException.
                ret = (double)(associatedMetaObject as FieldInfo).GetValue(associatedObject);
            }
            else if (associatedMetaObject is PropertyInfo)
            {
                ret = (double)(associatedMetaObject as PropertyInfo).GetValue(associatedObject, null);
            }
            else
            {
                throw new Exception("getIndexValue: invalid name");
            }

            return ret;
        }
    }
}
