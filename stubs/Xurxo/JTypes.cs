// Stands for: Xurxo geometry and colour types (JColor, JPoint, JPolygon, GPolygon, GeoObject3DFactory,
// MinCheck/MaxCheck). Data holders that keep what the code stores and reads back; the colour
// conversion HSB -> RGB is computed for real. Nothing is tessellated or drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Xurxo
{
    /// <summary>Colour with components in 0..1.</summary>
    [Serializable]
    public class JColor
    {
        public float Red, Green, Blue;
        public float Alpha = 1;

        public JColor(Color c)
        {
            Red = c.R / 255f;
            Green = c.G / 255f;
            Blue = c.B / 255f;
            Alpha = c.A / 255f;
        }

        public JColor(int r, int g, int b)
        {
            Red = r / 255f;
            Green = g / 255f;
            Blue = b / 255f;
        }

        public static implicit operator JColor(Color c)
        {
            return new JColor(c);
        }

        /// <summary>Hue in degrees (any value, taken modulo 360), saturation and brightness in 0..1.</summary>
        public static JColor ColorFromHSB(float hue, float saturation, float brightness)
        {
            float s = Math.Max(0f, Math.Min(1f, saturation));
            float v = Math.Max(0f, Math.Min(1f, brightness));
            float h = hue % 360f;
            if (h < 0) h += 360f;
            float c = v * s;
            float hp = h / 60f;
            float x = c * (1 - Math.Abs(hp % 2f - 1));
            float r = 0, g = 0, b = 0;
            switch ((int)Math.Floor(hp) % 6)
            {
                case 0: r = c; g = x; break;
                case 1: r = x; g = c; break;
                case 2: g = c; b = x; break;
                case 3: g = x; b = c; break;
                case 4: r = x; b = c; break;
                default: r = c; b = x; break;
            }
            float m = v - c;
            JColor res = new JColor(0, 0, 0);
            res.Red = r + m;
            res.Green = g + m;
            res.Blue = b + m;
            return res;
        }
    }

    [Serializable]
    public class JPoint
    {
        public float x, y, z;

        public JPoint(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>A ring of points with optional holes.</summary>
    [Serializable]
    public class JPolygon
    {
        internal readonly JPoint[] Points;
        internal readonly JPolygon[] Holes;

        public JPolygon(JPoint[] points) : this(points, null) { }

        public JPolygon(JPoint[] points, JPolygon[] holes)
        {
            Points = points ?? new JPoint[0];
            Holes = holes ?? new JPolygon[0];
        }
    }

    public enum WindingRule { Odd }

    /// <summary>A named, coloured polygon.</summary>
    public class GPolygon
    {
        private readonly string name;
        private readonly JPolygon polygon;
        private readonly JColor color;

        public GPolygon(string name, JPolygon polygon, JColor color)
        {
            this.name = name;
            this.polygon = polygon;
            this.color = color;
        }

        /// <summary>All points of the outer ring and of the holes.</summary>
        public JPoint[] AllPoints
        {
            get { return Rings().SelectMany(r => r).ToArray(); }
        }

        /// <summary>True when the outer ring has at least three distinct points, every hole at least three,
        /// and every coordinate is a finite number (the flags select checks of the original engine that
        /// need its tessellator; they are accepted and not used).</summary>
        public bool PolygonIsOk(bool check1, bool check2, bool check3, bool check4)
        {
            foreach (JPoint[] ring in Rings())
            {
                if (ring.Any(p => p == null || float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsInfinity(p.x) || float.IsInfinity(p.y)))
                    return false;
                if (ring.Select(p => new PointF(p.x, p.y)).Distinct().Count() < 3)
                    return false;
            }
            return true;
        }

        /// <summary>The polygon as a scene object: its rings as vertices and one line-loop index buffer per ring.</summary>
        public GeoObject3D ToGeoObject3D()
        {
            GeoObject3D gob = new GeoObject3D(name);
            gob.Color = color;
            List<float> positions = new List<float>();
            List<IndexBuffer> buffers = new List<IndexBuffer>();
            int n = 0;
            foreach (JPoint[] ring in Rings())
            {
                int[] idx = new int[ring.Length];
                for (int i = 0; i < ring.Length; i++)
                {
                    positions.Add(ring[i].x);
                    positions.Add(ring[i].y);
                    positions.Add(ring[i].z);
                    idx[i] = n++;
                }
                buffers.Add(new IndexBuffer(idx, PrimitiveTypes.LineLoop));
            }
            gob.m_VertexBuffer.m_Positions = positions.ToArray();
            gob.m_VertexBuffer.m_nVertics = n;
            gob.m_IndexBuffer = buffers.ToArray();
            return gob;
        }

        /// <summary>Same as ToGeoObject3D (no tessellation without a renderer); throws for a polygon that is not valid.</summary>
        public GeoObject3D ToGeoObject3D_2(WindingRule rule, bool b1, bool b2, bool b3, bool b4)
        {
            if (!PolygonIsOk(false, false, true, false))
                throw new ArgumentException("Polygon '" + name + "' is not valid");
            return ToGeoObject3D();
        }

        private IEnumerable<JPoint[]> Rings()
        {
            if (polygon == null) yield break;
            yield return polygon.Points;
            foreach (JPolygon h in polygon.Holes)
                if (h != null) yield return h.Points;
        }
    }

    public static class GeoObject3DFactory
    {
        /// <summary>A quadrilateral A-B-C-D as two triangles; colours per corner (the first is the object's colour).</summary>
        public static GeoObject3D Rect(string name, JPoint a, JPoint b, JPoint c, JPoint d,
            JColor ca, JColor cb, JColor cc, JColor cd, object texture)
        {
            GeoObject3D gob = new GeoObject3D(name);
            gob.Color = ca;
            gob.m_VertexBuffer.m_Positions = new float[] { a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z, d.x, d.y, d.z };
            gob.m_VertexBuffer.m_nVertics = 4;
            gob.m_IndexBuffer = new IndexBuffer[] { new IndexBuffer(new int[] { 0, 1, 2, 0, 2, 3 }, PrimitiveTypes.Triangles) };
            return gob;
        }
    }

    /// <summary>Running minimum.</summary>
    public class MinCheck
    {
        private long min = long.MaxValue;
        public void Check(long v) { if (v < min) min = v; }
        public long GetMinVal() { return min; }
    }

    /// <summary>Running maximum.</summary>
    public class MaxCheck
    {
        private long max = long.MinValue;
        public void Check(long v) { if (v > max) max = v; }
        public long GetMaxVal() { return max; }
    }
}
