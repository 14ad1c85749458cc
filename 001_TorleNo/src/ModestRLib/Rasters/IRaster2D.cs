using System.Collections.Generic;
using System.Linq;
using TorleNo;
using System.Drawing;
using ModestRLib.ColorUtils;
using ModestRLib.Geometry;
using MathUtils;
using System;
using ModestRLib.MRGrapherJSON;
using Xurxo;
using MatrixUtils;

namespace ModestRLib.Rasters
{
	public enum RasterZValueMeaning
	{
		Depth,
		DateTime,
		Year,
		Other
	}
	public interface IRaster2D:IBasicRaster
	{
//-------About map values-----------------------
		double getMeanValueForCell(double longitudeLeft, double latitudeTop, double cellsizeMinutes);
		// returns the mean value of the variable in the cell
		double getMeanValueForCellMinutes(int longitudeMinutesLeft, int latitudeMinutesTop, double cellsizeMinutes);
		// devuelve la medida media de la variable sobre la celda con centro en punto(longitude, latitude)
		double getValueAtCoords(double longitude, double latitude);
		StatsSummaryRecord getStats();
		// Devuelve datos del raster
		Point getInternalPosAtCoords(double longitude, double latitude);
		//----------------------------------------
		RasterVariableTemplate GetRasterTemplate(int colorTransparency, CoordsRectangle mapArea, 
			Size imageSize, ColorScale.Style colorScaleStyle, bool useLogScale);
		RasterVariableTemplate GetRasterTemplate(int colorTransparency, CoordsRectangle mapArea,
			Size imageSize, ColorScale.Style colorScaleStyle, bool useLogScale, float MaxShowValue,
			float MinShowValue);

		IRaster2D Rescale(double cellsizeMinutes, string newName, MatrixRescale.MatrixRescaleMode rescaleMode);
		// exporta el raster as¡ascii grid file (EPSP 5.3.2.9 Esri ASCII...)


		void SaveTo(string filename);
		void SaveTo(string filename, bool exportZeroasNoData, double NODATAValue, ref TorleNo.TaskUtils.ExternCancelation externCancel);
		void SaveTo(string filename, bool exportZeroasNoData, double NODATAValue, ref RasterClipExportingStatus exportStatus);


		IRaster2D GetMaskedVariable(World1x1MinBitMatrix MatrixMask, string newName);
		// Devuelve un raster del mismo tama¤o, con valor NoDataValue en las celdas en que la matrix mask
		// es FALSE
		IRaster2D GetMaskedVariable(World1x1MinBitMatrix MatrixMask, double maskFalseValue, string newName);
		// devuelve una raster del mismo tama¤o de this, con valor NoDataValue en las celdas en que la matrix mask
		// es TRUE
		IRaster2D GetNMaskedVariable(World1x1MinBitMatrix MatrixMask, string newName);
		IRaster2D GetNMaskedVariable(World1x1MinBitMatrix MatrixMask, double maskTrueValue, string newName);
		// devuelve el raster como una matrix de 2 dimensiones
		double[,] GetDataMatrixCopy();

		ModifiableRaster GetModifiableVariableAmbiental();

		// Comprueba que el raster pase poder juntarse con el otro.
		bool CheckCanBeMergedWith(IRaster2D otherRaster, out string errMsg);
		// Devuelve un mapa que es el promedio de this y otherRaster.
		// -1- Si sobreescribir o promediar el valor de una celda cuando ya hab¡a un valor en esa celda
		// -2- Si NoDataValue debe tomarse como un valor vlido (convirti‚ndose en 0) o no (en cuyo caso, tambin la celda ser nula)
		IRaster2D MergedWith(IRaster2D otherRaster, string newName, MatrixListMerge.MatrixMergeMode mergeMode, MatrixListMerge.NaNPresentAction NaNAction);

		///<summary>
		///Esta funcion devuelve un raster que se le pasa por parametro pero aplicando un filtro. El
		///filtro consiste en aplicar v when this true
		///</summary>
		IRaster2D Filter(string rule, string varNameInRule, ref TorleNo.TaskUtils.ExternCancelation externalCancel);
		// SOLO PARA VARIABLES LOGICAS!
		IRaster2D TransformValues(MatrixTransformValue.MatrixTransformValueOp operation, double value);
		// Ejecuta una operacin de transformacin individual a los los valores de esta variable cargada en memoria
		IRaster2D TransformValues(string IIFrule, string varNameInRule, ref TorleNo.TaskUtils.ExternCancelation externalCancel);

		// Limita el valor de la variable a unos limites que se le pasan por parametro, la ultima variable booleana es para decir si se comparan rangos "exactamente iguales"(incluyendo las celdas nulas)  para que se cree un mapa
		IRaster2D ClipToRect(CoordsRectangle newBounds, string newName, bool checkExactClip = false);
		double ZValue { get; set; }

		byte[,] GetByteMaskFromRaster(bool exportZeroToOne);

		/// <summary>
		/// Method to get Bit masks from rasters. If exportZeroToOne is true, then 0 values in the raster mask will be TRUE  bits in the returned masked raster. 
		/// In other case 0 values in the raster mask will be FALSE bits in the returned masked raster
		/// </summary>
		BinaryMatrix GetBitMaskFromRaster(bool exportZeroToOne);
		object Tag { get; set; }

		List<double> GetAllValues(out int numValidcells, out int numNullCells, bool excludeNAN = true);
	}
}
