/*
 * Opens a shapefile with DotSpatial, reprojects it to WGS84 when needed, and converts its features
 * into Point3D points and ExPolygonF polygons, optionally grouped by an attribute. SetFilter
 * stores a selection in currentselection, and the conversion and grouping methods use that
 * selection instead of the whole feature set when it is not null. GetShapeSchema builds a cached
 * map from each column to its distinct values as strings. The grouping methods use that map to
 * validate the group field, and two of them also iterate its values. The static converters cast
 * coordinates to float and drop parts that are degenerate or have zero area.
 */
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using TorleNo;
using ModestRLib.Geometry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace ModestRLib.Shapefile
{
    public class ShapeFile
    {
        private string filename;
        /// <summary>
        /// Loaded once in the constructor and reprojected in place, so every later query and
        /// coordinate read works on the WGS84 data.
        /// </summary>
        private IFeatureSet currentFeatureSet;
        /// <summary>
        /// Null until the first GetShapeSchema call, then reused. It is built from all rows, so a
        /// later SetFilter does not change it.
        /// </summary>
        private Dictionary<string, HashSet<string>> shapeSchema = null;
        private IEnumerable<IFeature> currentselection = null;

        public ShapeFile(string filename)
        {
            this.filename = filename;
            currentFeatureSet = FeatureSet.Open(filename);
            // Data already in WGS84 is left untouched; anything else is converted to geographic
            // WGS84 so the X/Y values used later are longitude/latitude.
            if (!currentFeatureSet.Projection.Equals(KnownCoordinateSystems.Geographic.World.WGS1984))
            {
                    ProjectionInfo target = DotSpatial.Projections.KnownCoordinateSystems.Geographic.World.WGS1984;
                    currentFeatureSet.Reproject(target);
            }
        }

        /// <summary>
        /// Returns false on any exception thrown while opening; the opened set is not kept.
        /// </summary>
        public static bool CheckShapeFile(string filename)
        {
            try
            {
                var featureSet = FeatureSet.Open(filename);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Dictionary<string, HashSet<string>> GetShapeSchema()
        {

            if (shapeSchema != null) return shapeSchema; //utilizamos el mismo setschema

            var rows = currentFeatureSet.DataTable.Rows;
            shapeSchema = new Dictionary<string, HashSet<string>>();
            // Columns run in parallel. Each worker fills its own HashSet over all rows, and only
            // the add to the shared dictionary is locked. Example: values "A","B","A" give
            // {"A","B"}.
            Parallel.ForEach(currentFeatureSet.GetColumns().Select(d => d.ColumnName), (column) =>
            {
                var e = rows.Cast<DataRow>().GetEnumerator();
                var s = new HashSet<string>();
                while (e.MoveNext())
                {
                    // DBNull.ToString() yields "", so null cells and empty strings share one
                    // entry.
                    s.Add(e.Current[column].ToString());
                }
                lock (shapeSchema)
                {
                    shapeSchema.Add(column, s);
                }

            });
            return shapeSchema;
        }

        public bool ContainsField(string name)
        {
            shapeSchema = GetShapeSchema();
            return shapeSchema.ContainsKey(name);

        }

        /// <summary>
        /// A blank where-clause keeps the current selection and returns true. A throwing query
        /// returns false and leaves the old selection. An empty result returns false but is still
        /// stored, so later methods see no features; a null result makes the object act unfiltered
        /// again.
        /// </summary>
        public bool SetFilter(string where)
        {
            if (!string.IsNullOrWhiteSpace(where))
            {
                try
                {
                    currentselection = currentFeatureSet.SelectByAttribute(where);
                    if (currentselection == null || !currentselection.Any())
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        public bool ContainsPolys()
        {
            // This fallback stays in place: currentselection is now the full feature list, not
            // null.
            if (currentselection == null)
            {
                currentselection = currentFeatureSet.Features;
            }
            if (currentselection==null)
            {
                return false;
            }
            // Checks only FeatureType, not area, so a zero-area polygon still counts here even
            // though conversion would drop it.
            return currentselection.Any((f) => f.FeatureType == FeatureType.Polygon);
        }

        public bool ContainsPoints()
        {
            if (currentselection == null)
            {
                currentselection = currentFeatureSet.Features;
            }
            if (currentselection==null)
            {
                return false;
            }
            return currentselection.Any((f) => f.FeatureType == FeatureType.Point);
        }

        public void GetPointsPolys(out List<Point3D> ListaPuntos, out List<ExPolygonF> ListaExpolygonF, bool DeleteNullAreaPolys = true)
        {
            if (currentselection == null)
            {
                currentselection = currentFeatureSet.Features;
            }
            // Resolves the selection and then hands off to the static overload, which does the
            // conversion.
            GetPointsPolys(currentselection, out ListaPuntos, out ListaExpolygonF, DeleteNullAreaPolys);
        }

        public static void GetPointsPolys(IFeature feature, out List<Point3D> ListaPuntos, out List<ExPolygonF> ListaExpolygonF, bool DeleteNullAreaPolys = true)
        {
            GetPointsPolys(new IFeature[] { feature }, out ListaPuntos, out ListaExpolygonF, DeleteNullAreaPolys);
        }

        /// <summary>
        /// Both out lists are null when featureList is null and non-null (possibly empty)
        /// otherwise. Features run in parallel, so output order need not match input order. Feature
        /// types other than Polygon and Point are ignored.
        /// </summary>
        public static void GetPointsPolys(IEnumerable<IFeature> featureList, out List<Point3D> ListaPuntos, out List<ExPolygonF> ListaExpolygonF, bool DeleteNullAreaPolys = true)
        {
            ListaExpolygonF = null;
            ListaPuntos = null;
            var lListaPuntos = new List<Point3D>();
            var lListaExpolygonF = new List<ExPolygonF>();

            if (featureList == null)
            {
                return;
            }

            Parallel.ForEach(featureList, (f) =>
            {
                if (f.FeatureType == FeatureType.Polygon)
                {
                    var expolygons = ShapeFeatureToExpolygons(f);
                    if (expolygons != null)
                    { 
                        lock (lListaExpolygonF)
                        {
                            lListaExpolygonF.AddRange(expolygons);
                        }
                    }
                }
                else if (f.FeatureType == FeatureType.Point)
                {
                    lock (lListaPuntos)
                    {
                        // Only the first coordinate of a point feature is used.
                        lListaPuntos.Add(new Point3D(f.Coordinates[0].X, f.Coordinates[0].Y, f.Coordinates[0].Z));
                    }
                }
            });

            ListaExpolygonF = lListaExpolygonF;
            ListaPuntos = lListaPuntos;
        }

        public static List<ExPolygonF> ShapeFeatureToExpolygons(IFeature f)
        {
            // Returns null for a non-positive area. Otherwise it returns a list, which is empty
            // when the geometry is neither Polygon nor MultiPolygon or when every part is
            // rejected.
            if (f.Area() <= 0) return null;
            var expolys = new List<ExPolygonF>();

            if (f.BasicGeometry is Polygon)
            {
                var expoly = ShapePolyToExpolygon(f.BasicGeometry as Polygon);
                if (expoly!=null) expolys.Add(expoly);
            }
            else if (f.BasicGeometry is MultiPolygon)
            {
                var exlist = ShapeMultiPolyToExpolygon(f.BasicGeometry as MultiPolygon);
                if (exlist!=null) expolys.AddRange(exlist);
            }
            return expolys;
        }

        public static List<ExPolygonF> ShapeMultiPolyToExpolygon(MultiPolygon multipoly)
        {
            var expolys = new List<ExPolygonF>();
            // Members that are not Polygon are skipped, and rejected polygons leave no entry.
            foreach (var geom in multipoly.Geometries)
            {
                if (geom is Polygon)
                {
                    var expoly = ShapePolyToExpolygon(geom as Polygon);
                    if (expoly!=null) expolys.Add(expoly);
                }
            }
            return expolys;
        }

        public static ExPolygonF ShapePolyToExpolygon(Polygon poly)
        {
            // These cheap checks reject degenerate input before any coordinates are copied.
            if (poly.ExteriorRing == null || poly.ExteriorRing.NumPoints < 3) return null;
            if (poly.IsEmpty || poly.Area == 0) return null;
            var expoly = new ExPolygonF();

            // Coordinates are narrowed from double to float here, so precision is reduced before
            // Clean and the area test.
            expoly.outer = poly.ExteriorRing.Coordinates.Select((c) => new PointF((float)c.X, (float)c.Y)).ToList();

            // When Holes is null, holes keeps whatever default ExPolygonF gives it.
            if (poly.Holes != null)
            {
                expoly.holes = new List<List<PointF>>();
                foreach (var ihole in poly.Holes)
                {
                    expoly.holes.Add(ihole.Coordinates.Select((c) => new PointF((float)c.X, (float)c.Y)).ToList());
                }
            }
            // Clean may remove points, so the three-point and area checks are repeated on the
            // cleaned float data.
            expoly.Clean();
            if (expoly.outer == null || expoly.outer.Count < 3) return null;
            if (Clipping.GetArea(expoly) == 0)
            {
                return null;
            }
            return expoly;
        }

        public bool GetGrouppedPointsAndPolygonsOLD(out Dictionary<string, List<ExPolygonF>> namedPolygons, out Dictionary<string, List<Point3D>> namedPoints, string groupFieldName)
        {
            
            namedPolygons = null;
            namedPoints = null;
            if (!ContainsField(groupFieldName)) return false;
            namedPolygons = new Dictionary<string, List<ExPolygonF>>();
            namedPoints = new Dictionary<string, List<Point3D>>();
            shapeSchema = GetShapeSchema();


            // Keys come from the schema, i.e. from all rows. A value that has no feature inside
            // the current selection yields no entry.
            foreach (var a in shapeSchema[groupFieldName])
            {
                List<IFeature> f = null;
                if (!string.IsNullOrWhiteSpace(a))
                {
                    // The field name goes in brackets and single quotes in the value are doubled,
                    // e.g. O'Neil becomes [Name]='O''Neil'.
                    f = currentFeatureSet.SelectByAttribute("[" + groupFieldName + "]='" + a.Replace("'", "''") + "'").ToList();
                }
                else
                {
                    // Blank schema values cannot be expressed as an equality query, so features
                    // whose field is empty or whitespace are picked by scanning all features.
                    f = currentFeatureSet.Features.Where(o => string.IsNullOrWhiteSpace(o.DataRow[groupFieldName].ToString())).ToList();
                }

                if (currentselection != null)
                {
                    // The group is cut down to features that are also in the selection; each check
                    // enumerates the selection again.
                    f.RemoveAll((o) => !currentselection.Contains(o));
                }

                if  (f!=null && f.Any())
                {
                    List<Point3D> ListaPuntos;
                    List<ExPolygonF> ListaPoligonos;
                    GetPointsPolys(f, out ListaPuntos, out ListaPoligonos, true);
                    if (ListaPuntos != null && ListaPuntos.Any()) namedPoints.Add(a, ListaPuntos);
                    if (ListaPoligonos!=null && ListaPoligonos.Any()) namedPolygons.Add(a, ListaPoligonos);
                }
            } //foreach

            return true;
        }


        /// <summary>
        /// Makes a single pass over the selection, or over all features, and keys each feature by
        /// the ToString of its group field, without building any attribute query.
        /// </summary>
        public bool GetGrouppedPointsAndPolygons(out Dictionary<string, List<ExPolygonF>> namedPolygons, out Dictionary<string, List<Point3D>> namedPoints, string groupFieldName)
        {

            namedPolygons = null;
            namedPoints = null;
            if (!ContainsField(groupFieldName)) return false;
            namedPolygons = new Dictionary<string, List<ExPolygonF>>();
            namedPoints = new Dictionary<string, List<Point3D>>();

            IEnumerable<IFeature> features = currentFeatureSet.Features; //si no ponemos filtro obtenemos TODAS las features
            // If SetFilter stored an empty result, features is empty and both dictionaries come
            // back empty with a true return.
            if (currentselection != null) features = currentselection; //si hay seleccion usamos esa como referencia

            foreach (var f in features)
            {
                var dataRow = f.DataRow;
                // Each distinct string is its own key, so "" and "  " form separate groups here.
                string key = dataRow[groupFieldName].ToString();
                List<Point3D> ListaPuntos;
                List<ExPolygonF> ListaPoligonos;
                GetPointsPolys(f, out ListaPuntos, out ListaPoligonos, true);
                if (ListaPuntos != null && ListaPuntos.Any())
                {
                    if (!namedPoints.ContainsKey(key))
                    {
                        // The first feature's list becomes the stored entry, and later features
                        // with the same key are appended to it.
                        namedPoints.Add(key, ListaPuntos);
                    }
                    else
                    {
                        namedPoints[key].AddRange(ListaPuntos);
                    }
                } //encontrado puntos
                if (ListaPoligonos != null && ListaPoligonos.Any())
                {
                    if (!namedPolygons.ContainsKey(key))
                    {
                        namedPolygons.Add(key, ListaPoligonos);
                    }
                    else
                    {
                        namedPolygons[key].AddRange(ListaPoligonos);
                    }
                } //encontrado polys
            }//end foreach feature

            return true;
        }
        
        public bool GetGeometryListWithAttribs(out Dictionary<string, GeometryListWithAttribs> dictionary, string groupFieldName, bool DeleteNullAreaPolys = true)
        {
            // The dictionary is created before the field check, so a false return still gives an
            // empty, non-null dictionary.
            dictionary = new Dictionary<string, GeometryListWithAttribs>();
            if (!ContainsField(groupFieldName)) return false;

            shapeSchema = GetShapeSchema();

            foreach (var a in shapeSchema[groupFieldName])
            {
                // Uses the same per-value selection as the method above: a quoted equality query
                // for non-blank values, and a scan for blank ones.
                var f = !string.IsNullOrWhiteSpace(a) ? currentFeatureSet.SelectByAttribute("[" + groupFieldName + "]='" + a.Replace("'", "''") + "'").ToList()
                    : currentFeatureSet.Features.Where(o => string.IsNullOrWhiteSpace(o.DataRow[groupFieldName].ToString())).ToList();

                if (currentselection != null)
                {
                    f.RemoveAll((o) => !currentselection.Contains(o));
                }

                if (f != null && f.Any())
                {
                    GeometryListWithAttribs gAttrib = new GeometryListWithAttribs();
                    List<Point3D> ListaPuntos;
                    List<ExPolygonF> ListaPoligonos;
                    GetPointsPolys(f, out ListaPuntos, out ListaPoligonos, true);
                    // Z is dropped when points become PointD.
                    if (ListaPuntos != null && ListaPuntos.Any()) gAttrib.Points = ListaPuntos.Select(p=> new PointD(p.X,p.Y)).ToList();
                    if (ListaPoligonos != null && ListaPoligonos.Any()) gAttrib.Polygons = ListaPoligonos;
                    // An entry is added whenever the group has features, even if none converted,
                    // leaving Points and Polygons at their defaults.
                    dictionary.Add(a, gAttrib);
                }
            } //foreach

            return true;
        }

    }

}
