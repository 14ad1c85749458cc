/*
 * Builds a resizable chooser in code: a caption, a multi-select list filling the middle and an
 * OK/Cancel strip. The list starts empty. The caller fills it and reads SelectedItems once the
 * dialog returns OK, which happens either from the button or from a double-click on a selected
 * entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Lets the user choose one or more of the attached packages (RPackages.UnloadLibrary and
    /// UnloadAndUninstallLibrary fill listBox1 and act on its SelectedItems after OK).
    /// </summary>
    public class PackageUnloadDialog : Form
    {
        public ListBox listBox1;
        public Button buttonOK;
        public Button buttonCancel;
        private Label label1;
        private Panel panel1;

        public PackageUnloadDialog()
        {
            listBox1 = new ListBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            label1 = new Label();
            panel1 = new Panel();
            SuspendLayout();

            label1.Dock = DockStyle.Top;
            label1.Height = 22;
            label1.Text = "Select the package(s):";
            label1.TextAlign = ContentAlignment.MiddleLeft;

            listBox1.Dock = DockStyle.Fill;
            listBox1.Name = "listBox1";
            // MultiExtended allows Shift and Ctrl ranges, so SelectedItems may hold several
            // packages at once.
            listBox1.SelectionMode = SelectionMode.MultiExtended;
            // IntegralHeight off lets the docked list take the exact height it is given instead of
            // shrinking to whole rows.
            listBox1.IntegralHeight = false;
            listBox1.DoubleClick += new EventHandler(listBox1_DoubleClick);

            panel1.Dock = DockStyle.Bottom;
            panel1.Size = new Size(260, 36);

            buttonOK.Text = "OK";
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(75, 23);
            buttonOK.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            buttonOK.DialogResult = DialogResult.OK;

            buttonCancel.Text = "Cancel";
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            buttonCancel.DialogResult = DialogResult.Cancel;

            panel1.Controls.Add(buttonOK);
            panel1.Controls.Add(buttonCancel);

            ClientSize = new Size(260, 320);
            // Width 260 places Cancel at x 177 and OK at x 94, 8 pixels apart. The anchors keep
            // them at the right as the window is resized.
            buttonCancel.Location = new Point(ClientSize.Width - 83, 6);
            buttonOK.Location = new Point(ClientSize.Width - 166, 6);
            Controls.Add(listBox1);
            Controls.Add(label1);
            Controls.Add(panel1);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Name = "PackageUnloadDialog";
            Text = "Packages";
            ResumeLayout(false);
        }

        /// <summary>
        /// Setting DialogResult on a modal form closes it with that result, so a double-click acts
        /// as OK. With nothing selected, the double-click is ignored and the dialog stays open.
        /// </summary>
        private void listBox1_DoubleClick(object sender, EventArgs e)
        {
            if (listBox1.SelectedItems.Count > 0)
            {
                DialogResult = DialogResult.OK;
            }
        }
    }
}
