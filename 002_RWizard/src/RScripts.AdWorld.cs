/*
 * Belongs to the script editor control: it builds R region objects from a model call, runs single
 * statements against the R engine, handles editor shortcuts and turns parse results into trees for
 * display. LoadAdworld scans the command text for an Area argument and an exclude argument and
 * resolves each listed region against selection databases. It then hands the polygons to
 * Helper.BuildAdworld under the R names adworld1 and adworld2. Execute applies per-statement rules
 * (graphics-device and sink flags, a CRAN check before install.packages, joining of pipe lines)
 * and then dispatches on EvaluationMethod. The tree methods copy function-call nodes out of a full
 * parse tree, and LookForFunctions2 builds that tree from classified script lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using RDotNet;
using ModestRLib.Geometry;
using System.Drawing;

namespace RWizard
{
    public partial class RScripts : UserControl
    {
        #region AdWorld

        /// <summary>
        /// Works only on the text of the call in c. Its side effects in the R session are: adworld1
        /// is made to exist, the adworld data set is loaded, adworld1 is rebuilt from the Area=
        /// list and adworld2 from the exclude= list. Exceptions thrown after the data set is loaded
        /// are caught and ignored, so objects assigned before the failure remain as they were.
        /// </summary>
        public void LoadAdworld(string c)
        {
            // R's ls() lists the session's objects. adworld1 is created as NULL only when it is
            // absent, so an adworld1 from an earlier call is kept unless the Area branch below
            // rebuilds it.
            bool adworldExists = false;
            List<string> lst = Engine.EvaluateIntern("ls()");
            foreach (string s in lst)
            {
                if (s == "adworld1")
                {
                    adworldExists = true;
                    break;
                }
            }

            if (!adworldExists)
                Engine.EvaluateIntern("adworld1<-NULL");
            // The adworld data set is loaded before any region lookup, whether or not Area or
            // exclude arguments are present.
            EvaluateIntern2("data(adworld)");
            try
            {
                // Only the spellings "Area=", "Area =" and "Area  =" are recognised. They are
                // tried in that order, and the start offset moves past the "=" by the pattern
                // length: 5, 6 or 7.
                if (c.Contains("Area=") || c.Contains("Area =") || c.Contains("Area  ="))
                {
                    bool standardWorld = false;
                    int from = c.IndexOf("Area=");
                    if (!(from == -1))
                        from += 5;
                    if (from == -1)
                    {
                        from = c.IndexOf("Area =");
                        if (from != -1)
                            from += 6;
                    }
                    if (from == -1)
                    {
                        from = c.IndexOf("Area  =");
                        from += 7;
                    }

                    // Skips any spaces between "=" and the value.
                    while (c[from] == ' ')
                        from++;
                    string wanted = "";
                    // A value starting with 'c' is read as a c(...) vector. The two increments
                    // skip "c(", and kl starts at 1 for that skipped parenthesis so nested calls
                    // are copied whole, stopping at the matching ')'. Example: Area = c("A", "B")
                    // gives wanted = "A", "B" with the quotes still in.
                    if (c[from] == 'c')
                    {
                        from++;
                        from++;
                        int kl = 1;
                        for (int i = from; i < c.Length; i++)
                        {
                            if (c[i] == '(')
                                kl++;
                            if (c[i] == ')')
                            {
                                kl--;
                                if (kl == 0)
                                    break;
                            }
                            wanted += c[i];
                        }
                    }
                    else
                    {
                        // Otherwise a single quoted string is expected. Quote characters are
                        // counted rather than copied, and reading stops at the second one, so Area
                        // = "Z" yields Z. Any non-quote text before the first quote is copied as
                        // well.
                        int top = 0;
                        for (int i = from; i < c.Length; i++)
                        {
                            if (c[i] == '\"')
                                top++;
                            else
                                wanted += c[i];
                            if (top == 2)
                                break;
                        }
                    }
                    // World is accepted both bare and quoted because the c(...) branch keeps
                    // quotes. In that case no database lookup is done, adworld1 is left as it is,
                    // and only adworld2 is reset below.
                    wanted = wanted.Trim();
                    if (wanted == "World" || wanted == "\"World\"")
                    {
                        standardWorld = true;
                    }
                    if (!standardWorld)
                    {
                        List<string> notFound = new List<string>();
                        // values holds one entry per comma-separated region as returned by
                        // Helper.SplitAndRemove. Each entry is used both for matching and, with
                        // its chosen node, to build an AdWorldEntry2.
                        List<string> values = Helper.SplitAndRemove(wanted, ',', '"');
                        // The first database path comes from settings. When it is empty or the
                        // file is missing, the user is asked to pick one, and cancelling returns
                        // from the whole method, so neither adworld1 nor adworld2 is rebuilt.
                        string file = ProgramProperties.ModestRPreSelectionsPath;
                        if (file == "" || !File.Exists(file))
                        {
                            OpenFileDialog rol = new OpenFileDialog();
                            rol.Title = "Please specifie ModestRPreSelections.BD location";
                            DialogResult rey = rol.ShowDialog();
                            if (rey == DialogResult.Cancel)
                                return;
                            file = rol.FileName;
                        }
                        TorleNo.ModestRSelectionsDB MRSel = new TorleNo.ModestRSelectionsDB(file, TorleNo.ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
                        List<TorleNo.MRSelectionNode> tod = MRSel.ListaCompletaNodos();
                        // A null node list is treated as empty, which sends every entry to
                        // notFound unless the second database resolves it.
                        if (tod == null) tod = new List<TorleNo.MRSelectionNode>();
                        List<AdWorldEntry2> awc = new List<AdWorldEntry2>();
                        foreach (string s in values)
                        {
                            string s1 = s.Trim();
                            // An entry may be a path of names joined by
                            // ProgramProperties.AdWorldSeparator. Only its last part is compared,
                            // exactly and case-sensitively, with each node's Nombre, and only
                            // nodes with TieneSeleccion set become candidates.
                            string[] temp = s1.Split(ProgramProperties.AdWorldSeparator);
                            string s2 = temp[temp.Length - 1];
                            List<TorleNo.MRSelectionNode> needle = new List<TorleNo.MRSelectionNode>();
                            foreach (TorleNo.MRSelectionNode n in tod)
                            {
                                if (s2 == n.Nombre)
                                {
                                    if (n.TieneSeleccion)
                                    {
                                        needle.Add(n);
                                    }
                                }
                            }
                            // A single candidate is taken directly. Any leading path parts of the
                            // entry are not checked against its ancestors in this case.
                            if (needle.Count == 1)
                            {
                                awc.Add(new AdWorldEntry2(needle[0], s));
                            }
                            else if (needle.Count > 0)
                            {
                                // With several candidates, each one's full ancestor path is built
                                // and tested against all parts of the entry, and only covering
                                // candidates go into compound.
                                List<AdWorldEntry> compound = new List<AdWorldEntry>();
                                foreach (TorleNo.MRSelectionNode cn in needle)
                                {
                                    string indicator = cn.Nombre;
                                    TorleNo.MRSelectionNode cn2 = cn;
                                    long p = 0;
                                    // Climbs through Padre links with FindNode, prepending each
                                    // parent's Nombre. A Padre of -1 marks the top and ends the
                                    // climb. Example: node X under Y under Z gives indicator
                                    // Z<sep>Y<sep>X.
                                    do
                                    {
                                        p = cn2.Padre;
                                        cn2 = FindNode(ref tod, p);
                                        if (p != -1)
                                            indicator = cn2.Nombre + ProgramProperties.AdWorldSeparator + indicator;
                                        else
                                            break;
                                    } while (p != -1);
                                    // Every part of the entry must match a distinct part of the
                                    // candidate's path. A matched part is removed, so a name
                                    // repeated in the entry must occur twice in the path. Order is
                                    // not checked. Example: entry Y<sep>X is covered by
                                    // Z<sep>Y<sep>X, while Q<sep>X is not.
                                    string[] indsplit = indicator.Split(ProgramProperties.AdWorldSeparator);
                                    List<string> templ = new List<string>();
                                    foreach (string sbl in indsplit)
                                        templ.Add(sbl);
                                    bool finish = true;
                                    foreach (string sl in temp)
                                    {
                                        bool good = false;
                                        foreach (string st in templ)
                                        {
                                            if (sl == st)
                                            {
                                                good = true;
                                                break;
                                            }
                                        }
                                        if (good)
                                            templ.Remove(sl);
                                        else
                                        {
                                            finish = false;
                                            break;
                                        }
                                    }
                                    if (finish)
                                        compound.Add(new AdWorldEntry(indicator, cn));
                                }
                                // No candidate's path covers the entry, so it goes to notFound,
                                // where the second database may still resolve it.
                                if (compound.Count == 0)
                                {
                                    notFound.Add(s); //Not Found in data base
                                }
                                else if (compound.Count == 1)
                                {
                                    awc.Add(new AdWorldEntry2(compound[0].Node, s));
                                }
                                else
                                {
                                    // With several covering paths, the first entry is chosen whose
                                    // Name is no longer than any other's and for which
                                    // PlaceContains(other, this) holds against every other entry.
                                    // Entries with the same Clave are skipped in that comparison.
                                    bool m = false;
                                    foreach (AdWorldEntry ad in compound)
                                    {
                                        bool lev = true;
                                        foreach (AdWorldEntry ad2 in compound)
                                        {
                                            if (ad.Node.Clave == ad2.Node.Clave)
                                                continue;
                                            else
                                            {
                                                if (ad.Name.Length > ad2.Name.Length)
                                                {
                                                    lev = false;
                                                    break;
                                                }
                                                else
                                                {
                                                    if (!PlaceContains(ad2.Name, ad.Name))
                                                    {
                                                        lev = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        if (lev)
                                        {
                                            awc.Add(new AdWorldEntry2(ad.Node, s));
                                            m = true;
                                            break;
                                        }
                                    }
                                    // When no entry qualifies, the user picks one in the modal
                                    // AdWorldDuplicates dialog, and the item returned by
                                    // GetSelectedItem after it closes is used.
                                    if (!m)
                                    {
                                        AdWorldDuplicates awd = new AdWorldDuplicates(compound);
                                        awd.ShowDialog();
                                        awc.Add(new AdWorldEntry2(awd.GetSelectedItem().Node, s));
                                    }
                                }
                            }
                            else if (needle.Count == 0)
                            {
                                notFound.Add(s); //not found in data base
                            }
                        }
                        // A second database, used only if its file exists, is searched for entries
                        // still in notFound. No file dialog is shown for it, and it is skipped
                        // silently when absent.
                        string file2 = ProgramProperties.ModestRPreSelectionsPath2;
                        if (File.Exists(file2))
                        {
                            MRSel = new TorleNo.ModestRSelectionsDB(file2, TorleNo.ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
                            tod = MRSel.ListaCompletaNodos();
                            if (tod == null) tod = new List<TorleNo.MRSelectionNode>();
                            foreach (string s in values)
                            {
                                // Entries already resolved from the first database are not looked
                                // up again, so they cannot gain a second node.
                                if (!notFound.Contains(s))
                                    continue;
                                string s1 = s.Trim();
                                string[] temp = s1.Split(ProgramProperties.AdWorldSeparator);
                                string s2 = temp[temp.Length - 1];
                                List<TorleNo.MRSelectionNode> needle = new List<TorleNo.MRSelectionNode>();
                                foreach (TorleNo.MRSelectionNode n in tod)
                                {
                                    if (s2 == n.Nombre)
                                    {
                                        if (n.TieneSeleccion)
                                        {
                                            needle.Add(n);
                                        }
                                    }
                                }
                                if (needle.Count == 1)
                                {
                                    if (notFound.Contains(s))
                                        notFound.Remove(s);
                                    awc.Add(new AdWorldEntry2(needle[0], s));
                                }
                                else if (needle.Count > 0)
                                {
                                    // The entry leaves notFound before its paths are checked. It
                                    // is added back below if no path covers it, so the warning
                                    // still lists it.
                                    if (notFound.Contains(s))
                                        notFound.Remove(s);

                                    List<AdWorldEntry> compound = new List<AdWorldEntry>();

                                    foreach (TorleNo.MRSelectionNode cn in needle)
                                    {
                                        string indicator = cn.Nombre;
                                        TorleNo.MRSelectionNode cn2 = cn;
                                        long p = 0;
                                        do
                                        {
                                            p = cn2.Padre;
                                            cn2 = FindNode(ref tod, p);
                                            if (p != -1)
                                                indicator = cn2.Nombre + ProgramProperties.AdWorldSeparator + indicator;
                                            else
                                                break;
                                        } while (p != -1);
                                        string[] indsplit = indicator.Split(ProgramProperties.AdWorldSeparator);
                                        List<string> templ = new List<string>();
                                        foreach (string sbl in indsplit)
                                            templ.Add(sbl);
                                        bool finish = true;
                                        foreach (string sl in temp)
                                        {
                                            bool good = false;
                                            foreach (string st in templ)
                                            {
                                                if (sl == st)
                                                {
                                                    good = true;
                                                    break;
                                                }
                                            }
                                            if (good)
                                                templ.Remove(sl);
                                            else
                                            {
                                                finish = false;
                                                break;
                                            }
                                        }
                                        if (finish)
                                            compound.Add(new AdWorldEntry(indicator, cn));
                                    }
                                    if (compound.Count == 0)
                                    {
                                        notFound.Add(s);
                                    }
                                    else if (compound.Count == 1)
                                    {
                                        awc.Add(new AdWorldEntry2(compound[0].Node, s));
                                    }
                                    else
                                    {
                                        bool m = false;
                                        foreach (AdWorldEntry ad in compound)
                                        {
                                            bool lev = true;
                                            foreach (AdWorldEntry ad2 in compound)
                                            {
                                                if (ad.Node.Clave == ad2.Node.Clave)
                                                    continue;
                                                else
                                                {
                                                    if (ad.Name.Length > ad2.Name.Length)
                                                    {
                                                        lev = false;
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        if (!PlaceContains(ad2.Name, ad.Name))
                                                        {
                                                            lev = false;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            if (lev)
                                            {
                                                awc.Add(new AdWorldEntry2(ad.Node, s));
                                                m = true;
                                                break;
                                            }
                                        }
                                        if (!m)
                                        {
                                            AdWorldDuplicates awd = new AdWorldDuplicates(compound);
                                            awd.ShowDialog();
                                            awc.Add(new AdWorldEntry2(awd.GetSelectedItem().Node, s));
                                        }
                                    }
                                }
                                else if (needle.Count == 0)
                                {
                                    notFound.Add(s);
                                }
                            }
                        }
                        // Unresolved entries are listed in one warning. They are left out of
                        // adworld1 and the rest of the load continues.
                        if (notFound.Count > 0)
                        {
                            string messg = "The following regions could not be found in the data base:" + Environment.NewLine;
                            foreach (string s in notFound)
                            {
                                messg += s + Environment.NewLine;
                            }
                            MessageBox.Show(messg, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                        // Each resolved node contributes the polygons from GetSelectionData under
                        // its entry's FullName. The list and the name adworld1 are then passed to
                        // Helper.BuildAdworld.
                        List<KeyValuePair<string, List<ExPolygonF>>> awm = new List<KeyValuePair<string, List<ExPolygonF>>>();
                        foreach (AdWorldEntry2 sn in awc)
                        {
                            TorleNo.MRSelectionNode rp = sn.SelectionNode;
                            awm.Add(new KeyValuePair<string, List<ExPolygonF>>(sn.FullName, rp.GetSelectionData()));
                        }

                        Helper.BuildAdworld(Engine, awm, "adworld1");
                    }
                    // adworld2 is reset to NULL whenever an Area argument was found, World
                    // included. An exclusion from an earlier call does not carry over unless this
                    // call's exclude argument rebuilds it.
                    Engine.EvaluateIntern("adworld2<-NULL");
                }
                // The exclude argument is read the same way as Area. The offsets past "=" are 8, 9
                // or 10 for the three recognised spellings.
                if (c.Contains("exclude=") || c.Contains("exclude =") || c.Contains("exclude  ="))
                {
                    int from = c.IndexOf("exclude=");
                    if (!(from == -1))
                        from += 8;
                    if (from == -1)
                    {
                        from = c.IndexOf("exclude =");
                        if (from != -1)
                            from += 9;
                    }
                    if (from == -1)
                    {
                        from = c.IndexOf("exclude  =");
                        from += 10;
                    }

                    while (c[from] == ' ')
                        from++;
                    string wanted = "";
                    if (c[from] == 'c')
                    {
                        from++;
                        from++;
                        int kl = 1;
                        for (int i = from; i < c.Length; i++)
                        {
                            if (c[i] == '(')
                                kl++;
                            if (c[i] == ')')
                            {
                                kl--;
                                if (kl == 0)
                                    break;
                            }
                            wanted += c[i];
                        }
                    }
                    else
                    {
                        int top = 0;
                        for (int i = from; i < c.Length; i++)
                        {
                            if (c[i] == '\"')
                                top++;
                            else
                                wanted += c[i];
                            if (top == 2)
                                break;
                        }
                    }
                    wanted = wanted.Trim();
                    // An exclude of World returns at once. adworld1 is created as NULL if it is
                    // still absent, and adworld2 is left unchanged.
                    if (wanted == "World" || wanted == "\"World\"")
                    {
                        bool adworldexists = false;
                        bool adworld1exists = false;
                        List<string> vlst = Engine.EvaluateIntern("ls()");
                        foreach (string s in vlst)
                        {
                            if (s == "adworld1")
                                adworldexists = true;
                            if (s == "adworld2")
                                adworld1exists = true;
                        }
                        if (!adworldexists)
                            Engine.EvaluateIntern("adworld1<-NULL");
                        return;
                    }

                    List<string> values = Helper.SplitAndRemove(wanted, ',', '"');
                    // Exclusions use only the first database. The same settings path and file
                    // dialog apply, and cancelling returns before adworld2 is built.
                    string file = ProgramProperties.ModestRPreSelectionsPath;
                    if (file == "" || !File.Exists(file))
                    {
                        OpenFileDialog rol = new OpenFileDialog();
                        rol.Title = "Please specifie ModestRPreSelections.BD location";
                        DialogResult rey = rol.ShowDialog();
                        if (rey == DialogResult.Cancel)
                            return;
                        file = rol.FileName;
                    }
                    TorleNo.ModestRSelectionsDB MRSel = new TorleNo.ModestRSelectionsDB(file, TorleNo.ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
                    List<TorleNo.MRSelectionNode> tod = MRSel.ListaCompletaNodos();
                    if (tod == null) tod = new List<TorleNo.MRSelectionNode>();
                    List<TorleNo.MRSelectionNode> awc = new List<TorleNo.MRSelectionNode>();
                    // Unlike Area entries, exclude entries collect the node itself and report each
                    // miss in its own message box. Several candidates with no covering path stop
                    // the whole method, so adworld2 is not built in that case.
                    foreach (string s in values)
                    {
                        string s1 = s.Trim();
                        string[] temp = s1.Split(ProgramProperties.AdWorldSeparator);
                        string s2 = temp[temp.Length - 1];
                        List<TorleNo.MRSelectionNode> needle = new List<TorleNo.MRSelectionNode>();
                        foreach (TorleNo.MRSelectionNode n in tod)
                        {
                            if (s2 == n.Nombre)
                            {
                                if (n.TieneSeleccion)
                                {
                                    needle.Add(n);
                                }
                            }
                        }
                        if (needle.Count == 1)
                        {
                            awc.Add(needle[0]);
                        }
                        else if (needle.Count > 0)
                        {
                            List<AdWorldEntry> compound = new List<AdWorldEntry>();
                            foreach (TorleNo.MRSelectionNode cn in needle)
                            {
                                string indicator = cn.Nombre;
                                TorleNo.MRSelectionNode cn2 = cn;
                                long p = 0;
                                do
                                {
                                    p = cn2.Padre;
                                    cn2 = FindNode(ref tod, p);
                                    if (p != -1)
                                        indicator = cn2.Nombre + ProgramProperties.AdWorldSeparator + indicator;
                                    else
                                        break;
                                } while (p != -1);
                                string[] indsplit = indicator.Split(ProgramProperties.AdWorldSeparator);
                                List<string> templ = new List<string>();
                                foreach (string sbl in indsplit)
                                    templ.Add(sbl);
                                bool finish = true;
                                foreach (string sl in temp)
                                {
                                    bool good = false;
                                    foreach (string st in templ)
                                    {
                                        if (sl == st)
                                        {
                                            good = true;
                                            break;
                                        }
                                    }
                                    if (good)
                                        templ.Remove(sl);
                                    else
                                    {
                                        finish = false;
                                        break;
                                    }
                                }
                                if (finish)
                                    compound.Add(new AdWorldEntry(indicator, cn));
                            }
                            if (compound.Count == 0)
                            {
                                MessageBox.Show(s + " not found in data base");
                                return;
                            }
                            else if (compound.Count == 1)
                            {
                                awc.Add(compound[0].Node);
                            }
                            else
                            {
                                bool m = false;
                                foreach (AdWorldEntry ad in compound)
                                {
                                    bool lev = true;
                                    foreach (AdWorldEntry ad2 in compound)
                                    {
                                        if (ad.Node.Clave == ad2.Node.Clave)
                                            continue;
                                        else
                                        {
                                            if (ad.Name.Length > ad2.Name.Length)
                                            {
                                                lev = false;
                                                break;
                                            }
                                            else
                                            {
                                                if (!PlaceContains(ad2.Name, ad.Name))
                                                {
                                                    lev = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    if (lev)
                                    {
                                        awc.Add(ad.Node);
                                        m = true;
                                        break;
                                    }
                                }
                                if (!m)
                                {
                                    AdWorldDuplicates awd = new AdWorldDuplicates(compound);
                                    awd.ShowDialog();
                                    awc.Add(awd.GetSelectedItem().Node);
                                }
                            }
                        }
                        else if (needle.Count == 0)
                        {
                            // A name with no candidate is only reported. The remaining entries are
                            // still processed and built.
                            MessageBox.Show(s + " not found in data base"); //not found in data base
                        }
                    }
                    // Excluded polygons are keyed by the node's Nombre rather than by the typed
                    // entry before being passed to Helper.BuildAdworld as adworld2.
                    List<KeyValuePair<string, List<ExPolygonF>>> awm = new List<KeyValuePair<string, List<ExPolygonF>>>();
                    foreach (TorleNo.MRSelectionNode n in awc)
                    {
                        awm.Add(new KeyValuePair<string, List<ExPolygonF>>(n.Nombre, n.GetSelectionData()));
                    }
                    Helper.BuildAdworld(Engine, awm, "adworld2");
                    // adworld1 is created as NULL after the build if ls() still does not list it,
                    // so later code can refer to both names.
                    bool adworldexists2 = false;
                    bool adworld1exists2 = false;
                    List<string> vlst2 = Engine.EvaluateIntern("ls()");
                    foreach (string s in vlst2)
                    {
                        if (s == "adworld1")
                            adworldexists2 = true;
                        if (s == "adworld2")
                            adworld1exists2 = true;
                    }
                    if (!adworldexists2)
                        Engine.EvaluateIntern("adworld1<-NULL");
                }
            }
            catch (Exception)
            {
            }

        }

        #endregion

        #region running Code

        /// <summary>
        /// Run the given script.
        /// </summary>
        private bool Execute(string ScriptText)
        {
            // Red error colouring and the refresh and clean buttons are turned on before any
            // check. They take effect even when the statement is rejected or deferred below.
            ROutput.ShowError = true;
            // Trailing semicolons are stripped so the prefix and suffix tests below see the
            // statement itself.
            ScriptText = ScriptText.TrimEnd(';');
            MainForm.rDataUserControl1.toolStripButtonRefresh.Enabled = true;
            MainForm.rOutput1.toolStripButtonClean.Enabled = true;
            // Opening a file graphics device sets GraphicFileInCreation. A later dev.off( or
            // graphics.off( clears it, but only after that statement evaluates without an early
            // failure return.
            if (ScriptText.StartsWith("jpeg(") || ScriptText.StartsWith("bmp(") || ScriptText.StartsWith("png(") ||
                ScriptText.StartsWith("tiff(") || ScriptText.StartsWith("bitmap(") || ScriptText.StartsWith("pdf("))
            {
                GraphicFileInCreation = true;
            }
            // The first sink( call sets SinkInCreation. A sink( while the flag is set marks
            // noSink, which clears SinkInCreation at the normal end and in the exception handler.
            // Example: sink("a.txt") sets the flag, and the next sink() clears it.
            bool noSink = false;
            if (ScriptText.StartsWith("sink("))
            {
                if (!SinkInCreation)
                    SinkInCreation = true;
                else
                    noSink = true;
            }

            // A single package name is checked against CRAN first. The name is the text up to the
            // first comma, with spaces, line breaks, ')' and quotes trimmed:
            // install.packages("pkg", dep = TRUE) gives pkg. A c(...) vector skips the check, and
            // a rejected name shows a warning and returns false without evaluating.
            if (ScriptText.StartsWith("install.packages("))
            {
                string pkg = ScriptText.Substring("install.packages(".Length);
                if (pkg.Contains(",")) pkg = pkg.Substring(0, pkg.IndexOf(','));
                pkg = pkg.Trim(' ', '\n', '\r', ')', '"');
                if (!pkg.StartsWith("c(") && !Helper.PackageExistsOnCran(Engine, pkg))
                {
                    System.Windows.Forms.MessageBox.Show("The package " + pkg + " seems not to be available on the CRAN. Please check if the package name is spelled correctly.", 
                                                        "Package not found", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }

            // A statement ending in %>%, %T>% or %$% is appended to DeferString and reported as
            // success without running. The next statement that does not end in one is appended and
            // the whole buffer runs at once. Example: "x %>%" then "head()" runs "x %>%head()".
            if (ScriptText.Trim().EndsWith("%>%") || ScriptText.Trim().EndsWith("%T>%") || ScriptText.Trim().EndsWith("%$%"))
            {
                DeferString += ScriptText;
                return true;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(DeferString))
                {
                    DeferString += ScriptText;
                    ScriptText = DeferString;
                    DeferString = "";
                }
            }

            // Console output is switched on before dispatch so the engine's output for this
            // statement reaches the ROutput control.
            RConsole.ConsoleOutputEnabled = true;
            try
            {
                // In every evaluating branch, a true result from the engine is handled as a
                // failure. sink.reset() is evaluated and, unless ContinueWithError is set, false
                // is returned at once, which skips the graphics-flag reset, the noSink reset and
                // CloseEmptyPlots.
                switch (EvaluationMethod)
                {
                    case EvaluationMethod.Parse:
                        bool ZED = false;
                        // In Parse mode, statements starting with print go through
                        // EvaluateScriptMode and all others through Evaluate.
                        if (ScriptText.StartsWith("print"))
                            ZED = Engine.EvaluateScriptMode(ScriptText, true, ROutput);
                        else
                            ZED = Engine.Evaluate(ScriptText, true, true, ROutput);
                        if (ZED)
                        {
                            Engine.EvaluateIntern("sink.reset()");
                            if (!ProgramProperties.ContinueWithError)
                            {
                                return false;
                            }
                        }
                        break;
                    case EvaluationMethod.Eager:
                        // Eager mode runs only when the current editor tab has text. The test is
                        // on the tab's text, not on ScriptText.
                        if (CurrentScriptTextBox.Text != "")
                        {
                            bool ZEE = Engine.Evaluate(ScriptText, true, true, ROutput);
                            if (ZEE)
                            {
                                Engine.EvaluateIntern("sink.reset()");
                                if (!ProgramProperties.ContinueWithError)
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    case EvaluationMethod.RGui:
                        RConsole.ConsoleOutputEnabled = true;
                        bool ZEG = false;
                        // In RGui mode, Evaluate is used while a sink is open and
                        // EvaluateScriptMode otherwise.
                        if (SinkInCreation)
                            ZEG = Engine.Evaluate(ScriptText, true, true, ROutput);
                        else
                            ZEG = Engine.EvaluateScriptMode(ScriptText, true, ROutput);
                        if (ZEG)
                        {
                            Engine.EvaluateIntern("sink.reset()");
                            if (!ProgramProperties.ContinueWithError)
                            {
                                return false;
                            }
                        }
                        break;
                    // ScriptMode evaluates nothing here, so the method falls through to the final
                    // steps and returns true.
                    case EvaluationMethod.ScriptMode:
                        break;
                }

                if (ScriptText.StartsWith("dev.off(") || ScriptText.StartsWith("graphics.off("))
                {
                    GraphicFileInCreation = false;
                }
            }
            catch (Exception e)
            {
                // An exception is shown together with the failing statement. The method then
                // returns false after the noSink reset.
                MessageBox.Show("Error executing the following command: " + Environment.NewLine + ScriptText + Environment.NewLine + e.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (noSink)
                    SinkInCreation = false;
                return false;
            }
            if (noSink)
                SinkInCreation = false;
            // Reached only on success, or on failure with ContinueWithError set, so empty plot
            // windows are closed after each such statement.
            rGraphicWindow.CloseEmptyPlots();
            return true;
        }

        /// <summary>
        /// Key press CTRL + R
        /// </summary>
        private void richTextBoxCommand_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                CurrentScriptTextBox.SelectAll();
            }

            // Ctrl+R runs the editor script through ExecuteNew or Execute() depending on
            // UseRParser. It runs only when the engine reports ReadyForEvaluation and the editor
            // is not empty. Handled is set first, so the box ignores the key even when nothing
            // runs.
            if (e.Control == true && e.KeyCode == System.Windows.Forms.Keys.R)
            {
                e.Handled = true;
                if (!Engine.ReadyForEvaluation)
                    return;
                if (CurrentScriptTextBox.Text != "")
                {
                    if (ProgramProperties.UseRParser)
                        ExecuteNew();
                    else
                        Execute();
                }
            }
            // Ctrl+Q only sets Cancel. Nothing in this method stops a running evaluation.
            if (e.Control == true && e.KeyCode == System.Windows.Forms.Keys.Q)
            {
                Cancel = true;
            }

            // Undo and Redo go through the editor's own UNDO and REDO and set FnTreeNeedsUpdate
            // because the script text changes.
            if (e.Control == true && e.KeyCode == System.Windows.Forms.Keys.Z)
            {
                CurrentScriptTextBox.UNDO();
                FnTreeNeedsUpdate = true;
            }
            if (e.Control == true && e.KeyCode == System.Windows.Forms.Keys.Y)
            {
                CurrentScriptTextBox.REDO();
                FnTreeNeedsUpdate = true;
            }
            if (e.Control == true && e.KeyCode == System.Windows.Forms.Keys.B)
            {
                toolStripButtonSearchReplace.PerformClick();
            }
            // KeyData compares the whole chord, so only plain Ctrl+V matches here, not
            // Ctrl+Shift+V. The tab page is reached through the box's Tag, and its own Tag is an
            // object[] whose second item becomes true while items 0 and 2 are kept. A "*" is
            // appended to item 0 as the tab text.
            if (e.KeyData == (Keys.Control | Keys.V))
            {
                RichTextBox er = (RichTextBox)sender;
                TabPage tpgr = (TabPage)er.Tag;
                object[] objsr = (object[])tpgr.Tag;
                tpgr.Tag = new object[] { objsr[0], true, objsr[2] };
                tpgr.Text = objsr[0] + "*";
                FnTreeNeedsUpdate = true;
            }
            // Handled stops the box's own paste, so only Paste_Click acts on the key. This also
            // catches Ctrl+V with extra modifiers that the previous test skipped.
            if (e.Control == true && e.KeyCode == System.Windows.Forms.Keys.V)
            {
                Paste_Click(this, new EventArgs());
                e.Handled = true;
            }
            // Any key pressed without Ctrl, navigation keys included, marks the tab modified in
            // the same way and enables Undo.
            if (!e.Control)
            {
                RichTextBox er = (RichTextBox)sender;
                TabPage tpgr = (TabPage)er.Tag;
                object[] objsr = (object[])tpgr.Tag;
                tpgr.Tag = new object[] { objsr[0], true, objsr[2] };
                tpgr.Text = objsr[0] + "*";
                FnTreeNeedsUpdate = true;
                toolStripButtonUndo.Enabled = true;
            }
        }

        /// <summary>
        /// Applies the same modified marking to the current editor for changes that do not come
        /// through key handling. It assumes the box's Tag is its TabPage and that page's Tag is the
        /// three-item object[].
        /// </summary>
        public void CurrentScriptChanged()
        {
            SyntaxRichTextBox thiis = CurrentScriptTextBox;
            TabPage tpgr = (TabPage)thiis.Tag;
            object[] objsr = (object[])tpgr.Tag;
            tpgr.Tag = new object[] { objsr[0], true, objsr[2] };
            tpgr.Text = objsr[0] + "*";
            FnTreeNeedsUpdate = true;
        }

        /// <summary>
        /// Uses the same choice of parser as Ctrl+R but without the ReadyForEvaluation and
        /// empty-editor checks.
        /// </summary>
        private void toolStripButtonExe_Click(object sender, EventArgs e)
        {
            if (ProgramProperties.UseRParser)
                ExecuteNew();
            else
                Execute();
        }

        #endregion

        #region function tree

        /// <summary>
        /// Copies nodes whose text starts with "Function" into FnTree while keeping their nesting.
        /// A copy is cloned without children, loses the "Function:" prefix, keeps a Tag pointing to
        /// its source, and has the source's descendants searched under it. Other nodes are skipped,
        /// but their children are searched at the same level. Example: Root &gt; S &gt; Function:f
        /// &gt; Function:g yields f &gt; g.
        /// </summary>
        public void FillFuncionTree(System.Windows.Forms.TreeNode FullTree, System.Windows.Forms.TreeNode FnTree)
        {
            if (FullTree.Text.StartsWith("Function"))
            {
                System.Windows.Forms.TreeNode Fn = (System.Windows.Forms.TreeNode)FullTree.Clone();
                Fn.Text = FullTree.Text.Substring("Function:".Length);
                Fn.Tag = FullTree;
                Fn.Nodes.Clear();
                // A source node's DarkBlue background becomes DarkBlue text on FnTree's
                // background. Any other function node gets gray text.
                if (Fn.BackColor == Color.DarkBlue)
                {
                    Fn.BackColor = FnTree.BackColor;
                    Fn.ForeColor = Color.Black;
                    Fn.ForeColor = Color.DarkBlue;
                }
                else
                {
                    Fn.BackColor = FnTree.BackColor;
                    Fn.ForeColor = Color.Gray;

                }
                FnTree.Nodes.Add(Fn);

                foreach (System.Windows.Forms.TreeNode t in FullTree.Nodes)
                {
                    FillFuncionTree(t, FnTree.Nodes[FnTree.Nodes.Count - 1]);
                }
            }
            else
            {
                foreach (System.Windows.Forms.TreeNode t in FullTree.Nodes)
                {
                    FillFuncionTree(t, FnTree);
                }
            }
        }

        public void FillFuncionTreeNew(System.Windows.Forms.TreeNode FullTree, System.Windows.Forms.TreeNode FnTree)
        {
            // Works like FillFuncionTree on the new parser's tree. A node counts when TreeNodeIs
            // reports SYMBOL_FUNCTION_CALL, and its label is the Text of the ParseInfoRow in its
            // Tag.
            if (TreeNodeIs("SYMBOL_FUNCTION_CALL", FullTree))
            {
                string m = (FullTree.Tag as ParseInfoRow).Text;
                // Calls named c are dropped together with their whole subtree. Functions called
                // inside c(...) therefore never appear in FnTree.
                if (m != "c")
                {
                    // The colour depends on FnExists: known functions get DarkBlue text, unknown
                    // ones gray.
                    bool isFn = FnExists(m);
                    TreeNode Fn = (TreeNode)FullTree.Clone();
                    Fn.Text = (FullTree.Tag as ParseInfoRow).Text;
                    Fn.Tag = FullTree;
                    Fn.Nodes.Clear();
                    if (isFn)
                    {
                        Fn.BackColor = FnTree.BackColor;
                        Fn.ForeColor = Color.Black;
                        Fn.ForeColor = Color.DarkBlue;
                    }
                    else
                    {
                        Fn.BackColor = FnTree.BackColor;
                        Fn.ForeColor = Color.Gray;

                    }
                    FnTree.Nodes.Add(Fn);

                    foreach (TreeNode t in FullTree.Nodes)
                    {
                        FillFuncionTreeNew(t, FnTree.Nodes[FnTree.Nodes.Count - 1]);
                    }
                }
            }
            else
            {
                foreach (TreeNode t in FullTree.Nodes)
                {
                    FillFuncionTreeNew(t, FnTree);
                }
            }
        }

        #endregion

        #region New parser

        /// <summary>
        /// Builds one child of the root per script line, in input order. Each Tag is an object[] of
        /// a Point whose Y is the line number and the line text; the root uses -1 and "Root". Every
        /// node starts as "Type: text(lineNumber)". Statement, Block, IfElse and FunctionDefinition
        /// lines are replaced by their parse result, empty lines and comments turn gray, and any
        /// other type keeps the default node.
        /// </summary>
        public TreeNode LookForFunctions2(List<ScriptLine> ScrLines)
        {
            TreeNode parseFunctionTree = new TreeNode();
            parseFunctionTree.Text = "Root";
            parseFunctionTree.Tag = new object[] { new Point(0, -1), "Root" };

            foreach (ScriptLine scrLine in ScrLines)
            {
                TreeNode res = new TreeNode();
                res.Text = scrLine.Type.ToString() + ": " + scrLine.LineText + "(" + scrLine.LineNumber + ")";
                res.Tag = new object[] { new Point(0, scrLine.LineNumber), scrLine.LineText };
                switch (scrLine.Type)
                {
                    case ScriptLineType.Statement:
                        string s = scrLine.LineText;
                        res = ParseStatement(s, scrLine.LineNumber);
                        parseFunctionTree.Nodes.Add(res);
                        break;
                    case ScriptLineType.EmptyLine:
                        res.ForeColor = Color.Gray;
                        parseFunctionTree.Nodes.Add(res);
                        break;
                    case ScriptLineType.Comment:
                        res.ForeColor = Color.Gray;
                        parseFunctionTree.Nodes.Add(res);
                        break;
                    case ScriptLineType.Block:
                        string st = scrLine.LineText;
                        res = ParseBlock2(st, scrLine.LineNumber);
                        parseFunctionTree.Nodes.Add(res);
                        break;
                    case ScriptLineType.IfElse:
                        string st2 = scrLine.LineText;
                        string st3 = scrLine.LineTextElse;
                        // If/else lines pass both the if text and LineTextElse so ParseIfElse2 can
                        // build both branches under one node.
                        res = ParseIfElse2(st2, st3, scrLine.LineNumber);
                        parseFunctionTree.Nodes.Add(res);
                        break;
                    case ScriptLineType.FunctionDefinition:
                        string st4 = scrLine.LineText;
                        res = ParseFnDef2(st4, scrLine.LineNumber);
                        parseFunctionTree.Nodes.Add(res);
                        break;
                    default:
                        parseFunctionTree.Nodes.Add(res);
                        break;
                }
            }
            return parseFunctionTree;
        }

        #endregion
    }
}
