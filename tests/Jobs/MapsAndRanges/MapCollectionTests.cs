/*
 * Tests the per-minute habitat areas cache, the hull area calculator, and saving and loading of
 * multi-layer mapping documents. Each test instance works in its own data folder. Tests that need
 * habitat areas build the land world there with LandWorld; Dispose then removes everything else in
 * the folder but keeps the habitat-areas database. Expected areas come from MinuteKm2, which gives
 * the km² of one arc-minute cell from the latitude of its southern edge, so results can be
 * compared to several decimals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapsAndRanges
{
    /// <summary>
    /// Jobs T2, T5, T9 of jobs/torleno.md: habitat km² per minute, EOO area over allowed habitats,
    /// multi-layer mapping documents.
    /// </summary>
    public class MapCollectionTests : IDisposable
    {
        /// <summary>
        /// Unique folder per test instance; the GUID suffix keeps instances apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mapcollection_" + Guid.NewGuid().ToString("N"));

        public MapCollectionTests()
        {
            Directory.CreateDirectory(folder);
        }

        // the habitat-areas database stays: AreasDBCache keeps the first one it opens for the whole test run
        public void Dispose()
        {
            Tests.LandWorld.DeleteAllButHabitatAreas(folder);
        }

        /// <summary>
        /// Properties over the folder without building any habitat database, for tests that only
        /// save and load documents.
        /// </summary>
        private MapProperties LandWorldProps()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;
            return mp;
        }

        /// <summary>
        /// Properties whose habitat-areas database is filled as the land world, lon 0..4 and lat
        /// 0..4 all land.
        /// </summary>
        private MapProperties LandWorld()
        {
            return Tests.LandWorld.Create(folder);
        }

        // km² of one minute at latitude lat (its southern edge): 1.852 km * (2 pi 6378.1 / 21600) km * cos(lat)
        private static double MinuteKm2(double lat)
        {
            // 2π·6378.1 km over 21600 minutes is about 1.8553 km per minute of longitude at the
            // equator, scaled by cos(lat). At lat 1.5 this gives 1.852 · 1.8553 · 0.99966 ≈ 3.4349
            // km².
            return 1.852 * (6378.1 * 2 * Math.PI / 21600) * Math.Cos(lat * Math.PI / 180);
        }

        /// <summary>
        /// The four corners in counter-clockwise order (with y pointing up), without repeating the
        /// first point.
        /// </summary>
        private static List<PointF> Square(float x0, float y0, float x1, float y1)
        {
            return new List<PointF> { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) };
        }

        // T2
        [Fact]
        public void AreasDBCache_GivesTheLandKm2OfAMinute()
        {
            AreasDBCache cache = AreasDBCache.GetAreasDBCache(LandWorld());
            // The cache is shared across the process, so it is released in finally even when an
            // assertion fails.
            try
            {
                // minute lon 2°00', lat 1°30'
                Dictionary<PolygonType, double> km2 = cache.AreasInMinute(182 * 60, 91 * 60 + 30);
                // Only Land appears because that whole minute lies inside the land world.
                Assert.Equal(new[] { PolygonType.Land }, km2.Keys.ToArray());
                // The cache must give the full-minute area at the minute's southern latitude, 1.5,
                // to 6 decimals.
                Assert.Equal(MinuteKm2(1.5), km2[PolygonType.Land], 6);

                double area;
                Assert.True(cache.HasAreaOfTypeInMinute(PolygonType.Land, 182 * 60, 91 * 60 + 30, out area));
                Assert.Equal(MinuteKm2(1.5), area, 6);
                // For a type not present the method returns false and sets area to 0.
                Assert.False(cache.HasAreaOfTypeInMinute(PolygonType.Sea, 182 * 60, 91 * 60 + 30, out area));
                Assert.Equal(0, area);
                // This overload takes degrees; (2.01, 1.51) lies in the same minute as above.
                Assert.True(cache.CheckMinuteCellContainsHabitats(2.01, 1.51, new HashSet<PolygonType> { PolygonType.Land }));
                Assert.False(cache.CheckMinuteCellContainsHabitats(2.01, 1.51, new HashSet<PolygonType> { PolygonType.Sea }));
            }
            finally { AreasDBCache.ReleaseAreasDBCache(); }
        }

        // T5
        [Fact]
        public void CalculadorAreas_ConvexHullAreaCountsOnlyAllowedHabitats()
        {
            MapProperties mp = LandWorld();
            MapMacroOperationList samples = new MapMacroOperationList();
            // The corners of the square lon 1..2, lat 1..2 plus its centre; the centre cannot
            // change a convex hull.
            foreach (PointF p in Square(1, 1, 2, 2).Concat(new[] { new PointF(1.5f, 1.5f) }))
                samples.AddOp(new MapFillSampleOperation(p, new List<PolygonType>(), false, 1, true));
            List<ExPolygonF> hull = new ConvexConcaveHull().CilindricConvexHull(samples, false, true, false);
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();

            CalculadorAreas calc = new CalculadorAreas(mp);
            // Only minutes whose habitat is in the allowed set count; LandSelection admits the
            // land cells of the land world.
            double km2 = calc.GetConvexHullArea(samples, hull, new HashSet<PolygonType> { PolygonType.LandSelection }, ref cancel);
            // the GL stand-in cannot render, so the GDI+ path counts: the minutes inside the square plus
            // those its outline touches (the column and row of minute 2°00'), 61 x 61 minutes
            double expected = 0;
            // Row j is the minute row starting at lat 1 + j/60, for j = 0..60. Its 61 minutes
            // share one area, so the sum adds 61 times the area at each row's southern edge.
            for (int j = 0; j <= 60; j++)
                expected += 61 * MinuteKm2(1 + j / 60.0);
            Assert.Equal(expected, km2, 3);
            // the density hull falls back to the same GDI+ path
            Assert.Equal(expected, calc.GetDensityHullArea(hull, new HashSet<PolygonType> { PolygonType.LandSelection }, ref cancel), 3);

            // no allowed habitat there, and no hull at all
            Assert.Equal(0, calc.GetConvexHullArea(samples, hull, new HashSet<PolygonType> { PolygonType.SeaSelection }, ref cancel));
            // An empty hull list gives 0 rather than an exception.
            Assert.Equal(0, calc.GetConvexHullArea(samples, new List<ExPolygonF>(), new HashSet<PolygonType> { PolygonType.LandSelection }, ref cancel));
        }

        /// <summary>
        /// Builds a layer with both Name and ID set to name and one valid land-selection sample per
        /// point.
        /// </summary>
        private static CustomizableMapMacroOpList Layer(MapProperties mp, string name, params PointF[] samples)
        {
            CustomizableMapMacroOpList layer = new CustomizableMapMacroOpList(mp);
            layer.Name = name;
            layer.ID = name;
            foreach (PointF p in samples)
                layer.AddOp(new MapFillSampleOperation(p, new[] { PolygonType.LandSelection }, false, 1, true));
            return layer;
        }

        // T9
        [Fact]
        public void MapCollection_SavedAsBinaryAndXmlLoadsBackWithItsLayersAndSamples()
        {
            // Saving and loading need no habitat database, so plain properties are enough.
            MapProperties mp = LandWorldProps();
            CustomizableMapMacroOpCollection doc = new CustomizableMapMacroOpCollection(mp);
            doc.Add(Layer(mp, "Lynx", new PointF(1, 2), new PointF(3, 4)));
            doc.Add(Layer(mp, "Ursus", new PointF(-5.5f, 43.25f)));
            var square = Square(0, 0, 2, 2);
            // Added on the document itself rather than on a layer, the land fill of square 0..2
            // ends up in the default layer, which loads back first.
            doc.AddOp(new MapOperationReg(square, OperationType.FillLand, new long[0], new List<ExPolygonF> { new ExPolygonF(square) }));

            // Both formats must restore the same taxonomy, layers and operations.
            foreach (var format in new[] { CustomizableMapMacroOpCollection.SaveFormat.Binary, CustomizableMapMacroOpCollection.SaveFormat.XML })
            {
                // The format name is part of the file name, so the two saves do not overwrite each
                // other.
                string file = Path.Combine(folder, "doc" + format + ".MODESTRMAPPING");
                // The taxonomy passed when saving is stored in the file and read back as
                // MapTaxonomy.
                doc.SaveToFile(file, format, new Taxonomia { Especie = "Carnivora sp." });
                CustomizableMapMacroOpCollection back = CustomizableMapMacroOpCollection.LoadFromFile(file, mp);

                Assert.Equal("Carnivora sp.", back.MapTaxonomy.Especie);
                Assert.Equal(new[] { CustomizableMapMacroOpCollection.DefaultMapMacroOperationListName, "Lynx", "Ursus" }, back.Select(l => l.Name).ToArray());
                // Merging all layers gives 4 operations: the fill plus the three samples.
                Assert.Equal(4, back.GetAsSingleMapOPList().getList().Count);
                Assert.Equal(OperationType.FillLand, back.DefaultMapMacroOperationList.getList().Single().OperationType);
            }

            string csv = Path.Combine(folder, "samples.csv");
            // "." as decimal mark and ";" between fields, as the expected lines show; a layer's
            // name fills the Species column and an empty Depth or Elevation writes nothing.
            doc.SaveSamplesToCSV(csv, false, ".", ";", true);
            // last field: the samples' own occurrence ids
            Assert.Equal(new[] { "Species;Longitude;Latitude;Valid;Depth;Elevation;", "Lynx;1;2;1;;;", "Lynx;3;4;1;;;", "Ursus;-5.5;43.25;1;;;" },
                File.ReadAllLines(csv).Select(l => l.Substring(0, l.LastIndexOf(';') + 1)).ToArray());

            // the area of the default layer, with its habitat
            doc.SaveSelectionsToCSV(csv, new Taxonomia(), ".", ";");
            // Index 1 skips the header; the first data row belongs to the default layer's fill,
            // with its Land habitat and the outer ring.
            Assert.Equal(CustomizableMapMacroOpCollection.DefaultMapMacroOperationListName + ";Land;1;outer;0;0", File.ReadAllLines(csv)[1]);

            // Text that is not a mapping document throws rather than giving an empty collection.
            Assert.ThrowsAny<Exception>(() => CustomizableMapMacroOpCollection.FromString("not a mapping", mp));
        }

        /// <summary>
        /// Two layers both carrying the default layer's ID are written to XML. Loading merges them
        /// into one layer that keeps all three samples in their original order.
        /// </summary>
        [Fact]
        public void MapCollection_TwoDefaultLayersInXmlAreMergedKeepingAllTheirOperations()
        {
            MapProperties mp = LandWorldProps();
            CustomizableMapMacroOpCollection doc = new CustomizableMapMacroOpCollection(mp);
            doc.Add(Layer(mp, CustomizableMapMacroOpCollection.DefaultMapMacroOperationListID, new PointF(1, 1)));
            doc.Add(Layer(mp, CustomizableMapMacroOpCollection.DefaultMapMacroOperationListID, new PointF(2, 2), new PointF(3, 3)));

            CustomizableMapMacroOpCollection back = CustomizableMapMacroOpCollection.FromXML(doc.ToString(), mp);
            Assert.Single(back);
            Assert.Equal(new[] { new PointF(1, 1), new PointF(2, 2), new PointF(3, 3) },
                back[0].getList().OfType<MapFillSampleOperation>().Select(s => s.PointSampleF).ToArray());
        }
    }
}
