/*
 * Holds a polygon as an outer ring plus hole rings in double precision, converts it to and from
 * the float-based ExPolygonF, and tests whether a point matches an outer vertex. Each conversion
 * builds new lists point by point, so source and result share no ring lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using PointD = TorleNo.PointD;

namespace ModestRLib.Geometry
{
    public class ExPolygonD
    {
        public List<PointD> outer = new List<PointD>();
        public List<List<PointD>> holes = new List<List<PointD>>();

        public ExPolygonD(ExPolygonF expolF) {
            // A null source leaves both rings empty, and null source holes leave no holes.
            if (expolF == null) return;
            if (expolF.outer != null) outer = expolF.outer.Select(p => new PointD(p)).ToList();
            if (expolF.holes != null) {
                foreach (List<PointF> hole in expolF.holes) {
                    holes.Add(hole.Select(p => new PointD(p)).ToList());
                }
            }
        }

        public ExPolygonF ToExPolygonF() {
            ExPolygonF expol = new ExPolygonF();
            // Casting to float keeps only about seven significant digits.
            if (outer != null) expol.outer = outer.Select(p => new PointF((float)p.x, (float)p.y)).ToList();
            if (holes != null) {
                foreach (List<PointD> hole in holes) {
                    expol.holes.Add(hole.Select(p => new PointF((float)p.x, (float)p.y)).ToList());
                }
            }
            return expol;
        }

        /// <summary>
        /// Matches only vertices of the outer ring, not interior points. It tries an exact match
        /// through PointD's Equals first, then compares coordinates rounded to numdecimals; for
        /// example, 1.000004 and 1.0 both round to 1.0 at five decimals.
        /// </summary>
        public bool OuterContains(PointD point, int numdecimals = 5) {
            if (outer == null) return false;
            if (outer.Contains(point)) return true;
            double rX = Math.Round(point.X, numdecimals);
            double rY = Math.Round(point.Y, numdecimals);
            bool found = false;
            // Threads only ever set found to true, so any single match gives true; the !found
            // check merely skips work once a match is seen.
            System.Threading.Tasks.Parallel.ForEach(outer, p => {
                if (!found) {
                    if (rX == Math.Round(p.X, numdecimals))
                    {
                        if (rY == Math.Round(p.Y, numdecimals))
                        {
                            found = true;
                        }
                    }
                }
            });
            return found;
        }


    }
}
