/*
 * Lets the user tick variables of an R data frame and recompute their variance inflation factors
 * through the engine. The Variables dictionary is the caller's own object and serves as the model,
 * mapping each name to its VIF, negative meaning none. RecalcularVIF overwrites it from R, and
 * FillList redraws the list from it while keeping ticks by name. The threshold only affects the
 * red colouring and what RemoveHighest may drop. Ticking just marks the values as stale, and
 * closing the form recomputes once more before writing R's VIF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Variable selection by variance inflation factor (VIF macro, R package usdm). Lists the
    /// variables of the data frame with their VIF; the ticked ones are kept. Variables above the
    /// threshold are shown in red, and "Remove highest" drops the one with the highest VIF above the
    /// threshold (one step of usdm::vifstep). When the window closes the R object VIF holds
    /// usdm::vif of the kept variables (a data frame Variables, VIF).
    /// </summary>
    public class VIFSelectForm : Form
    {
        private RWizardEngine Engine;
        private string Data;
        /// <summary>
        /// Each value is negative when there is none; such a value shows as an empty cell and is
        /// never red.
        /// </summary>
        private Dictionary<string, double> Variables;
        public int Threshold;
        /// <summary>
        /// Empty after a successful recalculation; otherwise it is the text shown in labelInfo.
        /// </summary>
        public string ErrorMessage = "";

        public ListView listViewVariables;
        private Label labelThreshold;
        private NumericUpDown numericUpDownThreshold;
        private Label labelInfo;
        private Button buttonRecalcular;
        private Button buttonRemoveHighest;
        private Button buttonOK;
        private Panel panelBottom;
        /// <summary>
        /// True while FillList sets Checked on new items, so the resulting ItemChecked events do
        /// not post the stale-values notice.
        /// </summary>
        private bool Filling = false;

        public VIFSelectForm(RWizardEngine Engine, int Threshold, string Data, Dictionary<string, double> Variables)
        {
            this.Engine = Engine;
            this.Threshold = Threshold;
            this.Data = Data;
            this.Variables = Variables;
            InitializeComponent();
            FillList();
        }

        /// <summary>
        /// The spin box value is clamped to 1..1000 because NumericUpDown rejects values outside
        /// Minimum..Maximum. ValueChanged is attached after that first assignment, so building the
        /// form does not call FillList twice.
        /// </summary>
        private void InitializeComponent()
        {
            this.listViewVariables = new ListView();
            this.labelThreshold = new Label();
            this.numericUpDownThreshold = new NumericUpDown();
            this.labelInfo = new Label();
            this.buttonRecalcular = new Button();
            this.buttonRemoveHighest = new Button();
            this.buttonOK = new Button();
            this.panelBottom = new Panel();
            this.SuspendLayout();
            this.listViewVariables.Dock = DockStyle.Fill;
            this.listViewVariables.View = View.Details;
            this.listViewVariables.CheckBoxes = true;
            this.listViewVariables.FullRowSelect = true;
            this.listViewVariables.Columns.Add("Variable", 200);
            this.listViewVariables.Columns.Add("VIF", 100);
            this.listViewVariables.ItemChecked += new ItemCheckedEventHandler(listViewVariables_ItemChecked);
            this.labelThreshold.Location = new Point(8, 10);
            this.labelThreshold.Size = new Size(70, 20);
            this.labelThreshold.Text = "Threshold:";
            this.numericUpDownThreshold.Location = new Point(80, 8);
            this.numericUpDownThreshold.Size = new Size(60, 20);
            this.numericUpDownThreshold.Minimum = 1;
            this.numericUpDownThreshold.Maximum = 1000;
            this.numericUpDownThreshold.Value = Math.Max(1, Math.Min(1000, Threshold));
            this.numericUpDownThreshold.ValueChanged += new EventHandler(numericUpDownThreshold_ValueChanged);
            this.buttonRecalcular.Location = new Point(150, 6);
            this.buttonRecalcular.Size = new Size(95, 24);
            this.buttonRecalcular.Text = "Recalculate";
            this.buttonRecalcular.Click += new EventHandler(buttonRecalcular_Click);
            this.buttonRemoveHighest.Location = new Point(250, 6);
            this.buttonRemoveHighest.Size = new Size(110, 24);
            this.buttonRemoveHighest.Text = "Remove highest";
            this.buttonRemoveHighest.Click += new EventHandler(buttonRemoveHighest_Click);
            this.labelInfo.Location = new Point(8, 36);
            this.labelInfo.Size = new Size(440, 34);
            this.labelInfo.ForeColor = Color.DarkRed;
            this.buttonOK.Location = new Point(370, 6);
            this.buttonOK.Size = new Size(75, 24);
            this.buttonOK.Text = "OK";
            this.buttonOK.DialogResult = DialogResult.OK;
            this.panelBottom.Dock = DockStyle.Bottom;
            this.panelBottom.Height = 72;
            this.panelBottom.Controls.AddRange(new Control[] { labelThreshold, numericUpDownThreshold, buttonRecalcular, buttonRemoveHighest, buttonOK, labelInfo });
            this.Controls.Add(this.listViewVariables);
            this.Controls.Add(this.panelBottom);
            this.AcceptButton = this.buttonOK;
            this.ClientSize = new Size(456, 380);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "VIF - variable selection (" + Data + ")";
            this.FormClosing += new FormClosingEventHandler(VIFSelectForm_FormClosing);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Ticks are remembered by name before clearing; names not seen before start ticked. With
        /// Threshold 10, a VIF of 12.4 shows as "12.4" in red, and -1 shows as an empty black cell.
        /// </summary>
        private void FillList()
        {
            Filling = true;
            Dictionary<string, bool> Checked = new Dictionary<string, bool>();
            foreach (ListViewItem It in listViewVariables.Items) Checked[It.Text] = It.Checked;
            listViewVariables.BeginUpdate();
            listViewVariables.Items.Clear();
            foreach (KeyValuePair<string, double> V in Variables)
            {
                string Value = V.Value < 0 ? "" : V.Value.ToString("0.###", CultureInfo.InvariantCulture);
                ListViewItem It = new ListViewItem(new string[] { V.Key, Value });
                It.Checked = Checked.ContainsKey(V.Key) ? Checked[V.Key] : true;
                if (V.Value > Threshold) It.ForeColor = Color.Red;
                listViewVariables.Items.Add(It);
            }
            listViewVariables.EndUpdate();
            Filling = false;
        }

        /// <summary>
        /// Names of the ticked variables.
        /// </summary>
        public List<string> SelectedVariables()
        {
            List<string> L = new List<string>();
            foreach (ListViewItem It in listViewVariables.Items)
                if (It.Checked) L.Add(It.Text);
            return L;
        }

        /// <summary>
        /// Quotes every name and escapes inner quotes: a and b"c give c("a","b\"c").
        /// </summary>
        private string RVariables(List<string> Vars)
        {
            List<string> Q = new List<string>();
            foreach (string V in Vars) Q.Add("\"" + V.Replace("\"", "\\\"") + "\"");
            return "c(" + string.Join(",", Q.ToArray()) + ")";
        }

        /// <summary>
        /// Computes the VIF of the ticked variables with usdm::vif (into the R object XX_VIFres) and
        /// shows it; unticked variables get no value. Returns false and shows R's error message if it
        /// could not be computed (e.g. usdm not installed).
        /// </summary>
        public bool RecalcularVIF()
        {
            List<string> Vars = SelectedVariables();
            List<string> Keys = new List<string>(Variables.Keys);
            // Every value is reset first, so unticked variables, and any name R does not return,
            // end up without a value.
            foreach (string K in Keys) Variables[K] = -1.0;
            ErrorMessage = "";
            // The old result is removed so that the exists() check below shows whether this
            // evaluation produced one.
            Engine.EvaluateIntern("if (exists(\"XX_VIFres\")) rm(XX_VIFres)");
            if (Vars.Count >= 2)
            {
                // na.exclude drops rows with NA in the chosen columns. Res holds R's output and
                // becomes the error text if no result appears.
                List<string> Res = Engine.EvaluateIntern("XX_VIFres <- as.data.frame(usdm::vif(na.exclude(" + Data + "[, " + RVariables(Vars) + ", drop=FALSE])))");
                List<string> Exists = Engine.EvaluateIntern("exists(\"XX_VIFres\")");
                if (Exists.Count > 0 && Exists[0] == "TRUE")
                {
                    List<string> Names = Engine.EvaluateIntern("as.character(XX_VIFres$Variables)");
                    List<string> Values = Engine.EvaluateIntern("as.character(XX_VIFres$VIF)");
                    // Values are matched by name, not position. Unknown names and unparsable
                    // numbers are skipped and keep -1.
                    for (int i = 0; i < Names.Count && i < Values.Count; i++)
                    {
                        double D;
                        if (Variables.ContainsKey(Names[i]) && double.TryParse(Values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out D))
                            Variables[Names[i]] = D;
                    }
                }
                else
                {
                    ErrorMessage = string.Join(Environment.NewLine, Res.ToArray()).Trim();
                    if (ErrorMessage == "") ErrorMessage = "The VIF could not be calculated.";
                }
            }
            else ErrorMessage = "At least two variables are needed to calculate the VIF.";
            // The list is redrawn in every case so that the cleared values disappear.
            FillList();
            labelInfo.Text = ErrorMessage;
            return ErrorMessage == "";
        }

        /// <summary>
        /// Unticks the variable with the highest VIF above the threshold and recalculates.
        /// Returns its name, or "" if no variable is above the threshold.
        /// </summary>
        public string RemoveHighest()
        {
            string Worst = "";
            // Max starts at Threshold, so only a VIF strictly above it qualifies. With Threshold
            // 10 and ticked VIFs 8, 15 and 12, the variable at 15 is dropped. It uses the values
            // from the last recalculation.
            double Max = Threshold;
            foreach (ListViewItem It in listViewVariables.Items)
            {
                if (!It.Checked) continue;
                double V = Variables[It.Text];
                if (V > Max)
                {
                    Max = V;
                    Worst = It.Text;
                }
            }
            if (Worst == "") return "";
            foreach (ListViewItem It in listViewVariables.Items)
                if (It.Text == Worst) It.Checked = false;
            RecalcularVIF();
            return Worst;
        }

        private void listViewVariables_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (Filling) return;
            labelInfo.Text = "Press 'Recalculate' to update the VIF values.";
        }

        private void numericUpDownThreshold_ValueChanged(object sender, EventArgs e)
        {
            // Changing the threshold only recolours the list; R is not called.
            Threshold = (int)numericUpDownThreshold.Value;
            FillList();
        }

        private void buttonRecalcular_Click(object sender, EventArgs e)
        {
            RecalcularVIF();
        }

        private void buttonRemoveHighest_Click(object sender, EventArgs e)
        {
            RemoveHighest();
        }

        private void VIFSelectForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The kept variables and their VIF are left in the R object VIF.
            List<string> Vars = SelectedVariables();
            // This runs on every close. On success VIF becomes XX_VIFres; otherwise it is a table
            // of the ticked names with NA values. The temporary object is then removed.
            if (RecalcularVIF())
                Engine.EvaluateIntern("VIF <- XX_VIFres");
            else
                Engine.EvaluateIntern("VIF <- data.frame(Variables = " + RVariables(Vars) + ", VIF = NA)");
            Engine.EvaluateIntern("if (exists(\"XX_VIFres\")) rm(XX_VIFres)");
        }
    }
}
