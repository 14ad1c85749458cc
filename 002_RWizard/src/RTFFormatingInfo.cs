using System.Collections.Generic;
using System.Text;

namespace RWizard
{
    /// <summary>
    /// One markup span of an Rd text: Type is "code", "emph" or "link". For code and emph the span is
    /// Text[StartPosition, StartPosition + Length). A link's text is not in Text: it belongs at
    /// StartPosition (callers insert LinkText there, adding up what they inserted before).
    /// </summary>
    public class LatexElement
    {
        public string Type = "";
        public int StartPosition = 0;
        public int Length = 0;
        public string LinkText = "";
    }

    /// <summary>
    /// Strips Rd/LaTeX-like markup (\code{}, \emph{}, \link{} ...) from a help text and records where the
    /// code, emphasised and linked parts are (Helper.LatexToRtf turns them into RTF).
    /// </summary>
    public class RTFFormatingInfo
    {
        public string Text = "";
        public List<LatexElement> LatexCodes = new List<LatexElement>();

        private string Source;
        private int Pos;

        public RTFFormatingInfo(string latex)
        {
            Source = latex ?? "";
            Pos = 0;
            StringBuilder sb = new StringBuilder();
            Parse(sb, false);
            Text = sb.ToString();
        }

        // Reads up to the end of the text or, inside a group, up to its closing brace.
        private void Parse(StringBuilder sb, bool inGroup)
        {
            while (Pos < Source.Length)
            {
                char c = Source[Pos];
                if (c == '}' && inGroup) { Pos++; return; }
                if (c == '{') { Pos++; Parse(sb, true); continue; }
                if (c != '\\') { sb.Append(c); Pos++; continue; }
                Pos++;
                if (Pos >= Source.Length) { sb.Append('\\'); return; }
                char d = Source[Pos];
                if (!char.IsLetter(d)) { sb.Append(d); Pos++; continue; } // \% \{ \} \\ ...
                int start = Pos;
                while (Pos < Source.Length && (char.IsLetterOrDigit(Source[Pos]))) Pos++;
                string cmd = Source.Substring(start, Pos - start);
                Command(cmd, sb);
            }
        }

        private string Group()
        {
            StringBuilder inner = new StringBuilder();
            if (Pos < Source.Length && Source[Pos] == '{')
            {
                Pos++;
                Parse(inner, true);
            }
            return inner.ToString();
        }

        private void Command(string cmd, StringBuilder sb)
        {
            switch (cmd)
            {
                case "code":
                case "emph":
                case "strong":
                case "bold":
                    {
                        int start = sb.Length;
                        bool hasGroup = Pos < Source.Length && Source[Pos] == '{';
                        if (hasGroup) { Pos++; Parse(sb, true); }
                        LatexElement e = new LatexElement();
                        e.Type = cmd == "code" ? "code" : "emph";
                        e.StartPosition = start;
                        e.Length = sb.Length - start;
                        LatexCodes.Add(e);
                        break;
                    }
                case "link":
                case "linkS4class":
                    {
                        if (Pos < Source.Length && Source[Pos] == '[')
                        {
                            int close = Source.IndexOf(']', Pos);
                            Pos = close < 0 ? Source.Length : close + 1;
                        }
                        LatexElement e = new LatexElement();
                        e.Type = "link";
                        e.StartPosition = sb.Length;
                        e.LinkText = Group();
                        e.Length = e.LinkText.Length;
                        LatexCodes.Add(e);
                        break;
                    }
                case "href":
                    Group();
                    sb.Append(Group());
                    break;
                case "sQuote":
                    sb.Append('\'').Append(Group()).Append('\''); // plain quotes: Mono's RTF shows curly ones as numbers
                    break;
                case "dQuote":
                    sb.Append('"').Append(Group()).Append('"');
                    break;
                case "R":
                    sb.Append("R");
                    Group();
                    break;
                case "dots":
                case "ldots":
                    sb.Append("...");
                    Group();
                    break;
                case "item":
                    sb.Append("- ");
                    break;
                case "cr":
                    sb.Append('\n');
                    break;
                case "tab":
                    sb.Append('\t');
                    break;
                default:
                    // \var{}, \pkg{}, \file{}, \samp{}, \url{}, \email{}, \itemize{} ...: keep the content
                    if (Pos < Source.Length && Source[Pos] == '{')
                    {
                        Pos++;
                        Parse(sb, true);
                    }
                    break;
            }
        }
    }
}
