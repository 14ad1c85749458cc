/*
 * Builds the options dialog in code, with no designer file. OK and Cancel close it through their
 * DialogResult values, and afterwards the caller reads SelectedFormat and JPegQuality.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ModestRLib.Dialogs
{
    /// <summary>
    /// Options of a map exported as a picture: file format and JPEG quality.
    /// </summary>
    public class ExportMapAsImageOptionsForm : Form
    {
        public enum ImageFormat
        {
            JPEG,
            BMP
        }

        private RadioButton rbJPEG;
        private RadioButton rbBMP;
        private Label lbQuality;
        private NumericUpDown nudQuality;
        private Button btOK;
        private Button btCancel;

        public ExportMapAsImageOptionsForm()
        {
            Text = "Export map as image";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(260, 130);
            rbJPEG = new RadioButton { Text = "JPEG", Location = new Point(12, 12), AutoSize = true, Checked = true };
            rbBMP = new RadioButton { Text = "BMP", Location = new Point(12, 36), AutoSize = true };
            lbQuality = new Label { Text = "JPEG quality:", Location = new Point(100, 14), AutoSize = true };
            nudQuality = new NumericUpDown { Location = new Point(180, 10), Size = new Size(60, 20), Minimum = 1, Maximum = 100, Value = 90 };
            // The quality box is enabled only while JPEG is chosen. Since JPEG starts checked, it
            // also starts enabled.
            rbJPEG.CheckedChanged += (s, e) => nudQuality.Enabled = rbJPEG.Checked;
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 26), Location = new Point(82, 94) };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(80, 26), Location = new Point(168, 94) };
            Controls.AddRange(new Control[] { rbJPEG, rbBMP, lbQuality, nudQuality, btOK, btCancel });
            AcceptButton = btOK;
            CancelButton = btCancel;
        }

        public ImageFormat SelectedFormat
        {
            get { return rbBMP.Checked ? ImageFormat.BMP : ImageFormat.JPEG; }
            // Both buttons are set explicitly rather than relying on the radio group, so the form
            // is consistent even before it is shown.
            set { rbBMP.Checked = value == ImageFormat.BMP; rbJPEG.Checked = value == ImageFormat.JPEG; }
        }

        public long JPegQuality
        {
            // Minimum and Maximum are whole numbers and the default DecimalPlaces is 0, so the
            // cast loses nothing.
            get { return (long)nudQuality.Value; }
            // NumericUpDown throws ArgumentOutOfRangeException for values outside 1..100, so the
            // value is clamped first. For example, 150 becomes 100 and 0 becomes 1.
            set { nudQuality.Value = Math.Max(1, Math.Min(100, value)); }
        }
    }
}
