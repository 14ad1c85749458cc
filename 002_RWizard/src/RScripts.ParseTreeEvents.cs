/*
 * Part of the RScripts script editor control: it handles clicks and edits on the parse trees,
 * highlighting of script lines, toolbar buttons, and a parser that runs R's own parse/getParseData
 * on the script. The older tree stores object arrays in node tags, with a Point whose Y is a line
 * number and the node's source text in slot 1. The newer tree stores ParseInfoRow tags.
 * funcEditor_CommandCreated2 takes code from a function editor, rebuilds and reparses the edited
 * statement, and swaps it into the tree. It can also insert a subset( filter or read.csv load
 * statement before it, then regenerates the script text through UpdateParentNode. FnClickedNew
 * opens that editor for a call node and prefills it from the call's arguments and
 * RWizardMainForm.DataHashtable, which funcEditor_CommandCreated2 also writes to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RDotNet;

namespace RWizard
{
    public partial class RScripts : UserControl
    {
        #region EventHandling

        /// <summary>
        /// C[3] is the new call text that replaces CurrentFnNode inside its statement. C[0] may
        /// hold extra statements (a subset( filter or read.csv load) to place before the statement.
        /// C[2] is stored on the function node and in DataHashtable. The statement is rebuilt from
        /// its children, reparsed, and swapped into the tree, and then the script text is
        /// regenerated.
        /// </summary>
        private void funcEditor_CommandCreated2(object sender, string[] C)
        {
            if (CurrentFnNode == null) return;
            // Scroll position is saved here and restored at the end, because replacing the text
            // box content moves the view.
            int startLine = CurrentScriptTextBox.VerticalPosition;

            // TNFn is the edited call, TNState the statement that holds it, and TNParent the node
            // whose children include that statement; TNState2 starts there and is recomputed below
            // as the place for any extra statement.
            TreeNode TNFn = this.CurrentFnNode;
            TreeNode TNState = TNFn.Parent;
            TreeNode TNParent = TNState.Parent;
            TreeNode TNState2 = TNState.Parent;
            int FnIndex = 0;
            int StateIndex = -1;
            int StateIndex2 = -1;
            int Count = 0;
            // Finds the statement's position among its siblings; if it were absent, Count would
            // end equal to the sibling count.
            foreach (TreeNode TN in TNParent.Nodes)
            {
                if (TN == TNState) break;
                Count++;
            }
            StateIndex = Count;

            string newScript = C[3];
            // Leading line breaks from the editor output are dropped so the call joins the
            // statement text directly.
            newScript = newScript.TrimStart(new char[] { '\n', '\r' });

            string newState = "";
            int sc = 0;
            // Rebuilds the statement's text by concatenating its children in order: the edited
            // call becomes newScript, other Function nodes are rebuilt from their name plus
            // argument texts, and any other child adds its stored text as is. For example, a
            // sibling call "mean" with arguments "x" and "na.rm=TRUE" becomes "mean(x,
            // na.rm=TRUE)".
            foreach (TreeNode TN in TNState.Nodes)
            {
                if (TN == TNFn)
                {
                    newState += newScript;
                    FnIndex = sc;
                }
                else if (TN.Text.StartsWith("Function"))
                {
                    object[] OBJ = (object[])TN.Tag;
                    string newFunction = "";
                    newFunction += OBJ[1] + "(";
                    for (int i = 0; i < TN.Nodes.Count; i++)
                    {
                        if (i != 0) newFunction += ", ";
                        TreeNode TNArg = TN.Nodes[i];
                        object[] OBJArg = (object[])TNArg.Tag;
                        newFunction += OBJArg[1];
                    }
                    newFunction += ")";
                    newState += newFunction;
                }
                else
                {
                    object[] OBJ = (object[])TN.Tag;
                    newState += OBJ[1];
                }
                sc++;
            }

            string A2 = C[0];

            // A filter was produced: the first line of C[0] containing "subset(" gets the
            // "Statement: " prefix so it can be compared with the Text of existing statement
            // nodes.
            if (A2.Contains("subset("))
            {
                string[] A2s = A2.Split(new char[] { '\n', '\r' });
                string findFilter = "";
                foreach (string Si in A2s)
                {
                    if (Si.Contains("subset("))
                    {
                        findFilter = "Statement: " + Si;
                        break;
                    }
                }

                // Climbs from the statement to the first ancestor that is neither a "Function:
                // with" node nor a Statement with more than one child. TNStateOld ends as that
                // ancestor's child on the path, so a statement inside a with(...) block gets its
                // filter placed outside the block.
                TNState2 = TNState;
                TreeNode TNStateOld = TNState;
                bool good = true;
                do
                {
                    TNState2 = TNState2.Parent;
                    good = true;
                    if (TNState2.Text == "Function: with") good = false;
                    if (TNState2.Text.StartsWith("Statement"))
                    {
                        if (TNState2.Nodes.Count > 1) good = false;
                    }
                    if (!good) TNStateOld = TNState2;
                } while (!good);

                // The filter will be inserted at TNStateOld's position, i.e. directly before the
                // branch that holds the edited statement.
                Count = 0;
                foreach (TreeNode TN in TNState2.Nodes)
                {
                    if (TN == TNStateOld) break;
                    Count++;
                }
                StateIndex2 = Count;

                for (int i = 0; i < 5; i++)
                {
                    bool DidRem = false;
                    Count--;
                    if (Count < 0) continue;
                    TreeNode TNTest = TNState2.Nodes[Count];
                    string Test = TNTest.Text;
                    if (Test.Contains("subset("))
                    {
                        int I = Test.IndexOf("subset(");
                        string sub1 = findFilter.Substring(0, I + 6);
                        string sub2 = Test.Substring(0, I + 6);
                        if (sub1 == sub2) TNState2.Nodes.RemoveAt(Count);
                        DidRem = true;
                        StateIndex2 = Count;
                        break;
                    }
                }

                // Lines containing DELETE_FILTER are dropped and the rest rejoined with
                // Environment.NewLine. Empty pieces left by splitting "\r\n" on both characters
                // are kept. If only marker lines remain, A2 becomes empty, so nothing is inserted
                // and the matched filter above stays removed.
                if(A2.Contains("DELETE_FILTER"))
                {
                    string B = "";
                    int sc2 = 0;
                    foreach (string S in A2s)
                    {
                        if (S.Contains("DELETE_FILTER"))
                        {
                            sc2++;
                            continue;
                        }
                        if (sc2 != 0) B += Environment.NewLine;
                        B += S;
                        sc2++;
                    }
                    A2 = B;
                }
            }
            else
            {
                // Without a filter, the same climb gives the insertion point, but no existing
                // statement is replaced.
                TNState2 = TNState;
                TreeNode TNStateOld = TNState;
                bool good = true;
                do
                {
                    TNState2 = TNState2.Parent;
                    good = true;
                    if (TNState2.Text == "Function: with") good = false;
                    if (TNState2.Text.StartsWith("Statement"))
                    {
                        if (TNState2.Nodes.Count > 1) good = false;
                    }
                    if (!good) TNStateOld = TNState2;
                } while (!good);

                Count = 0;
                foreach (TreeNode TN in TNState2.Nodes)
                {
                    if (TN == TNStateOld) break;
                    Count++;
                }
                StateIndex2 = Count;
            }

            // A load statement is handled like a filter but matched on "read.csv", comparing up to
            // one character past it. When C[0] holds both a filter and a load, this recomputed
            // position replaces the one found by the filter branch.
            if (A2.Contains("read.csv"))
            {
                string[] A2s = A2.Split(new char[] { '\n', '\r' });
                string findLoad = "";
                foreach (string Si in A2s)
                {
                    if (Si.Contains("read.csv"))
                    {
                        findLoad = "Statement: " + Si;
                        break;
                    }
                }

                TNState2 = TNState;
                TreeNode TNStateOld = TNState;
                bool good = true;
                do
                {
                    TNState2 = TNState2.Parent;
                    good = true;
                    if (TNState2.Text == "Function: with") good = false;
                    if (TNState2.Text.StartsWith("Statement"))
                    {
                        if (TNState2.Nodes.Count > 1) good = false;
                    }
                    if (!good) TNStateOld = TNState2;
                } while (!good);

                Count = 0;
                foreach (TreeNode TN in TNState2.Nodes)
                {
                    if (TN == TNStateOld) break;
                    Count++;
                }
                StateIndex2 = Count;

                for (int i = 0; i < 5; i++)
                {
                    bool DidRem = false;
                    Count--;
                    if (Count < 0) continue;
                    TreeNode TNTest = TNState2.Nodes[Count];
                    string Test = TNTest.Text;
                    if (Test.Contains("read.csv"))
                    {
                        int I = Test.IndexOf("read.csv");
                        string sub1 = findLoad.Substring(0, I + 9);
                        string sub2 = Test.Substring(0, I + 9);
                        if (sub1 == sub2) TNState2.Nodes.RemoveAt(Count);
                        DidRem = true;
                        StateIndex2 = Count;
                        break;
                    }
                    if (Test.Contains("EmptyLine") || Test.Contains("subset(")) continue;
                }
            }

            // Slot 2 of the edited node's tag receives C[2] from the editor.
            object[] OBJ2 = (object[])TNFn.Tag;
            string A3 = C[2];
            OBJ2[2] = A3;
            TNFn.Tag = OBJ2;

            // DataHash
            string DT = C[3];
            // The DataHashtable key is the new call text. For a with(...){...} call, only the
            // block body between the first '{' and the last '}' is used, with line breaks and
            // outer braces stripped. For example, "with(d, {\n mean(x)\n})" gives "mean(x)".
            // Spaces are removed before storing, matching the lookup in FnClickedNew.
            string key = DT;
            if (DT.Contains("with(") && DT.Contains("{"))
            {
                int ix2 = DT.IndexOf('{');
                int ix3 = DT.LastIndexOf('}');
                key = DT.Substring(ix2, ix3 - ix2 + 1).Trim();
                key = key.Replace("\r", "");
                key = key.Replace("\n", "");
                key = key.TrimStart(new char[] { '{', '\n', '\r', ' ' });
                key = key.TrimEnd(new char[] { '}', '\n', '\r', ' ' });
            }
            RWizardMainForm.DataHashtable[key.Replace(" ", "")] = A3;



            // The Y of the node's stored Point is the statement's line number and becomes the line
            // offset for parsing.
            Point P = (Point)OBJ2[0];
            TreeNode Fn = null;
            TreeNode States = null;

            // On a parse error the method returns before the statement node is replaced; the tag
            // and DataHashtable updates above, and any node removed above, remain.
            try
            {
                Fn = ParseStatement(newState, P.Y);
            }
            catch (ParserException PEx)
            {
                MessageBox.Show(PEx.Reason, "Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An empty C[0] (or one holding only DELETE_FILTER lines) means there is no extra
            // statement to parse or insert.
            bool noStateFilter = false;
            if (string.IsNullOrEmpty(A2)) noStateFilter = true;

            if (!noStateFilter)
            {
                try
                {
                    States = ParseStatement(A2, P.Y);
                }
                catch (ParserException PEx)
                {
                    MessageBox.Show(PEx.Reason, "Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // When the extra statement goes into the same parent, a removal above may have shifted
            // the edited statement, so its index is looked up again before replacing it.
            if(TNParent == TNState2 )
            {
                Count = 0;
                foreach (TreeNode TN in TNParent.Nodes)
                {
                    if (TN == TNState) break;
                    Count++;
                }
                StateIndex = Count;
            }
            // The old statement node is replaced at the same position by the freshly parsed one.
            TNParent.Nodes.RemoveAt(StateIndex);
            TNParent.Nodes.Insert(StateIndex, Fn);

            if (!noStateFilter)
            {
                // Insertion happens after the replacement, so StateIndex2 still refers to
                // positions before any insert; placing it at or before the statement pushes the
                // statement down one.
                TNState2.Nodes.Insert(StateIndex2, States);
            }
            // Propagates the changed text up to the root, which rewrites the script text box, then
            // reloads the tree from that text.
            UpdateParentNode(TNParent);
            treeViewParseTree.ExpandAll();
            toolStripButtonParseTreeReload_Click(this, new EventArgs());

            // Marks the script tab as modified: slot 1 of its tag becomes true and a "*" is
            // appended to the stored name.
            SyntaxRichTextBox SRTB2 = CurrentScriptTextBox;
            TabPage TP = (TabPage)SRTB2.Tag;
            object[] O = (object[])TP.Tag;
            TP.Tag = new object[] { O[0], true, O[2] };
            TP.Text = O[0] + "*";


            // The function tree is flagged for rebuilding, and undo becomes available for this
            // change.
            FnTreeNeedsUpdate = true;
            toolStripButtonUndo.Enabled = true;

            CurrentScriptTextBox.VerticalPosition = startLine;
            CurrentScriptTextBox.CheckLineSize();
        }

        /// <summary>
        /// Walks from a node up to the root and regenerates text on the way. Statement nodes are
        /// rebuilt from their children, with Function children written as name(arg, arg). Function
        /// nodes are left unchanged. At the node tagged "Root", the children's texts are joined
        /// into the script text box and the recursion stops. A null parent also ends it.
        /// </summary>
        private void UpdateParentNode(TreeNode Parent)
        {
            if (Parent == null) return;

            object[] OBJ = (object[])Parent.Tag;
            if ((string)OBJ[1] == "Root")
            {
                string executeScript = "";
                foreach (TreeNode TNC in Parent.Nodes)
                {
                    object[] OBJC = (object[])TNC.Tag;
                    executeScript += (string)OBJC[1];
                }
                // Joining texts can produce "\r\r\n" where a child's text already ends in "\r";
                // these are collapsed to one line break.
                executeScript = executeScript.Replace("\r\r\n", "\r\n");
                CurrentScriptTextBox.Text = executeScript;
                return;
            }
            else if (Parent.Text.StartsWith("Function"))
            {
            }
            else
            {
                //reconstruct command
                string newStatement = "";
                foreach (TreeNode TN in Parent.Nodes)
                {
                    object[] O = (object[])TN.Tag;
                    if (TN.Text.StartsWith("Function"))
                    {
                        newStatement += O[1] + "(";
                        for (int i = 0; i < TN.Nodes.Count; i++)
                        {
                            if (i != 0) newStatement += ", ";
                            TreeNode TNArg = TN.Nodes[i];
                            object[] OBJ2 = (object[])TNArg.Tag;
                            newStatement += OBJ2[1];
                        }
                        newStatement += ")";
                    }
                    else
                    {
                        newStatement += O[1];
                    }
                }

                Parent.Text = newStatement;
                object[] OBJParent = (object[])Parent.Tag;
                // The tag is rebuilt with only its Point and the new text.
                Parent.Tag = new object[] { OBJParent[0], newStatement };

            }

            UpdateParentNode(Parent.Parent);
        }

        private void toolStripButtonParseTreeExpandAll_Click(object sender, EventArgs e)
        {
            treeViewParseTree.ExpandAll();
        }

        /// <summary>
        /// After collapsing everything, the top node is expanded again so its first level stays
        /// visible.
        /// </summary>
        private void toolStripButtonParseTreeCollapseAll_Click(object sender, EventArgs e)
        {
            treeViewParseTree.CollapseAll();
            treeViewParseTree.TopNode.Expand();
        }

        private void RScripts_Resize(object sender, EventArgs e)
        {
        }

        private void splitContainer1_Resize(object sender, EventArgs e)
        {
            DoResize();
        }

        private void splitContainer2_SplitterMoved(object sender, SplitterEventArgs e)
        {
            DoResize();
        }

        /// <summary>
        /// The upper panel is shown and kept 40 pixels narrower than the right split panel; every
        /// resize and splitter move comes here.
        /// </summary>
        private void DoResize()
        {
            panelUp.Show();
            panelUp.Width = splitContainer2.Panel2.Width - 40;
        }

        /// <summary>
        /// Any open search dialog is closed and disposed first, so only one exists. The new one is
        /// centred on the main form: with the form at X=100, width 800 and the dialog width 400, X
        /// is 100 + 400 - 200 = 300.
        /// </summary>
        public void toolStripButtonSearchReplace_Click(object sender, EventArgs e)
        {
            if (SR != null)
            {
                SR.Hide();
                SR.Close();
                SR.Dispose();
            }
            SR = new SearchReplace(this);
            SR.StartPosition = FormStartPosition.Manual;
            SR.Location = new Point(MainForm.Location.X + (MainForm.Width / 2) - (SR.Width / 2), MainForm.Location.Y + (MainForm.Height / 2) - (SR.Height / 2));
            SR.Show();
        }

        /// <summary>
        /// Double-click highlights the node's source line from the Y of its stored Point and then
        /// hands the node to FuncionClickedInTree.
        /// </summary>
        private void treeViewParseTree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode TNN = e.Node;
            object[] O = (object[])TNN.Tag;
            Point P = (Point)O[0];

            SelectLine(P.Y);

            FuncionClickedInTree(TNN);
        }

        /// <summary>
        /// Highlights the script line of an old-style node; null is ignored.
        /// </summary>
        public void TreeViewNodeSelect(TreeNode Node)
        {
            if (Node == null) return;
            object[] O = (object[])Node.Tag;
            Point P = (Point)O[0];
            SelectLine(P.Y);
        }

        private void treeViewParseTree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode TNN = e.Node;
            TreeViewNodeSelect(TNN);
            return;
        }

        /// <summary>
        /// Clears all highlighting by painting the whole text white on black, then puts the caret
        /// one character before its old position (not below 0) with no selection.
        /// </summary>
        public void ResetSelections()
        {
            int C = CurrentScriptTextBox.SelectionStart - 1;
            if (C < 0) C = 0;

            CurrentScriptTextBox.SelectionStart = 0;
            CurrentScriptTextBox.SelectionLength = CurrentScriptTextBox.Text.Length;
            CurrentScriptTextBox.SelectionBackColor = Color.White;
            CurrentScriptTextBox.SelectionColor = Color.Black;

            CurrentScriptTextBox.SelectionStart = C;
            CurrentScriptTextBox.SelectionLength = 0;

            CurrentScriptTextBox.ScrollToCaret();
            HasSelectedLine = false;
        }

        private int[] FineLine(int LineNr)
        {
            List<int> Result = new List<int>();
            int lineCounter = 0;

            if (LineNr == 0) Result.Add(0);

            string txt = CurrentScriptTextBox.Text;
            for (int i = 0; i < txt.Length; i++)
            {
                char ST = txt[i];
                if (ST == '\n')
                {
                    lineCounter++;
                    if (lineCounter == LineNr) Result.Add(i);
                    if (lineCounter == LineNr + 1)
                    {
                        Result.Add(i);
                        break;
                    }
                }
            }
            if (Result.Count == 0)
            {
                Result.Add(0);
                Result.Add(0);
            }
            if (Result.Count == 1)
            {
                Result.Add(txt.Length - 1);
            }
            return Result.ToArray();
        }


        public void SelectLine(int LineNr)
        {
            // Negative line numbers, used for nodes without a line, select nothing; otherwise
            // turquoise is the default colour.
            if (LineNr < 0) return;
            SelectLine(LineNr, Color.Turquoise);
        }

        /// <param name="C">Farbe</param>
        public void SelectLine(int LineNr, Color C)
        {
            // The previous highlight is cleared first so only one line is marked at a time.
            ResetSelections();

            int[] Lines = FineLine(LineNr);

            // The selection spans from the start offset up to the end offset returned by FineLine
            // and is coloured with the given background.
            CurrentScriptTextBox.SelectionStart = Lines[0];
            CurrentScriptTextBox.SelectionLength = Lines[1] - Lines[0];
            CurrentScriptTextBox.SelectionBackColor = C;

            CurrentScriptTextBox.ScrollToCaret();
            HasSelectedLine = true;
        }

        private void panelUp_Resize(object sender, EventArgs e)
        {
            DoResize();
        }

        private void splitContainer2_Resize(object sender, EventArgs e)
        {
            DoResize();
        }

        #endregion

        #region ICSharpCodeTextFunctions

        private void toolStripButtonNewScript_Click_1(object sender, EventArgs e)
        {
            AddNewScript();
        }

        private void toolStripButtonLoadScript_Click_1(object sender, EventArgs e)
        {
            LoadScriptClicked();
        }

        private void toolStripButtonSaveScript_Click_1(object sender, EventArgs e)
        {
            SaveScriptClicked();
        }

        private void toolStripButtonSaveScriptAs_Click_1(object sender, EventArgs e)
        {
            SaveScriptAsClicked();
        }

        /// <summary>
        /// After undo or redo, the button states are refreshed from the current text box's history.
        /// </summary>
        private void toolStripButtonUndo_Click_1(object sender, EventArgs e)
        {
            toolStripButtonUndo_Click(sender, e);
            UpdateUndoRedButtonState();
        }

        private void toolStripButtonRedo_Click_1(object sender, EventArgs e)
        {
            toolStripButtonRedo_Click(sender, e);
            UpdateUndoRedButtonState();
        }

        private void toolStripButtonSearchReplace_Click_1(object sender, EventArgs e)
        {
            toolStripButtonSearchReplace_Click(sender, e);
        }
        
        private void toolStripButtonSelectAll_Click_1(object sender, EventArgs e)
        {
            toolStripButtonSelectAll_Click(sender, e);
        }

        private void toolStripButtonExe_Click_1(object sender, EventArgs e)
        {
            Execute_Click(sender, e);
        }


        #endregion

        #region CommandReference

        /// <summary>
        /// Package manuals are loaded before the command reference panel is toggled.
        /// </summary>
        private void toolStripButtonCommandoRef_Click(object sender, EventArgs e)
        {
            MainForm.rCommandReference1.LoadPackageManuals();
            MainForm.splitContainer1.Panel1Collapsed = !MainForm.splitContainer1.Panel1Collapsed;
            
        }

        #endregion

        #region Data

        private void toolStripButtonShowHideData_Click(object sender, EventArgs e)
        {
            MainForm.toolStripButtonShowHideData_Click(sender, e);
        }


        #endregion

        private void toolStripButtonShowHideParseTree_Click_1(object sender, EventArgs e)
        {
            splitContainer2.Panel2Collapsed = !splitContainer2.Panel2Collapsed;
        }


        #region Evaluation
        /// <summary>
        /// Combo box positions 0 to 3 map in order to Parse, Eager, RGui and ScriptMode; any other
        /// index leaves the method as it was.
        /// </summary>
        private void toolStripComboBoxEvalMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (toolStripComboBoxEvalMethod.SelectedIndex)
            {
                case 0:
                    EvaluationMethod = RWizard.EvaluationMethod.Parse;
                    break;
                case 1:
                    EvaluationMethod = RWizard.EvaluationMethod.Eager;
                    break;
                case 2:
                    EvaluationMethod = RWizard.EvaluationMethod.RGui;
                    break;
                case 3:
                    EvaluationMethod = RWizard.EvaluationMethod.ScriptMode;
                    break;
            }
        }

        /// <summary>
        /// A right click selects the tab under the pointer, as a left click would.
        /// </summary>
        private void tabControlScripts_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                for (int i = 0; i < this.tabControlScripts.TabCount; i++)
                {
                    if (this.tabControlScripts.GetTabRect(i).Contains(e.Location))
                    {
                        this.tabControlScripts.SelectedTab = this.tabControlScripts.TabPages[i];
                    }
                }
            }
        }
        #endregion

        #region Update
        private void tabControlScripts_SelectedIndexChanged_1(object sender, EventArgs e)
        {
            // A tab being added (AddNewScript) has no text box yet: Mono selects it while it is added.
            if (ScriptTextBoxes.Count < tabControlScripts.TabPages.Count) return;
            // Switching tabs forces the function tree and undo/redo buttons to follow the newly
            // shown script.
            FnTreeNeedsUpdate = true;
            UpdateUndoRedButtonState();
            UpdateFnTree();
        }
        #endregion

        #region Parsetreeinfo
        private void treeViewNewParser_MouseDown(object sender, MouseEventArgs e)
        {

        }
        private void treeViewNewParser_MouseClick(object sender, MouseEventArgs e)
        {

        }

        /// <summary>
        /// A click on a node highlights its source line and passes the node to
        /// FuncionClickedInTree.
        /// </summary>
        private void treeViewNewParser_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode TN = e.Node;
            object[] O = (object[])TN.Tag;
            Point P = (Point)O[0];
            SelectLine(P.Y);

            FuncionClickedInTree(TN);
        }

        /// <summary>
        /// Shows the node's stored text in a message box and writes its Point to the console.
        /// </summary>
        private void treeViewParseTree_NodeMouseDoubleClick_1(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode TN = e.Node;
            object[] OBJ = (object[])TN.Tag;
            MessageBox.Show(OBJ[1].ToString());
            Console.WriteLine(OBJ[0]);
        }

        /// <summary>
        /// Builds a tree from R's own parser. The script is written to a file, parsed in R with
        /// keep.source, its getParseData table written to ParserInfo.txt, and that table read back
        /// into ParseInfoRow objects for CreateParseTree. DeltaLineNr is added to line numbers so a
        /// fragment can carry its place in the whole script. Blank input returns an empty Root
        /// node.
        /// </summary>
        public TreeNode ParseScriptRParser(string ScriptText, bool bSimplify, int DeltaLineNr)
        {
            TreeNode Result = new TreeNode("Root");
            if (string.IsNullOrWhiteSpace(ScriptText)) return Result;

            string AppDataPath = ProgramProperties.AppDataPath + "/Scipt2Parse.r";
            // Backslashes become forward slashes because the paths are placed inside R string
            // literals, where a backslash starts an escape.
            AppDataPath = AppDataPath.Replace('\\', '/');
            string AppDataPath2 = ProgramProperties.AppDataPath + "/ParserInfo.txt";
            AppDataPath2 = AppDataPath2.Replace('\\', '/');

            Helper.WriteToTextFile(AppDataPath, ScriptText);

            List<string> Result2 = Engine.EvaluateIntern("parseinfo <- parse(file = \"" + AppDataPath + "\", keep.source = TRUE)");
            List<string> ParseResult = Result2;
            Result2 = Engine.EvaluateIntern("parseinfo2 <- getParseData(parseinfo)");
            Result2 = Engine.EvaluateIntern("write.table(parseinfo2,\"" + AppDataPath2 + "\",quote = FALSE)");

            Result2 = Engine.EvaluateIntern("dim(parseinfo2)");
            int Rows;
            // Without a valid row count from dim(), parsing failed. The error line is taken from
            // R's message and moved by DeltaLineNr. For example, "Scipt2Parse.r:3:5:" with
            // DeltaLineNr 10 gives 3 - 1 + 10 = 12.
            if (Result2.Count < 2 || !int.TryParse(Result2[0], out Rows))
            {
                // R could not parse the script: its message names the line as "<file>:<line>:<column>:".
                string Reason = string.Join(Environment.NewLine, ParseResult.ToArray());
                System.Text.RegularExpressions.Match M = System.Text.RegularExpressions.Regex.Match(Reason, @"Scipt2Parse\.r:(\d+):");
                throw new ParserException(Reason, M.Success ? int.Parse(M.Groups[1].Value) - 1 + DeltaLineNr : DeltaLineNr);
            }
            int I1 = int.Parse(Result2[0]);
            int I2 = int.Parse(Result2[1]);

            Result2 = Engine.EvaluateIntern("names(parseinfo2)");

            List<ParseInfoRow> PIR = new List<ParseInfoRow>();
            StringBuilder SB = new StringBuilder();

            List<string> Text = Helper.ReadTextFile2(AppDataPath2);
            // write.table puts a header first and a row name before each row, so data lines start
            // at index 1 and fields at index 1. The fields are line1, col1, line2, col2, id,
            // parent, token and terminal, with the rest of the line joined back as the text
            // because it may contain spaces. A field that does not parse becomes 0.
            for (int i = 1; i <= I1; i++)
            {
                List<string> splittedLine = Helper.Split(Text[i], ' ');

                bool Passed = true;
                int X1 = 1;
                Passed = int.TryParse(splittedLine[1], out X1);
                X1 += DeltaLineNr;
                int X2 = 1;
                Passed = int.TryParse(splittedLine[2], out X2);
                int X3 = 1;
                Passed = int.TryParse(splittedLine[3], out X3);
                X3 += DeltaLineNr;
                int X4 = 1;
                Passed = int.TryParse(splittedLine[4], out X4);
                int X5 = 1;
                Passed = int.TryParse(splittedLine[5], out X5);
                int X6 = 1;
                Passed = int.TryParse(splittedLine[6], out X6);
                bool X7;
                bool.TryParse(splittedLine[8], out X7);
                ParseInfoRow PIRow = new ParseInfoRow(X1, X2, X3, X4, X5, X6, splittedLine[7], X7, string.Join(" ", splittedLine.GetRange(9, splittedLine.Count - 9)));
                PIR.Add(PIRow);
                SB.AppendLine(PIRow.ToString());
            }

            // The synthetic Root row has parent -1 so the rows that R gives parent 0 can hang
            // under it; count starts one past the offset and is advanced by reference.
            int count = DeltaLineNr + 1;
            ParseInfoRow PIRoot = new ParseInfoRow(0, 0, 0, 0, 0, -1, "Root", true, "");
            Result.Tag = PIRoot;
            CreateParseTree(null, PIR, Result, ref count);

            List<ParseInfoRow> PIR2 = new List<ParseInfoRow>();
            foreach (ParseInfoRow PIRow in PIR)
            {
                if (!PIRow.Used) PIR2.Add(PIRow);
            }

            // When simplification is requested, the passes run in this order: Simplify, Simplify2,
            // then Simplify again.
            if (bSimplify)
            {
                Simplify(Result);
                Simplify2(Result);
                Simplify(Result);
            }

            // The temporary R objects are removed so they do not stay in the R workspace.
            Engine.EvaluateIntern2("rm(parseinfo)");
            Engine.EvaluateIntern2("rm(parseinfo2)");

            return Result;
        }

        #endregion

        #region ParseScriptNew

        /// <summary>
        /// Opens the function editor for a call node of the new tree; other nodes are ignored. The
        /// call's recreated text (spaces removed) looks up earlier editor data in DataHashtable.
        /// The call name selects any preset application function and the manual entry. Each child
        /// subtree is turned into text and sorted into positional or named arguments. Edits come
        /// back through funcEditor_CommandCreated2New.
        /// </summary>
        public void FnClickedNew(TreeNode Node)
        {
            if (!TreeNodeIs("SYMBOL_FUNCTION_CALL", Node)) return;

            ParseInfoRow PIR = (ParseInfoRow)Node.Tag;
            CurrentFnNodeNew = Node;

            string newFuncName = PIR.Text;

            StringBuilder SB = new StringBuilder();
            int startLine = PIR.Line1;
            int fakeOut = 1;
            RecreateScript(Node, ref SB, ref startLine, ref fakeOut);

            string checkString = SB.ToString();
            string setData = "";

            object TheData = RWizardMainForm.DataHashtable[checkString.Replace(" ", "")];
            if (TheData != null) setData = (string)TheData;

            Hashtable hashTab = new Hashtable();
            RWizardApplicationsFunction fn = null;
            object O = RWizardMainForm.AppFunctions[newFuncName];
            if (O != null)
            {
                fn = (RWizardApplicationsFunction)O;
                // Preset argument values of an application function go in first, so named
                // arguments found in the call override them below.
                foreach (KeyValuePair<string, string> KVP in fn.ArgumentsToSet)
                {
                    hashTab[KVP.Key] = KVP.Value;
                }

                // Setup commands run once per session: each is recorded in AlreadyExecuted and
                // skipped on later clicks, with the wait indicator shown while R works.
                foreach (string SC in fn.ExecuteCommandOnce)
                {
                    if (RWizardMainForm.AlreadyExecuted.Contains(SC)) continue;
                    MainForm.ShowWait();
                    Engine.EvaluateIntern(SC);
                    MainForm.HideWait();
                    RWizardMainForm.AlreadyExecuted.Add(SC);
                }
            }

            ArrayList Paths = new ArrayList();
            RFunctionMan rFM = RCommandReference.SearchCommand2(newFuncName, ref Paths);

            // A name without a manual entry is treated as a user-defined function: a stub with one
            // variant and no arguments is built.
            if (rFM == null) //Using user defined function!
            {
                rFM = new RFunctionMan("", "", new RPackage());
                rFM.NameSection = newFuncName;
                RFunctionVariant RFV2 = new RFunctionVariant();
                RFV2.Name = newFuncName;
                RFV2.Arguments = new List<RFunctionArg>();
                rFM.FunctionVariants[0] = RFV2;
            }

            // Every argument is reset to its default, so values from an earlier editor session do
            // not carry over.
            foreach (RFunctionVariant functionVariant in rFM.FunctionVariants)
            {
                foreach (RFunctionArg args in functionVariant.Arguments)
                {
                    args.CurrentValue = args.DefaultValue;
                }
            }

            List<string> add2hashtab = new List<string>();
            List<string> add2hashtabLine = new List<string>();
            List<string> add2hashtabLineBefore = new List<string>();
            List<string> add2hashtabLineAfter = new List<string>();
            int curLineNr = PIR.Line1;
            // Each child subtree is turned back into text. curLineNr is passed on so each argument
            // continues from the line where the previous one ended. A line break before an
            // argument records its name (the part before '=') in the "before" list, and one after
            // it in the "after" list; this is how arguments written on separate lines are noted.
            for (int i = 0; i < Node.Nodes.Count; i++)
            {
                TreeNode TN = Node.Nodes[i];
                StringBuilder SB2 = new StringBuilder();
                int fakeOut3 = curLineNr;
                RecreateScript(TN, ref SB2, ref curLineNr, ref fakeOut3);
                curLineNr = fakeOut3;

                string singleArg = SB2.ToString();

                //If the source code is splitted into two tree nodes
                string ShortenedArg = singleArg.Trim(new char[] { ' ' });
                if (ShortenedArg.StartsWith("\n") || ShortenedArg.StartsWith("\r"))
                {
                    ShortenedArg = ShortenedArg.TrimStart(new char[] { '\n', '\r' });
                    string stra1 = ShortenedArg;
                    int index1 = ArgumentIsAssignedToVariable(ShortenedArg);
                    if (index1 != -1)
                    {
                        stra1 = stra1.Substring(0, stra1.IndexOf('='));
                    }

                    add2hashtabLineBefore.Add(stra1.Trim());
                }
                if (ShortenedArg.EndsWith("\n") || ShortenedArg.EndsWith("\r"))
                {
                    ShortenedArg = ShortenedArg.TrimEnd(new char[] { '\n', '\r' });
                    string stra1 = ShortenedArg;
                    int index1 = ArgumentIsAssignedToVariable(ShortenedArg);
                    if (index1 != -1)
                    {
                        stra1 = stra1.Substring(0, stra1.IndexOf('='));
                    }

                    add2hashtabLineAfter.Add(stra1.Trim());
                }

                add2hashtab.Add(ShortenedArg);

                // A named argument is split at the returned position: in plot(x, col = "red") the
                // child "col = \"red\"" sets hashTab["col"] to "\"red\"", while "x" goes to the
                // positional list.
                int index = ArgumentIsAssignedToVariable(ShortenedArg);
                if (index != -1)
                {
                    //Argument assigned to variable, eg plot(a = c, ...). Thus plot.a = c
                    string firstPart = ShortenedArg.Substring(0, index);
                    firstPart = firstPart.TrimEnd(new char[] { ' ' });
                    firstPart = firstPart.TrimStart(new char[] { ' ' });


                    string rest = ShortenedArg.Substring(index + 1).Trim();
                    hashTab[firstPart] = rest;
                }
                else
                {
                    //If no Argument assigned to variable:
                    add2hashtabLine.Add(ShortenedArg.Trim());
                }
            }

            // The call counts as inside with(...) when the node two levels above it is a
            // "Function: with" node.
            bool isWith = false;
            TreeNode TNGrandFather = Node.Parent;
            if (TNGrandFather != null)
            {
                TreeNode TNGGrandFather = TNGrandFather.Parent;
                if (TNGGrandFather != null)
                {
                    string test = TNGGrandFather.Text.ToString();
                    if (test.StartsWith("Function: with"))
                    {
                        isWith = true;
                    }
                }
            }

            RWFunctionEditor functionEditor = null;
            // Without an application function there are no required arguments or preset; with one,
            // its required arguments and data flag are passed and the editor opens maximized.
            if (O == null) functionEditor = new RWFunctionEditor(rFM, add2hashtabLine, hashTab, newFuncName,
                RCommandReference, new List<string>(), null, setData, false,
                add2hashtab, add2hashtabLineBefore, add2hashtabLineAfter, rDataUC, isWith);
            else
            {
                functionEditor = new RWFunctionEditor(rFM, add2hashtabLine, hashTab, newFuncName,
                RCommandReference, fn.RequiredArguments, fn, setData, false,
                add2hashtab, add2hashtabLineBefore, add2hashtabLineAfter, rDataUC, isWith);
                if (fn.HasData) functionEditor.ShowData = true;
                else
                {
                    functionEditor.ShowData = false;
                }
                functionEditor.WindowState = FormWindowState.Maximized;
            }

            functionEditor.RWizard = Engine;

            functionEditor.CommandCreated += new RWizard.CommandCreatedEventHandler(funcEditor_CommandCreated2New);
            functionEditor.HelpRequested += new HelpRequestedEventHandler(funcEditor_HelpRequested);
            functionEditor.ManualUpdatRequest += new ManualUpdatRequestEventHandler(funcEditor_ManualUpdatRequest);
            // The editor is modal; once it closes it is disposed and the line highlight left by
            // the click is cleared.
            functionEditor.ShowDialog();
            functionEditor.Dispose();

            ResetSelections();
            return;
        }

        private void TV2_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode TNN = e.Node;
            FnClickedNew(TNN);
            return;
        }

        #endregion

        #region ParseTreeHelpers

        /// <summary>
        /// True when the node's parent is an "expr" node inside an "Argument" node whose own parent
        /// is a SYMBOL_FUNCTION_CALL, i.e. the node lies in an argument expression of a call; a
        /// missing parent or tag at any step gives false.
        /// </summary>
        private bool IsWith(TreeNode TN)
        {
            TreeNode TNParent = TN.Parent;
            if (TNParent == null) return false;
            if (TNParent.Tag == null) return false;
            ParseInfoRow PIRParent = (ParseInfoRow)TNParent.Tag;
            if (PIRParent.Token != "expr") return false;

            TreeNode TNArgument = TNParent.Parent;
            if (TNArgument == null) return false;
            if (TNArgument.Text != "Argument") return false;

            TreeNode TNFunction = TNArgument.Parent;
            if (TNFunction == null) return false;
            if (TNFunction.Tag == null) return false;
            ParseInfoRow PIRFunction = (ParseInfoRow)TNFunction.Tag;
            if (PIRFunction.Token != "SYMBOL_FUNCTION_CALL") return false;
            return true;
        }

        private void AddDelta(TreeNode TN, int delta, int StartLine)
        {
            if (TN.Tag != null)
            {
                ParseInfoRow PIR = (ParseInfoRow)TN.Tag;
                if (PIR.Line1 > StartLine)
                {
                    PIR.Line1 += delta;
                }
                if (PIR.Line2 > StartLine)
                {
                    PIR.Line2 += delta;
                }
                TN.Tag = PIR;
                if (!string.IsNullOrWhiteSpace(PIR.Text))
                {
                    TN.Text = PIR.Line1 + "/" + PIR.Col1 + ": " + PIR.Token + ":: " + PIR.Text;
                }
                else
                {
                    TN.Text = PIR.Line1 + "/" + PIR.Col1 + ": " + PIR.Token;
                }
            }
            foreach (TreeNode TNC in TN.Nodes) AddDelta(TNC, delta, StartLine);
        }

        /// <summary>
        /// Computes the delta that would move this node's start line to val and applies it to the
        /// whole subtree. With Line1 7 and val 9, the delta is 2, but only lines above StartLine
        /// move.
        /// </summary>
        private void SetDelta(TreeNode TN, int val, int StartLine)
        {
            ParseInfoRow PIR = (ParseInfoRow)TN.Tag;
            int oldLine = PIR.Line1;
            int delta = val - oldLine;
            AddDelta(TN, delta, StartLine);
        }

        /// <summary>
        /// Matches an assignment of the form "name &lt;- read.csv(...)": an expr node with exactly
        /// three children SYMBOL, LEFT_ASSIGN and a call whose text contains "read.csv". On a match
        /// its start line goes to foundLineNr; otherwise the ref value is left unchanged.
        /// </summary>
        private bool TreeNodeIsDataLoad(TreeNode TNCheck, ref int foundLineNr)
        {
            if (!TreeNodeIs("expr", TNCheck)) return false;
            if (TNCheck.Nodes.Count != 3) return false;
            if (!TreeNodeIs("SYMBOL", TNCheck.Nodes[0])) return false;
            if (!TreeNodeIs("LEFT_ASSIGN", TNCheck.Nodes[1])) return false;
            if (!TreeNodeIs("SYMBOL_FUNCTION_CALL", TNCheck.Nodes[2])) return false;
            if (!(TNCheck.Nodes[2].Tag as ParseInfoRow).Text.Contains("read.csv")) return false;

            foundLineNr = (TNCheck.Tag as ParseInfoRow).Line1;
            return true;
        }

        /// <summary>
        /// Matches "name &lt;- subset(...)" with the same three-child shape. bDelFilter reports
        /// whether the first child of the call's second child carries the DELETE_FILTER marker.
        /// </summary>
        private bool TreeNodeIsDataFilter(TreeNode TNCheck, ref int foundLineNr, ref bool bDelFilter)
        {
            if (!TreeNodeIs("expr", TNCheck)) return false;
            if (TNCheck.Nodes.Count != 3) return false;
            if (!TreeNodeIs("SYMBOL", TNCheck.Nodes[0])) return false;
            if (!TreeNodeIs("LEFT_ASSIGN", TNCheck.Nodes[1])) return false;
            if (!TreeNodeIs("SYMBOL_FUNCTION_CALL", TNCheck.Nodes[2])) return false;
            if (!(TNCheck.Nodes[2].Tag as ParseInfoRow).Text.Contains("subset")) return false;

            bDelFilter = (TNCheck.Nodes[2].Nodes[1].Nodes[0].Tag as ParseInfoRow).Text.Contains("DELETE_FILTER");
            foundLineNr = (TNCheck.Tag as ParseInfoRow).Line1;
            return true;
        }

        #endregion
    }
}
