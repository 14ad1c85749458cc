/*
 * Lets the user edit which arguments a function variant borrows. The constructor copies the
 * caller's entries into Included, and every edit works on that copy. The Package, Function and
 * Variant combos cascade, each filling the next from its selection, and feed buttonInclude.
 * buttonAddNew stores a new argument definition and gathers it under a single
 * "<AdditionalArguments>" entry. RefreshList redraws one line per entry, and the caller reads the
 * result with GetIncludedArguments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Edits the arguments a function variant borrows (manual extension): arguments of another
    /// function of the command reference (all or some), or additional arguments defined here, which are
    /// kept in RCommandReference.SingleArgumentsHT under "pkg-fn-var.arg" and listed under the package
    /// "&lt;AdditionalArguments&gt;".
    /// </summary>
    public class AddArgumentsForm : Form
    {
        private RCommandReference CommandReference;
        private string FunctionKey;
        private List<IncludeArguments> Included = new List<IncludeArguments>();

        private ListBox listBoxIncluded;
        private Button buttonRemove;
        private ComboBox comboBoxPackage;
        private ComboBox comboBoxFunction;
        private ComboBox comboBoxVariant;
        private CheckedListBox checkedListBoxArguments;
        private CheckBox checkBoxAll;
        private Button buttonInclude;
        private TextBox textBoxName;
        private TextBox textBoxDefault;
        private TextBox textBoxDescription;
        private Button buttonAddNew;
        private Button buttonOK;
        private Button buttonCancel;

        public AddArgumentsForm(RCommandReference CommandReference, List<IncludeArguments> IncludedArguments, string FunctionKey)
        {
            this.CommandReference = CommandReference;
            this.FunctionKey = FunctionKey;
            if (IncludedArguments != null)
                foreach (IncludeArguments ia in IncludedArguments)
                {
                    // Each entry and its Arguments list is copied, so Remove, Include and Add
                    // change only this form's list and never the caller's.
                    IncludeArguments c = new IncludeArguments { Package = ia.Package, Function = ia.Function, Variant = ia.Variant, IncludeAllArguments = ia.IncludeAllArguments };
                    c.Arguments.AddRange(ia.Arguments);
                    Included.Add(c);
                }

            Text = "Add arguments to " + FunctionKey;
            ClientSize = new Size(640, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;

            Controls.Add(new Label { Text = "Included arguments", Location = new Point(10, 8), AutoSize = true });
            listBoxIncluded = new ListBox { Location = new Point(10, 26), Size = new Size(300, 330) };
            buttonRemove = new Button { Text = "Remove", Location = new Point(10, 360), Size = new Size(80, 25) };
            buttonRemove.Click += new EventHandler(buttonRemove_Click);

            Controls.Add(new Label { Text = "From function", Location = new Point(325, 8), AutoSize = true });
            comboBoxPackage = new ComboBox { Location = new Point(325, 26), Size = new Size(100, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            comboBoxFunction = new ComboBox { Location = new Point(430, 26), Size = new Size(100, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            comboBoxVariant = new ComboBox { Location = new Point(535, 26), Size = new Size(95, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            checkedListBoxArguments = new CheckedListBox { Location = new Point(325, 52), Size = new Size(305, 120), CheckOnClick = true };
            checkBoxAll = new CheckBox { Text = "All arguments", Location = new Point(325, 178), AutoSize = true };
            buttonInclude = new Button { Text = "Include", Location = new Point(550, 175), Size = new Size(80, 25) };
            buttonInclude.Click += new EventHandler(buttonInclude_Click);
            comboBoxPackage.SelectedIndexChanged += new EventHandler(comboBoxPackage_SelectedIndexChanged);
            comboBoxFunction.SelectedIndexChanged += new EventHandler(comboBoxFunction_SelectedIndexChanged);
            comboBoxVariant.SelectedIndexChanged += new EventHandler(comboBoxVariant_SelectedIndexChanged);

            Controls.Add(new Label { Text = "New argument: name, default value, description", Location = new Point(325, 212), AutoSize = true });
            textBoxName = new TextBox { Location = new Point(325, 230), Size = new Size(150, 20) };
            textBoxDefault = new TextBox { Location = new Point(480, 230), Size = new Size(150, 20) };
            textBoxDescription = new TextBox { Location = new Point(325, 256), Size = new Size(305, 70), Multiline = true };
            buttonAddNew = new Button { Text = "Add", Location = new Point(550, 330), Size = new Size(80, 25) };
            buttonAddNew.Click += new EventHandler(buttonAddNew_Click);

            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(465, 388), Size = new Size(80, 25) };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(550, 388), Size = new Size(80, 25) };
            CancelButton = buttonCancel;

            Controls.AddRange(new Control[] { listBoxIncluded, buttonRemove, comboBoxPackage, comboBoxFunction, comboBoxVariant, checkedListBoxArguments, checkBoxAll, buttonInclude, textBoxName, textBoxDefault, textBoxDescription, buttonAddNew, buttonOK, buttonCancel });

            if (CommandReference != null)
            {
                // Core packages are listed first, then extension packages, both taken from the
                // list boxes of the command reference.
                foreach (RPackage p in CommandReference.listBoxRCorePackages.Items) comboBoxPackage.Items.Add(p);
                foreach (RPackage p in CommandReference.listBoxExtensionPackages.Items) comboBoxPackage.Items.Add(p);
            }
            RefreshList();
        }

        private void RefreshList()
        {
            listBoxIncluded.Items.Clear();
            foreach (IncludeArguments ia in Included)
            {
                // A line reads, for example, "stats::lm [default]: x, y", or "stats::lm [default]:
                // all" when IncludeAllArguments is set. Additional arguments show as "New: a, b".
                string what = ia.IncludeAllArguments ? "all" : string.Join(", ", ia.Arguments.ToArray());
                if (ia.Package == "<AdditionalArguments>")
                    listBoxIncluded.Items.Add("New: " + what);
                else
                    listBoxIncluded.Items.Add(ia.Package + "::" + ia.Function + " [" + ia.Variant + "]: " + what);
            }
        }

        private void comboBoxPackage_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBoxFunction.Items.Clear();
            RPackage p = comboBoxPackage.SelectedItem as RPackage;
            if (p == null) return;
            foreach (RFunctionMan f in p.Functions) comboBoxFunction.Items.Add(f);
        }

        private void comboBoxFunction_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBoxVariant.Items.Clear();
            RFunctionMan f = comboBoxFunction.SelectedItem as RFunctionMan;
            if (f == null) return;
            foreach (RFunctionVariant v in f.FunctionVariants) comboBoxVariant.Items.Add(v);
            // Selecting the first variant fires comboBoxVariant_SelectedIndexChanged, so the
            // argument names appear without a further click.
            if (comboBoxVariant.Items.Count > 0) comboBoxVariant.SelectedIndex = 0;
        }

        private void comboBoxVariant_SelectedIndexChanged(object sender, EventArgs e)
        {
            checkedListBoxArguments.Items.Clear();
            RFunctionVariant v = comboBoxVariant.SelectedItem as RFunctionVariant;
            if (v == null) return;
            foreach (RFunctionArg a in v.Arguments) checkedListBoxArguments.Items.Add(a.Name);
        }

        private void buttonInclude_Click(object sender, EventArgs e)
        {
            RPackage p = comboBoxPackage.SelectedItem as RPackage;
            RFunctionMan f = comboBoxFunction.SelectedItem as RFunctionMan;
            RFunctionVariant v = comboBoxVariant.SelectedItem as RFunctionVariant;
            if (p == null || f == null || v == null) return;
            // Only names are stored (the package name, the function's NameSection and the variant
            // name), not the reference objects.
            IncludeArguments ia = new IncludeArguments { Package = p.Name, Function = f.NameSection, Variant = v.Name, IncludeAllArguments = checkBoxAll.Checked };
            // Ticked names are collected even when "All arguments" is checked; they stay in
            // Arguments, but RefreshList then shows "all".
            foreach (object o in checkedListBoxArguments.CheckedItems) ia.Arguments.Add(o.ToString());
            // An inclusion with neither "All arguments" nor any ticked argument is dropped without
            // a message.
            if (!ia.IncludeAllArguments && ia.Arguments.Count == 0) return;
            Included.Add(ia);
            RefreshList();
        }

        private void buttonAddNew_Click(object sender, EventArgs e)
        {
            string name = textBoxName.Text.Trim();
            if (name == "") return;
            // The definition is written at once into the static table. With FunctionKey
            // "base-paste-1" and name "sep", the key is "base-paste-1.sep". Assigning through the
            // indexer replaces an earlier definition with the same key, and Cancel does not undo
            // this write.
            RCommandReference.SingleArgumentsHT[FunctionKey + "." + name] = new RFunctionArg(name, textBoxDefault.Text.Trim(), textBoxDescription.Text.Trim());
            // All new arguments share one "<AdditionalArguments>" entry, created on the first Add.
            IncludeArguments add = Included.Find(x => x.Package == "<AdditionalArguments>");
            if (add == null)
            {
                add = new IncludeArguments { Package = "<AdditionalArguments>" };
                Included.Add(add);
            }
            // Re-adding an existing name only updates its stored default and description, because
            // the name is listed once.
            if (!add.Arguments.Contains(name)) add.Arguments.Add(name);
            textBoxName.Text = textBoxDefault.Text = textBoxDescription.Text = "";
            RefreshList();
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            // The list index equals the index in Included, because RefreshList writes one line per
            // entry in the same order.
            int i = listBoxIncluded.SelectedIndex;
            if (i < 0) return;
            Included.RemoveAt(i);
            RefreshList();
        }

        /// <summary>
        /// Returns the working list itself; the caller takes it after OK, and on Cancel simply
        /// ignores it.
        /// </summary>
        public List<IncludeArguments> GetIncludedArguments()
        {
            return Included;
        }
    }
}
