/*
 * Defines an environmental layer that is either 2D or 3D, as EnvLayerType records, and that can be
 * packed to bytes, compared, exported, reported and queried by cell. Cell access uses integer
 * positions: getMatrixPosForCoords turns longitude and latitude into a Point, and GetMatrixValue
 * takes X and Y and returns a PointD.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TorleNo;
using ModestRLib.EnvLayers;
using ModestRLib.Rasters;
using ModestRLib.EnvLayer2D;
using ModestRLib.EnvLayer3D;

namespace ModestRLib.EnvLayers
{
	public enum EnvLayerType
	{
		Layer2D,
		Layer3D
	}

	public interface IEnvironmentalLayer
	{
		string Name { get; set; }
		string Description { get; set; }
		EnvLayerType LayerType { get; }
		byte[] Pack();
		List<string> getUsedVarList();
		List<string> getOriginalVarList();
		bool IsEqualTo(IEnvironmentalLayer otherLayer);
		CoordsRectangle GetCoordsRectangle();
		void ExportToFile(string filename, string layername, MapProperties mapProperties);
		List<string> getShortOriginalVarList();
		EnvironmentalPolarMatrix2D As2DLayer();
		EnvironmentalPolarMatrix3D As3DLayer();
		double CellSizeMinutes { get; }
		int RowCount { get; }
		int ColCount { get; }
		System.Drawing.Point getMatrixPosForCoords(double longitude, double latitude);
		PointD GetMatrixValue(int X, int Y);
		double MaxAbsoluteXValue { get; }
		double MaxAbsoluteYValue { get; }
		double MinAbsoluteXValue { get; }
		double MinAbsoluteYValue { get; }
		/// <summary>
		/// The bool reports success and err carries any failure back, while exportingStatus is
		/// passed by ref so the caller's own status can be updated.
		/// </summary>
		bool SaveReport(string folder, string prefix, List<string> VarLabelsForScale, EnvLayerReportOptions reportOptions, ref RasterClipExportingStatus exportingStatus, out Exception err);
		bool CheckAllVarsExist(ModestREnvDataDB listaVariables, out List<string> MissingVars);
		bool OnTheFlyCEL { get; }
	}
}
