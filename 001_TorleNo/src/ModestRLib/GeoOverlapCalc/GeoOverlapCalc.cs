/*
 * Defines the data that pairs of rasterized maps are compared with and the results of those
 * comparisons. An input map carries its raster, the area of each polygon type and a name. A
 * pairwise result holds both inputs, the total and per-type overlap percentages for each side, the
 * overlap raster and a record of similarity indices. A list of results can be clustered by k-means
 * on real and expected overlap percentages. Lists are grouped by taxonomy group, and
 * ExtendedTaxonomyLevel adds a "no level" state for the upper grouping level.
 */
using MathUtils;
using ModestRLib.Clustering;
using ModestRLib.MRGrapherJSON;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ModestRLib.GeoOverlapCalc
{
    public class GeoOverlappingCalcParam : IOverlappingCalcParam
    {
        public string MapName;
        public Dictionary<TorleNo.PolygonType, double> AreasInMap = null; //Inserto de entrada las áreas ocupadas por cada tipo de WHC, luego podré comparar dichas áreas en los mapas de solapamiento
        public TorleNo.RasteredMapSparseMatrix RasteredMap = null;
        public TorleNo.TaxonomyGroup TaxonGroup;

        /// <summary>
        /// The areas dictionary is stored by reference, not copied, so later edits through either
        /// holder are seen by both. TaxonGroup keeps its default value when this constructor is
        /// used.
        /// </summary>
        public GeoOverlappingCalcParam(TorleNo.RasteredMapSparseMatrix OverlapMap, Dictionary<TorleNo.PolygonType, double> AreasMapOverlap, string MapName)
        {
            this.AreasInMap = AreasMapOverlap;
            this.RasteredMap = OverlapMap;
            this.MapName = MapName;
        }

        /// <summary>
        /// Chains to the first constructor, passing the group's lower name as MapName, and only
        /// then records the group itself.
        /// </summary>
        public GeoOverlappingCalcParam(TorleNo.RasteredMapSparseMatrix OverlapMap, Dictionary<TorleNo.PolygonType, double> AreasMapOverlap, TorleNo.TaxonomyGroup TaxonGroup) : this(OverlapMap, AreasMapOverlap, TaxonGroup.GetLowerGroupName())
        {
            this.TaxonGroup = TaxonGroup;
        }

        public string getMapName()
        {
            return this.MapName;
        }
    }


    public class GeoOverlappingCalcResult : IOverlappingCalcResult
    {
        public GeoOverlappingCalcParam Map1;
        public GeoOverlappingCalcParam Map2;

        public double TotalPercentOverlapMap1 = 0;
        public double TotalPercentOverlapMap2 = 0;
        public Dictionary<TorleNo.PolygonType, double> PercentOverlapByHabitatsMap1 = null;
        public Dictionary<TorleNo.PolygonType, double> PercentOverlapByHabitatsMap2 = null;
        public Dictionary<TorleNo.PolygonType, double> AreasMapOverlap = null; //Inserto de salida para tener registradas las áreas ocupadas por cada tipo de HABITAT/WHC y la utilizo para dividir y realizar los cálculos de distributividad
        public TorleNo.RasteredMapSparseMatrix OverlapMap = null;

        public MathUtils.IndicesSimilitudTablasContigencia2x2Record IndicesSimilitud = new MathUtils.IndicesSimilitudTablasContigencia2x2Record();

        public bool ContainsMaps(GeoOverlappingCalcParam m1, GeoOverlappingCalcParam m2)
        {
            // Order does not matter: (A, B) and (B, A) both match. The class does not overload ==,
            // so this compares references, and an equal-valued but separate param object does not
            // match.
            return (m1 == this.Map1 && m2 == this.Map2) || (m1 == this.Map2 && m2 == this.Map1);
        }

        public GeoOverlappingCalcParam GetAsParam()
        {
            // Lets an overlap result stand as an input map for a further comparison. The name is
            // empty and TaxonGroup is left unset.
            return new GeoOverlappingCalcParam(this.OverlapMap, this.AreasMapOverlap, "");
        }

        public GeoOverlappingCalcResult GetReversed()
        {
            // Swaps every per-side field so Map1 becomes Map2. The areas dictionary and overlap
            // raster are the same objects as in the original. The per-type dictionaries are the
            // same objects, swapped between sides. Only the similarity indices are duplicated,
            // through GetCopy(true).
            GeoOverlappingCalcResult ret = new GeoOverlappingCalcResult();
            ret.Map1 = this.Map2;
            ret.Map2 = this.Map1;
            ret.TotalPercentOverlapMap1 = this.TotalPercentOverlapMap2;
            ret.TotalPercentOverlapMap2 = this.TotalPercentOverlapMap1;
            ret.PercentOverlapByHabitatsMap1 = this.PercentOverlapByHabitatsMap2;
            ret.PercentOverlapByHabitatsMap2 = this.PercentOverlapByHabitatsMap1;
            ret.AreasMapOverlap = this.AreasMapOverlap;
            ret.OverlapMap = this.OverlapMap;
            ret.IndicesSimilitud = this.IndicesSimilitud.GetCopy(true);

            return ret;
        }

        public GeoOverlappingCalcResultSingle GetSingleResultsMap1()
        {
            // Returns a one-sided view that shares the per-type dictionary and overlap raster with
            // this result rather than copying them.
            GeoOverlappingCalcResultSingle ret = new GeoOverlappingCalcResultSingle();
            ret.Map = this.Map1;
            ret.TotalPercentOverlapMap = this.TotalPercentOverlapMap1;
            ret.PercentOverlapByHabitatsMap = this.PercentOverlapByHabitatsMap1;
            ret.OverlapMap = this.OverlapMap;
            return ret;
        }

        public GeoOverlappingCalcResultSingle GetSingleResultsMap2()
        {
            // Mirror of GetSingleResultsMap1 for the second map, with the same sharing of
            // references.
            GeoOverlappingCalcResultSingle ret = new GeoOverlappingCalcResultSingle();
            ret.Map = this.Map2;
            ret.TotalPercentOverlapMap = this.TotalPercentOverlapMap2;
            ret.PercentOverlapByHabitatsMap = this.PercentOverlapByHabitatsMap2;
            ret.OverlapMap = this.OverlapMap;
            return ret;
        }

        public IOverlappingCalcParam getMap1()
        {
            return this.Map1;
        }

        public IOverlappingCalcParam getMap2()
        {
            return this.Map2;
        }

        public MathUtils.IndicesSimilitudTablasContigencia2x2Record getIndicesSimilitudTablasContigencia2x2()
        {
            return this.IndicesSimilitud;
        }

        public MathUtils.IndicesSimilitudMatricesProb2x2 getIndicesSimilitudHistogramas()
        {
            return null;
        }
    }//End Class GeoOverlappingCalcResult

    public class GeoOverlappingCalcResultSingle
    {
        public GeoOverlappingCalcParam Map;
        public double TotalPercentOverlapMap = 0;
        public Dictionary<TorleNo.PolygonType, double> PercentOverlapByHabitatsMap = null;
        public TorleNo.RasteredMapSparseMatrix OverlapMap = null;
    }

    public class GeoOverlappingCalcResultList : List<GeoOverlappingCalcResult>
    {
        public HashSet<string> EmptyMaps = new HashSet<string>();
        public GeoOverlappingCalcResult TotalOverlap;
        public List<GeoOverlappingCalcResultSingle> TotalOverlapByDistributions;

        KMeansResultCollection realOverlapPercentKMeansResult;

        KMeansResultCollection expectedOverlapPercentKMeansResult;

        public KMeansResultCollection getRealOverlapPercentKMeansResult()
        {
            return realOverlapPercentKMeansResult;
        }

        public KMeansResultCollection getExpectedOverlapPercentKMeansResult()
        {
            return expectedOverlapPercentKMeansResult;
        }

        /// <summary>
        /// Fills both clustering fields from the current list entries: "real" results use the true
        /// flag and "expected" results use false. With the default of -1, or any value up to 1, the
        /// best cluster count is searched for. Any larger value forces that exact count. For
        /// example, numClusters = 3 on five results produces two collections, each wrapped around a
        /// three-cluster k-means run.
        /// </summary>
        public void CalculateKMeansClusters(int numClusters = -1)
        {
            // With zero or one result there is nothing to cluster, so both results are cleared to
            // null. Callers of the getters must expect null.
            if (this.Count < 2)
            {
                this.realOverlapPercentKMeansResult = null;
                this.expectedOverlapPercentKMeansResult = null;
            }
            else
            {
                if (numClusters <= 1)
                {
                    this.realOverlapPercentKMeansResult = OverlapKmeansCalc.GetBestKMeansGeoOverlapPercent(this, true);
                    this.expectedOverlapPercentKMeansResult = OverlapKmeansCalc.GetBestKMeansGeoOverlapPercent(this, false);
                }
                else
                {
                    this.realOverlapPercentKMeansResult = new KMeansResultCollection(OverlapKmeansCalc.GetKMeansGeoOverlapPercent(this, numClusters, true));
                    this.expectedOverlapPercentKMeansResult = new KMeansResultCollection(OverlapKmeansCalc.GetKMeansGeoOverlapPercent(this, numClusters, false));
                }
            }
        }
    }//End class GeoOverlappingCalcResultList

    /// <summary>
    /// Maps each taxonomy group to its list of pairwise results. The two levels record how the
    /// grouping was made.
    /// </summary>
    public class GeoOverlappingCalcGrouppedResult : Dictionary<TorleNo.TaxonomyGroup, GeoOverlappingCalcResultList>
    {
        /// <summary>
        /// May report None, meaning no upper grouping level, whereas the lower level is always a
        /// concrete TaxonomyLevel.
        /// </summary>
        public ExtendedTaxonomyLevel HighGrouppingLevel;
        public TorleNo.TaxonomyLevel LowGrouppingLevel;
        public HashSet<string> EmptyGroups = new HashSet<string>();

        public GeoOverlappingCalcGrouppedResult(ExtendedTaxonomyLevel HighGrouppingLevel, TorleNo.TaxonomyLevel LowGrouppingLevel) : base()
        {
            this.HighGrouppingLevel = HighGrouppingLevel;
            this.LowGrouppingLevel = LowGrouppingLevel;
        }
    }

    public class ExtendedTaxonomyLevel
    {
        TorleNo.TaxonomyLevel t;
        /// <summary>
        /// Starts true, so an instance made with the parameterless constructor reports None and its
        /// Level is the enum's default value.
        /// </summary>
        bool _none = true;

        public ExtendedTaxonomyLevel()
        {

        }

        public ExtendedTaxonomyLevel(TorleNo.TaxonomyLevel t)
        {
            _none=false;
            this.t = t;
        }

        public bool None
        {
            get { return _none; }
        }

        /// <summary>
        /// Meaningful only when None is false; otherwise it returns the default value of
        /// TaxonomyLevel.
        /// </summary>
        public TorleNo.TaxonomyLevel Level
        {
            get { return t; }
        }
    }
}
