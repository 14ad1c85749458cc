/*
 * Checks the statistics routines against results worked out by hand. It covers hypergeometric and
 * chi-square probabilities, index attributes read by reflection, numeric ranges and rescaling, and
 * distances between two probability matrices. It also covers covariance and Mahalanobis distance,
 * the indices and Fisher exact test of a 2x2 contingency table, and the Benjamini-Hochberg
 * correction. Each test builds its inputs inline and shares no state with the others. Most checks
 * pass a number of decimal places, so the hand results only have to agree to that precision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathUtils;
using Xunit;

namespace Tests.Jobs.EnvAnalysis
{
    /// <summary>Jobs L1-L8 (MathUtils): expected values worked out by hand in the comments.</summary>
    public class MathUtilsJobsTests
    {
        [Fact]
        public void L1_HypergeometricAndChiSquareProbabilities()
        {
            // N=10 balls, K=4 white, n=3 drawn: P(X=1) = C(4,1)C(6,2)/C(10,3) = 60/120; P(X<=1) = (20+60)/120
            Assert.Equal(0.5, Distributions.DistribHypergeometricaI(1, 4, 6, 3), 7);
            Assert.Equal(80.0 / 120, Distributions.DistribHypergeometricaAcumI(1, 4, 6, 3), 6);
            // chi-square upper tail: df=1 at 3.841459 is the 5 % point; df=2 is exp(-chi2/2); df=3 at 7.814728 is 5 %
            Assert.Equal(0.05, Distributions.DistribChiCuadrado(1, 3.841459), 4);
            // With 2 degrees of freedom the upper tail has the closed form exp(-x/2), so at x = 2
            // it must equal exp(-1) to 10 places, a far tighter check than the tabulated 5 %
            // points.
            Assert.Equal(Math.Exp(-1), Distributions.DistribChiCuadrado(2, 2), 10);
            Assert.Equal(0.05, Distributions.DistribChiCuadrado(3, 7.814728), 4);
            // bad input: negative chi-square or no degrees of freedom
            Assert.Equal(0, Distributions.DistribChiCuadrado(1, -1));
            // Both bad inputs are expected to give 0 rather than throw.
            Assert.Equal(0, Distributions.DistribChiCuadrado(0, 2));
        }

        /// <summary>
        /// One index is a field and one a read-only property, so reflection has to find both kinds
        /// of member; S is a similarity marked to become a distance as 1 - value.
        /// </summary>
        private class TwoIndices : IndexCollectionClass
        {
            [OverlapIndexAttr(name = "D", _description = "a distance", indextype = OverlapIndexAttr.IndexType.distance)]
            public double D = 0.25;
            [OverlapIndexAttr(name = "S", _description = "a similarity", OneMinusValue = true, indextype = OverlapIndexAttr.IndexType.similarity_transformable_to_dist)]
            public double S { get { return 0.75; } }
        }

        /// <summary>
        /// This class does not derive from IndexCollectionClass; it only hands GetAllIndexesInfo
        /// two members with the same index name, which is expected to throw.
        /// </summary>
        private class RepeatedIndex
        {
            [OverlapIndexAttr(name = "X")] public double A = 1;
            [OverlapIndexAttr(name = "X")] public double B = 2;
        }

        [Fact]
        public void L2_IndicesReadByReflection()
        {
            TwoIndices t = new TwoIndices();
            // The names come back with field D before property S, and the type filter keeps only
            // S.
            Assert.Equal(new[] { "D", "S" }, t.getAllIndexNamesList());
            Assert.Equal(new[] { "S" }, t.getIndexNamesList(OverlapIndexAttr.IndexType.similarity_transformable_to_dist));
            Assert.Equal(0.75, t.getIndexValue("S"));
            // S holds 0.75 and is marked OneMinusValue, so its distance is 1 - 0.75 = 0.25; D is
            // already a distance and comes back unchanged.
            Assert.Equal(0.25, t.getDistanceValue("S"));
            Assert.Equal(0.25, t.getDistanceValue("D"));
            // With the flag set, a similarity used as a distance gets an extra line saying how,
            // while D's description is returned as written.
            Assert.Equal("a similarity\nTo be used as a distance, (1-value) is calculated", t.getIndexDescription("S", true));
            Assert.Equal("a distance", t.getIndexDescription("D", true));
            Assert.Throws<Exception>(() => OverlapIndexAttr.GetAllIndexesInfo(new RepeatedIndex()));
        }

        [Fact]
        public void L3_InclusiveRangeAndRescaling()
        {
            // [2.5, 7.5] widened to the nearest listed values at or beyond each end
            NumericRangeD r = NumericRangeD.getInclusiveAdjustedRange(new NumericRangeD(2.5, 7.5), new List<double> { 0, 2, 3, 5, 8, 10 });
            // 2.5 lies between the listed 2 and 3, so the minimum drops to 2; 7.5 lies between 5
            // and 8, so the maximum rises to 8; mean (2 + 8) / 2 = 5, size 8 - 2 = 6.
            Assert.Equal(2, r.Min);
            Assert.Equal(8, r.Max);
            Assert.Equal(5, r.Mean);
            Assert.Equal(6, r.Size);
            // [0,10] -> [100,200]: 5 -> 150; 10 -> 200, excluded max -> 199
            RangeScaling s = new RangeScaling(0, 10, 100, 200);
            // Linear map: 100 + (5 - 0) * (200 - 100) / (10 - 0) = 150.
            Assert.Equal(150, s.GetDTargetValueFor(5));
            Assert.Equal(199, s.GetITargetValueFor(10, true, true));
            // -3 lies below the source range and comes back as the target minimum 100, whereas the
            // double version given 11, above the range, is expected to throw.
            Assert.Equal(100, s.GetITargetValueFor(-3, false, false));
            Assert.Throws<Exception>(() => s.GetDTargetValueFor(11));
        }

        [Fact]
        public void L4_HistogramDistancesOfTwoProbabilityMatrices()
        {
            // The third row holds a NaN in each matrix, so the whole row drops out; the zero row
            // of p1 stays and counts in every sum.
            double[,] p1 = { { 0.5, 0.5 }, { 0, 0 }, { double.NaN, 1 } };
            double[,] p2 = { { 0.25, 0.25 }, { 0.25, 0.25 }, { 1, double.NaN } };
            IndicesSimilitudMatricesProb2x2 d = TestsSimilitudMatricesProb2x2.ProbMatrixDistances(p1, p2);
            // NaN row skipped; differences 0.25 in four cells
            Assert.Equal(0.5, d.EuclideanDistance, 10);
            Assert.Equal(0.5, d.Intersection, 10);
            Assert.Equal(0.5, d.BrayCurtis, 10);                      // 2*0.5 / 2
            // The coefficient sums sqrt(p1 * p2): sqrt(0.5 * 0.25) in each first-row cell plus 0
            // for the zero row, about 0.707; the distance is sqrt(1 - coefficient).
            Assert.Equal(2 * Math.Sqrt(0.125), d.BhattacharyyaCoef, 10);
            Assert.Equal(Math.Sqrt(1 - 2 * Math.Sqrt(0.125)), d.BhattacharyyaDistance, 10);
            // Each cell adds (p1 - p2)^2 / (p1 + p2): 0.0625 / 0.75 twice in the first row and
            // 0.0625 / 0.25 twice in the second, and the sum is halved.
            Assert.Equal((2 * 0.0625 / 0.75 + 2 * 0.0625 / 0.25) / 2, d.ChiSquareDistance, 10);
            // the same values by index name, as MRGrapherJSON reads them
            Assert.Equal(0.5, d.getDistanceValue("Bray Curtis similarity"), 10);
            // Matrices of different shapes are expected to throw.
            Assert.Throws<Exception>(() => TestsSimilitudMatricesProb2x2.ProbMatrixDistances(new double[2, 2], new double[2, 3]));
        }

        [Fact]
        public void L5_CovarianceAndMahalanobisDistance()
        {
            int[,] m1 = { { 1, 2 }, { 3, 4 } };
            int[,] m2 = { { 1, 1 }, { 1, 3 } };
            // Each matrix is read as one variable over 4 cells: m1 gives 1,2,3,4 and m2 gives
            // 1,1,1,3, with means 2.5 and 1.5. Dividing by n = 4, the cross products 0.75 + 0.25 -
            // 0.25 + 2.25 = 3 give cov 3/4.
            double[,] cov = TestsSimilitudMatricesProb2x2.MatrizCovarianzas(m1, m2, 4);
            // var1 = 1.25, var2 = 0.75, cov = 0.75
            Assert.Equal(1.25, cov[0, 0], 10);
            Assert.Equal(0.75, cov[1, 1], 10);
            Assert.Equal(0.75, cov[0, 1], 10);
            // These entries give the determinant 1.25 * 0.75 - 0.75^2 = 0.375, from which the
            // inverse used for the Mahalanobis distance follows.
            Assert.Equal(0.75, cov[1, 0], 10);
            // inverse = [[2,-2],[-2,10/3]]; mu = (2.5, 1.5): 12.5 - 15 + 7.5 = 5
            Assert.Equal(Math.Sqrt(5), TestsSimilitudMatricesProb2x2.MahalanobisDist(m1, m2, 4, cov), 8);
            Assert.Throws<Exception>(() => TestsSimilitudMatricesProb2x2.MahalanobisDist(m1, new int[3, 2], 4, cov));
            // counts above 46340 square past int
            Assert.Equal(0, TestsSimilitudMatricesProb2x2.MatrizCovarianzas(new int[,] { { 50000 } }, new int[,] { { 0 } }, 1)[0, 0], 6);
        }

        [Fact]
        public void L6_IndicesOfA2x2Table()
        {
            // a (both) = 3, only A = 1, only B = 1, neither = 3; every expected cell is 2
            IndicesSimilitudTablasContigencia2x2Record r = TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(1, 1, 3, 3);
            // Map 1 has the 3 shared cells plus 1 of its own, making 4; the four cells of the
            // table sum to 8.
            Assert.Equal(4, r.TotalMap1Cells);
            Assert.Equal(8, r.TotalAllCells);
            Assert.Equal(0.75, r.SorensenReal, 10);                  // 6 / 8
            Assert.Equal(0.5, r.SorensenEsperado, 10);               // 4 / 8
            Assert.Equal(2, r.ChiCuadrado, 10);                      // 4 * 1/2
            // Upper tail of chi-square with 1 degree of freedom at 2.
            Assert.Equal(0.157299, r.pValueChiCuad, 5);
            // (3*3 - 1*1) / sqrt(4*4*4*4), the product of the four margins.
            Assert.Equal(0.5, r.CorrelationCoef, 10);                // 8 / 16
            Assert.Equal(0.8, r.YuleQ, 10);                          // 8 / 10
            Assert.Equal(0.5, r.CramerV, 10);                        // sqrt(2/8)
            // 3*3 / (1*1).
            Assert.Equal(9, r.OddsRatio, 10);
            // hypergeometric (4 of 8, 4 drawn): P(0..3) = 1,16,36,16 /70 -> lower tail mid-p = (53 + 8)/70
            Assert.Equal(61.0 / 70, r.FisherLowerTailMidP, 6);

            // Yates: an expected cell below 5 -> (|1|-0.5)^2/2 * 4
            Assert.Equal(0.5, TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(1, 1, 3, 3, true).ChiCuadrado, 10);
            // a zero cell: 0.5 added to every cell of the odds ratio
            Assert.Equal(3.5 * 3.5 / (0.5 * 2.5), TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(0, 2, 3, 3).OddsRatio, 10);
            // empty table: NaN indices become 0
            IndicesSimilitudTablasContigencia2x2Record empty = TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(0, 0, 0, 0);
            Assert.Equal(0, empty.SorensenReal);
            Assert.Equal(0, empty.CorrelationCoef);
            Assert.Equal(0, empty.ChiCuadrado);

            // the reversed copy gives each map its own expected overlap, and reversing twice gives them back
            IndicesSimilitudTablasContigencia2x2Record t = TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(1, 3, 2, 4);
            // With these arguments the two maps have different totals, so their expected overlap
            // percents differ and a swap is visible.
            Assert.NotEqual(t.TotalMap1ExpectedOverlapPercent, t.TotalMap2ExpectedOverlapPercent);
            Assert.Equal(t.TotalMap2ExpectedOverlapPercent, t.GetCopy(true).TotalMap1ExpectedOverlapPercent, 10);
            Assert.Equal(t.TotalMap1ExpectedOverlapPercent, t.GetCopy(true).TotalMap2ExpectedOverlapPercent, 10);
            Assert.Equal(t.TotalMap1ExpectedOverlapPercent, t.GetCopy(true).GetCopy(true).TotalMap1ExpectedOverlapPercent, 10);
        }

        [Fact]
        public void L7_BenjaminiHochbergTakesTheRunningMinimum()
        {
            // p*N/rank = 0.04, 0.024, 0.01733, 0.2 -> running minimum from the top
            Dictionary<int, double> q = TestsSimilitudTablasContigencia2x2.AplicarCorreccionFDR(new List<double> { 0.2, 0.010, 0.013, 0.012 });
            // Keys are positions in the input list, not ranks: position 0 held 0.2, the largest p,
            // and keeps 0.2 * 4 / 4.
            Assert.Equal(0.2, q[0], 10);
            // Positions 1 to 3 hold ranks 1 to 3 (0.010, 0.012, 0.013); each takes the rank-3
            // value 0.013 * 4 / 3 = 0.01733, the least of its own and every higher rank's value.
            Assert.Equal(0.013 * 4 / 3, q[1], 10);
            Assert.Equal(0.013 * 4 / 3, q[2], 10);
            Assert.Equal(0.013 * 4 / 3, q[3], 10);
        }

        [Fact]
        public void L8_FisherExactTest()
        {
            // same table as L6: P(table) = 16/70; left = P(X<=3) = 69/70; right = P(X>=3) = 17/70; two-sided = P(0,1,3,4) = 34/70
            TestsSimilitudTablasContigencia2x2.FisherResultClass f = TestsSimilitudTablasContigencia2x2.TestExactoDeFisherI(3, 1, 1, 3);
            // The tails run over the first cell's count X, here 3: P(X=3) = C(4,3)C(4,1)/C(8,4) =
            // 16/70.
            Assert.Equal(16.0 / 70, f.ProbCasoReal, 6);
            Assert.Equal(69.0 / 70, f.OneSidedProbLeft, 6);
            Assert.Equal(17.0 / 70, f.OneSidedProbRight, 6);
            Assert.Equal(34.0 / 70, f.TwoSidedSumOfSmallPs, 6);
            // Mid-p counts half of the observed table: left is 53/70 + 8/70, right is P(X=4) 1/70
            // + 8/70.
            Assert.Equal(61.0 / 70, f.LeftSideMidP, 6);
            Assert.Equal(9.0 / 70, f.RightSideMidP, 6);
            // 36/70 equals 1 - 34/70, and here P(X=2) as well. In the last case P(x) =
            // C(8,x)C(6,7-x)/3432 for x = 1..7 gives 8, 168, 840, 1400, 840, 168, 8, so the tied
            // P(6) must count as no larger than the observed P(2).
            Assert.Equal(36.0 / 70, f.ProbAsociacionDosColas, 6);
            // margins 7/7 and 8/6: P(2) = P(6) = 168/3432 (a tie), two-sided = P(1,2,6,7) = 352/3432 = 4/39
            Assert.Equal(4.0 / 39, TestsSimilitudTablasContigencia2x2.TestExactoDeFisherI(2, 5, 6, 1).TwoSidedSumOfSmallPs, 6);
        }
    }
}
