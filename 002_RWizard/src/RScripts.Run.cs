/*
 * Runs R code from the script editor through the R engine. With no selection, the statement under
 * the caret is looked up in a parse tree. With a selection, the selected text is parsed. Each
 * resulting statement goes through RemoveComments and the single-string Execute overload, and the
 * run stops at the first failure or once Cancel is set. Lines that are "@_Build_AdWorld_" or start
 * with "@_VIF_" go to LoadAdworld or ShowVIFDialog instead of R. In script mode the whole text or
 * selection is sent in one EvaluateWithSourceCommand call. PlaceContains compares place paths
 * split on the AdWorld separator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Data;

using TorleNo;

using RDotNet;


namespace RWizard
{
	public partial class RScripts : UserControl
	{
		/// <summary>
		/// Works on treeViewParseTree, whose node Tags are object[] pairs: element 0 is a Point
		/// whose Y is the statement's line and element 1 is the statement text.
		/// </summary>
		private void Execute()
		{
			// Cleared first so that a stop request from an earlier run does not end this one after
			// its first statement.
			Cancel = false;

			if (string.IsNullOrWhiteSpace(CurrentScriptTextBox.Text)) return;

			// FindExecuteNodes reads treeViewParseTree, so a stale tree would map the caret line
			// to the wrong statements.
			if (FnTreeNeedsUpdate) toolStripButtonParseTreeReload_Click(this, new EventArgs());

			string script = CurrentScriptTextBox.SelectedText;

			if (script == "") script = CurrentScriptTextBox.Text;

			if (CurrentScriptTextBox.SelectionLength == 0)
			{
				int Line = CurrentScriptTextBox.GetLineFromCharIndex(CurrentScriptTextBox.SelectionStart);
				// if the file doesn't end with a CR, the "End" key positions us beyond the end of script...

				if (Line >= CurrentScriptTextBox.Lines.Length)
					Line = CurrentScriptTextBox.Lines.Length - 1;
				// In this branch the statements come from the parse tree, so the text collected
				// above is not used.
				script = "";

				// Script mode ignores the caret and sends the entire editor text.
				if (EvaluationMethod == EvaluationMethod.ScriptMode)
				{
					Engine.EvaluateWithSourceCommand(CurrentScriptTextBox.Text, true, ROutput);
					return;
				}

				// section execution..
				List<string> Strings = new List<string>();
				int cummulativeExecuteLinePosition = 0;

				if (treeViewParseTree.Nodes.Count != 0)
				{
					List<TreeNode> selectedExecNodes = new List<TreeNode>();
					List<TreeNode> executedExecNodes = new List<TreeNode>();

					// Fills selectedExecNodes with the nodes whose text is run. Fills
					// executedExecNodes with the nodes whose largest Y becomes the new caret line.
					FindExecuteNodes(Line, ref selectedExecNodes, ref executedExecNodes, treeViewParseTree.Nodes[0], treeViewParseTree.Nodes[0]);

					// first fetch the strings from the click
					foreach (TreeNode n in selectedExecNodes)
					{
						object[] ptr1 = (object[])n.Tag;
						string s = (string)ptr1[1];
						Strings.Add(s);

						if (s.Trim() == "@_Build_AdWorld_")
						{
							List<TreeNode> selectedExecNodes2 = new List<TreeNode>();
							List<TreeNode> executedExecNodes2 = new List<TreeNode>();

							// A marker on the last line has no following statement, so nothing is
							// appended.
							if (Line + 1 < CurrentScriptTextBox.Lines.Length)
							{
								FindExecuteNodes(Line + 1, ref selectedExecNodes2, ref executedExecNodes2, treeViewParseTree.Nodes[0], treeViewParseTree.Nodes[0]);

								foreach (TreeNode n2 in selectedExecNodes2)
								{
									object[] ptr2 = (object[])n2.Tag;
									string s2 = (string)ptr2[1];
									Strings.Add(s2);
								}

								foreach (TreeNode n2 in executedExecNodes2)
								{
									object[] ptr2 = (object[])n2.Tag;
									int Y2 = ((Point)ptr2[0]).Y;
									if (Y2 > cummulativeExecuteLinePosition)
										cummulativeExecuteLinePosition = Y2;
								}
							}
						}
					}

					// then fetch the highest line number from the executed nodes
					foreach (TreeNode n in executedExecNodes)
					{
						object[] ptr1 = (object[])n.Tag;
						int Y1 = ((Point)ptr1[0]).Y;
						if (Y1 > cummulativeExecuteLinePosition)
							cummulativeExecuteLinePosition = Y1;
					}

					// index lets a marker read the entry after it. After LoadAdworld, the next
					// iteration still reaches that entry and, unless it is a marker too, evaluates
					// it as an ordinary statement.
					int index = -1;
					foreach (string bs in Strings)
					{
						index++;
						if (bs.Trim() == "@_Build_AdWorld_")
						{
							if (Strings.Count > index + 1)
							{
								MainForm.ShowWait();
								MainForm.SetWaitInfo("Building AdWorld");
								LoadAdworld(Strings[index + 1].Trim());
								MainForm.HideWait();
							}
						}
						else if (bs.Trim().StartsWith("@_VIF_"))
						{
							ShowVIFDialog(bs.Trim());
						}
						else
						{
							string clean_script = RemoveComments(bs);

							// Returns false when evaluation fails. Breaking here keeps later
							// statements from running after a failed one.
							bool result = Execute(clean_script);
							if (result == false) break;
							if (Cancel) break;
						}
					}

					// now de-select all text and move the caret to the last executed line
					int NewCaretPosition =
						CurrentScriptTextBox.GetFirstCharIndexFromLine(cummulativeExecuteLinePosition);
					// GetFirstCharIndexFromLine gives -1 for a line past the end, and in that case
					// the caret stays where it is.
					if (NewCaretPosition != -1)
					{
						CurrentScriptTextBox.SelectionStart = NewCaretPosition;
						CurrentScriptTextBox.SelectionLength = 0;
					}

					CurrentScriptTextBox.Focus();
				}
			}
			else
			// here we have a piece of code selected by the user
			{
				if (EvaluationMethod == EvaluationMethod.ScriptMode)
				{
					Engine.EvaluateWithSourceCommand(CurrentScriptTextBox.SelectedText, true, ROutput);
					return;
				}

				// Passed to ParseScript2 so that ScriptLine and ParserException line numbers refer
				// to the whole editor text, not to the selection.
				int StartLine = CurrentScriptTextBox.GetLineFromCharIndex(CurrentScriptTextBox.SelectionStart);

				script = CurrentScriptTextBox.SelectedText;

				// Here we re-execute the selected part of the script.
				List<ScriptLine> userSelection = new List<ScriptLine>();

				try
				{
					userSelection = ParseScript2(script, StartLine);
				}
				catch (ParserException PE)
				{
					// Even on a parse error the selection is still evaluated once in script mode.
					// The failing line is then marked red and reported 1-based (LineNumber 6 shows
					// as "Line number 7").
					Engine.EvaluateScriptMode(script, true, ROutput);
					SelectLine(PE.LineNumber, Color.Red);

					MessageBox.Show("Line number " + (PE.LineNumber + 1) + Environment.NewLine + PE.Reason,
						"Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					ResetSelections();
					MainForm.HideWait();
					return;
				}

				// Keeps only the executable line kinds. For IfElse, the if part and the else part
				// are joined so that R receives them as one string.
				List<string> execLines = userSelection.Where(l => l.Type == ScriptLineType.Exec 
				|| l.Type == ScriptLineType.IfClause
				|| l.Type == ScriptLineType.BeginData
				|| l.Type == ScriptLineType.EndData
				|| l.Type == ScriptLineType.IfElse
				|| l.Type == ScriptLineType.Statement
				|| l.Type == ScriptLineType.Block
				|| l.Type == ScriptLineType.FunctionDefinition)
				.Select(l => l.Type == ScriptLineType.IfElse ? l.LineText + l.LineTextElse : l.LineText)
				.ToList();
			
				int index = -1;
				foreach(string sl in execLines)
				{
					index++;
					if (sl.Trim() == "@_Build_AdWorld_")
					{
						if (execLines.Count > index + 1)
						{
							MainForm.ShowWait();
							MainForm.SetWaitInfo("Building AdWorld");
							LoadAdworld(execLines[index + 1].Trim());
							MainForm.HideWait();
						}
					}
					else if (sl.Trim().StartsWith("@_VIF_"))
					{
						ShowVIFDialog(sl.Trim());
					}
					else
					{
						string clean_script = RemoveComments(sl);

						bool result = Execute(clean_script);
						if (result == false) break;
						if (Cancel) break;

					}
				}
			}

			// update variables only if the user selected
			if (ProgramProperties.AutoUpdateVariables)
			{
				// Variables are refreshed only when AutoUpdateVariables is on.
				MainForm.ShowWait();
				MainForm.SetWaitInfo("refreshing variables");
				rDataUC.RefreshVariables();
				MainForm.HideWait();
			}

			CurrentScriptTextBox.Focus();


		}

		/// <summary>
		/// Same flow as Execute but on treeViewRParser. Its node Tags are ParseInfoRow objects with
		/// Line1 and Line2, and statement text is rebuilt with RecreateScript instead of being read
		/// from the Tag.
		/// </summary>
		private void ExecuteNew()
		{
			Cancel = false;

			if (string.IsNullOrWhiteSpace(CurrentScriptTextBox.Text)) return;

			if (FnTreeNeedsUpdate) toolStripButtonParseTreeReload_Click(this, new EventArgs());

            string script = CurrentScriptTextBox.SelectedText;

			if (script == "") script = CurrentScriptTextBox.Text;

			// Runs before anything else. Only a line that trims to exactly the marker counts, and
			// LoadAdworld then gets the whole trimmed script. The loops below skip marker
			// statements for that reason.
			if (script.Contains("@_Build_AdWorld_"))
			{
				// Splitting on both '\r' and '\n' leaves empty entries between the two characters
				// of a CRLF; these never equal the marker.
				string[] Lines = script.Split(new char[] { '\n', '\r' });
				bool NeedsBuild = false;
				foreach (string L in Lines)
					if (L.Trim() == "@_Build_AdWorld_")
					{
						NeedsBuild = true;
						break;
					}
				if (NeedsBuild)
					LoadAdworld(script.Trim());
			}

			if (CurrentScriptTextBox.SelectionLength == 0)
			{
				int Line = CurrentScriptTextBox.GetLineFromCharIndex(CurrentScriptTextBox.SelectionStart);
				// if the file doesn't end with a CR, the "End" key positions us beyond the end of script...

				if (Line >= CurrentScriptTextBox.Lines.Length)
					Line = CurrentScriptTextBox.Lines.Length - 1;

				int lastClickedLineEnd = 
					CurrentScriptTextBox.GetLineFromCharIndex(CurrentScriptTextBox.SelectionStart + CurrentScriptTextBox.SelectionLength);
				if (lastClickedLineEnd >= CurrentScriptTextBox.Lines.Length)
					lastClickedLineEnd = CurrentScriptTextBox.Lines.Length - 1;

				script = "";

				if (EvaluationMethod == EvaluationMethod.ScriptMode)
				{
					Engine.EvaluateWithSourceCommand(CurrentScriptTextBox.Text, true, ROutput);
					return;
				}

				// section execution..
				List<string> execLines = new List<string>();
				int cummulativeExecuteLinePosition = 0;
				int lastClickedLine = 0;

				// get the distance of the last row to execute
				TreeNode FoundNode = null;

				if (treeViewRParser.Nodes.Count != 0)
				{
					List<TreeNode> execNodes = new List<TreeNode>();
					List<TreeNode> otherNodes = new List<TreeNode>();

					// first fetch the strings from the click
					FindExecuteNodesNew(Line + 1, ref execNodes, ref otherNodes, treeViewRParser.Nodes[0], treeViewRParser.Nodes[0]);

					foreach (TreeNode n1 in execNodes)
					{
						// Nodes without a ParseInfoRow are skipped in both loops.
						if (n1.Tag == null) continue;

						ParseInfoRow PIR = (ParseInfoRow)n1.Tag;
						StringBuilder s = new StringBuilder();
						int LineNo = PIR.Line1;
						int newLines = 1;
						// RecreateScript appends the node's text to s, starting from the node's
						// first line. LineNo and newLines are carried by ref through its
						// recursion.
						RecreateScript(n1, ref s, ref LineNo, ref newLines);
						string ss = s.ToString();

						execLines.Add(ss);
					}

					// then fetch the highest line number from the executed nodes
					foreach (TreeNode n1 in otherNodes)
					{
						if (n1.Tag == null) continue;

						ParseInfoRow PIR = (ParseInfoRow)n1.Tag;
						// Converts to the box's 0-based numbering. For example, Line2 = 7 puts the
						// caret at the start of line index 6.
						int Y1 = PIR.Line2 - 1;
						if (Y1 > cummulativeExecuteLinePosition)
							cummulativeExecuteLinePosition = Y1;
					}

					int ScriptNumberOfNewlines = 0;

					foreach (string sl in execLines)
					{

						string trimline = sl.Trim();

						if (trimline.StartsWith("#"))
						{
							// Ignore comments
						}
						else
						{
							if (sl != "\n")
								foreach (char C in sl)
									if (C == '\n') ScriptNumberOfNewlines++;
						}

						// Marker statements do nothing here because LoadAdworld already ran above.
						if (sl.Trim() == "@_Build_AdWorld_")
						{
						}
						else
						if (sl.Trim().StartsWith("@_VIF_"))
						{
							ShowVIFDialog(sl.Trim());
						}
						else
						{
							string no_spaces_allowed = sl;

							string clean_script = RemoveComments(no_spaces_allowed);

							bool result = Execute(clean_script);
							if (result == false)
							{
								break;
							}
							if (Cancel)
							{
								break;
							}
						}
					}
					// now de-select all text and move the caret to the last executed line

					int NewCaretPosition = 
						CurrentScriptTextBox.GetFirstCharIndexFromLine(cummulativeExecuteLinePosition);
					if (NewCaretPosition != -1)
					{
						CurrentScriptTextBox.SelectionStart = NewCaretPosition;
						CurrentScriptTextBox.SelectionLength = 0;
					}

					CurrentScriptTextBox.Focus();
				}
			}
			else
			{
				// here we have a piece of code selected by the user
				if (EvaluationMethod == EvaluationMethod.ScriptMode)
				{
					Engine.EvaluateWithSourceCommand(CurrentScriptTextBox.SelectedText, true, ROutput);
					return;
				}

				int StartLine = CurrentScriptTextBox.GetLineFromCharIndex(CurrentScriptTextBox.SelectionStart);

				script = CurrentScriptTextBox.SelectedText;

				// Here we re-execute the selected part of the script.
				TreeNode userSelection = new TreeNode();

				try
				{
                    userSelection = ParseScriptRParser(script, true, 1);
                }
                catch (ParserException PE)
				{
					Engine.EvaluateScriptMode(script, true, ROutput);

					SelectLine(PE.LineNumber - 1 + StartLine, Color.Red);

					MessageBox.Show("Line number " + (PE.LineNumber + StartLine) + Environment.NewLine + PE.Reason,
						"Parse error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					ResetSelections();
					return;
				}

				List<string> execLines = new List<string>();

				// Each top-level child of the parse result is one statement, rebuilt from its own
				// first line.
				foreach (TreeNode n1 in userSelection.Nodes)
				{
					StringBuilder s = new StringBuilder();
					int LineNo = (n1.Tag as ParseInfoRow).Line1;
					int newLines = 1;
					RecreateScript(n1, ref s, ref LineNo, ref newLines);
					string ss = s.ToString();

					execLines.Add(ss);
				}

				foreach (string sl in execLines)
				{
					if (sl.Trim() == "@_Build_AdWorld_")
					{
					}
					else if (sl.Trim().StartsWith("@_VIF_"))
					{
						ShowVIFDialog(sl.Trim());
					}
					else
					{
						string no_spaces_allowed = sl;

						string clean_script = RemoveComments(no_spaces_allowed);

						bool result = Execute(clean_script);
						if (result == false)
						{
							break;
						}
						if (Cancel)
						{
							break;
						}
					}

				}
			}

			// Unlike Execute, this refreshes the variables on every run, whatever
			// AutoUpdateVariables says.
			rDataUC.RefreshVariables();
		}

		/// <summary>
		/// Drops each comment (from an unquoted # to the end of its line, the line end kept); text in single or
		/// double quotes, escapes included, is kept as it is.
		/// </summary>
		private static string RemoveComments(string script)
		{
			string clean_script = "";
			bool inside_string = false;
			// Records which quote opened the string, so that the other kind inside it does not
			// close it: in 'a"b#c' the # is kept.
			char quote_char = '"';
			for (int CharIndex = 0; CharIndex < script.Length; CharIndex++)
			{
				char C = script[CharIndex];
				switch (C)
				{
					case '"':
					case '\'':
						if (!inside_string)
						{
							inside_string = true;
							quote_char = C;
						}
						else if (C == quote_char)
							inside_string = false;
						clean_script += C;
						break;
					// Inside a string the escaped character is copied together with the backslash,
					// so \" or \' does not end the string. Outside a string only the backslash is
					// copied.
					case '\\':
						clean_script += C;
						if (inside_string && CharIndex + 1 < script.Length)
						{
							CharIndex++;
							clean_script += script[CharIndex];
						}
						break;
					case '#':
						if (!inside_string)
						{
							// Skips to the newline and writes back only the newline, so line
							// counts stay the same. For example, "x <- 1 # set\ny" becomes "x <- 1
							// \ny". A comment with no newline after it is dropped entirely.
							while (CharIndex < script.Length && script[CharIndex] != '\n')
								CharIndex++;
							if (CharIndex < script.Length)
								if (script[CharIndex] == '\n')
									clean_script += "\n";
						}
						else
						{
							clean_script += C;
						}
						break;

					default:
						clean_script += C;
						break;
				}
			}
			return clean_script;
		}

		public void SetFnLabelBackColor(Color C)
		{
			panelUp.BackColor = C;
		}

		#region AdworldMapFunctions
		/// <summary>
		/// Linear search on Clave that returns the first match, or null if nothing matches.
		/// </summary>
		private MRSelectionNode FindNode(ref List<MRSelectionNode> AllNodes, long ID)
		{
			foreach (MRSelectionNode N in AllNodes)
				if (N.Clave == ID) return N;
			return null;
		}

		public bool PlaceContains(string Place1, string Place2)
		{
			// Returns true when every segment of Place2 appears in Place1 in the same relative
			// order, not necessarily next to each other. For example, A,B,C against A,C gives
			// true, but against C,A gives false, because each search starts where the previous
			// match was found.
			string[] T = Place2.Split(new char[] { ProgramProperties.AdWorldSeparator });
			string[] B = Place1.Split(new char[] { ProgramProperties.AdWorldSeparator });

			int i = 0;
			for (int j = 0; j < T.Length; j++)
			{
				bool Found = false;
				int k = i;
				for (; i < B.Length; i++)
				{
					if (T[j] == B[i])
					{
						Found = true;
						break;
					}
				}
				if (Found == false)
				{
					return false;
				}
			}
			return true;
		}
        #endregion
    }
}
