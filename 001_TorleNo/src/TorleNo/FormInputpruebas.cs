/*
 * Builds and shows a modal one-line text prompt, returns which button closed it, and writes the
 * typed text back through the ref argument. InputBox keeps the form, the text box and the
 * empty-text flag in static fields because the OK click handler reads them to decide whether the
 * dialog may close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorleNo
{
    public class FormInputpruebas
        {
            /// <summary>
            /// The click handler reads these static fields, so they always refer to the dialog most
            /// recently built by InputBox.
            /// </summary>
            private static TextBox textBox;
            private static Form form;
            private static bool AcceptNullString = false;

            public static DialogResult InputBox(String title, String promptText, ref String value, bool acceptNullString = false)
            {
                form = new Form();
                Label label = new Label();
                textBox = new TextBox();
                Button buttonOk = new Button();
                Button buttonCancel = new Button();
                AcceptNullString = acceptNullString;
                form.Text = title;
                label.Text = promptText;
                textBox.Text = value;
                buttonOk.Text = "OK";
                buttonCancel.Text = "Cancel";
                buttonOk.DialogResult = DialogResult.OK;
                buttonCancel.DialogResult = DialogResult.Cancel;
                label.SetBounds(9, 20, 372, 13);
                textBox.SetBounds(12, 36, 372, 20);
                buttonOk.SetBounds(228, 72, 75, 23);
                buttonCancel.SetBounds(309, 72, 75, 23);
                label.AutoSize = true;
                textBox.Anchor = textBox.Anchor | AnchorStyles.Right;
                buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.ClientSize = new Size(396, 107);
                form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
                // The width follows the auto-sized label, with a minimum of 300. For example, a
                // label ending at x=100 gives width 300, so the right-anchored text box and
                // buttons move or shrink by 96 from the 396 set above.
                form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.CancelButton = buttonCancel;
                buttonOk.Click += new EventHandler(btOK_Click);
                DialogResult dialogResult = DialogControlerWF.ShowDialogWF(form);
                // The text is copied back whatever the result, so after Cancel the caller's value
                // still holds what was typed.
                value = textBox.Text;
                textBox = null;
                form.Dispose();
                form = null;
                return dialogResult;
            }

            /// <summary>
            /// This runs after the OK button has already set the form's result to OK. Empty or
            /// whitespace text is refused unless acceptNullString was passed, and resetting
            /// DialogResult to None keeps the dialog open so the user can retry.
            /// </summary>
            private static void btOK_Click(object sender, EventArgs e)
            {
                if (AcceptNullString)
                {
                    form.DialogResult = DialogResult.OK;
                }
                else if (!string.IsNullOrWhiteSpace(textBox.Text))
                {
                    form.DialogResult = DialogResult.OK;
                }
                else
                {
                    MessageBoxWF.Show(form, "Error: you must enter a text", "Error",
                                         MessageBoxButtons.OK, MessageBoxIcon.Error);
                    form.DialogResult = DialogResult.None;
                }

            }
        
}
}
