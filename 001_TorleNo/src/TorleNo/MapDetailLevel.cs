/*
 * Six map detail levels, from Auto and Low up to ForceHigh.
 */
namespace TorleNo
{
	public enum MapDetailLevel
	{
		Auto,
		Low,
		Medium,
		High,
		Highest,
		ForceHigh
	}
}
