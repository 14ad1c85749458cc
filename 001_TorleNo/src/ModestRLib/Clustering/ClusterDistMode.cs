/*
 * Names three modes, Mean, Min and Max, for cluster distance.
 */
namespace ModestRLib.Clustering
{
	public enum ClusterDistMode
	{
		Mean,
		Min,
		Max
	}
}
