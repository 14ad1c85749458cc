/*
 * Converts overlap results between distribution maps into a tree of JSONDataSetNode objects,
 * serializes it and writes it to a file or pipes it to the MRGrapher viewer. Geo and environmental
 * result lists, plain or grouped by taxonomy group, are first converted to
 * GenOverlappingCalResultsList and then reach getOverlappingResultsToJSON, which builds one node
 * per list. That node gathers, as available, hierarchical clusterings per distance index, square
 * index matrices, observed and expected overlap matrices and k-means clusters, each from its own
 * private helper. Pair values come from getResultFromMaps, and map names pass through
 * ReplaceInvalidJSONChars before output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ModestRLib.Clustering;
using ModestRLib.GeoOverlapCalc;
using System.Threading.Tasks;
using ModestRLib.EnvOverlapCalc;
using TorleNo;

namespace ModestRLib.MRGrapherJSON
{
    public class OverlappingResultsToJSON
    {
        public static void ExportOverlappingResultsToJSON(GeoOverlappingCalcResultList geoOverlapResultList, string filename)
        {
            GenOverlappingCalResultsList internal_genList = new GenOverlappingCalResultsList(geoOverlapResultList);

            ExportOverlappingResultsToJSON(internal_genList, filename);
        }

        public static void ExportOverlappingResultsToJSON(EnvOverlappingCalcResultList envOverlapResultList, string filename)
        {
            GenOverlappingCalResultsList internal_genList = new GenOverlappingCalResultsList(envOverlapResultList);

            ExportOverlappingResultsToJSON(internal_genList, filename);
        }

        /// <summary>
        /// Writes nothing, not even an empty file, when the list is null or empty, because the node
        /// builder returns null then.
        /// </summary>
        public static void ExportOverlappingResultsToJSON(GenOverlappingCalResultsList overlapResultList, string filename)
        {
            JSONDataSetNode root = getOverlappingResultsToJSON(overlapResultList, "Root");
            if (root == null) return;

            string jsonData = root.ToJSON();

            File.WriteAllText(filename, jsonData);
        }

        /// <summary>
        /// Builds a "Groups" root with one child per taxonomy group, named by the group's lower
        /// name. Groups whose list is null or empty yield no node and are left out, yet the file is
        /// still written when every group was left out.
        /// </summary>
        public static void ExportOverlappingResultsToJSON(Dictionary<TaxonomyGroup, GenOverlappingCalResultsList> overlapGrouppedResultList, string filename)
        {
            JSONDataSetNode root = new JSONDataSetNode();
            root.nodeName = "Groups";

            foreach (TaxonomyGroup g in overlapGrouppedResultList.Keys)
            {
                GenOverlappingCalResultsList list = overlapGrouppedResultList[g];
                JSONDataSetNode groupNode = getOverlappingResultsToJSON(list, g.GetLowerGroupName());
                if (groupNode != null)
                {
                    root.childNodes.Add(groupNode);
                }
            }

            if (root == null) return;

            string jsonData = root.ToJSON();

            File.WriteAllText(filename, jsonData);
        }

        public static void ExportOverlappingResultsToJSON(GeoOverlappingCalcGrouppedResult geoOverlapGrouppedResultList, string filename)
        {
            Dictionary<TaxonomyGroup, GenOverlappingCalResultsList> new_dictionary = new Dictionary<TaxonomyGroup, GenOverlappingCalResultsList>();

            foreach (TaxonomyGroup g in geoOverlapGrouppedResultList.Keys)
            {
                // Each group's geo results are converted to the general list type so the
                // dictionary overload can build and write the tree.
                GenOverlappingCalResultsList list = new GenOverlappingCalResultsList(geoOverlapGrouppedResultList[g]);
                new_dictionary.Add(g, list);
            }

            ExportOverlappingResultsToJSON(new_dictionary, filename);
        }

        public static void ExportOverlappingResultsToJSON(EnvOverlappingCalcGrouppedResult envOverlapGrouppedResultList, string filename)
        {
            Dictionary<TaxonomyGroup, GenOverlappingCalResultsList> new_dictionary = new Dictionary<TaxonomyGroup, GenOverlappingCalResultsList>();

            foreach (TaxonomyGroup g in envOverlapGrouppedResultList.Keys)
            {
                GenOverlappingCalResultsList list = new GenOverlappingCalResultsList(envOverlapGrouppedResultList[g]);
                new_dictionary.Add(g, list);
            }

            ExportOverlappingResultsToJSON(new_dictionary, filename);
        }

        /// <summary>
        /// Returns null for a null or empty list, otherwise a node named nodeName whose children
        /// come in this order: histogram clusterings, contingency-table clusterings, index
        /// matrices, overlap matrices, k-means clusters. Only the first result's type decides
        /// whether the histogram-based sections apply, so the list is taken to hold one kind of
        /// result throughout.
        /// </summary>
        public static JSONDataSetNode getOverlappingResultsToJSON(GenOverlappingCalResultsList overlapResultList, string nodeName)
        {
            if (overlapResultList == null || overlapResultList.Count == 0) 
                return null;
            else
            {
                // datos is the map list that every section below uses for rows, columns and
                // cluster leaves.
                List<IOverlappingCalcParam> datos = overlapResultList.getParamsList();

                JSONDataSetNode superNode = new JSONDataSetNode();
                superNode.nodeName = nodeName;

                if(overlapResultList[0] != null && overlapResultList[0] is EnvOverlappingCalcResult)
                {
                    // Each section has its own try with an empty catch, so an exception in one
                    // section drops only that child and the remaining sections are still built.
                    try
                    {
                        JSONDataSetNode histogramClusters = getHierarchicClustersFromHistograms(overlapResultList, datos);
                        superNode.childNodes.Add(histogramClusters);
                    }
                    catch { }
                }

                try
                {
                    JSONDataSetNode contTableClusters = getHierarchicClustersFromContTables(overlapResultList, datos);
                    superNode.childNodes.Add(contTableClusters);
                }
                catch { }

                if (overlapResultList[0] != null && overlapResultList[0] is EnvOverlappingCalcResult)
                {
                    try
                    {
                        JSONDataSetNode jsonIndexes = getIndexMatrixes(overlapResultList, datos);
                        superNode.childNodes.Add(jsonIndexes);
                    }
                    catch { }
                }

                try
                {
                    JSONDataSetNode jsonOverlap = getOverlapMatrix(overlapResultList, datos);
                    superNode.childNodes.Add(jsonOverlap);
                }
                catch { }

                // K-means output is added only when the observed-overlap k-means collection
                // exists.
                if (overlapResultList.getRealOverlapPercentKMeansResult() != null)
                {
                    try
                    {
                        JSONDataSetNode jsonKmeans = getKMeansClusters(overlapResultList);
                        superNode.childNodes.Add(jsonKmeans);
                    }
                    catch { }
                }

                return superNode;
            }
        }

        /// <summary>
        /// Returns a wrapper node holding both matrix groups when the first result carries both
        /// index collections, the single group when it carries one, and null when it carries
        /// neither. Only the first result is asked which collections exist.
        /// </summary>
        private static JSONDataSetNode getIndexMatrixes(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> datos)
        {
            JSONDataSetNode matrixSuperNode = new JSONDataSetNode();
            matrixSuperNode.nodeName = "Distance/Similarity Matrixes";
            matrixSuperNode.nodeDescrip = "Square matrixes where each cell contains \na distance/similarity index between the two elements, \none in the row and another in the column, that insertect in this cell";

            JSONDataSetNode matrixNodeC2x2 = null;
            JSONDataSetNode matrixNodeHist = null;

            if (overlapResultList[0].getIndicesSimilitudTablasContigencia2x2() != null)
            {
                matrixNodeC2x2 = new JSONDataSetNode();
                matrixNodeC2x2.nodeName = "Square matrixes using contingency tables distance/similarity indexes";
                matrixNodeC2x2.nodeDescrip = matrixNodeC2x2.nodeName;
                matrixNodeC2x2.datasetCollection = new JSONDataSetCollection();
                addIndexMatrixes(overlapResultList, datos, overlapResultList[0].getIndicesSimilitudTablasContigencia2x2(), matrixNodeC2x2);
            }

            if (overlapResultList[0].getIndicesSimilitudHistogramas() != null)
            {
                matrixNodeHist = new JSONDataSetNode();
                matrixNodeHist.nodeName = "Square matrixes using histogram distance/similarity indexes";
                matrixNodeHist.nodeDescrip = matrixNodeHist.nodeName;
                matrixNodeHist.datasetCollection = new JSONDataSetCollection();
                addIndexMatrixes(overlapResultList, datos, overlapResultList[0].getIndicesSimilitudHistogramas(), matrixNodeHist);
            }

            if(matrixNodeC2x2 != null && matrixNodeHist != null)
            {
                matrixSuperNode.childNodes.Add(matrixNodeC2x2);
                matrixSuperNode.childNodes.Add(matrixNodeHist);
                return matrixSuperNode;
            }
            else
            {
                return (matrixNodeC2x2 != null ? matrixNodeC2x2 : matrixNodeHist);
            }
        }

        /// <summary>
        /// Builds one square matrix per index name in parallel. Each iteration works on its own
        /// objects, and only the add to the shared datasetCollection runs under a lock on
        /// childNode1, so datasets land in completion order rather than name order. The same
        /// serialized matrix is stored under both the Matrix and DistanceMatrix kinds.
        /// </summary>
        private static void addIndexMatrixes(GenOverlappingCalResultsList overlapResultList,
                                                List<IOverlappingCalcParam> mapList, 
                                                    MathUtils.IndexCollectionClass indexCollectionObject, 
                                                        JSONDataSetNode childNode1)
        {
            List<string> indexNames = indexCollectionObject.getAllIndexNamesList();

            Parallel.For(0, indexNames.Count,
            index =>
            {
                 JSONMatrix cmatrix_j1 = IndexToJSONMatrixObject(overlapResultList, mapList, 
                                                                    indexCollectionObject, indexNames[index]);
                        
                 JSONNamedDatasetResults datasetResults_j1 = new JSONNamedDatasetResults(indexNames[index] );
                 datasetResults_j1.dataSetDescription = indexCollectionObject.getIndexDescription(indexNames[index], false);
                 datasetResults_j1.AddStyleAttribute("distancematrix");
                 datasetResults_j1.AddDefaultGraphAttribute("Square distance matrix");
                 datasetResults_j1.Add(GraphDataSet.Matrix, cmatrix_j1.ToJSON());
                 datasetResults_j1.Add(GraphDataSet.DistanceMatrix, cmatrix_j1.ToJSON());

                 lock (childNode1)
                 {
                     childNode1.datasetCollection.Add(datasetResults_j1);
                 }
             });
        }

        /// <summary>
        /// Produces two datasets in fixed order, observed and then expected overlap percent, each
        /// stored as the same JSON under both Matrix and DistanceMatrix.
        /// </summary>
        private static JSONDataSetNode getOverlapMatrix(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> datos)
        {
            JSONDataSetNode matrixNode = new JSONDataSetNode();
            matrixNode.nodeName = "Overlap Matrixes";
            matrixNode.nodeDescrip = "Square matrixes where each cell contains \nthe overlap percent of the row element with the column element";
            matrixNode.datasetCollection = new JSONDataSetCollection();

            JSONMatrix cmatrix_j1 = OverlapPercentToJSONMatrixObject(overlapResultList, datos, true);
            JSONNamedDatasetResults datasetResults_j1 = new JSONNamedDatasetResults("Observed overlap percent");
            datasetResults_j1.dataSetDescription = "Observed overlap percent of the row element with the column element";
            datasetResults_j1.AddStyleAttribute("overlaps");
            datasetResults_j1.AddDefaultGraphAttribute("Square distance matrix");
            datasetResults_j1.Add(GraphDataSet.Matrix, cmatrix_j1.ToJSON());
                 datasetResults_j1.Add(GraphDataSet.DistanceMatrix, cmatrix_j1.ToJSON());
            matrixNode.datasetCollection.Add(datasetResults_j1);

            cmatrix_j1 = OverlapPercentToJSONMatrixObject(overlapResultList, datos, false);
            datasetResults_j1 = new JSONNamedDatasetResults("Expected overlap percent");
            datasetResults_j1.dataSetDescription = "Expected overlap percent of the row element with the column element";
            datasetResults_j1.AddStyleAttribute("overlaps");
            datasetResults_j1.AddDefaultGraphAttribute("Square distance matrix");
            datasetResults_j1.Add(GraphDataSet.Matrix, cmatrix_j1.ToJSON());
                 datasetResults_j1.Add(GraphDataSet.DistanceMatrix, cmatrix_j1.ToJSON());
            matrixNode.datasetCollection.Add(datasetResults_j1);
           
            return matrixNode;
        }
     
        /// <summary>
        /// Picks map1's percent from a result that may hold the two maps in either order: if the
        /// result's first map is map1 (by reference) the Map1 total is returned, else the Map2
        /// total. For a result stored as (A, B), asking with map1 = B returns
        /// TotalMap2RealOverlapPercent, which is B's figure.
        /// </summary>
        private static double GetTotalMap1RealOverlapPercent(IOverlappingCalcResult t, IOverlappingCalcParam map1, IOverlappingCalcParam map2)
        {
            if (t.getMap1() == map1)
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap1RealOverlapPercent;
            else
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap2RealOverlapPercent;
        }

        /// <summary>
        /// Same selection as the observed version, reading the expected totals instead.
        /// </summary>
        private static double GetTotalMap1ExpectedOverlapPercent(IOverlappingCalcResult t, IOverlappingCalcParam map1, IOverlappingCalcParam map2)
        {
            if (t.getMap1() == map1)
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap1ExpectedOverlapPercent;
            else
                return t.getIndicesSimilitudTablasContigencia2x2().TotalMap2ExpectedOverlapPercent;
        }

        /// <summary>
        /// Clusters the maps once per histogram index that is a distance or a similarity
        /// convertible to one. Each parallel iteration writes only its own slot of resultList, so
        /// no lock is needed, and slot order matches indexNames.
        /// </summary>
        private static JSONDataSetNode getHierarchicClustersFromHistograms(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> datos)
        {
            List<string> indexNames = (overlapResultList[0] as EnvOverlappingCalcResult).IndicesSimilitudHistogramas.getIndexNamesList(new MathUtils.OverlapIndexAttr.IndexType[] { MathUtils.OverlapIndexAttr.IndexType.distance, MathUtils.OverlapIndexAttr.IndexType.similarity_transformable_to_dist });
            ClusterNode<IOverlappingCalcParam>[] resultList = new ClusterNode<IOverlappingCalcParam>[indexNames.Count];

            Parallel.For(0, indexNames.Count,
             index =>
             {
                 // The delegate supplies the pairwise distance for this iteration's index name;
                 // leaf labels are map names with quotes replaced.
                 ClusterJerarquico<IOverlappingCalcParam> clusterader = new ClusterJerarquico<IOverlappingCalcParam>(
                     datos,
                     (m1, m2) => getHistogramDistanceIndexed(overlapResultList, m1, m2, indexNames[index]),
                     null,
                      x => ReplaceInvalidJSONChars(x.getMapName()), indexNames[index]);

                 resultList[index] = clusterader.Ordenar(ClusterDistMode.Mean);
                 // The description comes from the first result's histogram index collection, in
                 // the form requested by the true argument.
                 resultList[index].DataSetDescription = (overlapResultList[0] as EnvOverlappingCalcResult).IndicesSimilitudHistogramas.getIndexDescription(indexNames[index], true);
             });

            JSONDataSetNode hierarchicalNode = new JSONDataSetNode();
            hierarchicalNode.nodeName = "Hierarchical clustering using histogram distances";
            hierarchicalNode.nodeDescrip = "Hierarchical clustering using distances/similarity measures between presence data taken as histograms";
            hierarchicalNode.datasetCollection = ClusterNode<IOverlappingCalcParam>.ToJSONDataSetCollection(resultList);
            hierarchicalNode.datasetCollection.AddStyleAttribute("hierarchicalclustering");
            hierarchicalNode.datasetCollection.AddDefaultGraphAttribute("Straight-lines vertical Dendrogram");

            return hierarchicalNode;
        }

        /// <summary>
        /// Same parallel per-index clustering as the histogram version, with distances read from
        /// the 2x2 contingency-table indexes, which every result type is asked for.
        /// </summary>
        private static JSONDataSetNode getHierarchicClustersFromContTables(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> datos)
        {
            List<string> indexNames = overlapResultList[0].getIndicesSimilitudTablasContigencia2x2().getIndexNamesList(new MathUtils.OverlapIndexAttr.IndexType[] { MathUtils.OverlapIndexAttr.IndexType.distance, MathUtils.OverlapIndexAttr.IndexType.similarity_transformable_to_dist });
            ClusterNode<IOverlappingCalcParam>[] resultList = new ClusterNode<IOverlappingCalcParam>[indexNames.Count];


            Parallel.For(0, indexNames.Count, 
                index =>
                {
                    ClusterJerarquico<IOverlappingCalcParam> clusterader = new ClusterJerarquico<IOverlappingCalcParam>(
                        datos,
                        (m1, m2) =>  getTablasContingenciaDistanceIndexed(overlapResultList, m1, m2, indexNames[index]),
                         null,
                         x => ReplaceInvalidJSONChars(x.getMapName()), indexNames[index]);

                    resultList[index] = clusterader.Ordenar(ClusterDistMode.Mean);
                    resultList[index].DataSetDescription = overlapResultList[0].getIndicesSimilitudTablasContigencia2x2().getIndexDescription(indexNames[index], true);
             });
            
            JSONDataSetNode hierarchicalNode = new JSONDataSetNode();
            hierarchicalNode.nodeName = "Hierarchical clustering using contingency tables distances";
            hierarchicalNode.nodeDescrip = "Hierarchical clustering using distances/similarity measures between contingency tables";
            hierarchicalNode.datasetCollection = ClusterNode<IOverlappingCalcParam>.ToJSONDataSetCollection(resultList);
            hierarchicalNode.datasetCollection.AddStyleAttribute("hierarchicalclustering");
            hierarchicalNode.datasetCollection.AddDefaultGraphAttribute("Straight-lines vertical Dendrogram");

            return hierarchicalNode;                        
        }

        /// <summary>
        /// A result is stored for one order of a map pair, so the pair is looked up first as (m1,
        /// m2) and then as (m2, m1). The == operator on these interface-typed values compares
        /// references. Returns null when no result holds the pair.
        /// </summary>
        private static IOverlappingCalcResult getResultFromMaps(GenOverlappingCalResultsList overlapResults, IOverlappingCalcParam m1, IOverlappingCalcParam m2)
        {
            IOverlappingCalcResult r = overlapResults.FirstOrDefault(t => t.getMap1() == m1 && t.getMap2() == m2);
            if (r == null)
                 r = overlapResults.FirstOrDefault(t => t.getMap2() == m1 && t.getMap1() == m2);
            return r;
        }

        /// <summary>
        /// A map's distance to itself is 0 without any lookup; otherwise the pair's result is cast
        /// to EnvOverlappingCalcResult and the named index is read as a distance.
        /// </summary>
        private static double getHistogramDistanceIndexed(GenOverlappingCalResultsList overlapResults, IOverlappingCalcParam m1, IOverlappingCalcParam m2, string indexName)
        {
            if (m1 == m2 || m1.Equals(m2))
                return 0;
            else
            {
                EnvOverlappingCalcResult r = getResultFromMaps(overlapResults, m1, m2) as EnvOverlappingCalcResult;
                return r.IndicesSimilitudHistogramas.getDistanceValue(indexName);
            }
        }

        private static double getTablasContingenciaDistanceIndexed(GenOverlappingCalResultsList overlapResults, IOverlappingCalcParam m1, IOverlappingCalcParam m2, string indexName)
        {
            if (m1 == m2 || m1.Equals(m2))
                return 0;
            else
            {
                var r = getResultFromMaps(overlapResults, m1, m2);
                return r.getIndicesSimilitudTablasContigencia2x2().getDistanceValue(indexName);
            }
        }

        /// <summary>
        /// Builds a square matrix whose rows and columns are both sorted by map name, so cell
        /// [i][j] pairs the i-th and j-th names of one order. For maps named B and A, names becomes
        /// [A, B] and cell [0][1] holds the index for A against B. groupIds[i] = i puts each map in
        /// its own group.
        /// </summary>
        public static JSONMatrix IndexToJSONMatrixObject(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> mapList, 
                                                            MathUtils.IndexCollectionClass indexCollectionObject, string indexName )
        {
            var matrixResults = new JSONMatrix();
           
            matrixResults.names = new string[mapList.Count];
            matrixResults.groupIds = new int[mapList.Count];
            matrixResults.matrix = new JSONMatrix.matrixElement[mapList.Count][];

            int i = 0;
            foreach (IOverlappingCalcParam m1 in mapList.OrderBy(m => m.getMapName()))
            {
                matrixResults.names[i] = ReplaceInvalidJSONChars( m1.getMapName() );
                matrixResults.groupIds[i] = i;
                matrixResults.matrix[i] = new JSONMatrix.matrixElement[mapList.Count];
               
                int j = 0;
                foreach (IOverlappingCalcParam m2 in mapList.OrderBy(m => m.getMapName()))
                {
                    double val1 = 0;

                    // The diagonal is skipped by reference comparison and stays 0.
                    if (m1 != m2)
                    {
                        var overlapResult = getResultFromMaps(overlapResultList, m1 , m2);

                        // The value source depends on the runtime type of the index collection; a
                        // collection of neither type leaves the cell at 0.
                        if (indexCollectionObject is MathUtils.IndicesSimilitudTablasContigencia2x2Record)
                            val1 = overlapResult.getIndicesSimilitudTablasContigencia2x2().getIndexValue(indexName);
                        else if (indexCollectionObject is MathUtils.IndicesSimilitudMatricesProb2x2)
                            val1 = overlapResult.getIndicesSimilitudHistogramas().getIndexValue(indexName);
                    }

                    // NaN index values are written as 0, so the matrix holds only numbers.
                    if ( double.IsNaN(val1) )
                        val1 = 0;

                    matrixResults.matrix[i][j] = new JSONMatrix.matrixElement(i,j,val1);

                    j++;
                }

                i++;
            }

            return matrixResults;
        }

        /// <summary>
        /// Same layout as IndexToJSONMatrixObject, but a cell holds the row map's overlap percent
        /// with the column map, so the matrix need not be symmetric. groupIds come from the best
        /// clustering of the matching observed or expected k-means collection when it exists.
        /// </summary>
        public static JSONMatrix OverlapPercentToJSONMatrixObject(GenOverlappingCalResultsList overlapResultList, List<IOverlappingCalcParam> mapList, bool realOverlap)
        {
            KMeansResultCollection computedKMeans = realOverlap ? overlapResultList.getRealOverlapPercentKMeansResult() : overlapResultList.getExpectedOverlapPercentKMeansResult();
            KMeansResult bestCluster = null;
            if (computedKMeans != null)
            {
                bestCluster = computedKMeans.BestCluster; // computedKMeans is already the real or expected collection
            }

            var matrixResults = new JSONMatrix();

            matrixResults.names = new string[mapList.Count];
            matrixResults.groupIds = new int[mapList.Count];
            matrixResults.matrix = new JSONMatrix.matrixElement[mapList.Count][];

            int i = 0;
            foreach (IOverlappingCalcParam m1 in mapList.OrderBy(m => m.getMapName()))
            {
                matrixResults.names[i] = ReplaceInvalidJSONChars( m1.getMapName() );
                if (bestCluster != null)
                {
                    // Each map in mapList must be a key of the best cluster's ClusterDict, since
                    // the indexer is used for the lookup.
                    matrixResults.groupIds[i] = bestCluster.ClusterDict[m1];
                }
                else
                {
                    // Without k-means output each row keeps a group of its own.
                    matrixResults.groupIds[i] = i;
                }

                matrixResults.matrix[i] = new JSONMatrix.matrixElement[mapList.Count];

                int j = 0;
                foreach (IOverlappingCalcParam m2 in mapList.OrderBy(m => m.getMapName()))
                {
                    double val1 = 0;

                    if (m1 != m2)
                    {
                        var overlapResult = getResultFromMaps(overlapResultList, m1, m2);

                        if (realOverlap)
                        {
                            val1 = GetTotalMap1RealOverlapPercent(overlapResult, m1, m2);
                        }
                        else
                        {
                            val1 = GetTotalMap1ExpectedOverlapPercent(overlapResult, m1, m2);
                        }
                    }

                    if (Double.IsNaN(val1))
                    {
                        val1 = 0;
                    }

                    matrixResults.matrix[i][j] = new JSONMatrix.matrixElement(i, j, val1);

                    j++;
                }

                i++;
            }

            return matrixResults;
        }

        /// <summary>
        /// Uses only the observed-overlap k-means collection, and returns null when it is absent.
        /// </summary>
        private static JSONDataSetNode getKMeansClusters(GenOverlappingCalResultsList overlapResultList)
        {
            if ( overlapResultList.getRealOverlapPercentKMeansResult() == null ) return null;

            JSONDataSetNode kmeansSuperNode = new JSONDataSetNode();
            kmeansSuperNode.nodeName = "KMeans clustering";
            kmeansSuperNode.nodeDescrip = "KMeans clustering using observed overlap % between distributions";
            kmeansSuperNode.datasetCollection = new JSONDataSetCollection();

            var kmeansTo2D = overlapResultList.getRealOverlapPercentKMeansResult();
            JSONClusterCollection json_kmeansTo2D = new JSONClusterCollection(kmeansTo2D);

            JSONNamedDatasetResults datasetResults = new JSONNamedDatasetResults("KMeans clustering");
            datasetResults.dataSetDescription = "KMeans clustering using observed overlap % between distributions";
            datasetResults.AddStyleAttribute("kmeans");
            datasetResults.AddDefaultGraphAttribute("2D cluster ordination");
            datasetResults.Add(GraphDataSet.Clusters, json_kmeansTo2D.ToJSON());

            kmeansSuperNode.datasetCollection.Add(datasetResults);

            return kmeansSuperNode;
        }

        /// <summary>
        /// Starts MRGrapher.exe from the folder of the running executable and writes the JSON to
        /// its standard input. Closing the stream tells the viewer the input has ended. The Process
        /// object is disposed right after, without waiting for the viewer to exit.
        /// </summary>
        public static void RunMRGrapherWithData(string JSONdata)
        {
            System.Diagnostics.Process MyProc2 = new System.Diagnostics.Process();
            MyProc2.StartInfo.FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "MRGrapher.exe");
            MyProc2.StartInfo.UseShellExecute = false;
            MyProc2.StartInfo.RedirectStandardInput = true;
            MyProc2.Start();

            StreamWriter sw = MyProc2.StandardInput;
            sw.Write(JSONdata);
            sw.Close();
            MyProc2.Dispose();
        }

        /// <summary>
        /// Replaces each single and double quote with a backtick and keeps every other character,
        /// so a'b"c becomes a`b`c. A null string throws on the first Replace.
        /// </summary>
        public static string ReplaceInvalidJSONChars(string s)
        {
            char[] invalidChars = { '\'', '"' };
            char[] substitutionChars = { '`', '`' };
            for(int i = 0; i < invalidChars.Length; i++)
            {
                s = s.Replace(invalidChars[i], substitutionChars[i]);
            }

            return s;
        }
    }
}
