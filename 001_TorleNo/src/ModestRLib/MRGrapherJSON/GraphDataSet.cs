/*
 * Names five kinds of graph data set, from Tree to DistanceMatrix.
 */
namespace ModestRLib.MRGrapherJSON
{
	public enum GraphDataSet
	{
		Tree,
		Graph,
		Matrix,
		Clusters,
		DistanceMatrix
	}
}
