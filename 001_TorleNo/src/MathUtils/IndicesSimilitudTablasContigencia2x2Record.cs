/*
 * Stores the results of comparing two maps through a 2x2 contingency table: observed and expected
 * Sørensen-based ESP, correlation, Yule Q, chi-square and Fisher results, and cell totals. Only
 * SorensenReal, SorensenEsperado, CorrelationCoef and YuleQ carry OverlapIndexAttr, so only they
 * are reachable through the inherited index lookups. GetCopy can swap the roles of the two maps.
 * The teoricaReversed flag records that swap so the expected-overlap properties pick the matching
 * cells of the expected table. The percentage properties are derived from the stored totals and
 * the chi-square result, not stored.
 */
using System.Linq;

namespace MathUtils
{
    public class IndicesSimilitudTablasContigencia2x2Record : IndexCollectionClass
    {

        [OverlapIndexAttr(name = "Observed ESP",
            _description = "Observed fraction of shared presences (ESP)\n" +
                "ESP is derived from the Sørensen similarity index.\n" +
                " ESP has proven to be a strong predictor of the similarity (overlap) of species distributions.\n" +
                "Values close to 1 reflect strong similarity while values close to 0 reflect strong dissimilarity",
            OneMinusValue = true,
            indextype = OverlapIndexAttr.IndexType.similarity_transformable_to_dist)]
        public double SorensenReal = 0;
        [OverlapIndexAttr(name = "Expected ESP",
            _description = "Expected fraction of shared presences (ESP)\n" +
                "ESP is derived from the Sørensen similarity index.\n" +
                " ESP has proven to be a strong predictor of the similarity (overlap) of species distributions.\n" +
                "Values close to 1 reflect strong similarity while values close to 0 reflect strong dissimilarity",
            OneMinusValue = true,
            indextype = OverlapIndexAttr.IndexType.similarity_transformable_to_dist)]
        public double SorensenEsperado = 0;
        /// <summary>
        /// Source of ChiCuadrado, pValueChiCuad and the expected table Teorica. ChiCuadrado and
        /// pValueChiCuad read it without a null check, so it must be assigned before either is
        /// read.
        /// </summary>
        public TestsSimilitudTablasContigencia2x2.ChiCuadradoResultClass ChiCuadradoResult;
        public double pValueChiCuadCorrected;

        /// <summary>
        /// A reversed copy swaps TotalMap1Cells and TotalMap2Cells. TotalAllCells and
        /// TotalOverlappingCells do not depend on map order and are copied as they are.
        /// </summary>
        public double TotalAllCells = 0;
        public double TotalMap1Cells = 0;
        public double TotalMap2Cells = 0;

        public double TotalOverlappingCells = 0;
        public double OddsRatio = 0;

        /// <summary>
        /// OneMinusValue is false and the type is similarity_not_transformable, so getDistanceValue
        /// returns the raw value in [-1, 1].
        /// </summary>
        [OverlapIndexAttr(name = "Correlation coefficient",
        _description = "This value corresponds to the widely used correlation coefficient, \n" +
            "also called phi coefficient (𝜙) of the observed contingency table\n " +
            "This coefficient ranges from -1 to 1, where +1 indicates total similarity/overlap;\n" +
            "-1 indicates total dissimilarity/segregation; and 0 indicates no relationship",
        OneMinusValue = false,
        indextype = OverlapIndexAttr.IndexType.similarity_not_transformable)]
        public double CorrelationCoef = 0;
        [OverlapIndexAttr(name = "Yule Q",
        _description =
            "This value corresponds to the widely used Yule's Q coefficient, \n" +
            "A range from -1 to +1. A value close to +1 indicates a strong positive association between A and B.\n" +
            " A value close to -1 indicates a strong negative association; and Q=0 indicates no relationship",
        OneMinusValue = false,

        indextype = OverlapIndexAttr.IndexType.similarity_not_transformable)]

        public double YuleQ;
        public double CramerV;

        public double FisherLowerTailMidP;
        public double FisherLowerTailMidPCorrected;

        /// <summary>
        /// Marked NonSerialized, so a deserialized record starts with false and reads Teorica in
        /// the unswapped order.
        /// </summary>
        [System.NonSerialized]
        private bool teoricaReversed = false;

        public IndicesSimilitudTablasContigencia2x2Record()
        {
        }
        public IndicesSimilitudTablasContigencia2x2Record GetCopy(bool reversed = false)
        {
            var ret = new IndicesSimilitudTablasContigencia2x2Record();
            ret.SorensenReal = SorensenReal;
            ret.SorensenEsperado = SorensenEsperado;
            ret.FisherLowerTailMidP = FisherLowerTailMidP;
            ret.FisherLowerTailMidPCorrected = FisherLowerTailMidPCorrected;
            ret.ChiCuadradoResult = ChiCuadradoResult;
            ret.pValueChiCuadCorrected = pValueChiCuadCorrected;
            ret.TotalAllCells = TotalAllCells;
            ret.TotalOverlappingCells = TotalOverlappingCells;
            ret.OddsRatio = OddsRatio;
            ret.CorrelationCoef = CorrelationCoef;
            ret.YuleQ = YuleQ;
            ret.CramerV = CramerV;
            // Combines the stored flag and the request with XOR, so reversing an already reversed
            // copy restores the original orientation: true != true gives false.
            ret.teoricaReversed = teoricaReversed != reversed;
            if (reversed)
            {
                ret.TotalMap2Cells = TotalMap1Cells;
                ret.TotalMap1Cells = TotalMap2Cells;
            }
            else
            {
                ret.TotalMap1Cells = TotalMap1Cells;
                ret.TotalMap2Cells = TotalMap2Cells;

            }
            return ret;
        }

        public double ChiCuadrado
        {
            get
            {
                return ChiCuadradoResult.ChiCuadrado;
            }
        }

        public double pValueChiCuad
        {
            get
            {
                return ChiCuadradoResult.pValue;
            }
        }

        public double TotalMap1ExpectedOverlapPercent
        {
            get
            {
                // Gives the expected overlap as a percent of map 1's expected presences, with
                // Teorica[2] as the shared cell. For Teorica [30, 10, 20] this is 20 * 100 / (30 +
                // 20) = 40. After a reversal, index 1 is used instead: 20 * 100 / (10 + 20) =
                // 66.7. A missing result or table yields 0.
                if (ChiCuadradoResult == null || ChiCuadradoResult.Teorica == null) return 0;
                else return (ChiCuadradoResult.Teorica[2] * 100.0 / (ChiCuadradoResult.Teorica[teoricaReversed ? 1 : 0] + ChiCuadradoResult.Teorica[2]));
            }

        }

        public double TotalMap2ExpectedOverlapPercent
        {
            get
            {
                // Mirrors the map 1 case with indexes 0 and 1 exchanged, so a reversed copy
                // reports the other map's figure here.
                if (ChiCuadradoResult == null || ChiCuadradoResult.Teorica == null) return 0;
                else return (ChiCuadradoResult.Teorica[2] * 100.0 / (ChiCuadradoResult.Teorica[teoricaReversed ? 0 : 1] + ChiCuadradoResult.Teorica[2]));
            }
        }

        public double TotalMap1RealOverlapPercent
        {
            get
            {
                // Gives the share of map 1 cells that overlap: 25 overlapping cells out of 100
                // gives 25. The zero check returns 0 for an empty map instead of dividing by zero.
                if (TotalMap1Cells == 0) return 0;
                else return TotalOverlappingCells * 100.0 / TotalMap1Cells;
            }
        }

        public double TotalMap2RealOverlapPercent
        {
            get
            {
                // Same ratio against map 2. Because GetCopy swaps the two totals, a reversed copy
                // exchanges the two real percentages.
                if (TotalMap2Cells == 0) return 0;
                else return TotalOverlappingCells * 100.0 / TotalMap2Cells;
            }
        }
    }
}
