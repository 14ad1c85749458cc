using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ModestRLib.Geometry;
using TorleNo;

namespace Example
{
    /// <summary>
    /// Uses part 001 as a library: builds the map of a species (one land area and three samples),
    /// rasterizes it to one-minute cells, computes its area in km² and its convex hull, and saves
    /// the map's area as a selection in a new selections database. Argument: a working folder (default: a
    /// folder in the temp folder).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "torleno_example");
            Directory.CreateDirectory(folder);
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;

            // the habitat data are not shipped: a small world where every 1-degree cell of lon 0..4, lat 0..4 is land
            if (File.Exists(mp.HabitatAreasDB)) File.Delete(mp.HabitatAreasDB);
            ModestHighRasterizedDB habitats = ModestHighRasterizedDB.CreateHPRasterDB(mp.HabitatAreasDB, 1);
            for (int lon = 0; lon < 4; lon++)
                for (int lat = 0; lat < 4; lat++)
                    habitats.InsertCell(new HPDegreeRasterCell(HPDegreeRasterCell.GetCellIDFromCoords(lon + 0.5, lat + 0.5), PolygonType.Land, true, null), true);

            // the species map: land area lon 1.25..1.75, lat 1.25..1.75 and three samples
            List<PointF> area = new List<PointF> { new PointF(1.25f, 1.25f), new PointF(1.75f, 1.25f), new PointF(1.75f, 1.75f), new PointF(1.25f, 1.75f) };
            MapMacroOperationList map = new MapMacroOperationList();
            map.MapTaxonomy = new Taxonomia { Genero = "Lynx", Especie = "Lynx pardinus" };
            map.AddOp(new MapOperationReg(area, OperationType.FillLand, new long[0], new List<ExPolygonF> { new ExPolygonF(area) }));
            foreach (PointF p in new[] { new PointF(0.5f, 0.5f), new PointF(3.5f, 0.5f), new PointF(2f, 3.5f) })
                map.AddOp(new MapFillSampleOperation(p, new[] { PolygonType.LandSelection }, false, 1, true));
            Console.WriteLine("Map of " + map.MapTaxonomy.Especie + ": " + map.getList().Count + " operations");

            // rasterize (without an OpenGL renderer the GDI+ path does the work; it keeps a window system
            // responsive with Application.DoEvents, so under Mono it needs a display: xvfb-run on a headless machine)
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            GDIRasterizer rasterizer = new GDIRasterizer(map, mp, ref cancel);
            RasteredMapSparseMatrix raster;
            Dictionary<PolygonType, double> km2;
            bool fastModeUsed;
            if (!rasterizer.RasterizeMap(null, out raster, out km2, true, out fastModeUsed))
            {
                Console.WriteLine("Rasterization failed: " + rasterizer.ErrMessage);
                return 1;
            }
            Console.WriteLine("Occupied one-minute cells: " + raster.OccupiedCellsCount());
            foreach (var kv in km2)
                Console.WriteLine("Area of " + kv.Key + ": " + kv.Value.ToString("0.00") + " km2");

            // convex hull of the samples (extent of occurrence), in square degrees
            List<ExPolygonF> hull = new ConvexConcaveHull().CilindricConvexHull(map, false, true, false);
            Console.WriteLine("Convex hull of the samples: " + Clipping.GetArea(hull).ToString("0.00") + " square degrees, box " + CoordsRectangle.From(hull));

            // save the mapped area as a selection
            string dbFile = Path.Combine(folder, "example_selections.db");
            if (File.Exists(dbFile)) File.Delete(dbFile);
            ModestRSelectionsDB.CreateSelectionsDB(dbFile);
            ModestRSelectionsDB db = new ModestRSelectionsDB(dbFile, ModestRSelectionsDB.ModestRSelectionsDBType.UserDB);
            string finalName;
            db.InsertSelection(map.MapTaxonomy.Especie, "area of the example map", -1, new List<ExPolygonF> { new ExPolygonF(area) }, null, null, false, false, false, true, out finalName);
            Console.WriteLine("Selections database " + dbFile + ": " + string.Join(", ", db.ListaCompletaNodos().Select(n => n.Nombre)));
            return 0;
        }
    }
}
