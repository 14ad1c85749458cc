/*
 * Turns R script text into a tree of TreeNode objects for display: control structures (ifelse, if,
 * for, while, switch, repeat), if/else pairs, function definitions and single statements. Every
 * node's Tag is an object array whose first item is a Point with X set to 0 and Y set to a line
 * index, followed by the node's text segment. Line indexes move forward by counting '\n'
 * characters in text already consumed. The block parsers split their input into a header, a body
 * and, when braces are present, the closing part. They pass bodies to ParseScript2 and
 * LookForFunctions2, and pass if-conditions to ParseStatement, which calls itself for arguments
 * that contain nested calls. Small helpers test text for whitespace, comments, control-structure
 * openings, balanced counters and "name <- function(" assignments.
 */
using System;
using System.Windows.Forms;

using System.Collections.Generic;
using System.Linq;

using System.Security.Cryptography;
using System.Drawing;

using RDotNet;
using RDotNet.Internals;


namespace RWizard
{
    public partial class RScripts : UserControl
    {        
        /// <summary>
        /// Builds a node whose Text is the matched keyword, with children for the header and the
        /// body, plus a third child for the closing brace when the body is braced. The header is
        /// found by skipping leading whitespace, matching a keyword, skipping more whitespace and
        /// then taking one balanced parenthesised group. For if-blocks, the header node also gets
        /// three children: the text up to '(', the condition parsed by ParseStatement, and the text
        /// from ')' onward.
        /// </summary>
        public TreeNode ParseBlock2(string Block, int BaseLineIdx)
        {
            // Holds the matched keyword and becomes tnBlock.Text; it stays empty if none of the
            // keywords matches, and then only the leading whitespace counts as header.
            string rem = "";
            TreeNode tnBlock = new TreeNode();
            // The whole block keeps the caller's start line; child nodes get their own line
            // indexes below.
            tnBlock.Tag = new object[] { new Point(0, BaseLineIdx), Block };
            string tmp = Block;
            int i = 0;
            string searchStr = "";

            //get opening of control structure, followed by an opening bracket;

            //look for first non-white-space char
            while ((i < tmp.Length) && ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r')))
            {
                searchStr += tmp[i];
                i++;
            }

            // "ifelse" must be tested before "if", because "if" is a prefix of "ifelse" and would
            // otherwise claim it and leave "else" at the start of the condition scan.
            if (tmp.Substring(i, "ifelse".Length) == "ifelse")
            {
                rem = "ifelse";
                i += "ifelse".Length;
                searchStr += "ifelse";
                while ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r'))
                {
                    searchStr += tmp[i];
                    i++;
                }
                //get if-condition
                int bc = 0;
                // Counts parentheses until the first group closes, so i ends just past the
                // matching ')'. Example "(a(b))": counts go 1, 1, 2, 2, 1, 0 and the loop stops
                // after the last ')'. The loop body runs at least once, so if the next character
                // is not '(' exactly one character is consumed.
                do
                {                    
                    searchStr += tmp[i];
                    if (tmp[i] == '(')
                        bc++;
                    if (tmp[i] == ')')
                        bc--;
                    i++;
                } while (bc != 0);
            }
            else if (tmp.Substring(i, "if".Length) == "if")
            {
                rem = "if";
                i += "if".Length;
                searchStr += "if";
                while ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r'))
                {
                    searchStr += tmp[i];
                    i++;
                }
                //get if-condition
                int bc = 0;
                do
                {                    
                    searchStr += tmp[i];
                    if (tmp[i] == '(')
                        bc++;
                    if (tmp[i] == ')')
                        bc--;
                    i++;
                } while (bc != 0);
            }
            else if (tmp.Substring(i, "for".Length) == "for")
            {
                rem = "for";
                i += "for".Length;
                searchStr += "for";
                while ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r'))
                {
                    searchStr += tmp[i];
                    i++;
                }
                //get for-definition
                int bc = 0;
                do
                {                    
                    searchStr += tmp[i];
                    if (tmp[i] == '(')
                        bc++;
                    if (tmp[i] == ')')
                        bc--;
                    i++;
                } while (bc != 0);
            }
            else if (tmp.Substring(i, "while".Length) == "while")
            {
                rem = "while";
                i += "while".Length;
                searchStr += "while";
                while ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r'))
                {
                    searchStr += tmp[i];
                    i++;
                }
                //get while-condition
                int bc = 0;
                do
                {                    
                    searchStr += tmp[i];
                    if (tmp[i] == '(')
                        bc++;
                    if (tmp[i] == ')')
                        bc--;
                    i++;
                } while (bc != 0);
            }
            else if (tmp.Substring(i, "switch".Length) == "switch")
            {
                rem = "switch";
                i += "switch".Length;
                searchStr += "switch";
                while ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r'))
                {
                    searchStr += tmp[i];
                    i++;
                }
                //get switch-condition
                int bc = 0;
                do
                {                    
                    searchStr += tmp[i];
                    if (tmp[i] == '(')
                        bc++;
                    if (tmp[i] == ')')
                        bc--;
                    i++;
                } while (bc != 0);
            }
            else if (tmp.Substring(i, "repeat".Length) == "repeat")
            {
                // repeat has no parenthesised part; only the whitespace after the keyword is
                // consumed, and the body must follow directly.
                rem = "repeat";
                i += "repeat".Length;
                searchStr += "repeat";
                while ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r'))
                {
                    searchStr += tmp[i];
                    i++;
                }
            }

            //look for first non-white-space char
            while ((i < tmp.Length) && ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r')))
            {
                searchStr += tmp[i];
                i++;
            }

            // The first non-whitespace character after the header decides between a braced body
            // (three children) and a single unbraced statement (two children).
            char ch = tmp[i];
            if (ch == '{')
            {
                i++; // here: Block opener found
                // The last '}' in the whole block is taken as the closer, so nested braces inside
                // the body stay in block2. Example "for (i in x) { y <- 1 }": i becomes 14 after
                // the '{', giving block1 "for (i in x) {", block2 " y <- 1 " and block3 "}".
                int j = Block.LastIndexOf('}');
                if (j == -1)
                {
                    // On a missing '}', the user is told through a message box and the node comes
                    // back with only its Tag set: Text is empty and there are no children.
                    MessageBox.Show("\"}\" missing.");
                    return tnBlock;
                }
                string block1 = Block.Substring(0, i);
                string block2 = Block.Substring(i, j - i);
                string block3 = Block.Substring(j, Block.Length - j);
                tnBlock.Text = rem;
                TreeNode tn = new TreeNode();
                tn.Text = block1;
                tn.Tag = new object[] { new Point(0, BaseLineIdx), block1 };
                // Prüfen ob Repeat-Schleife ein break hat
                if (rem == "repeat")
                {
                    // Contains is a plain substring test, so any occurrence of "break" anywhere in
                    // the body satisfies the check.
                    if (!block2.Contains("break"))
                    {
                        throw new Exception("Repeat-loop doesn't have a break");
                    }
                }
                if (rem == "if")
                {
                    // Splits the header at the first '(' and the last ')'. Example "if (x > 1) {":
                    // b1 = 3 and b2 = 9, so block11 = "if (", block12 = "x > 1" and block13 = ")
                    // {".
                    int b1 = block1.IndexOf('(');
                    int b2 = block1.LastIndexOf(')');
                    string block11 = block1.Substring(0, b1 + 1);
                    string block12 = block1.Substring(b1+1, b2-b1-1);
                    string block13 = block1.Substring(b2);
                    TreeNode tnx = new TreeNode();
                    tnx.Text = block11;
                    tnx.Tag = new object[] { new Point(0, BaseLineIdx), block11 };
                    tn.Nodes.Add(tnx);
                    // The condition starts after the newlines in block11, and the closing part
                    // starts after the newlines of both block11 and the condition.
                    int anz11 = CountChar(block11, '\n');
                    TreeNode tnx1 = ParseStatement(block12, BaseLineIdx + anz11);
                    tn.Nodes.Add(tnx1);
                    TreeNode tnx2 = new TreeNode();
                    tnx2.Text =block13;
                    int anz12= CountChar(block12, '\n');
                    tnx2.Tag = new object[] { new Point(0, BaseLineIdx + anz11 + anz12), block13 };
                    tn.Nodes.Add(tnx2);

                }
                // Moves BaseLineIdx past the header's newlines so that lines parsed from the body
                // are numbered from where the body actually starts.
                for (int x = 0; x < block1.Length; x++)
                    if (block1[x] == '\n') BaseLineIdx++;
                List<ScriptLine> sls = ParseScript2(block2, BaseLineIdx);
                // LookForFunctions2 builds the subtree from the parsed body lines; its Text and
                // Tag are then replaced with the raw body text.
                TreeNode tn2 = LookForFunctions2(sls);
                tn2.Text = block2;
                tn2.Tag = new object[] { new Point(0, BaseLineIdx), block2 };
                TreeNode tn3 = new TreeNode();
                tn3.Text = block3;
                // The closing node is tagged with the body's start line, because BaseLineIdx is
                // not advanced past the body here.
                tn3.Tag = new object[] { new Point(0, BaseLineIdx), block3 };

                tnBlock.Nodes.Add(tn);
                tnBlock.Nodes.Add(tn2);
                tnBlock.Nodes.Add(tn3);
            }
            else
            {
                if (rem == "repeat")
                {
                    // A repeat loop must be braced; any other keyword may be followed by a single
                    // unbraced statement.
                    throw new Exception("{ missing in Repeat");
                }
                 
                string block1 = Block.Substring(0, i);
                // Without braces, everything after the header's trailing whitespace counts as the
                // body.
                string block2 = Block.Substring(i);
                tnBlock.Text = rem;
                TreeNode tn = new TreeNode();
                tn.Text = block1;
                tn.Tag = new object[] { new Point(0, BaseLineIdx), block1 };
                if (rem == "if")
                {
                    int b1 = block1.IndexOf('(');
                    int b2 = block1.LastIndexOf(')');
                    string block11 = block1.Substring(0, b1 + 1);
                    string block12 = block1.Substring(b1+1, b2-b1-1);
                    string block13 = block1.Substring(b2);
                    TreeNode tnx = new TreeNode();
                    tnx.Text = block11;
                    tnx.Tag = new object[] { new Point(0, BaseLineIdx), block11 };
                    tn.Nodes.Add(tnx);
                    int anz11 = CountChar(block11, '\n');
                    TreeNode tnx1 = ParseStatement(block12, BaseLineIdx + anz11);
                    tn.Nodes.Add(tnx1);
                    TreeNode tnx2 = new TreeNode();
                    tnx2.Text = block13;
                    int anz12 = CountChar(block12, '\n');
                    tnx2.Tag = new object[] { new Point(0, BaseLineIdx + anz11 + anz12), block13 };
                    tn.Nodes.Add(tnx2);
                }
                for (int x = 0; x < block1.Length; x++)
                    if (block1[x] == '\n') BaseLineIdx++;
                List<ScriptLine> sls = ParseScript2(block2, BaseLineIdx);
                TreeNode tn2 = LookForFunctions2(sls);
                tn2.Text = block2;
                tn2.Tag = new object[] { new Point(0, BaseLineIdx), block2 };

                tnBlock.Nodes.Add(tn);
                tnBlock.Nodes.Add(tn2);
            }
            return tnBlock;
        }

        /// <summary>
        /// Counts the occurrences of c in s; the parsers use it to turn text segments into line
        /// offsets.
        /// </summary>
        public int CountChar(string s, char c)
        {
            int result = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] ==c)
                    result++;
            }
            return result;
        }

        /// <summary>
        /// Parses an if part (Block1) and an else part (Block2) into one node, giving up to six
        /// children in a row: header, body and closer for each part. The line index carries on from
        /// the end of the if part into the else part. Text becomes "if...else" only when Block1
        /// starts with "if". Unlike ParseBlock2, a missing '}' raises ParserException here.
        /// </summary>
        public TreeNode ParseIfElse2(string Block1, string Block2, int BaseLineIdx)
        {
            string rem = "";
            string block1 = "";
            string block2 = "";
            string block3 = "";
            TreeNode tnIfElse = new TreeNode();
            // The combined node is tagged with both parts joined, starting at the caller's line.
            tnIfElse.Tag = new object[] { new Point(0, BaseLineIdx), Block1 + Block2 };
            string tmp = Block1;
            int i = 0;

            //Part 1
            //get The if-Statement + Condition

            //look for first non-white-space char
            string searchStr = "";
            // Tabs count as leading whitespace here; the skip right after the keyword only handles
            // spaces and line breaks.
            while ((i < tmp.Length) && ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r') || (tmp[i] == '\t')))
            {
                searchStr += tmp[i];
                i++;
            }

            if (tmp.Substring(i, "if".Length) == "if")
            {
                rem = "if...else";
                i += "if".Length;
                searchStr += "if";
                while ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r'))
                {
                    searchStr += tmp[i];
                    i++;
                }
                //get if-condition
                int bc = 0;
                // The same balanced-parenthesis scan as in ParseBlock2; i ends just past the ')'
                // that closes the condition.
                do
                {
                    searchStr += tmp[i];
                    if (tmp[i] == '(')
                    {
                        bc++;
                    }
                    else if (tmp[i] == ')')
                    {
                        bc--;
                    }
                    i++;
                } while (bc != 0);
            }
            while ((i < tmp.Length) && ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r') || (tmp[i] == '\t')))
            {
                searchStr += tmp[i];
                i++;
            }
            char ch = tmp[i];
            if (ch == '{')
            {
                i++; // here: Block opener found
                int j = Block1.LastIndexOf('}');
                if (j == -1)
                {
                    // The position passed here is the character offset i inside Block1.
                    throw new ParserException("\"}\" missing.", i);
                }
                block1 = Block1.Substring(0, i);
                block2 = Block1.Substring(i, j - i);
                block3 = Block1.Substring(j, Block1.Length - j);
                tnIfElse.Text = rem;
                TreeNode tn = new TreeNode();
                tn.Text = block1;
                tn.Tag = new object[] { new Point(0, BaseLineIdx), block1 };
                // The condition is always split and parsed here, because the if part is the only
                // structure this method handles.
                int b1 = block1.IndexOf('(');
                int b2 = block1.LastIndexOf(')');
                string block11 = block1.Substring(0, b1 + 1);
                string block12 = block1.Substring(b1 + 1, b2 - b1 - 1);
                string block13 = block1.Substring(b2);
                TreeNode tnx = new TreeNode();
                tnx.Text = block11;
                tnx.Tag = new object[] { new Point(0, BaseLineIdx), block11 };
                tn.Nodes.Add(tnx);
                int anz11 = CountChar(block11, '\n');
                TreeNode tnx1 = ParseStatement(block12, BaseLineIdx + anz11);
                tn.Nodes.Add(tnx1);
                TreeNode tnx2 = new TreeNode();
                tnx2.Text = block13;
                int anz12 = CountChar(block12, '\n');
                tnx2.Tag = new object[] { new Point(0, BaseLineIdx + anz11 + anz12), block13 };
                tn.Nodes.Add(tnx2);


                // Advances past the header's newlines so that the body's lines are numbered
                // correctly.
                for (int x = 0; x < block1.Length; x++) 
                    if (block1[x] == '\n')
                        BaseLineIdx++;
                List<ScriptLine> sls1 = ParseScript2(block2, BaseLineIdx);
                TreeNode tn2 = LookForFunctions2(sls1);
                tn2.Text = block2;
                tn2.Tag = new object[] { new Point(0, BaseLineIdx), block2 };
                TreeNode tn3 = new TreeNode();
                tn3.Text = block3;
                tn3.Tag = new object[] { new Point(0, BaseLineIdx), block3 };
                tnIfElse.Nodes.Add(tn);
                tnIfElse.Nodes.Add(tn2);
                tnIfElse.Nodes.Add(tn3);
            }
            else
            {
                block1 = Block1.Substring(0, i);
                // Unbraced if body: the rest of Block1 is treated as one statement, and block3
                // stays empty.
                block2 = Block1.Substring(i);
                tnIfElse.Text = rem;
                TreeNode tn = new TreeNode();
                tn.Text = block1;
                tn.Tag = new object[] { new Point(0, BaseLineIdx), block1 };
                int b1 = block1.IndexOf('(');
                int b2 = block1.LastIndexOf(')');
                string block11 = block1.Substring(0, b1 + 1);
                int l2 = b2 - b1 - 1;
                string block12 = block1.Substring(b1 + 1, l2);
                string block13 = block1.Substring(b2);
                TreeNode tnx = new TreeNode();
                tnx.Text = block11;
                tnx.Tag = new object[] { new Point(0, BaseLineIdx), block11 };
                tn.Nodes.Add(tnx);
                int anz11 = CountChar(block11, '\n');
                TreeNode tnx1 = ParseStatement(block12, BaseLineIdx + anz11);
                tn.Nodes.Add(tnx1);
                TreeNode tnx2 = new TreeNode();
                tnx2.Text = block13;
                int anz12 = CountChar(block12, '\n');
                tnx2.Tag = new object[] { new Point(0, BaseLineIdx + anz11 + anz12), block13 };
                tn.Nodes.Add(tnx2);
                for (int x = 0; x < block1.Length; x++)
                    if (block1[x] == '\n') BaseLineIdx++;
                List<ScriptLine> sls1 = ParseScript2(block2, BaseLineIdx);
                TreeNode tn2 = LookForFunctions2(sls1);
                tn2.Text = block2;
                tn2.Tag = new object[] { new Point(0, BaseLineIdx), block2 };

                tnIfElse.Nodes.Add(tn);
                tnIfElse.Nodes.Add(tn2);
            }
            // Adds the newlines of the if body and its closer so that the else part starts on the
            // right line; in the unbraced case block3 is empty and adds nothing.
            for (int x = 0; x < block2.Length; x++)
                if (block2[x] == '\n') BaseLineIdx++;
            for (int x = 0; x < block3.Length; x++)
                if (block3[x] == '\n') BaseLineIdx++;

            tmp = Block2;
            i = 0;

            //Part 2
            //get The else-Statement
            //look for first non-white-space char
            searchStr = "";
            // No keyword is matched in Block2; only whitespace is skipped before checking for '{'.
            while ((i < tmp.Length) && ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r') || (tmp[i] == '\t')))
            {
                searchStr += tmp[i];
                i++;
            }
            while ((i < tmp.Length) && ((tmp[i] == ' ') || (tmp[i] == '\n') || (tmp[i] == '\r') || (tmp[i] == '\t')))
            {
                searchStr += tmp[i];
                i++;
            }
            ch = tmp[i];
            if (ch == '{')
            {
                i++; // here: Block opener found
                // As in the if part, the last '}' in Block2 closes the else body.
                int j = Block2.LastIndexOf('}');
                if (j == -1)
                {
                    throw new ParserException("\"}\" missing.", i);
                }
                string block20 = Block2.Substring(0, i);
                string block21 = Block2.Substring(i, j - i);
                string block22 = Block2.Substring(j, Block2.Length - j);
                tnIfElse.Text = rem;
                TreeNode tn = new TreeNode();
                tn.Text = block20;
                tn.Tag = new object[] { new Point(0, BaseLineIdx), block20 };
                // Advances past the else header's newlines before the body is parsed.
                for (int x = 0; x < block20.Length; x++)
                    if (block20[x] == '\n') BaseLineIdx++;
                List<ScriptLine> sls1 = ParseScript2(block21, BaseLineIdx);
                TreeNode tn2 = LookForFunctions2(sls1);
                tn2.Text = block21;
                tn2.Tag = new object[] { new Point(0, BaseLineIdx), block21 };
                TreeNode tn3 = new TreeNode();
                tn3.Text = block22;
                tn3.Tag = new object[] { new Point(0, BaseLineIdx), block22 };

                tnIfElse.Nodes.Add(tn);
                tnIfElse.Nodes.Add(tn2);
                tnIfElse.Nodes.Add(tn3);
            }
            else
            {
                // Unbraced else: block21 is only the leading whitespace and block22 is the rest,
                // parsed as the body.
                string block21 = Block2.Substring(0, i);
                string block22 = Block2.Substring(i);
                tnIfElse.Text = rem;
                TreeNode tn = new TreeNode();
                tn.Text = block21;
                tn.Tag = new object[] { new Point(0, BaseLineIdx), block21 };
                for (int x = 0; x < block21.Length; x++)
                    if (block21[x] == '\n') BaseLineIdx++;
                List<ScriptLine> sls1 = ParseScript2(block22, BaseLineIdx);
                TreeNode tn2 = LookForFunctions2(sls1);
                tn2.Text = block22;
                tn2.Tag = new object[] { new Point(0, BaseLineIdx), block22 };

                tnIfElse.Nodes.Add(tn);
                tnIfElse.Nodes.Add(tn2);
            }
            return tnIfElse;
        }
        
        /// <summary>
        /// Parses the first "function" in Block. It finds the parameter list with a quote-aware
        /// parenthesis count, splits the list into name/default pairs at top-level commas, and
        /// rejects repeated names. It then splits a braced body into header, body and closing
        /// children, labelled "Fn-Def".
        /// </summary>
        public TreeNode ParseFnDef2(string Block, int BaseLineIdx)
        {
            string rem = "";
            TreeNode tnFnDef = new TreeNode();
            tnFnDef.Tag = new object[] { new Point(0, BaseLineIdx), Block };
            string str = Block;
            int p1 = Block.IndexOf("function");
            int p2=-1;
            int p3=-1;
            p1 = p1 + "function".Length;
            //look for first non-white-space char
            while ((str[p1] == ' ') || (str[p1]=='\n') || (str[p1] == '\r'))
                p1++;
            // p2 keeps the position of the opening parenthesis, which is used for cutting out the
            // parameter string.
            p2 = p1;
            bool inQuote = false;
            //find closing bracket
            int p = 0;
            // Only double quotes toggle inQuote, so parentheses inside "..." strings do not affect
            // the count; the loop ends just past the matching ')'.
            do
            {
                char ch = str[p1];
                if (ch == '"') inQuote = !inQuote;
                if (ch == '(')
                    if (!inQuote) 
                        p++;
                if (ch == ')')
                    if (!inQuote) 
                        p--;
                p1++;
            } while (p != 0);
            p3 = p1;

            // Cuts out the text between the parentheses. Example "function(a, b = 2)": '(' is at
            // 8, p3 is 18, and the length is 18 - 8 - 2 = 8, giving "a, b = 2".
            string paramString = str.Substring(p2 + 1, p3 - p2-2);
            List<KeyValuePair<string, string>> defArgs = new List<KeyValuePair<string, string>>();
            string curParam="";
            int pLvl = 0;
            inQuote = false;
            // Splits at commas that are neither inside quotes nor inside nested parentheses, so "x
            // = c(1, 2)" stays one parameter. Example "a, b = 2" yields ("a", "") at the comma and
            // ("b", "2") after the loop.
            for (int i = 0; i < paramString.Length; i++)
            {
                char ch = paramString[i];
                switch (ch)
                {
                    case '(':
                        pLvl++;
                        curParam += "(";
                        break;
                    case ')':
                        pLvl--;
                        curParam += ")";
                        break;
                    case '"':
                        inQuote = !inQuote;
                        curParam += "\"";
                        break;
                    case ',':  
                        if ((inQuote) || (pLvl != 0))
                        {
                            curParam += ",";
                            break;
                        }
                        // The name is the trimmed text before the first '=', and the default is
                        // the trimmed text after it; without '=' the default is empty.
                        string[] ss = curParam.Split('=');
                        string par = ss[0].Trim();
                        string val = "";
                        if (ss.Length > 1) val = ss[1].Trim();
                        foreach (KeyValuePair<string, string> kvp in defArgs)
                        {
                            if (kvp.Key == par)
                            {
                                // The error carries the definition's start line, not the line of
                                // the repeated parameter.
                                throw new ParserException("Parameter " + kvp.Key + " is defined multiples times", BaseLineIdx);                                    
                            }
                        }
                        defArgs.Add(new KeyValuePair<string, string>(par, val));
                        curParam = "";
                        break;
                    default:
                        curParam += ch;
                        break;
                }
            }
            // The last parameter has no trailing comma, so it is added after the loop. An empty
            // list such as "function()" adds a single ("", "") pair.
            string[] lastSs = curParam.Split('=');
            string lastPar = lastSs[0].Trim();
            string lastVal = "";
            if (lastSs.Length > 1) lastVal = lastSs[1].Trim();
            foreach (KeyValuePair<string, string> kvp in defArgs)
            {
                if (kvp.Key == lastPar)
                {
                    throw new ParserException("Parameter " + kvp.Key + " is defined multiples times", BaseLineIdx);
                }
            }
            defArgs.Add(new KeyValuePair<string, string>(lastPar, lastVal));
            curParam = "";

            //look for first non-white-space after closing paranthesis
            while ((p1 < str.Length) && (((str[p1] == ' ') || (str[p1] == '\n') || (str[p1] == '\r'))))
                p1++;

            //Fn-Def-Block
            char ch2 = str[p1];
            // Only a braced body produces children; otherwise the node has its Tag but no Text and
            // no children.
            if (ch2 == '{')
            {
                p1++; // here: Block opener found
                // The last '}' in Block closes the function body, so nested braces stay in the
                // body.
                int p4 = Block.LastIndexOf('}');
                if (p4 == -1)
                {
                    // The position passed here is the character offset p1, not a line index.
                    throw new ParserException("\"}\" missing.", p1);
                }
                string block10 = Block.Substring(0, p1);
                string block11 = Block.Substring(p1, p4 - p1);
                string block12 = Block.Substring(p4, Block.Length - p4);
                tnFnDef.Text = "Fn-Def";
                TreeNode tn = new TreeNode();
                tn.Text = block10;
                tn.Tag = new object[] { new Point(0, BaseLineIdx), block10 };
                for (int x = 0; x < block10.Length; x++) 
                    if (block10[x] == '\n')
                        BaseLineIdx++;
                List<ScriptLine> sls1 = ParseScript2(block11, BaseLineIdx);
                TreeNode tn2 = LookForFunctions2(sls1);
                tn2.Text = block11;
                tn2.Tag = new object[] { new Point(0, BaseLineIdx), block11 };
                TreeNode tn3 = new TreeNode();
                tn3.Text = block12;
                tn3.Tag = new object[] { new Point(0, BaseLineIdx), block12 };

                tnFnDef.Nodes.Add(tn);
                tnFnDef.Nodes.Add(tn2);
                tnFnDef.Nodes.Add(tn3);
                
            }
            return tnFnDef;
        }

        /// <summary>
        /// Scans a statement one character at a time and collects plain text in env. At each '('
        /// with a name directly before it, it emits an optional node for the preceding text (such
        /// as "y &lt;- "), a function node, and one node per argument. Arguments that contain an
        /// unquoted '(' are parsed recursively. Example "y &lt;- mean(x, na.rm = TRUE)": rem is "y
        /// &lt;- ", the function is "mean", and the arguments are "x" and "na.rm = TRUE". Text left
        /// after the last call becomes a final child.
        /// </summary>
        public TreeNode ParseStatement(string Statement, int LineNr)
        {            
            TreeNode tnStat = new TreeNode();
            tnStat.Text = "Statement: " + Statement;
            tnStat.Tag = new object[] { new Point(0, LineNr), Statement };                    

            // Search for function, everythis comes before is "env"
            string env="";
            TreeNode tnFunc;
            {
                int p1 = 0;
                while (p1 < Statement.Length)
                {
                    char ch = Statement[p1];
                    if (ch == '(')
                    {
                        //rem= x <- 
                        string rem = "";
                        // Function                           
                        string funcPart = "";
                        string argPart = "";
                        // A fresh node with empty Text: if no name is found before this '(', it
                        // stays empty, is never added, and the parenthesised text is consumed
                        // without producing any node.
                        tnFunc = new TreeNode();
                        if (env.Length > 0)
                        {
                            // When env ends in a space, as in "mean (x)", no function node is
                            // created.
                            if (env[env.Length - 1] == ' ')
                            {
                                // this is normal case
                            }
                            else
                            {
                                //this is special case
                                string[] ss1 = env.Split(new char[] { ' ', '-', '^', '<', '>', '[', '+', '/', '*', '%', '=', ',', '(', ')', '!' });
                                // The function name is the last piece after splitting env on
                                // operator, space and bracket characters, so "y <- mean" yields
                                // "mean".
                                funcPart = ss1[ss1.Length-1];
                                // Calls to c and unnamed groups are not turned into nodes: '(' is
                                // kept in env and scanning continues inside them, so nested calls
                                // such as "c(f(x))" still produce a node for f.
                                if (funcPart == "c")
                                {
                                    env += "(";
                                    goto next;
                                } 
                                if (funcPart == "")
                                {
                                    env += "(";
                                    goto next;
                                }
                                if (funcPart == " ")
                                {
                                    env += "(";
                                    goto next;
                                }
                                if (ss1.Length > 1)
                                {
                                    // Everything in env before the name, such as "y <- ", becomes
                                    // the rem node's text.
                                    rem = env.Substring(0, env.Length - funcPart.Length);
                                }
                                if (funcPart.StartsWith("{"))
                                {
                                    funcPart = funcPart.Substring(1);
                                    rem += "{";
                                }
                                
                                string funcType = "";
                                string keyWord = Statement;
                                keyWord = keyWord.Replace("\r", "");
                                keyWord = keyWord.Replace("\n", "");
                                keyWord = keyWord.TrimStart(new char[] { '{', '\n', '\r', ' ' });
                                keyWord = keyWord.TrimEnd(new char[] { '}', '\n', '\r', ' ' });
                                // The type lookup is keyed by the whole statement with line
                                // breaks, outer braces and all spaces removed, not by the function
                                // name; when nothing is found, funcType stays empty.
                                object t = RWizardMainForm.DataHashtable[keyWord.Replace(" ", "")];
                                if (t != null)
                                    funcType=(string)t;
                                TreeNode tnRem = new TreeNode();
                                tnRem.Text = rem + "(" + LineNr + ")";
                                tnRem.Tag = new object[] { new Point(0, LineNr), rem };
                                // Moves LineNr past the newlines in rem so that the function node
                                // and its arguments sit on the line where the name appears.
                                foreach(char c in rem)
                                    if (c == '\n') LineNr++;

                                funcPart = funcPart.TrimStart(new char[] { '\n', '\r'});
                                tnFunc.Text = "Function: " + funcPart;
                                tnFunc.Tag = new object[] { new Point(0, LineNr), funcPart, funcType };

                                // FnExists decides the colour: dark blue when it returns true,
                                // slate gray otherwise, with white text in both cases.
                                bool fnExists = FnExists(funcPart);
                                if (fnExists) tnFunc.BackColor = System.Drawing.Color.DarkBlue;
                                else tnFunc.BackColor = System.Drawing.Color.LightSlateGray;
                                tnFunc.ForeColor = System.Drawing.Color.White;

                                if (rem != "")
                                    tnStat.Nodes.Add(tnRem);
                                tnStat.Nodes.Add(tnFunc);
                                // Clears env so that only text after this call's closing ')' can
                                // end up in the leftover node.
                                env = "";
                            }
                        }
                        // Get function-call (all text within parantheses)
                        bool inQuote = false;
                        // Starts at 1 because the '(' at p1 is already open. Characters are
                        // collected until the matching ')', which is itself left out of argPart;
                        // p1 stays on that ')', and the step at next moves past it.
                        int bc = 1;
                        do
                        {
                            p1++;
                            if (p1 >= Statement.Length) break;
                            char tmpCh = Statement[p1];
                            if (tmpCh == '"') inQuote = !inQuote;
                            if (tmpCh == '(')
                            {
                                if (!inQuote) bc++;
                            }
                            else if (tmpCh == ')')
                                if (!inQuote) bc--;
                            if (bc != 0) argPart += tmpCh;
                        } while (bc != 0);
                        // Reaching the end of the statement inside a string or before the matching
                        // ')' raises ParserException with the statement's line.
                        if (inQuote)
                        {
                            throw new ParserException("Closing \" not found", LineNr);
                        }
                        if (bc != 0)
                        {
                            throw new ParserException(") not found", LineNr);
                        }
                        

                        // Arguments are only expanded for named calls; for unnamed groups
                        // tnFunc.Text is still empty.
                        if (tnFunc.Text != "")
                        {
                            // Get Arguments
                            List<int> shifts;
                            string[] arguments = new string[0];
                            // ExtractArguments returns the argument strings together with a line
                            // shift for each one, matched by index.
                            arguments = ExtractArguments(argPart, out shifts);

                            int i = -1;
                            foreach(string argument1 in arguments)
                            {
                                string argument = argument1;
                                // The index is advanced before empty arguments are skipped, so
                                // shifts[i] stays aligned with the argument it belongs to.
                                i++;                               
                                if (IsEmpty(argument)) continue;
                                TreeNode tnArg1 = new TreeNode();
                                tnArg1.Text = "Argument: " + argument;
                                tnArg1.Tag = new object[] { new Point(0, LineNr + shifts[i]), argument};
                                
                                bool inQuote2 = false;
                                bool hasFunction = false;
                                // An argument counts as a nested call if it has a '(' outside
                                // double quotes; such an argument is replaced by its own
                                // recursively parsed statement node.
                                foreach (char argCh in argument)
                                {
                                    switch (argCh)
                                    {
                                        case '"':
                                            inQuote2 = !inQuote2;
                                            break;

                                        case '(':                                            
                                            if (!inQuote2)
                                            {
                                                hasFunction = true;
                                            }                                            
                                            break;
                                    }
                                }
                                if(hasFunction)
                                {
                                    tnArg1=ParseStatement(argument, LineNr+shifts[i]);
                                }
                                tnFunc.Nodes.Add(tnArg1);
                            }
                        }                        
                    }
                    else env += ch.ToString();
                    // Shared step for the main scan; the c and unnamed-group cases jump here after
                    // appending '(' to env.
                    next:
                    p1++;
                }
                //else statement has no function
                //here: there is a left over string in env
                tnFunc = new TreeNode();
                tnFunc.Text = env;
                tnFunc.Tag = new object[] { new Point(0, LineNr), env };

                if(env != "")
                    tnStat.Nodes.Add(tnFunc);
                return tnStat;
            }
        }
        /// <summary>
        /// Returns the first character at or after index that is not a space, '\n' or '\r', with
        /// tabs counting as non-empty; when none is found it returns ' '.
        /// </summary>
        private char NextNonEmptyChar(string s, int index)
        {
            int i = index;
            while (i < s.Length)
            {
                char ch = s[i];
                if (ch == ' ') { }
                else if (ch == '\n') { }
                else if (ch == '\r') { }
                else return ch;
                i++;
            }
            return ' ';
        }
        /// <summary>
        /// True for an empty string or one made only of spaces, '\n' and '\r'; a tab makes it
        /// false.
        /// </summary>
        private bool IsEmpty(string s)
        {
            foreach (char ch in s)
            {
                if (ch == ' ') { }
                else if (ch == '\n') { }
                else if (ch == '\r') { }
                else return false;
            }
            return true;
        }
        /// <summary>
        /// A line is a comment when its first non-whitespace character is '#'.
        /// </summary>
        private bool IsComment(string s)
        {
            string ss = s.Trim();
            if (ss.StartsWith("#")) return true;
            else return false;
        }
        /// <summary>
        /// Returns true if a control structure is found at beginning of current line
        /// </summary>
        /// <param name="s"></param>
        /// <returns>Returns true if control structure found</returns>
        private bool IsControlStructure(string s, ref string Type)
        {
            string ss = s.Trim();
            if (ss.StartsWith("if"))
            {
                Type = "if";
                ss = ss.Substring("if".Length);
                ss = ss.Trim();
                if (ss[0] == '(')
                    return true;
            }
            if (ss.StartsWith("for"))
            {
                Type = "for";
                ss = ss.Substring("for".Length);
                ss = ss.Trim();
                if (ss[0] == '(')
                    return true;
            }
            if (ss.StartsWith("while"))
            {
                Type = "while";
                ss = ss.Substring("while".Length);
                ss = ss.Trim();
                if (ss[0] == '(')
                    return true;
            }
            if (ss.StartsWith("repeat"))
            {
                Type = "repeat";
                ss = ss.Substring("repeat".Length);
                ss = ss.Trim();
                if (ss[0] == '{')
                    return true;
            }
            return false;
        }
        /// <summary>
        /// True only when both counters are zero and no quote is open.
        /// </summary>
        private bool StatementeComplete(int OpenPs, int OpenPs2, bool OpenQuot)
        {
            if ((OpenPs == 0) && (OpenPs2 == 0) && (OpenQuot == false))
                return true;
            else
                return false;
        }
        /// <summary>
        /// A variable name is rejected only if it spans a line break.
        /// </summary>
        private bool CheckValidVariable(string Var)
        {            
            if (Var.Contains('\n'))
                return false;
            else
                return true;
        }
        /// <summary>
        /// Recognises "name &lt;- function(": "function" must be preceded, apart from whitespace,
        /// by "&lt;-", the text before "&lt;-" must not contain a newline, and the trimmed text
        /// after the keyword must start with '('. Example "f &lt;- function(x)": idx is 5, i moves
        /// to the '-' at 3 and then the '&lt;' at 2, var is "f ", and the rest "(x)" starts with
        /// '(', so the result is true. An assignment written with '=' returns false.
        /// </summary>
        private bool IsFunction(string CurrentToken, string ScriptText, int cidx)
        {

            if (CurrentToken.Contains("function"))
            {
                int idx = CurrentToken.IndexOf("function");
                //explore what comes before function
                int i = idx - 1;
                while ((i >= 0) && ((CurrentToken[i] == ' ') || (CurrentToken[i] == '\n') || (CurrentToken[i] == '\r') || (CurrentToken[i] == '\t')))
                {
                    i--;
                }
                // A "function" with only whitespace before it is not an assignment.
                if (i < 0) return false;
                // is assignment sign there ("<-")?
                if (CurrentToken[i] != '-') return false;
                i--;
                if (CurrentToken[i] != '<') return false;
                //check if variable written left of assignment sign is valid
                string var = CurrentToken.Substring(0, i);
                if(!CheckValidVariable(var))
                    return false;
                //find if bracket right of function sign is missing
                string tmp1 = CurrentToken.Substring(idx);
                tmp1 = tmp1.Substring("function".Length);
                tmp1 = tmp1.Trim();
                if (tmp1[0] == '(')
                {
                    return true;
                }
            }
            return false;
        }
    }
}
