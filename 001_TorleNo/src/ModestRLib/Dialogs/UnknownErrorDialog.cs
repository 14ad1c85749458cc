/*
 * Shows an unexpected exception in a modal dialog. A short message with the top-level error text
 * sits above a read-only box that holds the whole chain of exceptions, and a button copies that
 * chain. A null exception gives the text "unknown" and an empty details box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ModestRLib.Dialogs
{
    /// <summary>
    /// Dialog shown for an unexpected error: a short message plus the error details
    /// (type, message, stack trace, inner errors), which can be copied.
    /// </summary>
    public class UnknownErrorDialog : Form
    {
        private readonly Exception error;
        private Label lbMessage;
        private TextBox tbDetails;
        private Button btOK;
        private Button btCopy;

        public UnknownErrorDialog(Exception err)
        {
            error = err;
            Text = "Error";
            Size = new Size(600, 380);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            lbMessage = new Label
            {
                Dock = DockStyle.Top, Height = 56, Padding = new Padding(8),
                Text = "Oops...An unexpected error has been detected and the operation may have not been completed." + Environment.NewLine +
                       "Error: " + (err != null ? err.Message : "unknown")
            };
            tbDetails = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill,
                Text = Details(err), BackColor = SystemColors.Window };
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 26), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            btOK.Location = new Point(bottom.Width - 90, 5);
            btCopy = new Button { Text = "Copy", Size = new Size(80, 26), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            btCopy.Location = new Point(bottom.Width - 180, 5);
            // Copies only the details, not the short message; clipboard errors are ignored.
            btCopy.Click += (s, e) => { try { Clipboard.SetText(tbDetails.Text); } catch { } };
            bottom.Controls.Add(btOK);
            bottom.Controls.Add(btCopy);
            // The fill box is added first so that the docked label and bottom panel take their
            // strips before it fills the rest.
            Controls.Add(tbDetails);
            Controls.Add(lbMessage);
            Controls.Add(bottom);
            AcceptButton = btOK;
            CancelButton = btOK;
        }

        public Exception Error { get { return error; } }

        private static string Details(Exception err)
        {
            if (err == null) return "";
            string s = "";
            // Walks from the outer exception down the InnerException chain, outermost first. Each
            // entry holds the full type name, the message, the stack trace and a blank line.
            for (Exception e = err; e != null; e = e.InnerException)
                s += e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine + Environment.NewLine;
            return s;
        }
    }
}
