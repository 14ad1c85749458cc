/*
 * Builds a fixed-layout modal chooser in code: a caption on top, a two-column list of fields
 * filling the middle, and a bottom strip with the two mode buttons and OK/Cancel. Nothing here
 * fills listView1; its rows come from outside. After the dialog returns OK, the caller reads the
 * selected row and which radio button is checked, which is why those controls are public.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Chooses the attribute field of a shapefile (or SpatialPolygonsDataFrame) whose values name its
    /// features. listView1 has one row per field: the field name and its values joined by ';'.
    /// radioButton1 ("just the feature") returns only the field; radioButton2 goes on to choose
    /// regions among the features.
    /// </summary>
    public class FeatureChooseDialog2 : Form
    {
        public ListView listView1;
        public RadioButton radioButton1;
        public RadioButton radioButton2;
        private Label label1;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelBottom;

        public FeatureChooseDialog2()
        {
            this.label1 = new Label();
            this.listView1 = new ListView();
            this.radioButton1 = new RadioButton();
            this.radioButton2 = new RadioButton();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.panelBottom = new Panel();
            this.SuspendLayout();
            this.label1.Dock = DockStyle.Top;
            this.label1.Height = 24;
            this.label1.Text = "Choose the field that names the features:";
            this.listView1.Dock = DockStyle.Fill;
            this.listView1.View = View.Details;
            this.listView1.FullRowSelect = true;
            // MultiSelect off keeps SelectedItems at zero or one entry, so the chosen field has a
            // single answer. HideSelection off keeps that row highlighted while focus is on the
            // buttons.
            this.listView1.MultiSelect = false;
            this.listView1.HideSelection = false;
            this.listView1.Columns.Add("Field", 140);
            this.listView1.Columns.Add("Values", 300);
            // Double-clicking a row accepts it like OK. A double-click that leaves nothing
            // selected is ignored, so this path never returns OK without a field.
            this.listView1.DoubleClick += (s, e) => { if (listView1.SelectedItems.Count > 0) { DialogResult = DialogResult.OK; Close(); } };
            this.radioButton1.Location = new Point(8, 6);
            this.radioButton1.Size = new Size(200, 20);
            this.radioButton1.Text = "Just the feature";
            this.radioButton2.Location = new Point(8, 28);
            this.radioButton2.Size = new Size(200, 20);
            this.radioButton2.Text = "Select regions";
            // Select regions is the default. Both buttons sit in panelBottom, so checking one
            // clears the other.
            this.radioButton2.Checked = true;
            this.buttonOK.Location = new Point(280, 14);
            this.buttonOK.Size = new Size(75, 24);
            this.buttonOK.Text = "OK";
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonCancel.Location = new Point(362, 14);
            this.buttonCancel.Size = new Size(75, 24);
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.panelBottom.Dock = DockStyle.Bottom;
            this.panelBottom.Height = 54;
            this.panelBottom.Controls.AddRange(new Control[] { radioButton1, radioButton2, buttonOK, buttonCancel });
            // Docking is laid out from the last-added control back, so the bottom panel and the
            // caption take their edges first and the list fills what is left. Adding the list
            // first is what gives this order.
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panelBottom);
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(450, 300);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Features";
            this.ResumeLayout(false);
        }
    }
}
