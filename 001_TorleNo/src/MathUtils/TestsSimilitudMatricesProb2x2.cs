/*
 * Computes distance and similarity indices between two probability matrices of the same size, and
 * a 2x2 covariance matrix and Mahalanobis distance for a pair of frequency or probability maps.
 * Every method walks the matrices with Parallel.For over rows, and each iteration writes only its
 * own slot of per-row accumulator arrays. That lets the loops run without locks, and the slots are
 * summed once the loop ends. MatrizCovarianzas produces the covariance matrix that MahalanobisDist
 * takes as its last argument, so it is called first with the same maps and the same N.
 */
using MatrixUtils;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MathUtils
{
    public class TestsSimilitudMatricesProb2x2
    {
        #region "Map_ProbMatrix2x2"
        /// <summary>
        /// Accumulates five cell-wise sums per row and then combines them into Euclidean distance,
        /// intersection, Bray-Curtis, Bhattacharyya coefficient and chi-square distance. The
        /// matrices must have equal dimensions or an exception is thrown.
        /// </summary>
        public static IndicesSimilitudMatricesProb2x2 ProbMatrixDistances(double[,] prob_mat1/*map*/, double[,] prob_mat2/*map2*/)
        {
            // map y map_ma2 deben tener el mismo tamaño
            if ((prob_mat1.GetLength(0) != prob_mat2.GetLength(0)) || (prob_mat1.GetLength(1) != prob_mat2.GetLength(1)))
                throw new Exception("Error ProbMatrixDistances. Matrixes are not of the same size");

            IndicesSimilitudMatricesProb2x2 indices = new IndicesSimilitudMatricesProb2x2(true);

            // One slot per row, so the parallel iteration for row i only ever touches index i and
            // no lock is needed.
            double[] EuclideanDistresults = new double[prob_mat1.GetLength(0)];
            double[] Intersectresults = new double[prob_mat1.GetLength(0)];
            double[] BrayCurtisCocienteresults = new double[prob_mat1.GetLength(0)];
            double[] BhattacharyyaCoefresults = new double[prob_mat1.GetLength(0)];
            double[] ChisSquareDistresults = new double[prob_mat1.GetLength(0)];

            Parallel.For(0, prob_mat1.GetLength(0), i =>
            {
                for (int j = 0; j < prob_mat1.GetLength(1); j++)
                {
                    // A cell that is NaN in either matrix is left out of every index, so matrices
                    // with missing cells are compared only over the cells they share.
                    if (!double.IsNaN(prob_mat1[i, j]) && !double.IsNaN(prob_mat2[i, j]))
                    {
                        //Distancia Euclideana
                        EuclideanDistresults[i] += Math.Pow(prob_mat1[i, j] - prob_mat2[i, j], 2);
                        //Intersection
                        Intersectresults[i] += Math.Min(prob_mat1[i, j], prob_mat2[i, j]);
                        //Bray-Curtis Coefficient
                        BrayCurtisCocienteresults[i] += prob_mat1[i, j] + prob_mat2[i, j];
                        //Bhattacharyya Coefficient
                        BhattacharyyaCoefresults[i] += Math.Sqrt(prob_mat1[i, j] * prob_mat2[i, j]);
                        //Chi Square Distance
                        if ((prob_mat1[i, j] + prob_mat2[i, j]) > 0)
                        {
                            // The term is added only when p+q is positive, which skips cells where
                            // both values are zero and would otherwise give 0/0.
                            ChisSquareDistresults[i] += Math.Pow(prob_mat1[i, j] - prob_mat2[i, j], 2) / (prob_mat1[i, j] + prob_mat2[i, j]);
                        }
                    }
                }
            });

            // Example with one row p1=[0.5,0.5] and p2=[0.25,0.75]: Euclidean
            // sqrt(0.0625+0.0625)=0.354, intersection 0.25+0.5=0.75, Bray-Curtis 2*0.75/2=0.75,
            // Bhattacharyya 0.354+0.612=0.966, chi-square distance (0.0833+0.05)/2=0.0667.
            indices.EuclideanDistance = Math.Sqrt(EuclideanDistresults.Sum());
            // Each index that comes out NaN is replaced by a fixed value: MaxValue for the
            // distance, 0 for intersection and Bray-Curtis, and 1 for Bhattacharyya and
            // chi-square. When every cell is skipped, the Bray-Curtis denominator is 0 and the
            // ratio is NaN, so it becomes 0.
            if (double.IsNaN(indices.EuclideanDistance)) indices.EuclideanDistance = double.MaxValue;
            //Intersection
            indices.Intersection = Intersectresults.Sum();
            if (double.IsNaN(indices.Intersection)) indices.Intersection = 0;
            // Bray-Curtis Coefficient
            indices.BrayCurtis = (2 * indices.Intersection) / (BrayCurtisCocienteresults.Sum());
            if (double.IsNaN(indices.BrayCurtis)) indices.BrayCurtis = 0;
            //Bhattacharyya Coefficient
            indices.BhattacharyyaCoef = BhattacharyyaCoefresults.Sum();
            if (double.IsNaN(indices.BhattacharyyaCoef)) indices.BhattacharyyaCoef = 1;
            //Chi Square Distance
            indices.ChiSquareDistance = ChisSquareDistresults.Sum() / 2;
            if (double.IsNaN(indices.ChiSquareDistance)) indices.ChiSquareDistance = 1;

            return indices;
        }

        #endregion

        #region "Mahalanobis"

        /// <summary>
        /// Calcula la matriz de covarianzas 2x2 entre dos mapas de frecuencia,
        /// usada para calcular la distancia de Mahalanobis
        /// </summary>
        /// <param name="freq_mat1"></param>
        /// <param name="freq_mat2"></param>
        /// <param name="N"></param>
        /// <returns></returns>
        public static double[,] MatrizCovarianzas(int[,] freq_mat1/*map*/, int[,] freq_mat2/*map2*/, int N)
        {
            double[,] cov = new double[2, 2];
            // map y map_ma2 deben tener el mismo tamaño
            if ((freq_mat1.GetLength(0) != freq_mat2.GetLength(0)) || (freq_mat1.GetLength(1) != freq_mat2.GetLength(1)))
                throw new Exception("Error ProbMatrixDistances. Matrixes are not of the same size");

            // The means divide the whole-matrix sum by N rather than by the cell count, so N has
            // to be the number of cells for these to be per-cell means.
            double media1 = (double)(MatrixCalculus.GetMatrixSum(freq_mat1)) / N;
            double media2 = (double)(MatrixCalculus.GetMatrixSum(freq_mat2)) / N;
            double[] terminosX = new double[freq_mat1.GetLength(0)];
            double[] terminosY = new double[freq_mat1.GetLength(0)];
            double[] terminosXY = new double[freq_mat1.GetLength(0)];
            Parallel.For(0, freq_mat1.GetLength(0), i =>
            {
                for (int j = 0; j < freq_mat1.GetLength(1); j++)
                {
                    // Adds x² minus mean² for each cell, so cov[0,0] ends up as (Σx² −
                    // cells·mean²)/N. That equals the population variance when N is the cell
                    // count.
                    terminosX[i] += ((double)freq_mat1[i, j] * freq_mat1[i, j]) - media1 * media1;
                    terminosY[i] += ((double)freq_mat2[i, j] * freq_mat2[i, j]) - media2 * media2;
                    terminosXY[i] += (freq_mat1[i, j] - media1) * (freq_mat2[i, j] - media2);
                }
            });

            cov[0, 0] = terminosX.Sum() / N;
            cov[0, 1] = terminosXY.Sum() / N;
            // The matrix is symmetric, so the cross term is computed once and copied.
            cov[1, 0] = cov[0, 1];
            cov[1, 1] = terminosY.Sum() / N;

            return cov;
        }


        /// <summary>
        /// Calcula la matriz de covarianzas 2x2 entre dos mapas de probabilidad,
        /// usada para calcular la distancia de Mahalanobis
        /// </summary>
        /// <param name="prob_mat1"></param>
        /// <param name="prob_mat2"></param>
        /// <param name="N"></param>
        /// <returns></returns>
        public static double[,] MatrizCovarianzas(double[,] prob_mat1/*map*/, double[,] prob_mat2/*map2*/, int N)
        {
            double[,] cov = new double[2, 2];
            // map y map_ma2 deben tener el mismo tamaño
            if ((prob_mat1.GetLength(0) != prob_mat2.GetLength(0)) || (prob_mat1.GetLength(1) != prob_mat2.GetLength(1)))
                throw new Exception("Error ProbMatrixDistances. Matrixes are not of the same size");

            double media1 = MatrixCalculus.GetMatrixSum(prob_mat1) / N;
            double media2 = MatrixCalculus.GetMatrixSum(prob_mat2) / N;
            double[] terminosX = new double[prob_mat1.GetLength(0)];
            double[] terminosY = new double[prob_mat1.GetLength(0)];
            double[] terminosXY = new double[prob_mat1.GetLength(0)];
            Parallel.For(0, prob_mat1.GetLength(0), i =>
            {
                for (int j = 0; j < prob_mat1.GetLength(1); j++)
                {
                    // NaN cells are left out of the variance and covariance sums, but the means
                    // above come from the whole-matrix sums.
                    if (!double.IsNaN(prob_mat1[i, j]) && !double.IsNaN(prob_mat2[i, j]))
                    {
                        terminosX[i] += (prob_mat1[i, j] * prob_mat1[i, j]) - media1 * media1;
                        terminosY[i] += (prob_mat2[i, j] * prob_mat2[i, j]) - media2 * media2;
                        terminosXY[i] += (prob_mat1[i, j] - media1) * (prob_mat2[i, j] - media2);
                    }
                }
            });

            cov[0, 0] = terminosX.Sum() / N;
            cov[0, 1] = terminosXY.Sum() / N;
            cov[1, 0] = cov[0, 1];
            cov[1, 1] = terminosY.Sum() / N;

            return cov;
        }

        /// <summary>
        /// Builds the 2x1 vector of the two map means and returns sqrt(mᵀ·Σ⁻¹·m), using the
        /// covariance matrix supplied by the caller.
        /// </summary>
        public static double MahalanobisDist(int[,] freq_mat1/*map*/, int[,] freq_mat2/*map2*/, int N, double[,] covarianzas)
        {
            // map y map_ma2 deben tener el mismo tamaño
            if ((freq_mat1.GetLength(0) != freq_mat2.GetLength(0)) || (freq_mat1.GetLength(1) != freq_mat2.GetLength(1)))
                throw new Exception("Error MahalanobisDist. Matrixes are not of the same size");

            // Tamaño 2 por 1
            double[][] mat1 = MatrixCalculus.MatrixConvert(new double[2, 1]);

            //generamos los datos medios
            mat1[0][0] = ((double)MatrixCalculus.GetMatrixSum(freq_mat1)) / N;
            mat1[1][0] = ((double)MatrixCalculus.GetMatrixSum(freq_mat2)) / N;

            // Only the local parameter is reassigned to the inverse, so the caller's variable
            // still refers to the array it passed in.
            covarianzas = MatrixCalculus.MatrixInverse(covarianzas);
            double[][] cov = MatrixCalculus.MatrixConvert(covarianzas);

            //calculamos la distancia de mahalanobis entre las dos matrices.
            double[][] mat = MatrixCalculus.MatrixProduct(MatrixCalculus.MatrixTranspose(mat1), cov);
            // (1x2 · 2x2) gives 1x2, and multiplying that by the 2x1 vector gives a 1x1 matrix
            // whose single value is the squared distance.
            mat = MatrixCalculus.MatrixProduct(mat, mat1);
            double dist_mahalanobis = Math.Sqrt(mat[0][0]);
            return (dist_mahalanobis);
        }
        #endregion
    }
}
