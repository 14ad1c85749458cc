/*
 * Shows a species database as a checkable taxonomy tree and lets the user pick either one node or
 * a checked set of species maps, with an optional name search beside the tree. Callers normally
 * use the static Select* methods, which configure a new dialog, show it modally and, on OK, read
 * the selection back through the Get* methods. Search results live in m_dttResultadosBuscador and
 * are redrawn into the list view as a flat or grouped list. m_bolOperacionPrivada is shared by the
 * event handlers so that programmatic changes to checkboxes or text do not start another search.
 * The map helpers write their cancel state into Canceled, which the static methods read after each
 * call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Linq;
using ModestRLib;

namespace TorleNo
{
    public partial class FormListadoEspeciesMultiselect : Form
    {
        /// <summary>
        /// SingleSpecies and SingleMap are only used when the tree has no checkboxes; they decide
        /// which selected nodes enable OK, while FreeMode enables it for any node.
        /// </summary>
        public enum SelectionModeOptions { SingleSpecies, SingleMap, FreeMode }
        /// <summary>
        /// Result of SelectMapListFromDB: each map maps to its rastered data, and the value is null
        /// for merged or grouped maps.
        /// </summary>
        public class MapSelectionResult
        {
            /// <summary>
            /// Left null unless the user finishes without cancelling; in grouped mode it holds the
            /// group names, in the same order as the maps.
            /// </summary>
            public List<String> HigherSelectedNodes;            
            public Dictionary <MapMacroOperationList, RasteredMapData> SelectedMaps = new Dictionary<MapMacroOperationList, RasteredMapData>();
            public MapSelectionResult() {}
        }

        /// <summary>
        /// Result of SelectTaxonomyListFromDB; it can also be passed back in as Prefilter to
        /// pre-check nodes the next time.
        /// </summary>
        public class ListSelectionResult
        {
            public List<Taxonomia> HigherSelectedNodes;
            /// <summary>
            /// Species IDs in a set, so a species reached through two checked branches counts once.
            /// </summary>
            public HashSet<long> SelectedSpecies;

            public ListSelectionResult() { }
        }

        /// <summary>
        /// Written through the out argument of every MultiSelectMapshelper call; true means the
        /// user stopped the map loading.
        /// </summary>
        private bool Canceled = false;
        private ModestRDB BDIdentificacion;
        /// <summary>
        /// Tree nodes found by the last search; null after a full reset, and kept when only the
        /// display is rebuilt.
        /// </summary>
        private List<TreeNode> m_dttResultadosBuscador;
        /// <summary>
        /// Initial node ID and level, applied on Load only when the ID is above 0 and the level is
        /// 0 or more.
        /// </summary>
        private long IdSeleccionInicial;
        private int nivelinicial;
        /// <summary>
        /// Taxonomy entries whose deepest known rank should start checked.
        /// </summary>
        private List<Taxonomia> HigherPreSelectedNodes = null;

        /// <summary>
        /// Static, so one answer to the many-maps warning applies to every instance of this dialog
        /// for the rest of the process.
        /// </summary>
        private static bool AlreadyWarningHighLevelRanks = false;

        /// <summary>
        /// When true, OK stays enabled even with no maps checked.
        /// </summary>
        private bool _AllowEmptySelection = false;

        private SelectionModeOptions _selectionMode = SelectionModeOptions.FreeMode;

        /// <summary>
        /// Set around programmatic changes to controls so that their change handlers return without
        /// searching or fixing up the level checkboxes.
        /// </summary>
        private bool m_bolOperacionPrivada = false;

        /// <summary>
        /// Only prepares the tree here; nothing is selected yet, because the initial node is
        /// applied in the Load handler.
        /// </summary>
        public FormListadoEspeciesMultiselect(ModestRDB DB, MapProperties mapProperties, 
            ArbolModestRMapsDB.ShowTreeMode showTreeMode, long IdSeleccionInicial, int nivelinicial)
        {
            // Must run first, since every control used below is created by it.
            InitializeComponent();

            //Inicilización del control que muestra el resultado del buscador TreeView Jerarquico BusquedaResEspecie
            this.BDIdentificacion = DB;
            // OK starts disabled and is turned on by selection, check or AllowEmptySelection.
            buttonOK.Enabled = false;
            m_bolOperacionPrivada = true;
            m_bolOperacionPrivada = false;
            // Kept for the Load handler; the static helpers pass -1, -1, which skips the initial
            // selection.
            this.IdSeleccionInicial = IdSeleccionInicial;
            this.nivelinicial = nivelinicial;
            
            // combo nivel agrupacion por defecto
            cbGroupLevel.SelectedIndex = 0;

            // mostrar especies sin mapas/con mapas
            trvClasificacion.CurrentShowFilter = showTreeMode;
            //desglosa la jerarquia del objeto BDIdentificacion
            trvClasificacion.SetDatabase(DB, mapProperties);

            //carga en el control los datos del arbol taxonomico
            trvClasificacion.LoadDatabaseTree();
        }

        /// <summary>
        /// Looks for speciesID at tree level 5, the species level, and selects it only if found; an
        /// unknown ID leaves the selection as it was.
        /// </summary>
        public void SelectSpecies(long speciesID)
        {
            // Selecting the node raises AfterSelect, which runs SelectNode and updates the OK
            // button.
            TreeNode foundSpeciesNode = SeleccionaNodo(speciesID, 5);
            // si se pudo selecccionar el nodo, seleccionarlo/mostrarlo en el árbol
            if (foundSpeciesNode != null)
                trvClasificacion.SelectedNode = foundSpeciesNode;
        }

        /// <summary>
        /// Only stores the list; the nodes are checked by PreselectedNodes.
        /// </summary>
        public void SetPreSelectNodes(List<Taxonomia> HigherSelectedNodes)
        {
            HigherPreSelectedNodes = HigherSelectedNodes;            
        }

        /// <summary>
        /// Shows or hides the "Selected species" label that AfterCheck keeps up to date.
        /// </summary>
        public bool ShowSelectedSpeciesCounter
        {
            get { return labelSelectedSpecies.Visible; }
            set { labelSelectedSpecies.Visible = value; }
        }

        public SelectionModeOptions SelectionMode
        {
            get { return _selectionMode; }
            set { _selectionMode = value; }
        }

        /// <summary>
        /// Checks and collapses, for each stored entry, the node of its deepest rank that has an ID
        /// of 0 or more. Level counts the ranks found, starting at 0 (the tree's root level; class
        /// is level 1, species level 5), and ID keeps the last one.
        /// Example: class 3, order 12, family 40, genus -1, species -1 gives Level 3 and ID 40.
        /// </summary>
        private void PreselectedNodes()
        { 
            if (HigherPreSelectedNodes == null)
                return;
            foreach (Taxonomia tx in HigherPreSelectedNodes)
            {                
                // Reset for every entry so the rank count of one entry does not carry into the
                // next.
                int Level = 0;
                long ID = 0;
                // estos no deberían ser nunca así, pero por si, para no optimizar
                if (tx.ClaseID < 0)
                    continue;
                if (tx.ClaseID >= 0)
                { Level++; ID = tx.ClaseID; }
                if (tx.OrdenID >= 0)
                { Level++; ID = tx.OrdenID; }
                if (tx.FamiliaID >= 0)
                { Level++; ID = tx.FamiliaID; }
                if (tx.GeneroID >= 0)
                { Level++; ID = tx.GeneroID; }
                if (tx.EspecieID >= 0)
                { Level++; ID = tx.EspecieID; }
                TreeNode preSelectedNode = SeleccionaNodo(ID, Level);
                if (preSelectedNode == null)
                    continue;
                preSelectedNode.Checked = true;
                preSelectedNode.Collapse();
            }
        }


        /// <summary>
        /// Visibility of the box with the individual, merged and grouped radio buttons.
        /// </summary>
        public bool ShowAddModeOptions
        {
            get { return gbAddModeOptions.Visible;}
            set { gbAddModeOptions.Visible = value; }
        }

        /// <summary>
        /// Setting it true also enables OK at once; setting it false leaves OK as it is until the
        /// next check or selection.
        /// </summary>
        public bool AllowEmptySelection
        {
            get { return _AllowEmptySelection; }
            set { _AllowEmptySelection = value;
            if (_AllowEmptySelection) buttonOK.Enabled = true;
            }
        }

        /// <summary>
        /// Inverted view of the static warning flag: true means the warning can still be shown.
        /// </summary>
        public bool WarningManySpeciesSelected
        {
            get { return !AlreadyWarningHighLevelRanks; }
            set { AlreadyWarningHighLevelRanks = !value; }
        }

        /// <summary>
        /// Reads the add mode from the three radio buttons; when neither Individual nor Grouped is
        /// checked the result is Merged.
        /// </summary>
        public AddModeOptions SelectedAddMode
        {
            get
            {
                if (rbAddAsIndividual.Checked) return AddModeOptions.AsIndividual;
                else if (rbAddGroupped.Checked) return AddModeOptions.Groupped;
                else return AddModeOptions.Merged;
            }
            // Checking one radio button unchecks the others in its group, so only the matching
            // case needs to be set.
            set
            {
                switch (value)
                {
                    case AddModeOptions.AsIndividual:
                        rbAddAsIndividual.Checked = true;
                        break;
                    case AddModeOptions.Groupped:
                        rbAddGroupped.Checked = true;
                        break;
                    case AddModeOptions.Merged:
                        rbAddMerged.Checked = true;
                        break;
                }
            }
        }


        /// <summary>
        /// Search is on when the right panel of the classification splitter is shown; image 0 of
        /// the list marks it hidden and image 1 shown.
        /// </summary>
        public bool ActivarBusqueda
        {
            get { return !splitcontainerClasificacion.Panel2Collapsed; }
            set
            {
                splitcontainerClasificacion.Panel2Collapsed = !value;
                if (splitcontainerClasificacion.Panel2Collapsed) { buttonActivarBusqueda.ImageIndex = 0; }
                else { buttonActivarBusqueda.ImageIndex = 1; }
            }
        }

        /// <summary>
        /// Runs a search from the current text and options and shows it. The old results are always
        /// cleared first, so an empty search box leaves an empty list with no summary.
        /// </summary>
        private void BuscarElementos()
        {
            InicializaPresentacionResultadoBusqueda(true);

            //No está limpio si no tiene nada que buscar
            if (textboxBusqueda.Text.Length == 0) return;

            //Prepara el patrón a buscar
            string strPatronBusqueda = textboxBusqueda.Text;
            // Begins is the default and matches the "initial" radio button, which needs no branch
            // of its own.
            ArbolModestRMapsDB.SearchMode enumTipoPatron = ArbolModestRMapsDB.SearchMode.Begins;
            if (radiobuttonPatronIntermedio.Checked)
            {
                enumTipoPatron = ArbolModestRMapsDB.SearchMode.Contains;
            }
            else if (radiobuttonPatronFinal.Checked)
            {
                enumTipoPatron = ArbolModestRMapsDB.SearchMode.Ends;
            }
            else if (radiobuttonPatronExact.Checked)
            {
                enumTipoPatron = ArbolModestRMapsDB.SearchMode.ExactMatch;
            }

            // hacer la búsqueda y guardar la solución en la propiedad privada
            m_dttResultadosBuscador = trvClasificacion.Buscar(strPatronBusqueda, enumTipoPatron,
                checkboxCualquierNivel.Checked, checkboxIncluirNivelOrden.Checked,
                checkboxIncluirNivelFamilia.Checked, checkboxIncluirNivelGenero.Checked,
                checkboxIncluirNivelEspecie.Checked);

            // Class-level nodes are dropped, so only order, family, genus and species can appear
            // in the results.
            m_dttResultadosBuscador.RemoveAll(n => trvClasificacion.GetNodeInfo(n).TaxoLevel == TaxonomyLevel.Class);
            //Presenta la solución
            PresentaResultadoBusqueda();
        }

        /// <summary>
        /// Empties the list view and summary and hides the reset button. With true it also drops
        /// the stored results; with false they are kept so they can be drawn again.
        /// </summary>
        private void InicializaPresentacionResultadoBusqueda(bool bolInicializarDatos)
        {
            //control del resultado
            listviewResultadoBusqueda.Groups.Clear();
            listviewResultadoBusqueda.Items.Clear();
            listviewResultadoBusqueda.HeaderStyle = ColumnHeaderStyle.None;

            //control del resumen del resultado
            labelResumenResultados.Text = string.Empty;

            //control del botón de reset
            buttonAnularBusqueda.Visible = false;

            //Información del resultado
            if (bolInicializarDatos) { m_dttResultadosBuscador = null; }
        }

        /// <summary>
        /// Redraws the stored results in the style chosen by checkboxAgruparClases, which starts
        /// checked, so grouped is the default.
        /// </summary>
        private void PresentaResultadoBusqueda()
        {
            //Iniciliza los controles que presentan el resultado
            InicializaPresentacionResultadoBusqueda(false);

            //Presenta los resultados
            if (checkboxAgruparClases.Checked) { PresentaResultadoBusquedaFormatoAgrupado(); }
            else { PresentaResultadoBusquedaFormatoLista(); }

            //Presenta el resumen del resultado
            labelResumenResultados.Text = "Results: " + listviewResultadoBusqueda.Items.Count.ToString() + " elements found";
            // The reset button only appears when there is at least one result.
            buttonAnularBusqueda.Visible = (listviewResultadoBusqueda.Items.Count > 0);
        }

        /// <summary>
        /// Two-column list, sorted by node text: the rank caption, then the node name.
        /// </summary>
        private void PresentaResultadoBusquedaFormatoLista()
        {
            //Configura los controles
            listviewResultadoBusqueda.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listviewResultadoBusqueda.Columns.Clear();
            // Columns are added again on every redraw, since the grouped view leaves only the node
            // column.
            listviewResultadoBusqueda.Columns.Add(this.columnheaderNivel);
            listviewResultadoBusqueda.Columns.Add(this.columnheaderNodo);

            //Nada que presentar!. Sale en silencio.
            if (m_dttResultadosBuscador == null || m_dttResultadosBuscador.Count == 0) { return; }

            //Presenta el resultado del control en formato lista
            listviewResultadoBusqueda.SuspendLayout();
            listviewResultadoBusqueda.BeginUpdate();
            foreach (TreeNode tvNode in m_dttResultadosBuscador.OrderBy(n => n.Text))
            {
                ArbolModestRMapsDB.NodeTag oTallosTagInfo = trvClasificacion.GetNodeInfo(tvNode);
                // The first column is filled below with the caption of the matching level
                // checkbox, so it reads the same as the search options.
                ListViewItem listviewitem = new ListViewItem(new string[] { string.Empty, tvNode.Text });
                listviewitem.Tag = tvNode;
                if (oTallosTagInfo.TaxoLevel == TaxonomyLevel.Order)
                {
                    listviewitem.SubItems[0].Text = this.checkboxIncluirNivelOrden.Text;
                }
                else if (oTallosTagInfo.TaxoLevel == TaxonomyLevel.Family)
                {
                    
                    listviewitem.SubItems[0].Text = this.checkboxIncluirNivelFamilia.Text; 
                }
                else if (oTallosTagInfo.TaxoLevel == TaxonomyLevel.Genus)
                {
                    listviewitem.SubItems[0].Text = this.checkboxIncluirNivelGenero.Text; 
                }
                else if (oTallosTagInfo.TaxoLevel == TaxonomyLevel.Species)
                {
                    listviewitem.SubItems[0].Text = this.checkboxIncluirNivelEspecie.Text; 
                }

                // Image 2 of imagelistEspecies is used for every result, whatever its rank.
                listviewitem.ImageIndex = 2;
                listviewResultadoBusqueda.Items.Add(listviewitem);
                listviewResultadoBusqueda.ResumeLayout();
                listviewResultadoBusqueda.EndUpdate();
            }
        }

        /// <summary>
        /// Single-column list with one group each for order, family, genus and species. Results are
        /// sorted by text before grouping, so each group stays in alphabetical order.
        /// </summary>
        private void PresentaResultadoBusquedaFormatoAgrupado()
        {
            //Configura los controles
            listviewResultadoBusqueda.HeaderStyle = ColumnHeaderStyle.None;
            listviewResultadoBusqueda.Columns.Clear();
            listviewResultadoBusqueda.Columns.Add(this.columnheaderNodo);

            //Nada que presentar!. Sale en silencio.
            if (this.m_dttResultadosBuscador == null || this.m_dttResultadosBuscador.Count == 0) { return; }

            //Niveles taxonómicos a presentar            
            ListViewGroup[] oGruposTaxonomicosSalida = new ListViewGroup[] { new ListViewGroup(this.checkboxIncluirNivelOrden.Text, HorizontalAlignment.Left), 
                                                                             new ListViewGroup(this.checkboxIncluirNivelFamilia.Text, HorizontalAlignment.Left), 
                                                                             new ListViewGroup(this.checkboxIncluirNivelGenero.Text, HorizontalAlignment.Left), 
                                                                             new ListViewGroup(this.checkboxIncluirNivelEspecie.Text, HorizontalAlignment.Left)};
            //Presenta el resultado del control en formato agrupado
            listviewResultadoBusqueda.SuspendLayout();
            listviewResultadoBusqueda.BeginUpdate();
            // Items are kept in a buffer and added in one AddRange call after the loop.
            List<ListViewItem> oListViewItemsBuffer = new List<ListViewItem>();
            foreach (TreeNode tvNode in this.m_dttResultadosBuscador.OrderBy(n => n.Text))
            {
                ArbolModestRMapsDB.NodeTag oTallosTagInfo = this.trvClasificacion.GetNodeInfo(tvNode);
                ListViewItem listviewitem = new ListViewItem(tvNode.Text);
                listviewitem.Tag = tvNode;
                listviewitem.ImageIndex = 2;
                // A rank outside these four gets no group but is still added to the list.
                switch (oTallosTagInfo.TaxoLevel)
                {
                    case TaxonomyLevel.Order:
                        oGruposTaxonomicosSalida[0].Items.Add(listviewitem);
                        break;

                    case TaxonomyLevel.Family:
                        oGruposTaxonomicosSalida[1].Items.Add(listviewitem);
                        break;

                    case TaxonomyLevel.Genus:
                        oGruposTaxonomicosSalida[2].Items.Add(listviewitem);
                        break;

                    case TaxonomyLevel.Species:
                        oGruposTaxonomicosSalida[3].Items.Add(listviewitem);
                        break;
                }
                oListViewItemsBuffer.Add(listviewitem);
            }
            this.listviewResultadoBusqueda.Items.AddRange(oListViewItemsBuffer.ToArray());
            // Groups are attached in the fixed order order, family, genus, species, and empty
            // groups are left out so no empty headers appear.
            foreach (ListViewGroup oOrdenadoListViewGroup in oGruposTaxonomicosSalida)
            {
                if (oOrdenadoListViewGroup.Items.Count > 0)
                {
                    this.listviewResultadoBusqueda.Groups.Add(oOrdenadoListViewGroup);
                }
            }
            listviewResultadoBusqueda.ResumeLayout();
            listviewResultadoBusqueda.EndUpdate();
        }

        /// <summary>
        /// Passes to the tree control's own lookup, which may return null when no node matches.
        /// </summary>
        public TreeNode SeleccionaNodo(long intIDNodo, int intNivel)
        {
            TreeNode foundNode = this.trvClasificacion.SeleccionaNodo(intIDNodo, intNivel);

            return foundNode;
        }           

        #region Eventos de la ventana
        /// <summary>
        /// Hides the search panel and the right pane of the outer splitter, and selects the initial
        /// node when one was given.
        /// </summary>
        private void frmListadoDeEspecies_Load(object sender, System.EventArgs e)
        {
            //Oculta inicialmente la parte de búsqueda
            this.ActivarBusqueda = false;

            //Selecciona el nodo inicial
            if (this.IdSeleccionInicial > 0 && this.nivelinicial >= 0)
            {
                // Errors in this first selection are ignored so the dialog still opens.
                try { this.SeleccionaNodo(this.IdSeleccionInicial, this.nivelinicial); }
                catch { }
            }
            // nodes passed in through SetPreSelectNodes (e.g. the Prefilter of SelectTaxonomyListFromDB)
            PreselectedNodes();

            splitcontainerEspecies.Panel2Collapsed = true;
        }
        #endregion

        #region Eventos y métodos del árbol con los datos/búsqueda
        //Eventos del checkbox que activa/desactiva la marca de solo mostrar taxones con mapa
        private void checkBoxShowOnlyMaps_CheckedChanged(object sender, EventArgs e)
        {
            // Ignored while the form changes controls itself.
            if (this.m_bolOperacionPrivada) return;

            if (trvClasificacion.SelectedNode != null)
            {
                // A selected species node, level 5, is replaced by its parent. For any other level
                // only the OK state is updated again.
                if (trvClasificacion.SelectedNode.Level == 5)
                    trvClasificacion.SelectedNode = trvClasificacion.SelectedNode.Parent;
                else
                    SelectNode(trvClasificacion.SelectedNode, 0);
            }

            // Search results are refreshed only while the search panel is visible.
            if (ActivarBusqueda) BuscarElementos();
        }
        #endregion

        #region Eventos de los botones de acción
        private void btnCerrar_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
        
        /// <summary>
        /// Opens the link data in the system's default handler, but only when its text begins with
        /// "http".
        /// </summary>
        private void Enlace_Clicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (e.Link.LinkData.ToString().StartsWith("http"))
            {
                // Without a desktop URL opener (e.g. xdg-open on Linux) Process.Start throws.
                try { System.Diagnostics.Process.Start(e.Link.LinkData.ToString()); }
                catch (Exception ex) { MessageBoxWF.Show(this, "Cannot open " + e.Link.LinkData + ": " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
        #endregion

        /// <summary>
        /// Every tree selection goes through SelectNode to decide whether OK can be pressed.
        /// </summary>
        private void trvClasificacion_AfterSelect(object sender, TreeViewEventArgs e)
        {
            SelectNode(e.Node, 0);            
        }

        /// <summary>
        /// Only acts when the tree has no checkboxes; in checkbox mode AfterCheck controls OK.
        /// </summary>
        private void SelectNode(TreeNode Node, int Level = 0)          
        {
            // si el arbol contiene checkboxes, es que se seleccionan varias especies/taxones
            // y el comportamiento es distinto (seleccionar el OK está en los checkboxes)
            if (!trvClasificacion.CheckBoxes)
            {                
                // OK is disabled first, so any case that does not match leaves it off.
                buttonOK.Enabled = false;
                switch (_selectionMode)
                {
                    case SelectionModeOptions.FreeMode:
                        buttonOK.Enabled = true;
                        break;
                    case SelectionModeOptions.SingleMap:
                        // solo si se selecciona especie con mapa, se habilita el botón OK
                        if (trvClasificacion.SelectedNodeIsSpecies && trvClasificacion.SelectedNodeInfo.HasMap)
                        {
                            buttonOK.Enabled = true;
                        }
                        break;
                    case SelectionModeOptions.SingleSpecies:
                        // botón OK se habilita con cazquier especie
                        if (trvClasificacion.SelectedNodeIsSpecies)
                        {
                            buttonOK.Enabled = true;
                        }
                        break;
                }
            }
        }

        #region Control que gestiona el comportamiento del buscador

        #region Eventos y métodos del control que gestiona el comportamiento del buscador
        //Eventos de botones y radiobuttons
        private void buttonActivarBusqueda_Click(object sender, EventArgs e) { this.ActivarBusqueda = !this.ActivarBusqueda; }
        #endregion

        #region Eventos y métodos del pager de las pestañas de búsqueda
        //Eventos de las pestañas
        private void textboxBusqueda_TextChanged(object sender, EventArgs e)
        {
            // Typing searches at once only in incremental mode, and not while the form is clearing
            // the box itself.
            if (!m_bolOperacionPrivada && checkboxBusquedaIncremental.Checked) { this.BuscarElementos(); }
        }

        private void buttonIniciarBusqueda_Click(object sender, EventArgs e) { this.BuscarElementos(); }

        /// <summary>
        /// CheckedChanged fires on the button being cleared and on the one being set; the Checked
        /// test means one search per switch.
        /// </summary>
        private void radiobuttonPatronInicial_CheckedChanged(object sender, EventArgs e)
        {
            if (radiobuttonPatronInicial.Checked && checkboxBusquedaIncremental.Checked) { this.BuscarElementos(); }
        }

        private void radiobuttonPatronIntermedio_CheckedChanged(object sender, EventArgs e)
        {
            if (radiobuttonPatronIntermedio.Checked && checkboxBusquedaIncremental.Checked) { this.BuscarElementos(); }
        }

        private void radiobuttonPatronFinal_CheckedChanged(object sender, EventArgs e)
        {
            if (radiobuttonPatronFinal.Checked && checkboxBusquedaIncremental.Checked) { this.BuscarElementos(); }
        }
        #endregion

        #region Eventos y métodos del control que contiene el resultado del buscador
        //El usuario ha hecho clik sobre un resultado del buscador
        private void listviewResultadoBusqueda_SelectedIndexChanged(object sender, EventArgs e)
        {
            // MultiSelect is off, so the count is 0 or 1; 0 happens when the selection is cleared
            // and is skipped.
            if (listviewResultadoBusqueda.SelectedItems.Count == 1)
            {
                //Trata de seleccionar el elemento
                TreeNode oSelectedResultNoeImagenTaxo008 = (TreeNode)listviewResultadoBusqueda.SelectedItems[0].Tag;
                //Hace visible al nodo
                oSelectedResultNoeImagenTaxo008.EnsureVisible();
                //Selecciona el nodo
                trvClasificacion.SelectedNode = oSelectedResultNoeImagenTaxo008;
            }
        }
        #endregion

        #region Eventos y métodos que habilitan/deshabiltan el control checboxIncluirNivelOrden
        /// <summary>
        /// Keeps "any level" and the four rank checkboxes exclusive of each other. Turning it on
        /// clears them all; turning it off checks Order so that at least one rank is left.
        /// </summary>
        private void checkboxCualquierNivel_CheckedChanged(object sender, EventArgs e)
        {
            if (m_bolOperacionPrivada) return;

            if (this.checkboxCualquierNivel.Checked)
            {
                //Operacion privada que no dispara nuevas búsquedas
                this.m_bolOperacionPrivada = true;
                checkboxIncluirNivelOrden.Checked = false;
                checkboxIncluirNivelFamilia.Checked = false;
                checkboxIncluirNivelGenero.Checked = false;
                checkboxIncluirNivelEspecie.Checked = false;
                this.m_bolOperacionPrivada = false;
            }
            else
            {
                //Operacion privada que no dispara nuevas búsquedas
                this.m_bolOperacionPrivada = true;
                checkboxIncluirNivelOrden.Checked = true;
                this.m_bolOperacionPrivada = false;
            }

            if (checkboxBusquedaIncremental.Checked) { this.BuscarElementos(); }
        }

        /// <summary>
        /// Shared handler for the four rank checkboxes. With none of them checked it checks "any
        /// level", and with any checked it clears it, then searches again in incremental mode.
        /// </summary>
        private void IncluirNivel()
        {
            if (m_bolOperacionPrivada) return;

            if (!m_bolOperacionPrivada && !checkboxIncluirNivelOrden.Checked && !checkboxIncluirNivelFamilia.Checked
                && !checkboxIncluirNivelGenero.Checked && !checkboxIncluirNivelEspecie.Checked)
            {
                //Operacion privada que no dispara nuevas búsquedas

                this.m_bolOperacionPrivada = true;
                // The guard keeps checkboxCualquierNivel_CheckedChanged from changing the rank
                // boxes back.
                checkboxCualquierNivel.Checked = true;
                this.m_bolOperacionPrivada = false;
            }
            else
            {
                //Operacion privada que no dispara nuevas búsquedas
                this.m_bolOperacionPrivada = true;
                checkboxCualquierNivel.Checked = false;
                this.m_bolOperacionPrivada = false;
            }

            if (checkboxBusquedaIncremental.Checked) { this.BuscarElementos(); }
        }

        private void checkboxIncluirNivelOrden_CheckedChanged(object sender, EventArgs e)
        {
            IncluirNivel();
        }

        private void checkboxIncluirNivelFamilia_CheckedChanged(object sender, EventArgs e)
        {
            IncluirNivel();
        }

        private void checkboxIncluirNivelGenero_CheckedChanged(object sender, EventArgs e)
        {
            IncluirNivel();
        }
        private void checkboxIncluirNivelEspecie_CheckedChanged(object sender, EventArgs e)
        {
            IncluirNivel();
        }

        //Eventos del botón de resetar o anular la búsqueda
        #endregion

        private void checkboxBusquedaIncremental_CheckedChanged(object sender, EventArgs e)
        {
            // The start button is only needed when searches are not run on every change, and
            // turning incremental on runs one at once.
            if (checkboxBusquedaIncremental.Checked) { this.buttonIniciarBusqueda.Visible = false; this.BuscarElementos(); }
            else { this.buttonIniciarBusqueda.Visible = true; }
        }

        /// <summary>
        /// Switches between grouped and flat display of the stored results, without running a new
        /// search.
        /// </summary>
        private void checkboxAgruparClases_CheckedChanged(object sender, EventArgs e)
        {
            //Si hay resultados, los actualiza
            if (this.listviewResultadoBusqueda.Items.Count > 0) { this.PresentaResultadoBusqueda(); }
        }

        /// <summary>
        /// Clears the search text and all stored results.
        /// </summary>
        private void buttonAnularBusqueda_Click(object sender, EventArgs e)
        {
            //Operacion privada que no dispara nuevas búsquedas
            this.m_bolOperacionPrivada = true;
            this.textboxBusqueda.Text = string.Empty;
            this.m_bolOperacionPrivada = false;

            //La inicializa por completo
            this.InicializaPresentacionResultadoBusqueda(true);
        }
        #endregion

        /// <summary>
        /// Moving the outer splitter moves the inner one 1 pixel to force a repaint. Each move
        /// makes it smaller by 1, for example 200 then 199, and a distance of 0 is left alone.
        /// </summary>
        private void splitcontainerEspecies_SplitterMoved(object sender, SplitterEventArgs e)
        {
            //Fuerza el refresco del control
            if (this.splitcontainerClasificacion.SplitterDistance > 0) { this.splitcontainerClasificacion.SplitterDistance -= 1; }
        }

        /// <summary>
        /// The designer gives this button DialogResult Cancel, so this handler is what makes the
        /// dialog return OK.
        /// </summary>
        /// <summary>
        /// Node info of the tree's selected node when OK was pressed: under Mono closing the
        /// dialog destroys the tree's handle and clears its SelectedNode.
        /// </summary>
        private ArbolModestRMapsDB.NodeTag selectedNodeInfoOnAccept = null;

        private void buttonOK_Click(object sender, EventArgs e)
        {
            selectedNodeInfoOnAccept = trvClasificacion.SelectedNodeInfo;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Tells whether the branch under a node has any map, asking the database by tree level: 0
        /// database, 1 class, 2 order, 3 family, 4 genus, and for 5 the species node's own HasMap.
        /// No node info, or any other level, gives false.
        /// </summary>
        bool BranchContainsMaps(TreeNode aNode)
        {
            ArbolModestRMapsDB.NodeTag info = trvClasificacion.GetNodeInfo(aNode);
            if (info == null) return false;
            switch (aNode.Level)
            {
                case 0:
                    if (this.BDIdentificacion.BDContainsMaps()) return true;
                    break;
                case 1:
                    if (this.BDIdentificacion.ClassContainsMaps(info.TaxoId)) return true;
                    break;
                case 2:
                    if (this.BDIdentificacion.OrderContainsMaps(info.TaxoId)) return true;
                    break;
                case 3:
                    if (this.BDIdentificacion.FamilyContainsMaps(info.TaxoId)) return true;
                    break;
                case 4:
                    if (this.BDIdentificacion.GenusContainsMaps(info.TaxoId)) return true;
                    break;
                case 5:
                    if (info.HasMap) return true;
                    break;
            }
            return false;
        }


        /// <summary>
        /// Runs after every check change, including cascaded ones, and updates the counter from the
        /// tree's count of selected maps.
        /// </summary>
        private void trvClasificacion_AfterCheck(object sender, TreeViewEventArgs e)
        {
            long mapnums = trvClasificacion.CountSelectedMaps();
            labelSelectedSpecies.Text = "Selected species: " + mapnums.ToString();

            if (trvClasificacion.CheckBoxes)
            {
                // In checkbox mode OK needs at least one map checked, unless an empty selection is
                // allowed.
                buttonOK.Enabled = (mapnums > 0) || _AllowEmptySelection;
            }
        }

        /// <summary>
        /// Before a user checks a node at tree level 0 to 3, counts the maps in its branch and asks
        /// for confirmation when there are more than 50; cancelling the prompt leaves the node
        /// unchecked.
        /// </summary>
        private void trvClasificacion_BeforeCheck(object sender, TreeViewCancelEventArgs e)
        {
            // si no es una selección del usuario, ignorar
            if (m_bolOperacionPrivada || e.Action == TreeViewAction.Unknown) return;            
            // no danco
            if (e.Node == null) return;            

            // si el nodo está desmarcado, verificar número de mapas que contiene el taxón para advertir al usuario
            if (e.Node.Checked) return; // si no es a marcar, es a desmarcar; no pasa nada, seguid

            // Levels 4 and 5 are genus and species, which are not counted.
            if (e.Node.Level > 3) return;

            // Ahora sí, a contar
            List<long> resultado = trvClasificacion.GetMapsListFromBranch(e.Node);
            if (resultado != null && resultado.Count > 50)
            {
                if (!AlreadyWarningHighLevelRanks)
                {
                    // The flag is set before the prompt and passed by reference, so afterwards it
                    // holds whatever the prompt leaves in it. While it is true no instance warns
                    // again.
                    AlreadyWarningHighLevelRanks = true;
                    if (MessageBoxDontShowAgain.Show("Warning",
                        "You have selected a taxonomic rank which contains "+resultado.Count.ToString()+ " species maps. This operation can require a long time. Continue anyway?",
                        true, this, ref AlreadyWarningHighLevelRanks) != DialogResult.OK)
                    {
                        e.Cancel = true;
                    }
                }
            }
        }        

        /// <summary>
        /// Maps the group-level combo index to a rank: 0 Class, 1 Order, 2 Family, 3 Genus. Any
        /// other index, including -1 for no selection, gives Species.
        /// </summary>
        private TaxonomyLevel GetGroupLevel()
        {
            switch (cbGroupLevel.SelectedIndex)
            {
                case 0: return TaxonomyLevel.Class;
                case 1: return TaxonomyLevel.Order;
                case 2: return TaxonomyLevel.Family;
                case 3: return TaxonomyLevel.Genus;
                default: return TaxonomyLevel.Species;
            }
        }

        /// <summary>
        /// Reads the taxonomy for the selected node's TaxoId, so a node must be selected when this
        /// is called.
        /// </summary>
        public Taxonomia GetSingleSelectedMap()
        {
            long o = (selectedNodeInfoOnAccept ?? trvClasificacion.SelectedNodeInfo).TaxoId;
            Taxonomia tx = BDIdentificacion.GetTaxonomyOfSpecies(o, false);
            return tx;
        }

        /// <summary>
        /// Builds the map operations from the species map of the selected node and the database
        /// file name.
        /// </summary>
        public MapMacroOperationList SelectedMap(MapProperties mapProperties)
        {
            long o = (selectedNodeInfoOnAccept ?? trvClasificacion.SelectedNodeInfo).TaxoId;            
            MapMacroOperationList result = new MapMacroOperationList();
            MapaEspecies m = BDIdentificacion.GetSpeciesMap(o);

            return m.GetMapMacroFile(mapProperties, BDIdentificacion.GetDBFileName());
        }
        public List<string> GetHigherSelectedNodesList()
        {
            return trvClasificacion.GetHigherSelectedNodesList();
        }
        /// <summary>
        /// The tree's list goes into a set, so a species ID appears once even if it is listed
        /// twice.
        /// </summary>
        public HashSet<long> GetSelectedMapList()
        {
            return new HashSet<long>(trvClasificacion.GetSelectedMapsList());
        }

        public List<Taxonomia> GetSelectedTaxonomyList()
        {
            return trvClasificacion.GetSelectedTaxonomyList();
        }





        /// <summary>
        /// Single-species selection, with OK enabled for any species node.
        /// </summary>
        public static Taxonomia SelectSingleSpeciesFromDB(System.Windows.Forms.Form owner, ModestRDB taxoDb, 
            ArbolModestRMapsDB.ShowTreeMode showTreeMode, MapProperties mapProperties, long defaultSelection = -1)
        {
            return SelectSingleItemFromDB(owner, taxoDb, mapProperties, showTreeMode, SelectionModeOptions.SingleSpecies, defaultSelection);
        }

        /// <summary>
        /// Single-map selection, with OK enabled only for species nodes that have a map.
        /// </summary>
        public static Taxonomia SelectSingleMapFromDB(System.Windows.Forms.Form owner, ModestRDB taxoDb, 
            MapProperties mapProperties, ArbolModestRMapsDB.ShowTreeMode showTreeMode, long defaultSelection = -1)
        {
            return SelectSingleItemFromDB(owner, taxoDb, mapProperties, showTreeMode, SelectionModeOptions.SingleMap, defaultSelection);
        }

        /// <summary>
        /// Opens the dialog as a plain tree with no checkboxes, counter or add-mode options, and
        /// returns the selected species' taxonomy on OK. Cancel, a null database or any exception
        /// gives null; an exception also shows an error message.
        /// </summary>
        public static Taxonomia SelectSingleItemFromDB(System.Windows.Forms.Form owner, ModestRDB taxoDb, 
            MapProperties mapProperties, ArbolModestRMapsDB.ShowTreeMode showTreeMode, SelectionModeOptions selectionmode, long defaultSelection = -1)
        {
            try
            {
                if (taxoDb != null)
                {
                    long id_nodo_inicial = -1;
                    int id_nivel_inicial = -1;

                    FormListadoEspeciesMultiselect Fmltple = new FormListadoEspeciesMultiselect(taxoDb, mapProperties, showTreeMode, id_nodo_inicial, id_nivel_inicial);
                    Fmltple.SelectionMode = selectionmode;
                    Fmltple.ShowSelectedSpeciesCounter = false;
                    Fmltple.gbAddModeOptions.Visible = false;
                    // Without checkboxes, SelectNode and the selection mode decide whether OK is
                    // enabled.
                    Fmltple.trvClasificacion.CheckBoxes = false;
                    Fmltple.Text = "Select species from " + System.IO.Path.GetFileName(taxoDb.GetDBFileName());

                    // A negative default leaves the tree with no selection.
                    if (defaultSelection >= 0)
                        Fmltple.SelectSpecies(defaultSelection);


                    if (DialogControlerWF.ShowDialogWF(Fmltple, owner) == System.Windows.Forms.DialogResult.OK)
                    {
                        return Fmltple.GetSingleSelectedMap();
                        
                    }
                    Fmltple.Dispose();
                    return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(owner, "Taxonomy database missing or cannot be read. Verify database paths in Options/Preferences menu." +
               "Error reported: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Opens the multi-select tree and, on OK, loads the checked maps in the chosen add mode. A
        /// missing database file, a null database, cancelling the dialog or an exception gives
        /// null; the file and exception cases also show a message.
        /// </summary>
        public static MapSelectionResult SelectMapListFromDB(System.Windows.Forms.Form owner, MapProperties worldMapProperties,
            ArbolModestRMapsDB.ShowTreeMode ShowTreeMode, bool ShowAddModeOptions, bool LoadRasteredMaps, 
            AddModeOptions defaultAddMode = AddModeOptions.AsIndividual)
        {

            try
            {
                if (!System.IO.File.Exists(worldMapProperties.TaxoDBFile))
                {
                    MessageBoxWF.Show(owner, "Database file not found. Select a database file in Options/Preferences", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);                                                                                                                                                           
                    return null;
                }                
                // The database is opened only after the file is known to exist.
                ModestRDB taxoDb = ModestRDB.GetModestRDB(owner, worldMapProperties.TaxoDBFile, worldMapProperties, true);
                if (taxoDb != null)
                {
                    long id_nodo_inicial = -1;
                    int id_nivel_inicial = -1;

                    FormListadoEspeciesMultiselect Fmltple = new FormListadoEspeciesMultiselect(taxoDb, worldMapProperties, ShowTreeMode, id_nodo_inicial, id_nivel_inicial);
                    Fmltple.Text = "Select species from " + System.IO.Path.GetFileName(taxoDb.GetDBFileName());
                    Fmltple.ShowAddModeOptions = ShowAddModeOptions;
                    Fmltple.SelectedAddMode = defaultAddMode;
                    if (DialogControlerWF.ShowDialogWF(Fmltple, owner) == DialogResult.OK)
                    {
                        MapSelectionResult result = new MapSelectionResult();
                        if (Fmltple.SelectedAddMode == AddModeOptions.AsIndividual)
                        {                          
                            // Individual mode: one entry per species map, with rastered data
                            // loaded when LoadRasteredMaps is set.
                            result.SelectedMaps = Fmltple.GetSelectedMaps(worldMapProperties, LoadRasteredMaps, true, true);                            
                            if (!Fmltple.Canceled)
                            {
                                result.HigherSelectedNodes = Fmltple.GetHigherSelectedNodesList();
                            }
                        }
                        else if (Fmltple.SelectedAddMode == AddModeOptions.Merged)
                        {                            
                            // Merged mode: one combined map added as the single key, with null
                            // rastered data.
                            result.SelectedMaps.Add(Fmltple.GetMergedSelectedMaps(worldMapProperties, true, true), null);
                            if (!Fmltple.Canceled)
                            {
                                result.HigherSelectedNodes = Fmltple.GetHigherSelectedNodesList();
                            }
                        }
                        else
                        {                            
                            // Grouped mode: one merged map per group at the rank chosen in the
                            // combo, keyed by group name.
                            Dictionary <string, MapMacroOperationList> groupedSpecies = Fmltple.GetGrouppedSelectedMaps(worldMapProperties, true, true);
                            if (!Fmltple.Canceled)
                            {
                                // The maps and their names are copied in the same order, so
                                // HigherSelectedNodes[i] names the i-th map.
                                result.SelectedMaps = new Dictionary<MapMacroOperationList, RasteredMapData>();
                                groupedSpecies.Values.ToList().ForEach(m => result.SelectedMaps.Add(m, null));
                                result.HigherSelectedNodes = groupedSpecies.Keys.ToList();
                            }
                        }
                        return result;
                    }
                    Fmltple.Dispose();
                    return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(owner, "Taxonomy database missing or cannot be read. Verify database paths in Options/Preferences menu." +
                    "Error reported: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Opens the multi-select tree and returns the checked taxa and species IDs, with no maps
        /// loaded. Cancelling returns the Prefilter passed in, so the caller's previous selection
        /// stays.
        /// </summary>
        public static ListSelectionResult SelectTaxonomyListFromDB(System.Windows.Forms.Form owner, MapProperties worldMapProperties, 
            ArbolModestRMapsDB.ShowTreeMode ShowTreeMode, ListSelectionResult Prefilter = null, bool AllowEmptySelection = false, bool WarningManySpeciesSelected = false)
        {
            try
            {
                if (!System.IO.File.Exists(worldMapProperties.TaxoDBFile))
                {
                    MessageBoxWF.Show(owner, "Database file not found. Select a database file in Options/Preferences", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                ModestRDB taxoDb = ModestRDB.GetModestRDB(owner, worldMapProperties.TaxoDBFile, worldMapProperties, true);
                if (taxoDb != null)
                {
                    long id_nodo_inicial = -1;
                    int id_nivel_inicial = -1;

                    FormListadoEspeciesMultiselect Fmltple = new FormListadoEspeciesMultiselect(taxoDb, worldMapProperties, ShowTreeMode, id_nodo_inicial, id_nivel_inicial);
                    Fmltple.Text = "Select species from " + System.IO.Path.GetFileName(taxoDb.GetDBFileName());
                    Fmltple.ShowAddModeOptions = false;
                    Fmltple.AllowEmptySelection = AllowEmptySelection;
                    Fmltple.SelectedAddMode = AddModeOptions.AsIndividual;
                    // Writes the static warning flag, so this setting also applies to other
                    // dialogs opened later.
                    Fmltple.WarningManySpeciesSelected = WarningManySpeciesSelected;
                    if (Prefilter != null)
                        Fmltple.SetPreSelectNodes(Prefilter.HigherSelectedNodes);
                    if (DialogControlerWF.ShowDialogWF(Fmltple, owner) == System.Windows.Forms.DialogResult.OK)
                    {
                        ListSelectionResult sel = new ListSelectionResult();
                        sel.HigherSelectedNodes = Fmltple.GetSelectedTaxonomyList();
                        sel.SelectedSpecies = Fmltple.GetSelectedMapList();
                        return sel;
                    }
                    Fmltple.Dispose();
                    return Prefilter;
                }
                return null;
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(owner, "Taxonomy database missing or cannot be read. Verify database paths in Options/Preferences menu." +
                    "Error reported: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Merges all checked species maps into one and names it from the higher selected nodes.
        /// For ["Aves", "Mammalia"] the text is "Aves; Mammalia; ", trimmed to "Aves; Mammalia;"
        /// and then to "Aves; Mammalia". Returns null if loading was cancelled.
        /// </summary>
        public MapMacroOperationList GetMergedSelectedMaps(MapProperties mapProperties, bool showProgress, bool allowCancel)
        {
            MapMacroOperationList results = MultiSelectMapshelper.GetMergedSelectedMaps(this, BDIdentificacion.GetDBFileName(), GetSelectedMapList(), 
                mapProperties,
                showProgress, allowCancel, out Canceled);

            if (Canceled)
                return null;
            results.MapTaxonomy = new Taxonomia();
            results.MapTaxonomy.Especie = String.Concat(GetHigherSelectedNodesList().Select(op => op + "; ")).Trim().TrimEnd(';');
            return results;
        }

        /// <summary>
        /// Loads each checked species map as its own entry; Canceled reports whether the user
        /// stopped the load.
        /// </summary>
        public Dictionary<MapMacroOperationList, RasteredMapData> GetSelectedMaps(MapProperties mapProperties, bool LoadRasteredMaps, bool showProgress, bool allowCancel)
        {
            return MultiSelectMapshelper.GetSelectedMaps(this, BDIdentificacion.GetDBFileName(), GetSelectedMapList(), 
                mapProperties, LoadRasteredMaps, showProgress, allowCancel, out Canceled);            
        }

        /// <summary>
        /// Merges the checked maps per taxon at the rank from GetGroupLevel and returns them keyed
        /// by group name.
        /// </summary>
        public Dictionary<string, MapMacroOperationList> GetGrouppedSelectedMaps(MapProperties mapProperties, bool showProgress, bool allowCancel)
        {
            return MultiSelectMapshelper.GetGroupedSelectedMaps(this, BDIdentificacion.GetDBFileName(), GetSelectedMapList(), GetGroupLevel(),
                mapProperties, showProgress, allowCancel, out Canceled);        
        }
        
        /// <summary>
        /// The group level only matters in grouped mode, so the combo is enabled only then.
        /// </summary>
        private void rbAddGroupped_CheckedChanged(object sender, EventArgs e)
        {
            cbGroupLevel.Enabled = rbAddGroupped.Checked;
        }

        /// <summary>
        /// Read from and written to the three add-mode radio buttons through SelectedAddMode.
        /// </summary>
        public enum AddModeOptions { AsIndividual, Merged, Groupped };
    }
}
