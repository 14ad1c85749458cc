/*
 * Shows a list of the user's polygon regions beside a tab control holding the full layer data map
 * and, for the selected region, data, presence and density images. Choosing a region fills MapList
 * through CalculateMaps, and MostrarEscala then shows the cached images. The Show button sends the
 * same data to the main form as raster templates, and Export writes images, ASC rasters and CSV
 * reports for every region. MapList is a per-region cache that must be cleared whenever a colour
 * or the label font size changes, because both are drawn into the cached images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorleNo;
using ModestRLib.ColorUtils;
using ModestRLib.EnvOverlapCalc;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using MatrixUtils;

namespace ModestRLib.EnvLayer2D
{
    public partial class FormEnvLayerForSelectionsViewer : Form
    {
        /// <summary>
        /// Called with a one-item list to highlight a region on the world map, or with null to
        /// clear the highlight.
        /// </summary>
        public delegate void HighlightSelectionsMethod(VisualUserSelectionList vs);
        /// <summary>
        /// Source of the regions. Only entries with at least one polygon are listed or exported.
        /// </summary>
        private VisualUserSelectionList ListaSeleccionesConClave;
        private EnvironmentalPolarMatrix2D CurrentEnvironmentalLayer;
        private List<string> CurrentVarLabels;
        /// <summary>
        /// May be null, in which case highlighting is skipped.
        /// </summary>
        private HighlightSelectionsMethod HighlightSelections_method;
        /// <summary>
        /// Mirrors the check state of the "Highlight selection in map" menu item.
        /// </summary>
        bool HighlightSelectionsOnMap;
        /// <summary>
        /// Cache keyed by selection. An entry added by ShowTemplateInWorldMap has null MapResults
        /// and gets only templates, so readers must check MapResults before use.
        /// </summary>
        Dictionary<VisualUserSelection, RegionMapData> MapList = new Dictionary<VisualUserSelection, RegionMapData>();

        /// <summary>
        /// Colours passed to PaintDataDensityPresenceMapRegion for the three background areas and
        /// the presence fill; changing any of them clears MapList.
        /// </summary>
        private Color CurrentColorOutDensity = Color.Gray;
        private Color CurrentColorOutDataMap = Color.Gray;
        private Color CurrentColorOutPresenceMap = Color.Gray;
        private Color CurrentColorPresenceMap = Color.Green;

        /// <summary>
        /// Supplies map properties and default CSV options, and displays templates. When it is null
        /// the Show button is disabled.
        /// </summary>
        ModestRGISMainForm modestRGISMainForm;

        /// <summary>
        /// Everything computed for one region: the rendered images, the rastered sparse matrix that
        /// export and template building read the region's cells from, and raster templates built
        /// only when first shown on the world map.
        /// </summary>
        private class RegionMapData
        {
            public DataDensityPresenceMapsResult MapResults;
            public RasteredMapSparseMatrix rasteredMapSparseMatrix;
            public VisualRasterTemplate[] TemplateList = null;

            public RegionMapData(DataDensityPresenceMapsResult result, RasteredMapSparseMatrix rasteredMapSparseMatrix)
            {
                MapResults = result;
                this.rasteredMapSparseMatrix = rasteredMapSparseMatrix;
            }
        }

        /// <summary>
        /// Labels are built before RefreshSelecciones because that call paints the full data map
        /// with them. The font-size combo is filled last, with 8, 10, 12, 14, 16, 18 and 20. Index
        /// 1 selects 10, which matches the field's default, and setting SelectedIndex raises the
        /// combo's SelectedIndexChanged handler.
        /// </summary>
        public FormEnvLayerForSelectionsViewer(ModestRGISMainForm modestRGISMainForm, VisualUserSelectionList ListaSeleccionesConClave, EnvironmentalPolarMatrix2D CurrentEnvironmentalLayer, HighlightSelectionsMethod HighlightSelections_method)
        {
            InitializeComponent();
            // The height is fixed at 590 and then becomes the minimum size, so the window cannot
            // shrink below its opening size.
            this.Height = 590;
            MinimumSize = new Size(Width, Height);
            this.modestRGISMainForm = modestRGISMainForm;
            btShowonMap.Enabled = modestRGISMainForm != null;
            this.ListaSeleccionesConClave = ListaSeleccionesConClave;
            this.CurrentEnvironmentalLayer = CurrentEnvironmentalLayer;
            // Variable names are cut to six characters for the polar labels. For example,
            // "Temperature" becomes "Temper", while "pH" stays "pH".
            CurrentVarLabels = CurrentEnvironmentalLayer.getOriginalVarList().Select(op => op.Length > 6 ? op.Substring(0, 6) : op).ToList();
            this.HighlightSelections_method = HighlightSelections_method;
            HighlightSelectionsOnMap = enabledShowSelection.Checked;
            RefreshSelecciones();
            for (int i = 8; i < 22; i += 2)
            {
                tSCBoxFontSize.Items.Add(i.ToString());
            }
            tSCBoxFontSize.SelectedIndex = 1;
            polarLabelsSize = int.Parse(tSCBoxFontSize.Items[tSCBoxFontSize.SelectedIndex].ToString());
        }

        /// <summary>
        /// Wraps a single selection in a new list for the callback, or passes null to clear. It
        /// does nothing when no callback is set or highlighting is switched off.
        /// </summary>
        void HighlightSelections(VisualUserSelection vs)
        {
            if (HighlightSelections_method != null && HighlightSelectionsOnMap)
            {
                if (vs != null)
                {
                    VisualUserSelectionList vs2 = new VisualUserSelectionList();
                    vs2.Add(vs);
                    HighlightSelections_method(vs2);
                }
                else
                {
                    HighlightSelections_method(null);
                }
            }
        }

        /// <summary>
        /// Replaces the placeholder items with selections that have polygons, sorted by name. Each
        /// item's Tag holds its VisualUserSelection, which every handler reads back through
        /// SelectedItems[0].Tag.
        /// </summary>
        void RefreshSelecciones()
        {
            try
            {
                lvSelecciones.Items.Clear();

                foreach (VisualUserSelection vs in ListaSeleccionesConClave.OrderBy(op => op.SelectionName))
                {
                    if (vs.GetPolySelectionList() != null && vs.GetPolySelectionList().Count > 0)
                    {
                        ListViewItem lvi = new ListViewItem(vs.SelectionID);
                        lvi.Name = vs.SelectionName;
                        lvi.Text = vs.SelectionName;
                        lvi.ToolTipText = vs.SelectionName;
                        lvi.Tag = vs;
                        lvi.ImageIndex = 0;
                        lvSelecciones.Items.Add(lvi);
                    }
                }
                PaintMainDataMap();
            }
            finally
            {
            }
        }

        /// <summary>
        /// Draws the whole layer at 1000 by 1000 pixels with the current labels and font size. The
        /// picture box's Zoom mode scales it to fit.
        /// </summary>
        private void PaintMainDataMap()
        {
            pictureBoxFullDataMap.Image = CurrentEnvironmentalLayer.PaintDataMap(new Size(1000, 1000), CurrentVarLabels, PolarLabelsFontSize);
        }

        private void lvSelecciones_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateMaps();
        }

        /// <summary>
        /// The wait form opens before the selection check. An early return still closes it in
        /// finally, but then skips the Focus call after the try block.
        /// </summary>
        void UpdateMaps()
        {
            try
            {
                WaitformThreaded.ShowWaitForm("Processing data and generating scale", "Generating environmental scale. Please wait...", this, false, false);

                if (lvSelecciones.SelectedItems.Count == 0)
                {
                    return;
                }
                // Turns on the main form's visual templates before the region is highlighted and
                // its maps are built.
                if (modestRGISMainForm != null) modestRGISMainForm.SetShowVisualTemplates(true, false);
                HighlightSelections(lvSelecciones.SelectedItems[0].Tag as VisualUserSelection);
                MostrarEscala(lvSelecciones.SelectedItems[0].Tag as VisualUserSelection);
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
            }
            lvSelecciones.Focus();
        }

        private void btClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reuses cached images when present, and otherwise computes them with a cancellable wait
        /// form. On cancel or failure it falls back to the full-map tab. It re-adds the region data
        /// and density tabs if they are absent and moves off the full-map tab, so choosing a region
        /// shows its data map. Any exception is reported in a message box.
        /// </summary>
        private void MostrarEscala(VisualUserSelection visualSelection)
        {
            try
            {
                // An entry made only for world-map templates has null MapResults, so it also
                // counts as not yet computed.
                if (!MapList.ContainsKey(visualSelection) || MapList[visualSelection].MapResults == null)
                {
                    WaitformThreaded.ShowWaitForm("Processing data and generating scale", "Generating environmental scale. Please wait...", this, true, true);
                    if (!CalculateMaps(visualSelection)) { tabControlFullDataMap.SelectedTab = tabPageFullDataMap; return; }
                }
                pictureBoxRegionDataMap.Image = MapList[visualSelection].MapResults.DataMap;
                pictureBoxDensity.Image = MapList[visualSelection].MapResults.DensityMap;
                pictureBoxPresence.Image = MapList[visualSelection].MapResults.PresenceMap;

                if (!tabControlFullDataMap.TabPages.Contains(tabPageRegionDataMap))
                {
                    tabControlFullDataMap.TabPages.Add(tabPageRegionDataMap);
                    tabControlFullDataMap.TabPages.Add(tabPageRegionDensity);
                }
                if (tabControlFullDataMap.SelectedTab == tabPageFullDataMap) tabControlFullDataMap.SelectedTab = tabPageRegionDataMap;
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(this, "Error: cannot show scales. Reported error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
            }
        }

        /// <summary>
        /// Clicking a tab with nothing selected selects the first region. That raises the list's
        /// SelectedIndexChanged, which builds that region's maps before the tab opens.
        /// </summary>
        private void tabControlFullDataMap_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (lvSelecciones.SelectedItems.Count == 0) if (lvSelecciones.Items.Count > 0) lvSelecciones.Items[0].Selected = true;
        }

        /// <summary>
        /// Renders the region's data, density and presence maps on a background task while
        /// RunTaskWithRefresh keeps the form responsive. The cancel object is wired to the wait
        /// form's cancel button and forces an interrupt 3000 ms after a cancel request. It returns
        /// false on cancel or when the data or density map is missing, so only usable results are
        /// added to MapList. The presence map is not checked.
        /// </summary>
        bool CalculateMaps(VisualUserSelection visualSelection, bool refreshUI = true)
        {
            List<ExPolygonF> listaPolys = visualSelection.GetPolySelectionList();
            DataDensityPresenceMapsResult images = null;
            TaskUtils.ExternCancelation externalCancel = new TaskUtils.ExternCancelation();
            externalCancel.CancelOnWaitFormCancelButton = true;
            externalCancel.ForceInterrupt = true;
            externalCancel.MiliSecondsWaitToForceCancel = 3000;
            externalCancel.ShowCancellingMessage = true;
            // Initialised here because the lambda's out assignment does not count as definite
            // assignment for the use after the task.
            RasteredMapSparseMatrix rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
            MapProperties mapProperties = modestRGISMainForm == null ? null : modestRGISMainForm.getMapProperties();
            Action calculate = () =>
            {
                images = CurrentEnvironmentalLayer.PaintDataDensityPresenceMapRegion(mapProperties, listaPolys, new Size(1000, 1000), CurrentVarLabels, CurrentColorOutDensity, CurrentColorOutDataMap, CurrentColorOutPresenceMap, CurrentColorPresenceMap, PolarLabelsFontSize, out rasteredMapSparseMatrix, ref externalCancel);
            };
            // Off the UI thread (export task) the maps are computed directly, without driving the form.
            if (refreshUI) TorleNo.TaskUtils.RunTaskWithRefresh(this, calculate, ref externalCancel);
            else calculate();
            if (externalCancel.Cancel || images == null || images.DataMap == null || images.DensityMap == null) return false;
            // An entry made by ShowTemplateInWorldMap keeps its templates and gets the map results.
            if (MapList.ContainsKey(visualSelection))
            {
                MapList[visualSelection].MapResults = images;
                MapList[visualSelection].rasteredMapSparseMatrix = rasteredMapSparseMatrix;
            }
            else
                MapList.Add(visualSelection, new RegionMapData(images, rasteredMapSparseMatrix));
            return true;
        }

        /// <summary>
        /// Any region tab with no list selection snaps back to the full-map tab. Otherwise the
        /// selected region is shown, from the cache when possible.
        /// </summary>
        private void tabControlFullDataMap_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabControlFullDataMap.SelectedTab != tabPageFullDataMap)
            {
                if (lvSelecciones.SelectedItems.Count == 0)
                {
                    tabControlFullDataMap.SelectedTab = tabPageFullDataMap;
                }
                else
                    MostrarEscala(lvSelecciones.SelectedItems[0].Tag as VisualUserSelection);
            }
        }

        /// <summary>
        /// Runs after a folder choice, an overwrite confirmation and the options dialog. A
        /// background task first computes maps for uncached regions, then writes files per region
        /// and finally the CSV report. Names follow folder\prefix_region_suffix, so layer "L1" and
        /// region "North" give L1_North_DataScale.JPG, L1_North_Presence.JPG and
        /// L1_North_DensityScale.JPG. With FullReport on, it also writes L1_North_X.ASC,
        /// L1_North_Y.ASC and L1_North_Density.ASC.
        /// </summary>
        private void btExport_Click(object sender, EventArgs e)
        {
            if (DialogControlerWF.ShowDialogWF(folderBrowserDialog1) != DialogResult.OK) return;
            string prefix = CurrentEnvironmentalLayer.Name;
            if (MessageBoxWF.Show(this, "Report files will be named with the prefix '" + prefix + "'" + Environment.NewLine + "Existing files in the selected folder with same names will be OVERWRITTEN. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
            {
                return;
            }
            // Opens in region-report mode with the tolerance panel shown, the null-test panel
            // hidden and the short report preselected. GridSize is read from it for the report.
            ExportEnvOverlapOrRegionReportOptsForm exportEnvReportOpts = new ExportEnvOverlapOrRegionReportOptsForm(ExportEnvOverlapOrRegionReportOptsForm.ReportMode.RegionReport);
            exportEnvReportOpts.ShowPanelTolerance = true;
            exportEnvReportOpts.ShowPanelNullTest = false;
            exportEnvReportOpts.ShortReport = true;
            if (DialogControlerWF.ShowDialogWF(exportEnvReportOpts, this) != DialogResult.OK) return;
            TorleNo.WaitformThreaded.ShowWaitForm("Processing data and generating report", "Generating compounded environmental layer report. Please wait...", this, false, false);
            try
            {
                WaitformThreaded.ShowWaitForm("Processing data and generating report", "Generating compounded environmental layer report. Please wait...", this, false, false);
                RasterClipExportingStatus exportingStatus = new RasterClipExportingStatus();
                Exception error = null;

                string folder = folderBrowserDialog1.SelectedPath;
                int icount = 0;
                Task<bool> backTask = new Task<bool>(new Func<bool>(() =>
                {
                    icount = 0;
                    // A deferred query, so each Count() and foreach re-runs the polygon filter
                    // over ListaSeleccionesConClave.
                    var qTemp1 = ListaSeleccionesConClave.Where(vs => vs.GetPolySelectionList() != null && vs.GetPolySelectionList().Count > 0);
                    foreach (VisualUserSelection visualSelection in qTemp1)
                    {
                        icount++;
                        WaitformThreaded.SetPanelProgressBar("Processing data and generating report", qTemp1.Count(), icount, true, true);
                        // Only regions with no computed maps are computed. A false result from
                        // CalculateMaps ends the task with false.
                        if (!MapList.ContainsKey(visualSelection) || MapList[visualSelection].MapResults == null)
                        {
                            if (!CalculateMaps(visualSelection, false)) return false;
                        }
                    }

                    TaskUtils.ExternCancelation externCancelation = new TaskUtils.ExternCancelation();
                    EnvironmentalLayerRegionsReport report = new EnvironmentalLayerRegionsReport(CurrentEnvironmentalLayer, CurrentEnvironmentalLayer.getNumNotDuplicatedValues(10), exportEnvReportOpts.GridSize);

                    // In this loop the progress is shown before icount is incremented. With 3
                    // regions the bar reads 0, 1 and 2 of 3.
                    icount = 0;
                    foreach (VisualUserSelection visualSelection in qTemp1)
                    {
                        WaitformThreaded.SetPanelProgressBar("Saving data report", qTemp1.Count(), icount, true, true);
                        // Checked once per region, so a cancel keeps the files of regions already
                        // written.
                        if (WaitformThreaded.Cancel) return false;
                        icount++;
                        string filename = Path.Combine(folder, prefix + "_" + visualSelection.SelectionName + "_DataScale.JPG");
                        ImageUtils.saveJpegFile(filename, MapList[visualSelection].MapResults.DataMap, 100);
                        filename = Path.Combine(folder, prefix + "_" + visualSelection.SelectionName + "_Presence.JPG");
                        ImageUtils.saveJpegFile(filename, MapList[visualSelection].MapResults.PresenceMap, 100);
                        Image image;
                        // If adding the colour scale throws, the plain density image is saved
                        // instead, so one failed legend does not stop the export.
                        try
                        {
                            image = ColorScale.AddColorScaleToImage2(MapList[visualSelection].MapResults.DensityMap, 0, 0.1);
                        }
                        catch
                        {
                            image = MapList[visualSelection].MapResults.DensityMap;
                        }
                        filename = Path.Combine(folder, prefix + "_" + visualSelection.SelectionName + "_DensityScale.JPG");
                        ImageUtils.saveJpegFile(filename, image, 100);

                        // Extracts the region's cells from the layer using the cached raster
                        // matrix, and feeds the same matrix to the report, the duplicate count and
                        // the ASC writers.
                        PointD[,] matrix = CurrentEnvironmentalLayer.GetDataMatrixForMapRegion(MapList[visualSelection].rasteredMapSparseMatrix);

                        int duplicated = NubePuntosOverlap.FiltrarPuntosDuplicados(matrix, 10).Count;
                        report.AddRegionDataMatrix(visualSelection.SelectionName, matrix, duplicated);

                        filename = Path.Combine(folder, prefix + "_" + visualSelection.SelectionName + "_");
                        if (exportEnvReportOpts.FullReport)
                        {
                            CurrentEnvironmentalLayer.SaveXYAsESRIASC(matrix, filename + "X.ASC", filename + "Y.ASC", ref exportingStatus);

                            filename = Path.Combine(folder, prefix + "_" + visualSelection.SelectionName + "_Density.ASC");
                            // The density matrix is filled with -9999 where there is no value, and
                            // that same value is passed to the ASC writer. It is transposed before
                            // being saved with the layer's bounding rectangle and cell size in
                            // minutes.
                            double[,] densityMatrix = CurrentEnvironmentalLayer.GetLayerDensityMatrix(matrix, -9999);
                            densityMatrix = MatrixCalculus.MatrixTranspose(densityMatrix);
                            ESRIASCMatrix.SaveESRIRasterDataMatrix(
                            densityMatrix, CurrentEnvironmentalLayer.GetCoordsRectangle(), CurrentEnvironmentalLayer.CellSizeMinutes,
                            filename, ref exportingStatus, false, -9999, 10);
                        }
                    }

                    string reportFilename = Path.Combine(folder, prefix);
                    // The separators come from the main form's default options (";" and "," without a main form).
                    string fieldSep = modestRGISMainForm == null ? ";" : modestRGISMainForm.getDefaultOptions().CSVFieldSeparator;
                    string decSep = modestRGISMainForm == null ? "," : modestRGISMainForm.getDefaultOptions().DecimalSeparator;
                    report.SaveSummary(reportFilename + "_report.CSV", fieldSep, decSep);
                    report.SaveXYDataByRegion(reportFilename + "_XYdata.CSV", fieldSep, decSep);

                    return true;
                }));
                // The UI thread polls every 200 ms to refresh the wait form until the task ends. A
                // fault inside the task is rethrown as an AggregateException by Wait or Result and
                // handled by the outer catch.
                backTask.Start();
                while (!backTask.Wait(200)) TorleNo.WaitformThreaded.RefreshWaitForm("Processing data and generating report");

                if (backTask.Result)
                {
                    MessageBoxFileSavedOptionOpen.Show("Information", "Report files have been saved", folderBrowserDialog1.SelectedPath, this, false, true);
                }
                else
                {
                    if (error != null)
                        MessageBoxWF.Show(this, "Error saving report: " + error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        MessageBoxWF.Show(this, "Error saving report. Unknown error.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // No error box is shown when the user has cancelled.
                if (!WaitformThreaded.Cancel)
                {
                    MessageBoxWF.Show(this, "Error saving report: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
            }
        }
        delegate void SetEnableDisableCallBack(bool enable);
        /// <summary>
        /// Callable from any thread. Off the UI thread it re-invokes itself through Invoke and
        /// swallows any exception from that call. On the UI thread it sets the list panel, tab
        /// control and bottom panel together.
        /// </summary>
        public void EnableDisable(bool enable)
        {
            if (this.InvokeRequired)
            {
                SetEnableDisableCallBack d = new SetEnableDisableCallBack(EnableDisable);
                try
                {
                    this.Invoke(d, new object[] { enable });

                }
                catch { }
            }
            else
            {
                panelList.Enabled = enable;
                tabControlFullDataMap.Enabled = enable;
                panelBottom.Enabled = enable;
            }
        }

        /// <summary>
        /// The menu item does not check itself on click, so the state is toggled here. Turning it
        /// off clears the map highlight, and turning it on highlights the current selection if
        /// there is one.
        /// </summary>
        private void enabledShowSelection_Click(object sender, EventArgs e)
        {
            enabledShowSelection.Checked = !enabledShowSelection.Checked;
            HighlightSelectionsOnMap = enabledShowSelection.Checked;
            if (!HighlightSelectionsOnMap)
            {
                HighlightSelections(null);
            }
            else
            {
                if (lvSelecciones.SelectedItems.Count != 0)
                {
                    HighlightSelections(lvSelecciones.SelectedItems[0].Tag as VisualUserSelection);
                }
            }
        }

        /// <summary>
        /// Acts on the selected tab. The full-map tab sends the whole layer, the region data tab
        /// sends template 0 and the density tab sends template 1. The presence tab has no branch,
        /// so nothing is shown for it. The wait form opened in each branch is closed in finally
        /// after the return.
        /// </summary>
        private void btShowonMap_Click(object sender, EventArgs e)
        {
            if (modestRGISMainForm == null) return;
            if (CurrentEnvironmentalLayer == null) return;

            try
            {
                if (tabControlFullDataMap.SelectedTab == tabPageFullDataMap)
                {
                    WaitformThreaded.ShowWaitForm("Loading layer", "Loading layer. Please wait...", this, false, false);
                    modestRGISMainForm.ShowEnvPolarLayerTemplate(CurrentEnvironmentalLayer, KernelSmoothOptions.VisualStencil.None, null);
                    return;
                }
                if (tabControlFullDataMap.SelectedTab == tabPageRegionDataMap)
                {
                    WaitformThreaded.ShowWaitForm("Loading layer", "Loading layer. Please wait...", this, false, false);
                    ShowTemplateInWorldMap(true);
                    return;
                }
                if (tabControlFullDataMap.SelectedTab == tabPageRegionDensity)
                {
                    WaitformThreaded.ShowWaitForm("Loading layer", "Loading layer. Please wait...", this, false, false);
                    ShowTemplateInWorldMap(false);
                    return;
                }
            }
            catch
            {
                MessageBoxWF.Show(this, "Error. Cannot show on map", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
            }
        }

        /// <summary>
        /// Templates are found in one of three states. With no cache entry, they are built from the
        /// polygons and stored in a new entry with null map results. With an entry but no
        /// templates, they are built from the cached raster matrix without re-rasterising. With an
        /// entry that has templates, those are reused. Built templates get their habitats cleared
        /// and are drawn under the map. The view extent is the unrounded bounding rectangle of the
        /// region's polygons.
        /// </summary>
        void ShowTemplateInWorldMap(bool dataMap)
        {
            if (lvSelecciones.SelectedItems.Count == 0) return;
            VisualUserSelection visualSelection = lvSelecciones.SelectedItems[0].Tag as VisualUserSelection;
            List<ExPolygonF> listaPolys = visualSelection.GetPolySelectionList();

            VisualRasterTemplate[] templateList;
            if (!MapList.ContainsKey(visualSelection))
            {
                RasteredMapSparseMatrix rasteredMapSparseMatrix;
                WaitformThreaded.ShowWaitForm("Processing data and generating scale", "Generating environmental scale. Please wait...", this, false, false);
                TaskUtils.ExternCancelation externalCancelT = new TaskUtils.ExternCancelation();
                templateList = CurrentEnvironmentalLayer.GetDataAndDensityRegionRasterTemplate((byte)255, listaPolys, modestRGISMainForm.getMapProperties(), out rasteredMapSparseMatrix, ref externalCancelT);
                // On cancel or a null result, no entry is added, so a later call tries again.
                if (externalCancelT.Cancel || templateList == null) return;
                MapList.Add(visualSelection, new RegionMapData(null, rasteredMapSparseMatrix));
                MapList[visualSelection].TemplateList = templateList;

                templateList[0].AssociatedHabitats = null;
                templateList[0].SetDensityMapAssociatedHabitats(KernelSmoothOptions.VisualStencil.None, null);
                templateList[0].ShowUnderMap = true;

                templateList[1].AssociatedHabitats = null;
                templateList[1].SetDensityMapAssociatedHabitats(KernelSmoothOptions.VisualStencil.None, null);
                templateList[1].ShowUnderMap = true;
            }
            else if (MapList[visualSelection].TemplateList == null)
            {
                WaitformThreaded.ShowWaitForm("Processing data and generating scale", "Generating environmental scale. Please wait...", this, false, false);
                templateList = CurrentEnvironmentalLayer.GetDataAndDensityRegionRasterTemplate((byte)255, MapList[visualSelection].rasteredMapSparseMatrix);
                MapList[visualSelection].TemplateList = templateList;

                templateList[0].AssociatedHabitats = null;
                templateList[0].SetDensityMapAssociatedHabitats(KernelSmoothOptions.VisualStencil.None, null);
                templateList[0].ShowUnderMap = true;

                templateList[1].AssociatedHabitats = null;
                templateList[1].SetDensityMapAssociatedHabitats(KernelSmoothOptions.VisualStencil.None, null);
                templateList[1].ShowUnderMap = true;
            }

            templateList = MapList[visualSelection].TemplateList;
            // Index 0 is the data template and index 1 is the density template, matching the
            // dataMap flag.
            VisualRasterTemplate vrt = dataMap ? templateList[0] : templateList[1];
            CoordsRectangle cRect = CoordsRectangle.From(listaPolys, CoordsRectangleRound.None);
            modestRGISMainForm.ShowEnvLayerTemplate(vrt, cRect);
        }

        /// <summary>
        /// Takes the colour field by ref so one method serves all four menu items. Cancelling or
        /// picking the same colour changes nothing. Otherwise it clears every cached region,
        /// because the old colours are baked into the images, and rebuilds the current selection.
        /// </summary>
        void ChangeMapColor(ref Color ColorToChange)
        {
            colorDialog1.Color = ColorToChange;
            if (DialogControlerWF.ShowDialogWF(colorDialog1) == DialogResult.Cancel) return;
            if (ColorToChange == colorDialog1.Color) return;
            ColorToChange = colorDialog1.Color;
            MapList.Clear();
            UpdateMaps();
        }

        private void regionDataMapBackgroundColorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChangeMapColor(ref CurrentColorOutDataMap);
        }

        private void regionDensityMapBackgroundColorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChangeMapColor(ref CurrentColorOutDensity);
        }

        private void regionPresenceMapBackgroundColorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChangeMapColor(ref CurrentColorOutPresenceMap);
        }

        private void regionPresenceMapColorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ChangeMapColor(ref CurrentColorPresenceMap);
        }

        /// <summary>
        /// A width of -2 makes the single column fill the list's remaining width after resizing.
        /// </summary>
        private void FormEnvLayerForSelectionsViewer_Resize(object sender, EventArgs e)
        {
            lvSelecciones.Columns[0].Width = -2;
        }

        private void splitContainer1_SplitterMoved(object sender, SplitterEventArgs e)
        {
            lvSelecciones.Columns[0].Width = -2;
        }

        /// <summary>
        /// Ignored while internalChange is set or when no item is selected. A new size clears
        /// MapList, because labels are drawn into every cached image, repaints the full map and
        /// rebuilds the selected region through the list handler.
        /// </summary>
        private void tSCBoxFontSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (internalChange) return;
            if (tSCBoxFontSize.SelectedIndex < 0) return;
            polarLabelsSize = int.Parse(tSCBoxFontSize.Items[tSCBoxFontSize.SelectedIndex].ToString());
            try
            {
                WaitformThreaded.ShowWaitForm("Loading layer", "Loading layer. Please wait...", this, false, false);
                MapList.Clear();
                PaintMainDataMap();
                lvSelecciones_SelectedIndexChanged(sender, e);
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(this, "Error: cannot show scales. Reported error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
            }

        }

        bool internalChange = false;
        int polarLabelsSize = 10;
        /// <summary>
        /// The label font size passed to every paint call. Its value is only set from the font-size
        /// combo.
        /// </summary>
        int PolarLabelsFontSize
        {
            get
            {
                return polarLabelsSize;
            }
        }

        private void changeLegendFontSizeToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }
    }
}
