using System;

namespace ModestRCustomControls
{
	/// <summary>
	/// Polygon/habitat types as the custom controls know them. Same names and values as TorleNo.PolygonType;
	/// PolygonTypeUtils.FromMRCCPolygonType / ToMRCCPolygonType convert between the two.
	/// </summary>
	[Serializable]
	public enum PolygonType
	{
		Sea = 1,
		Land = 2,
		CoastBorder = 4,
		RiverPolygons = 8,
		RiverLine = 16,
		Lake = 32,
		RiverLakeIsland = 64,
		Reservoirs = 12001,
		Channels_Lines = 12002,
		Channels_Polygons = 12003,
		Ditches_Lines = 12004,
		Ditches_Polygons = 12005,
		Wetlands = 12006,
		Drains_Lines = 12007,
		Drains_Polygons = 12008,
		unknown = 12009,
		unknownLines = 12010,

		SeaSelection = 128,
		LandSelection = 256,
		SmallRiverSelection = 512,
		LargeRiverSelection = 600,
		LakeSelection = 1024,
		ReservoirsSelection = 12101,
		Channels_LinesSelection = 12102,
		Channels_PolygonsSelection = 12103,
		Ditches_LinesSelection = 12104,
		Ditches_PolygonsSelection = 12105,
		WetlandsSelection = 12106,
		Drains_LinesSelection = 12107,
		Drains_PolygonsSelection = 12108,
		Arrow = 2048,
		Text = 6000,
		Point = 7000,

		SpecificZoneSelection = 10000,

		EditObject = 12000,
	}
}
