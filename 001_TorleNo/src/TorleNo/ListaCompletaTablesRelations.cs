/*
 * Groups the Classes to Species tables with four DataRelations, each linking one taxonomy level to
 * the next one below it.
 */
using ModestRLib.Rasters;
using MathUtils;

namespace TorleNo
{
	public struct ListaCompletaTablesRelations
	{
		public System.Data.DataRelation ClassOrder;
		public System.Data.DataRelation OrderFamily;
		public System.Data.DataRelation FamilyGenus;
		public System.Data.DataRelation GenusSpecies;
		public System.Data.DataTable Classes;
		public System.Data.DataTable Orders;
		public System.Data.DataTable Families;
		public System.Data.DataTable Genus;
		public System.Data.DataTable Species;

	}
}
