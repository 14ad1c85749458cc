/*
 * Rewrites an R script after one function call has been edited, and builds and refreshes the trees
 * used to move through it. UpdateRParseTree parses the script text and deep-copies the result. It
 * then reshapes the copy with Simplify, Simplify2 and Simplify again, so each call becomes one
 * node whose children are Argument nodes, and FillFuncionTreeNew then lists the calls. When the
 * dialog returns new code, funcEditor_CommandCreated2New splices freshly parsed nodes into
 * treeViewRParser, and RecreateScript turns that tree back into text, using each row's first line
 * number for layout. FnTreeNeedsUpdate marks the lists as stale so mouse-enter handlers rebuild
 * them on demand; a second path built on ParseScript2 runs when ProgramProperties.UseRParser is
 * off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RDotNet;
using System.Xml.Linq;


namespace RWizard
{
    public partial class RScripts : UserControl
    {
        /// <summary>
        /// Receives the dialog's output: C[0] holds data-loading and filtering statements, C[2] the
        /// result text and C[3] the rewritten call. The load and filter statements are inserted
        /// beside the call's statement or replace nearby ones. The call node is then swapped for a
        /// newly parsed one, the whole script is regenerated from treeViewRParser, the tab is
        /// flagged as changed, and the result is stored under the call's text. Does nothing when
        /// CurrentFnNodeNew is null.
        /// </summary>
        void funcEditor_CommandCreated2New(object sender, string[] C)
        {
            if (CurrentFnNodeNew == null) return;
            // Saved so the view can be scrolled back after the text box is refilled at the end.
            int OldPosition = this.CurrentScriptTextBox.VerticalPosition;
            TreeNode node = CurrentFnNodeNew;
            TreeNode parentNode = node.Parent;
            TreeNode updateNode = node;
            TreeNode replaceNode = parentNode;
            // Only logs; the loop below reads replaceNode.Text and needs the parent to exist.
            if (replaceNode == null)
            {
                Console.WriteLine("ParentStatement is null");
            }
            // For a call inside with(), the statement to work around lies three levels above the
            // call, and the list holding it four levels above.
            if (IsWith(node))
            {
                replaceNode = node.Parent.Parent.Parent.Parent;
                updateNode = node.Parent.Parent.Parent;
            }
            else
            {
                // Climbs out of Argument wrappers so that updateNode is the statement and
                // replaceNode the list that holds it; new load or filter rows must go beside that
                // statement, not into a call's arguments.
                while (replaceNode.Text == "Argument")
                {
                    updateNode = replaceNode;
                    replaceNode = replaceNode.Parent;
                }
            }

            int OldTextLine = ((ParseInfoRow)node.Tag).Line1;
            int ParentLine = OldTextLine;

            string NewText = C[3]; NewText = NewText.TrimStart(new char[] { '\n', '\r' });
            string NewTextParent = NewText;

            int replacePosition = 0;
            // Index of updateNode within replaceNode; new rows are inserted at this index, just
            // before the statement.
            foreach (TreeNode x in replaceNode.Nodes)
            {
                if (x == updateNode)
                    break;
                replacePosition++;
            }

            string loadtext = C[0];

            TreeNode newtree = ParseScriptRParser(loadtext, true, OldTextLine - 1);

            int AddedLines = 0;

            // Each top-level statement of the parsed load text is handled as a data load or a data
            // filter; any other statement is skipped.
            for (int i = 0; i < newtree.Nodes.Count; i++)
            {
                TreeNode newtn = newtree.Nodes[i];
                int fn = 0;
                bool loadfound = TreeNodeIsDataLoad(newtn, ref fn);
                int fa = 0;

                //Look for the load file
                if (loadfound)
                {
                    int replaceall = -1;
                    // Checks the statement itself and up to three siblings before it, stopping at
                    // index 0; with replacePosition 5 it checks 5, 4, 3 and 2. The nearest match
                    // going backwards is replaced rather than duplicated.
                    for (int pi2 = replacePosition; pi2 > replacePosition - 4; pi2--)
                    {
                        if (pi2 < 0) break;
                        var tnold = replaceNode.Nodes[pi2];
                        bool loadfoundold = TreeNodeIsDataLoad(tnold, ref fa);
                        if (loadfoundold)
                        {
                            replaceall = pi2;
                            break;
                        }
                    }
                    //Remove this item and insert the new program row
                    if (replaceall != -1)
                    {
                        SetDelta(newtn, fa, 0);

                        // Replacing in place keeps the sibling count, so replacePosition and
                        // AddedLines stay unchanged.
                        replaceNode.Nodes.RemoveAt(replaceall);
                        replaceNode.Nodes.Insert(replaceall, newtn);
                    }
                    else
                    {
                        ParseInfoRow newtnrow = (ParseInfoRow)newtn.Tag;
                        int linesadded = (newtnrow.Line2 - newtnrow.Line1) + 1;
                        AddedLines += linesadded;

                        SetDelta(newtn, ParentLine, 0);
                        AddDelta(this.treeViewRParser.Nodes[0], linesadded, replacePosition);

                        replaceNode.Nodes.Insert(replacePosition, newtn);
                        // Moving past the inserted row keeps the next insertion after it and still
                        // directly before the statement, so several new rows keep their order.
                        replacePosition++;
                        ParentLine++;
                    }
                }
                else
                {
                    bool loaded = false;
                    bool loadfoundF = TreeNodeIsDataFilter(newtn, ref fn, ref loaded);
                    if (loadfoundF)
                    {
                        //Look for the filter
                        int replaceall = -1;
                        // Same backward search as for loads, but matching filter rows.
                        for (int pi2 = replacePosition; pi2 > replacePosition - 4; pi2--)
                        {
                            if (pi2 < 0) break;
                            var tnold = replaceNode.Nodes[pi2];
                            bool oldloaded = false;
                            bool loadfoundold = TreeNodeIsDataFilter(tnold, ref fa, ref oldloaded);
                            if (loadfoundold)
                            {
                                replaceall = pi2;
                                break;
                            }
                        }
                        //Remove this item and insert the new program row
                        if (replaceall != -1)
                        {
                            SetDelta(newtn, fa, 0);

                            replaceNode.Nodes.RemoveAt(replaceall);
                            ParseInfoRow newtnrow = (ParseInfoRow)newtn.Tag;
                            // When the parsed filter reports loaded, the old filter is removed and
                            // nothing takes its place.
                            if (!loaded) replaceNode.Nodes.Insert(replaceall, newtn);
                        }
                        else
                        {
                            ParseInfoRow newtnrow = (ParseInfoRow)newtn.Tag;
                            int linesadded = (newtnrow.Line2 - newtnrow.Line1) + 1;
                            AddedLines += linesadded;

                            SetDelta(newtn, ParentLine, 0);
                            AddDelta(this.treeViewRParser.Nodes[0], linesadded, replacePosition);

                            replaceNode.Nodes.Insert(replacePosition, newtn);
                            replacePosition++;
                            ParentLine++;
                        }
                    }
                }
            }

            // The new call text is parsed with its starting line pushed down by the lines inserted
            // above it.
            TreeNode newtree2 = ParseScriptRParser(NewTextParent, true, OldTextLine - 1 + AddedLines);
            TreeNode newtree3Parent = newtree2.Nodes[0];
            int replacePosition2 = 0;
            // The call's index is found again because the inserts above shift it when parentNode
            // is the same list as replaceNode.
            foreach (TreeNode x in parentNode.Nodes)
            {
                if (x == node)
                    break;
                replacePosition2++;
            }

            // Inserting first pushes the old call to the next index, which the following RemoveAt
            // deletes; only the first parsed statement is used.
            parentNode.Nodes.Insert(replacePosition2, newtree2.Nodes[0]);
            parentNode.Nodes.RemoveAt(replacePosition2 + 1);

            StringBuilder SB = new StringBuilder();
            int LN = 1;
            int maxline = 1;
            // The script is rebuilt from the root of the whole tree, not just the edited part.
            this.RecreateScript(this.treeViewRParser.Nodes[0], ref SB, ref LN, ref maxline);
            this.treeViewRParser.ExpandAll();

            SyntaxRichTextBox CurrentScriptTextBox = this.CurrentScriptTextBox;
            CurrentScriptTextBox.Text = SB.ToString();

            // The tab is reached through the text box's Tag and carries an object array; element 1
            // is set to true and a star is added to the title, while elements 0 and 2 are kept.
            TabPage tp = (TabPage)CurrentScriptTextBox.Tag;
            object[] C2 = (object[])(tp.Tag);
            tp.Tag = new object[] { C2[0], true, C2[2] };
            tp.Text = C2[0] + "*";

            // The new text is parsed again, so that the function list points at the new call and
            // not at the removed one; cleared after that, so the mouse-enter handlers do not reparse it.
            this.UpdateRParseTree();
            this.FnTreeNeedsUpdate = false;
            this.toolStripButtonUndo.Enabled = true;
            CurrentScriptTextBox.VerticalPosition = OldPosition;

            string res = C[2];

            string C3 = C[3];
            string CName = C3;
            // For with() calls with a braced body, the key is the body between the first '{' and
            // the last '}', with line breaks and braces removed: "with(d, {\n mean(x)\n})" gives
            // "mean(x)".
            if (C3.Contains("with(") && C3.Contains("{"))
            {
                int start = C3.IndexOf('{');
                int stop = C3.LastIndexOf('}');
                CName = C3.Substring(start, stop - start + 1).Trim();
                CName = CName.Replace("\r", "");
                CName = CName.Replace("\n", "");

                CName = CName.TrimStart(new char[] { '{', '\n', '\r', ' ' });
                CName = CName.TrimEnd(new char[] { '}', '\n', '\r', ' ' });

            }

            // Spaces are removed from the key, so "mean( x )" and "mean(x)" share one entry, and a
            // later edit of the same call overwrites the earlier result.
            RWizardMainForm.DataHashtable[CName.Replace(" ", "")] = res;
        }
        /// <summary>
        /// Shows the script text regenerated from the node stored in the button's Tag in a new,
        /// non-modal window filled by a docked RichTextBox.
        /// </summary>
        private void B_Click(object sender, EventArgs e)
        {
            Button B = (Button)sender;
            TreeNode TN = (TreeNode)B.Tag;
            StringBuilder SB = new StringBuilder();
            int LN = 1;
            int maxline = 1;//max line viewed for current token
            this.RecreateScript(TN, ref SB, ref LN, ref maxline);

            Form f = new Form();
            RichTextBox tb = new RichTextBox();
            tb.Parent = f;
            tb.Dock = DockStyle.Fill;
            tb.Text = SB.ToString();
            f.Show();
        }
        private void RecreateScript(TreeNode TN, ref StringBuilder SB, ref int Line, ref int maxline)
        {
            if (TN.Tag != null)
            {
                if (!this.TreeNodeIs("SYMBOL_FUNCTION_CALL", TN))
                {
                    ParseInfoRow PIR = (ParseInfoRow)TN.Tag;
                    if (PIR.Line2 > maxline) maxline = PIR.Line2;
                    while (PIR.Line1 > Line)
                    {
                        SB.AppendLine();
                        Line++;
                    }
                    SB.Append(PIR.Text);
                }
                else
                {
                    // Call nodes are printed as the name, '(' and their children joined by ", ",
                    // then ')'. The early return keeps the loop below from writing those children
                    // a second time. Argument nodes carry empty text, so each argument's content
                    // comes from its own children.
                    ParseInfoRow PIR = (ParseInfoRow)TN.Tag;
                    if (PIR.Line2 > maxline) maxline = PIR.Line2;
                    while (PIR.Line1 > Line)
                    {
                        SB.AppendLine();
                        Line++;
                    }
                    SB.Append(PIR.Text);
                    SB.Append("(");
                    for (int pi = 0; pi < TN.Nodes.Count; pi++)
                    {
                        if (pi != 0) SB.Append(", ");
                        TreeNode TN2 = TN.Nodes[pi];
                        this.RecreateScript(TN2, ref SB, ref Line, ref maxline);
                    }
                    SB.Append(")");
                    return;
                }
            }
            foreach (TreeNode TN2 in TN.Nodes)
            {
                this.RecreateScript(TN2, ref SB, ref Line, ref maxline);
            }
        }
        private void CompleteParseTree(TreeNode Node, List<ParseInfoRow> UnusedRows, ref int Line)
        {
            System.Console.WriteLine(UnusedRows);
            for (int pi = 0; pi < Node.Nodes.Count; pi++)
            {
                TreeNode TN = Node.Nodes[pi];
                ParseInfoRow row = (ParseInfoRow)TN.Tag;

                if (row.Line1 > Line)
                {

                    bool rowadded = false;
                    foreach (ParseInfoRow row2 in UnusedRows)
                    {
                        if (row2.Line1 == Line)
                        {
                            TreeNode TN2 = new TreeNode("Comment:" + row2.Text);
                            TN2.Tag = row2;

                            Node.Nodes.Insert(pi, TN2);
                            Line++;
                            rowadded = true;
                            break;
                        }
                    }
                    if (rowadded) continue;
                    TreeNode TN3 = new TreeNode("*EmptyLine*");
                    ParseInfoRow row2New = new ParseInfoRow(Line, 1, Line, 1, -111, -111, "EmptyLine", true, "");
                    TN3.Tag = row2New;

                    Node.Nodes.Insert(pi, TN3);
                    Line++;
                }
                else
                {
                    if (Line == row.Line1) Line++;
                    CompleteParseTree(TN, UnusedRows, ref Line);
                }
            }
        }
        /// <summary>
        /// Deep copy: every node gets a new TreeNode and, when tagged, a new ParseInfoRow with the
        /// same fields. This way Simplify and Simplify2 reshape the copy and not the tree
        /// ParseScriptRParser returned. Untagged nodes stay untagged.
        /// </summary>
        public TreeNode CopyTreeNode(TreeNode TN)
        {
            TreeNode TN2 = new TreeNode(TN.Text);
            if (TN.Tag != null)
            {
                ParseInfoRow PIR = (ParseInfoRow)TN.Tag;
                ParseInfoRow PIR2 = new ParseInfoRow(PIR.Line1, PIR.Col1, PIR.Line2, PIR.Col2, PIR.ID, PIR.Parent, PIR.Token, PIR.Terminal, PIR.Text);
                TN2.Tag = PIR2;
            }
            foreach (TreeNode TN3 in TN.Nodes)
            {
                TreeNode TNandle = this.CopyTreeNode(TN3);
                TN2.Nodes.Add(TNandle);
            }
            return TN2;
        }
        /// <summary>
        /// Compares the row's token exactly; untagged nodes never match.
        /// </summary>
        public bool TreeNodeIs(string Text, TreeNode TN)
        {
            if (TN.Tag == null) return false;
            else
                return ((ParseInfoRow)TN.Tag).Token == Text;
        }
        /// <summary>
        /// Collapses single-child nodes whose label ends with "expr", which is how CreateParseTree
        /// labels token-only rows ("line/col: token"). The node takes over its child's label, tag
        /// and children. The check is not repeated on the adopted label, so a chain of two such
        /// nodes loses only one level at this node per pass; recursion then continues into the
        /// adopted children.
        /// </summary>
        private void Simplify(TreeNode Tree)
        {
            //simplify expresssion
            if (Tree.Text.EndsWith("expr"))
            {
                if (Tree.Nodes.Count == 1)
                {
                    TreeNode subTN = Tree.Nodes[0];
                    Tree.Text = subTN.Text;
                    Tree.Tag = subTN.Tag;
                    Tree.Nodes.Clear();
                    foreach (TreeNode TN in subTN.Nodes)
                    {
                        Tree.Nodes.Add(TN);
                    }
                }
            }
            foreach (TreeNode TN in Tree.Nodes)
            {
                this.Simplify(TN);
            }
        }
        /// <summary>
        /// Turns a node whose first child is a SYMBOL_FUNCTION_CALL into a single call node. The
        /// remaining children are split at each ',' into Argument nodes holding copies of the
        /// pieces. The outermost '(' and ')' are dropped, and deeper bracket tokens are kept
        /// directly under the call. Example: children f, '(', a, ',', b, ')' become f with
        /// Argument[a] and Argument[b]; f() gives one empty Argument. Simplify must run first, so
        /// that the symbol's expr wrapper is gone and the symbol sits at index 0.
        /// </summary>
        private void Simplify2(TreeNode Tree)
        {
            if (Tree.Nodes.Count == 0) return;

            if (this.TreeNodeIs("SYMBOL_FUNCTION_CALL", Tree.Nodes[0]))
            {
                TreeNode newFn = new TreeNode(Tree.Nodes[0].Text);
                ParseInfoRow Fn = (ParseInfoRow)Tree.Nodes[0].Tag;
                newFn.Tag = Fn;
                int bracketcount = 0;
                TreeNode newArg = new TreeNode("Argument");
                // Argument rows take the call's lines with column 0, ID 0 and parent -1.
                ParseInfoRow Arg = new ParseInfoRow(Fn.Line1, 0, Fn.Line2, 0, 0, -1, "Argument", false, "");
                newArg.Tag = Arg;
                for (int i = 1; i < Tree.Nodes.Count; i++)
                {
                    TreeNode TN = Tree.Nodes[i];
                    if (this.TreeNodeIs("'('", TN))
                    {
                        bracketcount++;
                        if (bracketcount != 1) newFn.Nodes.Add(TN);
                    }
                    else if (this.TreeNodeIs("')'", TN))
                    {
                        bracketcount--;
                        if (bracketcount != 0) newFn.Nodes.Add(TN);
                    }
                    else if (this.TreeNodeIs("','", TN))
                    {
                        newFn.Nodes.Add(newArg);
                        newArg = new TreeNode("Argument");
                        ParseInfoRow Arg2 = new ParseInfoRow(Fn.Line1, 0, Fn.Line2, 0, 0, -1, "Argument", false, "");
                        newArg.Tag = Arg2;
                    }
                    else
                    {
                        newArg.Nodes.Add(this.CopyTreeNode(TN));
                    }
                }
                newFn.Nodes.Add(newArg);
                //Clear Oldnodes
                for (int i = Tree.Nodes.Count - 1; i >= 0; i--)
                {
                    // All old children go; the copies in the Argument nodes replace them, and the
                    // call node becomes the only child, which the walk then enters.
                    Tree.Nodes.RemoveAt(i);
                }
                Tree.Nodes.Add(newFn);
            }

            foreach (TreeNode tn in Tree.Nodes)
            {
                Simplify2(tn);
            }
        }
        /// <summary>
        /// Creates a TreeNode containing the parsetable org. by Node.Parent
        /// </summary>
        private void CreateParseTree(ParseInfoRow Node, List<ParseInfoRow> ParseTable, TreeNode Tree, ref int LineNr)
        {
            if (Node != null)
            {
                Node.Used = true;
                TreeNode RowClone = new TreeNode();
                if (!string.IsNullOrWhiteSpace(Node.Text))
                {
                    RowClone.Text = Node.Line1 + "/" + Node.Col1 + ": " + Node.Token + ":: " + Node.Text;
                }
                else
                {
                    RowClone.Text = Node.Line1 + "/" + Node.Col1 + ": " + Node.Token;
                }
                int nextrowLine = LineNr;
                while (nextrowLine < Node.Line1)
                {
                    bool commentfound = false;
                    foreach (ParseInfoRow row2 in ParseTable)
                    {
                        if (row2.Parent < 0 && row2.Line1 == nextrowLine)
                        {
                            TreeNode TN2 = new TreeNode("Comment:" + row2.Text);
                            TN2.Tag = row2;
                            Tree.Nodes.Add(TN2);
                            commentfound = true;
                            break;
                        }
                    }
                    if (!commentfound)
                    {
                        //emmpty line
                        TreeNode TN3 = new TreeNode("*EmptyLine*");
                        ParseInfoRow row2New = new ParseInfoRow(nextrowLine, 1, nextrowLine, 1, -111, -111, "EmptyLine", true, "");
                        TN3.Tag = row2New;
                        Tree.Nodes.Add(TN3);
                    }
                    nextrowLine++;
                }
                LineNr = Node.Line1;
                RowClone.Tag = Node;
                Tree.Nodes.Add(RowClone);
                if (Node.Line1 == LineNr) LineNr++;
                foreach (ParseInfoRow row in ParseTable)
                {
                    if (row.Parent == Node.ID)
                    {
                        this.CreateParseTree(row, ParseTable, RowClone, ref LineNr);
                    }
                }
            }
            else
            {
                // Called with null, every row with Parent 0 is taken as a top-level statement.
                foreach (ParseInfoRow row in ParseTable)
                {
                    if (row.Parent == 0)
                    {
                        this.CreateParseTree(row, ParseTable, Tree, ref LineNr);
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds the function list from the current text. With UseRParser set, it delegates to
        /// UpdateRParseTree. Otherwise ParseScript2 and LookForFunctions2 build RootNode, and a
        /// clone of it fills treeViewParseTree and then the function list. On a parse error, the
        /// line is marked red, a message is shown and the method returns with FnTreeNeedsUpdate
        /// unchanged.
        /// </summary>
        public void toolStripButtonParseTreeReload_Click(object sender, EventArgs e)
        {
            if (ProgramProperties.UseRParser)
            {
                ROutput.ShowError = true;
                UpdateRParseTree();
                labelFunctions.ForeColor = System.Drawing.Color.Black;
                FnTreeNeedsUpdate = false;
            }
            else
            {
                ROutput.ShowError = true;
                System.Collections.Generic.List<ScriptLine> SCL3 = new System.Collections.Generic.List<ScriptLine>();
                try
                {
                    SCL3 = ParseScript2(CurrentScriptTextBox.Text, 0);
                }
                catch (ParserException PEx)
                {
                    // The failing script is also evaluated through Engine into ROutput before the
                    // message is shown.
                    Engine.EvaluateScriptMode(CurrentScriptTextBox.Text, true, ROutput);
                    // The first entry of LineNumberStack is preferred over LineNumber when
                    // present; both are shown plus one.
                    if (PEx.LineNumberStack == null)
                    {
                        this.SelectLine(PEx.LineNumber, System.Drawing.Color.Red);
                        MessageBox.Show("Line number " + (PEx.LineNumber + 1) + Environment.NewLine + PEx.Reason, "Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        if (PEx.LineNumberStack.Count > 0)
                        {
                            this.SelectLine(PEx.LineNumberStack[0], System.Drawing.Color.Red);
                            MessageBox.Show("Line number " + (PEx.LineNumberStack[0] + 1) + Environment.NewLine + PEx.Reason, "Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            MessageBox.Show("Line number " + (PEx.LineNumber + 1) + Environment.NewLine + PEx.Reason, "Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    this.ResetSelections();
                    return;
                }
                try
                {
                    this.RootNode = this.LookForFunctions2(SCL3);
                }
                catch (ParserException PEx)
                {
                    this.SelectLine(PEx.LineNumber, System.Drawing.Color.Red);
                    // Errors from LookForFunctions2 show LineNumber without adding one.
                    MessageBox.Show("Line number " + PEx.LineNumber + Environment.NewLine + PEx.Reason, "Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    this.ResetSelections();
                    return;
                }
                this.treeViewParseTree.Nodes.Clear();
                // A clone goes into the view, so RootNode itself is never attached to the
                // TreeView.
                TreeNode RN = (TreeNode)this.RootNode.Clone();
                this.treeViewParseTree.Nodes.AddRange(new System.Windows.Forms.TreeNode[] { RN });
                this.treeViewParseTree.ExpandAll();
                this.treeViewRParseFns.Nodes.Clear();
                // FillFuncionTree fills a temporary Root2 node; its children are then moved to the
                // top level, and the holder is dropped by clearing the view.
                this.treeViewRParseFns.Nodes.Add("Root2");
                this.FillFuncionTree(this.treeViewParseTree.Nodes[0], this.treeViewRParseFns.Nodes[0]);
                TreeNode TN = this.treeViewRParseFns.Nodes[0];
                TreeNode TNandle = new TreeNode();
                this.treeViewRParseFns.Nodes.Clear();
                foreach (TreeNode TN4 in TN.Nodes)
                {
                    this.treeViewRParseFns.Nodes.Add(TN4);
                }
                this.treeViewRParseFns.CollapseAll();
                this.treeViewRParseFns.ExpandAll();
                labelFunctions.ForeColor = System.Drawing.Color.Black;
                FnTreeNeedsUpdate = false;
            }
        }
        /// <summary>
        /// Lets other code refresh the function list through the same path as the reload button.
        /// </summary>
        public void UpdateFnTree()
        {
            toolStripButtonParseTreeReload_Click(this, new System.EventArgs());
        }

        private void splitContainer2_Panel2_MouseEnter(object sender, EventArgs e)
        {
            // Refreshes only when the list is marked stale, following the parser mode.
            if (FnTreeNeedsUpdate) treeViewRParser_MouseEnter(sender, e);
        }
        public void UpdateRParseTree()
        {
            String Text = CurrentScriptTextBox.Text;
            TreeNode RParseTree;
            try
            {
                RParseTree = ParseScriptRParser(Text, false, 0);
            }
            catch (ParserException PEx)
            {
                this.SelectLine(PEx.LineNumber, System.Drawing.Color.Red);
                MessageBox.Show("Line number " + (PEx.LineNumber + 1) + Environment.NewLine + PEx.Reason, "Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.ResetSelections();
                return;
            }
            TreeNode RParseTreeClone = CopyTreeNode(RParseTree);

            Simplify(RParseTreeClone);

            Simplify2(RParseTreeClone);
            Simplify(RParseTreeClone);

            this.treeViewRParser.Nodes.Clear();
            this.treeViewRParser.Nodes.Add(RParseTreeClone);
            FnTreeNeedsUpdate = false;

            this.treeViewRParseFns.Nodes.Clear();
            this.treeViewRParseFns.Nodes.Add("Root2");
            this.FillFuncionTreeNew(this.treeViewRParser.Nodes[0], this.treeViewRParseFns.Nodes[0]);
            TreeNode TN = this.treeViewRParseFns.Nodes[0];
            TreeNode TNandle = new TreeNode();
            this.treeViewRParseFns.Nodes.Clear();
            foreach (TreeNode TN4 in TN.Nodes)
            {
                this.treeViewRParseFns.Nodes.Add(TN4);
            }
            this.treeViewRParseFns.ExpandAll();
        }

        private void treeViewRParseFns_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode tn = e.Node;
            // Function-list nodes carry in their Tag the parse-tree node they stand for, which is
            // passed on according to the parser mode.
            TreeNode tn2 = (TreeNode)tn.Tag;
            if (ProgramProperties.UseRParser)
                FnClickedNew(tn2);
            else FuncionClickedInTree(tn2);
        }

        private void treeViewRParseFns_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (ProgramProperties.UseRParser)
            {
                TreeNode tn = e.Node;
                TreeNode tn3 = (TreeNode)tn.Tag;
                ParseInfoRow par = (ParseInfoRow)tn3.Tag;
                // ParseInfoRow lines count from 1; the minus one matches the zero-based numbers
                // SelectLine is given elsewhere here, such as PEx.LineNumber, which is shown plus
                // one.
                SelectLine(par.Line1 - 1);
            }
            else
            {
                TreeNode tn = e.Node;
                TreeNode tn2 = (TreeNode)tn.Tag;
                this.TreeViewNodeSelect(tn2);
            }
        }

        private void treeViewFunctions_MouseEnter(object sender, EventArgs e)
        {

        }

        /// <summary>Text last parsed on a mouse-enter: a script with a parse error is reported once, not on every mouse-enter.</summary>
        private string MouseEnterParsedText = null;

        private void treeViewRParser_MouseEnter(object sender, EventArgs e)
        {
            // Same on-demand refresh as the panel handler, but following the parser mode.
            if (!FnTreeNeedsUpdate) return;
            if (MouseEnterParsedText == CurrentScriptTextBox.Text) return;
            MouseEnterParsedText = CurrentScriptTextBox.Text;
            if (ProgramProperties.UseRParser)
                UpdateRParseTree();
            else toolStripButtonParseTreeReload_Click(this, new EventArgs());
        }

        private void treeViewFunctions_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {

        }

        private void treeViewFunctions_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode tn = e.Node;
            TreeNode tn2 = (TreeNode)tn.Tag;
            FuncionClickedInTree(tn2);
        }

        private void treeViewRParseFns_AfterSelect(object sender, TreeViewEventArgs e)
        {

        }

        private void toolStripButtonShowHideWorkingDirectoryBrowsesr_Click(object sender, EventArgs e)
        {
            // Reuses the main form's menu command instead of toggling anything here.
            MainForm.workingDirectoryToolStripMenuItem.PerformClick();
        }

        protected override void Dispose(bool disposing)
        {
            // Standard designer pattern: components is disposed only on an explicit Dispose call,
            // and the base class then releases the control.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
