/*
 * Builds the repository install dialog in code: a grid that fills the window over a bottom strip
 * that chooses the repository source and holds Install/Cancel. The grid stays empty until the
 * caller adds one row per package. The source choice starts from ProgramProperties: AutoRepository
 * decides which radio button is on, and Repository fills the URL box. Nothing here reads the grid
 * or the choice back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// All packages of the repository in a grid (column 0 name, column 1 tick), filled and read by
    /// RPackages.ShowInstallPackagesDialogCRAN. radioButton1 installs from R's repository setting,
    /// radioButton2 from the URL in textBoxBaseURL.
    /// </summary>
    public class InstallPackagesFormCRAN : Form
    {
        public DataGridView dataGridView1;
        public RadioButton radioButton1;
        public RadioButton radioButton2;
        public TextBox textBoxBaseURL;
        public Button buttonOK;
        public Button buttonCancel;
        private Panel panelBottom;

        public InstallPackagesFormCRAN()
        {
            dataGridView1 = new DataGridView();
            radioButton1 = new RadioButton();
            radioButton2 = new RadioButton();
            textBoxBaseURL = new TextBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            panelBottom = new Panel();
            SuspendLayout();

            dataGridView1.Name = "dataGridView1";
            dataGridView1.Dock = DockStyle.Fill;
            // With adding and deleting off, the grid shows no blank new-row line, so every row
            // read back is a package the caller put there.
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            DataGridViewTextBoxColumn ColumnName = new DataGridViewTextBoxColumn();
            ColumnName.HeaderText = "Package";
            ColumnName.Name = "ColumnName";
            // The name column is read-only, which leaves the tick column as the only cell the user
            // can change.
            ColumnName.ReadOnly = true;
            ColumnName.FillWeight = 80;
            DataGridViewCheckBoxColumn ColumnInstall = new DataGridViewCheckBoxColumn();
            ColumnInstall.HeaderText = "Install";
            ColumnInstall.Name = "ColumnInstall";
            // With AutoSizeColumnsMode Fill, the weights split the width 80 to 20; a grid about
            // 330 pixels wide gives roughly 264 and 66.
            ColumnInstall.FillWeight = 20;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { ColumnName, ColumnInstall });

            panelBottom.Dock = DockStyle.Bottom;
            panelBottom.Size = new Size(330, 90);
            radioButton1.Text = "R's repository";
            radioButton1.Location = new Point(5, 5);
            radioButton1.AutoSize = true;
            // The two radio buttons get complementary values and share panelBottom, so exactly one
            // is on when the dialog opens. It is the URL button when AutoRepository is true,
            // otherwise R's own setting.
            radioButton1.Checked = !ProgramProperties.AutoRepository;
            radioButton2.Text = "Repository:";
            radioButton2.Location = new Point(5, 29);
            radioButton2.AutoSize = true;
            textBoxBaseURL.Name = "textBoxBaseURL";
            textBoxBaseURL.Location = new Point(100, 28);
            textBoxBaseURL.Width = 220;
            textBoxBaseURL.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            // The URL box is filled whichever button is on, so switching to it shows the stored
            // repository.
            textBoxBaseURL.Text = ProgramProperties.Repository;
            radioButton2.Checked = ProgramProperties.AutoRepository;
            buttonOK.Text = "Install";
            buttonOK.Size = new Size(75, 23);
            buttonOK.DialogResult = DialogResult.OK;
            buttonOK.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            buttonCancel.Text = "Cancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            panelBottom.Controls.Add(radioButton1);
            panelBottom.Controls.Add(radioButton2);
            panelBottom.Controls.Add(textBoxBaseURL);
            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);

            ClientSize = new Size(330, 450);
            // These positions follow ClientSize: width 330 gives Cancel x 247 and OK x 164 at y 60
            // inside the 90-high strip. Right and bottom anchors keep them in that corner on
            // resize.
            buttonCancel.Location = new Point(ClientSize.Width - 83, 60);
            buttonOK.Location = new Point(ClientSize.Width - 166, 60);
            // The grid is added before panelBottom because docking runs from the last-added
            // control back. That lets the strip claim the bottom edge and the grid fill the rest.
            Controls.Add(dataGridView1);
            Controls.Add(panelBottom);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Name = "InstallPackagesFormCRAN";
            Text = "Install packages from the repository";
            ResumeLayout(false);
        }
    }
}
