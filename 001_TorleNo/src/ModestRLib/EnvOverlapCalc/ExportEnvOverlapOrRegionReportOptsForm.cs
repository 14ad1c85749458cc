/*
 * Modal dialog that gathers report export options: short or full report, a polar grid size and a
 * number of null test passes. The caller builds it with a mode, which only sets the title, shows
 * or hides the two option panels, shows the dialog and then reads the properties after it closes
 * through the OK or Cancel button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ModestRLib.EnvOverlapCalc
{
    /// <summary>
    /// Opciones de exportación de un informe de solapamiento ambiental o de regiones de una capa: informe corto o completo,
    /// tamaño de la rejilla polar (panel de tolerancia) y número de pasadas del test nulo (panel del test nulo).
    /// </summary>
    public class ExportEnvOverlapOrRegionReportOptsForm : Form
    {
        /// <summary>
        /// In the shown code the mode only chooses the window title; the controls are the same for
        /// both values.
        /// </summary>
        public enum ReportMode
        {
            OverlapReport,
            RegionReport
        }

        private RadioButton rbShortReport;
        private RadioButton rbFullReport;
        private Panel panelTolerance;
        private NumericUpDown nudGridSize;
        private Panel panelNullTest;
        private NumericUpDown nudNullTest;
        private Button btOK;
        private Button btCancel;

        public ExportEnvOverlapOrRegionReportOptsForm(ReportMode mode)
        {
            InitializeComponent();
            this.Mode = mode;
            this.Text = mode == ReportMode.RegionReport ? "Region report options" : "Environmental overlap report options";
        }

        public ReportMode Mode { get; private set; }

        /// <summary>
        /// Control.Visible reads false while the dialog itself is not shown, so set this before
        /// ShowDialog instead of reading it back earlier.
        /// </summary>
        public bool ShowPanelTolerance
        {
            get { return panelTolerance.Visible; }
            set { panelTolerance.Visible = value; }
        }

        public bool ShowPanelNullTest
        {
            get { return panelNullTest.Visible; }
            set { panelNullTest.Visible = value; }
        }

        public bool ShortReport
        {
            get { return rbShortReport.Checked; }
            // Both radio buttons are set by hand, so ShortReport = false turns the full report on
            // and the pair never ends with both unchecked.
            set { rbShortReport.Checked = value; rbFullReport.Checked = !value; }
        }

        public bool FullReport
        {
            get { return rbFullReport.Checked; }
            set { rbFullReport.Checked = value; rbShortReport.Checked = !value; }
        }

        /// <summary>tamaño (celdas por lado) de la rejilla del plano polar</summary>
        public int GridSize
        {
            get { return (int)nudGridSize.Value; }
            // The value is clamped to the spinner range 2 to 5000 before assignment, since
            // NumericUpDown throws outside its range; for example, 1 becomes 2 and 6000 becomes
            // 5000.
            set { nudGridSize.Value = Math.Max(nudGridSize.Minimum, Math.Min(nudGridSize.Maximum, value)); }
        }

        public int NullTestPasses
        {
            get { return (int)nudNullTest.Value; }
            // Same clamp for the range 0 to 100000, so a value of -3 is stored as 0.
            set { nudNullTest.Value = Math.Max(nudNullTest.Minimum, Math.Min(nudNullTest.Maximum, value)); }
        }

        private void InitializeComponent()
        {
            rbShortReport = new RadioButton { Text = "Short report (images and CSV summary)", Location = new Point(12, 12), AutoSize = true, Checked = true };
            rbFullReport = new RadioButton { Text = "Full report (also X, Y and density ASC rasters)", Location = new Point(12, 36), AutoSize = true };

            panelTolerance = new Panel { Location = new Point(12, 64), Size = new Size(360, 30) };
            panelTolerance.Controls.Add(new Label { Text = "Polar grid size (cells per side):", Location = new Point(0, 6), AutoSize = true });
            nudGridSize = new NumericUpDown { Location = new Point(240, 3), Width = 100, Minimum = 2, Maximum = 5000, Value = 100 };
            panelTolerance.Controls.Add(nudGridSize);

            panelNullTest = new Panel { Location = new Point(12, 98), Size = new Size(360, 30) };
            panelNullTest.Controls.Add(new Label { Text = "Null test passes:", Location = new Point(0, 6), AutoSize = true });
            nudNullTest = new NumericUpDown { Location = new Point(240, 3), Width = 100, Minimum = 0, Maximum = 100000, Value = 0 };
            panelNullTest.Controls.Add(nudNullTest);

            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(216, 140), Size = new Size(75, 26) };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, 140), Size = new Size(75, 26) };

            this.ClientSize = new Size(384, 178);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AcceptButton = btOK;
            this.CancelButton = btCancel;
            this.Controls.AddRange(new Control[] { rbShortReport, rbFullReport, panelTolerance, panelNullTest, btOK, btCancel });
        }
    }
}
