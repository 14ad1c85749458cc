/*
 * Sixteen kinds of object table, numbered 0 to 15 by position.
 */
namespace TorleNo
{
	public enum ObjectTableType
	{
		Unknown,
		UnknownLines,
		Land,
		Borders,
		LenticHabitats,
		SmallRivers,
		BigRivers,
		Islands,
		Reservoirs,
		SmallDitches,
		BigDitches,
		SmallChannels,
		BigChannels,
		Wetlands,
		SmallDrains,
		BigDrains,
	}
}
