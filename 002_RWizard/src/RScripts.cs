using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.IO;
using RDotNet;
using System.Collections.Concurrent;

namespace RWizard
{
    public partial class RScripts : UserControl
    {

        public ShowVIFDialogDel ShowVIFDialogDelegate;
        public RWizardEngine Engine;
        public RDataUserControl rDataUC;
        public ROutput ROutput;
        public RWizardMainForm MainForm = null;
        public RCommandReference RCommandReference = null;
        public RGraphicWindow rGraphicWindow = null;
        public bool FnTreeNeedsUpdate = true;
        public List<SyntaxRichTextBox> ScriptTextBoxes = new List<SyntaxRichTextBox>();
        ContextMenuStrip CMS = new ContextMenuStrip();
        ContextMenuStrip EditCM = new ContextMenuStrip();
        System.Windows.Forms.Timer AutoExecuteScriptTimer = new System.Windows.Forms.Timer();
        bool IsExecutingScript = false;
        Queue<AutoExectueScript> AutoExecuteScriptQueue = new Queue<AutoExectueScript>();

        private System.ComponentModel.IContainer components = null;

        public RScripts()
        {
            InitializeComponent();
            // The combo shows the evaluation mode in use (Eager by default).
            toolStripComboBoxEvalMethod.SelectedIndex = (int)EvaluationMethod;
            this.ShowVIFDialogDelegate = new ShowVIFDialogDel(ShowVIFDialog2);
            this.CMS.Items.Add("Close script", null, CloseScriptTab_Click);
            tabControlScripts.ContextMenuStrip = CMS;

            this.EditCM.AutoClose = true;
            EditCM.MouseLeave += new System.EventHandler(EditCM_MouseLeave);
            this.EditCM.Items.Add("Cut", null, Cut_Click);
            this.EditCM.Items.Add("Copy", null, Copy_Click);
            this.EditCM.Items.Add("Paste", null, Paste_Click);
            this.EditCM.Items.Add("Select all", null, Selectall_Click);
            this.EditCM.Items.Add("Execute", null, Execute_Click);
            this.EditCM.Items.Add("Edit function", null, new System.EventHandler(EditFunction_Click));

            NewScriptDelegate = new NewScriptDel(NewScriptD);

            this.AutoExecuteScriptTimer.Interval = 300;
            this.AutoExecuteScriptTimer.Tick += AutoExecuteScriptTimer_Tick;
        }

        private void AutoExecuteScriptTimer_Tick(object sender, EventArgs e)
        {
            if (IsExecutingScript) return;
            if (AutoExecuteScriptQueue.Count == 0) return;
            IsExecutingScript = true;
            AutoExectueScript script = AutoExecuteScriptQueue.Dequeue();
            AddNewScript(script.Path, script.Name, script.Text);
            this.toolStripButtonSelectAll.PerformClick();
            this.toolStripButtonExe.PerformClick();
            this.toolStripButtonClose.PerformClick();
            this.MainForm.rOutput1.toolStripButtonClean.PerformClick();
            this.MainForm.rGraphicWindow1.Clean();
            IsExecutingScript = false;
        }

        public NewScriptDel NewScriptDelegate;
        public void NewScriptD(string Path, string Name, string Text)
        {
            AutoExectueScript script = new AutoExectueScript();
            script.Name = Name;
            script.Path = Path;
            script.Text = Text;
            this.AutoExecuteScriptQueue.Enqueue(script);
            AutoExecuteScriptTimer.Start();
        }

        public void EvaluateIntern2(string c)
        {
            Engine.EvaluateIntern2(c);
        }

        int FontSize = 9;


        /// <summary>Current evaluation mode (eager/lazy) of R commands.</summary>
        public EvaluationMethod EvaluationMethod = EvaluationMethod.Eager;

        /// <summary>All individual commands to be sent to R in lazy mode.</summary>
        public string DeferString = "";

        bool Cancel = false;

        public void SetFont(int Size)
        {
            this.FontSize = Size;
            foreach (RichTextBox rtf in ScriptTextBoxes)
            {
                rtf.Font = new System.Drawing.Font(rtf.Font.FontFamily, Size, System.Drawing.FontStyle.Regular);
            }
            this.treeViewParseTree.Font = new System.Drawing.Font(this.treeViewParseTree.Font.FontFamily, Size, System.Drawing.FontStyle.Regular);
        }


        public void UpdateUndoRedButtonState()
        {
            if (CurrentScriptTextBox.UnDoStack.Count <= 1) this.toolStripButtonUndo.Enabled = false;
            else this.toolStripButtonUndo.Enabled = true;
            if (CurrentScriptTextBox.ReDoStack.Count == 0) this.toolStripButtonRedo.Enabled = false;
            else this.toolStripButtonRedo.Enabled = true;
        }

        /// <summary>
        /// Adds new script with no File name
        /// </summary>
        public void AddNewScript()
        {
            string Name = "Script" + (tabControlScripts.TabPages.Count + 1).ToString();
            AddNewScript("", Name, "");
        }
        /// <summary>
        /// Adds new script with file name, the name of the new script should be set outside from
        /// the standard"ScriptX" Name.
        /// </summary>
        /// <param name="Path">Path of the script file on disk</param>
        /// <param name="Name">Name of the script file including the file extension.</param>
        /// <param name="Text">Text of the script file</param>
        public void AddNewScript(string Path, string Name, string Text)
        {
            TabPage NewTab = new TabPage(Name);
            object[] tag = new object[] { Name, false, Path };
            NewTab.Tag = (object)tag;
            NewTab.BackColor = Color.FromKnownColor(KnownColor.Control);
            NewTab.ForeColor = Color.FromKnownColor(KnownColor.Control);
            tabControlScripts.TabPages.Add(NewTab);
            BorderRichTextBox NewRichTextBox = new BorderRichTextBox();
            NewRichTextBox.BorderStyle = BorderStyle.FixedSingle;
            NewRichTextBox.Dock = DockStyle.Fill;
            tabControlScripts.TabPages[tabControlScripts.TabPages.Count - 1].Controls.Add(NewRichTextBox);
            NewRichTextBox.Show();

            //Set the font size of the textbox to the font size given in the options.
            NewRichTextBox.richTextBox1.Font = new System.Drawing.Font(NewRichTextBox.Font.FontFamily, FontSize, System.Drawing.FontStyle.Regular);

            //Save a Link to the new tab page on the RTB so that the tab page is still accessible
            //when an RTB is passed to EditFunktion_Click
            NewRichTextBox.richTextBox1.Tag = (object)NewTab;
            NewRichTextBox.richTextBox1.Text = Text;
            NewRichTextBox.richTextBox1.CheckLineSize();
            NewRichTextBox.richTextBox1.KeyDown += new KeyEventHandler(richTextBoxCommand_KeyDown);
            ScriptTextBoxes.Add(NewRichTextBox.richTextBox1);
            NewRichTextBox.richTextBox1.MouseDown += new MouseEventHandler(RTB_MouseDown);

            //Open the new tab
            tabControlScripts.SelectedTab = NewTab;
            toolStripButtonParseTreeReload_Click(this, new EventArgs());
            NewRichTextBox.richTextBox1.UnDoStack.Clear();
            NewRichTextBox.richTextBox1.UnDoStack.Push(NewRichTextBox.richTextBox1.Text);
            NewRichTextBox.richTextBox1.ReDoStack.Clear();
            toolStripButtonUndo.Enabled = false;
            toolStripButtonRedo.Enabled = false;
        }

        private void toolStripButtonNewScript_Click(object sender, EventArgs e)
        {
            string Name = "Script" + (tabControlScripts.TabPages.Count + 1).ToString();
            AddNewScript("", Name, "");
        }
        /// <summary>
        /// Allows the user to open an existing script.
        /// The opened script is shown in a new ScriptTab.
        /// </summary>
        public void LoadScriptClicked()
        {
            string Path = Helper.DoOpenFileDialog(ProgramProperties.Workfolder, "R Scripts(*.R)|*.R|Text Documents(*.txt)|*.txt|All Files(*.*)|*.*", "");
            if (Path == "") return;
            string filename = System.IO.Path.GetFileNameWithoutExtension(Path);
            string FileContents = Helper.ReadTextFile(Path);
            AddNewScript(Path, filename, FileContents);
        }

        private void toolStripButtonLoadScript_Click(object sender, EventArgs e)
        {
            LoadScriptClicked();
        }

        /// <summary>
        /// Saves the content of the current script to an exisitng file. If the current script has no file attached, a save file dialog is shown.
        /// </summary>
        public void SaveScriptClicked()
        {
            TabPage CurrentTab = (TabPage)CurrentScriptTextBox.Tag;
            if (CurrentTab == null)
            {
                MessageBox.Show("no Script selected");
                return;
            }
            //Save the content of the textbox in the file that is attached to the script.
            object[] TabTag = (object[])CurrentTab.Tag;
            //Check if this script has an associated file name and a path to the file
            //if yes: overwrite the file.
            //if no: Open a file dialog. Assign the file name and the file path to the script
            string Text = CurrentScriptTextBox.Text;
            Text = Text.Replace("\n", "\r\n");
            string Path = (string)TabTag[2];
            if (Path == "")
            {
                //Save the script as a file. Open file dialog to ask the user for folder, name and extension of the script file.
                string NewPath = Helper.DoSaveFileDialog(ProgramProperties.Workfolder, "R Scripts(*.R)|*.r|Text Documents(*.txt)|*.txt|All Files(*.*)|*.*", CurrentTab.Text.TrimEnd(new char[] { ' ', '*' }));
                if (NewPath == "") return;
                Helper.WriteToTextFile(NewPath, Text);
                string[] PathSplit = NewPath.Split(new char[] { '\\', '/' });
                string FileName = PathSplit[PathSplit.Length - 1];
                if (FileName.ToLowerInvariant().EndsWith(".r"))
                {
                    FileName = FileName.Substring(0, FileName.Length - 2);
                }
                TabTag[0] = FileName;
                TabTag[2] = NewPath;
            }
            else
            {
                //Overwrite the file with the current text.
                Helper.WriteToTextFile(Path, Text);
            }
            //Since the script has been saved as {TabTag[0]}, no changes have been made to the script text since the script has been opened
            //or since it has been saved for the last. Change the asterisk flag in the script tag.
            TabTag[1] = false;
            //Put the Tag Back in the script page
            CurrentTab.Tag = (object)TabTag;
            //Change the title of the tab: Remove asterisk if present.
            CurrentTab.Text = (string)TabTag[0];
        }
        private void toolStripButtonSaveScript_Click(object sender, EventArgs e)
        {
            SaveScriptClicked();
        }

        /// <summary>
        /// Initializes a save file dialog that allows the user ot enter a file name and folder for the script save as file. Saves the script under the new name.
        /// </summary>
        public void SaveScriptAsClicked()
        {
            string path = Helper.DoSaveFileDialog(ProgramProperties.Workfolder, "R Scripts(*.R)|*.r|Text Documents(*.txt)|*.txt|All Files(*.*)|*.*", "");
            if (path == "") return;
            string s = CurrentScriptTextBox.Text;
            s = s.Replace("\n", "\r\n");

            Helper.WriteToTextFile(path, s);
            // retrieve filename from path
            string filename = System.IO.Path.GetFileNameWithoutExtension(path);
            TabPage CurrentTab = (TabPage)CurrentScriptTextBox.Tag;
            object[] tag = (object[])CurrentTab.Tag;
            tag[0] = filename;
            tag[1] = false;
            tag[2] = path;
            CurrentTab.Tag = (object)tag;
            CurrentTab.Text = (string)tag[0];
        }
        private void toolStripButtonSaveScriptAs_Click(object sender, EventArgs e)
        {
            SaveScriptAsClicked();
        }

        public void toolStripButtonUndo_Click(object sender, EventArgs e)
        {
            CurrentScriptTextBox.UNDO();
            FnTreeNeedsUpdate = true;
        }

        public void toolStripButtonRedo_Click(object sender, EventArgs e)
        {
            CurrentScriptTextBox.REDO();
            FnTreeNeedsUpdate = true;
        }

        public void toolStripButtonSelectAll_Click(object sender, EventArgs e)
        {
            CurrentScriptTextBox.Focus();
            CurrentScriptTextBox.SelectAll();
        }

        private void RTB_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                EditCM.Cursor = System.Windows.Forms.Cursors.Default;
                EditCM.TopLevel = false;
                EditCM.Parent = CurrentScriptTextBox;
                if (CurrentScriptTextBox.Height - e.Y < 140)
                {
                    EditCM.Show(new Point(e.X, this.CurrentScriptTextBox.Height - 140));
                }
                else
                {
                    EditCM.Show(new Point(e.X, e.Y));
                }
            }
        }

        private void EditCM_MouseLeave(object sender, System.EventArgs e)
        {
            EditCM.Hide();
        }


        public void Cut_Click(object sender, System.EventArgs e)
        {
            if (CurrentScriptTextBox.SelectedText == "") return;
            string Clip = CurrentScriptTextBox.SelectedText;
            Clip = Clip.Replace("\n", "\r\n");

            Clipboard.SetText(Clip);
            int start = CurrentScriptTextBox.SelectionStart;
            int len = CurrentScriptTextBox.SelectionLength;
            CurrentScriptTextBox.Text = CurrentScriptTextBox.Text.Remove(start, len);
        }


        public void Copy_Click(object sender, System.EventArgs e)
        {
            if (CurrentScriptTextBox.SelectedText == "") return;
            string Clip = CurrentScriptTextBox.SelectedText;
            Clip = Clip.Replace("\n", "\r\n");
            Clipboard.SetText(Clip);
        }

        public void Paste_Click(object sender, System.EventArgs e)
        {

            try
            {
                System.Windows.Forms.RichTextBox RTB = CurrentScriptTextBox;
                TabPage CurrentTab = (TabPage)RTB.Tag;
                object[] ScriptTag = (object[])CurrentTab.Tag;
                CurrentTab.Tag = (object)new object[] { ScriptTag[0], true, ScriptTag[2] };
                CurrentTab.Text = ScriptTag[0] + "*";
                FnTreeNeedsUpdate = true;

                string s = CurrentScriptTextBox.Text; //Text of Textfield 
                string Clip = Clipboard.GetText(); //Text from clipboard
                int pos = CurrentScriptTextBox.SelectionStart;
                int vpos = CurrentScriptTextBox.VerticalPosition;
                string final = "";
                if (CurrentScriptTextBox.SelectionLength == 0)
                {
                    final = s.Substring(0, pos) + Clip + s.Substring(pos, s.Length - pos);
                }
                else
                {
                    final = s.Substring(0, pos) + Clip + s.Substring(pos + CurrentScriptTextBox.SelectionLength);
                }
                CurrentScriptTextBox.Text = final;
                if (pos + Clip.Length < final.Length)
                {
                    CurrentScriptTextBox.SelectionStart = pos + Clip.Length;
                }
                else
                {
                    CurrentScriptTextBox.SelectionStart = final.Length;
                }
                CurrentScriptTextBox.VerticalPosition = vpos;
            }
            catch (System.Exception) { }
        }

        private void Selectall_Click(object sender, EventArgs e)
        {
            CurrentScriptTextBox.SelectAll();
        }

        private void CloseScriptTab_Click(object sender, EventArgs e)
        {
            TabPage CurrentTab = tabControlScripts.TabPages[tabControlScripts.SelectedIndex];
            bool AlertUnsavedActiveScripts = false;
            object[] ScriptTag = (object[])CurrentTab.Tag;
            if ((bool)ScriptTag[1]) AlertUnsavedActiveScripts = true;
            string Text = CurrentScriptTextBox.Text;
            if (AlertUnsavedActiveScripts && !IsEmpty(Text))
            {
                DialogResult Result = MessageBox.Show("Script " + ScriptTag[0].ToString() + " is not saved yet. If you want to save it now click 'yes', otherwise the changes will be lost", "Warning!", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                if (Result == DialogResult.Yes)
                {
                    string ScriptPath = (string)ScriptTag[2];
                    if (ScriptPath != "")
                    {
                        Text = Text.Replace("\n", "\r\n");
                        Helper.WriteToTextFile(ScriptPath, Text);
                    }
                    else
                    {
                        string path = Helper.DoSaveFileDialog(ProgramProperties.Workfolder, "R Scripts(*.R)|*.r|Text Documents(*.txt)|*.txt|All Files(*.*)|*.*", CurrentTab.Text.Trim(new char[] { ' ', '*' }));
                        if (path != "")
                        {
                            string s = CurrentScriptTextBox.Text;
                            s = s.Replace("\n", "\r\n");

                            Helper.WriteToTextFile(path, s);
                            string[] s1 = path.Split(new char[] { '\\', '/' });
                            string scriptfilename = s1[s1.Length - 1];
                            if (scriptfilename.ToLowerInvariant().EndsWith(".r"))
                            {
                                scriptfilename = scriptfilename.Substring(0, scriptfilename.Length - 2);
                            }
                            ScriptTag[0] = scriptfilename;
                            ScriptTag[2] = path;
                            CurrentTab.Name = scriptfilename;
                            CurrentTab.Tag = ScriptTag;
                        }
                        else return;
                    }

                }
                else if (Result == DialogResult.Cancel)
                {
                    return;
                }
            }

            ScriptTextBoxes.RemoveAt(tabControlScripts.SelectedIndex);
            tabControlScripts.TabPages.RemoveAt(tabControlScripts.SelectedIndex);
            CurrentTab.Dispose();
            if (tabControlScripts.TabPages.Count == 0)
            {
                string Name = "Script" + (tabControlScripts.TabPages.Count + 1).ToString();
                AddNewScript("", Name, "");
            }
        }


        /// <summary>
        /// Collects the nodes below Node whose text starts with the function name FnText.
        /// </summary>
        /// <param name="Node"></param>
        /// <param name="FnText"></param>
        /// <param name="result"></param>
        private void EditFunction2(TreeNode Node, string FnText, ref List<TreeNode> result)
        {
            if (Node.Text.StartsWith("Function: " + FnText))
            {
                result.Add(Node);
            }
            foreach (TreeNode node in Node.Nodes)
            {
                EditFunction2(node, FnText, ref result);
            }
        }


        public void EditFunction_Click(object sender, EventArgs e)
        {
            string s = CurrentScriptTextBox.SelectedText;
            if (s == "") return;
            //Determine position of cursor
            int position = CurrentScriptTextBox.SelectionStart;
            //Determine line where the cursor is set
            int selectStart = -1;
            UpdateFnTree();
            UpdateRParseTree();
            List<TreeNode> result = new List<TreeNode>();
            if (treeViewParseTree.Nodes.Count != 0)
            {
                List<TreeNode> ExecuteNodes = new List<TreeNode>();
                List<TreeNode> SuccessorNodes = new List<TreeNode>();
                selectStart = CurrentScriptTextBox.GetLineFromCharIndex(CurrentScriptTextBox.SelectionStart);
                SelectLine(selectStart);
                FindExecuteNodes(selectStart, ref ExecuteNodes, ref SuccessorNodes, treeViewParseTree.Nodes[0], treeViewParseTree.Nodes[0]);
                foreach (TreeNode node in ExecuteNodes)
                {
                    EditFunction2(node, s.Trim(), ref result);
                }
            }
            if (result.Count == 1)
            {
                FuncionClickedInTree(result[0]);
            }
            else if (result.Count > 1)
            {
                //select the instance of the function that is closest to the cursor position.
                //Choose the first instance of a function that is equal to the text in the current line up to the cursor
                string CurrentLine = CurrentScriptTextBox.Lines[selectStart];
                string Text = CurrentScriptTextBox.Text;
                string TextToCursor = "";
                for (int i = position - 1; i >= 0; i--)
                {
                    if (i >= Text.Length) break;
                    char C = Text[i];
                    if (C != '\n' && C != '\r')
                    {
                        TextToCursor = C.ToString() + TextToCursor;
                    }
                    else break;
                }
                int cnt = 0; //Counter for instances of the function
                int index = 0; //Index of the found functioninstance
                do
                {
                    index = TextToCursor.IndexOf(s.Trim() + "(", index);
                    if (index == -1)
                    {
                        //No instance is found in the current line, when we reach -1. So we can break. The first instance that we found
                        //In the current line is taken. Should the Function call start in the current line and span multiple lines, we take
                        //the first instance of the function call of the startline.
                        break;
                    }
                    index++; //Set search index one position ahead, so the last found function cannot be detcted again
                    cnt++; //increment counter for instances of the function
                } while (index != -1);
                //clicks the cnt-th function on the list by hand
                if (result.Count > cnt) FuncionClickedInTree(result[cnt]);
            }
            SelectLine(selectStart);
            ResetSelections();
        }

        public void Execute_Click(object sender, EventArgs e)
        {
            if (ProgramProperties.UseRParser) ExecuteNew();
            else Execute();
        }


        private void FindExecuteNodes(int LineNumber, ref List<TreeNode> ExecuteNodes, ref List<TreeNode> SuccessorNodes, TreeNode Node, TreeNode SuccesserNode)
        {
            object[] NodeValues = (object[])Node.Tag;
            int NodeLineNumber = ((Point)NodeValues[0]).Y;
            if (NodeLineNumber == LineNumber)
            {
                ExecuteNodes.Add(Node);
                SuccessorNodes.Add(SuccesserNode);
            }
            else
            {
                for (int NodeCounter = 0; NodeCounter < Node.Nodes.Count; NodeCounter++)
                {
                    TreeNode CurrentNode = Node.Nodes[NodeCounter];
                    TreeNode TempSuccesserNode = Node.Nodes[NodeCounter];
                    if (NodeCounter + 1 < Node.Nodes.Count) TempSuccesserNode = Node.Nodes[NodeCounter + 1];
                    FindExecuteNodes(LineNumber, ref ExecuteNodes, ref SuccessorNodes, CurrentNode, TempSuccesserNode);
                }
            }
        }

        private void FindExecuteNodesNew(int LineNumber, ref List<TreeNode> ExecuteNodes, ref List<TreeNode> SuccessorNodes, TreeNode Node, TreeNode SuccesserNode)
        {
            if (!(Node.Tag is ParseInfoRow)) Console.Write(Node);
            ParseInfoRow ParseData = (ParseInfoRow)Node.Tag;
            int RowLineStart = ParseData.Line1;
            int RowLineEnd = ParseData.Line2;
            if (RowLineStart <= LineNumber && RowLineEnd >= LineNumber)
            {
                ExecuteNodes.Add(Node);
                SuccessorNodes.Add(SuccesserNode);
            }
            else
            {
                for (int NodeCounter = 0; NodeCounter < Node.Nodes.Count; NodeCounter++)
                {
                    TreeNode CurrentNode = Node.Nodes[NodeCounter];
                    TreeNode TempSuccesserNode = Node.Nodes[NodeCounter];
                    if (NodeCounter + 1 < Node.Nodes.Count) TempSuccesserNode = Node.Nodes[NodeCounter + 1];
                    FindExecuteNodesNew(LineNumber, ref ExecuteNodes, ref SuccessorNodes, CurrentNode, TempSuccesserNode);
                }
            }
        }


        public void ShowVIFDialog(string VIFCommand)
        {
            int a = VIFCommand.IndexOf(',');
            string VIFVariablesData = VIFCommand.Substring(12, a - 12);
            int b = VIFCommand.IndexOf("Threshold") + 10;
            int c = VIFCommand.IndexOf(']');
            string Threshold = VIFCommand.Substring(b, c - b);
            int d = int.Parse(Threshold);
            Engine.EvaluateIntern2("library(usdm)");
            List<string> Output = Engine.EvaluateIntern("XX_VIFdata1<-na.exclude(subset(" + VIFVariablesData + ",selec=VIF_variables))");
            List<string> Names = Engine.EvaluateIntern("names(XX_VIFdata1)");
            Dictionary<string, double> Dict = new Dictionary<string, double>();
            foreach (string S in Names)
            {
                Dict.Add(S, -1.0);
            }
            VIFSelectForm Form = new VIFSelectForm(this.Engine, d, VIFVariablesData, Dict);
            Form.RecalcularVIF();
            Form.ShowDialog();
            Engine.EvaluateIntern2("rm(XX_VIFdata1)");
            Engine.EvaluateIntern2("VIF_Creating <- FALSE");
            Helper.WriteToTextFile(ProgramProperties.Workfolder + "/VIF_Created.txt", "VIFCreated");
        }

        public void ShowVIFDialog2(string VIFCommand)
        {
            int a = VIFCommand.IndexOf(',');
            string VIFVariablesData = VIFCommand.Substring(12, a - 12);
            int b = VIFCommand.IndexOf("Threshold") + 10;
            int c = VIFCommand.IndexOf(']');
            string Threshold = VIFCommand.Substring(b, c - b);
            int d = int.Parse(Threshold);
            Engine.EvaluateIntern2("library(usdm)");
            List<string> Output = Engine.EvaluateIntern(VIFVariablesData + "<-read.csv2(file = \"VIF_variables.csv\",  header=TRUE, encoding=\"latin1\")");
            List<string> Output2 = Engine.EvaluateIntern("VIF_variables<-names(" + VIFVariablesData + ")");
            List<string> Output3 = Engine.EvaluateIntern("XX_VIFdata1<-na.exclude(subset(" + VIFVariablesData + ",selec=VIF_variables))");
            List<string> Names = Engine.EvaluateIntern("names(XX_VIFdata1)");
            Dictionary<string, double> Dict = new Dictionary<string, double>();
            foreach (string S in Names)
            {
                Dict.Add(S, -1.0);
            }
            VIFSelectForm Form = new VIFSelectForm(this.Engine, d, VIFVariablesData, Dict);
            Form.RecalcularVIF();
            Form.ShowDialog();
            Engine.EvaluateIntern2("rm(XX_VIFdata1)");
            Engine.EvaluateIntern2("VIF_Creating <- FALSE");
            List<string> Output4 = Engine.EvaluateIntern("write.csv2(VIF, \"VIF_Result.csv\", row.names = FALSE)");
            Helper.WriteToTextFile(ProgramProperties.Workfolder + "/VIF_Created.txt", "VIFCreated"); //Schreibt eine Datei
        }

        private void funcEditor_HelpRequested(object sender, string[] Command)
        {
            //Evaluate the 'library(package)' instruction
            string s1 = "library(" + Command[0] + ")";
            Engine.EvaluateIntern(s1);

            //Evaluate the 'temp <- help(function)' instruction
            string s2 = "HELP_RETURN99 <- help(" + Command[1] + ")";
            Engine.EvaluateIntern(s2);

            //Print out the help file.
            Engine.EvaluateIntern("print(HELP_RETURN99)");
        }

        public SyntaxRichTextBox CurrentScriptTextBox
        {
            get
            {
                if (this.ScriptTextBoxes.Count == 0)
                {
                    AddNewScript();
                }
                return this.ScriptTextBoxes[this.tabControlScripts.SelectedIndex];
            }
        }

        int LineNumberBlockBegin = Int32.MaxValue;
        int NextLineNumber = 0;

        TreeNode RootNode = null;

        TreeNode CurrentFnNode = null;

        TreeNode CurrentFnNodeNew = null;

        SearchReplace SR = null;

        bool HasSelectedLine = false;

        private int MouseOverScriptIndex = -1;
    }
}
