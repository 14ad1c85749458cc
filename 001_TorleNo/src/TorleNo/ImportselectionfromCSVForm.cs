/*
 * Collects CSV reading options through a small dialog built in code, then applies them in
 * ImportFromCSV. That method reads the whole file, splits each line with CSVUtils and parses the
 * two chosen columns into points. Column selectors are 1-based in the dialog and become 0-based
 * indexes. The two setters let a caller preload the separators before showing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// Options for reading one polygon from a CSV list of points (one point a row): field and
    /// decimal separators, header row, and the columns that hold longitude and latitude.
    /// </summary>
    public class ImportselectionfromCSVForm : Form
    {
        private Label lbFieldSep;
        private TextBox tbFieldSep;
        private Label lbDecimalSep;
        private TextBox tbDecimalSep;
        private CheckBox cbHeaders;
        private Label lbLonCol;
        private NumericUpDown nudLonCol;
        private Label lbLatCol;
        private NumericUpDown nudLatCol;
        private Button btOK;
        private Button btCancel;

        public ImportselectionfromCSVForm()
        {
            Text = "Import area from CSV";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 190);

            lbFieldSep = new Label { Text = "Field separator:", Location = new Point(12, 14), AutoSize = true };
            // Defaults to a semicolon; the box accepts at most one typed character.
            tbFieldSep = new TextBox { Text = ";", Location = new Point(160, 10), Size = new Size(40, 20), MaxLength = 1 };
            lbDecimalSep = new Label { Text = "Decimal separator:", Location = new Point(12, 42), AutoSize = true };
            tbDecimalSep = new TextBox { Text = ".", Location = new Point(160, 38), Size = new Size(40, 20), MaxLength = 1 };
            cbHeaders = new CheckBox { Text = "First row holds headers", Location = new Point(12, 68), AutoSize = true, Checked = true };
            lbLonCol = new Label { Text = "Longitude column:", Location = new Point(12, 100), AutoSize = true };
            nudLonCol = new NumericUpDown { Location = new Point(160, 96), Size = new Size(60, 20), Minimum = 1, Maximum = 1000, Value = 1 };
            lbLatCol = new Label { Text = "Latitude column:", Location = new Point(12, 128), AutoSize = true };
            nudLatCol = new NumericUpDown { Location = new Point(160, 124), Size = new Size(60, 20), Minimum = 1, Maximum = 1000, Value = 2 };
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 26), Location = new Point(122, 156) };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(80, 26), Location = new Point(208, 156) };
            Controls.AddRange(new Control[] { lbFieldSep, tbFieldSep, lbDecimalSep, tbDecimalSep, cbHeaders, lbLonCol, nudLonCol, lbLatCol, nudLatCol, btOK, btCancel });
            AcceptButton = btOK;
            CancelButton = btCancel;
        }

        public void SetCSVFieldSeparator(string separator)
        {
            // Only the first character is kept, matching the box's one-character limit. A null or
            // empty argument leaves the current value.
            if (!string.IsNullOrEmpty(separator)) tbFieldSep.Text = separator.Substring(0, 1);
        }

        public void SetDecimalSeparator(string separator)
        {
            if (!string.IsNullOrEmpty(separator)) tbDecimalSep.Text = separator.Substring(0, 1);
        }

        /// <summary>
        /// Reads the points (X = longitude, Y = latitude) of the file with the chosen options.
        /// Rows whose coordinates cannot be read are skipped (a first header row too).
        /// </summary>
        public List<PointF> ImportFromCSV(string file)
        {
            // An empty box falls back to ';'.
            char fieldSep = tbFieldSep.Text.Length > 0 ? tbFieldSep.Text[0] : ';';
            if (tbFieldSep.Text == "\\t") fieldSep = '\t';
            // Cloning the invariant format gives a writable copy that differs only in the
            // separators set below.
            NumberFormatInfo nfi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            nfi.NumberDecimalSeparator = tbDecimalSep.Text.Length > 0 ? tbDecimalSep.Text.Substring(0, 1) : ".";
            // The group separator becomes whichever of '.' and ',' the decimal separator is not.
            // NumberStyles.Float, used below, does not accept group separators in the text, so a
            // field such as 1,234.5 fails to parse and its row is dropped.
            nfi.NumberGroupSeparator = nfi.NumberDecimalSeparator == "," ? "." : ",";
            // The selectors are 1-based; the defaults 1 and 2 give indexes 0 and 1.
            int lonCol = (int)nudLonCol.Value - 1;
            int latCol = (int)nudLatCol.Value - 1;

            List<PointF> points = new List<PointF>();
            bool first = true;
            // ReadAllLines loads the whole file at once, and any IO exception passes to the
            // caller.
            foreach (string line in File.ReadAllLines(file))
            {
                // Only the very first line counts as the header, even if it is blank; later blank
                // lines are skipped as well.
                bool skip = first && cbHeaders.Checked;
                first = false;
                if (skip || string.IsNullOrWhiteSpace(line)) continue;
                List<string> fields = CSVUtils.CSVToData(line, fieldSep);
                // Rows with too few fields for either column are skipped; with columns 1 and 5,
                // for example, a row needs at least 5 fields.
                if (fields.Count <= Math.Max(lonCol, latCol)) continue;
                double lon, lat;
                // Both values must parse or the row is dropped. They are narrowed to float for
                // PointF, with X as longitude and Y as latitude.
                if (double.TryParse(fields[lonCol].Trim(), NumberStyles.Float, nfi, out lon) &&
                    double.TryParse(fields[latCol].Trim(), NumberStyles.Float, nfi, out lat))
                    points.Add(new PointF((float)lon, (float)lat));
            }
            return points;
        }
    }
}
