/*
 * Matrix helpers for rectangular double[,] and jagged double[][] arrays: filling, transposing,
 * summing, converting between the two layouts, multiplying, inverting and computing variance
 * inflation factors. CalculateVIF builds a correlation matrix from the data and hands it to
 * MatrixInverse, passing on its null result for a singular matrix. Most methods allocate a new
 * array; MatrixFillWithValue writes into its argument.
 */
using System;

namespace MatrixUtils
{
    /// <summary>
    /// Operaciones basicas sobre matrices (rectangulares [,] y escalonadas [][]).
    /// </summary>
    public static class MatrixCalculus
    {
        // Nueva matriz rows x cols con todas las celdas a value
        public static double[,] MatrixInitTo(int rows, int cols, double value)
        {
            return MatrixInitTo<double>(rows, cols, value);
        }

        public static T[,] MatrixInitTo<T>(int rows, int cols, T value)
        {
            T[,] result = new T[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    result[r, c] = value;
            return result;
        }

        /// <summary>
        /// Extension method that, unlike MatrixInitTo, overwrites an existing matrix in place; a
        /// null matrix is ignored.
        /// </summary>
        public static void MatrixFillWithValue(this double[,] matrix, double value)
        {
            if (matrix == null) return;
            int rows = matrix.GetLength(0), cols = matrix.GetLength(1);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    matrix[r, c] = value;
        }

        public static double[,] MatrixTranspose(double[,] matrix)
        {
            if (matrix == null) return null;
            int rows = matrix.GetLength(0), cols = matrix.GetLength(1);
            double[,] result = new double[cols, rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    result[c, r] = matrix[r, c];
            return result;
        }

        public static double[][] MatrixTranspose(double[][] matrix)
        {
            if (matrix == null) return null;
            int rows = matrix.Length;
            // The column count comes from the first row, so all rows are taken to have that
            // length; an empty array yields an empty result.
            int cols = rows == 0 ? 0 : matrix[0].Length;
            double[][] result = new double[cols][];
            for (int c = 0; c < cols; c++)
            {
                result[c] = new double[rows];
                for (int r = 0; r < rows; r++)
                    result[c][r] = matrix[r][c];
            }
            return result;
        }

        public static long GetMatrixSum(int[,] matrix)
        {
            // Accumulates in long so that many large int cells do not overflow the 32-bit range.
            long sum = 0;
            foreach (int v in matrix) sum += v;
            return sum;
        }

        public static double GetMatrixSum(double[,] matrix)
        {
            double sum = 0;
            foreach (double v in matrix) sum += v;
            return sum;
        }

        // Rectangular -> escalonada
        public static double[][] MatrixConvert(double[,] matrix)
        {
            int rows = matrix.GetLength(0), cols = matrix.GetLength(1);
            double[][] result = new double[rows][];
            for (int r = 0; r < rows; r++)
            {
                result[r] = new double[cols];
                for (int c = 0; c < cols; c++)
                    result[r][c] = matrix[r, c];
            }
            return result;
        }

        /// <summary>
        /// Inversa por Gauss-Jordan con pivote parcial. Devuelve null si la matriz es singular.
        /// </summary>
        public static double[,] MatrixInverse(double[,] matrix)
        {
            int n = matrix.GetLength(0);
            if (n != matrix.GetLength(1)) throw new ArgumentException("Matrix must be square");
            // Works on a copy, so the caller's matrix is left untouched. inv starts as the
            // identity and receives every row operation applied to a.
            double[,] a = (double[,])matrix.Clone();
            double[,] inv = new double[n, n];
            for (int i = 0; i < n; i++) inv[i, i] = 1;

            double scale = 0;
            // scale is the largest absolute entry, and the pivot test below is relative to it, so
            // the singularity check does not depend on the magnitude of the data. An all-zero
            // matrix, or one where a NaN made scale NaN, returns null.
            foreach (double v in a) scale = Math.Max(scale, Math.Abs(v));
            if (scale == 0 || double.IsNaN(scale)) return null;

            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                // Partial pivoting picks the row at or below col with the largest entry in this
                // column.
                for (int r = col + 1; r < n; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                // A pivot below 1e-12 of the largest entry is treated as zero, so the matrix
                // counts as singular.
                if (Math.Abs(a[pivot, col]) <= 1e-12 * scale) return null;
                // Rows are swapped in both a and inv so that inv tracks the same operations. For
                // [[0,1],[1,0]] the swap alone turns a into the identity and inv into
                // [[0,1],[1,0]], which is its own inverse.
                if (pivot != col)
                {
                    for (int c = 0; c < n; c++)
                    {
                        double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t;
                        t = inv[col, c]; inv[col, c] = inv[pivot, c]; inv[pivot, c] = t;
                    }
                }
                double p = a[col, col];
                for (int c = 0; c < n; c++) { a[col, c] /= p; inv[col, c] /= p; }
                // The column is eliminated from every other row, above and below, so at the end a
                // is the identity and inv is the inverse without back substitution.
                for (int r = 0; r < n; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    if (f == 0) continue;
                    for (int c = 0; c < n; c++)
                    {
                        a[r, c] -= f * a[col, c];
                        inv[r, c] -= f * inv[col, c];
                    }
                }
            }
            return inv;
        }

        public static double[][] MatrixProduct(double[][] a, double[][] b)
        {
            int rows = a.Length;
            int inner = b.Length;
            // The column count comes from b's first row. Each row of a must have as many entries
            // as b has rows, and this is checked row by row.
            int cols = inner == 0 ? 0 : b[0].Length;
            double[][] result = new double[rows][];
            for (int r = 0; r < rows; r++)
            {
                if (a[r].Length != inner) throw new ArgumentException("Matrix dimensions do not match");
                result[r] = new double[cols];
                for (int c = 0; c < cols; c++)
                {
                    double s = 0;
                    for (int k = 0; k < inner; k++) s += a[r][k] * b[k][c];
                    result[r][c] = s;
                }
            }
            return result;
        }

        public static bool MatrixContainsNotNaNValues(double[,] matrix)
        {
            if (matrix == null) return false;
            // Returns at the first non-NaN cell; a null or empty matrix gives false.
            foreach (double v in matrix)
                if (!double.IsNaN(v)) return true;
            return false;
        }

        public static double[,] IntMatrixToDouble(int[,] matrix)
        {
            if (matrix == null) return null;
            int rows = matrix.GetLength(0), cols = matrix.GetLength(1);
            double[,] result = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    result[r, c] = matrix[r, c];
            return result;
        }

        public static void GetMinMaxValues(int[,] matrix, out int min, out int max)
        {
            // On an empty matrix the outputs stay at int.MaxValue and int.MinValue.
            min = int.MaxValue;
            max = int.MinValue;
            foreach (int v in matrix)
            {
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }

        /// <summary>
        /// Factor de inflacion de la varianza de cada columna (variables) sobre las filas (muestras):
        /// VIF_j = 1/(1-R²_j), que es la diagonal de la inversa de la matriz de correlaciones.
        /// Devuelve null si la matriz de correlaciones es singular (colinealidad exacta).
        /// </summary>
        public static double[] CalculateVIF(double[][] data)
        {
            // Needs at least two samples (rows); the number of variables is taken from the first
            // row.
            if (data == null || data.Length < 2) return null;
            int n = data.Length;
            int p = data[0].Length;
            if (p == 0) return null;

            double[] mean = new double[p];
            double[] sd = new double[p];
            for (int j = 0; j < p; j++)
            {
                double s = 0;
                for (int i = 0; i < n; i++) s += data[i][j];
                mean[j] = s / n;
                double sq = 0;
                for (int i = 0; i < n; i++) sq += (data[i][j] - mean[j]) * (data[i][j] - mean[j]);
                // sd here is the root of the sum of squared deviations, not divided by n; that
                // factor cancels in the correlation quotient. A constant column gives 0 and
                // returns null, since its correlation is undefined.
                sd[j] = Math.Sqrt(sq);
                if (sd[j] == 0 || double.IsNaN(sd[j])) return null;
            }

            double[,] corr = new double[p, p];
            for (int a = 0; a < p; a++)
                for (int b = a; b < p; b++)
                {
                    double s = 0;
                    for (int i = 0; i < n; i++) s += (data[i][a] - mean[a]) * (data[i][b] - mean[b]);
                    // The diagonal is set to exactly 1 to avoid rounding, and the matrix is filled
                    // symmetrically from the upper triangle.
                    double r = a == b ? 1.0 : s / (sd[a] * sd[b]);
                    corr[a, b] = r;
                    corr[b, a] = r;
                }

            // A single variable has nothing to be collinear with, so its VIF is 1.
            if (p == 1) return new double[] { 1.0 };

            double[,] inv = MatrixInverse(corr);
            if (inv == null) return null;
            double[] vif = new double[p];
            // Example with two columns of correlation 0.8: the inverse diagonal is 1/(1-0.64) ≈
            // 2.78 for both.
            for (int j = 0; j < p; j++) vif[j] = inv[j, j];
            return vif;
        }
    }
}
