/*
 * Walks a template list in order, rasters each template's polygons on the map, files the template
 * as processed, empty or failed, and collects a RasteredMapData for each kept template. One status
 * object carries both progress and cancellation: its step counts templates, and RasterPolygons
 * receives the same object. The result lists only grow, so a second run on the same worker adds to
 * the entries of the first.
 */
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TorleNo;

namespace ModestRLib.RasterAreas
{
    /// <summary>
    /// Rasters every shape of a list of templates on the world map and measures the area of each
    /// habitat under it. Each shape ends in one of three lists: processed, empty or with errors.
    /// </summary>
    public class RasterAreasWorker
    {
        private Form owner;
        private MapProperties mapProperties;
        private RasterClipExportingStatus status = new RasterClipExportingStatus();

        /// <summary>
        /// An empty shape gives no result (it is only listed in EmptyAreasList)
        /// </summary>
        public bool SkipAreaIfEmpty = false;

        public List<VisualUserSelection> CorrectlyProcessedAreasList = new List<VisualUserSelection>();
        public List<VisualUserSelection> EmptyAreasList = new List<VisualUserSelection>();
        public List<VisualUserSelection> AreasWithErrorsList = new List<VisualUserSelection>();
        /// <summary>
        /// shape name -> warning
        /// </summary>
        public Dictionary<string, string> WarningsList = new Dictionary<string, string>();
        public List<RasteredMapData> RasteredMapResults = new List<RasteredMapData>();

        public RasterAreasWorker(Form owner, MapProperties mapProperties)
        {
            this.owner = owner;
            this.mapProperties = mapProperties;
        }

        public bool Cancelar
        {
            // Reads as canceled when either flag on the status is set. Assigning false does
            // nothing, so a cancel cannot be undone through this property.
            get { return status.Canceled || status.Cancelraster.Cancel; }
            set { if (value) status.CancelTask(); }
        }

        public void RunAreasRastering(VisualUserSelectionList templates, Form callingForm)
        {
            if (templates == null)
                return;
            // One step per template; the finally block advances it even when a template fails or
            // is skipped.
            status.MaxSteps = templates.Count;
            status.Step = 0;
            foreach (VisualUserSelection template in templates)
            {
                if (Cancelar)
                    return;
                status.Status = "Processing " + template.SelectionName;
                List<ExPolygonF> polys = template.GetPolySelectionList();
                try
                {
                    // A template whose polygons all lack three outer points is listed as empty
                    // without rastering. If it is kept, its result is built from the template
                    // alone, without setting RasteredMap or AreasPorHabitat.
                    if (polys == null || polys.Count == 0 || polys.All(p => p == null || p.outer == null || p.outer.Count < 3))
                    {
                        EmptyAreasList.Add(template);
                        if (!SkipAreaIfEmpty)
                            RasteredMapResults.Add(new RasteredMapData(template));
                        continue;
                    }
                    RasteredMapSparseMatrix matrix;
                    Dictionary<PolygonType, double> areas;
                    RasteredMapSparseMatrix.RasterPolygons(polys, mapProperties, status, out matrix, out areas);
                    // Returning here still runs the finally block, so the current template's step
                    // is counted while its result is dropped.
                    if (Cancelar)
                        return;
                    RasteredMapData result = new RasteredMapData(template);
                    result.RasteredMap = matrix;
                    result.AreasPorHabitat = areas;
                    // A template can pass the polygon check and still raster to an empty map. It
                    // is then listed as empty and, unless SkipAreaIfEmpty is set, added with its
                    // matrix and areas.
                    if (result.MapEmpty)
                    {
                        EmptyAreasList.Add(template);
                        if (SkipAreaIfEmpty)
                            continue;
                    }
                    else
                        CorrectlyProcessedAreasList.Add(template);
                    RasteredMapResults.Add(result);
                }
                catch (Exception e)
                {
                    AreasWithErrorsList.Add(template);
                    // A null name is used as the empty key. Only the first message for each name
                    // is kept, so two failing templates with the same name leave one warning.
                    string key = template.SelectionName ?? "";
                    if (!WarningsList.ContainsKey(key))
                        WarningsList.Add(key, e.Message);
                }
                finally
                {
                    status.Step++;
                }
            }
        }
    }
}
