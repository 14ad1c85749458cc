/*
 * Gathers geographic or environmental overlap results into one list of IOverlappingCalcResult.
 * Each constructor copies the source's results along with its two k-means collections, one for
 * real and one for expected overlap percent. Callers can then read the results, the clusterings
 * and the maps involved without knowing the source type.
 */
using ModestRLib.Clustering;
using ModestRLib.EnvOverlapCalc;
using ModestRLib.GeoOverlapCalc;
using System.Collections.Generic;
using System.Linq;

namespace ModestRLib.MRGrapherJSON
{
    public class GenOverlappingCalResultsList : List<IOverlappingCalcResult>
    {
        KMeansResultCollection RealOverlapPercentKMeansResult;
        KMeansResultCollection ExpectedOverlapPercentKMeansResult;

        public GenOverlappingCalResultsList(GeoOverlappingCalcResultList geoOverlapResultList)
        {
            AddRange(geoOverlapResultList.Select((r) => r));
            // Both k-means collections are read once here, so later getters return what the source
            // reported when this list was built.
            ExpectedOverlapPercentKMeansResult = geoOverlapResultList.getExpectedOverlapPercentKMeansResult();
            RealOverlapPercentKMeansResult = geoOverlapResultList.getRealOverlapPercentKMeansResult();
        }

        public GenOverlappingCalResultsList(EnvOverlappingCalcResultList envOverlapResultList)
        {
            AddRange(envOverlapResultList.Select((r) => r));
            ExpectedOverlapPercentKMeansResult = envOverlapResultList.getExpectedOverlapPercentKMeansResult();
            RealOverlapPercentKMeansResult = envOverlapResultList.getRealOverlapPercentKMeansResult();
        }

        public KMeansResultCollection getRealOverlapPercentKMeansResult()
        { 
            return RealOverlapPercentKMeansResult;
        }

        public KMeansResultCollection getExpectedOverlapPercentKMeansResult()
        {
            return ExpectedOverlapPercentKMeansResult;
        }
        
        public List<IOverlappingCalcParam> getParamsList()
        {
            List<IOverlappingCalcParam> maps = new List<IOverlappingCalcParam>();
            foreach (IOverlappingCalcResult result in this)
            {
                // Contains relies on the parameters' equality, so a map shared by several pairs is
                // listed once.
                if(!maps.Contains(result.getMap1()))
                    maps.Add(result.getMap1());
                if (!maps.Contains(result.getMap2()))
                    maps.Add(result.getMap2());
            }
            // Pairs (B,A) and (A,C) collect [B,A,C], which sorting by name turns into [A,B,C].
            List<IOverlappingCalcParam> distinctMaps = maps.OrderBy((m) => m.getMapName()).ToList();
            return distinctMaps;
        }
    }
}
