/*
 * A fixed-size dialog with one checkbox, ticked by default, plus OK and Cancel buttons. After
 * ShowDialog the caller reads the DialogResult and the public checkBoxQuotationMarks. Enter and
 * Escape map to OK and Cancel through AcceptButton and CancelButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Properties of a viewer assigned to an argument in a manual extension: whether the values it
    /// writes are put between quotation marks.
    /// </summary>
    public class ViewerAssignationProperties : Form
    {
        public CheckBox checkBoxQuotationMarks;
        private Button buttonOK;
        private Button buttonCancel;

        public ViewerAssignationProperties()
        {
            Text = "Viewer assignation properties";
            ClientSize = new Size(300, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // Ticked by default, so values are quoted unless the user clears it.
            checkBoxQuotationMarks = new CheckBox { Text = "Use quotation marks", Location = new Point(12, 12), AutoSize = true, Checked = true, Name = "checkBoxQuotationMarks" };
            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(132, 52), Size = new Size(75, 25) };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(213, 52), Size = new Size(75, 25) };
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            Controls.Add(checkBoxQuotationMarks);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
        }
    }
}
