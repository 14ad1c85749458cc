/*
 * Merges several matrices, each placed at a cell offset, into one matrix spanning their joint
 * bounding box. A first pass finds the box. A second writes every cell of every matrix, in list
 * order, into sum and count arrays, while flags record which target cells were touched and which
 * hold a propagated NaN. A last pass turns these into values, leaving NaN wherever nothing landed
 * or a NaN nulled the cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MatrixUtils
{
    /// <summary>
    /// Junta una lista de matrices colocadas cada una en su desplazamiento (en celdas) en una sola matriz que las cubre a todas.
    /// </summary>
    public static class MatrixListMerge
    {
        // Que hacer con una celda que ya tenia valor: sobreescribirla o promediar
        public enum MatrixMergeMode
        {
            Overwrite,
            Average
        }

        // NaN como valor 0, o NaN que anula la celda
        public enum NaNPresentAction
        {
            NaNAsZero,
            NaNPropagates
        }

        public class MatrixParam
        {
            public double[,] Matrix;
            // X = desplazamiento de filas, Y = desplazamiento de columnas, respecto a la primera matriz
            public Point MatrixLeftTopCorner;
        }

        public class MatrixMergeParams
        {
            public NaNPresentAction ActionForNaN = NaNPresentAction.NaNPropagates;
            public MatrixMergeMode MergeMode = MatrixMergeMode.Overwrite;
            public List<MatrixParam> MatrixList;

            public MatrixMergeParams()
            {
                MatrixList = new List<MatrixParam>();
            }
        }

        public static double[,] MergeMatrices(MatrixMergeParams mergeParams)
        {
            if (mergeParams == null || mergeParams.MatrixList == null || mergeParams.MatrixList.Count == 0) return null;

            // Offsets may be negative; the box runs from the smallest corner to the furthest end.
            // A 2x2 matrix at (0,0) and another at (1,1) give a 3x3 result, where cells (0,2) and
            // (2,0) are covered by neither and come out NaN.
            int minRow = int.MaxValue, minCol = int.MaxValue, maxRow = int.MinValue, maxCol = int.MinValue;
            foreach (MatrixParam p in mergeParams.MatrixList)
            {
                minRow = Math.Min(minRow, p.MatrixLeftTopCorner.X);
                minCol = Math.Min(minCol, p.MatrixLeftTopCorner.Y);
                maxRow = Math.Max(maxRow, p.MatrixLeftTopCorner.X + p.Matrix.GetLength(0));
                maxCol = Math.Max(maxCol, p.MatrixLeftTopCorner.Y + p.Matrix.GetLength(1));
            }
            int rows = maxRow - minRow, cols = maxCol - minCol;
            double[,] sum = new double[rows, cols];
            int[,] count = new int[rows, cols];
            bool[,] nullCell = new bool[rows, cols];
            bool[,] covered = new bool[rows, cols];
            bool average = mergeParams.MergeMode == MatrixMergeMode.Average;
            bool nanAsZero = mergeParams.ActionForNaN == NaNPresentAction.NaNAsZero;

            foreach (MatrixParam p in mergeParams.MatrixList)
            {
                // Subtracting minRow and minCol maps the smallest offset to index 0.
                int r0 = p.MatrixLeftTopCorner.X - minRow, c0 = p.MatrixLeftTopCorner.Y - minCol;
                for (int r = 0; r < p.Matrix.GetLength(0); r++)
                    for (int c = 0; c < p.Matrix.GetLength(1); c++)
                    {
                        int tr = r0 + r, tc = c0 + c;
                        double v = p.Matrix[r, c];
                        covered[tr, tc] = true;
                        if (double.IsNaN(v))
                        {
                            // As zero, a NaN counts in the average like any other value and pulls
                            // the mean down.
                            if (nanAsZero) v = 0;
                            else
                            {
                                // In Average mode this flag is never cleared, so one NaN anywhere
                                // in an overlap makes the cell NaN. In Overwrite mode the earlier
                                // value is dropped, and a later non-NaN matrix clears the flag.
                                nullCell[tr, tc] = true;
                                if (!average) { sum[tr, tc] = 0; count[tr, tc] = 0; }
                                continue;
                            }
                        }
                        if (average)
                        {
                            sum[tr, tc] += v;
                            count[tr, tc]++;
                        }
                        else
                        {
                            // In Overwrite mode, the last matrix in list order that has a value
                            // here wins.
                            nullCell[tr, tc] = false;
                            sum[tr, tc] = v;
                            count[tr, tc] = 1;
                        }
                    }
            }

            double[,] result = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // count is 0 where the last write in Overwrite mode was a propagated NaN.
                    if (!covered[r, c] || nullCell[r, c] || count[r, c] == 0) result[r, c] = double.NaN;
                    else result[r, c] = sum[r, c] / count[r, c];
                }
            return result;
        }
    }
}
