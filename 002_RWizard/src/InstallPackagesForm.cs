/*
 * Builds the install dialog in code as three docked strips: column captions on top, a scrolling
 * panel1 in the middle that starts empty, and a bottom strip with the manuals source, an all
 * toggle and Install/Cancel. The only behaviour of its own is the all toggle, which writes its
 * state into every box in Checkboxes. That list is empty until the caller adds boxes, so the
 * toggle does nothing before then. Buttons are placed from the right edge of the client width and
 * anchored so they stay there when the tool window is resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Lists packages with a tick for the package itself and one for its manual (RPackages.ShowInstallPackagesDialog
    /// puts labels and check boxes into panel1 and hands the enabled boxes over in Checkboxes). textBoxBaseURL is
    /// the repository folder the manuals (source .tar.gz) are fetched from.
    /// </summary>
    public class InstallPackagesForm : Form
    {
        public Panel panel1;
        public TextBox textBoxBaseURL;
        /// <summary>
        /// Only boxes in this list follow the all toggle; boxes put into panel1 but not added here
        /// keep their own state.
        /// </summary>
        public List<CheckBox> Checkboxes = new List<CheckBox>();
        public CheckBox checkBoxAll;
        public Button buttonOK;
        public Button buttonCancel;
        private Panel panelTop;
        private Panel panelBottom;
        private Label labelPackage;
        private Label labelColumn1;
        private Label labelColumn2;
        private Label labelBaseURL;

        /// <param name="Column1">Caption of the package column (x = 147 in panel1).</param>
        /// <param name="Column2">Caption of the manual column (x = 250 in panel1).</param>
        public InstallPackagesForm(string Column1, string Column2)
        {
            panel1 = new Panel();
            textBoxBaseURL = new TextBox();
            checkBoxAll = new CheckBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            panelTop = new Panel();
            panelBottom = new Panel();
            labelPackage = new Label();
            labelColumn1 = new Label();
            labelColumn2 = new Label();
            labelBaseURL = new Label();
            SuspendLayout();

            panelTop.Dock = DockStyle.Top;
            panelTop.Size = new Size(330, 24);
            labelPackage.Text = "package";
            labelPackage.Location = new Point(5, 5);
            labelPackage.AutoSize = true;
            labelColumn1.Text = Column1;
            labelColumn1.Location = new Point(140, 5);
            labelColumn1.AutoSize = true;
            labelColumn2.Text = Column2;
            labelColumn2.Location = new Point(240, 5);
            labelColumn2.AutoSize = true;
            panelTop.Controls.Add(labelPackage);
            panelTop.Controls.Add(labelColumn1);
            panelTop.Controls.Add(labelColumn2);

            panel1.Dock = DockStyle.Fill;
            // AutoScroll lets panel1 scroll when the rows added to it are taller than the space
            // between the two strips.
            panel1.AutoScroll = true;
            panel1.BorderStyle = BorderStyle.Fixed3D;
            panel1.Name = "panel1";

            panelBottom.Dock = DockStyle.Bottom;
            panelBottom.Size = new Size(330, 66);
            labelBaseURL.Text = "Manuals from:";
            labelBaseURL.Location = new Point(5, 8);
            labelBaseURL.AutoSize = true;
            textBoxBaseURL.Name = "textBoxBaseURL";
            textBoxBaseURL.Location = new Point(90, 5);
            textBoxBaseURL.Width = 230;
            // Anchored left and right, the box widens with the window while its left edge stays
            // after the caption.
            textBoxBaseURL.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            textBoxBaseURL.Text = RPackages.CranBaseURL;
            checkBoxAll.Text = "all";
            checkBoxAll.Location = new Point(5, 36);
            checkBoxAll.AutoSize = true;
            // Checked is set before the handler is attached, so this start value raises no
            // CheckedChanged. The caller's boxes start in whatever state it gives them, not in the
            // state set here.
            checkBoxAll.Checked = true;
            checkBoxAll.CheckedChanged += new EventHandler(checkBoxAll_CheckedChanged);
            buttonOK.Text = "Install";
            buttonOK.Size = new Size(75, 23);
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            buttonCancel.Text = "Cancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            panelBottom.Controls.Add(labelBaseURL);
            panelBottom.Controls.Add(textBoxBaseURL);
            panelBottom.Controls.Add(checkBoxAll);
            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);

            ClientSize = new Size(330, 380);
            // ClientSize is set first because these positions derive from it: width 330 puts
            // Cancel at x 247 and OK at x 164, each 75 wide with an 8-pixel gap between them.
            buttonCancel.Location = new Point(ClientSize.Width - 83, 34);
            buttonOK.Location = new Point(ClientSize.Width - 166, 34);
            // Fill is added before the Top and Bottom strips. Docking runs from the last-added
            // control back, so those strips get their edges first and panel1 takes the remainder.
            Controls.Add(panel1);
            Controls.Add(panelTop);
            Controls.Add(panelBottom);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Name = "InstallPackagesForm";
            Text = "Install packages";
            ResumeLayout(false);
        }

        /// <summary>
        /// Copies the all box's state onto each listed box, so toggling it overrides any single
        /// ticks the user made. Each assignment may raise that box's own CheckedChanged.
        /// </summary>
        private void checkBoxAll_CheckedChanged(object sender, EventArgs e)
        {
            foreach (CheckBox cb in Checkboxes)
            {
                cb.Checked = checkBoxAll.Checked;
            }
        }
    }
}
