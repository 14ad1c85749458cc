/*
 * Builds a fixed-size modal dialog in code and exposes the state of its controls as properties. A
 * caller can set defaults, show the dialog, and read the choices back after OK. Each property
 * reads its control at the moment it is read, so nothing is cached. The habitat choice is returned
 * as a set built from the radio buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ModestRLib.ColorUtils;

namespace TorleNo
{
    /// <summary>
    /// Display options for an imported ESRI ASC grid: transparency, colour scale, log scale and
    /// the habitats the raster is drawn on (all, only land, only sea).
    /// </summary>
    public class ImportRasterFileOptions : Form
    {
        private Label lbTransparency;
        private TrackBar tbTransparency;
        private Label lbColorScale;
        private ModestRCustomControls.ComboColorScaleSelector comboColorScaleSelector1;
        private CheckBox cbUseLogScale;
        private GroupBox gbHabitats;
        private RadioButton rbAllHabitats;
        private RadioButton rbLandHabitat;
        private RadioButton rbSeaHabitat;
        private Button btOK;
        private Button btCancel;

        public ImportRasterFileOptions()
        {
            Text = "Raster display options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 250);

            lbTransparency = new Label { Text = "Opacity:", Location = new Point(12, 16), AutoSize = true };
            // The range 0 to 255 matches a colour alpha byte, and the bar starts fully opaque at
            // 255.
            tbTransparency = new TrackBar { Location = new Point(100, 8), Size = new Size(208, 40), Minimum = 0, Maximum = 255, Value = 255, TickFrequency = 32 };
            lbColorScale = new Label { Text = "Colour scale:", Location = new Point(12, 60), AutoSize = true };
            comboColorScaleSelector1 = new ModestRCustomControls.ComboColorScaleSelector { Location = new Point(100, 56), Size = new Size(208, 21) };
            cbUseLogScale = new CheckBox { Text = "Use logarithmic scale", Location = new Point(12, 88), AutoSize = true };
            gbHabitats = new GroupBox { Text = "Show on habitats", Location = new Point(12, 114), Size = new Size(296, 90) };
            // Checked by default, so a dialog left untouched applies the raster to both land and
            // sea.
            rbAllHabitats = new RadioButton { Text = "All", Location = new Point(10, 20), AutoSize = true, Checked = true };
            rbLandHabitat = new RadioButton { Text = "Only land", Location = new Point(10, 42), AutoSize = true };
            rbSeaHabitat = new RadioButton { Text = "Only sea", Location = new Point(10, 64), AutoSize = true };
            gbHabitats.Controls.AddRange(new Control[] { rbAllHabitats, rbLandHabitat, rbSeaHabitat });
            // The DialogResult on each button makes ShowDialog return OK or Cancel without click
            // handlers. AcceptButton and CancelButton tie Enter and Esc to them.
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 26), Location = new Point(142, 214) };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(80, 26), Location = new Point(228, 214) };
            Controls.AddRange(new Control[] { lbTransparency, tbTransparency, lbColorScale, comboColorScaleSelector1, cbUseLogScale, gbHabitats, btOK, btCancel });
            AcceptButton = btOK;
            CancelButton = btCancel;
        }

        /// <summary>Alpha of the raster colours, 0 (invisible) to 255 (opaque).</summary>
        public int TransparencyAlpha
        {
            get { return tbTransparency.Value; }
            // The value is clamped because TrackBar.Value throws outside Minimum to Maximum; for
            // example 300 becomes 255 and -5 becomes 0.
            set { tbTransparency.Value = Math.Max(0, Math.Min(255, value)); }
        }

        public ColorScale.Style ColorScaleStyle
        {
            // There is no setter: the style is worked out from the combo's current selection on
            // each read.
            get { return ColorScale.ComboSelectionToStyle(comboColorScaleSelector1.SelectedColorScale); }
        }

        public bool UseLogScale
        {
            get { return cbUseLogScale.Checked; }
            set { cbUseLogScale.Checked = value; }
        }

        /// <summary>A new set on each call: All gives {Land, Sea}, "Only land" {Land}, "Only sea" {Sea}.</summary>
        public HashSet<PolygonType> AssociatedHabitat
        {
            get
            {
                HashSet<PolygonType> habOptions = new HashSet<PolygonType>();
                // The three radio buttons share one group box and so exclude each other. Only the
                // All option adds both habitats.
                if (rbAllHabitats.Checked || rbLandHabitat.Checked)
                    habOptions.Add(PolygonType.Land);
                if (rbAllHabitats.Checked || rbSeaHabitat.Checked)
                    habOptions.Add(PolygonType.Sea);
                return habOptions;
            }
        }
    }
}
