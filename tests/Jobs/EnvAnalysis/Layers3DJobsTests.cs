/*
 * Tests 3-D environmental layers built from two small synthetic variables at two Z levels. The
 * tests cover Z lookup, subsetting, packing and database export; projection of occurrences into
 * polar coordinates; read-back of a kernel view file; export of per-Z hull layers to a layered map
 * file; and per-variable contributions. BuildLayer stacks the slices from MakeRaster3D and hands
 * them to GeneradorCapaPolar3D, and Sample places points at cell centres so the expected values
 * can be read off the formulas. Each test instance works in its own temporary folder, which it
 * creates on construction and empties on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using MathUtils;
using ModestRLib;
using ModestRLib.Contributions2D;
using ModestRLib.Contributions3D;
using ModestRLib.EnvLayer2D;
using ModestRLib.EnvLayer3D;
using ModestRLib.EnvLayers;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.EnvAnalysis
{
    /// <summary>Jobs L20, L24, L25, L27, L28: 3-D variables on a 4x4 grid of 30' cells (lon 0..2, lat 0..2) at Z = 0 and 10.</summary>
    public class Layers3DJobsTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests that run in parallel from writing into each
        /// other's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "envanalysis_3d_" + Guid.NewGuid().ToString("N"));

        public Layers3DJobsTests() { Directory.CreateDirectory(dir); }

        // the habitat-areas database stays: AreasDBCache keeps the first one it opens for the whole test run
        public void Dispose()
        {
            LandWorld.DeleteAllButHabitatAreas(dir);
        }

        /// <summary>
        /// Builds a two-slice 3-D raster on the 4x4 grid, with extent lon 0..2 and lat 0..2 and 30'
        /// cells, so each cell spans 0.5 degrees; -9999 is the no-data value passed to every slice.
        /// </summary>
        private static Raster3D MakeRaster3D(string name, Func<int, int, double, double> f, RasterZValueMeaning meaning = RasterZValueMeaning.Other, double z0 = 0, double z1 = 10)
        {
            Raster3D r3 = new Raster3D(name);
            foreach (double z in new[] { z0, z1 })
            {
                double[,] data = new double[4, 4];
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        data[r, c] = f(r, c, z == z0 ? 0 : 10);
                // The Z suffix gives each slice a distinct raster name.
                r3.Add(z, new InMemoryRaster(name + "_" + z, "test", data, new CoordsRectangle(0, 2, 2, 0), 30, -9999, true, meaning, z));
            }
            return r3;
        }

        // T at 90 degrees, S at 180 degrees, each rescaled to [1,2] by its global range (T 0..4, S 0..40)
        private static EnvironmentalPolarMatrix3D BuildLayer(RasterZValueMeaning meaning = RasterZValueMeaning.Other, double z0 = 0, double z1 = 10)
        {
            // T = c + z/10 runs 0..3 at Z 0 and 1..4 at Z 10, and S = 10r + z runs 0..30 and
            // 10..40, which gives the global ranges 0..4 and 0..40 used for rescaling.
            Raster3DDataset vars = new Raster3DDataset {
                MakeRaster3D("T", (r, c, z) => c + z / 10, meaning, z0, z1),
                MakeRaster3D("S", (r, c, z) => 10 * r + z, meaning, z0, z1) };
            GeneradorCapaPolar3D.ExternStatusTask status = new GeneradorCapaPolar3D.ExternStatusTask();
            return new GeneradorCapaPolar3D().CalcularMapaPolar3D(vars, ref status);
        }

        // cell centre of (row, col)
        private static MapFillSampleOperation Sample(int row, int col, double depth)
        {
            // x is the longitude and y the latitude of the cell centre, so Sample(1, 2, d) sits at
            // (1.25, 0.75) at depth d.
            return new MapFillSampleOperation(new PointF(col * 0.5f + 0.25f, row * 0.5f + 0.25f), new List<PolygonType>(), false, 1, true, depth);
        }

        [Fact]
        public void L24_Layer3DSubsetsNamesPackAndExportToADatabase()
        {
            EnvironmentalPolarMatrix3D layer = BuildLayer();
            layer.Name = "CEL";
            layer.SetSubLayersNamePrefix("P");
            Assert.Equal("P_10", layer[10].Name);          // reading does not rename the 2-D layer
            Assert.Equal("P_0", layer[0.0000005].Name);    // nearest Z within 1e-6
            // Z 5 lies 5 units from both levels, far outside the 1e-6 tolerance, so the indexer
            // throws.
            Assert.ThrowsAny<Exception>(() => layer[5]);
            // Only Z 10 falls inside 5..20.
            Assert.Equal(new List<double> { 10 }, layer.getZRangeSubSet(5, 20).ZDimensionList);
            // Nearest snaps 2 down to level 0 and 8 up to level 10.
            NumericRangeD adjusted = layer.getAdjustedZRange(new NumericRangeD(2, 8), NOOContrib3DCalcParams.RangeAdjustMode.Nearest);
            Assert.Equal(new[] { 0.0, 10.0 }, new[] { adjusted.Min, adjusted.Max });

            // The saved file gets the MR3DCEL extension, which is the name the next line reads
            // back.
            Assert.True(layer.SaveToFile(Path.Combine(dir, "cel")));
            EnvironmentalPolarMatrix3D unpacked = EnvironmentalPolarMatrix3D.UnPack(File.ReadAllBytes(Path.Combine(dir, "cel.MR3DCEL")), false);
            Assert.Equal(new List<double> { 0, 10 }, unpacked.ZDimensionList);
            // Compares one vector component of the Z 10 matrix to 12 decimal places, so the
            // unpacked layer must carry the same vectors.
            Assert.Equal(layer[10].GetVectorMatrix()[1, 2].x, unpacked[10].GetVectorMatrix()[1, 2].x, 12);

            // export under another name into a new layers database; the layer keeps its own name
            string db = Path.Combine(dir, "layers.db");
            layer.ExportToFile(db, "exported", new MapProperties());
            Assert.Equal("CEL", layer.Name);
            // The layer is found in the database under the export name, not under its own.
            EnvironmentalPolarMatrix3D back = new ModestREnvLayerDB(db, false).GetEnvLayer3D("exported");
            // The original variables come back in their input order.
            Assert.Equal(new List<string> { "T", "S" }, back.getOriginalVarList());
            Assert.Equal(layer[0].GetVectorMatrix()[3, 3].y, back[0].GetVectorMatrix()[3, 3].y, 12);
        }

        [Fact]
        public void L25_OccurrencesProjectedIntoThe3DLayer()
        {
            EnvironmentalPolarMatrix3D layer = BuildLayer();
            MapMacroOperationList ops = new MapMacroOperationList();
            ops.AddOp(Sample(0, 0, 1));     // nearest Z 0: T 0, S 0 -> (0.5, -0.5)
            ops.AddOp(Sample(1, 2, 9));     // nearest Z 10: T 3, S 20 -> (0, 0.25)
            ops.AddOp(Sample(3, 1, 4));     // Z 0: T 1, S 30 -> (-0.25, -0.25)
            ops.AddOp(new MapFillSampleOperation(new PointF(5, 5), new List<PolygonType>(), false, 1, true, 2));   // outside the layer
            ops.AddOp(Sample(2, 2, 50));    // outside the Z range: not used

            // Of the five samples, the one at depth 50 is left out of the total. The one at (5,5)
            // counts but cannot be checked, so 3 of 4 are checked, which gives 75%.
            IPolarMapValidConditions vc = layer.TestValidConditionsForMap(ops, NOOContrib3DCalcParams.ZMeaning.Depth, new MapProperties());

            Assert.Equal(4, vc.TotalTestPoints);
            Assert.Equal(3, vc.TotalCheckedPoints);
            Assert.Equal(75, vc.CoveragePercent, 9);
            // Sorting by x makes the order fixed, -0.25, 0, 0.5, so the y array lines up with the
            // comments above.
            List<PointD> pts = ((Polar3DMapValidConditions)vc).ValidPolarCoords.OrderBy(p => p.x).ToList();
            Assert.Equal(new[] { -0.25, 0, 0.5 }, pts.Select(p => Math.Round(p.x, 9)).ToArray());
            Assert.Equal(new[] { -0.25, 0.25, -0.5 }, pts.Select(p => Math.Round(p.y, 9)).ToArray());

            // fewer than 3 occurrences with Z: nothing is projected
            MapMacroOperationList two = new MapMacroOperationList();
            two.AddOp(Sample(0, 0, 1));
            two.AddOp(Sample(1, 1, 1));
            // Two occurrences are below the minimum of three, so the result is Empty instead of
            // partial coordinates.
            Assert.True(((Polar3DMapValidConditions)layer.TestValidConditionsForMap(two, NOOContrib3DCalcParams.ZMeaning.Depth, new MapProperties())).Empty);
        }

        [Fact]
        public void L27_KernelViewFileIsReadBack()
        {
            DateTime d0 = new DateTime(2020, 1, 1), d1 = new DateTime(2021, 6, 1);
            // DateTime meaning with tick Z values lets the read-back check ZValueType and the
            // date-formatted Z labels.
            EnvironmentalPolarMatrix3D layer = BuildLayer(RasterZValueMeaning.DateTime, d0.Ticks, d1.Ticks);
            KernelDensity3Ddata kd = new KernelDensity3Ddata(layer);
            kd.PolarMaxValue = 2.5;
            // Layer indices 0 and 1 key the density matrices and bitmaps that follow to the two Z
            // values.
            kd.Layerids.Add(0, d0.Ticks);
            kd.Layerids.Add(1, d1.Ticks);
            kd.Layer3DKDensityMatrices.Add(0, new double[,] { { 1, 2 }, { 3, 4 } });
            kd.Layer3DKDensityMatrices.Add(1, new double[,] { { 0.5, 0 }, { 0, 0.25 } });
            Bitmap bm = new Bitmap(8, 6);
            // One red pixel on an otherwise blank bitmap shows that the images survive the round
            // trip pixel for pixel.
            bm.SetPixel(2, 3, Color.Red);
            kd.Layer2DDict.Add(0, bm);
            kd.Layer2DDict.Add(1, new Bitmap(8, 6));

            kd.Save3DKernelView(Path.Combine(dir, "kernel"));
            // The kernel file holds a serialized byte array, and Unpack3DKernel decodes that
            // array.
            byte[] raw = (byte[])Utils.FileUnSerializeObject(Path.Combine(dir, "kernel.MR3DKD"));
            KernelDensity3DSummarydata back = KernelDensity3DSummarydata.Unpack3DKernel(raw);

            Assert.Equal(2.5, back.PolarMaxValue);
            Assert.Equal(RasterZValueMeaning.DateTime, back.ZValueType);
            Assert.Equal(new double[] { d0.Ticks, d1.Ticks }, back.Layerids.Values.ToArray());
            Assert.Equal(4, back.LayerKDensities[0][1, 1]);
            Assert.Equal(0.25, back.LayerKDensities[1][1, 1]);
            Assert.Equal(Color.Red.ToArgb(), back.Layer2DDict[0].GetPixel(2, 3).ToArgb());
            Assert.Equal(6, back.Layer2DDict[1].Height);
            // Since ZValueType is DateTime, the label of layer 1 is formatted from its ticks as a
            // date.
            Assert.StartsWith("2021", back.getZLabel(1));
            Assert.Contains("06", back.getZLabel(1));
        }

        [Fact]
        public void L28_HullLayersByZSavedAsALayeredMapFile()
        {
            MapProperties mp = new MapProperties();
            // DataFolder points the export's lookups at this test's folder.
            mp.DataFolder = dir;
            MapMacroOperationList ops = new MapMacroOperationList();
            ops.Description = "Lynx pardinus";
            ops.AddOp(new MapFillSampleOperation(new PointF(0.25f, 0.25f), new[] { PolygonType.LandSelection }, false, 1, true, 1));
            KernelDensity3Ddata kd = new KernelDensity3Ddata(BuildLayer());
            // Index 0 is Z 10 and index 1 is Z 0. The exported layers are ordered by Z, so back[0]
            // carries the four-point hull of index 1 and back[1] the triangle.
            kd.Layerids.Add(0, 10);
            kd.Layerids.Add(1, 0);
            kd.Hull2DDict.Add(0, new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(0, 0), new PointF(1, 0), new PointF(1, 1) }) });
            kd.Hull2DDict.Add(1, new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(0, 0), new PointF(2, 0), new PointF(2, 2), new PointF(0, 2) }) });
            string file = Path.Combine(dir, "byz.MODESTRMAPPING");

            Assert.True(new PolarKernelSmoothOptions().Export3DNOOMapByZToMRMapping(kd, file, mp, ops));

            CustomizableMapMacroOpCollection back = CustomizableMapMacroOpCollection.LoadFromFile(file, mp);
            // layers in Z order, each the map plus its hull
            Assert.Equal(new[] { "Lynx pardinus ZValue: 0", "Lynx pardinus ZValue: 10" }, back.Select(l => l.Name).ToArray());
            // Each layer holds the single occurrence of ops.
            Assert.All(back, l => Assert.Single(l.GetSampleOps(false)));
            Assert.Equal(4, back[0].GetAllExPolygons().Single().outer.Count);
            Assert.Equal(3, back[1].GetAllExPolygons().Single().outer.Count);
            // A kernel data object with no layer ids or hulls gives nothing to export, so the call
            // returns false.
            Assert.False(new PolarKernelSmoothOptions().Export3DNOOMapByZToMRMapping(new KernelDensity3Ddata(BuildLayer()), file, mp, ops));
        }

        [Fact]
        public void L20_ContributionOfA3DVariableThatSeparatesTheOccurrences()
        {
            // T = distinct values (row*4 + col + 16 at Z 10); U = column: the four occurrences (one per column) have
            // the same U distribution as the whole extent, so U contributes nothing and T everything
            Raster3DDataset vars = new Raster3DDataset {
                MakeRaster3D("T", (r, c, z) => r * 4 + c + 1.6 * z),
                MakeRaster3D("U", (r, c, z) => c) };
            MapMacroOperationList ops = new MapMacroOperationList();
            ops.Description = "sp";
            // The samples sit on the diagonal cells (i, i) at Z 0, one per row and one per column.
            for (int i = 0; i < 4; i++) ops.AddOp(Sample(i, i, 0));
            // Only occurrences with a Z value inside 0..10 are used, and the contributions are
            // taken over every layer of vars.
            NOOContrib3DCalcParams p = NOOContrib3DCalcParams.GetContrib3DCalcParams(ops, NOOContrib3DCalcParams.ZMeaning.Depth,
                NOOContrib3DCalcParams.SamplesZValueModes.UseOccurrencesWithZOnly, new NumericRangeD(0, 10), 0,
                NOOContrib3DCalcParams.ContribLayerSelection.UseAllLayers, vars, false);
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            ContributionCalc3D calc = new ContributionCalc3D(null, mp, false, ref cancel);
            calc.SetNOOContrib3DCalcParams(p);
            RasteredMapSparseMatrix presence = new RasteredMapSparseMatrix();
            // The call passes row 90*60 + 10 and columns 180*60 to 180*60 + 100. Using the same
            // 90*60 latitude and 180*60 longitude minute offsets as the rasterizer tests, this is
            // the minute row at 10' latitude that spans longitude minutes 0..100.
            presence.AddOccupiedRangeL((short)(90 * 60 + 10), (short)(180 * 60), (short)(180 * 60 + 100), PolygonType.LandSelection);

            ContributionsRecord rec = calc.GetStabilityIndexFullExtent(ops, presence);

            Assert.Equal(CalculoIndiceEstabilidadReturn.OK, rec.ReturnCode);
            Assert.Equal(100, rec.Contributions["T"], 6);
            Assert.Equal(0, rec.Contributions["U"], 6);
            // The four presence values are one per occurrence, all at Z 0.
            Assert.Equal(4, rec.PresenciaStatsSummaries["T"].NumValores);
            // There are 32 absence values, 16 cells on each of the two Z levels over the full
            // extent.
            Assert.Equal(32, rec.AusenciaStatsSummaries["T"].NumValores);

            // EOO: the background over the hull of the occurrences (one more, on land, off the diagonal), rasterized over
            // the land world
            LandWorld.Create(mp.DataFolder);
            // A fifth land occurrence at row 3, column 0 lies off the diagonal, so the convex hull
            // encloses an area.
            ops.AddOp(new MapFillSampleOperation(new PointF(0.25f, 1.75f), new List<PolygonType> { PolygonType.LandSelection }, false, 1, true, 0));
            Assert.Equal(CalculoIndiceEstabilidadReturn.OK, calc.GetStabilityIndexForEOO(ops, presence, new HullingOptions { HullMode = EOOCalculationMode.ConvexHull }).ReturnCode);

            // error paths: an empty presence map; a bin count of 0
            Assert.Equal(CalculoIndiceEstabilidadReturn.EmptyPresenceRanges, calc.GetStabilityIndexFullExtent(ops, new RasteredMapSparseMatrix()).ReturnCode);
            // The bin-count setter rejects 0 by throwing.
            Assert.ThrowsAny<Exception>(() => calc.NumRangosFrec = 0);
        }
    }
}
