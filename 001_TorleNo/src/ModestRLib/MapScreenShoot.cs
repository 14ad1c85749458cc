/*
 * Renders map images off-screen by driving one shared map painter and its hidden control, then
 * draws raster templates, keyed selections, a color scale, grid and scale, and optionally a legend
 * onto the result. The painter, the last rendered region and detail level, and a cached base
 * bitmap are all static, and the render methods touch them only while holding one lock. Each
 * render resizes the hidden control and then either renders the region fully or reuses the cached
 * base map. Overlays are then drawn onto copies carried in a throwaway PictureBox. A separate
 * static method writes a finished bitmap to disk as JPEG or BMP, asking for a file name unless a
 * folder is given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ModestRLib.ColorUtils;
using TorleNo;
using Xurxo;
using ModestRLib.Geometry;
using ModestRLib.Dialogs;
using ModestRLib.Rasters;
using System.IO;
using System.Drawing.Imaging;

namespace ModestRLib
{
    public class MapScreenShoot
    {
        /// <summary>
        /// The surface the painter draws into. It is created together with _worldMap and resized by
        /// every render to the requested image size.
        /// </summary>
        private static Xurxo.XuUserControl xuUserControl1;
        /// <summary>
        /// All instances share this lock and the static state below, so two MapScreenShoot objects
        /// still share one painter and one cache. Monitor locks are re-entrant, which lets the
        /// five-argument overload call the main overload while it already holds the lock.
        /// </summary>
        private static object lockFlag = new object();
        private static TorleNo.MapPaint _worldMap;
        /// <summary>
        /// Region of the last full render. Together with lastDetailLevel it is the key that decides
        /// whether the cached base map can be reused.
        /// </summary>
        private static CoordsRectangle lastSelectedRegion = new CoordsRectangle(0, 0, 0, 0);
        /// <summary>
        /// Base map without operations or overlays. It is filled only on a full render with fast
        /// repaint on, and the reuse path requires it to be non-null.
        /// </summary>
        private static Bitmap LastMapBase = null;
        /// <summary>
        /// A per-instance switch, while the cache it governs is static and shared by every
        /// instance.
        /// </summary>
        private bool useFastRepaint = false;

        /// <summary>
        /// Creates the control and painter on the first call and resets the region key. Later calls
        /// only swap in the new properties. It takes the lock itself, so GetMaxsize can call it
        /// without holding the lock.
        /// </summary>
        private static TorleNo.MapPaint getWorldMap(MapProperties mapproperties)
        {
            lock (lockFlag)
            {
                if (_worldMap == null)
                {
                    xuUserControl1 = new XuUserControl();
                    _worldMap = new MapPaint(xuUserControl1, mapproperties);
                    lastSelectedRegion = new CoordsRectangle(0, 0, 0, 0);
                }
                else
                {
                    _worldMap.MainProperties = mapproperties;
                }
            }
            return _worldMap;
        }

        public bool UseFastRepaint
        {
            get { return useFastRepaint; }
            // Any change of the switch clears the region key and drops the cached base, so the
            // next render is a full one.
            set
            {
                useFastRepaint = value;
                lastSelectedRegion = new CoordsRectangle(0, 0, 0, 0);
                LastMapBase = null;
            }
        }

        /// <summary>
        /// Detail level of the last full render, and the second half of the cache key.
        /// </summary>
        static MapDetailLevel lastDetailLevel = MapDetailLevel.Auto;


        /// <summary>
        /// Finalizer: under the lock, resets the region key and asks the painter for a low-detail
        /// update of a zero-width view from (0,1) to (0,1). Any exception is swallowed.
        /// </summary>
        ~MapScreenShoot()
        {
            try
            {
                lock (lockFlag)
                {
                    MapDetailLevel DetailLevel = MapDetailLevel.Low;
                    lastSelectedRegion = new CoordsRectangle(0, 0, 0, 0);
                    _worldMap.UpdateView(new PointF(0, 1), new PointF(0, 1), ref DetailLevel, null, null, true, false);
                }
            }
            catch { }
        }
        /// <summary>
        /// Makes sure the painter exists, ignoring any failure to create it, then returns what
        /// GeometryUtils reports as the maximum viewport dimensions.
        /// </summary>
        public static int[] GetMaxsize(MapProperties mapproperties)
        {
            try
            {

                getWorldMap(mapproperties);

            }
            catch
            {

            }
            return GeometryUtils.GetMaxViewPortDimensions();
        }


        /// <summary>
        /// Main render. imageSize needs at least two entries, width then height. The steps are:
        /// base map plus operations, then optional raster and selection overlays and color scale,
        /// then always grid and scale.
        /// </summary>
        public Bitmap GetLargeScreenShoot(int[] imageSize,
            CoordsRectangle SelectedRegion,
            MapProperties mapproperties,
            TorleNo.MapMacroOperationList operationList,
            TorleNo.VisualRasterTemplate CurrentVisualRasterTemplate,
            ModestRLib.ColorUtils.ColorScale CurrentColorScale,
            bool ShowRasterColorScale,
            TorleNo.VisualUserSelectionList ListaSeleccionesConClave,
            TorleNo.MapDetailLevel detailLevel = MapDetailLevel.Auto
        )
        {
            lock (lockFlag)
            {
                TorleNo.MapPaint worldMap = getWorldMap(mapproperties);

                // Hidden and detached so the control serves purely as an off-screen surface of the
                // output size.
                xuUserControl1.Hide();
                xuUserControl1.Parent = null;
                xuUserControl1.Location = new Point(0, 0);
                xuUserControl1.Size = new Size(imageSize[0], imageSize[1]);
                // Never shown. It only carries the image from one drawing step to the next, and
                // its size matches the control.
                PictureBox RegionInImage = new PictureBox();
                RegionInImage.Hide();
                RegionInImage.Size = xuUserControl1.Size;

                worldMap.MainProperties = mapproperties;

                // Selection objects held by the painter from an earlier call are cleared before
                // anything is drawn.
                worldMap.ClearSelectionObjects();

                //si se trata del mismo mapa repintamos solo los objetos
                if (!(useFastRepaint && lastSelectedRegion.Equals(SelectedRegion) && lastDetailLevel == detailLevel)
                        || LastMapBase == null)
                {

                    // Full render branch, taken when fast repaint is off, when the region or
                    // detail level differs from the last full render, or when no base is cached.
                    // Example: with fast repaint on and the same region at Auto twice, the first
                    // call finds LastMapBase null and renders fully, caching the base. The second
                    // call takes the reuse branch.
                    lastSelectedRegion = SelectedRegion;
                    lastDetailLevel = detailLevel;


                    // Sets the projection and view for the new region. This must happen before
                    // rendering, or the picture would use the previous view.
                    SelectRegion(worldMap, imageSize, SelectedRegion.Left, SelectedRegion.Right, SelectedRegion.Up, SelectedRegion.Down, detailLevel);
                    worldMap.XuGL.ClearColor = new JColor(Color.White);


                    // The old base is disposed before it is replaced, so the cache never holds
                    // more than one bitmap.
                    if (LastMapBase != null)
                        LastMapBase.Dispose();
                    LastMapBase = null;
                    if (useFastRepaint)
                    {
                        // The base map is drawn alone and copied first. RenderPicture then draws
                        // the complete picture with operations, and the copy keeps the cached base
                        // free of them.
                        worldMap.RenderBaseMap(RegionInImage);
                        LastMapBase = new Bitmap(RegionInImage.Image);
                    }

                    worldMap.RenderPicture(RegionInImage, operationList);



                }
                else
                {
                    // Reuse branch: works on a copy so that drawing the operations leaves the
                    // cached base untouched for the next call.
                    RegionInImage.Image = new Bitmap(LastMapBase);

                    worldMap.RenderMapOperationListOnImage(RegionInImage, operationList);
                }

                    


                #region Rasters And Selection Queries

                Bitmap BitmapWithRaster = null;

                if (CurrentVisualRasterTemplate != null || ListaSeleccionesConClave != null)
                {
                    
                    // Overlays are drawn on a copy, so RegionInImage.Image still holds the plain
                    // map while the raster goes onto BitmapWithRaster.
                    BitmapWithRaster = new Bitmap(RegionInImage.Image);

                    Graphics GraphicsWithRaster = Graphics.FromImage(BitmapWithRaster);
                    
                        if (CurrentVisualRasterTemplate != null)
                        {
                            // Under-map mode: the raster is drawn first, then the map is drawn
                            // over it with the fill colors of the associated habitats made
                            // transparent. The raster therefore shows only inside those polygons.
                            // Example: one associated type with fill color C turns every C pixel
                            // of Under transparent, letting the raster show there.
                            if (CurrentVisualRasterTemplate.ShowUnderMap)
                            {
                                CurrentVisualRasterTemplate.AddVisualRasterTemplate(GraphicsWithRaster, worldMap,xuUserControl1);

                                //Bitmap Under es la imagen sin el raster
                                Bitmap Under = (Bitmap)RegionInImage.Image;
                                //makes that the grids doesn't show de map color on it

                                foreach(PolygonType pT in CurrentVisualRasterTemplate.AssociatedHabitats)
                                {
                                    // The color array, indexed by polygon type, yields an ARGB
                                    // integer. MakeTransparent alters the map image in place, and
                                    // that image is replaced a few lines below.
                                    Under.MakeTransparent(Color.FromArgb(worldMap.MainProperties.GetColorArrayForPolyTypes(false)[pT]));
                                }
                                GraphicsWithRaster.DrawImage(Under, new Point(0, 0));
                            }
                            else
                            {
                                CurrentVisualRasterTemplate.AddVisualRasterTemplate(GraphicsWithRaster, worldMap, xuUserControl1);
                            }
                    }

                        // Selections are drawn last, so they sit above both the raster and the
                        // map.
                        if (ListaSeleccionesConClave != null)
                            ListaSeleccionesConClave.AddVisualSelections(GraphicsWithRaster, worldMap,xuUserControl1);



                    




                    GraphicsWithRaster.Dispose();
                    RegionInImage.Image = BitmapWithRaster;
                    // Both operands are plain booleans, so the non-short-circuit & yields the same
                    // result as &&.
                    if (CurrentColorScale != null & ShowRasterColorScale)
                    {
                        // The label count comes from the passed scale unless the raster template
                        // has its own scale. Example: passed scale with 5 labels and template
                        // scale with 3 gives 3.
                        int numLabelsToShow = CurrentColorScale.NumLabelsToShow;

                        if (CurrentVisualRasterTemplate != null)
                            if (CurrentVisualRasterTemplate.RasterColorScale != null)
                                numLabelsToShow = CurrentVisualRasterTemplate.RasterColorScale.NumLabelsToShow;

                        RegionInImage.Image = AddRasterColorScale(CurrentColorScale, RegionInImage.Image, numLabelsToShow);

                    }

                }
                #endregion
                // Grid and scale are applied on every call, with or without overlays. Marge is not
                // used in this overload.
                bool ShowingGrid;
                SizeF Marge;
                RegionInImage.Image = worldMap.AddGridAndScale((Bitmap)RegionInImage.Image, mapproperties.GridPaintOptions, out ShowingGrid, out Marge);
                return (Bitmap)RegionInImage.Image;

            }
        }

        /// <summary>
        /// Convenience overload. It builds the raster template, color scale and selection list from
        /// RasterGridOptions, then delegates to the main overload at Auto detail.
        /// </summary>
        public Bitmap GetLargeScreenShoot(int[] imageSize,
            CoordsRectangle SelectedRegion,
            MapProperties mapproperties,
            TorleNo.MapMacroOperationList operationList,
            RasterGridOptionsClass RasterGridOptions
        )
        {
            lock (lockFlag)
            {
                TorleNo.MapPaint worldMap = getWorldMap(mapproperties);
                bool ShowColorScale = false;
                TorleNo.VisualRasterTemplate vr = null;
                TorleNo.VisualUserSelectionList vu = null;
                ColorScale cs = null;
                if (RasterGridOptions != null && (RasterGridOptions.SelectedRaster != null || RasterGridOptions.ListaSeleccionesConClave != null))
                {
                    // Loads the raster data if needed. On a load failure LoadRaster sets
                    // SelectedRaster to null, so the check below then skips the raster and only
                    // the selections can remain.
                    LoadRaster(null, RasterGridOptions);
                    if (RasterGridOptions.SelectedRaster != null)
                    {

                        // The template is sized from the painter's current bounds and control
                        // size. These reflect the previous render, because the main overload
                        // resizes and reprojects only after this point.
                        vr = RasterGridOptions.SelectedRaster.GetRasterTemplate(
                        RasterGridOptions.RasterTransparency,
                        worldMap.GetCurrentMapBounds(), xuUserControl1.Size,
                        ColorScale.Style.HeatScale, RasterGridOptions.UseLogScale
                        );

                        vr.AssociatedHabitats = RasterGridOptions.AssociatedHabitats;

                        // The color scale returned is the template's own scale, with font size,
                        // decimals and label count set from the options.
                        cs = vr.RasterColorScale;
                        cs.ScaleFontSize = RasterGridOptions.ScaleFontSize;
                        cs.NumDecimalsToShow = RasterGridOptions.ScaleNumDecimals;
                        cs.NumLabelsToShow = RasterGridOptions.ScaleNumLabels;
                        ShowColorScale = RasterGridOptions.ShowColorScale;
                    }

                    if (RasterGridOptions.ListaSeleccionesConClave != null)
                        vu = RasterGridOptions.ListaSeleccionesConClave;


                }

                // Re-enters the lock already held here.
                return GetLargeScreenShoot(
                    imageSize, SelectedRegion, mapproperties, operationList, vr, cs, ShowColorScale, vu
                    , MapDetailLevel.Auto);

            }
        }

        /// <summary>
        /// Variant of the main render that takes a customizable operation collection and an
        /// optional legend. The color scale always uses its own label count, with no template
        /// override. The legend is added after grid and scale.
        /// </summary>
        public Bitmap GetLargeScreenShoot2(int[] imageSize,
            CoordsRectangle SelectedRegion,
            MapProperties mapproperties,
            TorleNo.CustomizableMapMacroOpCollection customOperationList,

            TorleNo.VisualRasterTemplate CurrentVisualRasterTemplate,
            ModestRLib.ColorUtils.ColorScale CurrentColorScale,
            bool ShowRasterColorScale,
            TorleNo.VisualUserSelectionList ListaSeleccionesConClave,
            TorleNo.MapDetailLevel detailLevel = MapDetailLevel.Auto,

            ModestRLib.ColorUtils.LegendMaker.LegendParams legendParams = null
        )
        {
            lock (lockFlag)
            {
                TorleNo.MapPaint worldMap = getWorldMap(mapproperties);

                // Same off-screen setup as the main overload.
                xuUserControl1.Hide();
                xuUserControl1.Parent = null;
                xuUserControl1.Location = new Point(0, 0);
                xuUserControl1.Size = new Size(imageSize[0], imageSize[1]);
                PictureBox RegionInImage = new PictureBox();
                RegionInImage.Hide();
                RegionInImage.Size = xuUserControl1.Size;

                worldMap.MainProperties = mapproperties;

                worldMap.ClearSelectionObjects();

                //si se trata del mismo mapa repintamos solo los objetos
                if (!(useFastRepaint && lastSelectedRegion.Equals(SelectedRegion) && lastDetailLevel == detailLevel)
                        || LastMapBase == null)
                {

                    lastSelectedRegion = SelectedRegion;
                    lastDetailLevel = detailLevel;


                    SelectRegion(worldMap, imageSize, SelectedRegion.Left, SelectedRegion.Right, SelectedRegion.Up, SelectedRegion.Down, detailLevel);
                    worldMap.XuGL.ClearColor = new JColor(Color.White);


                    if (LastMapBase != null)
                        LastMapBase.Dispose();
                    LastMapBase = null;
                    if (useFastRepaint)
                    {
                        worldMap.RenderBaseMap(RegionInImage);
                        LastMapBase = new Bitmap(RegionInImage.Image);
                    }

                    worldMap.RenderPicture(RegionInImage, customOperationList);



                }
                else
                {
                    // Reuse branch works on a copy so the cached base stays free of operations.
                    RegionInImage.Image = new Bitmap(LastMapBase);

                    worldMap.RenderMapOperationListOnImage(RegionInImage, customOperationList);
                }




                #region Rasters And Selection Queries


                if (CurrentVisualRasterTemplate != null || ListaSeleccionesConClave != null)
                {
                    Bitmap BitmapWithRaster = new Bitmap(RegionInImage.Image);

                    Graphics GraphicsWithRaster = Graphics.FromImage(BitmapWithRaster);

                    if (CurrentVisualRasterTemplate != null)
                    {
                        // Under-map mode: cell-less grid areas must not cover the associated
                        // habitat polygons, so their fill colors are cut out of the map drawn on
                        // top.
                        if (CurrentVisualRasterTemplate.ShowUnderMap)
                        {
                            CurrentVisualRasterTemplate.AddVisualRasterTemplate(GraphicsWithRaster, worldMap, xuUserControl1);

                            //Bitmap Under es la imagen sin el raster
                            Bitmap Under = (Bitmap)RegionInImage.Image;
                            //hacemos que los grids sin valor no tapen los poligonos
                            foreach (PolygonType pT in CurrentVisualRasterTemplate.AssociatedHabitats)
                            {
                                Under.MakeTransparent(Color.FromArgb(worldMap.MainProperties.GetColorArrayForPolyTypes(false)[pT]));
                            }
                            GraphicsWithRaster.DrawImage(Under, new Point(0, 0));
                        }
                        else
                        {
                            CurrentVisualRasterTemplate.AddVisualRasterTemplate(GraphicsWithRaster, worldMap, xuUserControl1);
                        }
                    }

                    if (ListaSeleccionesConClave != null)
                        ListaSeleccionesConClave.AddVisualSelections(GraphicsWithRaster, worldMap, xuUserControl1);






                    GraphicsWithRaster.Dispose();
                    RegionInImage.Image = BitmapWithRaster;
                    // Unlike the main overload, the label count here is taken only from the passed
                    // scale.
                    if (CurrentColorScale != null & ShowRasterColorScale)
                        RegionInImage.Image = AddRasterColorScale(CurrentColorScale, RegionInImage.Image, CurrentColorScale.NumLabelsToShow);
                    

                }
                #endregion
                bool ShowingGrid;
                SizeF Marge;
                RegionInImage.Image = worldMap.AddGridAndScale((Bitmap)RegionInImage.Image, mapproperties.GridPaintOptions, out ShowingGrid, out Marge);
                if (legendParams != null)
                {
                    // The margin reported by AddGridAndScale is handed to the legend so it is
                    // placed relative to the grid frame.
                    legendParams.Marge = Marge;
                    RegionInImage.Image = ModestRLib.ColorUtils.LegendMaker.AddLegendTo(RegionInImage.Image, legendParams);
                }

                return (Bitmap)RegionInImage.Image;

            }
        }

        /// <summary>
        /// A null scale returns the image unchanged. Otherwise the scale draws itself onto the
        /// image with the given label count.
        /// </summary>
        private static Image AddRasterColorScale(ColorScale RasterColorScale, Image mapImage, int numLabels)
        {
            if (RasterColorScale == null)
                return mapImage;
            return RasterColorScale.AddColorScaleToImage(mapImage, numLabels);
        }

        /// <summary>
        /// Loads the selected variable only if it is not already loaded, running pending UI
        /// messages first. On failure it shows one dialog for I/O errors and another for any other
        /// error, then clears SelectedRaster so callers skip the raster.
        /// </summary>
        private static void LoadRaster(Form owner, RasterGridOptionsClass RasterGridOptions)
        {
            if (RasterGridOptions != null && RasterGridOptions.SelectedRaster != null)
            {
                try
                {
                    Application.DoEvents();

                    bool Refrescar = !RasterGridOptions.SelectedRaster.IsLoaded();
                    //Cargamos el contenido de la variable seleccionada
                    if (Refrescar)
                    {
                        ((IBasicRaster)RasterGridOptions.SelectedRaster).LoadVariable();
                    }
                }
               
                catch (Exception E)
                {
                    if (E is IOException)
                        MessageBoxWF.Show(owner, "Error reading the file. Verify if the file is not already open in another application.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        MessageBoxWF.Show(owner, "Error: File data for variable '" + RasterGridOptions.SelectedRaster.Name + "' cannot be loaded. Error returned: " + E.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    RasterGridOptions.SelectedRaster = null;

                }

            }
        }

        /// <summary>
        /// Sets an orthographic projection to the given bounds, with Down passed as the bottom
        /// plane and Up as the top, then resizes the GL viewport to the control. The view is then
        /// updated using corners read back from the projection's clipping planes. marge is 0, so
        /// every offset here adds nothing.
        /// </summary>
        private static void SelectRegion(TorleNo.MapPaint worldMap, int[] maxsize, double Left, double Right, double Up, double Down, MapDetailLevel DetailLevel)
        {
            if (worldMap == null)
                return;

            float marge = 0;
            xuUserControl1.Size = new Size(maxsize[0], maxsize[1]);
            worldMap.XuGL.EnableOrthogonalProjection((float)Left - marge / 2, (float)Right + marge / 2, (float)Down + marge / 2, (float)Up - marge / 2);

            worldMap.XuGL.ResizeGL(xuUserControl1.Width, xuUserControl1.Height);

            worldMap.UpdateView(new PointF(worldMap.XuGL.OrthogonalLeftClippingPlane - marge / 2, worldMap.XuGL.OrthogonalDownClippingPlane + marge / 2)
                , new PointF(worldMap.XuGL.OrthogonalRightClippingPlane + marge / 2, worldMap.XuGL.OrthogonalUpClippingPlane - marge / 2), ref DetailLevel, null, null, true, true);



        }


        /// <summary>
        /// Guarda un grafico como un archivo de imagen, en forma de bitmap o jpg
        /// </summary>
        /// <param name="TaxonomiaEspecie">taxonomia de la especie, sirve para ponerle el nombre al grafico</param>
        /// <param name="mapImage">imagen</param>
        public static bool SaveMapScreenShoot(Bitmap mapImage, TorleNo.Taxonomia TaxonomiaEspecie, bool SaveToFolder, ref string OutputFolder, ExportMapAsImageOptionsForm.ImageFormat ImageFormat, long jPegQuality)
        {
            // A null taxonomy is replaced by one named Species_1, which supplies the default file
            // name.
            if (TaxonomiaEspecie == null)
            {
                TaxonomiaEspecie = new TorleNo.Taxonomia();
                TaxonomiaEspecie.Especie = "Species_1";
            }

            SaveFileDialog s = new SaveFileDialog();
            string fname;

            // Dialog mode: OutputFolder, if set, is used as the default name with its extension
            // changed. Cancel returns false without saving. On success the chosen full file path
            // is written back to OutputFolder.
            if (!SaveToFolder)
            {
                
                if (ImageFormat== ExportMapAsImageOptionsForm.ImageFormat.JPEG)
                {//formato jpeg
                    s.DefaultExt = "JPG";
                    s.Filter = "JPEG Image|*.JPG";                    
                }
                else
                {
                    s.DefaultExt = "BMP";
                    s.Filter = "Bitmap image|*.BMP";
                }
                if (!string.IsNullOrEmpty(OutputFolder))
                    s.FileName = Path.ChangeExtension(OutputFolder, s.DefaultExt);
                else
                    s.FileName = TaxonomiaEspecie.Especie;

                if (DialogControlerWF.ShowDialogWF(s) == DialogResult.Cancel)
                {
                    s.Dispose();
                    return false;
                }

                fname = s.FileName;
                s.Dispose();
                OutputFolder = fname;
            }
            else
            {
                // Folder mode: no dialog is used. The file is the species name plus a lowercase
                // extension inside OutputFolder.
                s.Dispose();
                if (ImageFormat == ExportMapAsImageOptionsForm.ImageFormat.JPEG)
                {//formato jpeg
                    fname = Path.Combine(OutputFolder,TaxonomiaEspecie.Especie + ".jpg");
                }
                else
                {
                    fname = Path.Combine(OutputFolder,TaxonomiaEspecie.Especie + ".bmp");
                }
            }
            //Controlamos los dos formatos finales que puede tener la imagen;
            if (ImageFormat==ExportMapAsImageOptionsForm.ImageFormat.JPEG)
                ImageUtils.saveJpegFile(fname, mapImage, jPegQuality);
            else
                mapImage.Save(fname, System.Drawing.Imaging.ImageFormat.Bmp);
                // Returns true once the image is written. Exceptions from saving are not caught
                // here and reach the caller.
                return true;

        }

    }
}
