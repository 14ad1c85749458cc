/*
 * Exports species data to shapefiles. Each method builds a ShapeProxyMap with one attribute
 * column, fills it with sample points, polygons or both, and saves it. ShapeProxyMap keeps points
 * and polygons in separate feature sets. When both kinds are present, SaveToFile writes two files,
 * named with "_occurrences" and "_shapes" suffixes.
 */
using System.Collections.Generic;
using ModestRLib.Geometry;
using TorleNo;

namespace ModestRLib.Shapefile {
    public class ExportShapeFileUtils {
        /// <summary>
        /// The attribute column is named "Species". Every point gets oplist.SpeciesName, or
        /// "undefined_name" when that name is blank.
        /// </summary>
        public static void SaveSamplesToShapeFile(string filename, MapMacroOperationList oplist, bool onlyValidSamples = true) {
            ShapeProxyMap shape = new ShapeProxyMap("Species");
            shape.AddSamples(oplist.GetSampleOps(onlyValidSamples), oplist.SpeciesName);
            shape.SaveToFile(filename);
        }

        public static void SaveMapCollectionToShapeFile(string filename, CustomizableMapMacroOpCollection mapas, bool onlyValidSamples) {
            ShapeProxyMap shape = new ShapeProxyMap("Species");
            shape.AddMapCollection(mapas, onlyValidSamples);
            shape.SaveToFile(filename);
        }

        public static void SavePolysToShapeFile(string filename, List<ExPolygonF> polys, string fieldName, string valueName) {
            ShapeProxyMap shape = new ShapeProxyMap(fieldName);
            shape.AddExPolygonFList(polys, valueName);
            shape.SaveToFile(filename);
        }

        /// <summary>
        /// A null or empty list returns before any file is written. Items with neither samples nor
        /// polygons add nothing, and each item's Name fills the attribute column for both its
        /// points and its polygons.
        /// </summary>
        public static void SaveMultiGeoListToShapeFile(string filename, string fieldName, List<MultiGeometryList> geolist) {
            if (geolist == null || geolist.Count == 0) return;
            ShapeProxyMap shape = new ShapeProxyMap(fieldName);
            foreach (MultiGeometryList geo in geolist) {
                if (geo.Samples != null && geo.Samples.Count > 0) {
                    shape.AddPoints(geo.Samples, geo.Name);
                }
                if (geo.Polygons != null && geo.Polygons.Count > 0) {
                    shape.AddExPolygonFList(geo.Polygons, geo.Name);
                }
            }
            shape.SaveToFile(filename);
        }

        public static void SaveMapMacroOpListToShapeFile(string filename, MapMacroOperationList mapa, bool onlyValidSamples) {
            ShapeProxyMap shape = new ShapeProxyMap("Species");
            shape.AddMapMacroOpList(mapa, onlyValidSamples);
            shape.SaveToFile(filename);
        }
    }
}
