/*
 * Manages R packages for the program: it lists, installs, updates, loads, detaches and removes
 * packages by sending R commands through Engine, and it installs package manuals by downloading
 * source tarballs and unpacking them into the extension packages folder. The install path starts
 * in a dialog, either built from the library(...) and require(...) calls of the current script or
 * as a grid of every package in the repository. Each name is checked against installed packages
 * and the repository's package list, then handed to InstallLibraries, which runs install.packages,
 * re-checks with require and falls back to InstallManually. Manuals go through InstallManuals,
 * which reloads the command reference at the end. Engine, ROut, RScripts and RCommandRef must be
 * set before these methods are called, and CB1s and CB2s hold the checkboxes of only the most
 * recent install dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RWizard
{
    public class RPackages
    {
        /// <summary>
        /// R engine that every command in this class goes through; it stays null until the owner
        /// assigns it, and almost every method dereferences it without a check.
        /// </summary>
        public RWizardEngine Engine = null;
        /// <summary>
        /// Output target passed to each Engine.Evaluate call, so detach, remove and update results
        /// appear there.
        /// </summary>
        public ROutput ROut = null;
        /// <summary>
        /// Gives access to the current script text and to the main form used as the parent of the
        /// CRAN install dialog; InstallAllScriptPackages returns early when it is null.
        /// </summary>
        public RScripts RScripts = null;
        /// <summary>
        /// Its extension package list is reloaded at the end of InstallManuals so newly unpacked
        /// manuals are picked up.
        /// </summary>
        public RCommandReference RCommandRef = null;

        /// <summary>
        /// Package checkboxes of the last ShowInstallPackagesDialog run, holding only those for
        /// packages not yet installed; the list is cleared at the start of each run.
        /// </summary>
        public List<System.Windows.Forms.CheckBox> CB1s = new List<System.Windows.Forms.CheckBox>();
        /// <summary>
        /// Manual checkboxes of the last ShowInstallPackagesDialog run, holding only those for
        /// manuals not found on disk; cleared together with CB1s.
        /// </summary>
        public List<System.Windows.Forms.CheckBox> CB2s = new List<System.Windows.Forms.CheckBox>();

        // The CRAN folders follow the repository setting (ProgramProperties.Repository, e.g. a local file:// repository)
        public static string CranBaseURL { get { return ProgramProperties.Repository.TrimEnd('/') + "/src/contrib"; } }
        /// <summary>
        /// Base of the per-package web pages; InstallManually and InstallManuals read
        /// "&lt;base&gt;/&lt;package&gt;/index.html" from here. It is rebuilt on every read, so a
        /// changed Repository takes effect at once.
        /// </summary>
        public static string CranBaseURL2 { get { return ProgramProperties.Repository.TrimEnd('/') + "/web/packages"; } }
        /// <summary>
        /// Base of the Windows binary folders; InstallManually appends the folder segment found on
        /// the package page and the .zip file name to it.
        /// </summary>
        public static string CranBaseURL3 { get { return ProgramProperties.Repository.TrimEnd('/') + "/bin/windows/contrib"; } }

        /// <summary>
        /// A static field, so it copies RExtensionPackagesFolder once when the class is first used;
        /// later changes to that property are not reflected here.
        /// </summary>
        public static string ZipFolder = ProgramProperties.RExtensionPackagesFolder;
        /// <summary>
        /// ORs TLS 1.2 into the process-wide protocol setting instead of replacing it, so protocols
        /// already enabled stay enabled; it is called before each WebClient download in this class.
        /// </summary>
        private static void EnableTls12()
        {
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }
        /// <summary>
        /// Downloads the whole resource at URI into memory and returns its bytes; network and HTTP
        /// errors are thrown to the caller, which is why InstallManually and InstallManuals wrap
        /// their calls in try blocks.
        /// </summary>
        public static byte[] DownloadPackage(String URI)
        {
            byte[] ByteArray = new byte[0];
            EnableTls12();
            System.Net.WebClient Client = new System.Net.WebClient();
            ByteArray = Client.DownloadData(URI);
            return ByteArray;
        }
        /// <summary>
        /// Writes ByteArray to Folder/FileName, creating the folder first if needed;
        /// FileMode.Create replaces any existing file of that name, so a repeated download
        /// overwrites the earlier one.
        /// </summary>
        public void SaveToFile(byte[] ByteArray, String Folder, String FileName)
        {
            System.IO.MemoryStream Ms = new System.IO.MemoryStream(ByteArray, false);
            if (!System.IO.Directory.Exists(Folder))
                System.IO.Directory.CreateDirectory(Folder);
            System.IO.FileStream Fs = new System.IO.FileStream(Folder + "/" + FileName, System.IO.FileMode.Create);
            Ms.WriteTo(Fs);
            Fs.Close();
        }
        /// <summary>
        /// Opens the repository browser with no preselected packages, using the form held by
        /// RScripts as the main form.
        /// </summary>
        public void installToolStripMenuItem_Click()
        {
            ShowInstallPackagesDialogCRAN(RScripts.MainForm, new List<string>(), new System.Collections.Hashtable());
        }
        /// <summary>
        /// When AutoRepository is on, the configured repository is passed to update.packages
        /// explicitly; otherwise R uses whatever repository it has set itself.
        /// </summary>
        public void updateToolStripMenuItem_Click()
        {
            if (ProgramProperties.AutoRepository)
                Engine.Evaluate("update.packages(repos=\"" + ProgramProperties.Repository + "\")", true, true, ROut);
            else
                Engine.Evaluate("update.packages()", true, true, ROut);
        }
        /// <summary>
        /// The R snippet offers the sorted installed packages in a graphical pick list and loads
        /// the choice; nchar(pkg) skips library() when the list is closed without a choice, since
        /// select.list then returns an empty string.
        /// </summary>
        public void LoadToolStripMenuItem_Click()
        {
            Engine.Evaluate("local({pkg <- select.list(sort(.packages(all.available = TRUE)),graphics=TRUE); if(nchar(pkg)) library(pkg, character.only=TRUE)})", true, true, ROut);
        }
        /// <summary>
        /// Shows the strings returned by evaluating library(base) as package names in alphabetical
        /// order and detaches each one the user selects; Cancel leaves everything attached.
        /// </summary>
        public void UnloadLibrary()
        {
            List<string> libraries = Engine.EvaluateIntern("library(base)");
            libraries.Sort();
            PackageUnloadDialog ChooseDialog = new PackageUnloadDialog();

            foreach (var l in libraries)
            {
                ChooseDialog.listBox1.Items.Add(l);
            }
            System.Windows.Forms.DialogResult Result = ChooseDialog.ShowDialog();
            if (Result == System.Windows.Forms.DialogResult.Cancel)
                return;
            foreach (string s in ChooseDialog.listBox1.SelectedItems)
            {
                Engine.Evaluate("detach(\"package:" + s + "\")", true, true, ROut);
            }
        }
        /// <summary>
        /// Same selection as UnloadLibrary but without sorting, and each chosen package is first
        /// detached and then removed from the R library with remove.packages.
        /// </summary>
        public void UnloadAndUninstallLibrary()
        {
            List<string> libraries = Engine.EvaluateIntern("library(base)");
            PackageUnloadDialog ChooseDialog = new PackageUnloadDialog();

            foreach (var l in libraries)
            {
                ChooseDialog.listBox1.Items.Add(l);
            }
            System.Windows.Forms.DialogResult Result = ChooseDialog.ShowDialog();
            if (Result == System.Windows.Forms.DialogResult.Cancel)
                return;
            foreach (string s in ChooseDialog.listBox1.SelectedItems)
            {
                Engine.Evaluate("detach(\"package:" + s + "\")", true, true, ROut);
                Engine.Evaluate("remove.packages(\"" + s + "\")", true, true, ROut);
            }
        }
        /// <summary>
        /// Collects the text between each pair of double quotes: the flag flips on every quote,
        /// characters are kept only while it is set, and a closing quote stores the collected text.
        /// For example, "\"a\", \"b\"" gives ["a", "b"], and text after an unmatched quote is
        /// dropped.
        /// </summary>
        private List<string> SplitLibs(string s)
        {
            List<string> Libs = new List<string>();
            string lib = "";
            bool bandit = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\"')
                {
                    if (bandit)
                    {
                        Libs.Add(lib);
                        lib = "";
                    }
                    bandit = !bandit;

                }
                else
                {
                    if (bandit)
                        lib += s[i].ToString();
                }
            }
            return Libs;
        }
        /// <summary>
        /// Gathers package names from the current script and offers them in the install dialog,
        /// showing an information box instead when there are none.
        /// </summary>
        public void InstallAllScriptPackages(RWizardMainForm MainForm)
        {
            if (RScripts == null)
                return;
            List<string> Packages1 = new List<string>();
            string s = RScripts.CurrentScriptTextBox.Text;
            // Each pass takes the text between "library(" and the next ')', both 8 characters long
            // prefixes, so "library(ggplot2)" yields "ggplot2". Arguments are kept as written, so
            // library("x") yields "\"x\"", which InstallLibraries later trims of quotes.
            while (s.Contains("library("))
            {
                int startIndex = s.IndexOf("library(");
                int endIndex = -1;
                for (int i = startIndex; i < s.Length; i++)
                {
                    if (s[i] == ')')
                    {
                        endIndex = i;
                        break;
                    }
                }
                string t = s.Substring(startIndex, endIndex - startIndex + 1);
                Packages1.Add(t.Substring(8, t.Length - 9));
                // Cutting at endIndex rather than after the call still removes the found
                // "library(", since the remaining text starts at its ')', so the loop moves on to
                // the next call.
                s = s.Substring(endIndex);
            }
            // The scan restarts on the full script text, so a script using both library and
            // require contributes names from both, duplicates included.
            s = RScripts.CurrentScriptTextBox.Text;
            while (s.Contains("require("))
            {
                int startIndex = s.IndexOf("require(");
                int endIndex = -1;
                for (int i = startIndex; i < s.Length; i++)
                {
                    if (s[i] == ')')
                    {
                        endIndex = i;
                        break;
                    }
                }
                string t = s.Substring(startIndex, endIndex - startIndex + 1);
                // "require(" is also 8 characters long, so the same offsets 8 and length minus 9
                // strip the call around the name.
                Packages1.Add(t.Substring(8, t.Length - 9));
                s = s.Substring(endIndex);
            }
            if (Packages1.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("No library calls found in current script.","Information",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            ShowInstallPackagesDialog(MainForm, Packages1, new System.Collections.Hashtable());
        }
      

        /// <summary>
        /// Builds one row per package, installs the binaries and manuals the user keeps checked,
        /// and returns true when installation ran or nothing was missing, false on cancel, on no
        /// selection, on a failed package list or when an install reports an error.
        /// </summary>
        public bool ShowInstallPackagesDialog(RWizardMainForm MainForm, List<string> Packages1, System.Collections.Hashtable ApplicationPackages)
        {
            MainForm.ShowWait();
            CB1s.Clear();
            CB2s.Clear();


            // Stays true only if every package and every manual is already present; any missing
            // item clears it.
            bool EmptyPackageDialog = true;
            List<string> installedpackages = GetInstalledPackages();
            List<string> installedmanuals = GetInstalledManuals();
            // Each row has the package name in bold at x 5, the binary checkbox at x 147 and the
            // manual checkbox at x 250, with rows 22 pixels apart starting at y 5.
            InstallPackagesForm Dialog = new InstallPackagesForm("bin", "manual");
            int ypos = 5;
            List<System.Windows.Forms.CheckBox> CheckboxesForm = new List<System.Windows.Forms.CheckBox>();
            foreach (string s in Packages1)
            {
                System.Windows.Forms.Label lab = new System.Windows.Forms.Label();
                lab.Text = s;
                lab.Parent = Dialog.panel1;
                lab.Location = new System.Drawing.Point(5, ypos);
                lab.Font = new System.Drawing.Font(lab.Font, System.Drawing.FontStyle.Bold);
                System.Windows.Forms.CheckBox package = new System.Windows.Forms.CheckBox();
                package.Width = 40;
                package.Parent = Dialog.panel1;
                package.Location = new System.Drawing.Point(147, ypos);
                package.Checked = true;
                package.Tag = s;
                package.Show();
                // An installed package gets its checkbox disabled and hidden and an "installed"
                // label in its place, so only missing packages enter CB1s and the checkbox list
                // handed to the dialog.
                if (installedpackages.Contains(s))
                {
                    package.Enabled = false;
                    package.Visible = false;
                    System.Windows.Forms.Label lab2 = new System.Windows.Forms.Label();
                    lab2.Text = "installed";
                    lab2.Parent = Dialog.panel1;
                    lab2.Location = new System.Drawing.Point(135, ypos);
                }
                else
                {
                    CB1s.Add(package);
                    CheckboxesForm.Add(package);
                    EmptyPackageDialog = false;
                }

                System.Windows.Forms.CheckBox mpackage = new System.Windows.Forms.CheckBox();
                mpackage.Parent = Dialog.panel1;
                mpackage.Width = 40;
                mpackage.Location = new System.Drawing.Point(250, ypos);
                // Manuals count as installed when a folder of the same name exists in either
                // manual folder listed by GetInstalledManuals.
                bool exists = installedmanuals.Contains(s);
                mpackage.Checked = true;
                mpackage.Show();
                mpackage.Tag = s;
                if (exists)
                {
                    mpackage.Enabled = false;
                    mpackage.Visible = false;
                    System.Windows.Forms.Label lab2 = new System.Windows.Forms.Label();
                    lab2.Text = "installed";
                    lab2.Parent = Dialog.panel1;
                    lab2.Location = new System.Drawing.Point(238, ypos);
                }
                else
                {
                    CB2s.Add(mpackage);
                    CheckboxesForm.Add(mpackage);
                    EmptyPackageDialog = false;
                }
                ypos += 22;
            }

            // Each key is a file path and each value a List<string> of package names; the file
            // name is stripped of ".txt" and then "_Packages", so "…/Foo_Packages.txt" gives the
            // heading "Packages required for Foo".
            foreach (System.Collections.DictionaryEntry e in ApplicationPackages)
            {
                string frs = e.Key.ToString();
                string[] ss = frs.Split(new char[] { '\\', '/' });
                string q = ss[ss.Length - 1];
                if (q.EndsWith(".txt"))
                    q = q.Substring(0, q.Length - 4);
                if (q.EndsWith("_Packages"))
                    q = q.Substring(0, q.Length - 9);
                List<string> packages = (List<string>)e.Value;
                // 20 pixels of space before the heading and 25 after it separate each group from
                // the rows above and below.
                ypos += 20;
                System.Windows.Forms.Label h1 = new System.Windows.Forms.Label();
                h1.AutoSize = true;
                h1.Text = "Packages required for " + q;
                h1.Parent = Dialog.panel1;
                h1.Location = new System.Drawing.Point(2, ypos);
                h1.Font = new System.Drawing.Font(h1.Font, System.Drawing.FontStyle.Underline);
                ypos += 25;
                foreach (string s in packages)
                {
                    System.Windows.Forms.Label lab = new System.Windows.Forms.Label();
                    lab.Text = s;
                    lab.Parent = Dialog.panel1;
                    lab.Location = new System.Drawing.Point(5, ypos);
                    lab.Font = new System.Drawing.Font(lab.Font, System.Drawing.FontStyle.Bold);
                    System.Windows.Forms.CheckBox package = new System.Windows.Forms.CheckBox();
                    package.Width = 40;
                    package.Parent = Dialog.panel1;
                    package.Location = new System.Drawing.Point(147, ypos);
                    package.Checked = true;
                    package.Tag = s;
                    package.Show();
                    if (installedpackages.Contains(s))
                    {
                        package.Enabled = false;
                        package.Visible = false;
                        System.Windows.Forms.Label lab2 = new System.Windows.Forms.Label();
                        lab2.Text = "installed";
                        lab2.Parent = Dialog.panel1;
                        lab2.Location = new System.Drawing.Point(135, ypos);
                    }
                    else
                    {
                        CB1s.Add(package);
                        CheckboxesForm.Add(package);
                        EmptyPackageDialog = false;
                    }

                    System.Windows.Forms.CheckBox mpackage = new System.Windows.Forms.CheckBox();
                    mpackage.Parent = Dialog.panel1;
                    mpackage.Width = 40;
                    mpackage.Location = new System.Drawing.Point(250, ypos);


                    bool exists = installedmanuals.Contains(s);
                    mpackage.Checked = true;
                    mpackage.Show();
                    mpackage.Tag = s;
                    if (exists)
                    {
                        mpackage.Enabled = false;
                        mpackage.Visible = false;
                        System.Windows.Forms.Label lab2 = new System.Windows.Forms.Label();
                        lab2.Text = "installed";
                        lab2.Parent = Dialog.panel1;
                        lab2.Location = new System.Drawing.Point(238, ypos);
                    }
                    else
                    {
                        CB2s.Add(mpackage);
                        CheckboxesForm.Add(mpackage);
                        EmptyPackageDialog = false;
                    }
                    ypos += 22;
                }
            }
            // The wait indicator is hidden before any message box or dialog is shown, so it does
            // not sit over them.
            MainForm.HideWait();
            Dialog.Checkboxes = CheckboxesForm;
            // Nothing is missing, so the user is told so and the method reports success without
            // showing the dialog.
            if (EmptyPackageDialog == true)
            {
                System.Windows.Forms.MessageBox.Show("All packages are already installed.", "Install package info");
                return true;
            }

            System.Windows.Forms.DialogResult Result = Dialog.ShowDialog();

            // Only checkboxes of missing items are in Dialog.Checkboxes, so a user who unticks all
            // of them is treated like one who cancels.
            bool nothingchecked = true;
            foreach (System.Windows.Forms.CheckBox cb in Dialog.Checkboxes)
            {
                if (cb.Checked)
                {
                    nothingchecked = false;
                    break;
                }
            }

            if (Result == System.Windows.Forms.DialogResult.Cancel | nothingchecked)
            {
                MainForm.HideWait();
                return false;
            }

            MainForm.ShowWait();

            List<string> RSelectedPackages = new List<string>();
            List<string> PackageSelectedPackagesToInstall = new List<string>();

            // The Enabled checks mirror the filtering above; only ticked, enabled boxes contribute
            // their Tag, which holds the package name.
            foreach (System.Windows.Forms.CheckBox cb in CB1s)
            {
                if (!cb.Enabled)
                    continue;
                if (!cb.Checked)
                    continue;
                string s = (string)cb.Tag;
                RSelectedPackages.Add(s);
            }
            foreach (System.Windows.Forms.CheckBox cb in CB2s)
            {
                if (!cb.Enabled)
                    continue;
                if (!cb.Checked)
                    continue;
                string s = (string)cb.Tag;
                PackageSelectedPackagesToInstall.Add(s);
            }

            bool bCancel = false;
            // The repository's package list is only fetched when at least one binary is to be
            // installed; manual-only selections skip the name check.
            if (RSelectedPackages.Count > 0)
            {

                List<string> avaliablepackages = new List<string>();
                if (!ProgramProperties.AutoRepository)
                {
                    avaliablepackages = Engine.EvaluateIntern("available.packages()");
                }
                else
                {
                    avaliablepackages = Engine.EvaluateIntern("available.packages(repos =\"" + ProgramProperties.Repository + "\")");
                }

                if (avaliablepackages.Count > 0)
                {
                    // The first line of R's output is checked for "Error" to detect a failed
                    // download of the package list, which aborts the whole install with a message.
                    if (avaliablepackages[0].Contains("Error"))
                    {
                        MainForm.HideWait();
                        System.Windows.Forms.MessageBox.Show("It was not possible to download the available package list from the CRAN server.");
                        return false;
                    }
                }
                List<string> index = new List<string>();
                // Entries are taken as package names up to the first one that starts with a digit
                // 0 to 9; that entry and all later ones are left out of the index.
                foreach (string q in avaliablepackages)
                {
                    if (q.StartsWith("0"))
                        break;
                    if (q.StartsWith("1"))
                        break;
                    if (q.StartsWith("2"))
                        break;
                    if (q.StartsWith("3"))
                        break;
                    if (q.StartsWith("4"))
                        break;
                    if (q.StartsWith("5"))
                        break;
                    if (q.StartsWith("6"))
                        break;
                    if (q.StartsWith("7"))
                        break;
                    if (q.StartsWith("8"))
                        break;
                    if (q.StartsWith("9"))
                        break;
                    index.Add(q);
                }
                index.Sort();

                // Runs backwards so RemoveAt(i) does not shift entries not yet visited. A name
                // missing from the index triggers a warning and is dropped from both the binary
                // and the manual lists.
                for (int i = RSelectedPackages.Count - 1; i >= 0; i--)
                {
                    string s = RSelectedPackages[i];
                    if (!index.Contains(s))
                    {
                        System.Windows.Forms.MessageBox.Show("The package " + s + " seems not to be available on the CRAN. Please check if the package name is spelled correctly.", "Package not found", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                        RSelectedPackages.RemoveAt(i);
                        if (PackageSelectedPackagesToInstall.Contains(s))
                            PackageSelectedPackagesToInstall.Remove(s);
                    }
                }
            }

            // Installs without overwriting and with the require-based retry; bCancel is set only
            // when install.packages reports an error for a package installed without the
            // configured repository.
            InstallLibraries(RSelectedPackages, false, MainForm,false,ref bCancel,true);
            if (bCancel)
            {
                MainForm.HideWait();
                return false;
            }
            if (PackageSelectedPackagesToInstall.Count > 0)
            {
                // The base URL typed in the dialog is the folder from which the manual tarballs
                // are downloaded.
                InstallManuals(PackageSelectedPackagesToInstall, Dialog.textBoxBaseURL.Text, false, MainForm);
            }
            MainForm.HideWait();
            return true;
        }
        /// <summary>
        /// Shows every package in the repository in a grid, with a tick column starting false, and
        /// installs or updates the ticked ones; it returns quietly when the package list could not
        /// be fetched or the dialog is cancelled.
        /// </summary>
        public void ShowInstallPackagesDialogCRAN(RWizardMainForm MainForm, List<string> Packages1, System.Collections.Hashtable ApplicationPackages)
        {
            MainForm.ShowWait();

            List<string> installedpackages = GetInstalledPackages();

            List<string> avaliablepackages = new List<string>();
            if (!ProgramProperties.AutoRepository)
            {
                avaliablepackages = Engine.EvaluateIntern("available.packages()");
            }
            else
            {
                avaliablepackages = Engine.EvaluateIntern("available.packages(repos =\"" + ProgramProperties.Repository + "\")");
            }

            if (avaliablepackages.Count > 0)
            {
                // On an error only the wait indicator is hidden; no message is shown to the user
                // in this path.
                if (avaliablepackages[0].Contains("Error"))
                {
                    MainForm.HideWait();
                    return;
                }
            }

            List<string> avaliablepackages2 = new List<string>();

            // The same cut as in ShowInstallPackagesDialog: entries up to the first one that
            // starts with a digit are treated as package names and sorted alphabetically.
            foreach (string q in avaliablepackages)
            {
                if (q.StartsWith("0"))
                    break;
                if (q.StartsWith("1"))
                    break;
                if (q.StartsWith("2"))
                    break;
                if (q.StartsWith("3"))
                    break;
                if (q.StartsWith("4"))
                    break;
                if (q.StartsWith("5"))
                    break;
                if (q.StartsWith("6"))
                    break;
                if (q.StartsWith("7"))
                    break;
                if (q.StartsWith("8"))
                    break;
                if (q.StartsWith("9"))
                    break;
                avaliablepackages2.Add(q);
            }
            avaliablepackages2.Sort();

            InstallPackagesFormCRAN Dialog2 = new InstallPackagesFormCRAN();
            List<System.Windows.Forms.DataGridViewRow> ROWS = new List<System.Windows.Forms.DataGridViewRow>();
            foreach (string s in avaliablepackages2)
            {
                System.Windows.Forms.DataGridViewRow ROW = new System.Windows.Forms.DataGridViewRow();
                ROW.CreateCells(Dialog2.dataGridView1, new object[] { s, false });
                ROWS.Add(ROW);
            }
            Dialog2.dataGridView1.Rows.AddRange(ROWS.ToArray());



            System.Windows.Forms.DialogResult Result = Dialog2.ShowDialog();
            if (Result == System.Windows.Forms.DialogResult.Cancel)
            {
                MainForm.HideWait();
                return;
            }

            // The installed list is read again after the dialog, since packages may have changed
            // while it was open.
            installedpackages = GetInstalledPackages();
            foreach (System.Windows.Forms.DataGridViewRow DV in Dialog2.dataGridView1.Rows)
            {
                // A tick cell the user never touched can hold null, and such rows are skipped like
                // unticked ones.
                if (DV.Cells[1].Value == null)
                {
                    continue;
                }
                if ((bool)DV.Cells[1].Value)
                {
                    string package = DV.Cells[0].Value.ToString();
                    if (installedpackages.Contains(package))
                    {
                        // An installed package is reinstalled only after a Yes; it is detached,
                        // removed and installed again in that order, and No skips just that
                        // package.
                        System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show(package + " already installed. Update?", "Information", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        if (dr == System.Windows.Forms.DialogResult.No)
                        {
                            continue;
                        }
                        MainForm.SetWaitInfo("detach package " + package);
                        Engine.Evaluate("detach(\"package:" + package + "\")", true, true, ROut);
                        MainForm.SetWaitInfo("uninstalling package " + package);
                        Engine.Evaluate("remove.packages(\"" + package + "\")", true, true, ROut);
                        MainForm.SetWaitInfo("installing package " + package);
                        // With radioButton2 on, the dialog's base URL is passed as repos; names
                        // ending in ".zip" always use the plain call so R installs from that file
                        // name.
                        if (Dialog2.radioButton2.Checked && !package.ToLowerInvariant().EndsWith(".zip"))
                        {
                            List<string> LIST = Engine.EvaluateInternAndPrintToConsole("install.packages(\"" + package + "\",repos=\"" + Dialog2.textBoxBaseURL.Text + "\")");
                        }
                        else
                        {
                            List<string> LIST = Engine.EvaluateInternAndPrintToConsole("install.packages(\"" + package + "\")");
                        }
                    }
                    else
                    {
                        MainForm.SetWaitInfo("installing package " + package);
                        if (Dialog2.radioButton2.Checked && !package.ToLowerInvariant().EndsWith(".zip"))
                        {
                            List<string> LIST = Engine.EvaluateInternAndPrintToConsole("install.packages(\"" + package + "\",repos=\"" + Dialog2.textBoxBaseURL.Text + "\")");
                        }
                        else
                        {
                            List<string> LIST = Engine.EvaluateInternAndPrintToConsole("install.packages(\"" + package + "\")");
                        }
                    }
                }
            }
            MainForm.HideWait();

            MainForm.HideWait();
            return;
        }

        /// <summary>
        /// Returns the names of all packages found in R's library paths, as evaluated by
        /// .packages(all = TRUE), whether loaded or not.
        /// </summary>
        public List<string> GetInstalledPackages()
        {
            List<string> installedpackages = Engine.EvaluateIntern(".packages(all = TRUE)");
            return installedpackages;
        }
        /// <summary>
        /// Creates either manual folder if it does not exist, then returns the last path segment of
        /// each subfolder, trimmed of double quotes and spaces. Subfolders of the extension folder
        /// whose name starts with "_", such as the "_ToInstall" download folder, are skipped.
        /// </summary>
        public List<string> GetInstalledManuals()
        {
            List<string> lll = new List<string>();
            if (!System.IO.Directory.Exists(ProgramProperties.RCoreManFolder))
                System.IO.Directory.CreateDirectory(ProgramProperties.RCoreManFolder);
            string[] d = System.IO.Directory.GetDirectories(ProgramProperties.RCoreManFolder);
            foreach (string s in d)
            {
                string[] k = s.Split(new char[] { '\\', '/' });
                string s2 = k[k.Length - 1];
                s2 = s2.Trim(new char[] { '\"' });
                s2 = s2.Trim();
                lll.Add(s2);
            }
            if (!System.IO.Directory.Exists(ProgramProperties.RExtensionPackagesFolder))
                System.IO.Directory.CreateDirectory(ProgramProperties.RExtensionPackagesFolder);
            string[] d2 = System.IO.Directory.GetDirectories(ProgramProperties.RExtensionPackagesFolder);
            foreach (string s in d2)
            {
                string[] k = s.Split(new char[] { '\\', '/' });
                string s2 = k[k.Length - 1];
                if (s2.StartsWith("_"))
                {
                    continue;
                }
                s2 = s2.Trim(new char[] { '\"' });
                s2 = s2.Trim();
                lll.Add(s2);

            }
            return lll;
        }
        /// <summary>
        /// Installs the given package names, removing installed ones first when overwrite is set;
        /// with Reapeat it checks each install with require, tries InstallManually for failures,
        /// and lists what is still missing. CheckExists is not read here.
        /// </summary>
        public void InstallLibraries(List<string> Libraries, bool CheckExists, RWizardMainForm MainForm, bool overwrite,ref bool bCancel,bool Reapeat)
        {
            List<string> installedpackages = new List<string>();
            installedpackages = GetInstalledPackages();
            // With overwrite, every installed package in the list is detached and removed before
            // reinstalling; without it, installed packages are left alone.
            foreach (string s in Libraries)
            {
                string package = s.Trim(new char[] { '\"' });
                if (installedpackages.Contains(package))
                {
                    if (overwrite)
                    {
                        MainForm.SetWaitInfo("detach package " + package);
                        Engine.Evaluate("detach(\"package:" + package + "\")", true, true, ROut);
                        MainForm.SetWaitInfo("uninstalling package " + package);
                        Engine.Evaluate("remove.packages(\"" + package + "\")", true, true, ROut);
                    }
                    else
                    {
                        continue;
                    }
                }
                
            }
            // Names are compared after trimming double quotes, so "\"x\"" and "x" count as the
            // same package; the untrimmed text is kept and trimmed again at install time.
            List<string> librariesToInstall = new List<string>();
            foreach(string ss in Libraries)
                if (overwrite || !installedpackages.Contains(ss.Trim(new char[] { '\"' })))
                    librariesToInstall.Add(ss);

            foreach (string s in librariesToInstall)
            {
                string package = s.Trim(new char[] { '\"' });
                MainForm.SetWaitInfo("Installing package " + package);
                // Lets the window repaint so the wait text for each package shows while the
                // blocking R call runs.
                System.Windows.Forms.Application.DoEvents();
                // With AutoRepository on, names not ending in ".zip" install from the configured
                // repository and their output is not checked here; failures are caught by the
                // require check below.
                if (ProgramProperties.AutoRepository && !package.ToLowerInvariant().EndsWith(".zip"))
                {
                    List<string> LIST = Engine.EvaluateInternAndPrintToConsole("install.packages(\"" + package + "\",repos=\"" + ProgramProperties.Repository + "\")");
                }
                else
                {
                    List<string> LIST = Engine.EvaluateInternAndPrintToConsole("install.packages(\"" + package + "\")");
                    if (LIST.Count > 0)
                    {
                        // Only this branch checks for an error: it shows a message, sets bCancel,
                        // tries to delete a file with the package's name (a local .zip path in
                        // that case) and returns at once, skipping the remaining packages and the
                        // require check.
                        if (LIST[0].Contains("Error"))
                        {
                            System.Windows.Forms.MessageBox.Show("Could not install " + package);
                            bCancel = true;
                            try
                            {
                                System.IO.File.Delete(package);
                                
                            }
                            catch (Exception EX) { }
                            return;
                        }
                        

                    }
                }
            }

            // The first pass sorts the freshly installed packages by whether require returns TRUE;
            // the ones that fail are passed to InstallManually and checked again.
            if (Reapeat)
            {
                int counter = 0;
                bool retval = false;
                counter++;
                List<string> librariesToInstall2 = new List<string>();

                foreach (string s in librariesToInstall)
                {
                    string package = s.Trim(new char[] { '\"' });
                    // require(...) is evaluated with the bare name, and only the text "true" in
                    // any letter case in the first output line counts as loaded, so require also
                    // attaches each package it confirms.
                    List<string> test1 = Engine.EvaluateIntern("require(" + package + ")");
                    if (test1[0].ToLowerInvariant() == "true")
                    {
                        retval = true;
                    }
                    else
                    {
                        librariesToInstall2.Add(package);
                    }

                }
                librariesToInstall = librariesToInstall2;

                foreach (string s in librariesToInstall2)
                {
                    // Exceptions from InstallManually, such as a missing package page, are
                    // swallowed so one failure does not stop the rest.
                    try { InstallManually(s); }
                    catch (Exception) { } // still missing: named in the message below
                }

                librariesToInstall2 = new List<string>();

                foreach (string s in librariesToInstall)
                {
                    string package = s.Trim(new char[] { '\"' });
                    List<string> test1 = Engine.EvaluateIntern("require(" + package + ")");
                    if (test1[0].ToLowerInvariant() == "true")
                    {
                        retval = true;
                    }
                    else
                        librariesToInstall2.Add(package);

                }
                // Names still failing after the second require are joined with ", ", so ["a", "b"]
                // gives "a, b", and are shown in a single message.
                if (librariesToInstall2.Count > 0)
                {
                    string lstr = "";
                    for (int i = 0; i < librariesToInstall2.Count; i++)
                    {
                        if (i == 0)
                            lstr += librariesToInstall2[i];
                        else
                            lstr = lstr + ", " + librariesToInstall2[i];
                    }
                    System.Windows.Forms.MessageBox.Show("Failed to install the following packages " + lstr + Environment.NewLine + "Please try to install them manually.");
                }

            }
        }
        /// <summary>
        /// Fetches the package's web page, derives the Windows binary .zip file name and folder
        /// from it, downloads the zip and copies its contents into the R user library. Errors
        /// before the download, such as a missing page, are thrown to the caller.
        /// </summary>
        public void InstallManually(string Pack)
        {
            string url = CranBaseURL2 + "/" + Pack + "/index.html";
            EnableTls12();
            System.Net.WebClient wc = new System.Net.WebClient();
            byte[] ByteArray = wc.DownloadData(url);
            System.Text.UTF8Encoding NN = new System.Text.UTF8Encoding();
            string sz = NN.GetString(ByteArray);
            // Walks back from the '.' of the first ".tar.gz" to the previous '/', prepending each
            // character to "zip". For a link ending in "/foo_1.2.3.tar.gz" the result is
            // "foo_1.2.3.zip", the name of the binary with the same version.
            int ii = sz.IndexOf(".tar.gz");
            string s = "zip";
            while (true)
            {
                char ch = sz[ii];
                if (ch == '/')
                    break;
                s = ch.ToString() + s;
                ii--;
                if (ii == 0)
                    break;
            }

            // The first place that zip name appears on the page is taken as the binary link; text
            // from the nearest "href=" before it up to the name is the link's path.
            int p = sz.IndexOf(s);
            int hrefIndex = sz.LastIndexOf("href=", p);
            string host = sz.Substring(hrefIndex, p - hrefIndex);
            int hostp = host.IndexOf("contrib");
            host = host.Substring(hostp + "contrib/".Length);
            Console.Write(host);
            
            string URL2 = CranBaseURL3 + "/" + host + s;
            try
            {


                byte[] packagezip = DownloadPackage(URL2);
                // The download is saved as "<package>.zip" in "_ToInstall", a folder
                // GetInstalledManuals skips because its name starts with "_".
                SaveToFile(packagezip, ProgramProperties.RExtensionPackagesFolder + "/_ToInstall", Pack + ".zip");
                string XE = ProgramProperties.RExtensionPackagesFolder + "/_ToInstall/" + Pack + ".zip";
                string VV = Helper.GetRandomTempPath();
                // Extracts into a fresh temporary folder and copies the result into the user
                // library, overwriting existing files; failing to delete the temporary folder
                // afterwards is ignored.
                System.IO.Compression.ZipFile.ExtractToDirectory(XE, VV);
                Helper.DirectoryCopy(VV, ProgramProperties.RUserLibraryPath, true, true);
                try
                {
                    System.IO.Directory.Delete(VV, true);
                }
                catch (Exception EEW) { }
            }
            catch (Exception e)
            {
                // Download and unpack errors are shown with the URL that was tried and are not
                // thrown on, so InstallLibraries learns of them only through its second require
                // check.
                System.Windows.Forms.MessageBox.Show(URL2 + Environment.NewLine + e.Message);
            }
        }
        /// <summary>
        /// Each entry is either a path to a local .tar.gz file or a package name whose tarball is
        /// downloaded from BaseURL; both are gunzipped and untarred into the extension packages
        /// folder, and failures are listed in one message at the end.
        /// </summary>
        public void InstallManuals(List<string> Manuals, string BaseURL, bool CheckExists, RWizardMainForm MainForm)
        {
            List<string> installedpackages = new List<string>();
            if (CheckExists)
                installedpackages = GetInstalledPackages();
            List<string> installed_manuals = new List<string>();
            foreach (string s in Manuals)
            {
                MainForm.SetWaitInfo("Installing package manual " + s);
                System.Windows.Forms.Application.DoEvents();
                string path = s;
                // For a local file, the name without its last 7 characters (".tar.gz") gives the
                // base name; the file is copied into the extension folder unless it already is
                // that file, compared case-insensitively with '/' separators.
                if (System.IO.File.Exists(path))
                {
                    string[] sss = path.Split(new char[] { '/', '\\' });
                    string ss = sss[sss.Length - 1];
                    string ss2 = ss.Substring(0, ss.Length - 7);
                    string zzz = ProgramProperties.RExtensionPackagesFolder + "/" + ss;
                    path = path.Replace('\\', '/');
                    zzz = zzz.Replace('\\', '/');
                    if (path.ToLowerInvariant() != zzz.ToLowerInvariant())
                    {
                        System.IO.File.Copy(path, zzz, true);
                    }
                    // Decompress turns "<name>.tar.gz" into "<name>.tar"; after extraction both
                    // files are deleted from the extension folder, leaving only the unpacked
                    // package folder.
                    System.IO.FileInfo File2 = new System.IO.FileInfo(ProgramProperties.RExtensionPackagesFolder + "/" + ss);
                    Decompress(File2);
                    Helper.ExtractTar(ProgramProperties.RExtensionPackagesFolder + "/" + ss2 + ".tar", ProgramProperties.RExtensionPackagesFolder);
                    System.IO.File.Delete(ProgramProperties.RExtensionPackagesFolder + "/" + ss2 + ".tar.gz");
                    System.IO.File.Delete(ProgramProperties.RExtensionPackagesFolder + "/" + ss2 + ".tar");
                }
                else
                {
                    // With CheckExists, names already installed as R packages are skipped;
                    // ShowInstallPackagesDialog passes false, so every selected manual is
                    // downloaded.
                    if (CheckExists)
                        if (installedpackages.Contains(s))
                            continue;
                    try
                    {
                        string url = CranBaseURL2 + "/" + s + "/index.html";
                        EnableTls12();
                        System.Net.WebClient wc = new System.Net.WebClient();
                        byte[] ByteArray = wc.DownloadData(url);
                        System.Text.UTF8Encoding NN = new System.Text.UTF8Encoding();
                        string sz = NN.GetString(ByteArray);
                        // Same backwards walk as in InstallManually, but prepended to "tar.gz", so
                        // a link ending in "/foo_1.2.3.tar.gz" gives "foo_1.2.3.tar.gz" as the
                        // file to fetch from BaseURL.
                        int ii = sz.IndexOf(".tar.gz");
                        string qq = "tar.gz";
                        while (true)
                        {
                            char ch = sz[ii];
                            if (ch == '/')
                                break;
                            qq = ch.ToString() + qq;
                            ii--;
                            if (ii == 0)
                                break;
                        }
                        string URL2 = BaseURL + "/" + qq;
                        byte[] packagezip = DownloadPackage(URL2);
                        // The download is saved as "<package>.tar.gz" regardless of the versioned
                        // file name, so the later .tar and delete paths can be built from the
                        // package name alone.
                        SaveToFile(packagezip, ProgramProperties.RExtensionPackagesFolder, s + ".tar.gz");
                        System.IO.FileInfo File2 = new System.IO.FileInfo(ProgramProperties.RExtensionPackagesFolder + "/" + s + ".tar.gz");
                        Decompress(File2);
                        Helper.ExtractTar(ProgramProperties.RExtensionPackagesFolder + "/" + s + ".tar", ProgramProperties.RExtensionPackagesFolder);
                        System.IO.File.Delete(ProgramProperties.RExtensionPackagesFolder + "/" + s + ".tar.gz");
                        System.IO.File.Delete(ProgramProperties.RExtensionPackagesFolder + "/" + s + ".tar");
                    }
                    catch (Exception e)
                    {
                        // Despite its name, installed_manuals collects the packages whose download
                        // or unpacking threw, and only those are reported below.
                        installed_manuals.Add(s);
                    }
                }
            }
            if (installed_manuals.Count > 0)
            {
                // Failed names are joined with "; ", so ["a", "b"] appears as "a; b" in the
                // message.
                string s = "";
                int j = 0;
                foreach (string ss in installed_manuals)
                {
                    if (j != 0)
                        s+="; ";
                    s += ss;
                    j++;
                }
                System.Windows.Forms.MessageBox.Show("It was not possible to download the following package manuals:" + Environment.NewLine + Environment.NewLine + s + Environment.NewLine + Environment.NewLine + "Download the tar.gz file of the missing packages showed above from CRAN and install them using the menu \"Install package manual from local  .tar.gz\"" + Environment.NewLine, "Information", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

            }
            // After any manual changes the command reference reloads its extension packages, and a
            // saved RManuals.sav in AppDataPath is deleted if present.
            RCommandRef.LoadExtensionPackages();
            if (Helper.FileExists(ProgramProperties.AppDataPath+"/RManuals.sav"))
            {
                System.IO.File.Delete(ProgramProperties.AppDataPath + "/RManuals.sav");
            }
        }
        /// <summary>
        /// Gunzips a file next to itself by dropping its last extension, so "x.tar.gz" becomes
        /// "x.tar"; File.Create overwrites an existing file of that name, and the using blocks
        /// close all three streams even on error.
        /// </summary>
        public static void Decompress(System.IO.FileInfo fileToDecompress)
        {
            using (System.IO.FileStream originalFileStream = fileToDecompress.OpenRead())
            {
                string currentFileName = fileToDecompress.FullName;
                string newFileName = currentFileName.Remove(currentFileName.Length - fileToDecompress.Extension.Length);

                using (System.IO.FileStream decompressedFileStream = System.IO.File.Create(newFileName))
                {
                    using (System.IO.Compression.GZipStream decompressionStream = new System.IO.Compression.GZipStream(originalFileStream, System.IO.Compression.CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedFileStream);
                        Console.WriteLine("Decompressed: {0}", fileToDecompress.Name);
                    }
                }
            }
        }
        /// <summary>
        /// Increments part IncWhat (1, 2 or 3) of a version and resets the lower parts to 0, but
        /// leaves a part at -1, which marks it as absent. For example 1.4.2 with IncWhat 2 gives
        /// 1.5.0, while 1.4 stored as V3 = -1 gives 1.5 with V3 still -1.
        /// </summary>
        private void IncVersion(ref int V1, ref int V2, ref int V3, int IncWhat)
        {
            switch (IncWhat)
            {
                case 3:
                    V3++;
                    break;
                case 2:
                    V2++;
                    if (V3 != -1)
                        V3 = 0;
                    break;
                case 1:
                    V1++;
                    if (V2 != -1)
                        V2 = 0;
                    if (V3 != -1)
                        V3 = 0;
                    break;
            }
        }
        /// <summary>
        /// Adds one to the lowest part that is not -1, carrying into the next higher part when a
        /// part reaches 25. For example 1.24 (V3 and V4 -1) steps V2 to 25, which resets it to 0
        /// and gives 2.0; with all lower parts at -1 only V1 grows, without a limit.
        /// </summary>
        private void IncVersion(ref int V1, ref int V2, ref int V3, ref int V4)
        {
            if (V4 != -1)
            {
                V4++;
                if (V4 == 25)
                {
                    V3++;
                    V4 = 0;
                    if (V3 == 25)
                    {
                        V2++;
                        V3 = 0;
                        if (V2 == 25)
                        {
                            V1++;
                            V2 = 0;
                        }
                    }
                }
            }
            else
            {
                if (V3 != -1)
                {
                    V3++;
                    if (V3 == 25)
                    {
                        V2++;
                        V3 = 0;
                        if (V2 == 25)
                        {
                            V1++;
                            V2 = 0;
                        }
                    }
                }
                else
                {
                    if (V2 != -1)
                    {
                        V2++;
                        if (V2 == 25)
                        {
                            V1++;
                            V2 = 0;
                        }
                    }
                    else
                    {
                        V1++;
                    }
                }
            }
        }
        /// <summary>
        /// Reads the package list from "_Config/RequiredPackages.txt" under the startup folder; if
        /// the file does not exist an empty list is returned instead of an error.
        /// </summary>
        public static List<string> GetPackagesRequiredByRWizard()
        {
            string path = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "_Config", "RequiredPackages.txt");
            if (!System.IO.File.Exists(path))
                return new List<string>();
            List<string> packages = Helper.ReadTextFile2(path);
            return packages;
        }     
    }
}
