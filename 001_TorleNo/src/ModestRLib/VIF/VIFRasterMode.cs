/*
 * Internal choice between Areas and Map modes for VIF rasters.
 */
using ModestRLib.Geometry;
using TorleNo;
using ModestRLib.ColorUtils;
using MathUtils;
using ModestRLib.MRGrapherJSON;
using Xurxo;
using MatrixUtils;

namespace ModestRLib.VIF
{
	internal enum VIFRasterMode
	{
		Areas,
		Map
	}
}
