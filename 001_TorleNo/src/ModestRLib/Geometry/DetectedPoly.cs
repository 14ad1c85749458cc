/*
 * Holds a polygon tree from detection, in which each node's flag separates outer boundaries from
 * holes, and flattens that tree into ExPolygonF shapes with their holes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ModestRLib.Geometry
{
    public class DetectedPoly
    {
        public byte FlagType;
        public List<Point> OuterPoly;
        public List<DetectedPoly> InnerPolys;

        public DetectedPoly(byte FlagType, List<Point> OuterPoly, List<DetectedPoly> InnerPolys)
        {
            this.FlagType = FlagType;
            this.OuterPoly = OuterPoly;
            this.InnerPolys = InnerPolys;
        }

        /// <summary>
        /// Expects outer nodes flagged 1 whose children are holes flagged 0, and throws on any
        /// other flag. Each outer node becomes one ExPolygonF whose holes are its children's
        /// outlines. Grandchildren, the islands inside holes, are flattened recursively and added
        /// before their enclosing polygon. An empty list returns an empty list.
        /// </summary>
        public static List<ExPolygonF> ListToExPolygonFList(List<DetectedPoly> resultTree)
        {
            List<ExPolygonF> erg = new List<ExPolygonF>();
            foreach (var h in resultTree)
            {
                if (h.FlagType != 1) { throw new Exception("DetectedPoly.ListToExPolygonFList"); }
                ExPolygonF next = new ExPolygonF(h.OuterPoly);
                if (h.InnerPolys != null && h.InnerPolys.Count > 0)
                {
                    if (h.InnerPolys.Exists(x => x.FlagType != 0)) { throw new Exception("DetectedPoly.ListToExPolygonFList"); }
                    next.holes = new List<List<PointF>>();
                    next.holes.AddRange(h.InnerPolys.Select(x => new ExPolygonF(x.OuterPoly).outer));
                    erg.AddRange(ListToExPolygonFList(h.InnerPolys.Where(x => x.InnerPolys != null).SelectMany(x => x.InnerPolys).ToList()));
                }
                erg.Add(next);
            }
            return erg;
        }
    }
}
