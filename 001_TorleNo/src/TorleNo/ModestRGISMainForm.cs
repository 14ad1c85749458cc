/*
 * Exposes what other code needs from the main GIS window: enabling controls, the world map and its
 * properties, visual selections and templates, the color scale, defaults and coordinate display.
 * getForm and getLabelCoords hand out the underlying WinForms objects, so callers can reach
 * controls beyond this contract.
 */
using TorleNo;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xurxo;
using ModestRLib.Rasters;
using ModestRLib.Geometry;
using ModestRLib.ColorUtils;
using ModestRLib.MRGrapherJSON;
using ModestRLib.EnvLayers;
using System.Linq.Expressions;
using ModestRLib.EnvLayer2D;
using MathUtils;

namespace TorleNo
{
	public interface ModestRGISMainForm
	{
		void EnableDisableAndBlock(bool enable);
		void EnableDisable(bool enable);
		MapPaint getWorldMap();
		MapProperties getMapProperties();
		XuUserControl getxuUserControl1();

		Color GetVisualSelectionFill();
		Color GetVisualSelectionColor();

		/// <summary>
		/// When repaint is omitted it defaults to true.
		/// </summary>
		void SetShowVisualTemplates(bool value, bool repaint = true);
		void ResetVisualSelection();
		VisualUserSelectionList getListaSeleccionesConClave();
		void HighlightSelections(VisualUserSelectionList vs);
		void RefreshVisualTemplatesColorAndShowScale(bool recalculateScale);
		void ResetVisualSelectionsColorScale();
		bool UsingTemplatesColorScale();
		bool ShowCoordsAtMousePosition { get; }
		bool ShowSelectionNamesAtMousePosition { get; }
		List<ModestRLib.Rasters.IRaster2D> VariablesMedioAmbientalesEnCursor { get; set;}
		void SaveDefaults();
		DefaultOptsObject getDefaultOptions();
		System.Windows.Forms.Form getForm();
		System.Windows.Forms.Label getLabelCoords();
		void ShowEnvLayerTemplate(VisualRasterTemplate template, CoordsRectangle zoomArea);
		/// <summary>
		/// Takes a 2D polar matrix, a stencil from KernelSmoothOptions and a set of PolygonType
		/// habitats; as a HashSet, that set holds no duplicates.
		/// </summary>
		void ShowEnvPolarLayerTemplate(EnvironmentalPolarMatrix2D polarMatrix, KernelSmoothOptions.VisualStencil visualStenciling, HashSet<PolygonType> validhabitats);
		VisualRasterTemplate CurrentVisualRasterTemplate { get; set; }
		ColorScale CurrentColorScale { get; }
		bool Internalchange { get; set; }
		void ShowColorScale(bool value, bool repaintMap);
		void SetShowVisualRasters(bool value, bool repaint);
		int ColorScaleLabelsValue { get; set; }
		void DoResize();
		MRSelectionNode.NameMode ShapeNameStyle { get; }

	}
}
