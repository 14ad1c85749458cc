// Stands for: Xurxo scene objects (GeoObject3D, vertex/index buffers, sub-objects, JdGeoObject3D).
// Data holders: they keep what the code stores and reads back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Xurxo
{
    public enum GOB3DFillMode { Filled, Unfilled }

    public enum PrimitiveTypes { Triangles, LineLoop }

    [Serializable]
    public class VertexBuffer
    {
        public int m_nVertics;
        /// <summary>x, y, z of each vertex.</summary>
        public float[] m_Positions = new float[0];
    }

    [Serializable]
    public class IndexBuffer
    {
        public int[] m_Indices;
        public PrimitiveTypes PrimitiveType { get; set; }
        public int PrimitivesCount { get; set; }

        public IndexBuffer(int[] indices) : this(indices, PrimitiveTypes.Triangles) { }

        public IndexBuffer(int[] indices, PrimitiveTypes primitiveType)
        {
            m_Indices = indices ?? new int[0];
            PrimitiveType = primitiveType;
            PrimitivesCount = primitiveType == PrimitiveTypes.Triangles ? m_Indices.Length / 3 : 1;
        }
    }

    /// <summary>Sub-objects of a GeoObject3D under ids; Add returns the new id.</summary>
    [Serializable]
    public class GeoObject3DList
    {
        private readonly Dictionary<long, GeoObject3D> items = new Dictionary<long, GeoObject3D>();
        private long nextId = 0;

        public long Add(GeoObject3D gob)
        {
            long id = nextId++;
            items[id] = gob;
            return id;
        }

        public GeoObject3D this[long id]
        {
            get { return items[id]; }
            set { items[id] = value; }
        }

        public bool Remove(long id) { return items.Remove(id); }

        public void Clear() { items.Clear(); }

        internal IEnumerable<GeoObject3D> Values() { return items.Values; }
    }

    [Serializable]
    public class GeoObject3D
    {
        public string m_Name;
        public VertexBuffer m_VertexBuffer = new VertexBuffer();
        public IndexBuffer[] m_IndexBuffer = new IndexBuffer[0];
        public GeoObject3DList m_SubObjects = new GeoObject3DList();
        public GOB3DFillMode FillMode_Front { get; set; }
        public GOB3DFillMode FillMode_Back { get; set; }
        public bool TransformedObject { get; set; }
        public bool TransformedWorld { get; set; }
        public JColor Color { get; set; }

        public GeoObject3D(string name)
        {
            m_Name = name;
        }

        /// <summary>Reads an object saved with BinaryFormatter (a .gob file).</summary>
        public static GeoObject3D Load(string file)
        {
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                return (GeoObject3D)new BinaryFormatter().Deserialize(fs);
            }
        }

        /// <summary>Sets the fill mode of this object and of all its sub-objects.</summary>
        public void SetFillModeRek(GOB3DFillMode mode)
        {
            FillMode_Front = mode;
            FillMode_Back = mode;
            foreach (GeoObject3D sub in m_SubObjects.Values())
                sub.SetFillModeRek(mode);
        }

        public long addSubObject(GeoObject3D gob)
        {
            return m_SubObjects.Add(gob);
        }

        public void RemoveSubObject(long id)
        {
            m_SubObjects.Remove(id);
        }

        /// <summary>Marks the object as transformed into object space (nothing to compute without a renderer).</summary>
        public void ObjectTransform() { TransformedObject = true; }

        /// <summary>Marks the object as transformed into world space (nothing to compute without a renderer).</summary>
        public void WorldTransform() { TransformedWorld = true; }

        /// <summary>The vertices of the object.</summary>
        public List<JPoint> GetVertexList()
        {
            List<JPoint> l = new List<JPoint>(m_VertexBuffer.m_nVertics);
            float[] p = m_VertexBuffer.m_Positions;
            for (int i = 0; i + 2 < p.Length && l.Count < m_VertexBuffer.m_nVertics; i += 3)
                l.Add(new JPoint(p[i], p[i + 1], p[i + 2]));
            return l;
        }
    }

    public class JdVertexBuffer
    {
        public int m_nVertics;
        public float[] m_Colors = new float[0];
        public double[] m_Normals = new double[0];
        public double[] m_Positions = new double[0];
        public double[] m_TexturCoords = new double[0];
    }

    public class JdGeoObject3D
    {
        public JdVertexBuffer m_VertexBuffer = new JdVertexBuffer();
        public IndexBuffer[] m_IndexBuffer = new IndexBuffer[0];
    }
}
