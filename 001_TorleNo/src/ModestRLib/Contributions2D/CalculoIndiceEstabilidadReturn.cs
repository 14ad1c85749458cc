/*
 * Names the possible returns of CalculoIndiceEstabilidad: OK at 0, then six other outcomes such as
 * CannotHull and AllContribZeros, numbered 1 to 6.
 */
using TorleNo;
using ModestRLib.EnvLayers;
using System.Windows.Forms;
using ModestRLib.EnvLayer2D;
using ModestRLib.Geometry;
using ModestRLib.Clustering;
using MathUtils;

namespace ModestRLib.Contributions2D
{
	public enum CalculoIndiceEstabilidadReturn
	{
		OK,
		CannotHull,
		EmptyPresenceRanges,
		AllVarsRangeNull,
		NoRiverBasinsFound,
		CannotClipSomeVars,
		AllContribZeros
	}

}
