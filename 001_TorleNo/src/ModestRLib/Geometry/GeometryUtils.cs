using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestRLib.Shapefile;
using TorleNo;

namespace ModestRLib.Geometry
{
    /// <summary>
    /// Utilidades geométricas sobre ExPolygonF: áreas despreciables, puntos en polígono, intersecciones y simplificación
    /// </summary>
    public static class GeometryUtils
    {
        public enum GeoFileFormat { KML, SHP }

        /// <summary>
        /// Cierto si el polígono no tiene tres puntos distintos o su área no llega a una unidad de la malla entera de Clipper
        /// (MapProperties.DefaultIFactorGradesToInt): no hay nada que rellenar
        /// </summary>
        public static bool CheckAreaIsTooSmall(ExPolygonF expoly)
        {
            if (expoly == null || expoly.outer == null || expoly.outer.Distinct().Count() < 3) return true;
            return Math.Abs(Clipping.GetArea(expoly)) < 1;
        }

        public static bool CheckAreaIsTooSmall(List<ExPolygonF> expolyList)
        {
            if (expolyList == null) return true;
            List<ExPolygonF> validos = expolyList.Where(p => !CheckAreaIsTooSmall(p)).ToList();
            if (validos.Count == 0) return true;
            double f = MapProperties.DefaultIFactorGradesToInt;
            return Clipping.GetArea(validos) * f * f < 1;
        }

        public static bool CheckAreaIsTooSmall(List<PointF> pointList)
        {
            return CheckAreaIsTooSmall(new ExPolygonF(pointList));
        }

        public static int TotalVertices(List<ExPolygonF> expolyList)
        {
            if (expolyList == null) return 0;
            return expolyList.Where(p => p != null).Sum(p => (p.outer == null ? 0 : p.outer.Count) +
                (p.holes == null ? 0 : p.holes.Where(h => h != null).Sum(h => h.Count)));
        }

        /// <summary>
        /// Punto dentro del anillo (regla par-impar; el anillo puede estar abierto o cerrado)
        /// </summary>
        public static bool PointIsInPolygon(PointF p, List<PointF> polygon)
        {
            if (polygon == null || polygon.Count < 3) return false;
            bool dentro = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                PointF a = polygon[i], b = polygon[j];
                if (((a.Y > p.Y) != (b.Y > p.Y)) &&
                    (p.X < (double)(b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X))
                    dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>
        /// Punto dentro de alguno de los polígonos y fuera de sus huecos
        /// </summary>
        public static bool PointIsInPolygon(PointF p, List<ExPolygonF> polygons)
        {
            if (polygons == null) return false;
            return polygons.Any(pol => pol != null && PointIsInPolygon(p, pol.outer) &&
                (pol.holes == null || !pol.holes.Any(h => PointIsInPolygon(p, h))));
        }

        /// <summary>
        /// Cierto si el polígono dado y la selección comparten superficie
        /// </summary>
        public static bool HasIntersections(List<PointF> polygon, List<ExPolygonF> selection)
        {
            if (polygon == null || polygon.Count < 3 || selection == null || selection.Count == 0) return false;
            List<ExPolygonF> inter = Clipping.GetIntersection(selection, new ExPolygonF(polygon));
            return inter != null && inter.Any(p => Math.Abs(Clipping.GetArea(p)) > 0);
        }

        /// <summary>
        /// Simplifica el polígono con la tolerancia dada (grados): con ogr2ogr (-simplify) si está disponible,
        /// si no con Douglas-Peucker sobre cada anillo. Puede devolver varios polígonos (o ninguno)
        /// </summary>
        public static List<ExPolygonF> SimplifyPolygon(ExPolygonF expoly, double tolerance, string ogr2ogrPath)
        {
            if (!string.IsNullOrEmpty(ogr2ogrPath) && File.Exists(ogr2ogrPath))
            {
                string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(dir);
                try
                {
                    string origen = Path.Combine(dir, "in.shp"), destino = Path.Combine(dir, "out.shp");
                    ExportShapeFileUtils.SavePolysToShapeFile(origen, new List<ExPolygonF> { expoly }, "Name", "poly");
                    string arguments = "-f \"ESRI Shapefile\" -simplify " + tolerance.ToString(CultureInfo.InvariantCulture) +
                        " \"" + destino + "\" \"" + origen + "\"";
                    if (SystemUtils.RunDOSProcessAndWait(ogr2ogrPath, arguments, 120000, out string sOut, out string sErr, out int exitCode) &&
                        exitCode == 0 && File.Exists(destino))
                    {
                        new ShapeFile(destino).GetPointsPolys(out List<Point3D> puntos, out List<ExPolygonF> result);
                        return result;
                    }
                }
                catch
                {
                    // sigue con la simplificación propia
                }
                finally
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            }

            ExPolygonF simple = new ExPolygonF(DouglasPeucker(expoly.outer, tolerance));
            if (expoly.holes != null)
                simple.holes = expoly.holes.Select(h => DouglasPeucker(h, tolerance)).Where(h => h.Distinct().Count() >= 3).ToList();
            simple.Clean();
            return simple.outer.Count >= 3 ? new List<ExPolygonF> { simple } : new List<ExPolygonF>();
        }

        /// <summary>
        /// Simplifica cada polígono en paralelo (tolerancia en minutos), conservando el orden
        /// </summary>
        public static List<ExPolygonF> SimplifyPolygonsMultiThreaded(this List<ExPolygonF> expolyList, double minutesTolerance, MapProperties mapProperties)
        {
            if (expolyList == null) return null;
            List<ExPolygonF>[] result = new List<ExPolygonF>[expolyList.Count];
            Parallel.For(0, expolyList.Count, i =>
            {
                result[i] = SimplifyPolygon(expolyList[i], minutesTolerance / 60.0, mapProperties == null ? null : mapProperties.OGR2OGRPath);
            });
            return result.Where(r => r != null).SelectMany(r => r).ToList();
        }

        /// <summary>
        /// Mayor tamaño de la ventana de dibujo de OpenGL; sin renderizador OpenGL no hay a quién preguntar
        /// (los llamantes capturan la excepción y usan 4096)
        /// </summary>
        public static int[] GetMaxViewPortDimensions()
        {
            throw new NotSupportedException("No OpenGL renderer: the largest viewport size is unknown");
        }

        private static List<PointF> DouglasPeucker(List<PointF> puntos, double tolerance)
        {
            if (puntos == null || puntos.Count < 4 || tolerance <= 0) return puntos == null ? new List<PointF>() : new List<PointF>(puntos);
            bool[] conservar = new bool[puntos.Count];
            conservar[0] = conservar[puntos.Count - 1] = true;
            Stack<Tuple<int, int>> tramos = new Stack<Tuple<int, int>>();
            tramos.Push(Tuple.Create(0, puntos.Count - 1));
            while (tramos.Count > 0)
            {
                var t = tramos.Pop();
                double maxDist = 0;
                int indice = -1;
                for (int i = t.Item1 + 1; i < t.Item2; i++)
                {
                    double d = DistanciaASegmento(puntos[i], puntos[t.Item1], puntos[t.Item2]);
                    if (d > maxDist) { maxDist = d; indice = i; }
                }
                if (indice >= 0 && maxDist > tolerance)
                {
                    conservar[indice] = true;
                    tramos.Push(Tuple.Create(t.Item1, indice));
                    tramos.Push(Tuple.Create(indice, t.Item2));
                }
            }
            return puntos.Where((p, i) => conservar[i]).ToList();
        }

        private static double DistanciaASegmento(PointF p, PointF a, PointF b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double l2 = dx * dx + dy * dy;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
