/*
 * Chooses whether a pixel's shown coordinate is its start, middle or end.
 */
using System;

namespace ModestRLib.Geometry
{
	[Serializable]
	public enum CoordForPixelPositionFormat
	{
		ShowCoordOfPixelStart,
		ShowCoordOfPixelMiddle,
		ShowCoordOfPixelEnd
	}
}
