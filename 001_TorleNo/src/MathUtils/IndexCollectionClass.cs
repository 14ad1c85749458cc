/*
 * Base for classes whose public fields and properties marked with OverlapIndexAttr act as named
 * indexes. The attribute list is built by reflection on first use and cached per instance. Every
 * lookup goes through that cache and reads the live member value of this object by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MathUtils
{
    public abstract class IndexCollectionClass
    {
        public List<OverlapIndexAttr> getIndexList()
        {
            // Builds the list lazily so each attribute is bound to this instance. The field is
            // private and per object, so a new copy starts with null and builds its own list.
            if (indexList == null) indexList = OverlapIndexAttr.GetAllIndexesInfo(this);
            return indexList;
        }
        public List<string> getAllIndexNamesList()
        {
            getIndexList();
            return indexList.Select(f => f.name).ToList();
        }
        public List<string> getIndexNamesList(IEnumerable<OverlapIndexAttr.IndexType> indextype)
        {
            getIndexList();
            return indexList.Where(f => indextype.Contains(f.indextype)).Select(f => f.name).ToList();
        }
        public List<string> getIndexNamesList(OverlapIndexAttr.IndexType indextype)
        {
            return getIndexNamesList(new[] { indextype });
        }
        public string getIndexDescription(string indexName, bool distanceMode)
        {
            getIndexList();
            // First throws InvalidOperationException when no index has that name, so callers
            // should pass a name obtained from getAllIndexNamesList.
            return indexList.First(f => f.name == indexName).getdescription(distanceMode);
        }
        public double getIndexValue(string indexName)
        {
            getIndexList();
            return indexList.First(f => f.name == indexName).getIndexValue();
        }
        public double getDistanceValue(string indexName)
        {
            getIndexList();
            return indexList.First(f => f.name == indexName).getDistanceValue();
        }
        private List<OverlapIndexAttr> indexList = null;



    }
}
