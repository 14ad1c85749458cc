/*
 * Collects polygons together with attribute values, and separately bundles polygons and optional
 * samples under a name. Each Add call appends polygons and merges every attribute value into a
 * per-key set, so a key seen several times keeps all of its distinct values. Reading Attributes
 * flattens those sets into one string per key through StringUtils.ConvertToStrSet, and
 * AttributesToString formats the result line by line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleNo;
using System.Drawing;
using System.Text;

namespace ModestRLib.Geometry
{
    /// <summary>
    /// List of polygons and polylines, with a single dictionary of key-value pairs attached.
    /// </summary>
    public class GeometryListWithAttribs
    {
        public List<ExPolygonF> Polygons = new List<ExPolygonF>();
        public List<PointD> Points = new List<PointD>();

        // this is used in output verification process.
        // it isn't actually used in proceesing the geometries.
        private Dictionary<string, HashSet<string>> logAttributes = new Dictionary<string, HashSet<string>>();
        public Dictionary<string, string> Attributes
        {
            // Each read builds a new dictionary from logAttributes, so editing the returned
            // dictionary leaves the stored values unchanged.
            get
            {
                var Attributes = new Dictionary<string, string>();
                foreach (string key in logAttributes.Keys)
                {
                    Attributes.Add(key, StringUtils.ConvertToStrSet(logAttributes[key]));
                }
                return Attributes;
            }
        }

        public GeometryListWithAttribs() { }
        /// <summary>
        /// Polygons starts as a new list here, so Add copies the caller's elements rather than
        /// keeping the caller's list.
        /// </summary>
        public GeometryListWithAttribs(List<ExPolygonF> Polygons, Dictionary<string, string> Attributes)
        {
            Add(Polygons, Attributes);
        }

        public void Add(List<ExPolygonF> newPolygons, Dictionary<string, string> newAttributes)
        {
            Polygons.AddRange(newPolygons);
            foreach (string key in newAttributes.Keys)
            {
                if (!logAttributes.ContainsKey(key))
                {
                    logAttributes.Add(key, new HashSet<string>());
                }
                // HashSet ignores repeats, so adding {"layer":"A"} twice and then {"layer":"B"}
                // leaves the set {A, B} for "layer".
                logAttributes[key].Add(newAttributes[key]);
            }
        }
        public GeometryListWithAttribs(List<ExPolygonF> Polygons)
        {
            // Keeps the caller's list itself, so later Add calls also change that list.
            this.Polygons = Polygons;
        }

        public string AttributesToString()
        {
            if (Attributes == null)
                return "";
            
            StringBuilder sb = new StringBuilder("");
            foreach (var key in Attributes.Keys)
            {
                // Writes each pair as "[key]=value" on its own line.
                sb.Append("[" + key + "]=" + Attributes[key]+Environment.NewLine);
            }
            return sb.ToString();
        }

    }


    /// <summary>
    /// List of polygons and samples, with a name attached.
    /// Created temporarily at debug level to group together related
    /// geometries for display at debug level.
    /// </summary>
    public class MultiGeometryList
    {
        public List<ExPolygonF> Polygons;
        public List<Point3D> Samples;

        public string Name;

        public MultiGeometryList(List<ExPolygonF> Polygons, string Name)
        {
            this.Polygons = Polygons;
            Samples = null;

            this.Name = Name;
        }

        public MultiGeometryList(List<ExPolygonF> Polygons, List<Point3D> Samples, string Name)
        {
            this.Polygons = Polygons;
            this.Samples = Samples;

            this.Name = Name;
        }
        
        public MultiGeometryList(List<ExPolygonF> Polygons, List<PointF> Samples, string Name)
        {
            this.Polygons = Polygons;
            if (Samples != null)
            {
                // 2D samples get a NaN Z because they carry no height.
                this.Samples = Samples.Select(s => new Point3D(s.X, s.Y, double.NaN)).ToList();
            }
            else
            {
                this.Samples = null;
            }
            this.Name = Name;
        }
    }

}
