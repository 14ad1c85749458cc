/*
 * Builds a fixed-size modal message form with a "don't show again" check box and an OK button,
 * optionally with Cancel. The static Show returns the DialogResult and passes back the check-box
 * state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TorleNo;

namespace ModestRLib
{
    /// <summary>
    /// Message box with a "Don't show this message again" check box.
    /// </summary>
    public class MessageBoxDontShowAgain : Form
    {
        private Label lbText;
        private CheckBox cbDontShow;
        private Button btOK;
        private Button btCancel;

        private MessageBoxDontShowAgain(string title, string text, bool showCancel)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 150);

            lbText = new Label { Text = text, Location = new Point(12, 12), Size = new Size(396, 76) };
            cbDontShow = new CheckBox { Text = "Don't show this message again", Location = new Point(12, 92), AutoSize = true };
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 26) };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(80, 26), Visible = showCancel };
            btCancel.Location = new Point(328, 116);
            // Without Cancel, OK moves into the right-hand slot that Cancel would use.
            btOK.Location = showCancel ? new Point(242, 116) : new Point(328, 116);
            Controls.AddRange(new Control[] { lbText, cbDontShow, btOK, btCancel });
            AcceptButton = btOK;
            // Escape maps to Cancel when Cancel is shown, otherwise to OK.
            CancelButton = showCancel ? btCancel : btOK;
        }

        /// <summary>
        /// Shows the message (OK, plus Cancel when showCancel). dontShowAgain receives the state of the
        /// check box; the box starts unchecked.
        /// </summary>
        public static DialogResult Show(string title, string text, bool showCancel, Form owner, ref bool dontShowAgain)
        {
            using (MessageBoxDontShowAgain dlg = new MessageBoxDontShowAgain(title, text, showCancel))
            {
                DialogResult res = DialogControlerWF.ShowDialogWF(dlg, owner);
                // The check box is read after the dialog closes but before the using block
                // disposes it. The incoming value of dontShowAgain is ignored and always
                // overwritten.
                dontShowAgain = dlg.cbDontShow.Checked;
                return res;
            }
        }
    }
}
