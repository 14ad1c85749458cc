/*
 * Contract for collecting valid points on a polar map of one environmental layer, with checked and
 * test point counters and a coverage percentage.
 */
using TorleNo;
using System.Collections.Generic;
using System.Drawing;

namespace ModestRLib.EnvLayers
{
	public interface IPolarMapValidConditions
	{
		IEnvironmentalLayer EnvironmentalLayer { get; }
		bool Empty { get; }
		void AddPoint(PointD p, PointF samplecoords);
		int TotalCheckedPoints { get; set; }
		int TotalTestPoints { get; set; }
		double CoveragePercent { get; }
		List<PointD> ValidPolarCoords { get; }
		List<ValidConditionPointValues> ValidPoints { get; }	
	}
}
