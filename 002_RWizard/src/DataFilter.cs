/*
 * Builds a filter expression from three boxes: a column, an operator and a value. Columns,
 * IsNumeric and Values are parallel lists that share one index. Picking a column lists its known
 * values. AND or OR appends the built condition to the editable expression, and after ShowDialog
 * the caller reads GetExpression and tells the buttons apart by DialogResult.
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
    /// Builds a filter expression for the data panel: conditions "[column] op value" joined with AND /
    /// OR (text values between single quotes). "Filter" (OK) filters the grid too; "R command only"
    /// (Yes) only sets the R subset command; an empty expression removes the filter.
    /// </summary>
    public class DataFilter : Form
    {
        private ComboBox comboBoxColumn;
        private ComboBox comboBoxOperator;
        private ComboBox comboBoxValue;
        private Button buttonAnd;
        private Button buttonOr;
        private TextBox textBoxExpression;
        private Button buttonFilter;
        private Button buttonCommandOnly;
        private Button buttonCancel;
        private ArrayList Columns;
        private List<bool> IsNumeric;
        private List<HashSet<string>> Values;

        public DataFilter(ArrayList Columns, List<bool> IsNumeric, List<HashSet<string>> Values, string Filter)
        {
            this.Columns = Columns;
            this.IsNumeric = IsNumeric;
            this.Values = Values;
            Text = "Data filter";
            ClientSize = new Size(520, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;

            comboBoxColumn = new ComboBox { Location = new Point(10, 12), Size = new Size(170, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            comboBoxOperator = new ComboBox { Location = new Point(186, 12), Size = new Size(60, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            comboBoxOperator.Items.AddRange(new object[] { "==", "!=", ">", ">=", "<", "<=" });
            comboBoxOperator.SelectedIndex = 0;
            comboBoxValue = new ComboBox { Location = new Point(252, 12), Size = new Size(150, 21) };
            buttonAnd = new Button { Text = "AND", Location = new Point(408, 11), Size = new Size(48, 23) };
            buttonOr = new Button { Text = "OR", Location = new Point(460, 11), Size = new Size(48, 23) };
            // The box starts with the current filter, so new conditions extend it.
            textBoxExpression = new TextBox { Location = new Point(10, 46), Size = new Size(498, 130), Multiline = true, ScrollBars = ScrollBars.Vertical, Text = Filter ?? "" };
            buttonFilter = new Button { Text = "Filter", DialogResult = DialogResult.OK, Location = new Point(218, 192), Size = new Size(90, 25) };
            buttonCommandOnly = new Button { Text = "R command only", DialogResult = DialogResult.Yes, Location = new Point(314, 192), Size = new Size(110, 25) };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(430, 192), Size = new Size(78, 25) };
            CancelButton = buttonCancel;
            buttonAnd.Click += (s, e) => AddCondition("AND");
            buttonOr.Click += (s, e) => AddCondition("OR");
            comboBoxColumn.SelectedIndexChanged += new EventHandler(comboBoxColumn_SelectedIndexChanged);
            Controls.AddRange(new Control[] { comboBoxColumn, comboBoxOperator, comboBoxValue, buttonAnd, buttonOr, textBoxExpression, buttonFilter, buttonCommandOnly, buttonCancel });

            foreach (object c in Columns) comboBoxColumn.Items.Add(c.ToString());
            // The handler is attached before this selection, so the first column's values are
            // listed straight away.
            if (comboBoxColumn.Items.Count > 0) comboBoxColumn.SelectedIndex = 0;
        }

        private void comboBoxColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBoxValue.Items.Clear();
            int idx = comboBoxColumn.SelectedIndex;
            if (Values == null || idx < 0 || idx >= Values.Count) return;
            // Values are sorted as strings and capped at 1000. The box keeps its editable default
            // style, so other values can be typed.
            foreach (string v in Values[idx].OrderBy(x => x).Take(1000)) comboBoxValue.Items.Add(v);
        }

        /// <summary>The condition of the three boxes, e.g. [Country]=='Spain' or [Year]>=2000.</summary>
        public string BuildCondition(string Column, string Operator, string Value)
        {
            // IndexOf compares by Equals, so a column counts as numeric only when a Columns item
            // equals this name string; with no match the value is quoted as text.
            int idx = Columns.IndexOf(Column);
            bool numeric = IsNumeric != null && idx >= 0 && idx < IsNumeric.Count && IsNumeric[idx];
            // Numeric values are trimmed and use a dot, so " 3,5" becomes 3.5. For text, single
            // quotes are removed before quoting, so O'Neil becomes 'ONeil'.
            string v = numeric ? Value.Trim().Replace(',', '.') : "'" + Value.Replace("'", "") + "'";
            return "[" + Column + "]" + Operator + v;
        }

        private void AddCondition(string Join)
        {
            if (comboBoxColumn.SelectedItem == null) return;
            // The operator is never null, because index 0 is set in the constructor and the list
            // allows no typing.
            string cond = BuildCondition(comboBoxColumn.SelectedItem.ToString(), comboBoxOperator.SelectedItem.ToString(), comboBoxValue.Text);
            string t = textBoxExpression.Text.Trim();
            // The first condition stands alone and Join is dropped; later ones are appended, so
            // [A]==1 followed by OR on column B with value x gives [A]==1 OR [B]=='x'.
            textBoxExpression.Text = t == "" ? cond : t + " " + Join + " " + cond;
        }

        public string GetExpression()
        {
            // An empty result means the filter is to be removed.
            return textBoxExpression.Text.Trim();
        }
    }
}
