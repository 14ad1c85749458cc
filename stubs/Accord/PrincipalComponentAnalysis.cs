// Stands for: Accord.NET's Accord.Statistics.Analysis.PrincipalComponentAnalysis, only the members the
// code calls. Computes for real (centred data, components by singular value decomposition with MathNet.Numerics,
// ordered by decreasing variance).
using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Accord.Statistics.Analysis
{
    public class PrincipalComponentAnalysis
    {
        private readonly double[][] data;
        private double[] mean;
        private Matrix<double> components; // one component per column

        public PrincipalComponentAnalysis(double[][] data)
        {
            this.data = data;
        }

        public void Compute()
        {
            Matrix<double> x = Matrix<double>.Build.DenseOfRowArrays(data);
            mean = Enumerable.Range(0, x.ColumnCount).Select(j => x.Column(j).Average()).ToArray();
            for (int i = 0; i < x.RowCount; i++)
                for (int j = 0; j < x.ColumnCount; j++)
                    x[i, j] -= mean[j];
            components = x.Svd(true).VT.Transpose();
        }

        /// <summary>Coordinates of the rows on the first <paramref name="dimensions"/> components
        /// (0 for components beyond the number of variables).</summary>
        public double[][] Transform(double[][] rows, int dimensions)
        {
            if (components == null) throw new InvalidOperationException("Compute() has not been called");
            int p = mean.Length;
            return rows.Select(r =>
            {
                double[] res = new double[dimensions];
                for (int c = 0; c < Math.Min(dimensions, components.ColumnCount); c++)
                {
                    double s = 0;
                    for (int j = 0; j < p; j++) s += (r[j] - mean[j]) * components[j, c];
                    res[c] = s;
                }
                return res;
            }).ToArray();
        }
    }
}
