/*
 * Two rules for when a species counts toward a cell's richness.
 */
namespace TorleNo
{
	public enum CountRichness
	{
		IfSpeciesIsPresentInCell,
		IfSpeciesOcuppiesAtLeast1x1Cells
	}
}
