/*
 * Clusters maps by their mutual overlap percentages with k-means and projects maps and centroids
 * to 2D and 3D with PCA. Geo or environmental overlap lists are wrapped in a
 * GenOverlappingCalResultsList. GetOverlapPercentMatrix then builds a square matrix with one row
 * and column per map, in map-list order; that row order ties labels, distances and PCA points back
 * to maps. GetKMeansOverlapPercent clusters once for a fixed count, while
 * GetBestKMeansOverlapPercent tries a range of counts and scores each with CalculateAIC.
 */
namespace ModestRLib.Clustering
{
    using Accord.MachineLearning;
    using Accord.Statistics.Analysis;
    using ModestRLib.EnvOverlapCalc;
    using ModestRLib.GeoOverlapCalc;
    using ModestRLib.MRGrapherJSON;
    using MathUtils;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using TorleNo;

    public class OverlapKmeansCalc
    {
        private static string KMEANSAIC = "";

        public static KMeansResultCollection GetBestKMeansGeoOverlapPercent(GeoOverlappingCalcResultList geoOverlapResultList, bool realOverlap)
        {
            GenOverlappingCalResultsList genResults = new GenOverlappingCalResultsList(geoOverlapResultList);
            return GetBestKMeansOverlapPercent(genResults, realOverlap);
        }

        public static KMeansResult GetKMeansGeoOverlapPercent(GeoOverlappingCalcResultList geoOverlapResultList, int numClusters, bool realOverlap)
        {
            GenOverlappingCalResultsList genResults = new GenOverlappingCalResultsList(geoOverlapResultList);
            return GetKMeansOverlapPercent(numClusters, genResults, realOverlap);
        }

        /// <summary>
        /// Any exception while wrapping or clustering is swallowed and null is returned, unlike
        /// GetKMeansGeoOverlapPercent, which lets exceptions propagate.
        /// </summary>
        public static KMeansResultCollection GetBestKMeansEnvOverlapPercent(EnvOverlappingCalcResultList envOverlapResultList, bool realOverlap)
        {
            try
            {
                GenOverlappingCalResultsList genResults = new GenOverlappingCalResultsList(envOverlapResultList);
                return GetBestKMeansOverlapPercent(genResults, realOverlap);
            }
            catch
            {
                return null;
            }
        }

        public static KMeansResult GetKMeansEnvOverlapPercent(EnvOverlappingCalcResultList envOverlapResultList, int numClusters, bool realOverlap)
        {
            try
            {
                GenOverlappingCalResultsList genResults = new GenOverlappingCalResultsList(envOverlapResultList);
                return GetKMeansOverlapPercent(numClusters, genResults, realOverlap);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same work as GetKMeansGeoOverlapPercent, but an exception gives null instead of
        /// propagating.
        /// </summary>
        public static KMeansResult GetKMeansOverlapPercent(GeoOverlappingCalcResultList geoOverlapResultList, int numClusters, bool realOverlap)
        {
            try
            {
                GenOverlappingCalResultsList genResults = new GenOverlappingCalResultsList(geoOverlapResultList);
                return GetKMeansOverlapPercent(numClusters, genResults, realOverlap);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries every cluster count from 2 up to half the number of maps (integer division), never
        /// below 2. With 9 maps that is k = 2, 3, 4; with 3 maps only k = 2.
        /// </summary>
        public static KMeansResultCollection GetBestKMeansOverlapPercent(GenOverlappingCalResultsList overlapResultList, bool realOverlap)
        {
            List<IOverlappingCalcParam> mapList = overlapResultList.getParamsList();
            int minCluster = 2;
            int maxCluster = Math.Max(minCluster, mapList.Count / 2);
            KMeansResultCollection KMeansCol = new KMeansResultCollection();
            // The upper bound of Parallel.For is exclusive, hence maxCluster + 1.
            Parallel.For(minCluster, maxCluster + 1, delegate (int i)
            {
                // Calculamos el mejor posible (aquél con el AIC menor)
                KMeansResult best = null;
                // Five clusterings are run for each count and the one with the lowest AIC is kept.
                for (int t = 0; t < 5; t++)
                {
                    KMeansResult res = GetKMeansOverlapPercent(i, overlapResultList, realOverlap);
                    CalculateAIC(res, overlapResultList, realOverlap);
                    if (best == null || best.AIC > res.AIC)
                        best = res;
                }
                // Adds from parallel workers are serialised on the list; their order is arbitrary
                // until Sort runs.
                lock (KMeansCol) { KMeansCol.Add(best); }
            });

            // Los ordenamos
            KMeansCol.Sort();

            // Calculamos los PCA
            CalcMapsTo2DPoints(overlapResultList, mapList, KMeansCol, realOverlap);
            return KMeansCol;
        }

        /// <summary>
        /// Fits a PCA on the overlap matrix and returns each map and each centroid projected to 2
        /// and 3 components. Centroids are ordered by Index first, so list position i is cluster i.
        /// They have one coordinate per map, like the matrix rows, so the same PCA can transform
        /// them.
        /// </summary>
        public static void CalcMapsTo2_3DPoints(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> mapList, KMeansResult kMeansresult, bool realOverlap,
            out Dictionary<IOverlappingCalcParam, PointD> point2DByMap, out List<PointD> CentroidsTo2D, 
            out Dictionary<IOverlappingCalcParam, Point3D> point3DByMap, out List<Point3D> CentroidsTo3D)
        {
            double[][] clustersCentroids = kMeansresult.KmeansClusterList.OrderBy(k => k.Index).Select(k => k.Centroid).ToArray();

            double[][] observations = GetOverlapPercentMatrix(overlapResultList, mapList, realOverlap);

            PrincipalComponentAnalysis pca = new PrincipalComponentAnalysis(observations);
            pca.Compute();
            // Rows of points2D and points3D follow mapList order, which the loop below relies on
            // to pair them with maps by position.
            double[][] points2D = pca.Transform(observations, 2);
            double[][] points3D = pca.Transform(observations, 3);

            point2DByMap = new Dictionary<IOverlappingCalcParam, TorleNo.PointD>();
            point3DByMap = new Dictionary<IOverlappingCalcParam, Point3D>();
            int i = 0;
            foreach(var m in mapList)
            {
                point2DByMap.Add(m, new TorleNo.PointD(points2D[i][0], points2D[i][1]));
                point3DByMap.Add(m, new Point3D(points3D[i][0], points3D[i][1], points3D[i][2]));
                i++;
            }

            double[][] points2DCentroid = pca.Transform(clustersCentroids, 2);
            CentroidsTo2D = points2DCentroid.Select(c => new TorleNo.PointD(c[0], c[1])).ToList();
            double[][] points3DCentroid = pca.Transform(clustersCentroids, 3);
            CentroidsTo3D = points3DCentroid.Select(c => new Point3D(c[0], c[1], c[2])).ToList();
        }

        /// <summary>
        /// Fits one PCA on the shared matrix and overwrites MapsTo2DPoints and CentroidsTo2D on
        /// every result in the collection; the 3D fields set earlier are left unchanged.
        /// </summary>
        public static void CalcMapsTo2DPoints(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> mapList, KMeansResultCollection kMeansColect, bool realOverlap)
        {
            double[][] observations = GetOverlapPercentMatrix(overlapResultList, mapList, realOverlap);

            PrincipalComponentAnalysis pca = new PrincipalComponentAnalysis(observations);
            pca.Compute();
            double[][] points = pca.Transform(observations, 2);

            // All results were clustered on the same maps, so the projected map points are
            // identical for each; only the centroids differ.
            foreach (KMeansResult t in kMeansColect)
            {
                t.MapsTo2DPoints = new Dictionary<IOverlappingCalcParam, PointD>();
                int i = 0;
                foreach (var m in mapList)
                {
                    t.MapsTo2DPoints.Add(m, new PointD(points[i][0], points[i][1]));
                    i++;
                }

                // Tambien podemos calcular los PCA de los centroides
                double[][] clustersCentroids = t.KmeansClusterList.OrderBy(k => k.Index).Select(k => k.Centroid).ToArray();
                t.CentroidsTo2D = pca.Transform(clustersCentroids, 2).Select(c => new PointD(c[0], c[1])).ToList();
            }
        }

        /// <summary>
        /// Stores the summed within-cluster cost plus a penalty ln(n)·D·K³ as AIC, with n maps, D =
        /// n − 1 and K clusters. Example: with 9 maps, K = 2 gives a penalty of ln 9 × 8 × 8 ≈
        /// 140.6 and K = 3 gives ≈ 474.6. So three clusters win only if they cut the cost by more
        /// than about 334.
        /// </summary>
        public static void CalculateAIC(KMeansResult r, GenOverlappingCalResultsList overlapResultList, bool realOverlap)
        {
            double K = r.KmeansClusterList.Count;
            double D = r.ClusterAssignation.Length - 1;

            List<double> Xn = new List<double>();
            // filas de la matriz completa de observaciones (una dimensión por mapa, como los centroides)
            List<IOverlappingCalcParam> mapList = overlapResultList.getParamsList();
            // The matrix is rebuilt from the same list, so mapList.IndexOf gives each map's row.
            double[][] allObser = GetOverlapPercentMatrix(overlapResultList, mapList, realOverlap);
            int i = 0;
            for (; i < K; i++)
            {
                // Extraer los mapas del grupo i y sus filas de la matriz de solapamiento
                List<IOverlappingCalcParam> grupo = r.ClusterDict.Keys.Where(k => r.ClusterDict[k] == i).ToList();
                double[][] obser = grupo.Select(m => allObser[mapList.IndexOf(m)]).ToArray();
                int size = grupo.Count;
                // Each cluster adds its Distortion over its member rows multiplied by its size; an
                // empty cluster adds 0 without calling Distortion.
                Xn.Add(size == 0 ? 0 : r.KmeansClusterList[i].Distortion(obser) * size);
            }
            double average = Xn.Sum() / K;
            double totalxn = Xn.Sum();
            double aic = totalxn + Math.Log(r.ClusterAssignation.Length) *D*K*K*K;
            r.AIC=aic;
        }

        /// <summary>
        /// Builds the matrix, runs one k-means with numClusters, then records per-map labels,
        /// centroid distances and the 2D/3D projections; AIC is left unset here.
        /// </summary>
        public static KMeansResult GetKMeansOverlapPercent(int numClusters, GenOverlappingCalResultsList overlapResultList, bool realOverlap)
        {
            List<IOverlappingCalcParam> mapList = overlapResultList.getParamsList();
            double[][] observations = GetOverlapPercentMatrix(overlapResultList, mapList, realOverlap);

            // Creación del cálculo de KMeans con el número de clusters elegido
            KMeansResult calc = CalculaKMeans(numClusters, observations);
            

            // Calculamos la distancia al centroide en valor original (en lugar de pca)
            calc.ClusterDict = new Dictionary<IOverlappingCalcParam, int>();
            calc.DistanceToCentroid = new Dictionary<IOverlappingCalcParam, double>();
            int i = 0;
            foreach (var map in mapList)
            {
                // ClusterAssignation[i] belongs to mapList[i] because the matrix rows were built
                // in the same order.
                int className = calc.ClusterAssignation[i];
                double minDist = MathUtils.Others.EuclideanDist(observations[i], calc.KmeansClusterList[className].Centroid);
                calc.ClusterDict.Add(map, className);
                calc.DistanceToCentroid.Add(map, minDist);
                i++;
            }

            CalcMapsTo2_3DPoints(overlapResultList, mapList, calc, realOverlap, out calc.MapsTo2DPoints, out calc.CentroidsTo2D, out calc.MapsTo3DPoints, out calc.CentroidsTo3D);

            return calc;
        }


        /// <summary>
        /// Row m1, column m2 holds m1's percentage in its overlap with m2, real or expected as
        /// realOverlap selects, and the diagonal is fixed at 100. Each side of a pair has its own
        /// percentage, so the matrix need not be symmetric. For 3 maps the result is 3×3 with 100
        /// on the diagonal.
        /// </summary>
        public static double[][] GetOverlapPercentMatrix(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> mapList, bool realOverlap)
        {
            double[][] observations = new double[mapList.Count][];

            int indexMap1 = 0;
            foreach (var m1 in mapList)
            {
                int indexMap2 = 0;
                observations[indexMap1] = new double[mapList.Count];
                foreach (var m2 in mapList)
                {
                    double overlapPC = 0;
                    if (m1 != m2)
                    {
                        IOverlappingCalcResult res = getResultFromMaps(overlapResultList, m1, m2);
                        if (realOverlap)
                        {
                            overlapPC = GetTotalMap1RealOverlapPercent(res, m1, m2);
                        }
                        else
                        {
                            overlapPC = GetTotalMap1ExpectedOverlapPercent(res, m1, m2);
                        }
                    }
                    else
                    {
                        overlapPC = 100.0;
                    }

                    observations[indexMap1][indexMap2] = overlapPC;
                    indexMap2++;
                }
                indexMap1++;
            }
            return observations;
        }
        /// <summary>
        /// A pair can be stored with either map first, so both orientations are searched; null
        /// comes back if neither exists.
        /// </summary>
        private static IOverlappingCalcResult getResultFromMaps(GenOverlappingCalResultsList overlapResults, IOverlappingCalcParam m1, IOverlappingCalcParam m2)
        {
            IOverlappingCalcResult res = overlapResults.FirstOrDefault(t => t.getMap1() == m1 && t.getMap2() == m2);
            if (res == null)
                res = overlapResults.FirstOrDefault(t => t.getMap2() == m1 && t.getMap1() == m2);

            return res;
        }


        /// <summary>
        /// Returns map1's share whichever way the pair is stored: the Map1 field if map1 was stored
        /// first, otherwise the Map2 field.
        /// </summary>
        private static double GetTotalMap1RealOverlapPercent(IOverlappingCalcResult t, IOverlappingCalcParam map1, IOverlappingCalcParam map2)
        {
            if (t.getMap1() == map1)
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap1RealOverlapPercent;
            else
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap2RealOverlapPercent;
        }
        private static double GetTotalMap1ExpectedOverlapPercent(IOverlappingCalcResult t, IOverlappingCalcParam map1, IOverlappingCalcParam map2)
        {
            if (t.getMap1() == map1)
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap1ExpectedOverlapPercent;
            else
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap2ExpectedOverlapPercent;
        }



        /// <summary>
        /// Runs Accord's k-means on the rows with tolerance 1e-7 and wraps the labels and fitted
        /// clusters; the caller fills the other fields.
        /// </summary>
        private static KMeansResult CalculaKMeans(int numGrupos, double[][] observations)
        {
            // Create a new K-Means algorithm with N clusters
            Accord.MachineLearning.KMeans kmeans = new Accord.MachineLearning.KMeans(numGrupos);
            kmeans.Tolerance = 1e-7;
            // Compute the algorithm, retrieving an integer array
            //  containing the labels for each of the observations
            int[] labels = kmeans.Compute(observations);
            KMeansResult res = new KMeansResult();
            res.ClusterAssignation = labels;
            res.KmeansClusterList = kmeans.Clusters;
            return res;
        }
    }
}
