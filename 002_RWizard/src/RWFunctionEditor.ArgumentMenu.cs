/*
 * Event handlers of the function editor form that turn user input into an R command and record how
 * each argument should be edited. Text boxes, TRUE/FALSE radio buttons and default buttons write
 * values through AssigneNewValue, then refresh the boxes and the command preview. The menu and
 * double-click handlers classify the current argument (colour, font, data, data column, column
 * value, standard values, description) by key "Package-Function-Variant-Argument" in the editor's
 * own tables, and record keys to drop in the matching "_Del" tables. These changes stay local
 * until Accept copies the additions into RCommandReference's shared tables and then applies the
 * deletions; Cancel skips that copy. CurrentArg and MouseY are set by the tree view handlers and
 * read by the menu handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RDotNet;
using System.Linq;


namespace RWizard
{
    public partial class RWFunctionEditor : System.Windows.Forms.Form 
    {
        /// <summary>
        /// Handles edits in a free-text argument box whose Tag holds the argument name as a plain
        /// string, unlike the typed argument boxes whose Tag is an object array.
        /// </summary>
        private void textboxUnknownArg_TextChanged(object sender, System.EventArgs e)
        {

            try
            {
                // Any exception from the cast, the assignment or the refresh below is caught and
                // discarded, so a bad value leaves the form as it was without a message.
                if (sender is TextBox)
                {
                    TextBox tb = (TextBox)sender;
                    string arg = (string)tb.Tag;

                    string val = tb.Text;
                    // The raw text is stored as typed; no quoting or validation happens here.
                    AssigneNewValue(arg, val);


                    // Refresh order matters: the text boxes are updated from the new value first,
                    // then the command preview is rebuilt from the same state.
                    UpdateTextBoxValues();
                    ShowCurrentCommand();
                }
            }
            catch (Exception)
            {
            }
        }




        /// <summary>
        /// Writes the logical value of a radio button into the argument named by its Tag.
        /// </summary>
        private void TrueFalseArgValue_CheckedChanged(object sender, System.EventArgs e)
        {
            // CheckedChanged also fires while the form is filling its controls; until Inited is
            // set those events are ignored so they do not overwrite the loaded values.
            if (!Inited) return;
            RadioButton t = (RadioButton)sender;
            string arg = (string)t.Tag;
            // Boolean.ToString gives "True"/"False"; upper-casing turns these into the R literals
            // TRUE and FALSE.
            string val = t.Checked.ToString().ToUpperInvariant();
            AssigneNewValue(arg, val);

            UpdateTextBoxValues();
            ShowCurrentCommand();
        }

        /// <summary>
        /// Resets one argument to its default; the button's Tag must carry the RFunctionArg, other
        /// Tags are ignored.
        /// </summary>
        private void GotoDefaultValue(object sender, System.EventArgs e)
        {
            if (sender is Button)
            {
                Button b = (Button)sender;
                {
                    if (b.Tag is RFunctionArg)
                    {
                        RFunctionArg fa = (RFunctionArg)b.Tag;
                        // An argument that already has an assigned value is reset through
                        // AssigneNewValue; otherwise the default is written straight into
                        // ArgumentValues2 without that call.
                        if (HasAssignedValue(fa.Name))
                            AssigneNewValue(fa.Name, fa.DefaultValue);
                        else
                            ArgumentValues2[fa.Name] = fa.DefaultValue;

                        UpdateTextBoxValues();
                        ShowCurrentCommand();
                    }
                }

            }
        }

        /// <summary>
        /// Cancel closes the form without copying the editor's local tables into RCommandReference,
        /// so classifications made in this session are dropped.
        /// </summary>
        private void btcancel_Click(object sender, System.EventArgs e)
        {
            Close();
            // A manual update request is still raised on cancel when ManualUpdated is set, the
            // same as on accept.
            if (ManualUpdated)
                onManualUpdatRequest(this, null);
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }


        /// <summary>
        /// Builds the final command, raises onCommandCreated, then commits this session's argument
        /// classifications to the shared RCommandReference tables.
        /// </summary>
        private void btAccept_Click(object sender, System.EventArgs e)
        {
            string datafile;

            datafile = textBoxDataFile.Text;
            // A non-empty filter is appended after a "|" separator, e.g. file "d.csv" with filter
            // "x>1" gives "d.csv|x>1".
            if (Filter != "")
            {
                datafile = datafile + "|" + Filter;
                if(string.IsNullOrWhiteSpace(datafile))
                    MessageBox.Show("Alarm");
            }
           
            Close();
            // The command text comes from CurrentCommand with the VectorVersion flag; it is the
            // fourth element of the event payload.
            string s = CurrentCommand(VectorVersion);
            string precommand = "";

            // Up to three sources feed the prefix, in this fixed order: the data-load line, the
            // filter line, then every entry of AppFn.PreCommands; each is enabled by its own
            // Generate flag and is followed by a new line.
            if (GeneratePreCommandDataLoad)
            {
                if (CommandPre != "")
                    precommand = precommand + CommandPre + Environment.NewLine;
            }

            if (GeneratePreCommandFilter)
            {
                if (CommandPre2 != "")
                    precommand = precommand + CommandPre2 + Environment.NewLine;
            }

            // AppFn may be null, in which case no function pre-commands are added even when
            // GeneratePreCommand is set.
            if (GeneratePreCommand)
            {
                if (AppFn != null)
                {
                    for (int i = 0; i < AppFn.PreCommands.Count; i++)
                    {
                        precommand = precommand + AppFn.PreCommands[i] + Environment.NewLine;
                    }
                }
            }

            // make sure that prefix string ends with a single new line
            precommand = precommand.TrimEnd(new char[] { '\n', '\r' });
            // Example: "load\r\n\r\n" is trimmed to "load" and gets one Environment.NewLine back;
            // a prefix that was empty or only line breaks stays "".
            if (precommand != "")
                precommand += Environment.NewLine;

            // Payload order is fixed for the handler: prefix, package name, data file (with
            // optional filter), command.
            onCommandCreated(this, new string[] { precommand, Rfunction.Package.Name,  datafile, s }); 

            // make the user changes effects by copying the added and removed dictionnaries
            // to the main dictionnaries
            foreach (DictionaryEntry de in SingleArgumentsHT)
            {
                // Additions are copied first, entry by entry, overwriting any shared value with
                // the same key; keys not touched in this session keep their shared values.
                RCommandReference.SingleArgumentsHT[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in ColorDialogArguments)
            {
                RCommandReference.ColorDialogArguments[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in FontDialogArguments)
            {
                RCommandReference.FontDialogArguments[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in DataArguments)
            {
                RCommandReference.DataArguments[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in DataColumnArguments)
            {
                RCommandReference.DataColumnArguments[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in DataColumnValueArgs)
            {
                RCommandReference.DataColumnValueArgs[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in ArgumentOrders)
            {
                RCommandReference.ArgumentOrders[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in ArgumentDescriptions)
            {
                RCommandReference.ArgumentDescriptions[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in ArgumentValues)
            {
                RCommandReference.ArgumentValues[de.Key] = de.Value;
            }

            foreach (DictionaryEntry de in IncludedArguments)
            {
                RCommandReference.IncludedArguments[de.Key] = de.Value;
            }

           
            // Deletions run after all additions, so a key present in both an added table and its
            // "_Del" table ends up removed from the shared table; only the keys of the "_Del"
            // tables matter, not their values.
            foreach (DictionaryEntry de in SingleArgumentsHT_Del)
            {
                if (RCommandReference.SingleArgumentsHT.ContainsKey(de.Key))
                    RCommandReference.SingleArgumentsHT.Remove(de.Key);
                
            }

            foreach (DictionaryEntry de in ColorDialogArguments_Del)
            {
                if (RCommandReference.ColorDialogArguments.ContainsKey(de.Key))
                    RCommandReference.ColorDialogArguments.Remove(de.Key);
                
            }

            foreach (DictionaryEntry de in FontDialogArguments_Del)
            {
                if (RCommandReference.FontDialogArguments.ContainsKey(de.Key))
                    RCommandReference.FontDialogArguments.Remove(de.Key);               
            }

            foreach (DictionaryEntry de in DataArguments_Del)
            {
                if (RCommandReference.DataArguments.ContainsKey(de.Key))
                    RCommandReference.DataArguments.Remove(de.Key);                
            }


            foreach (DictionaryEntry de in DataColumnArguments_Del)
            {
                if (RCommandReference.DataColumnArguments.ContainsKey(de.Key))
                    RCommandReference.DataColumnArguments.Remove(de.Key);                                
            }

            foreach (DictionaryEntry de in DataColumnValueArgs_Del)
            {
                if (RCommandReference.DataColumnValueArgs.ContainsKey(de.Key))
                    RCommandReference.DataColumnValueArgs.Remove(de.Key);                
            }

            foreach (DictionaryEntry de in ArgumentOrders_Del)
            {
                if (RCommandReference.ArgumentOrders.ContainsKey(de.Key))
                    RCommandReference.ArgumentOrders.Remove(de.Key);                
            }

            foreach (DictionaryEntry de in ArgumentDescriptions_Del)
            {
                if (RCommandReference.ArgumentDescriptions.ContainsKey(de.Key))
                    RCommandReference.ArgumentDescriptions.Remove(de.Key);                
            }

            foreach (DictionaryEntry de in ArgumentValues_Del)
            {
                if (RCommandReference.ArgumentValues.ContainsKey(de.Key))
                    RCommandReference.ArgumentValues.Remove(de.Key);                 
            }

            foreach (DictionaryEntry de in IncludedArguments_Del)
            {
                if (RCommandReference.IncludedArguments.ContainsKey(de.Key))
                    RCommandReference.IncludedArguments.Remove(de.Key);                
            }


            // The manual update request and the OK result are set only after the shared tables
            // have been changed.
            if (ManualUpdated)
                onManualUpdatRequest(this, null);
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private void buttonHtmlHelp_Click(object sender, System.EventArgs e)
        {
            // The help request uses the variant name derived from CurrentFn.Name by
            // ExtractFuncionVariantName2, paired with the package name.
            string funcname = RFunctionMan.ExtractFuncionVariantName2(CurrentFn.Name);
            onHelpRequested(this, new string[] { Rfunction.Package.Name, funcname });
        }

        /// <summary>
        /// Right-click on an argument node opens CM for that argument; the manual extension must
        /// not be "_default".
        /// </summary>
        private void treeViewFunction_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            // The target is the tree's SelectedNode; nodes whose Tag is not an RFunctionArg (such
            // as group nodes) open nothing.
            if (treeViewFunction.SelectedNode == null)
                return;

            if (!(treeViewFunction.SelectedNode.Tag is RFunctionArg))
                return;

            if (ProgramProperties.CurrentManualExtension == "_default")
            {
                MessageBox.Show("Cannot edit default manual. Select another manual extension in the program properties if you wih to define a manual extension.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }


            // The click position is kept because the description and standard-value dialogs use
            // MouseY to place themselves vertically.
            MouseX = e.X;
            MouseY = e.Y;

            RFunctionArg rfa = (RFunctionArg)treeViewFunction.SelectedNode.Tag;
            // CurrentArg is the shared state read by every menu handler below.
            CurrentArg = rfa;

            // CM is shown at the click coordinates, given relative to panel2.
            CM.Show(panel2, new Point(e.X, e.Y));
        }

        /// <summary>
        /// Double-click lets the user toggle quotation marks for an argument that already has a
        /// data, column, column value or single classification.
        /// </summary>
        private void treeViewFunction_DoubleClick(object sender, System.EventArgs e)
        {
            if (treeViewFunction.SelectedNode == null)
                return;

            if (!(treeViewFunction.SelectedNode.Tag is RFunctionArg))
                return;

            RFunctionArg rfa = (RFunctionArg)treeViewFunction.SelectedNode.Tag;
            CurrentArg = rfa;

            // Only RFunctionArg Tags pass the check above, so this guards a node whose Tag is a
            // null argument.
            if (CurrentArg == null)
                return;

            string ManEx = ProgramProperties.CurrentManualExtension;
            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            // SingleValue records which table matched: 1 data column, 2 column value, 3 data, 4
            // single; -1 means none.
            int SingleValue = -1;
            bool Quots = true;
            bool Single = true;
            object obj = null;

            // Lookups read the shared RCommandReference tables, so a classification made earlier
            // in this session but not yet accepted is not seen here.
            obj = RCommandReference.DataColumnArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
            {
                SingleValue = 1;
                // The stored value is a text like "Single", "Multi" or "Multi-WithoutQuots"; the
                // flags are parsed by substring.
                if (obj.ToString().Contains("WithoutQuots"))
                    Quots = false;

                if (obj.ToString().Contains("Multi"))
                    Single = false;
            }

            obj = RCommandReference.DataColumnValueArgs[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
            {
                SingleValue = 2;
                if (obj.ToString().Contains("WithoutQuots"))
                    Quots = false;

                if (obj.ToString().Contains("Multi"))
                    Single = false;
            }

            obj = RCommandReference.DataArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
            {
                SingleValue = 3;
                if (obj.ToString().Contains("WithoutQuots"))
                    Quots = false;

                if (obj.ToString().Contains("Multi"))
                    Single = false;
            }

            // Tables are checked in sequence and a later match overwrites SingleValue, so
            // SingleArgumentsHT has highest priority; the quote and multi flags accumulate, so
            // once any match sets one false it stays false.
            obj = RCommandReference.SingleArgumentsHT[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
            {
                SingleValue = 4;
                if (obj.ToString().Contains("WithoutQuots"))
                    Quots = false;

                if (obj.ToString().Contains("Multi"))
                    Single = false;
            }

            // Arguments with no classification in any of the four tables are left alone.
            if (SingleValue == -1)
                return;

            // Only the quotation setting is offered to the user; Single/Multi is kept from the
            // stored value.
            ViewerAssignationProperties VAP = new ViewerAssignationProperties();
            VAP.checkBoxQuotationMarks.Checked = Quots;
            DialogResult dr = VAP.ShowDialog();
            if (dr == DialogResult.Cancel)
                return;

            Quots = VAP.checkBoxQuotationMarks.Checked;

            // Example: stored "Multi-WithoutQuots" in DataColumnArguments gives SingleValue 1,
            // Single false, Quots false; if the user ticks quotation marks, "Multi" is written
            // back.
            string str = "";
            if (Single)
                str += "Single";
            else
                str += "Multi";

            if (!Quots)
            {
                str += "-WithoutQuots";
            }

            // The new text goes into the editor's local table chosen by SingleValue and reaches
            // the shared table only on Accept.
            switch (SingleValue)
            {
                case 1:
                    DataColumnArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = str;
                    break;
                case 2:
                    DataColumnValueArgs[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = str;
                    break;
                case 3:
                    DataArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = str;
                    break;
                case 4:
                    SingleArgumentsHT[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = str;
                    break;
            }

            // After each change a notice can be shown; ticking its checkbox turns the notice off
            // for later edits.
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }



            return;
        }

        /// <summary>
        /// Edits the argument description for the current manual extension.
        /// </summary>
        private void MI_Edit_Click(object sender, EventArgs e)
        {
            if (CurrentArg == null)
                return;

            string ManEx = ProgramProperties.CurrentManualExtension;
            // The "_default" manual extension cannot be edited from here.
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default description");
                return;
            }


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;


            // A missing description is treated as an empty string.
            object obj = RCommandReference.ArgumentDescriptions[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            string temp = "";
            if (obj != null)
            {
                temp = obj.ToString();
            }
            // The default value is appended unless the text already ends with it; with an empty
            // DefaultValue, EndsWith("") is true, so nothing is added.
            if (!temp.EndsWith(CurrentArg.DefaultValue))
            {
                temp = temp + "Default Value: " + CurrentArg.DefaultValue;
            }


            StringDialog StringD = new StringDialog();
            // The dialog is placed to the right of the left split panel and the tree, at the
            // height of the last right-click, e.g. form at (100,50), panel width 200, tree width
            // 150, MouseY 80 gives (450,130).
            StringD.Location = new Point(this.Location.X + this.splitContainer1.Panel1.Width + this.treeViewFunction.Width, this.Location.Y + MouseY);
            StringD.Text = "Please enter " + CurrentArg.Name + " description";
            StringD.richTextBox1.Text = temp;
            DialogResult dr = StringD.ShowDialog();
            if (dr != DialogResult.OK)
                return;

            // SetDescription updates CurrentArg at once, so this change does not wait for Accept
            // and is not undone by Cancel.
            CurrentArg.SetDescription(ManEx, StringD.richTextBox1.Text);
            string description = CurrentArg.GetDescription(ManEx);
            // When the argument has a default value, a non-empty description gets a trailing line
            // break.
            if (CurrentArg.DefaultValue != "")
            {
                if (description != "")
                    description += Environment.NewLine;
            }

            // raw text shoul not contain '\n' charaters
            // which appear in RChilon latex definitions
            description = description.Replace("\n", "\r\n");

            var LatexElements = new List<LatexElement>();
            // The help pane shows the description converted from LaTeX to RTF; the element list
            // collected by the converter is not used further.
            richTextBoxNodeHelp.Rtf = Helper.LatexToRtf(description, ref LatexElements);

            // Clearing any pending deletion keeps Accept from removing the description that is
            // stored just below.
            if (ArgumentDescriptions_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                ArgumentDescriptions_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }
            // The raw dialog text is stored, not the line-break-converted text shown in the help
            // pane.
            ArgumentDescriptions[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = StringD.richTextBox1.Text;


            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        /// <summary>
        /// Lets the user define a list of standard values for the current argument, with a
        /// multiselect flag.
        /// </summary>
        private void MI_SetStandardValues_Click(object sender, EventArgs e)
        {
            if (CurrentArg == null)
                return;

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default standard values");
                return;
            }


            StringDialog StringD = new StringDialog(); 
            StringD.Location = new Point(this.Location.X + this.splitContainer1.Panel1.Width + this.treeViewFunction.Width, this.Location.Y + MouseY);
            StringD.Text = "Please enter " + CurrentArg.Name + " standard values";
            // The dialog's checkbox is reused as the multiselect option and defaults to checked
            // when no list exists yet.
            StringD.checkBox1.Visible = true;
            StringD.checkBox1.Text = "Allow multiselect";
            StringD.checkBox1.Checked = true;


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            // An existing list is shown joined with ";", e.g. values a, b and c appear as "a;b;c",
            // and its MultiSelect flag replaces the default.
            object obj = RCommandReference.ArgumentValues[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            string temp = "";
            if (obj is ArgumentPossibleValues)
            {
                ArgumentPossibleValues apv = (ArgumentPossibleValues)obj;
                for (int i = 0; i < apv.ArgumentValues.Count; i++)
                {
                    if (i != 0)
                        temp += ";";
                    temp += apv.ArgumentValues[i].ToString();
                }

                StringD.checkBox1.Checked = apv.MultiSelect;
            }

            StringD.richTextBox1.Text = temp;

            
            DialogResult dr = StringD.ShowDialog();
            if (dr != DialogResult.OK)
                return;

            string str = StringD.richTextBox1.Text;
            // Splitting on ";" and trimming turns "a; b ;c" into "a", "b", "c"; an empty text
            // gives one empty entry, and empty pieces are kept.
            string[] strs = StringD.richTextBox1.Text.Split(new char[] { ';' });

            System.Collections.ArrayList myal = new System.Collections.ArrayList();
            foreach (string s in strs)
                myal.Add(s.Trim());

            // A new ArgumentPossibleValues object replaces any earlier list; it is stored locally
            // and copied to the shared table on Accept.
            ArgumentPossibleValues apvl = new ArgumentPossibleValues(StringD.checkBox1.Checked, myal);

            // A pending deletion of this key is cancelled so Accept does not remove the new list.
            if (ArgumentValues_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
                ArgumentValues_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);

            ArgumentValues[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = apvl;

            // find the text box with .Tag defined as [RFunctionArg rfa, "text";]
            foreach (TextBox tb in TextBoxes)
            {
                // Free-text boxes carry a string Tag and are skipped; typed boxes carry an object
                // array whose first element is the RFunctionArg.
                if (tb.Tag is string)
                    continue;
                object[] o = (object[])tb.Tag;
                RFunctionArg rfa = (RFunctionArg)o[0];
                if (rfa.Name == CurrentArg.Name)
                {
                    // Replacing the second element inside the Tag array changes the value list
                    // seen by that box, since the array is held by reference; only the first box
                    // with a matching name is updated.
                    o[1] = myal;
                    break;
                }
            }
            
            // After each change a notice can be shown; ticking its checkbox turns the notice off
            // for later edits.
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }


        // ResetAssignments is called before changing an added editor item. This is necessary to get
        // rid of edited facilities occuring in the internal dictionaries
        private void ResetAssignments()
        {
            // With the "_default" extension nothing is reset and a message is shown instead.
            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }


            // The key built from these four parts is the same one used by every table in this
            // file.
            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;


            object obj = null;

            // Each shared classification found for the key is marked "DEL" in the matching "_Del"
            // table so that Accept removes it; SingleArgumentsHT, ArgumentDescriptions,
            // ArgumentOrders and IncludedArguments are not touched.
            obj = RCommandReference.ColorDialogArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
                ColorDialogArguments_Del[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "DEL";

            obj = RCommandReference.FontDialogArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
                FontDialogArguments_Del[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "DEL";

            obj = RCommandReference.DataArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
                DataArguments_Del[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "DEL";

            obj = RCommandReference.DataColumnArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
                DataColumnArguments_Del[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "DEL";

            obj = RCommandReference.DataColumnValueArgs[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
                DataColumnValueArgs_Del[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "DEL";

            obj = RCommandReference.ArgumentValues[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument];
            if (obj != null)
                ArgumentValues_Del[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "DEL";

            // an assignment made in this editor session stands only in the editor's own tables
            string key = RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument;
            // Removing the key from the local tables drops any classification made earlier in this
            // session, which exists only in these tables until Accept.
            ColorDialogArguments.Remove(key);
            FontDialogArguments.Remove(key);
            DataArguments.Remove(key);
            DataColumnArguments.Remove(key);
            DataColumnValueArgs.Remove(key);
            ArgumentValues.Remove(key);
        }

        private void MIResetAssigment_Click(object sender, EventArgs e)
        {
            // After the reset the argument keeps no colour, font, data, column, column value or
            // standard-value classification once Accept runs.
            ResetAssignments();

            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        // define parameter as Color and not allow multiselect
        private void MI3_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as a single colour; the stored value is the argument
            // name itself.
            if (CurrentArg == null)
                return;

            // ResetAssignments runs first, so any earlier classification of the key is cleared
            // before the new one is written.
            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            // The reset may have marked this key for deletion in the colour table; the mark is
            // removed so Accept keeps the new entry.
            if (ColorDialogArguments_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                ColorDialogArguments_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }
            // Example: argument "col" of variant "plot" in package "graphics" with section "plot"
            // is stored under "graphics-plot-plot-col" with value "col".
            ColorDialogArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = RFE.Argument;

            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        // define parameter as Color and allow multiselect
        private void MI4_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as a colour that allows several values.
            if (CurrentArg == null)
                return;

            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }

            
            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;
       
            if (ColorDialogArguments_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                ColorDialogArguments_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }
            // The same colour table is used as in MI3_Click, with "Multi" instead of the argument
            // name as value, so the two choices replace each other.
            ColorDialogArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "Multi";


            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }


        // define as font selection
        private void MI5_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as a font selection.
            if (CurrentArg == null)
                return;

            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }

            
            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            // Drops a deletion mark left by the reset so Accept keeps the new font entry.
            if (FontDialogArguments_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                FontDialogArguments_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }


            // Only the value "Single" is written for font arguments.
            FontDialogArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "Single";
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        // define as data value argument
        private void MI6_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as a data argument.
            if (CurrentArg == null)
                return;

            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            if (DataArguments_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                DataArguments_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }


            // The value "Data" goes into the local data table and reaches RCommandReference on
            // Accept.
            DataArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "Data";
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        private void MI7_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as a single data column.
            if (CurrentArg == null)
                return;

            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            if (DataColumnArguments_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                DataColumnArguments_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }


            // MI7 and MI8 share DataColumnArguments and differ only by the value "Single" or
            // "Multi"; the double-click handler reads this value to keep the Single/Multi part.
            DataColumnArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "Single";
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        private void MI8_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as a data column that allows several columns.
            if (CurrentArg == null)
                return;

            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            if (DataColumnArguments_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                DataColumnArguments_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }


            // "Multi" here is what the double-click handler detects to keep multiple selection
            // when it rewrites the quotation setting.
            DataColumnArguments[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "Multi";
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        private void MI9_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as a single data column value.
            if (CurrentArg == null)
                return;

            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            if (DataColumnValueArgs_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                DataColumnValueArgs_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }


            // MI9 and MI10 share DataColumnValueArgs and differ only by the value "Single" or
            // "Multi".
            DataColumnValueArgs[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "Single";
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        private void MI10_Click(object sender, EventArgs e)
        {
            // Classifies the current argument as data column values that allow several entries.
            if (CurrentArg == null)
                return;

            ResetAssignments();

            string ManEx = ProgramProperties.CurrentManualExtension;
            if (ManEx == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }


            RFunctionEntry RFE = new RFunctionEntry();
            RFE.Package = Rfunction.Package.Name;
            RFE.Function = Rfunction.NameSection;
            RFE.FunctionVariant = CurrentFn.Name;
            RFE.Argument = CurrentArg.Name;

            if (DataColumnValueArgs_Del.ContainsKey(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument))
            {
                DataColumnValueArgs_Del.Remove(RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument);
            }


            // Writing "Multi" overwrites any "Single" set by MI9_Click for the same key in this
            // session.
            DataColumnValueArgs[RFE.Package + "-" + RFE.Function + "-" + RFE.FunctionVariant + "-" + RFE.Argument] = "Multi";
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage smsg = new ShowManExMessage();
                smsg.ShowDialog();
                if (smsg.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }
    }
}
