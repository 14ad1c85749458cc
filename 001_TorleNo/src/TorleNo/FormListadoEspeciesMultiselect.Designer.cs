namespace TorleNo
{
    partial class FormListadoEspeciesMultiselect
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormListadoEspeciesMultiselect));
            this.splitcontainerEspecies = new System.Windows.Forms.SplitContainer();
            this.splitcontainerClasificacion = new System.Windows.Forms.SplitContainer();
            this.groupboxClasificacion = new System.Windows.Forms.GroupBox();
            this.trvClasificacion = new ModestRLib.ArbolModestRMapsDB(this.components);
            this.gbAddModeOptions = new System.Windows.Forms.GroupBox();
            this.cbGroupLevel = new System.Windows.Forms.ComboBox();
            this.rbAddGroupped = new System.Windows.Forms.RadioButton();
            this.rbAddMerged = new System.Windows.Forms.RadioButton();
            this.rbAddAsIndividual = new System.Windows.Forms.RadioButton();
            this.groupboxBuscador = new System.Windows.Forms.GroupBox();
            this.tabcontrolBuscador = new System.Windows.Forms.TabControl();
            this.tabpageNombreCientifico = new System.Windows.Forms.TabPage();
            this.groupboxResultadosBusqueda = new System.Windows.Forms.GroupBox();
            this.buttonAnularBusqueda = new System.Windows.Forms.Button();
            this.labelResumenResultados = new System.Windows.Forms.Label();
            this.checkboxAgruparClases = new System.Windows.Forms.CheckBox();
            this.listviewResultadoBusqueda = new System.Windows.Forms.ListView();
            this.columnheaderNivel = new System.Windows.Forms.ColumnHeader();
            this.columnheaderNodo = new System.Windows.Forms.ColumnHeader();
            this.imagelistEspecies = new System.Windows.Forms.ImageList(this.components);
            this.radiobuttonPatronFinal = new System.Windows.Forms.RadioButton();
            this.textboxBusqueda = new System.Windows.Forms.TextBox();
            this.radiobuttonPatronIntermedio = new System.Windows.Forms.RadioButton();
            this.buttonIniciarBusqueda = new System.Windows.Forms.Button();
            this.radiobuttonPatronInicial = new System.Windows.Forms.RadioButton();
            this.labelDescripcionNivelBusqueda = new System.Windows.Forms.Label();
            this.checkboxBusquedaIncremental = new System.Windows.Forms.CheckBox();
            this.checkboxCualquierNivel = new System.Windows.Forms.CheckBox();
            this.checkboxIncluirNivelEspecie = new System.Windows.Forms.CheckBox();
            this.checkboxIncluirNivelOrden = new System.Windows.Forms.CheckBox();
            this.checkboxIncluirNivelGenero = new System.Windows.Forms.CheckBox();
            this.checkboxIncluirNivelFamilia = new System.Windows.Forms.CheckBox();
            this.btnCerrar = new System.Windows.Forms.Button();
            this.tooltipEspecies = new System.Windows.Forms.ToolTip(this.components);
            this.buttonActivarBusqueda = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.labelSelectedSpecies = new System.Windows.Forms.Label();
            this.radiobuttonPatronExact = new System.Windows.Forms.RadioButton();
            ((System.ComponentModel.ISupportInitialize)(this.splitcontainerEspecies)).BeginInit();
            this.splitcontainerEspecies.Panel1.SuspendLayout();
            this.splitcontainerEspecies.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitcontainerClasificacion)).BeginInit();
            this.splitcontainerClasificacion.Panel1.SuspendLayout();
            this.splitcontainerClasificacion.Panel2.SuspendLayout();
            this.splitcontainerClasificacion.SuspendLayout();
            this.groupboxClasificacion.SuspendLayout();
            this.gbAddModeOptions.SuspendLayout();
            this.groupboxBuscador.SuspendLayout();
            this.tabcontrolBuscador.SuspendLayout();
            this.tabpageNombreCientifico.SuspendLayout();
            this.groupboxResultadosBusqueda.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitcontainerEspecies
            // 
            resources.ApplyResources(this.splitcontainerEspecies, "splitcontainerEspecies");
            this.splitcontainerEspecies.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitcontainerEspecies.Name = "splitcontainerEspecies";
            this.splitcontainerEspecies.Panel1.Controls.Add(this.splitcontainerClasificacion);
            this.splitcontainerEspecies.Panel2.BackColor = System.Drawing.SystemColors.ControlLight;
            this.splitcontainerEspecies.Panel2.Cursor = System.Windows.Forms.Cursors.Default;
            this.splitcontainerEspecies.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitcontainerEspecies_SplitterMoved);
            // 
            // splitcontainerClasificacion
            // 
            resources.ApplyResources(this.splitcontainerClasificacion, "splitcontainerClasificacion");
            this.splitcontainerClasificacion.Name = "splitcontainerClasificacion";
            this.splitcontainerClasificacion.Panel1.Controls.Add(this.groupboxClasificacion);
            this.splitcontainerClasificacion.Panel2.Controls.Add(this.groupboxBuscador);
            // 
            // groupboxClasificacion
            // 
            this.groupboxClasificacion.Controls.Add(this.trvClasificacion);
            this.groupboxClasificacion.Controls.Add(this.gbAddModeOptions);
            resources.ApplyResources(this.groupboxClasificacion, "groupboxClasificacion");
            this.groupboxClasificacion.Name = "groupboxClasificacion";
            this.groupboxClasificacion.TabStop = false;
            // 
            // trvClasificacion
            // 
            this.trvClasificacion.CascadeChecking = true;
            this.trvClasificacion.CheckBoxes = true;
            this.trvClasificacion.CurrentShowFilter = ModestRLib.ArbolModestRMapsDB.ShowTreeMode.ShowAll;
            this.trvClasificacion.Cursor = System.Windows.Forms.Cursors.Hand;
            this.trvClasificacion.CuttedNode = null;
            this.trvClasificacion.DisableDoubleClick = true;
            resources.ApplyResources(this.trvClasificacion, "trvClasificacion");
            this.trvClasificacion.DrawMode = System.Windows.Forms.TreeViewDrawMode.OwnerDrawAll;
            this.trvClasificacion.ForeColor = System.Drawing.Color.MidnightBlue;
            this.trvClasificacion.FullRowSelect = true;
            this.trvClasificacion.HideSelection = false;
            this.trvClasificacion.Name = "trvClasificacion";
            this.trvClasificacion.ShowNodeToolTips = true;
            this.tooltipEspecies.SetToolTip(this.trvClasificacion, resources.GetString("trvClasificacion.ToolTip"));
            this.trvClasificacion.BeforeCheck += new System.Windows.Forms.TreeViewCancelEventHandler(this.trvClasificacion_BeforeCheck);
            this.trvClasificacion.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.trvClasificacion_AfterCheck);
            this.trvClasificacion.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.trvClasificacion_AfterSelect);
            // 
            // gbAddModeOptions
            // 
            this.gbAddModeOptions.Controls.Add(this.cbGroupLevel);
            this.gbAddModeOptions.Controls.Add(this.rbAddGroupped);
            this.gbAddModeOptions.Controls.Add(this.rbAddMerged);
            this.gbAddModeOptions.Controls.Add(this.rbAddAsIndividual);
            resources.ApplyResources(this.gbAddModeOptions, "gbAddModeOptions");
            this.gbAddModeOptions.Name = "gbAddModeOptions";
            this.gbAddModeOptions.TabStop = false;
            // 
            // cbGroupLevel
            // 
            resources.ApplyResources(this.cbGroupLevel, "cbGroupLevel");
            this.cbGroupLevel.FormattingEnabled = true;
            this.cbGroupLevel.Items.AddRange(new object[] {
            resources.GetString("cbGroupLevel.Items"),
            resources.GetString("cbGroupLevel.Items1"),
            resources.GetString("cbGroupLevel.Items2"),
            resources.GetString("cbGroupLevel.Items3")});
            this.cbGroupLevel.Name = "cbGroupLevel";
            // 
            // rbAddGroupped
            // 
            resources.ApplyResources(this.rbAddGroupped, "rbAddGroupped");
            this.rbAddGroupped.Name = "rbAddGroupped";
            this.tooltipEspecies.SetToolTip(this.rbAddGroupped, resources.GetString("rbAddGroupped.ToolTip"));
            this.rbAddGroupped.UseVisualStyleBackColor = true;
            this.rbAddGroupped.CheckedChanged += new System.EventHandler(this.rbAddGroupped_CheckedChanged);
            // 
            // rbAddMerged
            // 
            resources.ApplyResources(this.rbAddMerged, "rbAddMerged");
            this.rbAddMerged.Name = "rbAddMerged";
            this.tooltipEspecies.SetToolTip(this.rbAddMerged, resources.GetString("rbAddMerged.ToolTip"));
            this.rbAddMerged.UseVisualStyleBackColor = true;
            // 
            // rbAddAsIndividual
            // 
            resources.ApplyResources(this.rbAddAsIndividual, "rbAddAsIndividual");
            this.rbAddAsIndividual.Checked = true;
            this.rbAddAsIndividual.Name = "rbAddAsIndividual";
            this.rbAddAsIndividual.TabStop = true;
            this.tooltipEspecies.SetToolTip(this.rbAddAsIndividual, resources.GetString("rbAddAsIndividual.ToolTip"));
            this.rbAddAsIndividual.UseVisualStyleBackColor = true;
            // 
            // groupboxBuscador
            // 
            this.groupboxBuscador.Controls.Add(this.tabcontrolBuscador);
            resources.ApplyResources(this.groupboxBuscador, "groupboxBuscador");
            this.groupboxBuscador.Name = "groupboxBuscador";
            this.groupboxBuscador.TabStop = false;
            // 
            // tabcontrolBuscador
            // 
            resources.ApplyResources(this.tabcontrolBuscador, "tabcontrolBuscador");
            this.tabcontrolBuscador.Controls.Add(this.tabpageNombreCientifico);
            this.tabcontrolBuscador.ImageList = this.imagelistEspecies;
            this.tabcontrolBuscador.Name = "tabcontrolBuscador";
            this.tabcontrolBuscador.SelectedIndex = 0;
            // 
            // tabpageNombreCientifico
            // 
            this.tabpageNombreCientifico.Controls.Add(this.radiobuttonPatronExact);
            this.tabpageNombreCientifico.Controls.Add(this.groupboxResultadosBusqueda);
            this.tabpageNombreCientifico.Controls.Add(this.radiobuttonPatronFinal);
            this.tabpageNombreCientifico.Controls.Add(this.textboxBusqueda);
            this.tabpageNombreCientifico.Controls.Add(this.radiobuttonPatronIntermedio);
            this.tabpageNombreCientifico.Controls.Add(this.buttonIniciarBusqueda);
            this.tabpageNombreCientifico.Controls.Add(this.radiobuttonPatronInicial);
            this.tabpageNombreCientifico.Controls.Add(this.labelDescripcionNivelBusqueda);
            this.tabpageNombreCientifico.Controls.Add(this.checkboxBusquedaIncremental);
            this.tabpageNombreCientifico.Controls.Add(this.checkboxCualquierNivel);
            this.tabpageNombreCientifico.Controls.Add(this.checkboxIncluirNivelEspecie);
            this.tabpageNombreCientifico.Controls.Add(this.checkboxIncluirNivelOrden);
            this.tabpageNombreCientifico.Controls.Add(this.checkboxIncluirNivelGenero);
            this.tabpageNombreCientifico.Controls.Add(this.checkboxIncluirNivelFamilia);
            resources.ApplyResources(this.tabpageNombreCientifico, "tabpageNombreCientifico");
            this.tabpageNombreCientifico.Name = "tabpageNombreCientifico";
            this.tabpageNombreCientifico.UseVisualStyleBackColor = true;
            // 
            // groupboxResultadosBusqueda
            // 
            resources.ApplyResources(this.groupboxResultadosBusqueda, "groupboxResultadosBusqueda");
            this.groupboxResultadosBusqueda.Controls.Add(this.buttonAnularBusqueda);
            this.groupboxResultadosBusqueda.Controls.Add(this.labelResumenResultados);
            this.groupboxResultadosBusqueda.Controls.Add(this.checkboxAgruparClases);
            this.groupboxResultadosBusqueda.Controls.Add(this.listviewResultadoBusqueda);
            this.groupboxResultadosBusqueda.Name = "groupboxResultadosBusqueda";
            this.groupboxResultadosBusqueda.TabStop = false;
            // 
            // buttonAnularBusqueda
            // 
            resources.ApplyResources(this.buttonAnularBusqueda, "buttonAnularBusqueda");
            this.buttonAnularBusqueda.Name = "buttonAnularBusqueda";
            this.tooltipEspecies.SetToolTip(this.buttonAnularBusqueda, resources.GetString("buttonAnularBusqueda.ToolTip"));
            this.buttonAnularBusqueda.UseVisualStyleBackColor = true;
            this.buttonAnularBusqueda.Click += new System.EventHandler(this.buttonAnularBusqueda_Click);
            // 
            // labelResumenResultados
            // 
            resources.ApplyResources(this.labelResumenResultados, "labelResumenResultados");
            this.labelResumenResultados.ForeColor = System.Drawing.Color.Crimson;
            this.labelResumenResultados.Name = "labelResumenResultados";
            // 
            // checkboxAgruparClases
            // 
            resources.ApplyResources(this.checkboxAgruparClases, "checkboxAgruparClases");
            this.checkboxAgruparClases.Checked = true;
            this.checkboxAgruparClases.CheckState = System.Windows.Forms.CheckState.Indeterminate;
            this.checkboxAgruparClases.Cursor = System.Windows.Forms.Cursors.Hand;
            this.checkboxAgruparClases.Name = "checkboxAgruparClases";
            this.tooltipEspecies.SetToolTip(this.checkboxAgruparClases, resources.GetString("checkboxAgruparClases.ToolTip"));
            this.checkboxAgruparClases.UseVisualStyleBackColor = true;
            this.checkboxAgruparClases.CheckedChanged += new System.EventHandler(this.checkboxAgruparClases_CheckedChanged);
            // 
            // listviewResultadoBusqueda
            // 
            resources.ApplyResources(this.listviewResultadoBusqueda, "listviewResultadoBusqueda");
            this.listviewResultadoBusqueda.BackColor = System.Drawing.Color.GhostWhite;
            this.listviewResultadoBusqueda.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnheaderNivel,
            this.columnheaderNodo});
            this.listviewResultadoBusqueda.ForeColor = System.Drawing.Color.MidnightBlue;
            this.listviewResultadoBusqueda.FullRowSelect = true;
            this.listviewResultadoBusqueda.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listviewResultadoBusqueda.HideSelection = false;
            this.listviewResultadoBusqueda.MultiSelect = false;
            this.listviewResultadoBusqueda.Name = "listviewResultadoBusqueda";
            this.listviewResultadoBusqueda.SmallImageList = this.imagelistEspecies;
            this.tooltipEspecies.SetToolTip(this.listviewResultadoBusqueda, resources.GetString("listviewResultadoBusqueda.ToolTip"));
            this.listviewResultadoBusqueda.UseCompatibleStateImageBehavior = false;
            this.listviewResultadoBusqueda.View = System.Windows.Forms.View.Details;
            this.listviewResultadoBusqueda.SelectedIndexChanged += new System.EventHandler(this.listviewResultadoBusqueda_SelectedIndexChanged);
            // 
            // columnheaderNivel
            // 
            resources.ApplyResources(this.columnheaderNivel, "columnheaderNivel");
            // 
            // columnheaderNodo
            // 
            resources.ApplyResources(this.columnheaderNodo, "columnheaderNodo");
            // 
            // imagelistEspecies
            // 
            this.imagelistEspecies.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imagelistEspecies.ImageStream")));
            this.imagelistEspecies.TransparentColor = System.Drawing.Color.Transparent;
            this.imagelistEspecies.Images.SetKeyName(0, "BuscarFiltrar005.ico");
            this.imagelistEspecies.Images.SetKeyName(1, "BuscarFiltrar037.ico");
            this.imagelistEspecies.Images.SetKeyName(2, "Directorio084.ico");
            this.imagelistEspecies.Images.SetKeyName(3, "Directorio003.ico");
            this.imagelistEspecies.Images.SetKeyName(4, "Aprovisionamiento173.ico");
            this.imagelistEspecies.Images.SetKeyName(5, "Aprovisionamiento169.ico");
            this.imagelistEspecies.Images.SetKeyName(6, "Aprovisionamiento170.ico");
            this.imagelistEspecies.Images.SetKeyName(7, "Aprovisionamiento171.ico");
            this.imagelistEspecies.Images.SetKeyName(8, "Aprovisionamiento174.ico");
            this.imagelistEspecies.Images.SetKeyName(9, "BaseDatos016.ico");
            this.imagelistEspecies.Images.SetKeyName(10, "Usuario009.ico");
            this.imagelistEspecies.Images.SetKeyName(11, "BuscarFiltrar003.ico");
            this.imagelistEspecies.Images.SetKeyName(12, "ConMapa.ico");
            this.imagelistEspecies.Images.SetKeyName(13, "NoMap.bmp");
            this.imagelistEspecies.Images.SetKeyName(14, "blanck.ico");
            // 
            // radiobuttonPatronFinal
            // 
            resources.ApplyResources(this.radiobuttonPatronFinal, "radiobuttonPatronFinal");
            this.radiobuttonPatronFinal.Cursor = System.Windows.Forms.Cursors.Hand;
            this.radiobuttonPatronFinal.ForeColor = System.Drawing.Color.MidnightBlue;
            this.radiobuttonPatronFinal.Name = "radiobuttonPatronFinal";
            this.tooltipEspecies.SetToolTip(this.radiobuttonPatronFinal, resources.GetString("radiobuttonPatronFinal.ToolTip"));
            this.radiobuttonPatronFinal.UseVisualStyleBackColor = true;
            this.radiobuttonPatronFinal.CheckedChanged += new System.EventHandler(this.radiobuttonPatronFinal_CheckedChanged);
            // 
            // textboxBusqueda
            // 
            resources.ApplyResources(this.textboxBusqueda, "textboxBusqueda");
            this.textboxBusqueda.Name = "textboxBusqueda";
            this.tooltipEspecies.SetToolTip(this.textboxBusqueda, resources.GetString("textboxBusqueda.ToolTip"));
            this.textboxBusqueda.TextChanged += new System.EventHandler(this.textboxBusqueda_TextChanged);
            // 
            // radiobuttonPatronIntermedio
            // 
            resources.ApplyResources(this.radiobuttonPatronIntermedio, "radiobuttonPatronIntermedio");
            this.radiobuttonPatronIntermedio.Cursor = System.Windows.Forms.Cursors.Hand;
            this.radiobuttonPatronIntermedio.ForeColor = System.Drawing.Color.MidnightBlue;
            this.radiobuttonPatronIntermedio.Name = "radiobuttonPatronIntermedio";
            this.tooltipEspecies.SetToolTip(this.radiobuttonPatronIntermedio, resources.GetString("radiobuttonPatronIntermedio.ToolTip"));
            this.radiobuttonPatronIntermedio.UseVisualStyleBackColor = true;
            this.radiobuttonPatronIntermedio.CheckedChanged += new System.EventHandler(this.radiobuttonPatronIntermedio_CheckedChanged);
            // 
            // buttonIniciarBusqueda
            // 
            this.buttonIniciarBusqueda.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.buttonIniciarBusqueda, "buttonIniciarBusqueda");
            this.buttonIniciarBusqueda.Name = "buttonIniciarBusqueda";
            this.tooltipEspecies.SetToolTip(this.buttonIniciarBusqueda, resources.GetString("buttonIniciarBusqueda.ToolTip"));
            this.buttonIniciarBusqueda.UseVisualStyleBackColor = true;
            this.buttonIniciarBusqueda.Click += new System.EventHandler(this.buttonIniciarBusqueda_Click);
            // 
            // radiobuttonPatronInicial
            // 
            resources.ApplyResources(this.radiobuttonPatronInicial, "radiobuttonPatronInicial");
            this.radiobuttonPatronInicial.Checked = true;
            this.radiobuttonPatronInicial.Cursor = System.Windows.Forms.Cursors.Hand;
            this.radiobuttonPatronInicial.ForeColor = System.Drawing.Color.MidnightBlue;
            this.radiobuttonPatronInicial.Name = "radiobuttonPatronInicial";
            this.radiobuttonPatronInicial.TabStop = true;
            this.tooltipEspecies.SetToolTip(this.radiobuttonPatronInicial, resources.GetString("radiobuttonPatronInicial.ToolTip"));
            this.radiobuttonPatronInicial.UseVisualStyleBackColor = true;
            this.radiobuttonPatronInicial.CheckedChanged += new System.EventHandler(this.radiobuttonPatronInicial_CheckedChanged);
            // 
            // labelDescripcionNivelBusqueda
            // 
            this.labelDescripcionNivelBusqueda.ForeColor = System.Drawing.Color.MidnightBlue;
            resources.ApplyResources(this.labelDescripcionNivelBusqueda, "labelDescripcionNivelBusqueda");
            this.labelDescripcionNivelBusqueda.Name = "labelDescripcionNivelBusqueda";
            // 
            // checkboxBusquedaIncremental
            // 
            resources.ApplyResources(this.checkboxBusquedaIncremental, "checkboxBusquedaIncremental");
            this.checkboxBusquedaIncremental.Checked = true;
            this.checkboxBusquedaIncremental.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkboxBusquedaIncremental.Cursor = System.Windows.Forms.Cursors.Hand;
            this.checkboxBusquedaIncremental.Name = "checkboxBusquedaIncremental";
            this.tooltipEspecies.SetToolTip(this.checkboxBusquedaIncremental, resources.GetString("checkboxBusquedaIncremental.ToolTip"));
            this.checkboxBusquedaIncremental.UseVisualStyleBackColor = true;
            this.checkboxBusquedaIncremental.CheckedChanged += new System.EventHandler(this.checkboxBusquedaIncremental_CheckedChanged);
            // 
            // checkboxCualquierNivel
            // 
            this.checkboxCualquierNivel.Checked = true;
            this.checkboxCualquierNivel.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkboxCualquierNivel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.checkboxCualquierNivel.ForeColor = System.Drawing.Color.MidnightBlue;
            resources.ApplyResources(this.checkboxCualquierNivel, "checkboxCualquierNivel");
            this.checkboxCualquierNivel.Name = "checkboxCualquierNivel";
            this.checkboxCualquierNivel.UseVisualStyleBackColor = true;
            this.checkboxCualquierNivel.CheckedChanged += new System.EventHandler(this.checkboxCualquierNivel_CheckedChanged);
            // 
            // checkboxIncluirNivelEspecie
            // 
            this.checkboxIncluirNivelEspecie.Cursor = System.Windows.Forms.Cursors.Hand;
            this.checkboxIncluirNivelEspecie.ForeColor = System.Drawing.Color.MidnightBlue;
            resources.ApplyResources(this.checkboxIncluirNivelEspecie, "checkboxIncluirNivelEspecie");
            this.checkboxIncluirNivelEspecie.Name = "checkboxIncluirNivelEspecie";
            this.checkboxIncluirNivelEspecie.UseVisualStyleBackColor = true;
            this.checkboxIncluirNivelEspecie.CheckedChanged += new System.EventHandler(this.checkboxIncluirNivelEspecie_CheckedChanged);
            // 
            // checkboxIncluirNivelOrden
            // 
            this.checkboxIncluirNivelOrden.Cursor = System.Windows.Forms.Cursors.Hand;
            this.checkboxIncluirNivelOrden.ForeColor = System.Drawing.Color.MidnightBlue;
            resources.ApplyResources(this.checkboxIncluirNivelOrden, "checkboxIncluirNivelOrden");
            this.checkboxIncluirNivelOrden.Name = "checkboxIncluirNivelOrden";
            this.checkboxIncluirNivelOrden.UseVisualStyleBackColor = true;
            this.checkboxIncluirNivelOrden.CheckedChanged += new System.EventHandler(this.checkboxIncluirNivelOrden_CheckedChanged);
            // 
            // checkboxIncluirNivelGenero
            // 
            this.checkboxIncluirNivelGenero.Cursor = System.Windows.Forms.Cursors.Hand;
            this.checkboxIncluirNivelGenero.ForeColor = System.Drawing.Color.MidnightBlue;
            resources.ApplyResources(this.checkboxIncluirNivelGenero, "checkboxIncluirNivelGenero");
            this.checkboxIncluirNivelGenero.Name = "checkboxIncluirNivelGenero";
            this.checkboxIncluirNivelGenero.UseVisualStyleBackColor = true;
            this.checkboxIncluirNivelGenero.CheckedChanged += new System.EventHandler(this.checkboxIncluirNivelGenero_CheckedChanged);
            // 
            // checkboxIncluirNivelFamilia
            // 
            this.checkboxIncluirNivelFamilia.Cursor = System.Windows.Forms.Cursors.Hand;
            this.checkboxIncluirNivelFamilia.ForeColor = System.Drawing.Color.MidnightBlue;
            resources.ApplyResources(this.checkboxIncluirNivelFamilia, "checkboxIncluirNivelFamilia");
            this.checkboxIncluirNivelFamilia.Name = "checkboxIncluirNivelFamilia";
            this.checkboxIncluirNivelFamilia.UseVisualStyleBackColor = true;
            this.checkboxIncluirNivelFamilia.CheckedChanged += new System.EventHandler(this.checkboxIncluirNivelFamilia_CheckedChanged);
            // 
            // btnCerrar
            // 
            resources.ApplyResources(this.btnCerrar, "btnCerrar");
            this.btnCerrar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.ForeColor = System.Drawing.Color.MidnightBlue;
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.UseVisualStyleBackColor = true;
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // buttonActivarBusqueda
            // 
            resources.ApplyResources(this.buttonActivarBusqueda, "buttonActivarBusqueda");
            this.buttonActivarBusqueda.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonActivarBusqueda.ImageList = this.imagelistEspecies;
            this.buttonActivarBusqueda.Name = "buttonActivarBusqueda";
            this.tooltipEspecies.SetToolTip(this.buttonActivarBusqueda, resources.GetString("buttonActivarBusqueda.ToolTip"));
            this.buttonActivarBusqueda.UseVisualStyleBackColor = true;
            this.buttonActivarBusqueda.Click += new System.EventHandler(this.buttonActivarBusqueda_Click);
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonOK.ForeColor = System.Drawing.Color.MidnightBlue;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // labelSelectedSpecies
            // 
            resources.ApplyResources(this.labelSelectedSpecies, "labelSelectedSpecies");
            this.labelSelectedSpecies.ForeColor = System.Drawing.Color.Crimson;
            this.labelSelectedSpecies.Name = "labelSelectedSpecies";
            this.labelSelectedSpecies.Tag = "";
            // 
            // radiobuttonPatronExact
            // 
            resources.ApplyResources(this.radiobuttonPatronExact, "radiobuttonPatronExact");
            this.radiobuttonPatronExact.Cursor = System.Windows.Forms.Cursors.Hand;
            this.radiobuttonPatronExact.ForeColor = System.Drawing.Color.MidnightBlue;
            this.radiobuttonPatronExact.Name = "radiobuttonPatronExact";
            this.tooltipEspecies.SetToolTip(this.radiobuttonPatronExact, resources.GetString("radiobuttonPatronExact.ToolTip"));
            this.radiobuttonPatronExact.UseVisualStyleBackColor = true;
            // 
            // FormListadoEspeciesMultiselect
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            resources.ApplyResources(this, "$this");
            this.ControlBox = false;
            this.Controls.Add(this.labelSelectedSpecies);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonActivarBusqueda);
            this.Controls.Add(this.splitcontainerEspecies);
            this.Controls.Add(this.btnCerrar);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormListadoEspeciesMultiselect";
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.frmListadoDeEspecies_Load);
            this.splitcontainerEspecies.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitcontainerEspecies)).EndInit();
            this.splitcontainerEspecies.ResumeLayout(false);
            this.splitcontainerClasificacion.Panel1.ResumeLayout(false);
            this.splitcontainerClasificacion.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitcontainerClasificacion)).EndInit();
            this.splitcontainerClasificacion.ResumeLayout(false);
            this.groupboxClasificacion.ResumeLayout(false);
            this.gbAddModeOptions.ResumeLayout(false);
            this.gbAddModeOptions.PerformLayout();
            this.groupboxBuscador.ResumeLayout(false);
            this.tabcontrolBuscador.ResumeLayout(false);
            this.tabpageNombreCientifico.ResumeLayout(false);
            this.tabpageNombreCientifico.PerformLayout();
            this.groupboxResultadosBusqueda.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private ModestRLib.ArbolModestRMapsDB trvClasificacion;
        private System.Windows.Forms.Button btnCerrar;
        private System.Windows.Forms.SplitContainer splitcontainerEspecies;
        private System.Windows.Forms.GroupBox groupboxClasificacion;
        private System.Windows.Forms.SplitContainer splitcontainerClasificacion;
        private System.Windows.Forms.GroupBox groupboxBuscador;
        private System.Windows.Forms.TextBox textboxBusqueda;
        private System.Windows.Forms.Button buttonIniciarBusqueda;
        private System.Windows.Forms.GroupBox groupboxResultadosBusqueda;
        private System.Windows.Forms.ListView listviewResultadoBusqueda;
        private System.Windows.Forms.ColumnHeader columnheaderNivel;
        private System.Windows.Forms.ColumnHeader columnheaderNodo;
        private System.Windows.Forms.CheckBox checkboxIncluirNivelEspecie;
        private System.Windows.Forms.CheckBox checkboxIncluirNivelGenero;
        private System.Windows.Forms.CheckBox checkboxIncluirNivelFamilia;
        private System.Windows.Forms.CheckBox checkboxIncluirNivelOrden;
        private System.Windows.Forms.CheckBox checkboxCualquierNivel;
        private System.Windows.Forms.Label labelDescripcionNivelBusqueda;
        private System.Windows.Forms.CheckBox checkboxBusquedaIncremental;
        private System.Windows.Forms.ImageList imagelistEspecies;
        private System.Windows.Forms.RadioButton radiobuttonPatronFinal;
        private System.Windows.Forms.ToolTip tooltipEspecies;
        private System.Windows.Forms.RadioButton radiobuttonPatronIntermedio;
        private System.Windows.Forms.RadioButton radiobuttonPatronInicial;
        private System.Windows.Forms.CheckBox checkboxAgruparClases;
        private System.Windows.Forms.Button buttonAnularBusqueda;
        private System.Windows.Forms.Label labelResumenResultados;
        private System.Windows.Forms.TabControl tabcontrolBuscador;
        private System.Windows.Forms.TabPage tabpageNombreCientifico;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Label labelSelectedSpecies;
        private System.Windows.Forms.GroupBox gbAddModeOptions;
        private System.Windows.Forms.RadioButton rbAddMerged;
        private System.Windows.Forms.RadioButton rbAddAsIndividual;
        private System.Windows.Forms.RadioButton rbAddGroupped;
        private System.Windows.Forms.ComboBox cbGroupLevel;
        private System.Windows.Forms.Button buttonActivarBusqueda;
        private System.Windows.Forms.RadioButton radiobuttonPatronExact;
    }
}
