/*
 * Holds the outcome of one k-means run over maps described by their overlap percentages, and turns
 * it into CSV lines. The clustering code fills the clusters, labels, distances and PCA
 * projections. ToCSVReport reads the clusters, ClusterDict, MapsTo2DPoints and CentroidsTo2D, so
 * those must be set before calling it.
 */
namespace ModestRLib.Clustering
{
    using Accord.MachineLearning;
    using TorleNo;
    using MRGrapherJSON;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class KMeansResult
    {
        public KMeansClusterCollection KmeansClusterList;
        /// <summary>
        /// One label per row of the observation matrix, in map-list order, so its length is the
        /// number of maps.
        /// </summary>
        public int[] ClusterAssignation;
        public Dictionary<IOverlappingCalcParam, int> ClusterDict;
        /// <summary>
        /// Penalised score where lower is better; the collection picks its best result by minimum
        /// AIC.
        /// </summary>
        public double AIC;
        /// <summary>
        /// Euclidean distance from each map's overlap row to its assigned centroid, in percent
        /// units rather than PCA space.
        /// </summary>
        public Dictionary<IOverlappingCalcParam, double> DistanceToCentroid;
        public Dictionary<IOverlappingCalcParam, PointD> MapsTo2DPoints;
        public Dictionary<IOverlappingCalcParam, Point3D> MapsTo3DPoints;
        public List<PointD> CentroidsTo2D;
        public List<Point3D> CentroidsTo3D;

        public List<string> ToCSVReport(string fieldSep, string DecimalSep)
        {
            List<string> csv = new List<string>();

            csv.Add(CSVUtils.DataToCSV("KMeans cluster assignation using overlaps %", fieldSep, DecimalSep, 2));
            csv.Add("");
            List<object> list_item = new List<object>(new object[] { "Cluster", "%Samples" });
            // Header width comes from the first cluster's centroid, which has one coordinate per
            // map, giving Centroid_0 up to Centroid_{n-1}.
            for (int i = 0; i < KmeansClusterList[0].Centroid.Length; i++)
            {
                list_item.Add("Centroid_" + i);
            }
            csv.Add(CSVUtils.DataToCSV(list_item.ToArray(), fieldSep, DecimalSep, 2));
            foreach (var t in KmeansClusterList.OrderBy(c => c.Index))
            {
                list_item = new List<object>();
                list_item.Add(t.Index);
                // Proportion is a fraction, so 0.25 is written as 25.
                list_item.Add(t.Proportion * 100);
                for (int i = 0; i < t.Centroid.Length; i++)
                {
                    list_item.Add(t.Centroid[i]);
                }
                csv.Add(CSVUtils.DataToCSV(list_item.ToArray(), fieldSep, DecimalSep, 2));
            }

            csv.Add("");

            object[] row = new object[] { "Map", "Cluster", "PCA_x", "PCA_y" };
            csv.Add(CSVUtils.DataToCSV(row, fieldSep, DecimalSep, 2));
            // Every map in ClusterDict must also be a key of MapsTo2DPoints or the lookup throws.
            foreach (IOverlappingCalcParam m in ClusterDict.Keys)
            {
                row = new object[] { m.getMapName(), ClusterDict[m], MapsTo2DPoints[m].X, MapsTo2DPoints[m].Y };
                csv.Add(CSVUtils.DataToCSV(row, fieldSep, DecimalSep, 2));
            }

            csv.Add("");

            row = new object[] { "Cluster", "Centroid_PCA_x", "Centroid_PCA_y" };
            csv.Add(CSVUtils.DataToCSV(row, fieldSep, DecimalSep, 2));
            // Position i is cluster Index i because centroids were projected after ordering by
            // Index.
            for (int i = 0; i < CentroidsTo2D.Count; i++)
            {
                row = new object[] { i, CentroidsTo2D[i].X, CentroidsTo2D[i].Y };
                csv.Add(CSVUtils.DataToCSV(row, fieldSep, DecimalSep, 2));
            }

            return csv;
        }
    }
}
