/*
 * Turns R script text into a list of ScriptLine entries and supports editing a parsed function
 * call from a tree view. ParseScript2 walks the text one character at a time, tracking
 * parentheses, braces, quotes and comments. It hands each token to TerminateStatement at a
 * newline, a semicolon or a closing brace once everything is balanced, and once more at the end of
 * the text. TerminateStatement classifies the token and can move cidx and LineCount back to rescan
 * a control-structure header. Both share the NextLineNumber and LineNumberBlockBegin fields, and a
 * control structure's pieces are carried across calls in OpenControlStructure and
 * ControlStructureHeader. The argument splitters and FuncionClickedInTree turn a call into pieces
 * that RWFunctionEditor can show and edit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using RDotNet;

namespace RWizard
{
    //
    // The RScripts class provides all functionality that is needed to
    // run scripts in the R environment. It back-translates the grapical
    // variant into the raw command line text and feeds that into
    // the R engine.
    //
    public partial class RScripts : System.Windows.Forms.UserControl
    {
        //
        // TerminateStatement parses one R command (which means one complete
        // R syntax without the ending semicolon).
        //
        public bool TerminateStatement(ref List<ScriptLine> Result, ref string CurrentToken, ref int LineCount, ref bool OpenControlStructure, ref string ControlStructureHeader, ref string ScriptText, ref int cidx, bool ClosingBraces, bool NewLine)
        {
            // The text from cidx onward is joined to the token so IsControlStructure can also see
            // the part of a control structure that has not been consumed yet. ParseScript2 calls
            // this with cidx on the character that ended the token: a newline, a ';' or a '}', or
            // the last character of the text.
            string LeftScriptText = "";
            if (cidx < ScriptText.Length)
            {
                LeftScriptText = ScriptText.Substring(cidx);
            }

            // LineNumberBlockBegin keeps the lowest line of the entry being built. Int32.MaxValue
            // means no entry is open, and every path that emits a ScriptLine puts it back to that
            // value.
            if (LineNumberBlockBegin > LineCount)
            {
                LineNumberBlockBegin = LineCount;
            }

            // Receives the ref output of IsControlStructure.
            string removed = "";
            if (IsEmpty(CurrentToken))
            {
                // Whitespace after an unfinished control header, such as the line break after
                // "if(a)", is added to the header. Returning false keeps the statement open, and
                // the caller does not advance NextLineNumber.
                if (OpenControlStructure)
                {
                    ControlStructureHeader += CurrentToken;
                    CurrentToken = "";
                    return false;		// return NOT TERMINATED because of empty token
                }
                // NextLineNumber is the line the caller recorded after the previous true return,
                // so blank lines keep their own line number.
                Result.Add(new ScriptLine(NextLineNumber, CurrentToken, ScriptLineType.EmptyLine));
                LineNumberBlockBegin = Int32.MaxValue;
            }
            else if (IsComment(CurrentToken))
            {
                // Each comment line becomes its own entry, and the whole token, including its '#',
                // is stored unchanged.
                Result.Add(new ScriptLine(NextLineNumber, CurrentToken, ScriptLineType.Comment));
                LineNumberBlockBegin = Int32.MaxValue;
            }
            else
            {
                // we have to parse some special cases: Else-branches of control structures
                // assume, we reach an else-linebreak of a control structure (if,for,while,repeat)
                // now, there are two cases:
                // 1: a usual else-Line-Break as we would expect it in text:
                //		if( A == B )
                //		{ 
                //   		dowtht1 
                //   	}
                //   	else
                //   	{ 
                //   		dowtht2
                //   	}
                // we can NOT interpret the line break after "else" as end-of-statement
                // marker, because the else is still a part of the if-block. yet! the else
                // can be "deleted" by leaving out the second { } block
                // 2. as yet, we faced FALSE else-statements like:
                //		(if(A==B){doth} else {dothit} #comment 
                // ( XXX the text above is not correct R, since it would require a ; instead of the <LF>!)
                //
                //
                // as the very contrary, this is a block-else-construct, which is to parse
                //		(if(A==B){doth}      #comment \n
                // 		else
                //		{dothit}	#comment
                //
                // ( NOTE that r accepts the prior v as well )
                //
                // the parser must throw a syntax error in the first case and interprete
                // the second case right.

                if (IsControlStructure(CurrentToken + LeftScriptText, ref removed))
                {
                    // Set when the text after cidx starts with "else", meaning the current if-part
                    // still has an else branch to come.
                    bool temp = false;


                    // Trailing whitespace is removed so the "else" test and the last-character
                    // test see the last real character, not the newline that ended the token.
                    string CurrTok = CurrentToken.TrimEnd(new char[] { ' ', '\n', '\r', '\t' });
                    // check only for a three possibilities as above
                    if (CurrTok.EndsWith("else"))
                    {
                        // A token ending in "else" (for example "if(a){x} else" followed by a line
                        // break) cannot end here, so it moves into the header and waits for the
                        // else body.
                        OpenControlStructure = true;
                        ControlStructureHeader += CurrentToken;
                        CurrentToken = "";
                        return false;		// return NOT TERMINATED because of else 
                    }

                    // Looks past the terminating character. For "if(a){x}\n  else {y}", the token
                    // ends at the newline after '}', the trimmed rest starts with "else", and the
                    // if-part is kept open in the header instead of becoming an entry of its own.
                    string text = "";
                    if (ScriptText.Length > cidx + 1)
                    {
                        text = ScriptText.Substring(cidx + 1);
                    }
                    text = text.TrimStart(new char[] { ' ', '\n', '\r', '\t' });
                    if (text.StartsWith("else")) temp = true;
                    if (temp)
                    {
                        OpenControlStructure = true;
                        ControlStructureHeader += CurrentToken;
                        CurrentToken = "";
                        return false;		// return NOT TERMINATED because of else 
                    }
                    // check 2.possibility above
                    if (CurrTok[CurrTok.Length - 1] == '}')
                    {
                        // A token whose last real character is '}' already holds its body, as in
                        // "for(i in 1:3){print(i)}", so it becomes one Block entry. The return
                        // value is false, so the caller does not advance NextLineNumber for it.
                        Result.Add(new ScriptLine(NextLineNumber, CurrentToken, ScriptLineType.Block));
                        CurrentToken = "";
                        LineNumberBlockBegin = Int32.MaxValue;
                        return false;
                    }
                    // Counts the newlines in the token so LineCount can be rolled back before the
                    // same characters are scanned again below.
                    int difflines = 0;

                    foreach (char cc in CurrentToken)
                    {
                        if (cc == '\n') difflines++;
                    }
                    // Moves cidx back to the token's first character, assuming the token's
                    // characters end at cidx. Example: a 6-character token ending at index 20 puts
                    // cidx back to 15.
                    cidx = cidx - (CurrentToken.Length - 1);
                    if (cidx == 1)
                    {
                        Console.WriteLine("stop");
                    }
                    // Each newline in the rescanned text is counted again below, so it must be
                    // taken off here to keep LineCount correct.
                    LineCount = (LineCount - difflines);
                    // The token is rebuilt from the rewound position: leading whitespace first,
                    // then the keyword, then for if, for and while the parenthesised condition.
                    CurrentToken = "";
                    //searching for the next 'if' (bc of last case above)
                    while (ScriptText[cidx] == ' ' || ScriptText[cidx] == '\n' || ScriptText[cidx] == '\r' || ScriptText[cidx] == '\t')
                    {
                        char c = ScriptText[cidx];
                        CurrentToken += c.ToString();
                        if (c == '\n') LineCount++;
                        cidx++;
                    }

                    if (ScriptText.Substring(cidx, "if".Length) == "if")
                    {
                        // Skips the keyword itself and copies it into the token. The whitespace
                        // loop after it copies any spaces or line breaks before the condition.
                        cidx = cidx + "if".Length;
                        CurrentToken += "if";
                        // then until new line
                        while (ScriptText[cidx] == ' ' || ScriptText[cidx] == '\n' || ScriptText[cidx] == '\r' || ScriptText[cidx] == '\t')
                        {
                            char c = ScriptText[cidx];
                            CurrentToken += c.ToString();
                            if (c == '\n') LineCount++;
                            cidx++;
                        }
                        // Copies characters until the parentheses balance again, starting from the
                        // first character after the keyword. Parentheses inside double quotes are
                        // ignored, so "if (x == \")\")" ends at its last ')'. Because this is a
                        // do-while, at least one character is copied even when it is not '('.
                        bool insidequotes = false;
                        int openBraces = 0;
                        do
                        {
                            char c = ScriptText[cidx];
                            CurrentToken += c.ToString();
                            if (c == '\"') insidequotes = !insidequotes;
                            if (!insidequotes)
                            {
                                if (c == '(') openBraces++;
                                if (c == ')') openBraces--;
                            }
                            if (c == '\n') LineCount++;
                            cidx++;
                        } while (openBraces != 0);
                    }
                    else if (ScriptText.Substring(cidx, "for".Length) == "for")
                    {
                        // The same header scan as for "if": keyword, whitespace, then the
                        // condition up to its matching ')'.
                        cidx = cidx + "for".Length;
                        CurrentToken += "for";
                        while (ScriptText[cidx] == ' ' || ScriptText[cidx] == '\n' || ScriptText[cidx] == '\r' || ScriptText[cidx] == '\t')
                        {
                            char c = ScriptText[cidx];
                            if (c == '\n') LineCount++;
                            CurrentToken += c.ToString();
                            cidx++;
                        }
                        bool insidequotes = false;
                        int openBraces = 0;
                        do
                        {
                            char c = ScriptText[cidx];
                            CurrentToken += c.ToString();
                            if (c == '\"') insidequotes = !insidequotes;
                            if (!insidequotes)
                            {
                                if (c == '(') openBraces++;
                                if (c == ')') openBraces--;
                            }
                            if (c == '\n') LineCount++;
                            cidx++;
                        } while (openBraces != 0);
                    }
                    else if (ScriptText.Substring(cidx, "while".Length) == "while")
                    {
                        // The same header scan for "while", keeping LineCount in step with every
                        // newline copied.
                        cidx = cidx + "while".Length;
                        CurrentToken += "while";
                        while (ScriptText[cidx] == ' ' || ScriptText[cidx] == '\n' || ScriptText[cidx] == '\r' || ScriptText[cidx] == '\t')
                        {
                            char c = ScriptText[cidx];
                            if (c == '\n') LineCount++;
                            CurrentToken += c.ToString();
                            cidx++;
                        }
                        bool insidequotes = false;
                        int openBraces = 0;
                        do
                        {
                            char c = ScriptText[cidx];
                            CurrentToken += c.ToString();
                            if (c == '\"') insidequotes = !insidequotes;
                            if (!insidequotes)
                            {
                                if (c == '(') openBraces++;
                                if (c == ')') openBraces--;
                            }
                            if (c == '\n') LineCount++;
                            cidx++;
                        } while (openBraces != 0);
                    }
                    else if (ScriptText.Substring(cidx, "repeat".Length) == "repeat")
                    {
                        // "repeat" has no condition, so only the keyword and the whitespace after
                        // it are copied.
                        cidx = cidx + "repeat".Length;
                        CurrentToken += "repeat";
                        while (ScriptText[cidx] == ' ' || ScriptText[cidx] == '\n' || ScriptText[cidx] == '\r' || ScriptText[cidx] == '\t')
                        {
                            char c = ScriptText[cidx];
                            if (c == '\n') LineCount++;
                            CurrentToken += c.ToString();
                            cidx++;
                        }
                    }
                    else
                    {
                        // Shown when the rewound text starts with none of the four keywords.
                        // Processing then continues with the token built so far.
                        MessageBox.Show("Control structure begin not found");
                    }
                    // now either a block (with { .... }) should be found
                    // or the first statement or the control structure

                    // until end of script text is reached
                    if (!(ScriptText.Length > cidx))
                    {
                        // Every cidx = cidx - 1 in this method offsets the caller's cidx++ that
                        // follows the return, so the next character the caller reads is the one at
                        // the current position. Here the header reached the end of the text.
                        cidx = cidx - 1;
                        return false;
                    }
                    // Skips whitespace between the header and its body, copying it into the token.
                    // At the end of the text the loop stops on the last character instead of
                    // reading past it.
                    while (ScriptText[cidx] == ' ' || ScriptText[cidx] == '\n' || ScriptText[cidx] == '\r' || ScriptText[cidx] == '\t')
                    {
                        char c = ScriptText[cidx];
                        if (c == '\n') LineCount++;
                        CurrentToken += c.ToString();
                        cidx++;
                        if (!(ScriptText.Length > cidx))
                        {
                            cidx--;
                            break;
                        }
                    }

                    // A braced body follows. The caller will read the '{' next, count it, and end
                    // the whole construct at the matching '}', which arrives here again as a token
                    // ending in '}'.
                    if (ScriptText[cidx] == '{')
                    {
                        cidx = cidx - 1;
                        return false;		// current token continued
                    }
                    // no { but in control comes don't know yet. most probably a function definition
                    // as yet we do not know whether the next statement is {}-wrapped
                    //
                    cidx = cidx - 1;
                    OpenControlStructure = true;
                    ControlStructureHeader += CurrentToken;
                    CurrentToken = "";
                    return false;
                }
                else if (IsFunction(CurrentToken, ScriptText, cidx))
                {
                    // A function definition is only stored once its token ends in '}'. Otherwise
                    // the token is left untouched and the caller keeps adding text, for example a
                    // body that starts on the next line.
                    string CurrTok = CurrentToken.TrimEnd(new char[] { ' ', '\n', '\r', '\t' });
                    if (CurrTok[CurrTok.Length - 1] == '}')
                    {
                        Result.Add(new ScriptLine(NextLineNumber, CurrentToken, ScriptLineType.FunctionDefinition));
                        CurrentToken = "";
                        LineNumberBlockBegin = Int32.MaxValue;
                        return false;
                    }
                    return false;
                }
                // A header from an earlier call is waiting, so this token is its body or part of
                // it.
                if (OpenControlStructure)
                {
                    // special cases: last parsed line was 
                    // if(<condition>){...} else\n{ <curr-statement> }
                    // and current token is the statement in the "block"-variant of if-else
                    string CurrTok = CurrentToken.TrimEnd(new char[] { ' ', '\n', '\r', '\t' });
                    // The same two else checks as above: the token ends in "else", or the text
                    // after the terminating character starts with "else".
                    bool insideElse = false;
                    // check two possibilities as described above
                    if (CurrTok.EndsWith("else")) insideElse = true;
                    string text;
                    if (!insideElse)
                    {
                        text = "";
                        if (ScriptText.Length > cidx + 1)
                        {
                            text = ScriptText.Substring(cidx + 1);
                        }
                        text = text.TrimStart(new char[] { ' ', '\n', '\r', '\t' });
                        if (text.StartsWith("else")) insideElse = true;
                    }

                    if (insideElse)
                    {
                        // The else is still coming, so the body joins the header and the construct
                        // stays open.
                        OpenControlStructure = true;
                        ControlStructureHeader += CurrentToken;
                        CurrentToken = "";
                        return false;		// return NOT TERMINATED because of else 
                    }
                    // The construct is an if-else when the header ends in "else" or the body
                    // starts with it. Such constructs are stored split in two parts.
                    bool IfElse = false;
                    string ControlHeader = ControlStructureHeader.TrimEnd(new char[] { ' ', '\n', '\r', '\t' });
                    if (ControlHeader.EndsWith("else")) IfElse = true;
                    string AssignedToken;
                    if (!IfElse)
                    {
                        AssignedToken = CurrentToken.TrimStart(new char[] { ' ', '\n', '\r', '\t' });
                        if (AssignedToken.StartsWith("else")) IfElse = true;
                    }

                    if (IfElse)
                    {
                        // Bbb copies Block but replaces every character inside braces with a
                        // space, keeping the length the same. IndexOf("else") in Bbb then finds
                        // the first "else" outside any block, and that index also fits Block.
                        // Example: "if(a){else_x}else{y}" becomes "if(a){      }else{ }", so brk
                        // is 17, the header is "if(a){else_x}else" and the body is "{y}".
                        string Block = ControlStructureHeader + CurrentToken;
                        string Bbb = "";
                        bool insidequotes = false;
                        int openBrace = 0;
                        bool insideComment = false;
                        for (int i = 0; i < Block.Length; i++)
                        {
                            char c = Block[i];
                            switch (c)
                            {
                                case '\n':
                                    if (insideComment)
                                    {
                                        insideComment = false;
                                    }
                                    Bbb += c.ToString(); break;
                                case '#':
                                    if (!insidequotes)
                                    {
                                        insideComment = true;
                                    }
                                    Bbb += c.ToString(); break;
                                case '\"':
                                    insidequotes = !insidequotes;
                                    Bbb += c.ToString();
                                    break;
                                case '{':
                                    if (!insidequotes) openBrace++;
                                    Bbb += c.ToString(); break;
                                case '}':
                                    if (!insidequotes) openBrace--;
                                    Bbb += c.ToString(); break;
                                default:
                                    if (openBrace != 0)
                                    {
                                        // only add, if are not inside a block
                                        Bbb += " ";
                                    }
                                    else Bbb += c.ToString();
                                    break;
                            }
                        }
                        int brk = Bbb.IndexOf("else") + 4;
                        string ControlStructureHeader2 = Block.Substring(0, brk);
                        string CurrentToken2 = Block.Substring(brk);
                        // Stores the header up to and including "else" and the else body as two
                        // texts of one IfElse entry. The open-structure state is then cleared.
                        Result.Add(new ScriptLine(NextLineNumber, ControlStructureHeader2, CurrentToken2, ScriptLineType.IfElse));
                        OpenControlStructure = false;
                        ControlStructureHeader = "";
                        LineNumberBlockBegin = Int32.MaxValue;
                    }
                    else
                    {
                        // Without an else, the header and its body become one Block entry.
                        Result.Add(new ScriptLine(NextLineNumber, ControlStructureHeader + CurrentToken, ScriptLineType.Block));
                        OpenControlStructure = false;
                        ControlStructureHeader = "";
                        LineNumberBlockBegin = Int32.MaxValue;
                    }
                }
                else
                {
                    // Anything that is not empty, a comment, a control structure, a function or a
                    // pending body is a plain statement.
                    Result.Add(new ScriptLine(NextLineNumber, CurrentToken, ScriptLineType.Statement));
                    LineNumberBlockBegin = Int32.MaxValue;
                }
            }
            // Reached after an empty line, a comment, a plain statement or a finished pending
            // structure. The true result tells the caller to advance NextLineNumber.
            CurrentToken = "";
            return true;
        }
        //
        // parse a script
        // the command output is LineCount.RLine  .... sth like 2/130 bc., the parser may not be able to create
        // on RLine per line, e.g.
        // MyFn(
        //		1,2,3
        //		)
        // MyFn2( a )
        // =>
        // MyFn( 1,2,3)
        // MyFn2( a )
        //
        //
        public List<ScriptLine> ParseScript2(string ScriptText, int LineCount)
        {
            // LineCount is the line number of the first line of ScriptText, and the first entry
            // gets this number.
            NextLineNumber = LineCount;
            List<ScriptLine> Result = new List<ScriptLine>();
            // Empty input gives an empty list without scanning.
            if (IsEmpty(ScriptText)) return Result;
            string CurrentToken = "";
            int cidx = 0;
            char c = ' ';
            bool OpenControlStructure = false;
            string ControlStructureHeader = "";
            // The -1 values mean "not seen yet". min_quote_line keeps the line of the first
            // opening quote of the current statement and is used in the unclosed-quote error.
            int min_bracket_line = -1;
            int min_quote_line = -1;
            int min_accolade_line = -1;
            int openBrackets = 0;
            int openBraces = 0;
            bool insideComment = false;
            bool insideQuotes = false;
            bool insideSingleQuotes = false;
            bool hashOnLine = false;
            // The stacks keep the line numbers of unclosed '(' and '{', so an error at the end of
            // the text can list every line that still has one open.
            Stack<int> openBracketsStack = new Stack<int>();
            Stack<int> openBracesStack = new Stack<int>();
            Stack<int> openQuotesStack = new Stack<int>();

            // One character per pass. TerminateStatement may move cidx and LineCount back or
            // forward, so the loop only stops through the end-of-text check below.
            do
            {
                c = ScriptText[cidx];
                switch (c)
                {
                    // A newline always ends a '#' comment. The statement ends here only when
                    // nothing is open, so "MyFn(\n 1,2)" carries on across lines.
                    case '\n':
                        insideComment = false;
                        hashOnLine = false;
                        CurrentToken += "\n";
                        if (StatementeComplete(openBrackets, openBraces, insideQuotes))
                        {
                            bool temp = TerminateStatement(ref Result, ref CurrentToken, ref LineCount, ref OpenControlStructure, ref ControlStructureHeader, ref ScriptText, ref cidx, false, true);
                            if (temp) NextLineNumber = LineCount + 1;
                            // consume token and reset info
                            min_bracket_line = -1;
                            min_quote_line = -1;
                            min_accolade_line = -1;
                        }

                        LineCount++;
                        break;
                    case ';':
                        // A ';' outside a comment ends a balanced statement and stays in the
                        // token. The next statement begins on the same line, so NextLineNumber
                        // takes LineCount without adding one.
                        if (!insideComment)
                        {
                            if (StatementeComplete(openBrackets, openBraces, insideQuotes))
                            {
                                CurrentToken += ";";
                                bool temp = TerminateStatement(ref Result, ref CurrentToken, ref LineCount, ref OpenControlStructure, ref ControlStructureHeader, ref ScriptText, ref cidx, true, false);
                                if (temp) NextLineNumber = LineCount;
                                // consume token and reset info

                                min_bracket_line = -1;
                                min_quote_line = -1;
                                min_accolade_line = -1;
                            }
                            else
                            {
                                CurrentToken += ";";
                            }
                        }
                        else CurrentToken += ";";
                        break;
                    case '#':
                        CurrentToken += "#";
                        // hashOnLine is set even inside parentheses, and it stops single quotes
                        // from toggling for the rest of the line. The comment state itself is only
                        // set outside parentheses and quotes.
                        if (!insideQuotes) hashOnLine = true;
                        if (openBrackets == 0 && !insideQuotes)
                        {
                            insideComment = true;
                        }
                        break;
                    case '\'':
                        // A single quote toggles only outside comments, on a line without '#',
                        // when no double-quoted string is open, and when it is not preceded by a
                        // backslash. insideQuotes follows the single-quote state, so brackets
                        // inside 'x(' are not counted.
                        if (!insideComment && !hashOnLine && (!insideQuotes || insideSingleQuotes) && !(cidx > 0 && ScriptText[cidx - 1] == '\\'))
                        {
                            insideSingleQuotes = !insideSingleQuotes;
                            insideQuotes = insideSingleQuotes;
                            if (insideQuotes && min_quote_line == -1)
                                min_quote_line = LineCount;
                        }
                        CurrentToken += "'";
                        break;
                    case '\"':
                        if (!insideComment)
                        {
                            // A double quote preceded by a backslash does not toggle the string
                            // state. A double quote inside a single-quoted string does not toggle
                            // it either.
                            bool escaped = false;
                            if (cidx > 0)
                            {
                                char c1 = ScriptText[cidx - 1];
                                if (c1 == '\\')
                                {
                                    escaped = true;
                                }
                            }
                            if (!escaped && !insideSingleQuotes)
                            {
                                insideQuotes = !insideQuotes;
                            }
                            if (insideQuotes)
                                if (min_quote_line == -1)
                                    min_quote_line = LineCount;
                            CurrentToken += "\"";
                        }
                        else CurrentToken += "\"";
                        break;
                    case '(':
                        if (!insideComment)
                        {
                            if (!insideQuotes)
                            {
                                // Parentheses are counted only outside comments and strings. The
                                // line of each opening is pushed so an unclosed '(' can be
                                // reported.
                                openBracketsStack.Push(LineCount);
                                openBrackets++;
                                if (openBrackets == 1)
                                {
                                    if (min_bracket_line == -1)
                                        min_bracket_line = LineCount;
                                }
                            }
                            CurrentToken += "(";

                        }
                        else CurrentToken += "(";
                        break;
                    case ')':
                        if (!insideComment)
                        {
                            if (!insideQuotes)
                            {
                                if (openBracketsStack.Count > 0)
                                    openBracketsStack.Pop();
                                openBrackets--;
                                // The count drops below zero only for a ')' with no open '('
                                // outside strings, and this stops parsing with the current line.
                                if (openBrackets == -1)
                                    throw new ParserException("')' without opening '(' found", LineCount);
                                if (openBrackets == 0)
                                {
                                }
                            }
                            CurrentToken += ")";
                        }
                        else CurrentToken += ")";
                        break;
                    case '{':
                        if (!insideComment)
                        {
                            if (!insideQuotes)
                            {
                                openBraces++;
                                openBracesStack.Push(LineCount);

                                if (openBraces == 1)
                                {
                                    // At brace depth 1 the line is remembered, and
                                    // LineNumberBlockBegin is set only if no entry is open yet, so
                                    // the first line of the construct is kept.
                                    min_accolade_line = LineCount;
                                    if (LineNumberBlockBegin > LineCount)
                                    {
                                        if (LineNumberBlockBegin == Int32.MaxValue)
                                            LineNumberBlockBegin = LineCount;
                                    }
                                }
                            }
                            CurrentToken += "{";
                        }
                        else CurrentToken += "{";
                        break;

                    case '}':
                        if (!insideComment)
                        {
                            if (!insideQuotes)
                                openBraces--;
                            if (openBracesStack.Count > 0)
                                openBracesStack.Pop();
                            CurrentToken += "}";
                            if (openBraces == -1)
                            {
                                throw new ParserException("'}' without opening '{' found", LineCount);
                            }
                            // A '}' that balances everything ends the statement at once, with no
                            // newline needed. TerminateStatement then looks ahead for an "else"
                            // that would continue it.
                            if (StatementeComplete(openBrackets, openBraces, insideQuotes))
                            {
                                bool temp = TerminateStatement(ref Result, ref CurrentToken, ref LineCount, ref OpenControlStructure, ref ControlStructureHeader, ref ScriptText, ref cidx, true, false);
                                if (temp) NextLineNumber = LineCount;

                                min_bracket_line = -1;
                                min_quote_line = -1;
                                min_accolade_line = -1;
                            }
                        }
                        else CurrentToken += "}";
                        break;
                    default:	// all other chars, just add them to the token an go on
                        CurrentToken += c.ToString();
                        break;
                }
                // Past the last character, cidx is put back on it and any remaining balanced text
                // is flushed. Otherwise the first problem found is reported: an open quote with
                // its first line, then open '(' lines, then open '{' lines (innermost first, in
                // stack order), then a general error.
                cidx++;
                if (!(cidx < ScriptText.Length))
                {
                    cidx--;
                    if (StatementeComplete(openBrackets, openBraces, insideQuotes))
                    {
                        bool temp = TerminateStatement(ref Result, ref CurrentToken, ref LineCount, ref OpenControlStructure, ref ControlStructureHeader, ref ScriptText, ref cidx, false, false);
                        if (temp) NextLineNumber = LineCount;

                        min_bracket_line = -1;
                        min_quote_line = -1;
                        min_accolade_line = -1;
                    }
                    else
                    {
                        if (insideQuotes) throw new ParserException("corresponding \" not found.", min_quote_line);
                        if (openBrackets > 0)
                        {
                            List<int> li = new List<int>();
                            while (openBracketsStack.Count > 0)
                                li.Add(openBracketsStack.Pop());
                            throw new ParserException("corresponding \")\" not found.", li);
                        }
                        if (openBraces > 0)
                        {
                            List<int> li = new List<int>();
                            while (openBracesStack.Count > 0)
                                li.Add(openBracesStack.Pop());
                            throw new ParserException("corresponding \"}\" not found.", li);
                        }
                        throw new ParserException("Statement not finished", LineCount);
                    }
                    // When TerminateStatement moved cidx back to rescan a header, cidx is again
                    // inside the text and scanning goes on. Otherwise the loop ends.
                    cidx++;
                    if (!(cidx < ScriptText.Length))
                    {
                        break;
                    }
                }
            }
            while (true);
            return Result;
        }// parse script

        //
        // extract args of the command
        //
        public string[] ExtractArguments(string sArgs, out List<int> LineBreakOffsets)
        {
            // The offsets list runs parallel to the result: for each argument it holds the number
            // of newlines seen up to that argument's end.
            LineBreakOffsets = new List<int>();
            List<string> li = new List<string>();
            int brackets = 0;
            int b = 0;
            bool quotes = false;
            string Token = "";
            int Lines = 0;
            // Splits only at commas outside (), [] and double quotes. Commas inside are kept once,
            // through the else branch. Example: "a, f(b,c), \"x,y\"" gives "a", "f(b,c)" and
            // "\"x,y\"".
            for (int i = 0; i < sArgs.Length; i++)
            {
                char c = sArgs[i];
                if (c == '\n')
                {
                    Lines++;
                }
                if (c != ',')
                    Token += c.ToString();
                switch (c)
                {
                    case '(':
                        brackets++;
                        break;
                    case '[':
                        b++;
                        break;
                    case ')':
                        brackets--;
                        break;
                    case ']':
                        b--;
                        break;
                    case '"':
                        quotes = !quotes;
                        break;
                    case ',':
                        if (brackets == 0 && b == 0 && !quotes)
                        {
                            // Only spaces are trimmed, so newlines stay in the argument. Arguments
                            // that are empty after trimming, as in "a,,b", are dropped together
                            // with their offset.
                            Token = Token.TrimStart(new char[] { ' ' });
                            Token = Token.TrimEnd(new char[] { ' ' });
                            if (Token != "")
                            {
                                li.Add(Token);
                                LineBreakOffsets.Add(Lines);
                            }

                            Token = "";
                            // The quote state starts over for each argument after a split.
                            quotes = false;
                        }
                        else Token += c.ToString();
                        break;
                }
            }
            // The last argument has no trailing comma, so it is added after the loop by the same
            // rules.
            Token = Token.TrimStart(new char[] { ' ' });
            Token = Token.TrimEnd(new char[] { ' ' });
            if (Token != "")
            {
                li.Add(Token);
                LineBreakOffsets.Add(Lines);
            }
            return li.ToArray();
        }// extract arguments
        //

        //Note: this new method has to take care of commas which may not be enclosed by brackets!
        private int CheckValid(string Args, int idx)
        {
            // Scans Args up to idx and returns idx only if that position lies outside parentheses
            // and double quotes, otherwise -1. An idx of -1 skips the loop and comes back as -1.
            int brackets = 0;
            bool quotes = false;
            string Token = "";

            for (int i = 0; i <= idx; i++)
            {
                char c = Args[i];
                Token += c.ToString();
                // The check is done before the character at idx is counted, so an opening '(' at
                // idx does not make the position count as nested.
                if (i == idx)
                {
                    //encountered special parameter, return index at correct position
                    if (brackets == 0 && !quotes)
                        return idx;
                    else
                        //encountered escaped parameter, return -1 = invalid
                        return -1;
                }
                switch (c)
                {
                    case '"':
                        quotes = !quotes;
                        break;
                    case '(':
                        if (!quotes)
                            brackets++;
                        break;
                    case ')':
                        if (!quotes)
                            brackets--;
                        break;
                }
            }
            return idx;
        }

        //
        // extract args correctly although there are no comas between arguments:
        // everything before the first sep, collapse or deparse.level parameter is one argument
        //
        private static int IndexOfParam(string Args, string Name)
        {
            // Finds Name only as a whole parameter name followed by '=' but not '=='. Example: in
            // "x, sep = ','" the index of "sep" is returned, while "mysep=1" and "sep == 1" are
            // skipped and the search moves on.
            int i = Args.IndexOf(Name);
            while (i != -1)
            {
                bool startOk = i == 0 || !(char.IsLetterOrDigit(Args[i - 1]) || Args[i - 1] == '.' || Args[i - 1] == '_');
                string rest = Args.Substring(i + Name.Length).TrimStart();
                if (startOk && rest.StartsWith("=") && !rest.StartsWith("==")) return i;
                i = Args.IndexOf(Name, i + 1);
            }
            return -1;
        }

        public string[] ExtractArguments2(string Args, out List<int> LineBreakOffsets)
        {
            // Everything before the first sep, collapse or deparse.level argument becomes a single
            // argument, even without commas between its parts. The rest is split at top-level
            // commas.
            LineBreakOffsets = new List<int>();
            List<string> li = new List<string>();
            string a = Args;
            // sep is matched as a whole parameter name, while collapse and deparse.level use plain
            // IndexOf. CheckValid then rejects matches nested in parentheses or quotes.
            int idxSep = IndexOfParam(Args, "sep");
            idxSep = CheckValid(Args, idxSep);
            int idxCollapse = Args.IndexOf("collapse");
            idxCollapse = CheckValid(Args, idxCollapse);
            int idxDeparse = Args.IndexOf("deparse.level");
            idxDeparse = CheckValid(Args, idxDeparse);
            // The smallest valid index wins, and Int32.MaxValue means none was found. Example: "a
            // b c, sep = \"-\", collapse = NULL" has sep at 7, so it gives "a b c", "sep = \"-\""
            // and "collapse = NULL".
            int idx = Int32.MaxValue;
            if (idxSep != -1)
                idx = idxSep;
            if (idxCollapse < idx)
                if (idxCollapse != -1)
                    idx = idxCollapse;
            if (idxDeparse < idx)
                if (idxDeparse != -1)
                    idx = idxDeparse;
            if (idx != Int32.MaxValue)
            {
                //cut at first special parameter occurence
                //parse first part
                string sTemp = Args.Substring(0, idx);
                //delete ", " before sep
                while (sTemp.EndsWith(" ") || sTemp.EndsWith(","))
                    sTemp = sTemp.TrimEnd(new char[] { ' ', ',' });
                // The leading part always gets offset 0, whatever line breaks it holds.
                li.Add(sTemp);
                LineBreakOffsets.Add(0);
                //switch arguments variable
                a = Args.Substring(idx);

                int brackets = 0;
                int b = 0;
                bool quotes = false;
                string Token = "";
                int Lines = 0;
                // The same splitting as in ExtractArguments, but on the text from the first
                // special parameter onward. Its newline count starts again at zero.
                for (int i = 0; i < a.Length; i++)
                {
                    char c = a[i];
                    if (c == '\n')
                    {
                        Lines++;
                    }
                    if (c != ',')
                        Token += c.ToString();
                    switch (c)
                    {
                        case '(':
                            brackets++;
                            break;
                        case '[':
                            b++;
                            break;
                        case ')':
                            brackets--;
                            break;
                        case ']':
                            b--;
                            break;
                        case '"':
                            quotes = !quotes;
                            break;
                        case ',':
                            if (brackets == 0 && b == 0 && !quotes)
                            {
                                Token = Token.TrimStart(new char[] { ' ' });
                                Token = Token.TrimEnd(new char[] { ' ' });
                                if (Token != "")
                                {
                                    li.Add(Token);
                                    LineBreakOffsets.Add(Lines);
                                }
                                Token = "";
                                quotes = false;
                            }
                            else Token += c.ToString();
                            break;
                    }
                }
                Token = Token.TrimStart(new char[] { ' ' });
                Token = Token.TrimEnd(new char[] { ' ' });
                if (Token != "")
                {
                    li.Add(Token);
                    LineBreakOffsets.Add(Lines);
                }

                return li.ToArray();
            }
            else
            {
                //no special parameters found, no parsing necessary
                while (Args.EndsWith(" ") || Args.EndsWith(","))
                    Args = Args.TrimEnd(new char[] { ' ', ',' });
                // Without any special parameter, the whole text, with trailing spaces and commas
                // removed, is one argument with offset 0.
                li.Add(Args);
                LineBreakOffsets.Add(0);
                return li.ToArray();
            }
        }
        //
        // A statement is complete, if all ( are closed
        //
        public bool IsCompleteStatement(string L)
        {
            // Only the net count of '(' against ')' is checked. Quotes and braces are not
            // considered.
            int openb = 0;
            for (int i = 0; i < L.Length; i++)
            {
                if (L[i] == '(') openb++;
                if (L[i] == ')') openb--;
            }
            return (openb == 0);
        }

        public bool IsCompleteStatement2(string L)
        {
            // openb2 counts parentheses and openb counts braces. Both must come back to zero, with
            // no regard for quotes.
            int openb = 0;
            int openb2 = 0;
            for (int i = 0; i < L.Length; i++)
            {
                if (L[i] == '(') openb2++;
                if (L[i] == ')') openb2--;
                if (L[i] == '{') openb++;
                if (L[i] == '}') openb--;
            }
            return (openb2 == 0 && openb == 0);
        }
        //
        // check if all lines from begin to end  are closed by {}
        // these are special lines, which occurre with
        // control structures and statements only
        //
        private bool LinesIsComplete(string Text)
        {
            // The text counts as complete when parentheses and braces both balance.
            if (IsCompleteStatement2(Text)) return true;
            else
                return false;
        }

        //
        // search the end of a block
        // a block is a {...} part of a statement
        //
        public int SearchBlockEnd(string[] Scr, int Idx)
        {
            // Adds up '{' minus '}' line by line from Idx until the count is no longer positive,
            // and returns the index of the last line read. Example: for "f <- function(){", "x",
            // "}" and Idx 0, it returns 2. A first line without braces returns Idx itself.
            string sLine = "";
            int Open = 0;
            do
            {
                sLine = Scr[Idx];
                for (int i = 0; i < sLine.Length; i++)
                {
                    if (sLine[i] == '{') Open++;
                    if (sLine[i] == '}') Open--;
                }
                Idx++;
            } while (Open > 0);
            return Idx - 1;
        }//search block end

        //
        // call commads reference to check
        //
        private bool FnExists(string fn)
        {
            // Without a command reference every name counts as existing. Otherwise the name must
            // be found by SearchCommand2.
            if (this.RCommandReference == null) return true;
            System.Collections.ArrayList p = new System.Collections.ArrayList();
            RFunctionMan f = this.RCommandReference.SearchCommand2(fn, ref p);
            return f != null;
        }

        public void toolStripButtonShowHideParseTree_Click(object sender, EventArgs e)
        {
        }
        private int ArgumentIsAssignedToVariable(string Arg)
        {
            // Returns the index of the first '=' outside double quotes, parentheses and braces, or
            // -1. idx moves in step with i, so both index the same character.
            int open = 0;
            int curl = 0;
            int idx = 0;
            string ArgB = Arg;
            bool quotes = false;
            for (int i = 0; i < ArgB.Length; i++)
            {
                char ch = ArgB[i];
                if (ch == '"') quotes = !quotes;
                if (ch == '(') open++;
                if (ch == ')') open--;
                if (ch == '{') curl++;
                if (ch == '}') curl--;
                if (ch == '=' && !quotes)
                {
                    if (open == 0 && curl == 0)
                    {
                        // = was found outside of () or { }
                        if (idx + 1 >= Arg.Length) return -1;
                        //comparism "=="
                        char ch2 = Arg[idx + 1];
                        if (ch2 == '=') return -1;
                        if (idx > 0 && "!<>".IndexOf(Arg[idx - 1]) != -1) return -1;
                        return idx;
                    }
                }
                idx++;
            }
            return -1;
        }

        private bool ArgumentIsFormula(string Arg)
        {
            // Any tilde, even inside quotes, marks the argument as a formula.
            return Arg.Contains('~');
        }

        //
        // handle request to edit a function (double clicked in tree view)
        //
        public void FuncionClickedInTree(System.Windows.Forms.TreeNode Node)
        {
            // ok, it's a function
            Text = Node.Text;
            // Only nodes whose text starts with "Function" are handled. Each node's Tag is an
            // object[] whose element 1 holds the node's source text.
            if (!Node.Text.StartsWith("Function")) return;
            CurrentFnNode = Node;
            // check if any of the arguments is a function itself
            string sCommandName = Node.Text;
            // Removes the "Function: " prefix, 10 characters, which leaves the command name.
            sCommandName = sCommandName.Substring("Function".Length + 2);			//cut "Function: "
            string sArgs = "";
            int NumArgs = 0;

            if (Node.Text.StartsWith("Function"))
            {
                // Rebuilds the call as name(arg1, arg2, ...) from the node's and children's Tag
                // texts. With spaces removed, it is the key used to look up stored data below.
                object[] ot = (object[])Node.Tag;
                string Text = "";
                Text += (string)ot[1] + "(";
                for (int i = 0; i < Node.Nodes.Count; i++)
                {
                    if (i != 0) Text += ", ";
                    TreeNode Child = Node.Nodes[i];
                    object[] arr = (object[])Child.Tag;
                    Text += (string)arr[1];
                }
                Text += ")";
                sArgs += Text;
            }
            else
            {
                object[] arr = (object[])Node.Tag;
                sArgs += (string)arr[1];
            }
            //
            // check data
            // it may occurre, that the function what we see here
            // is used to declare a variable and to set it at the
            // same time. We then could have saved the variable
            // into the hashtable. so we can substitute the
            // variable code by the variable
            //
            string Data = "";
            // A missing key gives null, so Data stays empty.
            object o = RWizardMainForm.DataHashtable[sArgs.Replace(" ", "")];
            if (o != null) Data = o.ToString().Trim();

            // Functions registered in AppFunctions bring their own preset argument values and
            // setup commands.
            object oApp = RWizardMainForm.AppFunctions[sCommandName];
            RWizardApplicationsFunction causeObj = null;
            System.Collections.Hashtable ArgsToSet = new System.Collections.Hashtable();
            // r wizard applications
            if (oApp != null)
            {
                // build arguments
                causeObj = ((RWizardApplicationsFunction)oApp);
                foreach (KeyValuePair<string, string> cup in causeObj.ArgumentsToSet)
                {
                    ArgsToSet[cup.Key] = cup.Value;
                }
                // execute commands
                foreach (string cmd in causeObj.ExecuteCommandOnce)
                {
                    // Each setup command runs only once: after it runs through the engine behind
                    // the wait indicator, it is added to AlreadyExecuted.
                    if (RWizardMainForm.AlreadyExecuted.Contains(cmd))
                    {
                        // do nothing
                    }
                    else
                    {
                        // execute
                        MainForm.ShowWait();

                        Engine.EvaluateIntern(cmd);

                        MainForm.HideWait();
                        RWizardMainForm.AlreadyExecuted.Add(cmd);
                    }
                }
            }
            // get the function from reference & check arguments, attention: names may
            // be emtpy!

            ArrayList ar = new ArrayList();
            // A command the reference does not know still gets an editor, through a placeholder
            // with one variant named after the command and no known arguments.
            RFunctionMan PM = RCommandReference.SearchCommand2(sCommandName, ref ar);
            if (PM == null)
            {
                // unknown function, we may not know if that is not implemented yet
                // or if it's a typo
                PM = new RFunctionMan("", "", new RPackage());
                PM.NameSection = sCommandName;
                RFunctionVariant RFV = new RFunctionVariant();
                RFV.Name = sCommandName;
                RFV.Arguments = new List<RFunctionArg>();
                PM.FunctionVariants[0] = RFV;
            }
            // the arguments might be a list of comma separated values
            // this must be set before we fill the arguments hashtable
            // because that checks for possibly missing values of
            // required arguments
            foreach (RFunctionVariant RFV in PM.FunctionVariants)
            {
                foreach (RFunctionArg arg in RFV.Arguments)
                {
                    arg.CurrentValue = arg.DefaultValue;
                }
            }

            List<string> fix_args = new List<string>();
            List<string> movable_args = new List<string>();
            List<string> afterlinebreak = new List<string>();
            List<string> inLineBreak = new List<string>();
            //
            // get the arguments
            //
            for (int i = 0; i < Node.Nodes.Count; i++)
            {
                TreeNode Child = Node.Nodes[i];
                object[] arr = (object[])Child.Tag;
                string Arg = (string)arr[1];
                Arg = Arg.Trim(new char[] { ' ' });
                // An argument that starts after a line break gets its name, or its whole text if
                // it has no name, recorded in inLineBreak. Example: "\n  sep = \",\"" records
                // "sep".
                if (Arg.StartsWith("\n"))
                {
                    Arg = Arg.TrimStart(new char[] { '\n', '\r' });
                    String toBeDeleted = Arg;
                    if (ArgumentIsAssignedToVariable(Arg) != -1)
                    {
                        toBeDeleted = toBeDeleted.Substring(0, toBeDeleted.IndexOf('='));
                    }
                    inLineBreak.Add(toBeDeleted.Trim());
                }

                // In the same way, an argument followed by a line break is recorded in
                // afterlinebreak, so the editor can keep the call's layout.
                if (Arg.EndsWith("\n"))
                {
                    Arg = Arg.TrimEnd(new char[] { '\n', '\r' });
                    String toBeDeleted = Arg;
                    if (ArgumentIsAssignedToVariable(Arg) != -1)
                    {
                        toBeDeleted = toBeDeleted.Substring(0, toBeDeleted.IndexOf('='));
                    }
                    afterlinebreak.Add(toBeDeleted.Trim());
                }

                fix_args.Add(Arg);
                // check for variable assignment: a = b
                int idx = ArgumentIsAssignedToVariable(Arg);
                if (idx != -1)
                {
                    // The name is taken before the '=' and the value after it, both trimmed. A
                    // value found in the call replaces a preset value from the application
                    // function.
                    string VarName = Arg.Substring(0, idx);
                    VarName = VarName.TrimEnd(new char[] { ' ' });
                    VarName = VarName.TrimStart(new char[] { ' ' });
                    string Value = Arg.Substring(idx + 1).Trim();
                    ArgsToSet[VarName] = Value;
                }
                else
                {
                    // movable argument
                    movable_args.Add(Arg.Trim());
                }
            }// for each arg child node
             //
             // check, if we are inside a loop
             // if we have a "new" function with comma seperated values like rbind
             // the function's name is displayed in the tree as "Function: with Commaseparated Values"
             //
            bool inside_loop = false;
            // The call counts as inside a loop when its grandparent node is a "Function: with ..."
            // node, which is how comma-separated value functions are shown.
            TreeNode pNode = Node.Parent;
            if (pNode != null)
            {
                if (pNode.Parent != null)
                {
                    string At = pNode.Parent.Text.ToString();
                    if (At.StartsWith("Function: with"))
                    {
                        inside_loop = true;
                    }
                }
            }


            // create the editor
            RWFunctionEditor Editor = null;
            // Application functions also pass their required arguments and their own object. Their
            // editor opens maximized and shows data only when the function has data.
            if (oApp == null) Editor = new RWFunctionEditor
                    (PM, movable_args, ArgsToSet, sCommandName, RCommandReference, new List<string>(), null, Data, false, fix_args, inLineBreak, afterlinebreak, rDataUC, inside_loop);
            else
            {
                Editor = new RWFunctionEditor
                    (PM, movable_args, ArgsToSet, sCommandName, RCommandReference, causeObj.RequiredArguments, causeObj, Data, false, fix_args, inLineBreak, afterlinebreak, rDataUC, inside_loop);
                if (causeObj.HasData) Editor.ShowData = true; else
                {
                    Editor.ShowData = false;
                }
                Editor.WindowState = FormWindowState.Maximized;
            }
            Editor.RWizard = this.Engine;
            Editor.CommandCreated += new CommandCreatedEventHandler(funcEditor_CommandCreated2);
            Editor.HelpRequested += new HelpRequestedEventHandler(funcEditor_HelpRequested);
            Editor.ManualUpdatRequest += new ManualUpdatRequestEventHandler(funcEditor_ManualUpdatRequest);
            // The dialog is modal. The handlers hooked before it opens handle created commands,
            // help requests and package reloads, and the editor is disposed after it closes.
            Editor.ShowDialog();
            Editor.Dispose();
            ResetSelections();
        }

        void funcEditor_ManualUpdatRequest(object sender, object o)
        {
            // On a manual update request the editor asks for, the command reference reloads its
            // packages.
            this.RCommandReference.ReloadPackages();
        }
    }
}
