/*
 * Dialog that returns one or more chosen entries, or a typed formula, as a single R text. Multi
 * picks which of the two lists is shown, RemoveQuotes decides whether entries are wrapped in
 * double quotes, and ColumnMode shows the Vector/Formula selector. In formula mode the formula box
 * is visible and double clicks append list entries to it. GetValues then returns the formula;
 * otherwise ToRVector turns the chosen entries into an R literal. The lists start empty and are
 * public so they can be filled from outside.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Picks one value (listBox1) or several (checkedListBoxValues) of an argument's value list or of
    /// the data columns. comboBoxVectorFormula: 0 gives an R vector ("x" or c("a","b")), 1 a formula
    /// typed in the formula box, where a double click on a value adds it.
    /// </summary>
    public class SelectValueDialog : Form
    {
        public CheckedListBox checkedListBoxValues;
        public ListBox listBox1;
        public ComboBox comboBoxVectorFormula;
        private TextBox textBoxFormula;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelBottom;
        private bool Multi;
        private bool RemoveQuotes;

        public SelectValueDialog(bool Multi, bool RemoveQuotes, bool ColumnMode)
        {
            this.Multi = Multi;
            this.RemoveQuotes = RemoveQuotes;
            Text = ColumnMode ? "Select data columns" : "Select values";
            Size = new Size(320, 420);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;

            checkedListBoxValues = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Name = "checkedListBoxValues", Visible = Multi };
            listBox1 = new ListBox { Dock = DockStyle.Fill, Name = "listBox1", Visible = !Multi };
            textBoxFormula = new TextBox { Dock = DockStyle.Top, Name = "textBoxFormula", Visible = false };
            // No index is selected here, so SelectedIndex starts at -1. Every check compares with
            // 1, so -1 behaves like "Vector".
            comboBoxVectorFormula = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Name = "comboBoxVectorFormula" };
            comboBoxVectorFormula.Items.AddRange(new object[] { "Vector", "Formula" });
            comboBoxVectorFormula.Visible = ColumnMode;
            comboBoxVectorFormula.SelectedIndexChanged += new EventHandler(comboBoxVectorFormula_SelectedIndexChanged);
            checkedListBoxValues.DoubleClick += new EventHandler(Values_DoubleClick);
            listBox1.DoubleClick += new EventHandler(Values_DoubleClick);

            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            // panelBottom.Width is still its default at this point, so both offsets are measured
            // from that width. The Right anchor then keeps the same gap to the right edge once
            // docking widens the panel.
            buttonCancel.Location = new Point(panelBottom.Width - 80, 6);
            buttonOK.Location = new Point(panelBottom.Width - 160, 6);
            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;

            // Docking runs from the last-added control backwards. The panel takes the bottom, the
            // combo box the top, and the formula box sits under the combo box. Whichever list is
            // visible fills the rest.
            Controls.Add(checkedListBoxValues);
            Controls.Add(listBox1);
            Controls.Add(textBoxFormula);
            Controls.Add(comboBoxVectorFormula);
            Controls.Add(panelBottom);
        }

        private void comboBoxVectorFormula_SelectedIndexChanged(object sender, EventArgs e)
        {
            textBoxFormula.Visible = comboBoxVectorFormula.SelectedIndex == 1;
        }

        private void Values_DoubleClick(object sender, EventArgs e)
        {
            if (comboBoxVectorFormula.SelectedIndex != 1) return;
            // The cast works for both lists because CheckedListBox derives from ListBox.
            ListBox lb = (ListBox)sender;
            if (lb.SelectedItem == null) return;
            string t = textBoxFormula.Text.TrimEnd();
            // Example joins: "" gives "x"; "y ~" gives "y ~ x"; "y ~ a" gives "y ~ a + x". A
            // trailing "+" or "*" only gets a space.
            if (t != "" && !t.EndsWith("~") && !t.EndsWith("+") && !t.EndsWith("*")) t += " + ";
            else if (t != "") t += " ";
            textBoxFormula.Text = t + lb.SelectedItem.ToString();
        }

        public void SetFormula(string Formula)
        {
            textBoxFormula.Text = Formula;
            // This shows the box without changing the combo box. GetValues returns the formula
            // only while "Formula" (index 1) is selected.
            textBoxFormula.Visible = true;
        }

        /// <summary>The selection as an R literal: "x", c("a","b"), or the formula.</summary>
        public string GetValues()
        {
            if (comboBoxVectorFormula.SelectedIndex == 1)
                return textBoxFormula.Text.Trim();
            List<string> sel = new List<string>();
            if (Multi)
            {
                foreach (object o in checkedListBoxValues.CheckedItems) sel.Add(o.ToString());
            }
            else
            {
                // In single mode the ListBox keeps its default one-item selection, so this adds at
                // most one entry.
                foreach (object o in listBox1.SelectedItems) sel.Add(o.ToString());
            }
            return ToRVector(sel, RemoveQuotes);
        }

        /// <summary>"" for none, one value, or c(...) for several; quoted unless RemoveQuotes.</summary>
        public static string ToRVector(List<string> Values, bool RemoveQuotes)
        {
            // Example: ["a","b"] gives c("a", "b"), or c(a, b) with RemoveQuotes. A single "a"
            // gives "a" with its quotes, and no entries give "".
            List<string> q = new List<string>();
            foreach (string s in Values) q.Add(RemoveQuotes ? s : "\"" + s + "\"");
            if (q.Count == 0) return "";
            if (q.Count == 1) return q[0];
            return "c(" + string.Join(", ", q.ToArray()) + ")";
        }
    }
}
