using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Sorts the rows of a DataGridView by one column: numerically when both cells are numbers
    /// (either decimal mark), otherwise as text; empty cells go last.
    /// </summary>
    public class RowComparer : IComparer
    {
        private int Column;
        private int Sign;

        public RowComparer(int Column, SortOrder Order)
        {
            this.Column = Column;
            Sign = Order == SortOrder.Descending ? -1 : 1;
        }

        public int Compare(object x, object y)
        {
            DataGridViewRow r1 = (DataGridViewRow)x;
            DataGridViewRow r2 = (DataGridViewRow)y;
            string s1 = Convert.ToString(r1.Cells[Column].Value);
            string s2 = Convert.ToString(r2.Cells[Column].Value);
            if (s1 == "" && s2 == "") return 0;
            if (s1 == "") return 1;
            if (s2 == "") return -1;
            double d1, d2;
            if (ToDouble(s1, out d1) && ToDouble(s2, out d2))
                return Sign * d1.CompareTo(d2);
            return Sign * string.Compare(s1, s2, StringComparison.CurrentCulture);
        }

        private static bool ToDouble(string s, out double d)
        {
            return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }
}
