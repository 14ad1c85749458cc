/*
 * Notice dialog with one OK button and a checkbox, laid out at fixed coordinates. The message is
 * built once in the constructor from ProgramProperties.CurrentManualExtension, so it names the
 * extension that is current when the dialog is created. checkBox1 is public so its state can be
 * read after the dialog closes; the dialog stores nothing itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Tells that a change of the manual is kept in the current manual extension; checkBox1 is
    /// "do not show this message again".
    /// </summary>
    public class ShowManExMessage : Form
    {
        public CheckBox checkBox1;
        private Label label1;
        private Button buttonOK;

        public ShowManExMessage()
        {
            Text = "Manual extension";
            ClientSize = new Size(380, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            label1 = new Label
            {
                Location = new Point(12, 10),
                Size = new Size(356, 50),
                Text = "The change is stored in the manual extension \"" + ProgramProperties.CurrentManualExtension +
                       "\" when the function is accepted, and saved with the program settings."
            };
            checkBox1 = new CheckBox { Text = "Do not show this message again", Location = new Point(12, 66), AutoSize = true, Name = "checkBox1" };
            // Because this button carries DialogResult OK, clicking it closes the dialog when
            // shown modally, with no click handler needed.
            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(293, 88), Size = new Size(75, 25) };
            AcceptButton = buttonOK;
            Controls.Add(label1);
            Controls.Add(checkBox1);
            Controls.Add(buttonOK);
        }
    }
}
