/*
 * Five ways to order maps, with NoOrder first at 0.
 */
namespace TorleNo
{
	public enum MapsOrderType
	{
		NoOrder, SpeciesAlpha, SpeciesCod, TaxoCod, TaxoAlpha
	};
}
