/*
 * Checks that one KML file with several placemarks is split into one macro list per species name.
 * Polygons become a land fill, and points become fill samples tied to the selected habitat types.
 * The inline KML has two lynx polygons (the second with an inner ring), a lynx point and a Felis
 * silvestris point; the lower-case name comes back capitalised, as the expected keys show. A
 * second run over a file that is not KML checks that no maps are returned and that the message
 * reports the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapDataAndPaint
{
    public class KMLImportTests
    {
        private const string Kml = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<kml xmlns=""http://www.opengis.net/kml/2.2""><Document>
<Placemark><name>lynx pardinus</name><Polygon><outerBoundaryIs><LinearRing><coordinates>
-5,40,0 -4,40,0 -4,41,0 -5,41,0 -5,40,0
</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
<Placemark><name>lynx pardinus</name><Polygon><outerBoundaryIs><LinearRing><coordinates>
0,40,0 2,40,0 2,43,0 0,43,0 0,40,0
</coordinates></LinearRing></outerBoundaryIs><innerBoundaryIs><LinearRing><coordinates>
0.5,41,0 1.5,41,0 1.5,42,0 0.5,42,0 0.5,41,0
</coordinates></LinearRing></innerBoundaryIs></Polygon></Placemark>
<Placemark><name>lynx pardinus</name><Point><coordinates>-4.5,40.5,0</coordinates></Point></Placemark>
<Placemark><name>Felis silvestris</name><Point><coordinates>2.25,41.5,0</coordinates></Point></Placemark>
</Document></kml>";

        [Fact]
        public void T35_OneKMLGivesAMapPerSpeciesWithFillsAndSamples()
        {
            // A unique temp file for each run; finally deletes it whatever the outcome.
            string file = Path.Combine(Path.GetTempPath(), "mapdata_" + Guid.NewGuid().ToString("N") + ".kml");
            File.WriteAllText(file, Kml);
            try
            {
                string message;
                List<string> imported, errors;
                bool canceled;
                // The maps come back keyed by species name, while the message, imported names,
                // errors and cancellation come through out parameters.
                Dictionary<string, MapMacroOperationList> maps = KMLImportHelper.ImportMapsFromOneKML(file, null, true,
                    new HashSet<PolygonType> { PolygonType.LandSelection }, false, new MapProperties(), false,
                    out message, out imported, out errors, out canceled);

                Assert.Empty(errors);
                Assert.False(canceled);
                Assert.Equal(new[] { "Felis silvestris", "Lynx pardinus" }, maps.Keys.OrderBy(k => k).ToArray());
                MapMacroOperationList lynx = maps["Lynx pardinus"];
                MapOperationReg fill = lynx.getList().Single(op => op.OperationType == OperationType.FillLand);
                // Area in square degrees: the first ring is 1 x 1 = 1, and the second is 2 x 3 = 6
                // less its 1 x 1 hole = 5, giving 6 in all.
                Assert.Equal(1.0 + 5.0, Clipping.GetArea(fill.ExPolygonList), 6);   // the second one's hole (wound as its outer ring) kept
                MapFillSampleOperation sample = lynx.getList().OfType<MapFillSampleOperation>().Single();
                Assert.Equal(-4.5f, sample.PointSampleF.X);
                Assert.Equal(40.5f, sample.PointSampleF.Y);
                Assert.Equal(new[] { PolygonType.LandSelection }, sample.SelectedHabitatTypes.ToArray());
                // A species with only a point placemark gets a sample but no FillLand operation.
                Assert.DoesNotContain(maps["Felis silvestris"].getList(), op => op.OperationType == OperationType.FillLand);

                // a file that is not KML is reported, no maps
                File.WriteAllText(file, "not a kml");
                Assert.Null(KMLImportHelper.ImportMapsFromOneKML(file, null, true, new HashSet<PolygonType> { PolygonType.LandSelection },
                    false, new MapProperties(), false, out message, out imported, out errors, out canceled));
                // A failed import returns null and explains itself only through the message.
                Assert.StartsWith("Cannot import data.", message);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
