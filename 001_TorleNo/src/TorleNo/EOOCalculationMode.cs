/*
 * Hull modes numbered 0, 1, 3 and 4; value 2 has no member.
 */
namespace TorleNo
{
	public enum EOOCalculationMode
	{
		ConvexHull,
		ConcaveHull,
		None = 3,
		DensityEstimation = 4
	}
}
