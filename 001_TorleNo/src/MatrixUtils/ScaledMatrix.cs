/*
 * Stores values on a grid addressed by real coordinates, with each coordinate scaled linearly from
 * its range onto the matching index count. SetValueAtRealPos writes through ToIndex. GetMatrix
 * returns the array itself, so callers see later writes and can change the cells.
 */
namespace MatrixUtils
{
    /// <summary>
    /// Matriz direccionada por coordenadas reales: la fila sale de rowCoord en [rowMin, rowMax] y la columna de colCoord en [colMin, colMax].
    /// </summary>
    public class ScaledMatrix
    {
        private readonly double[,] matrix;
        private readonly double rowMin, rowMax, colMin, colMax;

        public ScaledMatrix(int rows, int cols, double rowMin, double rowMax, double colMin, double colMax, double initValue)
        {
            this.rowMin = rowMin;
            this.rowMax = rowMax;
            this.colMin = colMin;
            this.colMax = colMax;
            matrix = MatrixCalculus.MatrixInitTo(rows, cols, initValue);
        }

        private static int ToIndex(double coord, double min, double max, int count)
        {
            if (count <= 1 || max == min) return 0;
            // The range is split into count equal cells. With count 10 over [0,10], coord 3 gives
            // 3, and coord 10 gives 10, which is clamped to 9. Rounding to nine decimals before
            // flooring keeps a result such as 2.9999999999 from dropping to the cell below.
            int idx = (int)System.Math.Floor(System.Math.Round((coord - min) / (max - min) * count, 9));
            if (idx < 0) idx = 0;
            if (idx > count - 1) idx = count - 1;
            return idx;
        }

        public void SetValueAtRealPos(double rowCoord, double colCoord, double value)
        {
            int r = ToIndex(rowCoord, rowMin, rowMax, matrix.GetLength(0));
            int c = ToIndex(colCoord, colMin, colMax, matrix.GetLength(1));
            matrix[r, c] = value;
        }

        public double[,] GetMatrix()
        {
            return matrix;
        }
    }
}
