// Stands for: Accord.NET's Accord.MachineLearning.KMeans (with KMeansClusterCollection / KMeansCluster),
// only the members the code calls. Computes for real: k-means++ seeding (fixed seed, so results repeat)
// and Lloyd iterations until no centroid moves more than Tolerance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Accord.MachineLearning
{
    public class KMeansCluster
    {
        public int Index { get; }
        public double[] Centroid { get; internal set; }
        /// <summary>Share of the observations assigned to this cluster (0..1).</summary>
        public double Proportion { get; internal set; }

        internal KMeansCluster(int index) { Index = index; }

        /// <summary>Mean squared Euclidean distance of the rows to the centroid.</summary>
        public double Distortion(double[][] data)
        {
            if (data == null || data.Length == 0) return 0;
            return data.Average(r => KMeans.SquaredDistance(r, Centroid));
        }
    }

    public class KMeansClusterCollection : IEnumerable<KMeansCluster>
    {
        private readonly List<KMeansCluster> clusters;

        internal KMeansClusterCollection(IEnumerable<KMeansCluster> clusters) { this.clusters = clusters.ToList(); }

        public int Count { get { return clusters.Count; } }

        public KMeansCluster this[int index] { get { return clusters[index]; } }

        public IEnumerator<KMeansCluster> GetEnumerator() { return clusters.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class KMeans
    {
        private const int MaxIterations = 1000;
        private readonly int k;

        public double Tolerance { get; set; } = 1e-5;
        public KMeansClusterCollection Clusters { get; private set; }

        public KMeans(int k)
        {
            if (k <= 0) throw new ArgumentOutOfRangeException("k");
            this.k = k;
        }

        /// <summary>Clusters the observations; returns the cluster index (0..k-1) of each one.</summary>
        public int[] Compute(double[][] observations)
        {
            int n = observations.Length;
            if (n < k) throw new ArgumentException("There are fewer observations than clusters");
            int dim = observations[0].Length;
            double[][] centroids = Seed(observations);
            int[] labels = new int[n];
            for (int iter = 0; iter < MaxIterations; iter++)
            {
                for (int i = 0; i < n; i++) labels[i] = Nearest(observations[i], centroids);
                double[][] next = new double[k][];
                int[] counts = new int[k];
                for (int c = 0; c < k; c++) next[c] = new double[dim];
                for (int i = 0; i < n; i++)
                {
                    counts[labels[i]]++;
                    for (int j = 0; j < dim; j++) next[labels[i]][j] += observations[i][j];
                }
                double shift = 0;
                for (int c = 0; c < k; c++)
                {
                    if (counts[c] == 0) { next[c] = centroids[c]; continue; } // empty cluster keeps its centroid
                    for (int j = 0; j < dim; j++) next[c][j] /= counts[c];
                    shift = Math.Max(shift, Math.Sqrt(SquaredDistance(next[c], centroids[c])));
                }
                centroids = next;
                if (shift <= Tolerance) break;
            }
            for (int i = 0; i < n; i++) labels[i] = Nearest(observations[i], centroids);
            Clusters = new KMeansClusterCollection(Enumerable.Range(0, k).Select(c => new KMeansCluster(c)
            {
                Centroid = centroids[c],
                Proportion = labels.Count(l => l == c) / (double)n
            }));
            return labels;
        }

        private double[][] Seed(double[][] obs)
        {
            // The seed is fixed at 0, so the same data always give the same clusters. Accord.NET
            // instead draws from its shared random generator, which varies between runs unless it
            // is seeded.
            Random rnd = new Random(0);
            List<double[]> cents = new List<double[]> { (double[])obs[rnd.Next(obs.Length)].Clone() };
            while (cents.Count < k)
            {
                double[] d2 = obs.Select(o => cents.Min(c => SquaredDistance(o, c))).ToArray();
                double sum = d2.Sum();
                int pick;
                if (sum <= 0) pick = rnd.Next(obs.Length);
                else
                {
                    double r = rnd.NextDouble() * sum, acc = 0;
                    pick = obs.Length - 1;
                    for (int i = 0; i < obs.Length; i++) { acc += d2[i]; if (acc >= r) { pick = i; break; } }
                }
                cents.Add((double[])obs[pick].Clone());
            }
            return cents.ToArray();
        }

        private static int Nearest(double[] x, double[][] centroids)
        {
            int best = 0;
            double bd = double.MaxValue;
            for (int c = 0; c < centroids.Length; c++)
            {
                double d = SquaredDistance(x, centroids[c]);
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        internal static double SquaredDistance(double[] a, double[] b)
        {
            double s = 0;
            for (int j = 0; j < b.Length; j++) { double d = a[j] - b[j]; s += d * d; }
            return s;
        }
    }
}
