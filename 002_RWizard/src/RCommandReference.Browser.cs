/*
 * Builds the browser's controls once, on first need, then fills the two package lists either from
 * the binary cache or by reading the Rd folders, and in both cases rebuilds FunctionIndex from
 * what the lists hold. The list boxes are the only store of loaded packages: BuildIndex and
 * SaveCache read their items back, so the lists must be filled before either runs. SearchCommand2
 * and Search look only in FunctionIndex, whose lists put pages of the packages R attaches at start
 * first. Selecting a package or a search result fills the function list; selecting a function
 * shows its header; a double click writes its call into the script and hands over to the function
 * wizard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// The command browser of RCommandReference: the R packages (base and recommended packages from
    /// ProgramProperties.RCoreManFolder, extension packages from RExtensionPackagesFolder, each a
    /// folder holding man/*.Rd), their manual pages, and a search by function name. When the base
    /// folder is empty, the Rd files of R's own installed packages are written there first
    /// (tools::Rd_db). The parsed manuals are cached in AppDataPath/RManuals.sav (deleted to force a
    /// reload). A double click on a function puts its call into the current script and opens the
    /// function wizard on it.
    /// </summary>
    public partial class RCommandReference
    {
        public ListBox listBoxRCorePackages = new ListBox();
        public ListBox listBoxExtensionPackages = new ListBox();
        private ListBox listBoxFunctions = new ListBox();
        private TextBox textBoxSearch = new TextBox();
        private Button buttonSearch = new Button();
        private TabControl tabControlPackages = new TabControl();
        private RichTextBox richTextBoxInfo = new RichTextBox();
        private SplitContainer splitContainerBrowser = new SplitContainer();
        /// <summary>
        /// Guards LayoutBrowser so controls are added and handlers wired only once, whichever of
        /// OnCreateControl or the load methods runs first.
        /// </summary>
        private bool BrowserLaidOut = false;

        /// <summary>Manual pages by function name (page name, usage names and aliases).</summary>
        private Dictionary<string, List<RFunctionMan>> FunctionIndex = new Dictionary<string, List<RFunctionMan>>();

        /// <summary>Packages attached when R starts: their functions win a name clash.</summary>
        static readonly string[] DefaultPackages = { "base", "stats", "graphics", "grDevices", "utils", "datasets", "methods" };

        /// <summary>
        /// Computed on each access, so the path follows the current ProgramProperties.AppDataPath.
        /// </summary>
        static string ManualsCacheFile
        {
            get { return Path.Combine(ProgramProperties.AppDataPath, "RManuals.sav"); }
        }

        private void LayoutBrowser()
        {
            if (BrowserLaidOut) return;
            BrowserLaidOut = true;
            SuspendLayout();
            Panel searchPanel = new Panel { Dock = DockStyle.Top, Height = 28 };
            buttonSearch.Text = "Search";
            buttonSearch.Dock = DockStyle.Right;
            buttonSearch.Width = 60;
            buttonSearch.Click += new EventHandler(buttonSearch_Click);
            textBoxSearch.Dock = DockStyle.Fill;
            textBoxSearch.Name = "textBoxSearch";
            textBoxSearch.KeyDown += new KeyEventHandler(textBoxSearch_KeyDown);
            // The filling text box is added before the right-docked button, so the button docks
            // first and the text box takes the remaining width.
            searchPanel.Controls.Add(textBoxSearch);
            searchPanel.Controls.Add(buttonSearch);

            TabPage tpBase = new TabPage("Base packages");
            TabPage tpExt = new TabPage("Extension packages");
            listBoxRCorePackages.Dock = DockStyle.Fill;
            listBoxRCorePackages.Name = "listBoxRCorePackages";
            listBoxExtensionPackages.Dock = DockStyle.Fill;
            listBoxExtensionPackages.Name = "listBoxExtensionPackages";
            listBoxRCorePackages.SelectedIndexChanged += new EventHandler(listBoxPackages_SelectedIndexChanged);
            listBoxExtensionPackages.SelectedIndexChanged += new EventHandler(listBoxPackages_SelectedIndexChanged);
            tpBase.Controls.Add(listBoxRCorePackages);
            tpExt.Controls.Add(listBoxExtensionPackages);
            tabControlPackages.TabPages.Add(tpBase);
            tabControlPackages.TabPages.Add(tpExt);
            tabControlPackages.Dock = DockStyle.Fill;

            listBoxFunctions.Dock = DockStyle.Fill;
            listBoxFunctions.Name = "listBoxFunctions";
            listBoxFunctions.SelectedIndexChanged += new EventHandler(listBoxFunctions_SelectedIndexChanged);
            listBoxFunctions.DoubleClick += new EventHandler(listBoxFunctions_DoubleClick);
            richTextBoxInfo.Dock = DockStyle.Bottom;
            richTextBoxInfo.Height = 110;
            richTextBoxInfo.ReadOnly = true;
            richTextBoxInfo.BackColor = Color.White;

            splitContainerBrowser.Dock = DockStyle.Fill;
            splitContainerBrowser.Orientation = Orientation.Horizontal;
            splitContainerBrowser.Panel1.Controls.Add(tabControlPackages);
            splitContainerBrowser.Panel2.Controls.Add(listBoxFunctions);
            // The list is added before the bottom-docked info box, so the info box keeps its 110
            // pixels and the list fills the rest of the lower panel.
            splitContainerBrowser.Panel2.Controls.Add(richTextBoxInfo);

            // The filling split container is added before the top-docked search panel, so the
            // panel docks first and the container fills the area below it.
            Controls.Add(splitContainerBrowser);
            Controls.Add(searchPanel);
            ResumeLayout(true);
        }

        protected override void OnCreateControl()
        {
            LayoutBrowser();
            base.OnCreateControl();
        }

        #region loading

        /// <summary>
        /// Loads the package manuals (from the cache when there is one) and lists the packages.
        /// </summary>
        public void LoadPackageManuals()
        {
            // Laid out here as well because loading can happen before the control is created.
            LayoutBrowser();
            listBoxRCorePackages.Items.Clear();
            listBoxExtensionPackages.Items.Clear();

            // A usable cache fills both lists and the index without running R or parsing any Rd
            // file; in that case no new cache is written.
            if (LoadFromCache()) return;

            // The export runs before reading so that an empty base folder gets R's Rd files first;
            // packages that already have a folder are not touched by the script.
            ExportRManuals();
            foreach (RPackage p in LoadPackagesFrom(ProgramProperties.RCoreManFolder))
                listBoxRCorePackages.Items.Add(p);
            // Besides filling the extension list, this builds the index and writes the cache over
            // both lists, so the base list must be filled before it.
            LoadExtensionPackages();
        }

        /// <summary>(Re)loads the packages of the extension folder (packages whose name starts with "_" are skipped).</summary>
        public void LoadExtensionPackages()
        {
            LayoutBrowser();
            listBoxExtensionPackages.Items.Clear();
            foreach (RPackage p in LoadPackagesFrom(ProgramProperties.RExtensionPackagesFolder))
                listBoxExtensionPackages.Items.Add(p);
            // Index and cache are rebuilt from both lists, so called alone this refreshes only the
            // extension packages and keeps the base ones as loaded.
            BuildIndex();
            SaveCache();
        }

        /// <summary>Forgets the cache and reads every manual again.</summary>
        public void ReloadPackages()
        {
            try
            {
                // A failed delete is ignored; if the file is still there, LoadPackageManuals reads
                // it back instead of reloading.
                if (File.Exists(ManualsCacheFile)) File.Delete(ManualsCacheFile);
            }
            catch (Exception) { }
            LoadPackageManuals();
        }

        private static List<RPackage> LoadPackagesFrom(string Folder)
        {
            List<RPackage> res = new List<RPackage>();
            // A missing folder gives an empty list, not an error.
            if (!Directory.Exists(Folder)) return res;
            string[] dirs = Directory.GetDirectories(Folder);
            // Case-insensitive sort gives name order regardless of file-system order, e.g.
            // "lattice", "MASS", "methods".
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (string d in dirs)
            {
                // Folders starting with "_" and folders without a man subfolder are skipped; a
                // package whose constructor or Load throws is left out, and the rest still load.
                if (Path.GetFileName(d).StartsWith("_")) continue;
                if (!Directory.Exists(Path.Combine(d, "man"))) continue;
                try
                {
                    RPackage p = new RPackage(d);
                    p.Load();
                    res.Add(p);
                }
                catch (Exception) { }
            }
            return res;
        }

        /// <summary>
        /// Writes the Rd files of R's base and recommended packages (those without a folder yet) to
        /// RCoreManFolder/&lt;pkg&gt;/man, through the R engine.
        /// </summary>
        private void ExportRManuals()
        {
            // Without an engine nothing is exported, and the base list comes from whatever the
            // folder already holds.
            if (RWizardEngine == null) return;
            string folder = ProgramProperties.RCoreManFolder;
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception) { return; }
            List<string> r = RWizardEngine.EvaluateIntern(ExportRManualsScript(folder));
        }

        /// <summary>The R code that writes the Rd files of the base and recommended packages into Folder.</summary>
        public static string ExportRManualsScript(string Folder)
        {
            // Backslashes become slashes so the path is a valid R string; only packages with a
            // non-NA Priority (base and recommended) are exported, each Rd file under its
            // basename, with errors caught per package and per file so one failure skips only that
            // item. The value is the count of files written, as text.
            return "local({ out <- \"" + Folder.Replace('\\', '/') + "\"; ip <- installed.packages(); n <- 0; " +
                   "for (p in rownames(ip)[!is.na(ip[,\"Priority\"])]) { d <- file.path(out, p, \"man\"); " +
                   "if (!dir.exists(d)) { dir.create(d, recursive=TRUE); db <- tryCatch(tools::Rd_db(p), error=function(e) list()); " +
                   "for (f in names(db)) tryCatch({ cat(as.character(db[[f]], deparse=TRUE), sep=\"\", file=file.path(d, basename(f))); n <- n + 1 }, error=function(e) NULL) } }; " +
                   "as.character(n) })";
        }

        private bool LoadFromCache()
        {
            if (!File.Exists(ManualsCacheFile)) return false;
            try
            {
                object[] o;
                using (FileStream fs = new FileStream(ManualsCacheFile, FileMode.Open, FileAccess.Read))
                    o = (object[])new BinaryFormatter().Deserialize(fs);
                List<RPackage> core = (List<RPackage>)o[0];
                List<RPackage> ext = (List<RPackage>)o[1];
                // a cache made from another manual folder does not count
                if (o.Length < 3 || (string)o[2] != ProgramProperties.ManualBasePath) return false;
                // A cache with no packages counts as missing, so the folders are read again.
                if (core.Count == 0 && ext.Count == 0) return false;
                foreach (RPackage p in core) listBoxRCorePackages.Items.Add(p);
                foreach (RPackage p in ext) listBoxExtensionPackages.Items.Add(p);
                // FunctionIndex is not part of the cache; it is rebuilt from the restored pages.
                BuildIndex();
                return true;
            }
            catch (Exception)
            {
                // Any read or cast error deletes the cache file and clears partly filled lists, so
                // the caller's fresh load starts from empty lists.
                try { File.Delete(ManualsCacheFile); } catch (Exception) { }
                listBoxRCorePackages.Items.Clear();
                listBoxExtensionPackages.Items.Clear();
                return false;
            }
        }

        private void SaveCache()
        {
            List<RPackage> core = listBoxRCorePackages.Items.Cast<RPackage>().ToList();
            List<RPackage> ext = listBoxExtensionPackages.Items.Cast<RPackage>().ToList();
            // With both lists empty no cache is written, so the next load tries the folders again.
            if (core.Count == 0 && ext.Count == 0) return;
            try
            {
                // ManualBasePath is stored third; LoadFromCache rejects a cache whose path
                // differs.
                using (FileStream fs = new FileStream(ManualsCacheFile, FileMode.Create))
                    new BinaryFormatter().Serialize(fs, new object[] { core, ext, ProgramProperties.ManualBasePath });
            }
            catch (Exception) { }
        }

        #endregion

        #region search

        private void AddToIndex(string key, RFunctionMan man)
        {
            // Empty keys are dropped, such as the empty piece left by splitting an empty
            // AliasSection.
            if (string.IsNullOrEmpty(key)) return;
            List<RFunctionMan> l;
            if (!FunctionIndex.TryGetValue(key, out l))
            {
                l = new List<RFunctionMan>();
                FunctionIndex[key] = l;
            }
            // A page appears once per key even when its name, usage forms and aliases give the
            // same key; list order is insertion order, which BuildIndex arranges.
            if (!l.Contains(man)) l.Add(man);
        }

        private void BuildIndex()
        {
            FunctionIndex.Clear();
            List<RPackage> all = listBoxRCorePackages.Items.Cast<RPackage>().ToList();
            all.AddRange(listBoxExtensionPackages.Items.Cast<RPackage>());
            // the packages attached at start first: their pages win a name clash
            all = all.OrderBy(p => Array.IndexOf(DefaultPackages, p.Name) < 0 ? DefaultPackages.Length : Array.IndexOf(DefaultPackages, p.Name)).ToList();
            // pass 1: page names, pass 2: the names of the usage forms, pass 3: aliases
            foreach (RPackage p in all)
                foreach (RFunctionMan m in p.Functions) AddToIndex(m.NameSection, m);
            // Each pass covers all packages, so under one key every page having it as its own name
            // comes before pages that only have it as a usage form or alias, even from a default
            // package.
            foreach (RPackage p in all)
                foreach (RFunctionMan m in p.Functions)
                    foreach (RFunctionVariant v in m.FunctionVariants)
                    {
                        // Both the generic and the method topic are indexed:
                        // "\S3method{print}{lm}" is found under "print" and under "print.lm".
                        AddToIndex(RFunctionMan.ExtractFuncionVariantName(v.Name), m);
                        AddToIndex(RFunctionMan.ExtractFuncionVariantName2(v.Name), m);
                    }
            // AliasSection was joined with ", " by the parser, so splitting at commas and trimming
            // gives back each alias.
            foreach (RPackage p in all)
                foreach (RFunctionMan m in p.Functions)
                    foreach (string a in m.AliasSection.Split(','))
                        AddToIndex(a.Trim(), m);
        }

        /// <summary>
        /// The manual page of a function ("fn" or "pkg::fn"), null when unknown. Matches gets every
        /// page found for the name.
        /// </summary>
        public RFunctionMan SearchCommand2(string Name, ref ArrayList Matches)
        {
            // An empty Variant makes the overload return the first matching page.
            return SearchCommand2(Name, "", ref Matches);
        }

        /// <summary>
        /// The manual page of a function that has the usage form Variant (any form when Variant is
        /// empty or not found), null when the function is unknown.
        /// </summary>
        public RFunctionMan SearchCommand2(string Name, string Variant, ref ArrayList Matches)
        {
            // Matches is created when null and otherwise appended to, so a caller's list keeps
            // what it held.
            if (Matches == null) Matches = new ArrayList();
            if (string.IsNullOrEmpty(Name)) return null;
            string name = Name.Trim();
            string package = null;
            // Split only when "::" comes after the first character; the TrimStart also turns
            // "stats:::lm" into package "stats" and name "lm".
            int dc = name.IndexOf("::");
            if (dc > 0)
            {
                package = name.Substring(0, dc);
                name = name.Substring(dc + 2).TrimStart(':');
            }
            List<RFunctionMan> found;
            // Lookup is exact and case sensitive, as index keys keep their spelling.
            if (!FunctionIndex.TryGetValue(name, out found)) return null;
            RFunctionMan first = null;
            foreach (RFunctionMan m in found)
            {
                // With a package given, pages of other packages and pages without a package are
                // skipped; first follows index order, so a default package's page wins.
                if (package != null && (m.Package == null || m.Package.Name != package)) continue;
                Matches.Add(m);
                if (first == null) first = m;
            }
            // Every entry of Matches is checked, including entries the caller passed in, and the
            // first page with a usage form named exactly Variant is returned; otherwise first.
            if (!string.IsNullOrEmpty(Variant))
            {
                foreach (RFunctionMan m in Matches)
                    foreach (RFunctionVariant v in m.FunctionVariants)
                        if (v.Name == Variant) return m;
            }
            return first;
        }

        /// <summary>The arguments borrowed by an argument of a function variant in the current manual extension.</summary>
        public static List<IncludeArguments> GetIncludedArgumentsManualExtensionEntry(RFunctionEntry Entry, string ManualExtension)
        {
            // Key in the "pkg-fn-variant-arg" form of the extension tables, e.g. stats, lm, lm,
            // data gives "stats-lm-lm-data".
            string key = Entry.Package + "-" + Entry.Function + "-" + Entry.FunctionVariant + "-" + Entry.Argument;
            List<IncludeArguments> res = null;
            if (IncludedArguments != null) res = IncludedArguments[key] as List<IncludeArguments>;
            // A missing key, a value of another type or a null table gives an empty list, never
            // null.
            return res ?? new List<IncludeArguments>();
        }

        #endregion

        #region browser events

        private void listBoxPackages_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both package lists share this handler; sender tells which one changed.
            RPackage p = ((ListBox)sender).SelectedItem as RPackage;
            if (p == null) return;
            listBoxFunctions.BeginUpdate();
            listBoxFunctions.Items.Clear();
            // Pages are listed by page name, ignoring case, whatever order the package holds them
            // in.
            foreach (RFunctionMan m in p.Functions.OrderBy(f => f.NameSection, StringComparer.OrdinalIgnoreCase))
                listBoxFunctions.Items.Add(m);
            listBoxFunctions.EndUpdate();
        }

        private void listBoxFunctions_SelectedIndexChanged(object sender, EventArgs e)
        {
            RFunctionMan m = listBoxFunctions.SelectedItem as RFunctionMan;
            if (m == null) return;
            // Shows "pkg::name", the title as text, a blank line and the usage with Rd's \dots
            // written as "...".
            richTextBoxInfo.Text = m.Package.Name + "::" + m.NameSection + Environment.NewLine + new RTFFormatingInfo(m.TitleSection).Text +
                Environment.NewLine + Environment.NewLine + m.UsageSection.Replace("\\dots", "...");
        }

        private void buttonSearch_Click(object sender, EventArgs e)
        {
            Search(textBoxSearch.Text);
        }

        private void textBoxSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps the text box from also handling the Enter key.
                e.SuppressKeyPress = true;
                Search(textBoxSearch.Text);
            }
        }

        /// <summary>Lists the functions whose name holds the text (exact names first).</summary>
        public void Search(string Text)
        {
            string t = Text.Trim();
            if (t == "") return;
            List<RFunctionMan> res = new List<RFunctionMan>();
            ArrayList exact = new ArrayList();
            // Exact matches come first, in index order; then each key containing the text, in
            // case-insensitive key order, adds pages not yet listed, e.g. "lm" lists the lm page,
            // then pages under "glm", "lm.fit".
            SearchCommand2(t, ref exact);
            foreach (RFunctionMan m in exact) if (!res.Contains(m)) res.Add(m);
            foreach (KeyValuePair<string, List<RFunctionMan>> kv in FunctionIndex.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (kv.Key.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (RFunctionMan m in kv.Value) if (!res.Contains(m)) res.Add(m);
            }
            listBoxFunctions.BeginUpdate();
            listBoxFunctions.Items.Clear();
            foreach (RFunctionMan m in res) listBoxFunctions.Items.Add(m);
            listBoxFunctions.EndUpdate();
            // Selecting the first result shows its header at once through the SelectedIndexChanged
            // handler.
            if (listBoxFunctions.Items.Count > 0) listBoxFunctions.SelectedIndex = 0;
        }

        private void listBoxFunctions_DoubleClick(object sender, EventArgs e)
        {
            RFunctionMan m = listBoxFunctions.SelectedItem as RFunctionMan;
            RWizardMainForm mf = FindForm() as RWizardMainForm;
            // Does nothing unless a page is selected and the control sits on an RWizardMainForm
            // with a script editor and a current text box.
            if (m == null || mf == null || mf.rScripts1 == null) return;
            RichTextBox box = mf.rScripts1.CurrentScriptTextBox;
            if (box == null) return;
            string name = m.NameSection;
            bool parentheses = true;
            // The default usage form gives the call name (a method's generic, backquoted when not
            // a plain name) and whether "()" follows; with several, the last one wins, with none
            // the page name and "()" are used. E.g. "\S3method{print}{lm}" gives "print()", a
            // usage "pi" gives "pi".
            foreach (RFunctionVariant v in m.FunctionVariants)
                if (v.IsDefault)
                {
                    name = RFunctionMan.ExtractFuncionVariantName3(v.Name);
                    parentheses = !v.UseWithoutParentesis;
                }
            // The caret is saved first because setting SelectedText moves it past the inserted
            // text.
            int start = box.SelectionStart;
            // Replaces any selected text with the call and a line break.
            box.SelectedText = name + (parentheses ? "()" : "") + Environment.NewLine;
            // the function name is selected, as the script editor's "Edit function" expects
            box.SelectionStart = start;
            box.SelectionLength = name.Length;
            mf.rScripts1.EditFunction_Click(this, EventArgs.Empty);
        }

        #endregion
    }
}
