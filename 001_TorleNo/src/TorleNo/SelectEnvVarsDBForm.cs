/*
 * Builds a modal chooser of environmental variables: a title label, a checkable
 * EnvironmentalVarsDBSelectionTree filling the middle, and a bottom panel with a save-as-default
 * box and OK and Cancel buttons. Callers can set Title, CheckBoxesOnTypes, ShowSaveAsDefault or
 * SetSelectedVars, and later read GetSelectedVars, GetNotSelectedVars and SaveAsDefault; the
 * selection calls pass straight to the tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ModestRLib.Rasters;

namespace TorleNo
{
    /// <summary>
    /// Chooser of the environmental variables of the EnvDB (MapProperties.ModestREnvironmentalVarsDB):
    /// a checkable EnvironmentalVarsDBSelectionTree, an optional "save as default" box, OK / Cancel.
    /// </summary>
    public class SelectEnvVarsDBForm : Form
    {
        private EnvironmentalVarsDBSelectionTree treeVars;
        private CheckBox cbSaveAsDefault;
        private Button btOK;
        private Button btCancel;
        private Label lbTitle;

        public SelectEnvVarsDBForm(MapProperties mapProperties, bool showEmptyEnvVarsDB)
        {
            Text = "Environmental variables";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 520);

            lbTitle = new Label { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Arial", 9.75f, FontStyle.Bold), Text = "Select environmental variables" };
            treeVars = new EnvironmentalVarsDBSelectionTree(mapProperties, showEmptyEnvVarsDB, true, false);
            treeVars.Dock = DockStyle.Fill;
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Size = new Size(420, 40) };
            cbSaveAsDefault = new CheckBox { Text = "Save as default", Location = new Point(8, 10), AutoSize = true };
            // DialogResult on each button closes the dialog with that result; the right anchors
            // keep both buttons at the panel's right edge when the form is resized.
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(80, 26), Location = new Point(246, 7), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(80, 26), Location = new Point(332, 7), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            bottom.Controls.AddRange(new Control[] { cbSaveAsDefault, btOK, btCancel });
            // The Fill tree is added first and the Top and Bottom controls after it, because
            // WinForms docks from the end of the collection backwards; in another order the tree
            // would be laid out under the title or the panel.
            Controls.Add(treeVars);
            Controls.Add(lbTitle);
            Controls.Add(bottom);
            // Enter presses OK and Esc presses Cancel.
            AcceptButton = btOK;
            CancelButton = btCancel;
        }

        /// <summary>The tree of variables (checked = selected).</summary>
        public EnvironmentalVarsDBSelectionTree VarsTree { get { return treeVars; } }

        /// <summary>
        /// Starts true to match the check box, which is visible by default.
        /// </summary>
        private bool showSaveAsDefault = true;

        public bool ShowSaveAsDefault
        {
            get { return showSaveAsDefault; }
            set { showSaveAsDefault = value; cbSaveAsDefault.Visible = value; }
        }

        public bool SaveAsDefault
        {
            // Reads false whenever the box is hidden, even if it was checked before being hidden.
            get { return showSaveAsDefault && cbSaveAsDefault.Checked; }
        }

        /// <summary>Type (folder) nodes also get a check box that (un)checks their variables.</summary>
        public bool CheckBoxesOnTypes
        {
            get { return treeVars.CheckBoxesOnTypes; }
            set { treeVars.CheckBoxesOnTypes = value; }
        }

        public string Title
        {
            get { return lbTitle.Text; }
            // Sets both the bold label and the window caption.
            set { lbTitle.Text = value; Text = value; }
        }

        public List<IRaster2D> GetSelectedVars()
        {
            return treeVars.GetSelectedVars();
        }

        public List<IRaster2D> GetNotSelectedVars()
        {
            return treeVars.GetNotSelectedVars();
        }

        public void SetSelectedVars(List<IRaster2D> vars)
        {
            // A null list leaves the tree's current checks unchanged.
            if (vars != null)
                treeVars.CheckVariables(vars);
        }
    }
}
