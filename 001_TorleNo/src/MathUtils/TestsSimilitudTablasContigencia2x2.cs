/*
 * Computes association and similarity measures for a 2x2 contingency table of cell counts for two
 * maps: cells in both, only in A, only in B, and in neither.
 * IndicesSimilitudTablaContingenciaBidim is the entry point. It fills a record with chi-square
 * (optionally Yates-corrected), a Fisher lower-tail mid-p, observed and expected Sorensen, odds
 * ratio, phi, Yule's Q and Cramer's V, and replaces NaN results with 0. The Fisher routines build
 * hypergeometric probabilities from logarithms of binomial coefficients and add up tails in
 * parallel loops whose shared sums are updated under a lock. AplicarCorreccionFDR adjusts a list
 * of p-values independently of the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static TorleNo.Utils;
using System.Numerics;

namespace MathUtils
{
    public class TestsSimilitudTablasContigencia2x2
    {
        #region "ChiCuadrado2x2"

        /// <summary>
        /// Takes the cells in the order (SoloA, SoloB, AB, NoANoB), while ChiCuadradoTablaBidim and
        /// the Fisher methods take (AB, SoloB, SoloA, NoANoB). The calls below reorder the
        /// arguments to match.
        /// </summary>
        public static IndicesSimilitudTablasContigencia2x2Record IndicesSimilitudTablaContingenciaBidim(
            double TotalSoloA,
            double TotalSoloB,
            double TotalAB,
            double TotalNoANoB,
            bool aplicarCorrecYates = false)
        {
            IndicesSimilitudTablasContigencia2x2Record index = new IndicesSimilitudTablasContigencia2x2Record();
            index.TotalMap1Cells = TotalSoloA + TotalAB;
            index.TotalMap2Cells = TotalSoloB + TotalAB;
            index.TotalOverlappingCells = TotalAB;
            index.TotalAllCells = TotalSoloA + TotalSoloB + TotalAB + TotalNoANoB;
            if (double.IsNaN(index.TotalMap1Cells)) { index.TotalMap1Cells = 0; }
            if (double.IsNaN(index.TotalMap2Cells)) { index.TotalMap2Cells = 0; }
            if (double.IsNaN(index.TotalOverlappingCells)) { index.TotalOverlappingCells = 0; }
            if (double.IsNaN(index.TotalAllCells)) { index.TotalAllCells = 0; }
            index.ChiCuadradoResult = ChiCuadradoTablaBidim(TotalAB, TotalSoloB, TotalSoloA, TotalNoANoB, aplicarCorrecYates);
            // The double counts are cast to int here, so any fractional part is dropped before the
            // Fisher mid-p is computed.
            index.FisherLowerTailMidP = FisherLowerTailMidP((int)TotalAB, (int)TotalSoloB, (int)TotalSoloA, (int)TotalNoANoB);
            // Sorensen divides by 2AB+SoloA+SoloB, so an empty table is given 0 instead of 0/0.
            if (TotalAB + TotalSoloA + TotalSoloB != 0)
            {
                index.SorensenReal = Sorensen(TotalAB, TotalSoloA, TotalSoloB);
            }
            else index.SorensenReal = 0;
            // Indices 2, 0 and 1 are iTotalAB, iTotalSoloA and iTotalSoloB, so this is the
            // Sorensen index the expected counts would give.
            if (index.ChiCuadradoResult.Teorica[2] + index.ChiCuadradoResult.Teorica[0] + index.ChiCuadradoResult.Teorica[1] != 0)
            {
                index.SorensenEsperado = Sorensen(index.ChiCuadradoResult.Teorica[2], index.ChiCuadradoResult.Teorica[0], index.ChiCuadradoResult.Teorica[1]);
            }
            else index.SorensenEsperado = 0;

            index.OddsRatio = OddsRatio(TotalSoloA, TotalSoloB, TotalAB, TotalNoANoB);
            if (double.IsNaN(index.OddsRatio)) { index.OddsRatio = 0; }
            index.CorrelationCoef = CorrelationCoefPhi(TotalSoloA, TotalSoloB, TotalAB, TotalNoANoB);
            if (double.IsNaN(index.CorrelationCoef)) { index.CorrelationCoef = 0; }
            index.YuleQ = YuleQ(TotalSoloA, TotalSoloB, TotalAB, TotalNoANoB);
            if (double.IsNaN(index.YuleQ)) { index.YuleQ = 0; }
            // Passing 1 and 1 makes m equal 0 inside CramerV, which then uses 1, so V is
            // sqrt(chi²/N). Using the chi-square example below: sqrt(36.95/100) ≈ 0.608.
            index.CramerV = CramerV(index.ChiCuadradoResult.ChiCuadrado, index.TotalAllCells, 1, 1);
            if (double.IsNaN(index.CramerV)) { index.CramerV = 0; }

            return index;
        }

        /// <summary>
        /// Se calcula la razón de ventajas
        /// </summary>
        /// <param name="TotalSoloA"></param>
        /// <param name="TotalSoloB"></param>
        /// <param name="TotalAB"></param>
        /// <param name="TotalNoANoB"></param>
        /// <returns></returns>
        public static double OddsRatio(double TotalSoloA, double TotalSoloB, double TotalAB, double TotalNoANoB)
        {
            // When any cell is zero, 0.5 is added to all four cells so the ratio stays finite.
            // Example: AB=10, NoANoB=80, SoloA=0, SoloB=5 gives (10.5·80.5)/(0.5·5.5) ≈ 307.4.
            if (TotalSoloA != 0 && TotalSoloB != 0 && TotalAB != 0 && TotalNoANoB != 0)
            {
                return (TotalAB * TotalNoANoB) / (TotalSoloA * TotalSoloB);
            }
            else
            {
                return ((TotalAB + 0.5) * (TotalNoANoB + 0.5)) / ((TotalSoloA + 0.5) * (TotalSoloB + 0.5));
            }
        }

        /// <summary>
        /// Se calcula la Correlación phi
        /// </summary>
        /// <param name="TotalSoloA"></param>
        /// <param name="TotalSoloB"></param>
        /// <param name="TotalAB"></param>
        /// <param name="TotalNoANoB"></param>
        /// <returns></returns>
        public static double CorrelationCoefPhi(double TotalSoloA, double TotalSoloB, double TotalAB, double TotalNoANoB)
        {
            // The four margins are the row and column totals. If any margin is zero, the numerator
            // is also zero and the result is NaN, which the caller replaces with 0.
            double sum1 = TotalAB + TotalSoloA;
            double sum2 = TotalSoloB + TotalNoANoB;
            double sum3 = TotalAB + TotalSoloB;
            double sum4 = TotalSoloA + TotalNoANoB;
            double prod = sum1 * sum2 * sum3 * sum4;
            return ((TotalAB * TotalNoANoB) - (TotalSoloB * TotalSoloA)) / Math.Sqrt(prod);
        }

        /// <summary>
        /// Se calcula la Q de Yule
        /// </summary>
        /// <param name="TotalSoloA"></param>
        /// <param name="TotalSoloB"></param>
        /// <param name="TotalAB"></param>
        /// <param name="TotalNoANoB"></param>
        /// <returns></returns>
        public static double YuleQ(double TotalSoloA, double TotalSoloB, double TotalAB, double TotalNoANoB)
        {
            // Ranges from -1 to 1 for non-negative counts. When both products are zero the result
            // is 0/0 = NaN, which the caller replaces with 0.
            return ((TotalAB * TotalNoANoB) - (TotalSoloB * TotalSoloA)) / ((TotalAB * TotalNoANoB) + (TotalSoloB * TotalSoloA));
        }

        /// <summary>
        /// Se calcula la V de Cramer
        /// </summary>
        /// <param name="chiCuadrado"></param>
        /// <param name="NTamañoMuestra"></param>
        /// <param name="NumFilasTabla"></param>
        /// <param name="NumColumnasTabla"></param>
        /// <returns></returns>
        public static double CramerV(double chiCuadrado, double NTamañoMuestra, int NumFilasTabla, int NumColumnasTabla)
        {
            // For a 2x2 table callers pass 1 and 1, which gives 0 here, and the guard then uses 1
            // so the division stays defined.
            double m = Math.Min(NumFilasTabla - 1, NumColumnasTabla - 1);
            if (m == 0)
                m = 1;
            return Math.Sqrt(chiCuadrado / (NTamañoMuestra * m));
        }

        /// <summary>
        /// Test Chi cuadrado de una tabla bidimensional
        /// </summary>
        /// <param name="TotalAB"></param>
        /// <param name="TotalSoloB"></param>
        /// <param name="TotalSoloA"></param>
        /// <param name="TotalNoANoB"></param>
        /// <returns></returns>
        public static ChiCuadradoResultClass ChiCuadradoTablaBidim(double TotalAB, double TotalSoloB, double TotalSoloA, double TotalNoANoB, bool aplicarCorrecYates = false)
        {
            ChiCuadradoResultClass result = new ChiCuadradoResultClass();
            result.Observacion[ChiCuadradoResultClass.iTotalSoloA] = TotalSoloA;
            result.Observacion[ChiCuadradoResultClass.iTotalSoloB] = TotalSoloB;
            result.Observacion[ChiCuadradoResultClass.iTotalAB] = TotalAB;
            result.Observacion[ChiCuadradoResultClass.iTotalNoANoB] = TotalNoANoB;
            // The four totals are the two row margins (A present, A absent) and the two column
            // margins (B present, B absent). TotalMap2 holds the A-absent row.
            double TotalGlobal = result.Observacion.Sum();
            double TotalMap1 = TotalAB + TotalSoloA;
            double TotalMap2 = TotalSoloB + TotalNoANoB;
            double TotalCommonCellsSite1 = TotalAB + TotalSoloB;
            double TotalNotCommonCellsSite2 = TotalSoloA + TotalNoANoB;

            // Each expected count is row total × column total / N. Example: AB=10, SoloA=5,
            // SoloB=5, NoANoB=80 gives expected 2.25, 12.75, 12.75 and 72.25.
            result.Teorica[ChiCuadradoResultClass.iTotalAB] = TotalCommonCellsSite1 * TotalMap1 / TotalGlobal;
            result.Teorica[ChiCuadradoResultClass.iTotalSoloA] = TotalMap1 * TotalNotCommonCellsSite2 / TotalGlobal;
            result.Teorica[ChiCuadradoResultClass.iTotalSoloB] = TotalCommonCellsSite1 * TotalMap2 / TotalGlobal;
            result.Teorica[ChiCuadradoResultClass.iTotalNoANoB] = TotalMap2 * TotalNotCommonCellsSite2 / TotalGlobal;

            double resta = 0;
            // The Yates 0.5 is subtracted only when it is requested and at least one expected
            // count is below 5.
            if (aplicarCorrecYates && result.Teorica.Min() < 5)
            {
                resta = 0.5;
            }
            List<double> sumador = new List<double>();
            for (int i = 0; i < result.Observacion.Length; i++)
            {
                // Each cell adds (|O−E|−resta)²/E. In the example this gives 26.69 + 4.71 + 4.71 +
                // 0.83 ≈ 36.95 without the correction.
                sumador.Add((Math.Pow(Math.Abs(result.Observacion[i] - result.Teorica[i]) - resta, 2)) / result.Teorica[i]);
            }

            result.ChiCuadrado = sumador.Sum();
            // An all-zero table makes every expected count 0/0. The NaN statistic is then set to
            // 0, which gives a chi-square p-value of 1.
            if (double.IsNaN(result.ChiCuadrado)) result.ChiCuadrado = 0;
            result.pValue = Valor_pChiCuadrado1GradoLib(result.ChiCuadrado);
            // Phi is sqrt(chi²/N), which is 0.608 for the example.
            result.Coeficientephi = Math.Sqrt(result.ChiCuadrado / TotalGlobal);

            return result;
        }

        /// <summary>
        /// Se calcula el índice de Sorensen
        /// </summary>
        /// <param name="iTotalAB"></param>
        /// <param name="iTotalSoloA"></param>
        /// <param name="iTotalSoloB"></param>
        /// <returns></returns>
        public static double Sorensen(double iTotalAB, double iTotalSoloA, double iTotalSoloB)
        {
            // Example: AB=10, SoloA=5, SoloB=5 gives 20/30 ≈ 0.667.
            double Sorensen = (2 * iTotalAB) / ((2 * iTotalAB) + iTotalSoloA + iTotalSoloB);
            return Sorensen;
        }

        /// <summary>
        /// Cálculo del ajuste de false discovery rate
        /// </summary>
        /// <param name="pValues"></param>
        /// <returns></returns>
        public static Dictionary<int, double> AplicarCorreccionFDR(List<double> pValues)
        {
            // Applies the Benjamini-Hochberg adjustment. It sorts the p-values in ascending order,
            // scales the one at rank k by N/k and caps the result at 1. Example: [0.01, 0.04,
            // 0.03] gives ranks 0.01→0.03, 0.03→0.045, 0.04→0.04. An empty list returns an empty
            // dictionary.
            int N = pValues.Count;
            Dictionary<int, double> pVaues_inouts = new Dictionary<int, double>();
            for (int i = 0; i < N; i++) pVaues_inouts.Add(i, pValues[i]);

            Dictionary<int, Pair<int, double>> new_p_values = new Dictionary<int, Pair<int, double>>();

            int k = 1;
            foreach (var p_value in pVaues_inouts.OrderBy(p => p.Value))
            {
                double tmp = p_value.Value * N / k;
                tmp = Math.Min(tmp, 1);
                new_p_values.Add(k, new Pair<int, double>(p_value.Key, tmp));
                k++;
            }

            Dictionary<int, double> new_p_values_no_sorted = new Dictionary<int, double>();
            // Walks the ranks from highest to lowest. Rank k+1 has already been lowered, so taking
            // the smaller of the two makes each value the running minimum of all higher ranks. In
            // the example 0.045 becomes 0.04.
            foreach (int key in new_p_values.Keys.OrderByDescending(t => t))
            {
                double tmp_p_value = new_p_values[key].Second;
                if (new_p_values.ContainsKey(key + 1) && tmp_p_value > new_p_values[key + 1].Second)
                {
                    tmp_p_value = new_p_values[key + 1].Second;
                }
                new_p_values[key].Second = tmp_p_value;
                // The result is keyed by each p-value's position in the input list, so it can be
                // matched back to the original order. The example gives {0:0.03, 1:0.04, 2:0.04}.
                new_p_values_no_sorted.Add(new_p_values[key].First, tmp_p_value);
            }
            return new_p_values_no_sorted;
        }

        /// <summary>
        /// Valor_pChiCuadrado1Grado
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>

        public static double Valor_pChiCuadrado1GradoLib(double v)
        {
            // A 2x2 table has one degree of freedom, and the value returned is the upper-tail
            // probability of the statistic.
            return Distributions.DistribChiCuadrado(1, v);
        }

        public class ChiCuadradoResultClass
        {
            /// <summary>
            /// Positions of each cell in Observacion and Teorica. Every producer and consumer of
            /// these arrays must use these constants.
            /// </summary>
            public const int iTotalSoloA = 0;
            public const int iTotalSoloB = 1;
            public const int iTotalAB = 2;
            public const int iTotalNoANoB = 3;

            public double ChiCuadrado;
            public double pValue;
            public double Coeficientephi;
            public double[] Observacion = new double[4];
            public double[] Teorica = new double[4];
            public bool Valida
            {
                get
                {
                    // Checks the usual chi-square condition that every expected count is at least
                    // 5.
                    return Teorica.Min() >= 5;
                }
            }
        }

        #endregion

        #region Test Exacto Fisher

        public static double[] DistribHypergeometricaMediaDesvEst(long BolasBlancasTotales, long BolasNegrasTotales, long TotalBolasExtraidas)
        {
            double[] x = new double[2];
            double n = TotalBolasExtraidas;
            double k = BolasBlancasTotales;
            double total = BolasBlancasTotales + BolasNegrasTotales;

            // Returns the hypergeometric mean n·K/N and the standard deviation
            // sqrt(n·K/N·(1−K/N)·(N−n)/(N−1)). The Fisher methods use these to limit their loops
            // to mean ± 6 standard deviations.
            x[0] = n * k / total;
            x[1] = n * (k / total) * (1 - (k / total)) * (total - n) / (total - 1);
            x[1] = Math.Sqrt(x[1]);
            return x;
        }

        /// <summary>
        /// Aproximación de la hypergeométrica mediante distribución gamma
        /// </summary>
        /// <param name="bolasBlancasExtraidas"></param>
        /// <param name="BolasBlancasTotales"></param>
        /// <param name="BolasNegrasTotales"></param>
        /// <param name="TotalBolasExtraidas"></param>
        /// <returns></returns>
        public static double DistribHypergeometricaGammaAprox(long bolasBlancasExtraidas, long BolasBlancasTotales, long BolasNegrasTotales, long TotalBolasExtraidas)
        {
            double pt1 = 0;
            double pt2 = 0;
            double pt3 = 0;

            Parallel.Invoke(
                () => { pt1 = Others.LnCoeficienteBinomial(BolasBlancasTotales, bolasBlancasExtraidas); },
                () => { pt2 = Others.LnCoeficienteBinomial(BolasNegrasTotales, TotalBolasExtraidas - bolasBlancasExtraidas); },
                () => { pt3 = Others.LnCoeficienteBinomial(BolasBlancasTotales + BolasNegrasTotales, TotalBolasExtraidas); }
            );

            // The three log terms are combined as pt1+pt2−pt3 and exponentiated, which avoids
            // building huge binomial coefficients. The result is then clamped to [0,1].
            double result = Math.Exp(pt1 + pt2 - pt3);
            result = Math.Min(result, 1);
            result = Math.Max(result, 0);
            return result;
        }

        public static FisherResultClass TestExactoDeFisherI(long TotalAB, long TotalSoloB, long TotalSoloA, long TotalNoANoB)
        {
            int numMax = 10000000;
            FisherResultClass result = new FisherResultClass();

            long total = TotalSoloA + TotalSoloB + TotalAB + TotalNoANoB;
            // Tables larger than 10,000,000 are scaled down proportionally with integer division.
            // For example, a total of 20,000,000 halves every cell, and remainders are dropped.
            if (total > numMax)
            {
                TotalAB = TotalAB * numMax / total;
                TotalSoloA = TotalSoloA * numMax / total;
                TotalSoloB = TotalSoloB * numMax / total;
                TotalNoANoB = TotalNoANoB * numMax / total;
                total = TotalSoloA + TotalSoloB + TotalAB + TotalNoANoB;
            }

            long a = TotalAB;
            long b = TotalSoloB;
            long c = TotalSoloA;
            long d = TotalNoANoB;

            // Maps the table onto the hypergeometric with a+c white balls, b+d black balls and a+b
            // drawn, so a is the observed number of white balls drawn.
            result.ProbCasoReal = DistribHypergeometricaGammaAprox(a, a + c, d + b, a + b);
            result.OneSidedProbLeft = result.ProbCasoReal; //probabilidad de menor y más extremo dado suposición opuesta
            result.TwoSidedSumOfSmallPs = result.ProbCasoReal; //probabilidad de observer una tabla todavía más extrema que la que yace bajo la hipótisis nula
            result.OneSidedMidP = result.ProbCasoReal / 2;

            // These are the possible values of a given the margins: at most min(a+b, a+c), and at
            // least (a+b)+(a+c)−total but not below 0.
            long max = Math.Min(a + b, a + c);
            long min = Math.Max(0, a + b + a + c - total);

            double[] x = DistribHypergeometricaMediaDesvEst(a + c, d + b, a + b);
            // Values farther than 6 standard deviations from the mean are left out, which bounds
            // the work on large tables.
            min = (long)Math.Max(min, x[0] - (x[1] * 6));
            min = Math.Max(0, min);
            max = (long)Math.Min(max, x[0] + (x[1] * 6));

            //primero se calcula la probabilidad del caso real, mejor calcularlo a parte
            //los demás se calculan en paralelo
            Parallel.For(min, max + 1, i =>
            {
                double fact = DistribHypergeometricaGammaAprox(i, a + c, d + b, a + b);

                // The tail sums are shared by all iterations, so every update is done under the
                // lock on result.
                lock (result)
                {
                    if (i < a)
                    {
                        result.OneSidedProbLeft = result.OneSidedProbLeft + fact;
                    }

                    if (a != i)
                    {
                        // Tables whose probability does not exceed the observed one go into the
                        // two-sided sum. The 1e-7 tolerance lets rounding-equal probabilities
                        // count as equal.
                        if (result.ProbCasoReal * (1 + 1e-7) >= fact)
                            result.TwoSidedSumOfSmallPs = result.TwoSidedSumOfSmallPs + fact;
                    }
                }
            }
            );

            result.TwoSidedSumOfSmallPs = Math.Max(Math.Min(result.TwoSidedSumOfSmallPs, 1), 0);
            result.OneSidedProbLeft = Math.Max(Math.Min(result.OneSidedProbLeft, 1), 0);

            // OneSidedProbLeft is P(X≤a), so 1 − P(X≤a) + P(a) gives P(X≥a).
            result.OneSidedProbRight = 1 - result.OneSidedProbLeft + result.ProbCasoReal;
            // Starting from P(a)/2, this gives P(X<a) + P(a)/2, the lower-tail mid-p.
            result.OneSidedMidP = result.OneSidedMidP + result.OneSidedProbLeft - result.ProbCasoReal;

            result.LeftSideMidP = result.OneSidedProbLeft - (result.ProbCasoReal / 2);
            result.RightSideMidP = result.OneSidedProbRight - (result.ProbCasoReal / 2);

            return result;
        }

        public class FisherResultClass
        {
            public double ProbCasoReal;
            public double TwoSidedSumOfSmallPs;
            public double OneSidedProbLeft;
            public double OneSidedProbRight;
            public double OneSidedMidP;
            public double LeftSideMidP;
            public double RightSideMidP;

            /// <summary>
            /// The two-sided probability is exposed as independence, and 1 minus it as association.
            /// The two correlation properties are 1 minus the lower tail and 1 minus the upper
            /// tail.
            /// </summary>
            public double ProbIndependenciaDosColas   // P de que las variables (mapas) sean independientes
            {
                get
                {
                    return this.TwoSidedSumOfSmallPs;
                }

            }
            public double ProbAsociacionDosColas   // P de que las variables (mapas) estén asociadas
            {
                get
                {
                    return 1 - this.TwoSidedSumOfSmallPs;
                }
            }
            public double ProbCorrelNegativa   // P de que las variables (mapas) tengan una correlación negativa
            {
                get
                {
                    return 1 - this.OneSidedProbLeft;
                }
            }
            public double ProbCorrelPositiva   // P de que las variables (mapas) tengan una correlación positiva
            {
                get
                {
                    return 1 - this.OneSidedProbRight;
                }
            }
        }

        public static double FisherLowerTailMidP(long TotalAB, long TotalSoloB, long TotalSoloA, long TotalNoANoB)
        {
            long M = TotalSoloA + TotalSoloB + TotalAB + TotalNoANoB;
            long a = TotalAB;
            long b = TotalSoloB;
            long c = TotalSoloA;
            long d = TotalNoANoB;

            // Lowest possible value of a given the margins, clipped to 0.
            long minA = Math.Max(0, a + b + a + c - M);
            double pCasoReal = DistribHypergeometricaGammaAprox(a, a + c, d + b, a + b);
            double pOneTail_p1 = 0;
            pOneTail_p1 = CalcFisher1Tramo(a, b, c, d, minA);
            pOneTail_p1 = Math.Max(Math.Min(pOneTail_p1, 1), 0);
            // The mid-p is P(X<a) + P(a)/2. CalcFisher1Tramo supplies P(X<a).
            double pValue = pOneTail_p1 + pCasoReal / 2;
            return pValue;
        }

        /// <summary>
        /// Sums the hypergeometric probabilities for i from the lower bound up to a−1, limited to
        /// the mean ± 6 standard deviations window.
        /// </summary>
        private static double CalcFisher1Tramo(long a, long b, long c, long d, long minA)
        {
            double[] x = DistribHypergeometricaMediaDesvEst(a + c, d + b, a + b);
            long minA_x = (long)Math.Max(minA, x[0] - (x[1] * 6));
            minA_x = Math.Max(0, minA_x);
            long maxA_x = (long)Math.Min(a, x[0] + (x[1] * 6));

            object locker = new object();
            double OneSidedProbLeft = 0;
            // The upper bound is exclusive and never above a, so P(a) itself is never added here.
            Parallel.For(minA_x, maxA_x, i =>
            {
                // Once the running sum exceeds 0.99999, the iterations that see it set the total
                // to 1 instead of computing further terms.
                if (OneSidedProbLeft > 0.99999)
                {
                    lock (locker)
                    {
                        OneSidedProbLeft = 1;
                    }
                }
                else
                {
                    double fact = DistribHypergeometricaGammaAprox(i, a + c, d + b, a + b);
                    if (fact > 0)
                    {
                        lock (locker)
                        {
                            OneSidedProbLeft += fact;
                        }
                    }
                }
            }
                );
            return OneSidedProbLeft;
        }

        #endregion

    }
}
