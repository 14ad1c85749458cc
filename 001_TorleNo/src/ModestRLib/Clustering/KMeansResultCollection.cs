/*
 * Collects k-means results for different cluster counts, exposes the lowest-AIC entry as the best,
 * and can reorder the results by cluster count.
 */
namespace ModestRLib.Clustering
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class KMeansResultCollection : List<KMeansResult>
    {
        public KMeansResultCollection() : base() { }
        public KMeansResultCollection(KMeansResult v) : base() { Add(v); }

        /// <summary>
        /// With one entry, 0 is returned directly; otherwise the first entry whose AIC equals the
        /// minimum wins, so ties go to the earlier position.
        /// </summary>
        public int BestClusterIndex { get { return (Count == 1 ? 0 : FindIndex(k => k.AIC == this.Min(t => t.AIC))); } }
        public KMeansResult BestCluster { get { return this[BestClusterIndex]; } }

        public List<string> BestToCSVReport(string fieldSep, string DecimalSep)
        {
            return this[BestClusterIndex].ToCSVReport(fieldSep, DecimalSep);
        }

        public void Sort()
        {
            // Ordering by cluster count gives k = 2, 3, … whatever order the entries were added
            // in.
            List<KMeansResult> calcListOrdered = this.OrderBy(k => k.KmeansClusterList.Count).ToList();
            Clear();
            AddRange(calcListOrdered);
        }
    }

}
