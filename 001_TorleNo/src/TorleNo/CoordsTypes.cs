/*
 * Declares the contract for a range of Int16 coordinates with containment, intersection and
 * contiguity tests, plus rounding and axis enums.
 */
using System;

namespace TorleNo
{
	public interface ICoordsRange
	{
		Int16 Init { get; set; }
		Int16 End { get; set; }
		bool IntersectWith(ICoordsRange range);
		bool Contains(Int16 value);
		ICoordsRange IntersectionWith(ICoordsRange range);
		bool IsContiguousWith(ICoordsRange range);

	}

	public enum CoordsRectangleRound
	{
		RoundToDegree,
		RoundToMinute,
		None
	};

	public enum CoordType
	{
		Longitude,
		Latitude
    };
}
