/*
 * Shows a modal choice among AdWorldEntry candidates for one ambiguous region name. The
 * constructor fills the list with the entries, which show their full names through ToString, and
 * preselects the first. OK, Enter or a double-click closes the dialog with OK, and the caller then
 * reads GetSelectedItem.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Asks which of several regions of the selections DB with the same name is meant
    /// (@_Build_AdWorld_ macro). The first one is taken when the dialog is closed without a choice.
    /// </summary>
    public class AdWorldDuplicates : Form
    {
        public ListBox listBox1;
        private Label label1;
        private Button buttonOK;
        /// <summary>
        /// Kept so GetSelectedItem can fall back to the first candidate when the list has no
        /// selection.
        /// </summary>
        private List<AdWorldEntry> Entries;

        public AdWorldDuplicates(List<AdWorldEntry> Entries)
        {
            this.Entries = Entries;
            this.label1 = new Label();
            this.listBox1 = new ListBox();
            this.buttonOK = new Button();
            this.SuspendLayout();
            this.label1.Dock = DockStyle.Top;
            this.label1.Height = 30;
            this.label1.Text = "The region name is ambiguous. Please choose one of the following regions:";
            this.listBox1.Dock = DockStyle.Fill;
            this.listBox1.IntegralHeight = false;
            foreach (AdWorldEntry E in Entries) this.listBox1.Items.Add(E);
            // With index 0 preselected, a plain OK returns the first candidate; with no entries
            // nothing is selected and GetSelectedItem returns null.
            if (this.listBox1.Items.Count > 0) this.listBox1.SelectedIndex = 0;
            this.listBox1.DoubleClick += (s, e) => { this.DialogResult = DialogResult.OK; this.Close(); };
            this.buttonOK.Dock = DockStyle.Bottom;
            this.buttonOK.Text = "OK";
            this.buttonOK.DialogResult = DialogResult.OK;
            this.AcceptButton = this.buttonOK;
            // The Fill list is added before the docked label and button, so docking places the
            // label and button first and the list takes the space between them.
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonOK);
            this.ClientSize = new Size(420, 260);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Region";
            this.ResumeLayout(false);
        }

        public AdWorldEntry GetSelectedItem()
        {
            if (listBox1.SelectedItem != null) return (AdWorldEntry)listBox1.SelectedItem;
            if (Entries.Count > 0) return Entries[0];
            return null;
        }
    }
}
