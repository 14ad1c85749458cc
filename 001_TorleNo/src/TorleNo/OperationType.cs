/*
 * Serializable list of 23 map operation kinds, numbered by position from FillSea = 0. Inserting or
 * reordering members shifts the stored numbers of later ones.
 */
using System;

namespace TorleNo
{
	[Serializable]
	public enum OperationType
	{
		FillSea,
		FillLand,
		FillSmallRiver,
		FillLargeRiver,
		FillLake,
		Arrow,
		Text,
		Point,
		Restore,
		None,
		FillFromData,
		DeleteObjects,
		AddSample,
		DeleteSamples,
		SelectSpecificZone,
		FillReservoirs,
		FillChannels_Lines,
		FillChannels_Polygons,
		FillDitches_Lines,
		FillDitches_Polygons,
		FillWetlands,
		FillDrains_Lines,
		FillDrains_Polygons,
	}
	
	
}
