using System;

namespace ModestRCustomControls
{
	/// <summary>
	/// Map edit operations as the custom controls know them (TorleNo.OperationType writes the fill
	/// operations with a "Fill" prefix: Lake = FillLake ...). TypesOfOperations.FromMRCCOperationType converts.
	/// </summary>
	[Serializable]
	public enum OperationType
	{
		Sea,
		Land,
		SmallRiver,
		LargeRiver,
		Lake,
		Arrow,
		Text,
		Point,
		Restore,
		None,
		FillFromData,
		DeleteObjects,
		AddSample,
		DeleteSamples,
		Reservoirs,
		Channels_Lines,
		Channels_Polygons,
		Ditches_Lines,
		Ditches_Polygons,
		Wetlands,
		Drains_Lines,
		Drains_Polygons,
	}
}
