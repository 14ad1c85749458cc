/*
 * Turns computed results into objects that DataContractJsonSerializer writes as JSON text.
 * JSONMatrix holds a labelled square matrix of x/y/z cells. JSONClusterCollection copies a k-means
 * result collection into plain arrays of centroids and per-map points. Both types are filled
 * first, by their constructors or by callers, and then ToJSON serializes the whole object graph in
 * one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using ModestRLib.Clustering;
using TorleNo;

namespace ModestRLib.MRGrapherJSON
{
    [DataContract]
    public class JSONMatrix
    {
        /// <summary>
        /// The Order values fix the JSON property sequence as names, groupIds, matrix, description.
        /// The three arrays share row positions, so names[i] and groupIds[i] describe row i of
        /// matrix.
        /// </summary>
        [DataMember(Order = 0)]
        public String[] names;
        [DataMember(Order = 1)]
        public int[] groupIds;
        [DataMember(Order = 2)]
        public JSONMatrix.matrixElement[][] matrix; 
        [DataMember(Order = 3)]
        public String description;
                   
        /// <summary>
        /// One cell of the matrix: x is the row index, y the column index and z the value, as the
        /// builders set it for matrix[i][j].
        /// </summary>
        [DataContract]
        public class matrixElement
        {
            [DataMember]
            public int x;
            [DataMember]
            public int y;
            [DataMember]
            public double z;

            public matrixElement(int x, int y, double z)
            {
                this.x = x;
                this.y = y;
                this.z = z;
            }
        }

        /// <summary>
        /// Serializes into a memory stream and reads it back as a string. The stream is rewound to
        /// position 0 first, because after WriteObject it sits at the end and ReadToEnd would
        /// return an empty string.
        /// </summary>
        public string ToJSON()
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(JSONMatrix));
            MemoryStream stream1 = new MemoryStream();

            serializer.WriteObject(stream1, this);
            stream1.Position = 0;
            StreamReader sr = new StreamReader(stream1);
           
            var x = sr.ReadToEnd();

            return x;
        }
    }

    /// <summary>
    /// JSon version of KMeansResultCollection
    /// </summary>
    [DataContract]
    public class JSONClusterCollection
    {
        [DataContract]
        public class JSONClusters
        {
            [DataMember]
            public JSONClusterPoints[] places;
            [DataMember]
            public double[][] centroids2D;
            [DataMember]
            public double[][] centroids3D;

            /// <summary>
            /// Copies centroids by position, reading CentroidsTo3D with the same index as
            /// CentroidsTo2D, so the 3D list must hold at least as many entries as the 2D one. Each
            /// key of MapsTo2DPoints is also read from MapsTo3DPoints, ClusterDict and
            /// DistanceToCentroid, so it must be present in all of them.
            /// </summary>
            public JSONClusters(KMeansResult kmeansresult)
            {
                centroids2D = new double[kmeansresult.CentroidsTo2D.Count][];
                centroids3D = new double[kmeansresult.CentroidsTo3D.Count][];

                for (int i = 0; i < kmeansresult.CentroidsTo2D.Count; i++)
                {
                    PointD c = kmeansresult.CentroidsTo2D[i];
                    centroids2D[i] = new double[] { c.X, c.Y };

                    var c3D = kmeansresult.CentroidsTo3D[i];
                    centroids3D[i] = new double[] { c3D.X, c3D.Y, c3D.Z };
                }


                this.places = new JSONClusterPoints[kmeansresult.MapsTo2DPoints.Count];
                // n fills places in the enumeration order of MapsTo2DPoints, which sets the order
                // of points in the JSON.
                int n = 0;
                foreach (IOverlappingCalcParam m in kmeansresult.MapsTo2DPoints.Keys)
                {
                    var p1 = kmeansresult.MapsTo2DPoints[m];
                    double[] point2D = new double[] { p1.X, p1.Y };
                    var p3d = kmeansresult.MapsTo3DPoints[m];
                    double[] point3D = new double[] { p3d.X, p3d.Y, p3d.Z };
                    this.places[n] = new JSONClusterPoints(m.getMapName(),kmeansresult.ClusterDict[m], point2D, point3D, kmeansresult.DistanceToCentroid[m]);
                    n++;
                }
            }

        }

        [DataContract]
        public class JSONClusterPoints
        {
            [DataMember]
            public String name;
            [DataMember]
            public double[] point2D;
            [DataMember]
            public double[] point3D;
            [DataMember]
            public int groupId;
            [DataMember]
            public double distance;

            /// <summary>
            /// Quotes in the name become backticks before storing, e.g. a"b becomes a`b; the arrays
            /// are stored as given.
            /// </summary>
            public JSONClusterPoints(string name, int groupId, double[] point2D, double[] point3D, double distance)
            {
                this.name = OverlappingResultsToJSON.ReplaceInvalidJSONChars( name );
                this.groupId = groupId;
                this.point2D = point2D;
                this.point3D = point3D;
                this.distance = distance;
            }
        }

        [DataMember(Order = 0)]
        public int bestCluster;
        [DataMember(Order = 1)]
        public JSONClusterCollection.JSONClusters[] clusterData;

        /// <summary>
        /// bestCluster carries BestClusterIndex unchanged, and clusterData holds one entry per
        /// KMeansResult in the collection's enumeration order.
        /// </summary>
        public JSONClusterCollection(KMeansResultCollection kmeansCol)
        {
            this.bestCluster = kmeansCol.BestClusterIndex;

            List<JSONClusters> list = new List<JSONClusters>();
            foreach (KMeansResult k1 in kmeansCol)
            {
                list.Add(new JSONClusters(k1));
            }
            clusterData = list.ToArray();
        }

        public string ToJSON()
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(JSONClusterCollection));
            MemoryStream stream1 = new MemoryStream();

            serializer.WriteObject(stream1, this);
            stream1.Position = 0;
            StreamReader sr = new StreamReader(stream1);

            var x = sr.ReadToEnd();

            return x;
        }
    }
}
