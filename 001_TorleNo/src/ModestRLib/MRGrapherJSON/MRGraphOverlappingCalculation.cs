/*
 * Contracts for overlap calculations: a parameter exposes a map name, and a result returns its two
 * maps and two sets of similarity indices.
 */
using MathUtils;

namespace ModestRLib.MRGrapherJSON
{
	//  ------------------  Overlapping --------
	public interface IOverlappingCalcParam
	{
		string getMapName();
	}

	public interface IOverlappingCalcResult
	{
		IOverlappingCalcParam getMap1();
		IOverlappingCalcParam getMap2();
		IndicesSimilitudTablasContigencia2x2Record getIndicesSimilitudTablasContigencia2x2();
		IndicesSimilitudMatricesProb2x2 getIndicesSimilitudHistogramas();
	}
}
