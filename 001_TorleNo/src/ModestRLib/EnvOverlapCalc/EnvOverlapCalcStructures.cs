/*
 * Holds the inputs and outputs of an environmental overlap calculation between pairs of maps. A
 * parameter object bundles a presence map and a name with derived matrices that ClearCachedData
 * resets to null. A result pairs two parameters with similarity indices and null-test counters,
 * and GetReversed can mirror it. A result list gathers pairwise results and per-map statistics; it
 * also builds a richness matrix one probability matrix at a time through AddToRichness, which
 * ExportImageRichness then renders to a JPEG. A grouped result keys such lists by taxonomy group.
 */
using TorleNo;
using MathUtils;
using ModestRLib.Clustering;
using ModestRLib.ColorUtils;
using ModestRLib.EnvLayer2D;
using ModestRLib.GeoOverlapCalc;
using ModestRLib.MRGrapherJSON;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace ModestRLib.EnvOverlapCalc
{
    public class EnvOverlappingCalcParam : IOverlappingCalcParam
    {
        public EnvOverlappingCalcParam(RasteredMapSparseMatrix OverlapMap, string MapName)
        {
            this.OverlapMap = OverlapMap;
            this.MapName = MapName;
        }

        /// <summary>
        /// The name comes from the group's lower group name; if that is blank, the MapName getter
        /// falls back to "MapX".
        /// </summary>
        public EnvOverlappingCalcParam(RasteredMapSparseMatrix OverlapMap, TaxonomyGroup TaxonGroup)
        {
            this.OverlapMap = OverlapMap;
            this.TaxonGroup = TaxonGroup;
            this.MapName = TaxonGroup.GetLowerGroupName();
        }

        /// <summary>
        /// Only the three derived matrices are dropped; OverlapMap, TaxonGroup and the name are
        /// kept.
        /// </summary>
        public void ClearCachedData()
        {
            this.PresenceBinaryMatrix = null;
            this.RegionEnvLayerMatrix = null;
            this.ProbabilityMatrix = null;
        }

        private string _MapName;

        /// <summary>
        /// Area presence map of the given overlapping parameter
        /// </summary>
        public RasteredMapSparseMatrix OverlapMap = null;

        /// <summary>
        /// Merging of both species in the studied area. It's only used when the second layer is the merge of two biogeographical layers
        /// </summary>
        public TaxonomyGroup TaxonGroup;

        /// <summary>
        /// Site-by-species binary matrix of which species are present in a site
        /// </summary>
        public BinaryMatrix PresenceBinaryMatrix;

        /// <summary>
        ///  Region-to-point matrix, where a region is a col of regions x rows of regions and a point is a bio var-var env val point (ie 19 bio vars, ie 19-dim var points)
        /// </summary>
        public PointD[,] RegionEnvLayerMatrix = null;

        /// <summary>
        /// Environmental probability for point (ie 19-dim var point) and the whole area TaxonomyName
        /// </summary>
        public double[,] ProbabilityMatrix = null;

        public string MapName
        {
            get
            {
                // A null, empty or whitespace name is replaced by "MapX" and stored, so the setter
                // can never make the getter return blank.
                if (string.IsNullOrWhiteSpace(_MapName)) _MapName = "MapX";
                return _MapName;
            }
            set
            {
                _MapName = value;
            }
        }

        /// <summary>
        /// Returns the same defaulted value as the MapName property.
        /// </summary>
        public string getMapName()
        {
            return MapName;
        }
    }

    public class EnvOverlappingCalcResult : IOverlappingCalcResult
    {
        public EnvOverlappingCalcResult() { }

        public EnvOverlappingCalcParam Map1;
        public EnvOverlappingCalcParam Map2;

        public int NullTestNumVecesMayor;
        public int NullTestNumVecesMayorIgual;
        public int NullTestNumVecesAlMenosUnoMayorIgual;

        /// <summary>
        /// The comparison is by reference and ignores order, so a result built with Map1 = A and
        /// Map2 = B also matches the call (B, A).
        /// </summary>
        public bool ContainsMaps(EnvOverlappingCalcParam m1, EnvOverlappingCalcParam m2)
        {
            return (m1 == Map1 && m2 == Map2) || (m1 == Map2 && m2 == Map1);
        }

        /// <summary>
        /// Both index records are created with the object, so they are non-null unless later
        /// reassigned.
        /// </summary>
        public IndicesSimilitudTablasContigencia2x2Record IndicesSimilitudTablaContin2x2 = new IndicesSimilitudTablasContigencia2x2Record();
        public IndicesSimilitudMatricesProb2x2 IndicesSimilitudHistogramas = new IndicesSimilitudMatricesProb2x2(true);
        public int NullTestPasadas = 0;

        /// <summary>
        /// The result is a new object with Map1 and Map2 swapped. Both index records go through
        /// GetCopy(true), and the null-test counters are copied unchanged.
        /// </summary>
        public EnvOverlappingCalcResult GetReversed()
        {
            EnvOverlappingCalcResult res = new EnvOverlappingCalcResult();
            res.Map1 = this.Map2;
            res.Map2 = this.Map1;

            res.IndicesSimilitudTablaContin2x2 = this.IndicesSimilitudTablaContin2x2.GetCopy(true);
            res.IndicesSimilitudHistogramas = this.IndicesSimilitudHistogramas.GetCopy(true);
            res.NullTestPasadas = this.NullTestPasadas;
            res.NullTestNumVecesMayor = this.NullTestNumVecesMayor;
            res.NullTestNumVecesMayorIgual = this.NullTestNumVecesMayorIgual;
            res.NullTestNumVecesAlMenosUnoMayorIgual = this.NullTestNumVecesAlMenosUnoMayorIgual;

            return res;
        }

        public IOverlappingCalcParam getMap1()
        {
            return Map1;
        }
        public IOverlappingCalcParam getMap2()
        {
            return Map2;
        }

        public IndicesSimilitudTablasContigencia2x2Record getIndicesSimilitudTablasContigencia2x2()
        {
            return IndicesSimilitudTablaContin2x2;
        }

        public IndicesSimilitudMatricesProb2x2 getIndicesSimilitudHistogramas()
        {
            return IndicesSimilitudHistogramas;
        }
    }

    public class EnvOverlappingCalcResultSingle
    {
        public EnvOverlappingCalcParam Map;
    }

    public class EnvOverlappingCalcResultList : List<EnvOverlappingCalcResult>
    {
        /// <summary>
        /// Keyed by parameter reference, like ContainsMaps.
        /// </summary>
        public Dictionary<EnvOverlappingCalcParam, XYstats> StatsByMap = new Dictionary<EnvOverlappingCalcParam, XYstats>();

        public int[,] RichnessMatrix;

        public class XYstats
        {
            public StatsSummaryRecord XStats;
            public StatsSummaryRecord YStats;
            public int NumPointsInRegion;
        }

        public HashSet<string> EmptyMaps = new HashSet<string>();

        private KMeansResultCollection RealOverlapPercentKMeansResult;
        private KMeansResultCollection ExpectedOverlapPercentKMeansResult;

        public int NumPointsInLayer;

        public KMeansResultCollection getRealOverlapPercentKMeansResult()
        {
            return RealOverlapPercentKMeansResult;
        }

        public KMeansResultCollection getExpectedOverlapPercentKMeansResult()
        {
            return ExpectedOverlapPercentKMeansResult;
        }

        /// <summary>
        /// With fewer than two results, both clusterings are cleared. A numClusters of 1 or less,
        /// including the default -1, asks for the best clustering; any larger value fixes the
        /// cluster count. The true and false arguments select the real and the expected overlap
        /// percent, matching the field they fill.
        /// </summary>
        public void CalculateKMeansClusters(int numClusters = -1)
        {
            if (this.Count < 2)
            {
                this.RealOverlapPercentKMeansResult = null;
                this.ExpectedOverlapPercentKMeansResult = null;
                return;
            }

            if (numClusters <= 1)
            {
                RealOverlapPercentKMeansResult = OverlapKmeansCalc.GetBestKMeansEnvOverlapPercent(this, true);
                ExpectedOverlapPercentKMeansResult = OverlapKmeansCalc.GetBestKMeansEnvOverlapPercent(this, false);
            }
            else
            {
                RealOverlapPercentKMeansResult = new KMeansResultCollection(OverlapKmeansCalc.GetKMeansEnvOverlapPercent(this, numClusters, true));
                ExpectedOverlapPercentKMeansResult = new KMeansResultCollection(OverlapKmeansCalc.GetKMeansEnvOverlapPercent(this, numClusters, false));
            }
        }

        /// <summary>
        /// The first call sizes the matrix from that probability matrix. Later calls loop over the
        /// stored dimensions, so each later matrix must be at least that large. Math.Max turns a -1
        /// marker from ExportImageRichness back into 0 before counting. For example, a cell that is
        /// positive in three added matrices ends at 3. Rows are split across parallel tasks, so no
        /// cell is written by two tasks.
        /// </summary>
        public void AddToRichness(double[,] probMatrix)
        {
            if (this.RichnessMatrix == null) this.RichnessMatrix = new int[probMatrix.GetLength(0), probMatrix.GetLength(1)];
            Parallel.For(0, this.RichnessMatrix.GetLength(0), (i) =>
            {
                for (int j = 0; j < RichnessMatrix.GetLength(1); j++)
                {
                    if (probMatrix[i, j] > 0) RichnessMatrix[i, j] = Math.Max(RichnessMatrix[i, j], 0) + 1;
                }
            });
        }

        public void ExportImageRichness(string filename, EnvironmentalPolarMatrix2D envLayerMatrix)
        {
            int[,] ELdensitymatrix;
            int tempminvalue;
            // The density matrix is built at the richness matrix's row count, so the [i, j]
            // indexes below line up.
            envLayerMatrix.GetPolarDensityMatrix(envLayerMatrix.GetVectorMatrix(), this.RichnessMatrix.GetLength(0), out ELdensitymatrix, out tempminvalue);

            Parallel.For(0, this.RichnessMatrix.GetLength(0), (i) =>
            {
                for (int j = 0; j < RichnessMatrix.GetLength(1); j++)
                {
                    // Cells that have environmental density but no species are marked -1 in place.
                    // This sets them apart from cells with no data, and the change persists in
                    // RichnessMatrix.
                    if (ELdensitymatrix[i, j] > 0 && RichnessMatrix[i, j] == 0) RichnessMatrix[i, j] = -1;
                }
            });

            // Axis labels are cut to at most 6 characters.
            List<string> xyzaxes = envLayerMatrix.getOriginalVarList().Select(op => op.Length > 6 ? op.Substring(0, 6) : op).ToList();

            Bitmap backgroundImage = envLayerMatrix.PaintDensityDataMap(this.RichnessMatrix, new System.Drawing.Size(1000, 1000), xyzaxes, Color.Gray, 15);

            Image res = null;
            try
            {
                MatrixUtils.MatrixCalculus.GetMinMaxValues(this.RichnessMatrix, out var minValue, out var maxValue);
                var cs = new ColorScale(1, maxValue, ColorScale.Style.HeatScale);
                cs.NumDecimalsToShow = 0;
                // The count passed to the scale is the maximum richness, capped at 6 and raised to
                // at least 2: a maximum of 4 gives 4, 10 gives 6, and 1 gives 2.
                int num = Math.Min(maxValue, 6);
                res = cs.AddColorScaleToImage(backgroundImage, Math.Max(2, num));
            }
            catch
            {
                res = backgroundImage;
            }

            // The output is always written with a .JPG extension at quality 100, whatever
            // extension the caller gave.
            filename = Path.ChangeExtension(filename, ".JPG");
            try
            {
                ImageUtils.saveJpegFile(filename, res, 100L);
            }
            finally
            {
                // The scaled image is disposed only when it is a different object from the
                // background, so the same bitmap is not disposed twice.
                if (res != null && !ReferenceEquals(res, backgroundImage)) res.Dispose();
                backgroundImage?.Dispose();
            }
        }
    }

    /// <summary>
    /// Maps each taxonomy group at the lower level to its list of pairwise results; the two levels
    /// are only recorded here.
    /// </summary>
    public class EnvOverlappingCalcGrouppedResult : Dictionary<TaxonomyGroup, EnvOverlappingCalcResultList>
    {
        public ExtendedTaxonomyLevel HighGrouppingLevel;
        public TaxonomyLevel LowGrouppingLevel;
        public EnvOverlappingCalcGrouppedResult(ExtendedTaxonomyLevel HighGrouppingLevel, TaxonomyLevel LowGrouppingLevel) : base()
        {
            this.HighGrouppingLevel = HighGrouppingLevel;
            this.LowGrouppingLevel = LowGrouppingLevel;
        }

        public HashSet<string> EmptyGroups = new HashSet<string>();
    }
}
