using System.Collections.Generic;
using ModestRLib.ColorUtils;
using ModestRLib.Geometry;
using ModestRLib.MRGrapherJSON;
using Xurxo;
using TorleNo;
using System;
using ModestRLib.EnvLayer2D;
using MathUtils;
using System.Linq;
using MatrixUtils;
using System.ComponentModel;

namespace ModestRLib.Rasters
{	
	public interface IBasicRaster
	{
// -------About the raster status---------------
		bool CalculatedFromMap { get; }
		// (TRUE) if filename is of a TorleNo file.
		//(False) if the raster has been imported from an ascii file.

		bool AppliableOnAreas { get; }
		// true if the raster can be used for calculations on areas
		bool AppliableOnSamples { get; }
		// true if the raster can be used for calculations on samples

		double CellSizeMinutes { get; set; }
		bool ForceMinAcceptanceRangeToZero { get; }

		string Description { get; set; }

		bool IsLoaded();
		
		void LoadVariable();
		void FreeMem();
		// Devuelve el misma raster con los valores mapeados.
		void LoadVariable(MapMacroOperationList operationList);
		long GetLoadTimeTicks();
		
// -------About names & description-------------
		string Name { get; set; }
		double MaxValue { get; }
		double MinValue { get; }
		double NoDataValue { get; set; }
		string ShortName { get; set; }

		double TopCornerLat { get; set; }
		double BottomCornerLat { get; set; }
		double TopCornerLong { get; set; }
		double LeftCornerLong { get; set; }
		double RightCornerLong { get; set; }

		CoordsRectangle getBounds();
		void setBounds(CoordsRectangle bounds);
		string ToString();

		string Type { get; set; }
		int TypeID { get; set; }

		string Units{get; set;}
		RasterZValueMeaning ZValueType { get; set; }

		long CountNonNullValues();
		void AddToPack(List<byte> listaBytes);
		byte[] Pack();
		bool IsRaster2D();
		bool IsRaster3D();
	}
}
