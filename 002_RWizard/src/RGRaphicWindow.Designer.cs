namespace RWizard
{
    partial class RGraphicWindow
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RGraphicWindow));
            this.tabControlGraphics = new System.Windows.Forms.TabControl();
            this.toolStrip3 = new System.Windows.Forms.ToolStrip();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripLabel2 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonSaveGraphicAs = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonCloseCurrent = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonClean = new System.Windows.Forms.ToolStripButton();
            this.toolStrip3.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControlGraphics
            // 
            this.tabControlGraphics.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlGraphics.Location = new System.Drawing.Point(0, 25);
            this.tabControlGraphics.Name = "tabControlGraphics";
            this.tabControlGraphics.SelectedIndex = 0;
            this.tabControlGraphics.Size = new System.Drawing.Size(353, 286);
            this.tabControlGraphics.TabIndex = 6;
            this.tabControlGraphics.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tabControlGraphics_MouseDown);
            // 
            // toolStrip3
            // 
            this.toolStrip3.BackColor = System.Drawing.Color.LightGray;
            this.toolStrip3.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this.toolStripLabel2,
            this.toolStripButtonSaveGraphicAs,
            this.toolStripButtonCloseCurrent,
            this.toolStripButtonClean});
            this.toolStrip3.Location = new System.Drawing.Point(0, 0);
            this.toolStrip3.Name = "toolStrip3";
            this.toolStrip3.Size = new System.Drawing.Size(353, 25);
            this.toolStrip3.TabIndex = 6;
            this.toolStrip3.Text = "toolStrip3";
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(56, 22);
            this.toolStripLabel1.Text = "Graphics";
            // 
            // toolStripLabel2
            // 
            this.toolStripLabel2.Name = "toolStripLabel2";
            this.toolStripLabel2.Size = new System.Drawing.Size(22, 22);
            this.toolStripLabel2.Text = "     ";
            // 
            // toolStripButtonSaveGraphicAs
            // 
            this.toolStripButtonSaveGraphicAs.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSaveGraphicAs.Enabled = false;
            this.toolStripButtonSaveGraphicAs.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSaveGraphicAs.Image")));
            this.toolStripButtonSaveGraphicAs.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonSaveGraphicAs.Name = "toolStripButtonSaveGraphicAs";
            this.toolStripButtonSaveGraphicAs.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonSaveGraphicAs.Text = "Save Plot";
            this.toolStripButtonSaveGraphicAs.ToolTipText = "Save plot";
            this.toolStripButtonSaveGraphicAs.Click += new System.EventHandler(this.toolStripButtonSaveGraphicAs_Click);
            // 
            // toolStripButtonCloseCurrent
            // 
            this.toolStripButtonCloseCurrent.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCloseCurrent.Enabled = false;
            this.toolStripButtonCloseCurrent.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonCloseCurrent.Image")));
            this.toolStripButtonCloseCurrent.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonCloseCurrent.Name = "toolStripButtonCloseCurrent";
            this.toolStripButtonCloseCurrent.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonCloseCurrent.Text = "toolStripButton1";
            this.toolStripButtonCloseCurrent.ToolTipText = "Close current ";
            this.toolStripButtonCloseCurrent.Click += new System.EventHandler(this.toolStripButtonCloseCurrent_Click);
            // 
            // toolStripButtonClean
            // 
            this.toolStripButtonClean.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonClean.Enabled = false;
            this.toolStripButtonClean.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonClean.Image")));
            this.toolStripButtonClean.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonClean.Name = "toolStripButtonClean";
            this.toolStripButtonClean.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonClean.Text = "Clean";
            this.toolStripButtonClean.ToolTipText = "Close all";
            this.toolStripButtonClean.Click += new System.EventHandler(this.toolStripButtonClean_Click);
            // 
            // RGraphicWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LightGray;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.tabControlGraphics);
            this.Controls.Add(this.toolStrip3);
            this.Name = "RGraphicWindow";
            this.Size = new System.Drawing.Size(353, 311);
            this.toolStrip3.ResumeLayout(false);
            this.toolStrip3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public System.Windows.Forms.TabControl tabControlGraphics;
        private System.Windows.Forms.ToolStrip toolStrip3;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.ToolStripButton toolStripButtonSaveGraphicAs;
        private System.Windows.Forms.ToolStripButton toolStripButtonCloseCurrent;
        private System.Windows.Forms.ToolStripButton toolStripButtonClean;
        private System.Windows.Forms.ToolStripLabel toolStripLabel2;
    }
}
