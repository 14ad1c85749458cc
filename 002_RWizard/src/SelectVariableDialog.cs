/*
 * Dialog for choosing one data column and then one or more of its distinct values. The choice is
 * returned as an R literal through the shared SelectValueDialog.ToRVector. Columns and Values are
 * parallel: the value set at a column's index in Columns belongs to that column. The constructor
 * fills the column box, filtered by FirstValues when that is non-empty, then selects the first
 * entry. That raises the change handler, which loads the chosen column's sorted values into
 * whichever list Multi made visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Picks values of one data column: the column (only those given in FirstValues, when another
    /// argument has already chosen them) and one or several of its distinct values.
    /// GetSelection gives them as an R literal ("x" or c("a","b")).
    /// </summary>
    public class SelectVariableDialog : Form
    {
        private ComboBox comboBoxColumn;
        private CheckedListBox checkedListBoxValues;
        private ListBox listBoxValues;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelBottom;
        private ArrayList Columns;
        private List<HashSet<string>> Values;
        private bool Multi;
        private bool RemoveQuotes;

        public SelectVariableDialog(ArrayList Columns, List<HashSet<string>> Values, List<string> FirstValues, bool Multi, bool RemoveQuotes)
        {
            this.Columns = Columns;
            this.Values = Values;
            this.Multi = Multi;
            this.RemoveQuotes = RemoveQuotes;
            Text = "Select data values";
            Size = new Size(320, 440);
            StartPosition = FormStartPosition.CenterParent;

            comboBoxColumn = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            checkedListBoxValues = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Visible = Multi };
            listBoxValues = new ListBox { Dock = DockStyle.Fill, Visible = !Multi };
            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(40, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(120, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            Controls.Add(checkedListBoxValues);
            Controls.Add(listBoxValues);
            Controls.Add(comboBoxColumn);
            Controls.Add(panelBottom);

            foreach (object c in Columns)
            {
                string name = c.ToString();
                // A null or empty FirstValues keeps every column. Otherwise only names it contains
                // are listed; for example, FirstValues ["age"] leaves just "age".
                if (FirstValues != null && FirstValues.Count > 0 && !FirstValues.Contains(name)) continue;
                comboBoxColumn.Items.Add(name);
            }
            // The handler is attached before index 0 is selected, so that first selection already
            // loads its values.
            comboBoxColumn.SelectedIndexChanged += new EventHandler(comboBoxColumn_SelectedIndexChanged);
            if (comboBoxColumn.Items.Count > 0) comboBoxColumn.SelectedIndex = 0;
        }

        private void comboBoxColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            checkedListBoxValues.Items.Clear();
            listBoxValues.Items.Clear();
            // The selected name is looked up among the entries of Columns, so it is found when
            // those entries are equal strings. A miss, a null Values, or a Values list too short
            // for the index leaves both lists empty.
            int idx = Columns.IndexOf(comboBoxColumn.SelectedItem);
            if (idx < 0 || Values == null || idx >= Values.Count) return;
            // Each value appears once, because it comes from a set, and values are sorted with the
            // default string ordering.
            foreach (string v in Values[idx].OrderBy(x => x))
            {
                if (Multi) checkedListBoxValues.Items.Add(v);
                else listBoxValues.Items.Add(v);
            }
        }

        public string GetSelection()
        {
            List<string> sel = new List<string>();
            // With nothing checked or selected, the list stays empty and ToRVector returns "".
            if (Multi)
                foreach (object o in checkedListBoxValues.CheckedItems) sel.Add(o.ToString());
            else if (listBoxValues.SelectedItem != null)
                sel.Add(listBoxValues.SelectedItem.ToString());
            return SelectValueDialog.ToRVector(sel, RemoveQuotes);
        }
    }
}
