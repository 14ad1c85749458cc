using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RWizard
{
    /// <summary>
    /// Kind of an R manual page: a function page, or a page documenting data, a package, a class ...
    /// </summary>
    [Serializable]
    public enum RfuncDocType
    {
        function,
        data,
        package,
        other
    }

    /// <summary>
    /// One argument of one usage form of an R function: name, default value (as written in the usage,
    /// "" when it has none) and the description of the \arguments section (Rd markup kept).
    /// </summary>
    [Serializable]
    public class RFunctionArg
    {
        public string Name = "";
        public string DefaultValue = "";
        public string CurrentValue = "";
        public string Description = "";
        [NonSerialized]
        public object Tag = null;

        /// <summary>Descriptions given by manual extensions, by extension name.</summary>
        public Hashtable Descriptions = new Hashtable();

        public RFunctionArg() { }

        public RFunctionArg(string Name, string DefaultValue, string Description)
        {
            this.Name = Name;
            this.DefaultValue = DefaultValue;
            this.CurrentValue = DefaultValue;
            this.Description = Description;
        }

        /// <summary>
        /// The description of the argument for a manual extension; the manual's own description for
        /// "_default" or an extension that gives none.
        /// </summary>
        public string GetDescription(string ManualExtension)
        {
            if (ManualExtension != null && ManualExtension != "_default" && Descriptions[ManualExtension] != null)
                return (string)Descriptions[ManualExtension];
            return Description;
        }

        public void SetDescription(string ManualExtension, string Description)
        {
            if (ManualExtension == null || ManualExtension == "_default")
                this.Description = Description;
            else
                Descriptions[ManualExtension] = Description;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// One usage form of a function (one call of the \usage section), e.g. "lm" or "\S3method{print}{lm}".
    /// </summary>
    [Serializable]
    public class RFunctionVariant
    {
        public string Name { get; set; } = "";
        public List<RFunctionArg> Arguments { get; set; } = new List<RFunctionArg>();
        public bool IsDefault = false;
        /// <summary>Arguments borrowed from other functions (manual extensions).</summary>
        public List<RFunctionArg> IncludedArgs = new List<RFunctionArg>();
        public List<string> UnknownArguments = new List<string>();
        /// <summary>The usage has no parentheses (e.g. "pi"): the call is the bare name.</summary>
        public bool UseWithoutParentesis = false;

        private List<RFunctionArg> _AllArgsSorted = null;
        /// <summary>The arguments in the order the editor shows them (the usage order until the editor sets it).</summary>
        public List<RFunctionArg> AllArgsSorted
        {
            get { return _AllArgsSorted ?? Arguments; }
            set { _AllArgsSorted = value; }
        }

        public RFunctionVariant() { }

        /// <summary>The arguments of the usage followed by the included ones that the usage does not have.</summary>
        public IEnumerable<RFunctionArg> GetRegularAndIncludedArguments()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (RFunctionArg a in Arguments)
            {
                names.Add(a.Name);
                yield return a;
            }
            foreach (RFunctionArg a in IncludedArgs)
            {
                if (names.Contains(a.Name)) continue;
                names.Add(a.Name);
                yield return a;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// An R manual page read from an .Rd file: its sections (Rd markup kept, LatexToRtf shows them) and
    /// one RFunctionVariant per call of the \usage section, whose arguments carry the descriptions of
    /// the \arguments section.
    /// </summary>
    [Serializable]
    public class RFunctionMan
    {
        public string NameSection { get; set; } = "";
        public RPackage Package = null;
        public List<RFunctionVariant> FunctionVariants = new List<RFunctionVariant>();
        public RfuncDocType Doctype = RfuncDocType.function;
        public string FileName = "";

        public string DescriptionSection = "";
        public string UsageSection = "";
        public string ValueSection = "";
        public string DetailsSection = "";
        public string ExamplesSection = "";
        public string RefSection = "";
        public string AuthorSection = "";
        public string AliasSection = "";
        public string TitleSection = "";
        public string KeywordSection = "";
        public string SeealsoSection = "";
        public List<string> NoteSections = new List<string>();

        /// <summary>
        /// A page with one (empty) usage form, so that callers can put their own variant at index 0.
        /// </summary>
        public RFunctionMan(string Name, string Title, RPackage Package)
        {
            NameSection = Name;
            TitleSection = Title;
            this.Package = Package;
            RFunctionVariant v = new RFunctionVariant();
            v.Name = Name;
            v.IsDefault = true;
            FunctionVariants.Add(v);
        }

        public override string ToString()
        {
            return NameSection;
        }

        #region variant names

        static Regex MethodRegex = new Regex(@"^\\(S3method|method|S4method|replace)\s*\{([^}]*)\}\s*(\{([^}]*)\})?");

        /// <summary>
        /// The function name that a script calls for a usage form: "\S3method{print}{lm}" gives "print".
        /// </summary>
        public static string ExtractFuncionVariantName(string VariantName)
        {
            if (VariantName == null) return "";
            string s = VariantName.Trim();
            Match m = MethodRegex.Match(s);
            if (m.Success) return m.Groups[2].Value.Trim();
            return s.Trim('`');
        }

        /// <summary>
        /// The help topic of a usage form: "\S3method{print}{lm}" gives "print.lm"
        /// ("print" for the default method and for S4 methods).
        /// </summary>
        public static string ExtractFuncionVariantName2(string VariantName)
        {
            if (VariantName == null) return "";
            string s = VariantName.Trim();
            Match m = MethodRegex.Match(s);
            if (m.Success)
            {
                string gen = m.Groups[2].Value.Trim();
                string cls = m.Groups[4].Value.Trim();
                if (m.Groups[1].Value == "S4method" || cls == "") return gen;
                return gen + "." + cls;
            }
            return s.Trim('`');
        }

        /// <summary>
        /// The name to write in a call: a method is called through its generic, "\S3method{print}{lm}" gives "print".
        /// </summary>
        public static string ExtractFuncionVariantName3(string VariantName)
        {
            if (VariantName == null) return "";
            string s = VariantName.Trim();
            Match m = MethodRegex.Match(s);
            if (m.Success)
            {
                string gen = m.Groups[2].Value.Trim();
                if (Regex.IsMatch(gen, @"^[A-Za-z.][A-Za-z0-9._]*$")) return gen;
                return "`" + gen.Trim('`') + "`";
            }
            return s;
        }

        /// <summary>
        /// The topic of a link of a help text: "\link[pkg]{fn}", "pkg:fn" or "fn()" give "fn".
        /// </summary>
        public static string ExtractFuncionVariantNameLinks(string Link)
        {
            if (Link == null) return "";
            string s = Link.Trim();
            Match m = Regex.Match(s, @"\\link(S4class)?(\[[^\]]*\])?\{([^}]*)\}");
            if (m.Success) s = m.Groups[3].Value;
            if (s.Contains(":")) s = s.Substring(s.LastIndexOf(':') + 1);
            if (s.EndsWith("()")) s = s.Substring(0, s.Length - 2);
            return s.Trim().Trim('`', '"', '\'');
        }

        #endregion

        #region Rd parser

        /// <summary>
        /// Reads one .Rd file into a manual page of the package.
        /// </summary>
        public static RFunctionMan ReadFromTextFile(string FileName, RPackage Package)
        {
            string text = File.ReadAllText(FileName);
            RFunctionMan man = Parse(text, Package);
            man.FileName = FileName;
            return man;
        }

        /// <summary>
        /// Parses the text of an .Rd file.
        /// </summary>
        public static RFunctionMan Parse(string RdText, RPackage Package)
        {
            RFunctionMan man = new RFunctionMan("", "", Package);
            man.FunctionVariants.Clear();

            string text = RemoveComments(RdText.Replace("\r\n", "\n").Replace('\r', '\n'));
            List<string> aliases = new List<string>();
            List<string> keywords = new List<string>();
            string arguments = "";
            string docType = "";
            string format = "";

            int pos = 0;
            while (pos < text.Length)
            {
                int bs = text.IndexOf('\\', pos);
                if (bs < 0) break;
                int p = bs + 1;
                while (p < text.Length && (char.IsLetterOrDigit(text[p]))) p++;
                string cmd = text.Substring(bs + 1, p - bs - 1);
                if (cmd == "")
                {
                    pos = p + 1;
                    continue;
                }
                bool rlike = cmd == "usage" || cmd == "examples";
                List<string> args = new List<string>();
                int q = p;
                while (true)
                {
                    int r = q;
                    while (r < text.Length && char.IsWhiteSpace(text[r]) && args.Count > 0 && cmd == "section") r++;
                    if (r < text.Length && text[r] == '{')
                    {
                        int end = FindClosingBrace(text, r, rlike);
                        args.Add(text.Substring(r + 1, end - r - 1));
                        q = end + 1;
                    }
                    else break;
                }
                pos = q;
                string a0 = args.Count > 0 ? args[0] : "";
                switch (cmd)
                {
                    case "name": man.NameSection = a0.Trim(); break;
                    case "alias": aliases.Add(a0.Trim()); break;
                    case "title": man.TitleSection = CleanText(a0); break;
                    case "description": man.DescriptionSection = CleanText(a0); break;
                    case "usage": man.UsageSection = TrimLines(a0); break;
                    case "arguments": arguments = a0; break;
                    case "value": man.ValueSection = CleanText(a0); break;
                    case "details": man.DetailsSection = CleanText(a0); break;
                    case "examples": man.ExamplesSection = TrimLines(a0); break;
                    case "references": man.RefSection = CleanText(a0); break;
                    case "author": man.AuthorSection = CleanText(a0); break;
                    case "keyword": keywords.Add(a0.Trim()); break;
                    case "seealso": man.SeealsoSection = CleanText(a0); break;
                    case "note": man.NoteSections.Add(CleanText(a0)); break;
                    case "docType": docType = a0.Trim(); break;
                    case "format": format = CleanText(a0); break;
                    case "section":
                        if (args.Count > 1)
                        {
                            if (man.DetailsSection != "") man.DetailsSection += "\n\n";
                            man.DetailsSection += CleanText(args[0]) + ":\n" + CleanText(args[1]);
                        }
                        break;
                }
            }

            man.AliasSection = string.Join(", ", aliases.ToArray());
            man.KeywordSection = string.Join(", ", keywords.ToArray());
            if (format != "")
            {
                if (man.DetailsSection != "") man.DetailsSection += "\n\n";
                man.DetailsSection += "Format:\n" + format;
            }

            // R's installed Rd database keeps a data set's \docType{data} only as \keyword{datasets}
            if (docType == "" && keywords.Contains("datasets")) docType = "data";
            if (docType == "data") man.Doctype = RfuncDocType.data;
            else if (docType == "package") man.Doctype = RfuncDocType.package;
            else if (docType == "" || docType == "methods" || docType == "function") man.Doctype = RfuncDocType.function;
            else man.Doctype = RfuncDocType.other;

            Dictionary<string, string> descriptions = ParseArguments(arguments);
            if (man.Doctype == RfuncDocType.function)
                man.FunctionVariants = ParseUsage(man.UsageSection, descriptions);

            // the default form is the one named as the page (or an alias of it), else the first one
            RFunctionVariant def = null;
            foreach (RFunctionVariant v in man.FunctionVariants)
            {
                if (ExtractFuncionVariantName(v.Name) == man.NameSection) { def = v; break; }
            }
            if (def == null)
                foreach (RFunctionVariant v in man.FunctionVariants)
                {
                    if (aliases.Contains(ExtractFuncionVariantName2(v.Name))) { def = v; break; }
                }
            if (def == null && man.FunctionVariants.Count > 0) def = man.FunctionVariants[0];
            if (def != null) def.IsDefault = true;

            return man;
        }

        /// <summary>Drops the Rd comments (from an unescaped % to the end of the line).</summary>
        static string RemoveComments(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string line in text.Split('\n'))
            {
                int cut = -1;
                for (int i = 0; i < line.Length; i++)
                {
                    if (line[i] == '\\') { i++; continue; }
                    if (line[i] == '%') { cut = i; break; }
                }
                if (cut == 0 && line.Trim().StartsWith("%")) continue;
                sb.Append(cut < 0 ? line : line.Substring(0, cut)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Position of the brace closing the one at Open. Escaped braces do not count; in R-like
        /// sections braces inside quoted strings and R comments do not count either.
        /// </summary>
        static int FindClosingBrace(string text, int Open, bool RLike)
        {
            int depth = 0;
            char quote = '\0';
            for (int i = Open; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\') { i++; continue; }
                if (quote != '\0')
                {
                    if (c == quote || c == '\n') quote = '\0';
                    continue;
                }
                if (RLike && (c == '"' || c == '\'')) { quote = c; continue; }
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return text.Length;
        }

        /// <summary>Text sections: the lines of a paragraph are joined, paragraphs are kept.</summary>
        static string CleanText(string s)
        {
            string[] paragraphs = Regex.Split(s.Trim(), @"\n\s*\n");
            List<string> res = new List<string>();
            foreach (string p in paragraphs)
            {
                string t = Regex.Replace(p, @"\s+", " ").Trim();
                if (t != "") res.Add(t);
            }
            return string.Join("\n", res.ToArray());
        }

        /// <summary>R-like sections: the code lines are kept, blank lines at both ends dropped.</summary>
        static string TrimLines(string s)
        {
            return s.Trim('\n', ' ', '\t').Replace("\\%", "%");
        }

        /// <summary>The \item{names}{description} entries of the \arguments section, by argument name.</summary>
        static Dictionary<string, string> ParseArguments(string arguments)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            int pos = 0;
            while (true)
            {
                int it = arguments.IndexOf("\\item", pos);
                if (it < 0) break;
                int p = it + 5;
                while (p < arguments.Length && char.IsWhiteSpace(arguments[p])) p++;
                if (p >= arguments.Length || arguments[p] != '{') { pos = p; continue; }
                int e1 = FindClosingBrace(arguments, p, false);
                string names = arguments.Substring(p + 1, Math.Max(0, e1 - p - 1));
                int p2 = e1 + 1;
                while (p2 < arguments.Length && char.IsWhiteSpace(arguments[p2])) p2++;
                string desc = "";
                if (p2 < arguments.Length && arguments[p2] == '{')
                {
                    int e2 = FindClosingBrace(arguments, p2, false);
                    desc = CleanText(arguments.Substring(p2 + 1, Math.Max(0, e2 - p2 - 1)));
                    pos = e2 + 1;
                }
                else pos = p2;
                foreach (string n in names.Split(','))
                {
                    string name = NormalizeArgName(Regex.Replace(n, @"\\code\{([^}]*)\}", "$1"));
                    if (name != "" && !res.ContainsKey(name)) res[name] = desc;
                }
            }
            return res;
        }

        static string NormalizeArgName(string n)
        {
            n = n.Trim();
            if (n == "..." || n == "\\dots" || n == "\\dots{}" || n == "\\ldots") return "\\dots";
            return n;
        }

        /// <summary>One RFunctionVariant per call of the \usage section.</summary>
        static List<RFunctionVariant> ParseUsage(string usage, Dictionary<string, string> descriptions)
        {
            List<RFunctionVariant> res = new List<RFunctionVariant>();
            // R comments ("## S3 method for class 'lm'") and \dontrun markers go
            StringBuilder sb = new StringBuilder();
            foreach (string line in usage.Split('\n'))
            {
                string l = StripRComment(line);
                sb.Append(l).Append('\n');
            }
            string u = sb.ToString();
            int pos = 0;
            while (pos < u.Length)
            {
                while (pos < u.Length && char.IsWhiteSpace(u[pos])) pos++;
                if (pos >= u.Length) break;
                // head: up to "(" or the end of the line; \method{a}{b} groups belong to it
                int p = pos;
                StringBuilder head = new StringBuilder();
                while (p < u.Length && u[p] != '(' && u[p] != '\n')
                {
                    if (u[p] == '{')
                    {
                        int e = FindClosingBrace(u, p, false);
                        head.Append(u, p, Math.Min(u.Length, e + 1) - p);
                        p = e + 1;
                        continue;
                    }
                    head.Append(u[p]);
                    p++;
                }
                string name = head.ToString().Trim();
                if (p < u.Length && u[p] == '(')
                {
                    int close = FindClosingParen(u, p);
                    string argText = u.Substring(p + 1, Math.Max(0, close - p - 1));
                    pos = close + 1;
                    // what follows the call on its line (e.g. "<- value") is not part of the form
                    while (pos < u.Length && u[pos] != '\n') pos++;
                    if (!IsFunctionName(name)) continue;
                    RFunctionVariant v = new RFunctionVariant();
                    v.Name = name;
                    foreach (string a in SplitTopLevel(argText))
                    {
                        string at = a.Trim();
                        if (at == "") continue;
                        int eq = FindAssignment(at);
                        string an = NormalizeArgName(eq < 0 ? at : at.Substring(0, eq));
                        string dv = eq < 0 ? "" : Regex.Replace(at.Substring(eq + 1), @"\s+", " ").Trim();
                        dv = dv.Replace("\\dots", "...").Replace("\\\\", "\\");
                        string desc = "";
                        if (descriptions.ContainsKey(an)) desc = descriptions[an];
                        v.Arguments.Add(new RFunctionArg(an, dv, desc));
                    }
                    res.Add(v);
                }
                else
                {
                    pos = p;
                    if (Regex.IsMatch(name, @"^[A-Za-z.][A-Za-z0-9._]*$"))
                    {
                        RFunctionVariant v = new RFunctionVariant();
                        v.Name = name;
                        v.UseWithoutParentesis = true;
                        res.Add(v);
                    }
                }
            }
            return res;
        }

        static bool IsFunctionName(string name)
        {
            if (name == "") return false;
            if (MethodRegex.IsMatch(name)) return true;
            if (name.StartsWith("`") && name.EndsWith("`")) return true;
            return Regex.IsMatch(name, @"^[A-Za-z.][A-Za-z0-9._]*(::[A-Za-z.][A-Za-z0-9._]*)?$");
        }

        static string StripRComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\') { i++; continue; }
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') { quote = c; continue; }
                if (c == '#') return line.Substring(0, i);
            }
            return line;
        }

        static int FindClosingParen(string s, int open)
        {
            int depth = 0;
            char quote = '\0';
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\') { i++; continue; }
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') { quote = c; continue; }
                if (c == '(') depth++;
                else if (c == ')') { depth--; if (depth == 0) return i; }
            }
            return s.Length;
        }

        /// <summary>Splits at the commas that are outside brackets and strings.</summary>
        static List<string> SplitTopLevel(string s)
        {
            List<string> res = new List<string>();
            int depth = 0;
            char quote = '\0';
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\') { i++; continue; }
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') { quote = c; continue; }
                if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}') depth--;
                else if (c == ',' && depth == 0)
                {
                    res.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            res.Add(s.Substring(start));
            return res;
        }

        /// <summary>Position of the "=" that gives an argument its default ("==", "<=" ... are no such sign).</summary>
        static int FindAssignment(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\'' || c == '(' || c == '[' || c == '{') return -1;
                if (c != '=') continue;
                if (i + 1 < s.Length && s[i + 1] == '=') return -1;
                if (i > 0 && "<>!=".IndexOf(s[i - 1]) >= 0) return -1;
                return i;
            }
            return -1;
        }

        #endregion
    }
}
