using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorleNo;

namespace ModestRLib
{
    /// <summary>
    /// Árbol (TreeView) de la taxonomía de una BD de mapas de especies (ModestRDB):
    /// nivel 0 la BD, 1 clases, 2 órdenes, 3 familias, 4 géneros y 5 especies.
    /// Cada nodo lleva en su Tag un NodeTag con su nivel taxonómico, su identificador y si contiene mapas.
    /// </summary>
    public class ArbolModestRMapsDB : TreeView
    {
        public enum ShowTreeMode
        {
            ShowAll,
            ShowOnlyWithMaps,
            ShowOnlyWithoutMaps
        }

        public enum SearchMode
        {
            Begins,
            Contains,
            Ends,
            ExactMatch
        }

        /// <summary>
        /// Datos de cada nodo del árbol
        /// </summary>
        public class NodeTag
        {
            public TaxonomyLevel TaxoLevel;
            public long TaxoId;
            public bool HasMap;

            public NodeTag(TaxonomyLevel taxoLevel, long taxoId, bool hasMap)
            {
                TaxoLevel = taxoLevel;
                TaxoId = taxoId;
                HasMap = hasMap;
            }
        }

        private const int NIVELESPECIE = 5;
        private const int WM_LBUTTONDBLCLK = 0x0203;

        private ModestRDB database = null;
        private MapProperties mapProperties = null;
        private bool cascadaEnCurso = false;
        // nodos por nivel del árbol (0..5) y por identificador taxonómico
        private Dictionary<long, TreeNode>[] nodosPorNivel = null;

        public ArbolModestRMapsDB()
        {
        }

        public ArbolModestRMapsDB(IContainer container) : this()
        {
            if (container != null) container.Add(this);
        }

        [DefaultValue(ShowTreeMode.ShowAll)]
        public ShowTreeMode CurrentShowFilter { get; set; } = ShowTreeMode.ShowAll;

        /// <summary>
        /// Al marcar/desmarcar un nodo se marcan/desmarcan todos sus descendientes
        /// </summary>
        [DefaultValue(false)]
        public bool CascadeChecking { get; set; } = false;

        /// <summary>
        /// Nodo cortado pendiente de pegar (null si no hay)
        /// </summary>
        [Browsable(false)]
        public TreeNode CuttedNode { get; set; } = null;

        /// <summary>
        /// Ignorar el doble click (evita que expanda/contraiga o cambie dos veces la marca del nodo)
        /// </summary>
        [DefaultValue(false)]
        public bool DisableDoubleClick { get; set; } = false;

        [Browsable(false)]
        public bool SelectedNodeIsSpecies
        {
            get { return SelectedNode != null && SelectedNode.Level == NIVELESPECIE; }
        }

        [Browsable(false)]
        public NodeTag SelectedNodeInfo
        {
            get { return GetNodeInfo(SelectedNode); }
        }

        public void SetDatabase(ModestRDB db, MapProperties mapProperties)
        {
            database = db;
            this.mapProperties = mapProperties;
        }

        public NodeTag GetNodeInfo(TreeNode node)
        {
            if (node == null) return null;
            return node.Tag as NodeTag;
        }

        /// <summary>
        /// Carga en el árbol la taxonomía de la BD según el filtro actual (CurrentShowFilter)
        /// </summary>
        public void LoadDatabaseTree()
        {
            if (database == null) throw new Exception("No species maps database assigned to the tree");
            ListaCompletaTablesRelations taxonomia = database.ListaCompleta();

            nodosPorNivel = new Dictionary<long, TreeNode>[NIVELESPECIE + 1];
            for (int i = 0; i <= NIVELESPECIE; i++) nodosPorNivel[i] = new Dictionary<long, TreeNode>();

            TreeNode raiz = new TreeNode(Path.GetFileNameWithoutExtension(database.GetDBFileName()));
            DataRelation[] relaciones = { taxonomia.ClassOrder, taxonomia.OrderFamily, taxonomia.FamilyGenus, taxonomia.GenusSpecies };
            bool raizConMapas = false;
            foreach (DataRow clase in taxonomia.Classes.Rows)
            {
                bool conMapas;
                TreeNode nodo = CreaRama(clase, 1, relaciones, out conMapas);
                if (nodo == null) continue;
                raiz.Nodes.Add(nodo);
                raizConMapas |= conMapas;
            }
            raiz.Tag = new NodeTag(TaxonomyLevel.Class, -1, raizConMapas);
            nodosPorNivel[0][-1] = raiz;

            BeginUpdate();
            try
            {
                Nodes.Clear();
                Nodes.Add(raiz);
                raiz.Expand();
            }
            finally
            {
                EndUpdate();
            }
        }

        private TreeNode CreaRama(DataRow fila, int nivel, DataRelation[] relaciones, out bool conMapas)
        {
            long id = long.Parse(fila["ID"].ToString());
            TreeNode nodo = new TreeNode(fila["Nombre"].ToString());
            conMapas = false;
            if (nivel == NIVELESPECIE)
            {
                conMapas = long.Parse(fila["HasMap"].ToString()) != 0;
                if (CurrentShowFilter == ShowTreeMode.ShowOnlyWithMaps && !conMapas) return null;
                if (CurrentShowFilter == ShowTreeMode.ShowOnlyWithoutMaps && conMapas) return null;
                nodo.ToolTipText = conMapas ? "Species with map" : "Species without map";
            }
            else
            {
                foreach (DataRow hija in fila.GetChildRows(relaciones[nivel - 1]))
                {
                    bool hijaConMapas;
                    TreeNode nodoHijo = CreaRama(hija, nivel + 1, relaciones, out hijaConMapas);
                    if (nodoHijo == null) continue;
                    nodo.Nodes.Add(nodoHijo);
                    conMapas |= hijaConMapas;
                }
                // con filtro, un taxón sin especies que mostrar no se muestra
                if (CurrentShowFilter != ShowTreeMode.ShowAll && nodo.Nodes.Count == 0) return null;
            }
            nodo.Tag = new NodeTag((TaxonomyLevel)(nivel - 1), id, conMapas);
            nodosPorNivel[nivel][id] = nodo;
            return nodo;
        }

        /// <summary>
        /// Busca y selecciona el nodo de un nivel del árbol (0 BD, 1 clase ... 5 especie) con un identificador dado
        /// </summary>
        /// <returns>el nodo, o null si no está en el árbol</returns>
        public TreeNode SeleccionaNodo(long id, int nivel)
        {
            if (nodosPorNivel == null || nivel < 0 || nivel > NIVELESPECIE) return null;
            TreeNode nodo;
            if (nivel == 0) nodo = nodosPorNivel[0].Values.FirstOrDefault();
            else if (!nodosPorNivel[nivel].TryGetValue(id, out nodo)) return null;
            if (nodo == null) return null;
            nodo.EnsureVisible();
            SelectedNode = nodo;
            return nodo;
        }

        /// <summary>
        /// Busca los nodos cuyo nombre cumple el patrón en los niveles indicados
        /// </summary>
        public List<TreeNode> Buscar(string patron, SearchMode modo, bool cualquierNivel, bool nivelOrden, bool nivelFamilia, bool nivelGenero, bool nivelEspecie)
        {
            List<TreeNode> resultado = new List<TreeNode>();
            if (nodosPorNivel == null || string.IsNullOrEmpty(patron)) return resultado;
            bool[] niveles = { false, cualquierNivel, cualquierNivel || nivelOrden, cualquierNivel || nivelFamilia, cualquierNivel || nivelGenero, cualquierNivel || nivelEspecie };
            string p = patron.Trim().ToLowerInvariant();
            for (int nivel = 1; nivel <= NIVELESPECIE; nivel++)
            {
                if (!niveles[nivel]) continue;
                foreach (TreeNode nodo in nodosPorNivel[nivel].Values)
                {
                    string texto = nodo.Text.ToLowerInvariant();
                    bool cumple;
                    switch (modo)
                    {
                        case SearchMode.Contains: cumple = texto.Contains(p); break;
                        case SearchMode.Ends: cumple = texto.EndsWith(p); break;
                        case SearchMode.ExactMatch: cumple = texto == p; break;
                        default: cumple = texto.StartsWith(p); break;
                    }
                    if (cumple) resultado.Add(nodo);
                }
            }
            return resultado;
        }

        private static IEnumerable<TreeNode> NodosEspecie(TreeNode rama)
        {
            if (rama.Level == NIVELESPECIE)
            {
                yield return rama;
                yield break;
            }
            foreach (TreeNode hijo in rama.Nodes)
                foreach (TreeNode especie in NodosEspecie(hijo))
                    yield return especie;
        }

        private IEnumerable<TreeNode> EspeciesMarcadas()
        {
            foreach (TreeNode raiz in Nodes)
                foreach (TreeNode especie in NodosEspecie(raiz))
                    if (especie.Checked) yield return especie;
        }

        /// <summary>
        /// Identificadores de las especies con mapa bajo un nodo
        /// </summary>
        public List<long> GetMapsListFromBranch(TreeNode rama)
        {
            if (rama == null) return new List<long>();
            return NodosEspecie(rama).Select(n => GetNodeInfo(n)).Where(t => t.HasMap).Select(t => t.TaxoId).ToList();
        }

        /// <summary>
        /// Identificadores de las especies con mapa marcadas
        /// </summary>
        public IEnumerable<long> GetSelectedMapsList()
        {
            return EspeciesMarcadas().Select(n => GetNodeInfo(n)).Where(t => t.HasMap).Select(t => t.TaxoId).ToList();
        }

        public long CountSelectedMaps()
        {
            return GetSelectedMapsList().LongCount();
        }

        /// <summary>
        /// Nombres de los nodos marcados más altos del árbol (los que no tienen marcado su nodo padre)
        /// </summary>
        public List<string> GetHigherSelectedNodesList()
        {
            List<string> resultado = new List<string>();
            Stack<TreeNode> pendientes = new Stack<TreeNode>(Nodes.Cast<TreeNode>());
            while (pendientes.Count > 0)
            {
                TreeNode nodo = pendientes.Pop();
                if (nodo.Checked) resultado.Add(nodo.Text);
                else foreach (TreeNode hijo in nodo.Nodes) pendientes.Push(hijo);
            }
            return resultado;
        }

        /// <summary>
        /// Taxonomía completa (nombres e identificadores de cada nivel) de las especies marcadas
        /// </summary>
        public List<Taxonomia> GetSelectedTaxonomyList()
        {
            List<Taxonomia> resultado = new List<Taxonomia>();
            foreach (TreeNode especie in EspeciesMarcadas())
            {
                Taxonomia t = new Taxonomia();
                for (TreeNode nodo = especie; nodo != null && nodo.Level > 0; nodo = nodo.Parent)
                {
                    NodeTag info = GetNodeInfo(nodo);
                    t.SetTaxoName(info.TaxoLevel, nodo.Text);
                    switch (info.TaxoLevel)
                    {
                        case TaxonomyLevel.Class: t.ClaseID = info.TaxoId; break;
                        case TaxonomyLevel.Order: t.OrdenID = info.TaxoId; break;
                        case TaxonomyLevel.Family: t.FamiliaID = info.TaxoId; break;
                        case TaxonomyLevel.Genus: t.GeneroID = info.TaxoId; break;
                        case TaxonomyLevel.Species: t.EspecieID = info.TaxoId; break;
                    }
                }
                resultado.Add(t);
            }
            return resultado;
        }

        protected override void OnAfterCheck(TreeViewEventArgs e)
        {
            // los cambios hechos por la cascada no avisan uno a uno: se avisa una vez por el nodo que marcó el usuario
            if (cascadaEnCurso) return;
            if (CascadeChecking && e.Node != null)
            {
                cascadaEnCurso = true;
                try
                {
                    BeginUpdate();
                    MarcaDescendientes(e.Node, e.Node.Checked);
                }
                finally
                {
                    EndUpdate();
                    cascadaEnCurso = false;
                }
            }
            base.OnAfterCheck(e);
        }

        private static void MarcaDescendientes(TreeNode nodo, bool marcado)
        {
            foreach (TreeNode hijo in nodo.Nodes)
            {
                if (hijo.Checked != marcado) hijo.Checked = marcado;
                MarcaDescendientes(hijo, marcado);
            }
        }

        protected override void OnBeforeCheck(TreeViewCancelEventArgs e)
        {
            if (cascadaEnCurso) return;
            base.OnBeforeCheck(e);
        }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            // el dibujo es el normal del control; la casilla de marcado se dibuja aquí, donde el control la espera
            // al pulsar, porque Mono no la dibuja con OwnerDrawAll
            if (CheckBoxes && DrawMode == TreeViewDrawMode.OwnerDrawAll)
                ControlPaint.DrawCheckBox(e.Graphics, e.Node.Bounds.Left + 5 - Indent, e.Node.Bounds.Top + (e.Node.Bounds.Height - 11) / 2, 11, 11, e.Node.Checked ? ButtonState.Checked : ButtonState.Normal);
            e.DrawDefault = true;
            base.OnDrawNode(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (DisableDoubleClick && m.Msg == WM_LBUTTONDBLCLK) return;
            base.WndProc(ref m);
        }
    }
}
