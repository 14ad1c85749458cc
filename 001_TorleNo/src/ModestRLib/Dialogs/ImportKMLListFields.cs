/*
 * Receives a map from each field name to its distinct values and lists the names in sorted order.
 * Selecting a name enables OK and shows that field's value count along with a sample of its
 * values. The dialog ends with OK (button or double-click), Ignore (the optional Default button)
 * or Cancel. The caller then reads SelectedName and UseAsDefaultSelected, which also depend on the
 * ShowDefault and ShowUseAsDefault settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ModestRLib
{
    /// <summary>
    /// Lets the user pick the attribute field (of a KML's ExtendedData or a shapefile's table)
    /// whose values name each shape. The list shows each field with a few of its values.
    /// </summary>
    public class ImportKMLListFields : Form
    {
        private readonly Dictionary<string, HashSet<string>> fields;
        private Label lbExplaining;
        private ListBox lbFields;
        private Label lbValues;
        private CheckBox cbUseAsDefault;
        private Button btOK;
        private Button btDefault;
        private Button btCancel;

        public ImportKMLListFields(Dictionary<string, HashSet<string>> fields)
        {
            // A null map is treated as empty; the list is then empty and OK can never be enabled.
            this.fields = fields ?? new Dictionary<string, HashSet<string>>();
            Text = "Select field";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 330);

            lbExplaining = new Label { Location = new Point(12, 8), Size = new Size(416, 36),
                Text = "Select the field that has to be used to name each area:" };
            lbFields = new ListBox { Location = new Point(12, 48), Size = new Size(200, 220) };
            lbValues = new Label { Location = new Point(220, 48), Size = new Size(208, 220), BorderStyle = BorderStyle.FixedSingle };
            cbUseAsDefault = new CheckBox { Text = "Use as default", Location = new Point(12, 272), AutoSize = true, Visible = false };
            // OK starts disabled and is enabled only by the selection handler below, so it cannot
            // be used with nothing selected.
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 26), Location = new Point(176, 296), Enabled = false };
            // Default closes the dialog with Ignore, letting the caller tell it apart from OK and
            // Cancel; it stays hidden until ShowDefault is set.
            btDefault = new Button { Text = "Default", DialogResult = DialogResult.Ignore, Size = new Size(80, 26), Location = new Point(262, 296), Visible = false };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(80, 26), Location = new Point(348, 296) };

            foreach (string f in this.fields.Keys.OrderBy(k => k))
                lbFields.Items.Add(f);
            lbFields.SelectedIndexChanged += (s, e) =>
            {
                btOK.Enabled = lbFields.SelectedItem != null;
                HashSet<string> values;
                // A field with 30 values shows "30 different values:" followed by 12 of them.
                // HashSet order is unspecified, so which 12 appear is not fixed. A name missing
                // from the map or mapped to null leaves the panel blank.
                lbValues.Text = lbFields.SelectedItem != null && this.fields.TryGetValue((string)lbFields.SelectedItem, out values) && values != null
                    ? values.Count + " different values:" + Environment.NewLine + string.Join(Environment.NewLine, values.Take(12))
                    : "";
            };
            // Setting DialogResult on a modal form closes it, so a double-click acts as OK, but
            // only when an item is selected.
            lbFields.DoubleClick += (s, e) => { if (lbFields.SelectedItem != null) { DialogResult = DialogResult.OK; } };
            Controls.AddRange(new Control[] { lbExplaining, lbFields, lbValues, cbUseAsDefault, btOK, btDefault, btCancel });
            AcceptButton = btOK;
            CancelButton = btCancel;
        }

        /// <summary>Shows the "Default" button (use the file name instead of a field).</summary>
        private bool showDefault;
        /// <summary>
        /// Backing field for ShowUseAsDefault, also read by UseAsDefaultSelected.
        /// </summary>
        private bool showUseAsDefault;

        public bool ShowDefault
        {
            get { return showDefault; }
            set { showDefault = value; btDefault.Visible = value; }
        }

        /// <summary>Shows the "Use as default" check box.</summary>
        public bool ShowUseAsDefault
        {
            get { return showUseAsDefault; }
            set { showUseAsDefault = value; cbUseAsDefault.Visible = value; }
        }

        public string ExplainingText
        {
            get { return lbExplaining.Text; }
            set { lbExplaining.Text = value; }
        }

        /// <summary>Chosen field; null unless the dialog ended with OK and a field selected.</summary>
        public string SelectedName
        {
            get { return DialogResult == DialogResult.OK ? lbFields.SelectedItem as string : null; }
            set { lbFields.SelectedItem = value; }
        }

        public bool UseAsDefaultSelected
        {
            // If the check box was never shown, this reports false even when the box is checked.
            get { return showUseAsDefault && cbUseAsDefault.Checked; }
        }
    }
}
