/*
 * Three measures of dispersal capacity: mean sample distance, latitudinal or longitudinal
 * dispersion.
 */
namespace TorleNo
{
	public enum DispersalCapacityType
	{
		MeanDistanceBetweenSamples,
		LatitudinalDispersion,
		LongitudinalDispersion
	}
}
