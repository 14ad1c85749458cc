/*
 * Builds value ranges of one variable from presence points and uses them to validate map samples,
 * derive a potential niche and collect statistics over a land mask. It also checks a per-cell
 * polygon index and the file it saves. Raster() supplies a 2 x 2 in-memory raster shared by most
 * tests, and WesternHalfLand() writes a world land matrix into the temp folder. Ranges come from
 * GetEnvironmentalRangesOfPresence and are then passed to the cleaning and niche calls. Dispose
 * deletes each test's temp folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapsAndRanges
{
    /// <summary>
    /// Jobs T18 and T22 of jobs/torleno.md: accepted range of one variable, level-of-detail polygon index.
    /// </summary>
    public class EnvRangesTests : IDisposable
    {
        /// <summary>
        /// A per-test folder from a fresh GUID, used for the databases and the saved index.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ranges_rng_" + Guid.NewGuid().ToString("N"));

        public EnvRangesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        // 2 x 2 cells of 30' over lon 0..1, lat 0..1 (row 0 = south): 10 20 / 30 nodata
        private static InMemoryRaster Raster()
        {
            // The first index is the row, south row first, and the second is the column: data[0,1]
            // = 20 lies at lon 0.5..1, lat 0..0.5, as the lookups in the tests show.
            double[,] data = { { 10, 20 }, { 30, -9999 } };
            // 30-minute cells over a one-degree box give the 2 x 2 grid; -9999 is the no-data
            // value.
            return new InMemoryRaster("temp", "test", data, new CoordsRectangle(0, 1, 1, 0), 30, -9999, true, RasterZValueMeaning.Other);
        }

        // T18
        [Fact]
        public void EnvironmentalVarRange_ToleranceRangeFromValuesAtPresences()
        {
            EnvironmentalVarRange range = new EnvironmentalVarRange(Raster());
            range.AddValueAtCoords(0.25, 0.25);   // 10
            range.AddValueAtCoords(0.26, 0.26);   // 10 again, same minute
            range.AddValueAtCoords(0.75, 0.25);   // 20
            range.AddValueAtCoords(0.25, 0.75);   // 30
            range.AddValueAtCoords(0.75, 0.75);   // no data
            // Five lookups: four hit data (two in the same cell), three distinct cells, and one
            // no-data cell counted as null.
            Assert.Equal(4, range.NumValidValues);
            Assert.Equal(3, range.NumValidCells);
            Assert.Equal(1, range.NumNullValues);

            range.TolerancePercent = 10;
            range.UpdateRange();
            range.SelectedValidationStyle = EnvironmentalVarRange.ValidationMode.Tolerance;
            double min, max;
            range.GetEffectiveAcceptedRange(out min, out max);
            // 10..30 widened by 10 % of the range (2) on each side
            Assert.Equal(8, min, 9);
            Assert.Equal(32, max, 9);
            // 31.5 lies inside 8..32 and 7.9 lies below 8.
            Assert.True(range.IsValidValue(31.5));
            Assert.False(range.IsValidValue(7.9));

            // Custom mode returns the raw minimum and maximum of the values with no tolerance
            // added.
            range.SelectedValidationStyle = EnvironmentalVarRange.ValidationMode.Custom;
            range.GetEffectiveAcceptedRange(out min, out max);
            Assert.Equal(new[] { 10.0, 30.0 }, new[] { min, max });

            // one negative value: the band of 10 % lies around it
            EnvironmentalVarRange single = new EnvironmentalVarRange(new InMemoryRaster("neg", "test", new double[,] { { -5, -5 }, { -5, -5 } }, new CoordsRectangle(0, 1, 1, 0), 30, -9999, true, RasterZValueMeaning.Other));
            // With a single value the range has zero width, so the band is 10 % of |-5| = 0.5 on
            // each side, giving -5.5..-4.5.
            single.AddValueAtCoords(0.25, 0.25);
            single.TolerancePercent = 10;
            single.UpdateRange();
            single.SelectedValidationStyle = EnvironmentalVarRange.ValidationMode.Tolerance;
            single.GetEffectiveAcceptedRange(out min, out max);
            Assert.Equal(new[] { -5.5, -4.5 }, new[] { min, max });
        }

        [Fact]
        public void EnvironmentalVarRange_WithoutValuesHasNoRangeToCheck()
        {
            EnvironmentalVarRange range = new EnvironmentalVarRange(Raster());
            // No values were added, so even with Tolerance chosen the effective mode falls back to
            // None, and IsValidValue throws.
            range.UpdateRange();
            range.SelectedValidationStyle = EnvironmentalVarRange.ValidationMode.Tolerance;
            Assert.Equal(EnvironmentalVarRange.ValidationMode.None, range.EffectiveValidationStyle);
            Assert.ThrowsAny<Exception>(() => range.IsValidValue(10));
        }

        // T12: ranges at two presences (10 and 20), then the samples of a map checked against them
        [Fact]
        public void DataCleaning_SamplesOutsideThePresenceRangeAreInvalidated()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            List<IRaster2D> vars = new List<IRaster2D> { Raster() };
            EnvironmentalVarRangeList ranges = null;
            bool canceled;
            // Presences fall in the cells holding 10 and 20; ranges starts as null and the built
            // list is returned.
            ranges = DataCleaningAndNiche.GetEnvironmentalRangesOfPresence(new List<PointF> { new PointF(0.25f, 0.25f), new PointF(0.75f, 0.25f) }, mp, vars, ref ranges, null,
                EnvironmentalVarRange.ValidationMode.Custom, EnvironmentalVarRange.RangeEvalMode.OnlySamples, false, false, out canceled);
            Assert.False(canceled);
            double min, max;
            ranges.Single().GetEffectiveAcceptedRange(out min, out max);
            Assert.Equal(new[] { 10.0, 20.0 }, new[] { min, max });

            MapMacroOperationList map = new MapMacroOperationList();
            // The three samples fall on 10 (inside 10..20), 30 (outside) and the no-data cell.
            foreach (PointF p in new[] { new PointF(0.25f, 0.25f), new PointF(0.25f, 0.75f), new PointF(0.75f, 0.75f) })   // 10, 30, no data
                map.AddOp(new MapFillSampleOperation(p, new[] { PolygonType.LandSelection }, false, 1, true));
            // Real effects mark samples invalid in the map itself, so IsValid and the placemarks
            // can be checked afterwards.
            ranges.CleanSettings.ValidationEffects = ValidationEffectsOp.Real;
            List<DataCleaningAndNiche.DataCleaningSampleItemReportStruct> report;
            int valid, invalid;
            string message;
            Assert.True(DataCleaningAndNiche.CheckSamplesWithEnvironmentalRule(null, ref map, ranges, out report, out valid, out invalid, out message, false, false));
            // The no-data sample counts as invalid too and is reported with "Too many missing
            // values" instead of a variable name.
            Assert.Equal(1, valid);
            Assert.Equal(2, invalid);
            Assert.Equal(new[] { true, false, false }, map.GetSampleOps(false).Select(s => s.IsValid).ToArray());
            Assert.Equal(30, report.Single(r => r.NotCompliedEnvironmentalVar == "temp").ValueAtSample);
            Assert.Equal("Too many missing values", report.Single(r => r.OtherError != "").OtherError);
            // a placemark marks each invalidated sample
            Assert.Equal(2, map.getList().Count(op => op.OperationType == OperationType.Point));
            // a copy of the settings keeps the tolerances
            ranges.CleanSettings.AllowedOutlierVars = 2;
            ranges.CleanSettings.AllowedMissingVars = 1;
            ranges.CleanSettings.CleanDataIfAllMissing = true;
            // The copy must carry the three tolerance settings set just above.
            EnvironmentVarsCheckingOptions copy = ranges.CleanSettings.ShallowCopy();
            Assert.Equal(new object[] { 2, 1, true }, new object[] { copy.AllowedOutlierVars, copy.AllowedMissingVars, copy.CleanDataIfAllMissing });
        }

        // world habitat bit matrices: land only at lon 0..0.5, lat 0..1
        private MapProperties WesternHalfLand()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            World1x1MinBitMatrix land = new World1x1MinBitMatrix();
            // Minutes 0..29 in lon and 0..59 in lat after the 180 * 60 and 90 * 60 offsets mark
            // land over lon 0..0.5, lat 0..1.
            for (int lon = 0; lon < 30; lon++)
                for (int lat = 0; lat < 60; lat++)
                    land.SetValueAtMinutes(180 * 60 + lon, 90 * 60 + lat, true);
            ModestRBitMatrixDB bits = ModestRBitMatrixDB.CreateBitMatrixDB(mp.WorldMatrixDB);
            // The mask is stored as Land; the tests query LandSelection.
            Assert.True(bits.InsertMatrix(PolygonType.Land, land, true));
            return mp;
        }

        // T12 (d): niche = land cells whose value lies in the range of the presences (10..20): the cell of 10
        [Fact]
        public void PotentialNiche_IsTheLandWhereTheVariableIsInRange()
        {
            MapProperties mp = WesternHalfLand();
            EnvironmentalVarRangeList ranges = null;
            bool canceled;
            ranges = DataCleaningAndNiche.GetEnvironmentalRangesOfPresence(new List<PointF> { new PointF(0.25f, 0.25f), new PointF(0.75f, 0.25f) }, mp, new List<IRaster2D> { Raster() }, ref ranges, null,
                EnvironmentalVarRange.ValidationMode.Custom, EnvironmentalVarRange.RangeEvalMode.OnlySamples, false, false, out canceled);
            List<ModestRLib.Geometry.ExPolygonF> niche;
            VisualUserSelection template;
            // Of the cells inside 10..20, only the cell of 10 (lon 0..0.5, lat 0..0.5) is land,
            // since the cell of 20 lies east of lon 0.5; its area is 0.5 * 0.5 = 0.25.
            Assert.True(DataCleaningAndNiche.GetPotencialNicheWithEnvironmentalRule(ranges, mp, new HashSet<PolygonType> { PolygonType.LandSelection }, out niche, out template, false, false, out canceled));
            Assert.Equal(0.25, Clipping.GetArea(niche), 3);
            Assert.Equal(new CoordsRectangle(0, 0.5, 0.5, 0), CoordsRectangle.From(niche, CoordsRectangleRound.RoundToMinute));
        }

        // T17: the habitat mask (land only on the western half, lon 0..0.5) leaves the cells 10 and 30
        [Fact]
        public void FullVarRanges_StatisticsOfTheVariableWhereTheHabitatsAre()
        {
            MapProperties mp = WesternHalfLand();

            IRaster2D temp = Raster();
            bool canceled;
            // Land covers the two western cells, 10 and 30; the cell of 20 and the no-data cell
            // lie in the east.
            AusenciaVarStatsList stats = EnvRangesDetectionForFullVar.GetFullVarsEnvironmentalRanges(new HashSet<PolygonType> { PolygonType.LandSelection }, mp,
                new List<IRaster2D> { temp }, null, EnvironmentalVarRange.ValidationMode.Custom, false, false, out canceled);
            Assert.False(canceled);
            Assert.Equal(new[] { 10.0, 30.0 }, new[] { stats[temp].Minimo, stats[temp].Maximo });
            Assert.Equal(2, stats[temp].NumValidValues);

            // An empty variable list yields null rather than empty statistics.
            Assert.Null(EnvRangesDetectionForFullVar.GetFullVarsEnvironmentalRanges(new HashSet<PolygonType> { PolygonType.LandSelection }, mp,
                new List<IRaster2D>(), null, EnvironmentalVarRange.ValidationMode.Custom, false, false, out canceled));
        }

        // T22: 40 x 20 cells of 1 degree from (0,0)
        [Fact]
        public void FMapRaster_PolygonsAreFoundByTheCellsTheyCoverAndSavedToLODRaster()
        {
            FMapRaster2 lod = new FMapRaster2(dir, 0, 0, 40, 20, 40, 20);
            // Cells x 2..5 and y 3..6 give 4 x 4 = 16 cells holding a, and the query at (5.5, 6.5)
            // inside cell (5, 6) finds it.
            long a = lod.InsertPolygon(new PointF(2.5f, 3.5f), new PointF(4.2f, 5.1f));   // cells x 2..5, y 3..6
            // Ids are handed out from 0 in insert order, whichever point type is used.
            long b = lod.InsertPolygon(new PointD(30, 10), new PointD(31, 11));
            Assert.Equal(new long[] { 0, 1 }, new[] { a, b });
            Assert.Equal(16, Enumerable.Range(0, 40).Sum(i => Enumerable.Range(0, 20).Count(j => lod.Polygons[i, j].Contains(a))));
            Assert.Equal(new long[] { a }, lod.GetAffectedPolygons(new PointF(5.5f, 6.5f), new PointF(5.6f, 6.6f)).ToArray());
            // No polygon covers the cells around (15, 15).
            Assert.Empty(lod.GetAffectedPolygons(new PointF(15, 15), new PointF(16, 16)));
            Assert.Equal(new long[] { a, b }, lod.GetAffectedPolygons(new PointF(0, 0), new PointF(40, 20)).OrderBy(x => x).ToArray());
            // a box inside one cell touches that cell
            Assert.Contains(lod.GetAffectedCells(new PointF(2.6f, 3.6f), new PointF(2.8f, 3.8f)), c => c[0] == 2 && c[1] == 3);

            // deleting saves LODRaster.dat, which reads back through its type-checking binder
            lod.DeletePg(a);
            // After a is deleted, the file read back holds only b.
            FMapRaster2 back = FMapRaster2.FileUnSerializeMapRaster(Path.Combine(dir, "LODRaster.dat"));
            Assert.Equal(new long[] { b }, back.GetAffectedPolygons(new PointF(0, 0), new PointF(40, 20)).ToArray());

            // a file holding anything else is refused
            string other = Path.Combine(dir, "other.dat");
            // A file serialized from a List<string> must be rejected by the type-checking binder
            // with SerializationException.
            using (FileStream fs = File.Create(other))
                new BinaryFormatter().Serialize(fs, new List<string> { "x" });
            Assert.Throws<SerializationException>(() => FMapRaster2.FileUnSerializeMapRaster(other));
        }
    }
}
