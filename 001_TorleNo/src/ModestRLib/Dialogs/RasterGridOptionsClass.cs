using System;
using System.Collections.Generic;
using ModestRLib.Rasters;
using TorleNo;

namespace ModestRLib
{
    /// <summary>
    /// What a map picture shows over the map (MapScreenShoot.GetLargeScreenShoot): a raster with its
    /// transparency, log scale, habitats and colour-scale labels, and/or a list of selections.
    /// </summary>
    [Serializable]
    public class RasterGridOptionsClass
    {
        public IRaster2D SelectedRaster = null;
        public VisualUserSelectionList ListaSeleccionesConClave = null;
        public int RasterTransparency = 255;
        public bool UseLogScale = false;
        public HashSet<PolygonType> AssociatedHabitats = new HashSet<PolygonType>() { PolygonType.Land, PolygonType.Sea };
        public float ScaleFontSize = 8f;
        public int ScaleNumDecimals = 2;
        public int ScaleNumLabels = 5;
        public bool ShowColorScale = true;
    }
}
