/*
 * Builds an agglomerative hierarchical clustering of a list of values and turns the resulting tree
 * into JSON. ClusterJerarquico wraps each value in a leaf ClusterNode. It then keeps merging the
 * closest nodes until one root remains, measuring node-to-node distance over all their leaf values
 * with max, min or mean linkage. Each merge stamps a group id and the merge distance onto the
 * nodes it absorbs. The root can be written as a nested tree through JSONClusterNode or as a flat
 * node-and-link list through JSONClusterGraph, and several roots can be bundled into one dataset
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MatrixUtils;

namespace ModestRLib.Clustering {
  /// <summary>
  /// clsuterizacion jerarquica
  /// </summary>

  public class ClusterJerarquico<T> {
    public delegate double DistanceFunc(T a, T b);
    public delegate string LeafNameFunc(T value);
    public delegate string NodeNameFunc(List<T> children);

    private string _name;
    public string Name { get => _name; set => _name = value; }

    private DistanceFunc distanceFunc;

    /// <summary>
    /// Both name functions are optional; a null one yields an empty name.
    /// </summary>
    private NodeNameFunc nodeNameFunc;
    private LeafNameFunc leafNameFunc;

    private List<T> values;


    public ClusterJerarquico(List<T> values, DistanceFunc distanceFunc, NodeNameFunc nodeNameFunc, LeafNameFunc leafNameFunc, string name="") {
      this.distanceFunc = distanceFunc;

      this.nodeNameFunc = nodeNameFunc;
      this.leafNameFunc = leafNameFunc;

      this.values = values;
      this._name = name;
    }

    /// <summary>
    /// Linkage distance between two clusters: every leaf value of a is compared with every leaf
    /// value of b, keeping the largest (Max), smallest (Min) or average (Mean). Example with
    /// a={1,2}, b={5} and absolute difference: Max gives 4, Min gives 3, Mean gives (4+3)/2 = 3.5.
    /// </summary>
    private double distance(ClusterNode<T> a, ClusterNode<T> b, ClusterDistMode distmode) {
     var  aa = a.GetAllDescendents();
     var  bb = b.GetAllDescendents();

      double dist = 0;
      int count = 0;
      switch (distmode) {
        case ClusterDistMode.Max:
          // Start values are chosen so the first pair always replaces them.
          dist = double.MinValue;
          break;
        case ClusterDistMode.Min:
          dist = double.MaxValue;
          break;
        case ClusterDistMode.Mean:
          dist = 0;
          break;
      }

      foreach (var ai in aa) {
        foreach (var bj in bb) {
          switch (distmode) {
            case ClusterDistMode.Max:
              dist = Math.Max(dist, distanceFunc(ai, bj));
              break;

            case ClusterDistMode.Min:
              dist = Math.Min(dist, distanceFunc(ai, bj));
              break;

            case ClusterDistMode.Mean:
              dist += distanceFunc(ai, bj);
              count++;
              break;
          }
        }
      }

      switch (distmode) {
        case ClusterDistMode.Mean:
          // count is the number of leaf pairs; if either side has no leaves it stays 0 and 0/0
          // gives NaN.
          dist = dist / count;
          break;
      }

      return dist;
    }

    /// <summary>
    /// Needs at least one value, because the root is read from dataCol[0] once the merges leave a
    /// single node; an empty list throws on that index. Only the root gets the dataset name.
    /// </summary>
    public ClusterNode<T> Ordenar(ClusterDistMode distmode) {
      var dataCol = values.Select(v => new ClusterNode<T>(v, GetLeafName(v), 0)).ToList();
      Ordenar(ref dataCol, distmode);

      dataCol[0].DataSetName = Name;
      return dataCol[0];
    }

    private string GetLeafName(T value) {
      string name = "";
      if (leafNameFunc != null) name = leafNameFunc(value);
      return name;
    }

    private string GetNodeName(HashSet<T> children) {
      string name = "";
      if (nodeNameFunc != null) name = nodeNameFunc(children.ToList());
      return name;
    }

    /// <summary>
    /// Merges nodes in place until one remains. distances caches pairwise cluster distances by
    /// matrix index, with NaN meaning not yet computed, and datosDict maps each live node to its
    /// index.
    /// </summary>
    private void Ordenar(ref List<ClusterNode<T>> datos, ClusterDistMode distmode) {
      int groupId = 1;
      double[,] distances = new double[datos.Count, datos.Count];
      distances.MatrixFillWithValue(double.NaN);

      Dictionary<ClusterNode<T>, int> datosDict = new Dictionary<ClusterNode<T>, int>();
      for (int i = 0; i < datos.Count; i++) {
        datosDict.Add(datos[i], i);
      }

      // dirty_i marks the index whose cached entries are stale; starting at datos.Count matches no
      // index, so the first round relies on the NaN check alone.
      int dirty_i = datos.Count;

      while (datos.Count > 1) {
        // par con menor distancia, y lista de clusters con dicha distancia
        double dist = double.MaxValue;
        var nodosSeleccionados = new HashSet<ClusterNode<T>>();

        foreach (var dato in datos) {
          foreach (var datoB in datos) {
            if (!dato.Equals(datoB)) {

              int dato_i = datosDict[dato];
              int datoB_i = datosDict[datoB];

              double d = distances[dato_i, datoB_i];

              // A merged node reuses the index of one node it replaced, so any cached distance
              // touching dirty_i belongs to the old node and must be recomputed. The indices of
              // the other merged nodes are never reused, so their stale entries are never read.
              if (double.IsNaN(d) || dirty_i == dato_i || dirty_i == datoB_i) {
                d = distance(dato, datoB, distmode);
                distances[dato_i, datoB_i] = d;
                distances[datoB_i, dato_i] = d;
              }

              // Each unordered pair is visited twice, once in each order; the strict comparison
              // keeps the first pair found at the current minimum.
              if (d < dist) {
                dist = d;
                nodosSeleccionados.Clear();
                nodosSeleccionados.Add(dato);
                nodosSeleccionados.Add(datoB);
              }
              else if (d == dist) {
                // On a tie, the pair joins the selection only if both of its nodes are exactly
                // dist from every node already chosen, so a group of equally close nodes merges in
                // one step. Example: three points each 1 apart all merge together. For points 0, 1
                // and 2 on a line, with distances 1, 1 and 2, only 0 and 1 merge first, because 2
                // is 2 away from 0.
                if (nodosSeleccionados.All(v => v.Equals(dato) || distance(dato, v, distmode) == dist)
                  && nodosSeleccionados.All(v => v.Equals(datoB) || distance(datoB, v, distmode) == dist)) {
                  nodosSeleccionados.Add(dato);
                  nodosSeleccionados.Add(datoB);
                }
              }
            }
          } //foreach (var datoB in datos)
        } //foreach (var dato in datos) 

        // The merged node takes over the matrix index of the first selected node.
        dirty_i = datosDict[nodosSeleccionados.First()];
        nodosSeleccionados.ToList().ForEach(n => datosDict.Remove(n));
        datos.RemoveAll((v) => nodosSeleccionados.Contains(v));

        // Absorbed nodes get this round's group id. The new node carries the same id until a later
        // round absorbs it, so the root keeps the last id.
        nodosSeleccionados.ToList().ForEach(n => { n.GroupId = groupId; });

        // The name function receives the distinct leaf values under the new node.
        var newNode = new ClusterNode<T>(nodosSeleccionados, dist, GetNodeName(new HashSet<T>(nodosSeleccionados.SelectMany(n => n.GetAllDescendents()))), groupId);

        datos.Add(newNode);
        datosDict.Add(newNode, dirty_i);

        groupId++;
      }
    }
  }



  public class ClusterNode<T> {
    private string dataSetName;
    public string DataSetName {
      get => dataSetName;
      set => dataSetName = value;
    }

    private string dataSetDescription;
    public string DataSetDescription {
      get => dataSetDescription;
      set => dataSetDescription = value;
    }

    private string name;
    private T value;
    private HashSet<ClusterNode<T>> children;
    private double distance;
    private int groupId;

    /// <summary>
    /// Leaf constructor: children stays null, which is how GetAllDescendents recognises a leaf.
    /// </summary>
    public ClusterNode(T value, string name, int groupId, string dataSetName = "") {
      this.value = value;
      children = null;
      this.name = name;
      this.groupId = groupId;
      this.dataSetName = dataSetName;
    }

    /// <summary>
    /// Inner-node constructor: it keeps the passed set as its children and sets each child's
    /// Distance to the merge height. Its own Distance stays 0 until it is merged itself, so the
    /// root reports 0.
    /// </summary>
    public ClusterNode(HashSet<ClusterNode<T>> nodosHijo, double dist, string name, int groupId) {
      this.children = nodosHijo;
      nodosHijo.ToList().ForEach(n => { n.distance = dist; });
      this.distance = 0;

      this.name = name;
      this.groupId = groupId;
    }

    public string Name { get => name; set => name = value; }
    public T Value { get => value; }

    public HashSet<ClusterNode<T>> ChildList {
      // Never returns null: on a leaf it replaces null with an empty set, and after that
      // GetAllDescendents no longer treats the node as a leaf and returns no values for it.
      get { if (children == null) children = new HashSet<ClusterNode<T>>(); return children; }
    }

    public int GroupId { get => groupId; set => groupId = value; }
    public double Distance { get => distance; set => distance = value; }

    /// <summary>
    /// Collects leaf values depth-first, one entry per leaf, so equal values from different leaves
    /// are all kept.
    /// </summary>
    public List<T> GetAllDescendents() {
      List<T> descendents = new List<T>();

      if (children == null) {
        descendents.Add(value);
      }
      else {
        foreach (var n in children) {
          descendents.AddRange(n.GetAllDescendents());
        }
      }

      return descendents;
    }

    /// <summary>
    /// Serializes this node's subtree as nested JSON into a memory stream, rewinds the stream and
    /// reads it back as text.
    /// </summary>
    public string ToTreeJSON() {
      System.Runtime.Serialization.Json.DataContractJsonSerializer serial = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONClusterNode<T>));
      System.IO.MemoryStream s = new System.IO.MemoryStream();

      JSONClusterNode<T> node = new JSONClusterNode<T>(this);

      serial.WriteObject(s, node);
      s.Position = 0;
      System.IO.StreamReader reader = new System.IO.StreamReader(s);
      var str = reader.ReadToEnd();
      return str;
    }

    public string ToGraphJSON() {
      System.Runtime.Serialization.Json.DataContractJsonSerializer serial = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONClusterGraph<T>));
      System.IO.MemoryStream s = new System.IO.MemoryStream();

      JSONClusterGraph<T> node = new JSONClusterGraph<T>(this);

      serial.WriteObject(s, node);
      s.Position = 0;
      System.IO.StreamReader reader = new System.IO.StreamReader(s);
      var str = reader.ReadToEnd();
      return str;
    }

    public static string ToJSONDataset(IEnumerable<ClusterNode<T>> clusterObjects) {
      var datasetCol = ToJSONDataSetCollection(clusterObjects);
      return datasetCol.ToJSON();
    }

    /// <summary>
    /// Builds one named dataset per cluster root, each holding both the graph JSON and the tree
    /// JSON.
    /// </summary>
    public static MRGrapherJSON.JSONDataSetCollection ToJSONDataSetCollection(IEnumerable<ClusterNode<T>> clusterObjects) {
      MRGrapherJSON.JSONDataSetCollection datasetCol = new MRGrapherJSON.JSONDataSetCollection();

      foreach (var c in clusterObjects) {
        var jsonDataSet = new MRGrapherJSON.JSONNamedDatasetResults(c.DataSetName);
        jsonDataSet.dataSetDescription = c.dataSetDescription;

        jsonDataSet.Add(MRGrapherJSON.GraphDataSet.Graph, c.ToGraphJSON());
        jsonDataSet.Add(MRGrapherJSON.GraphDataSet.Tree, c.ToTreeJSON());

        datasetCol.Add(jsonDataSet);
      }

      return datasetCol;
    }
  }

  /// <summary>
  /// Nested JSON shape; the Order values put name, distance and groupId before children.
  /// </summary>
  [System.Runtime.Serialization.DataContract]
  public class JSONClusterNode<T> {
    [System.Runtime.Serialization.DataMember(Order = 0)]
    public string name;
    [System.Runtime.Serialization.DataMember(Order = 3)]
    public HashSet<JSONClusterNode<T>> children;
    [System.Runtime.Serialization.DataMember(Order = 1)]
    public double distance;
    [System.Runtime.Serialization.DataMember(Order = 2)]
    public int groupId;

    public JSONClusterNode(ClusterNode<T> node) {
      name = node.Name;
      distance = node.Distance;
      groupId = node.GroupId;

      // ChildList is never null, so this test always passes and every leaf gets an empty children
      // set.
      if (node.ChildList != null) children = new HashSet<JSONClusterNode<T>>(node.ChildList.Select(child => new JSONClusterNode<T>(child)));
    }
  }

  /// <summary>
  /// Flat JSON shape: nodes carry sequential numbers, and each link runs from a parent number to a
  /// child number, weighted by the child's merge distance.
  /// </summary>
  [System.Runtime.Serialization.DataContract]
  public class JSONClusterGraph<H> {
    [System.Runtime.Serialization.DataMember(Order = 0)]
    public List<NodeName> nodes;
    [System.Runtime.Serialization.DataMember(Order = 1)]
    public List<NodeLinks> links;

    int currentNodenum = 0;

    public JSONClusterGraph(ClusterNode<H> rootNode) {
      currentNodenum = 0;
      nodes = new List<NodeName>();
      links = new List<NodeLinks>();

      AddNode(rootNode, -1);
    }

    /// <summary>
    /// Numbers nodes in pre-order, so each number equals the node's position in nodes.
    /// currentNodenum is bumped before each child, while myNodeNum keeps the parent's number across
    /// siblings. Example: for a root with children A (leaves a1, a2) and B, the numbers are root 0,
    /// A 1, a1 2, a2 3, B 4.
    /// </summary>
    private void AddNode(ClusterNode<H> node, int nodeParent) {
      int myNodeNum = currentNodenum;
      nodes.Add(new NodeName(node.Name, node.GroupId, currentNodenum, node.Distance));

      // The root is added with -1 as its parent, so it gets no incoming link.
      if (nodeParent >= 0) {
        links.Add(new NodeLinks(nodeParent, currentNodenum, node.Distance));
      }

      if (node.ChildList != null) {
        foreach (var n in node.ChildList) {
          currentNodenum++;
          AddNode(n, myNodeNum);
        }
      }
    }

    [System.Runtime.Serialization.DataContract]
    public class NodeName {
      [System.Runtime.Serialization.DataMember(Order = 0)]
      public string name;
      [System.Runtime.Serialization.DataMember(Order = 1)]
      public int groupId;
      [System.Runtime.Serialization.DataMember(Order = 2)]
      public int nodeNum;
      [System.Runtime.Serialization.DataMember(Order = 3)]
      public double distance;

      public NodeName(string name, int group, int nodeNum, double distance = 0) {
        this.name = name; this.nodeNum = nodeNum; this.distance = distance;
        this.groupId = group;
      }
    }

    [System.Runtime.Serialization.DataContract]
    public class NodeLinks {
      [System.Runtime.Serialization.DataMember(Order = 0)]
      public int source;
      [System.Runtime.Serialization.DataMember(Order = 1)]
      public int target;
      [System.Runtime.Serialization.DataMember(Order = 2)]
      public double value;

      public NodeLinks(int source, int target, double value) {
        this.source = source; this.target = target; this.value = value;
      }
    }
  }


}
