/*
 * General text-input dialog built entirely in code: the caption is set from outside and the answer
 * is read from richTextBox1 afterwards. OK and Cancel carry DialogResult values, so either one
 * closes the dialog when it is shown modally. The dialog opens at a fixed screen position rather
 * than centred on its owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Asks for a text: the caption (Text) says what, richTextBox1 holds the answer. button1 is OK,
    /// button2 Cancel (callers can hide it); checkBox1 is an optional option, hidden until a caller shows it.
    /// </summary>
    public class StringDialog : Form
    {
        public RichTextBox richTextBox1;
        public Button button1;
        public Button button2;
        public CheckBox checkBox1;
        private Panel panel1;

        public StringDialog()
        {
            richTextBox1 = new RichTextBox();
            button1 = new Button();
            button2 = new Button();
            checkBox1 = new CheckBox();
            panel1 = new Panel();
            SuspendLayout();

            richTextBox1.Dock = DockStyle.Fill;
            richTextBox1.Name = "richTextBox1";

            panel1.Dock = DockStyle.Bottom;
            panel1.Height = 36;

            checkBox1.Location = new Point(8, 9);
            checkBox1.AutoSize = true;
            checkBox1.Visible = false;
            checkBox1.Name = "checkBox1";

            button1.Text = "OK";
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            button1.DialogResult = DialogResult.OK;

            button2.Text = "Cancel";
            button2.Name = "button2";
            button2.Size = new Size(75, 23);
            button2.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            button2.DialogResult = DialogResult.Cancel;

            panel1.Controls.Add(checkBox1);
            panel1.Controls.Add(button1);
            panel1.Controls.Add(button2);

            ClientSize = new Size(420, 160);
            // The buttons are placed from the 420-pixel client width just set, with Cancel at 337
            // and OK at 254. The panel docks to the full width, and the Right anchor keeps them at
            // the edge when the dialog is resized.
            button2.Location = new Point(ClientSize.Width - 83, 6);
            button1.Location = new Point(ClientSize.Width - 166, 6);
            // The text box is added before the panel, so the panel is docked to the bottom first
            // and the text box fills the space above it.
            Controls.Add(richTextBox1);
            Controls.Add(panel1);
            AcceptButton = button1;
            CancelButton = button2;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            // With Manual start position, Location is used as given, in screen coordinates.
            StartPosition = FormStartPosition.Manual;
            Location = new Point(200, 200);
            ShowInTaskbar = false;
            Name = "StringDialog";
            Text = "";
            ResumeLayout(false);
        }
    }
}
