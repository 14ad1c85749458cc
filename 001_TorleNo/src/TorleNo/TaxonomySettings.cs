/*
 * Taxonomy levels from Class to Species, and CodTipoEspecie codes 0 to 6 plus Nulo = 1000.
 */
using MathUtils;

namespace TorleNo
{
	public enum TaxonomyLevel
	{
		Class,
		Order,
		Family,
		Genus,
		Species
	}

	public enum CodTipoEspecie
	{
		Marina = 0,
		Terrestre,
		Mixta,
		RiosGrandes,
		RiosPequenos,
		Lenticas,
		Humedales,
		Nulo = 1000
	}
}
