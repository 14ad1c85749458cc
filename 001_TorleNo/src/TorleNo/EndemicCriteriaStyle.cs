/*
 * Six endemic criteria styles, numbered 0 to 5 by position.
 */
namespace TorleNo
{
	public enum EndemicCriteriaStyle
	{
		LimitedRectangleOLD,
		AbsoluteEOO,
		AbsoluteAOO,
		LowerAOOPercent,
		LowerEOOAreaPercent,
		LowerRectanglePercentOLD,
	}
}
