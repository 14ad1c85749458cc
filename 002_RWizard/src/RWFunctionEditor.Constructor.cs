/*
 * Builds the argument editor form for a function. It picks the variant passed to WriteArgs, then,
 * for each variant, assembles an ordered argument list from the variant's own arguments,
 * manual-extension inclusions and a stored reordering. It lays out one row per argument: a Reset
 * button, a label, and either a TRUE/FALSE radio pair or a text box with an optional picker icon
 * chosen from RCommandReference tables and AppFn. Handlers get their context from control Tag
 * arrays and from shared fields such as ArgValues, DataArgs, TextBoxes and CurrentFn. It then
 * selects a tab, refreshes the views, fills "dec" and schedules any data text.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;


namespace RWizard
{
    public partial class RWFunctionEditor : Form
    {

        
            bool CreateUsingStatement = false;
            string CommandPre = "";
            string CommandPre2 = "";
            bool CVSData = true;
            string DATAName = "";
            bool CreateVIF = false;
            RWizardApplicationsFunction AppFn = null;
            bool _ShowData = true;

            /// <summary>
            /// CM holds the argument menu and CM2 holds only Copy. Both are filled in the
            /// constructor, and each item's Click is wired there to a handler of this form.
            /// </summary>
            ContextMenu CM = new ContextMenu();
            ContextMenu CM2 = new ContextMenu();

            int MouseX = 0;
            int MouseY = 0;

            RFunctionArg CurrentArg = null;

            public bool ManualUpdated = false;
            /// <summary>
            /// Names and values from ArgValues that match no argument in the final ordered list,
            /// stored as two-element {name, value} string arrays. Each layout pass builds a new
            /// list, so after a multi-variant build this field holds the last variant's unknown
            /// arguments.
            /// </summary>
            List<object[]> UnknownArgs = new List<object[]>();
            /// <summary>
            /// Names treated as data arguments. "data" is always added first, then every name in
            /// AppFn.DataArguments, then each argument that has a package-function-variant-argument
            /// entry in RCommandReference.DataArguments. The HashSet drops repeated names.
            /// </summary>
            HashSet<string> DataArgs = new HashSet<string>();

            /// <summary>
            /// Values looked up by argument name. A stored value that is exactly "TRUE" selects the
            /// TRUE radio button, and any other stored value selects FALSE. Keys that match no
            /// argument in the ordered list become unknown arguments with their own orange-red
            /// rows.
            /// </summary>
            Hashtable ArgValues = new Hashtable();
            /// <summary>
            /// For every argument where HasAssignedValue reports no value, the layout passes store
            /// the argument's DefaultValue here under its name.
            /// </summary>
            Hashtable ArgumentValues2 = new Hashtable();
            /// <summary>
            /// Every text box row, for known and unknown arguments alike. A known argument's box
            /// has an object[] Tag whose element 0 is the RFunctionArg. An unknown argument's box
            /// has a string Tag holding its name, and the decimal separator step tells the two
            /// apart by that type.
            /// </summary>
            List<TextBox> TextBoxes = new List<TextBox>();
            /// <summary>
            /// TRUE and FALSE buttons are always added together, so index i of RadioButtons and
            /// index i of RadioButtons2 belong to the same argument row.
            /// </summary>
            List<RadioButton> RadioButtons = new List<RadioButton>();
            List<RadioButton> RadioButtons2 = new List<RadioButton>();

            List<HashSet<string>> ColumnValues = new List<HashSet<string>>();

            /// <summary>
            /// All three switches start true. The constructor adjusts them once from its
            /// GeneratePreCommand parameter.
            /// </summary>
            bool GeneratePreCommand = true;
            bool GeneratePreCommandDataLoad = true;
            bool GeneratePreCommandFilter = true;
            bool StartFromFunctionTree = false;

            /// <summary>
            /// The constructor replaces these with the caller's list objects, so changes made
            /// through either reference are seen by both.
            /// </summary>
            List<string> ArgumentOrder = new List<string>();
            List<string> ArgumentsWithNewLineStart = new List<string>();
            List<string> ArgumentsWithNewLineEnd = new List<string>();

            /// <summary>
            /// Help text box. The constructor docks it into panelFnDocInfoPanel and hooks its
            /// mouse-down and link-click handlers.
            /// </summary>
            private RichTextBoxLinks richTextBoxNodeHelp = new RichTextBoxLinks();

            public Hashtable SingleArgumentsHT = new Hashtable();
            public Hashtable ColorDialogArguments = new Hashtable();
            public Hashtable FontDialogArguments = new Hashtable();
            public Hashtable DataArguments = new Hashtable();
            public Hashtable DataColumnArguments = new Hashtable();
            public Hashtable DataColumnValueArgs = new Hashtable();
            public Hashtable ArgumentOrders = new Hashtable();
            public Hashtable ArgumentDescriptions = new Hashtable();
            public Hashtable ArgumentValues = new Hashtable();
            public Hashtable IncludedArguments = new Hashtable();

            public Hashtable SingleArgumentsHT_Del = new Hashtable();
            public Hashtable ColorDialogArguments_Del = new Hashtable();
            public Hashtable FontDialogArguments_Del = new Hashtable();
            public Hashtable DataArguments_Del = new Hashtable();
            public Hashtable DataColumnArguments_Del = new Hashtable();
            public Hashtable DataColumnValueArgs_Del = new Hashtable();
            public Hashtable ArgumentOrders_Del = new Hashtable();
            public Hashtable ArgumentDescriptions_Del = new Hashtable();
            public Hashtable ArgumentValues_Del = new Hashtable();
            public Hashtable IncludedArguments_Del = new Hashtable();

            /// <summary>
            /// Set true once any argument row gets a data column picker (-66) or a data value
            /// picker (-67). The constructor never resets it.
            /// </summary>
            bool HasVarParameter = false;
            /// <summary>
            /// Set true in the constructor only when non-empty data text is passed in.
            /// </summary>
            bool HadData = false;
            bool HasWith = false;
            /// <summary>
            /// Started only when data text is passed in. It then ticks every 500 ms into
            /// DataTimer_Tick until stopped.
            /// </summary>
            Timer DataTimer = new Timer();

            public ArrayList DataColumNames = new ArrayList();

            private TextBox CurrentFnArgTextBox = null;

            public bool VectorVersion = false;

            /// <summary>
            /// False while the constructor builds controls and set true as its very last step.
            /// Handlers raised during construction, such as the TRUE radio handler, therefore run
            /// while it is still false.
            /// </summary>
            private bool Inited = false;
            private bool NotAllDataLoades = false;

            /// <summary>
            /// Rfunction supplies the variants and their documented arguments, and FunctionVariant
            /// names the preferred variant. AssignedArgs is checked for "dec", RequiredArguments
            /// marks bold labels, and AppFn may be null. rDataUC must not be null because its
            /// CurrentDataCommand is read. The call order matters: InitializeComponent comes before
            /// any form control is configured, WriteArgs before the row layout, and the layout
            /// before UpdateTextBoxValues, ShowCurrentCommand and ShowFunctionHelp.
            /// </summary>
            public RWFunctionEditor(RFunctionMan Rfunction, List<string> UnassignedArgs, Hashtable AssignedArgs, string FunctionVariant, RCommandReference rCommandReference1, List<string> RequiredArguments, RWizardApplicationsFunction AppFn, string Data, bool GeneratePreCommand, List<string> ArgumentOrder, List<string> ArgumentsWithNewLineStart, List<string> ArgumentsWithNewLineEnd, RDataUserControl rDataUC, bool HasWith)
            {
                this.HasWith = HasWith;
                this.ArgumentOrder = ArgumentOrder;
                this.ArgumentsWithNewLineStart = ArgumentsWithNewLineStart;
                this.ArgumentsWithNewLineEnd = ArgumentsWithNewLineEnd;
                if (AppFn != null) {
                    // Makes the two spellings of the variadic argument equivalent: if either "..."
                    // or \dots is read-only, the other spelling is added too. The later
                    // ReadOnlyArguments.Contains(RA.Name) test then matches whichever spelling the
                    // argument uses. This changes AppFn's own list.
                    if(AppFn.ReadOnlyArguments.Contains("...")) AppFn.ReadOnlyArguments.Add("\\dots"); else if (AppFn.ReadOnlyArguments.Contains("\\dots")) AppFn.ReadOnlyArguments.Add("...");

                }
                DataArgs.Add("data");
                if (AppFn != null)
                {
                    foreach(string s in AppFn.DataArguments)
                    {
                        DataArgs.Add(s);
                    }
                }
                // StartFromFunctionTree is the opposite of GeneratePreCommand. When pre-commands
                // are generated, the data-load and filter parts are switched off; otherwise all
                // three switches keep their true defaults.
                StartFromFunctionTree = !GeneratePreCommand;
                this.GeneratePreCommand = GeneratePreCommand;
                if (GeneratePreCommand)
                {
                    GeneratePreCommandDataLoad = false;
                    GeneratePreCommandFilter = false;
                }

                InitializeComponent();
                // The grid gets auto-sized column headers, a 10-pixel row header, and end-of-edit
                // and header-click handlers. It is docked to fill panelDData, so once it is
                // parented the fixed Location no longer decides its position.
                dataGridView111.Name = "dataGridView1";
                dataGridView111.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                dataGridView111.TabIndex = 6;
                dataGridView111.Location = new Point(8, 38);
                dataGridView111.RowHeadersWidth = 10;
                dataGridView111.CellEndEdit += new DataGridViewCellEventHandler(dataGridView1_CellEndEdit);

                dataGridView111.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(dataGridView1_ColumnHeaderMouseClick);
                dataGridView111.Parent = (Control)panelDData;
                dataGridView111.Dock = DockStyle.Fill;

                if (AppFn != null)
                {
                    // The PDF help button is shown only when AppFn names a PDF, and its Tag
                    // carries that value for buttonPDFHelp_Click. With AppFn null the button keeps
                    // the visibility it had after InitializeComponent.
                    if (AppFn.PDF != "")
                    {
                        buttonPDFHelp.Visible = true;
                        buttonPDFHelp.Tag = AppFn.PDF;
                        buttonPDFHelp.Click += new EventHandler(buttonPDFHelp_Click);
                    }
                    else buttonPDFHelp.Visible = false;
                }
                rData1 = rDataUC;
                // The fetch button is shown only when the passed data control already holds a
                // non-empty data command.
                if (rData1.CurrentDataCommand != "")
                {
                    toolStripButtonFetchData.Visible = true;
                }
                else
                {
                    toolStripButtonFetchData.Visible = false;
                }
                richTextBoxNodeHelp.MouseDown += new MouseEventHandler(richTextBoxNodeHelp_MouseDown);
                richTextBoxNodeHelp.Parent = (Control)panelFnDocInfoPanel;
                richTextBoxNodeHelp.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.richTextBoxNodeHelp_LinkClicked);
                richTextBoxNodeHelp.Dock = DockStyle.Fill;

                if (AppFn != null)
                {
                    // The default data button is shown, with the example data in its Tag, only
                    // when AppFn has example data. It is never hidden here, so otherwise it keeps
                    // its earlier visibility.
                    if (AppFn.ExampleData != "")
                    {
                        toolStripButtonDefaultData.Visible = true;
                        toolStripButtonDefaultData.Tag = AppFn.ExampleData;
                    }
                }

                HideWait();
                this.AppFn = AppFn;
                ShowData = true;

                this.rCommandReference1 = rCommandReference1;

                richTextBoxNodeHelp.BackColor = Color.White;

                // CM2 gets only Copy. CM gets Edit description, the Assign item, Reset assignment
                // and Move Up/Down. Assign has no Click handler of its own and only groups its
                // nine submenu entries.
                MenuItem MIcopy = new MenuItem("Copy");
                CM2.MenuItems.Add(MIcopy);
                MIcopy.Click += new EventHandler(MICopy_Click);

                MenuItem MI = new MenuItem("Edit description");
                MI.Click += new EventHandler(MI_Edit_Click);
                CM.MenuItems.Add(MI);


                MenuItem MIA = new MenuItem("Assign");
                CM.MenuItems.Add(MIA);

                MenuItem MISetAsvalues = new MenuItem("Set standard values");
                MISetAsvalues.Click += new EventHandler(MI_SetStandardValues_Click);
                MIA.MenuItems.Add(MISetAsvalues);

                MenuItem MI6 = new MenuItem("Set as data argument");
                MI6.Click += new EventHandler(MI6_Click);
                MIA.MenuItems.Add(MI6);

                // The handler names do not follow menu order: MI3 and MI4 serve single and multi
                // colour, MI5 the font dialog, and MI7 to MI10 the four data column and data value
                // viewers.
                MenuItem MuISingleColor = new MenuItem("Assign to single color selection dialog");
                MuISingleColor.Click += new EventHandler(MI3_Click);
                MIA.MenuItems.Add(MuISingleColor);

                MenuItem MuIMultiColor = new MenuItem("Assign to multi color selection dialog");
                MuIMultiColor.Click += new EventHandler(MI4_Click);
                MIA.MenuItems.Add(MuIMultiColor);

                MenuItem MuIFontDialog = new MenuItem("Assign to font selection dialog");
                MuIFontDialog.Click += new EventHandler(MI5_Click);
                MIA.MenuItems.Add(MuIFontDialog);



                MenuItem MI7 = new MenuItem("Assign to single select data columns viewer");
                MI7.Click += new EventHandler(MI7_Click);
                MIA.MenuItems.Add(MI7);

                MenuItem MI8 = new MenuItem("Assign to multi select data columns viewer");
                MI8.Click += new EventHandler(MI8_Click);
                MIA.MenuItems.Add(MI8);

                MenuItem MI9 = new MenuItem("Assign to single select data values viewer");
                MI9.Click += new EventHandler(MI9_Click);
                MIA.MenuItems.Add(MI9);

                MenuItem MI10 = new MenuItem("Assign to multi select data values viewer");
                MI10.Click += new EventHandler(MI10_Click);
                MIA.MenuItems.Add(MI10);

                MenuItem MIResetAssigment = new MenuItem("Reset assignment");
                MIResetAssigment.Click += new EventHandler(MIResetAssigment_Click);
                CM.MenuItems.Add(MIResetAssigment);

                MenuItem MIUp = new MenuItem("Move Up");
                MIUp.Click += new EventHandler(MIUp_Click);
                CM.MenuItems.Add(MIUp);

                MenuItem MIDn = new MenuItem("Move Down");
                MIDn.Click += new EventHandler(MIDn_Click);
                CM.MenuItems.Add(MIDn);

                // The tab handler is attached before any variant tab exists. A later SelectTab
                // that changes the selected tab raises it while construction is still running.
                tabControl1.Selected += new TabControlEventHandler(tabControl1_Selected);
                this.Rfunction = Rfunction;
                this.Text = "Editing R function " + Rfunction.NameSection;

                // Fresh lists are created before any row is built. Each known argument adds one
                // Reset button, and each text box row adds its box.
                ResetButtons = new List<Button>();
                TextBoxes = new List<TextBox>();

                // The variant for WriteArgs is chosen as follows. With one variant, that variant
                // is used. Otherwise variants whose extracted variant name equals FunctionVariant
                // are collected, and a single match is used. With several matches, the first
                // IsDefault candidate wins, else the first candidate. Example: two matches where
                // only the second is default give the second.
                if (Rfunction.FunctionVariants.Count == 1)
                {
                    WriteArgs(Rfunction.FunctionVariants[0], UnassignedArgs, AssignedArgs);
                }
                else
                {
                    List<RFunctionVariant> SelectedFunctionVariants = new List<RFunctionVariant>();

                    foreach (RFunctionVariant fntmp in Rfunction.FunctionVariants)
                    {
                        string FunctionVariant2 = RFunctionMan.ExtractFuncionVariantName(fntmp.Name);
                        if (FunctionVariant2 == FunctionVariant)
                        {
                            SelectedFunctionVariants.Add(fntmp);
                        }
                    }

                    if (SelectedFunctionVariants.Count == 1)
                    {
                        WriteArgs(SelectedFunctionVariants[0], UnassignedArgs, AssignedArgs);
                    }
                    else
                    {
                        // With no match, every variant becomes a candidate, so the
                        // default-or-first rule still picks one. Indexing [0] below needs
                        // Rfunction to have at least one variant.
                        if (SelectedFunctionVariants.Count == 0) foreach (RFunctionVariant fntmp in Rfunction.FunctionVariants) SelectedFunctionVariants.Add(fntmp);

                        bool firstFound = false;

                        foreach (RFunctionVariant fntmp in SelectedFunctionVariants)
                        {
                            if (fntmp.IsDefault)
                            {
                                WriteArgs(fntmp, UnassignedArgs, AssignedArgs);
                                firstFound = true;
                                break;
                            }
                        }
                        if (!firstFound)
                        {
                            WriteArgs(SelectedFunctionVariants[0], UnassignedArgs, AssignedArgs);
                        }
                        
                    }

                }

                // The extension label is docked at the bottom of whichever panel is shown:
                // panelSingleFn for one variant, panelMultiFns otherwise.
                labelSelManExt.Text = "Selected manual extension: " + ProgramProperties.CurrentManualExtension;
                labelSelManExt.Dock = DockStyle.Bottom;
                // Single-variant mode puts the rows straight onto panelParameters. IncludedArgs is
                // cleared first because the inclusion pass below only appends to it, so the list
                // then reflects this build alone.
                if (Rfunction.FunctionVariants.Count == 1)
                {
                    labelSelManExt.Parent = panelSingleFn;
                    CurrentFn = Rfunction.FunctionVariants[0];
                    CurrentFn.IncludedArgs.Clear();
                    labelFunction.Text = Rfunction.NameSection + " Parameters: ";
                    // The label is widened to its measured text width plus 50 pixels. The Graphics
                    // object is disposed right after measuring.
                    Graphics g = CreateGraphics();
                    SizeF size = g.MeasureString(labelFunction.Text, labelFunction.Font);
                    g.Dispose();
                    labelFunction.Width = (int)size.Width + 50;

                    // The coordinate names are swapped against their usual meaning, as every
                    // Point(y, x) below shows. x is the vertical position: label rows start at 8
                    // and step by dy, 25 pixels. y is the horizontal position.
                    int i = 0;
                    int x = 8;
                    int y = 0;
                    int dy = 25;
                    // Argument rows are built only for function documentation; any other doc type
                    // leaves the parameter panel without rows.
                    if (Rfunction.Doctype == RfuncDocType.function)
                    {
                        RFunctionVariant fn = Rfunction.FunctionVariants[0];
                        fn.UnknownArguments = new List<string>();
                        int MaxWidth = 0;

                        List<RFunctionArg> RFunctionArgs = new List<RFunctionArg>();

                        // Arguments before the variadic one (\dots or ...) are taken first. If
                        // there is no variadic argument, DotsIndex stays int.MaxValue and the
                        // later copy loop adds nothing. Otherwise that loop appends the variadic
                        // argument and all arguments after it, once inclusions are in. Example:
                        // arguments x, y, ..., z with included w give x, y, w, ..., z.
                        int DotsIndex = int.MaxValue;
                        int ind = -1;
                        foreach (RFunctionArg RA in fn.Arguments)
                        {
                            ind++;
                            if (RA.Name == "\\dots" || RA.Name == "...")
                            {
                                DotsIndex = ind;
                                break;
                            }
                            RFunctionArgs.Add(RA);
                        }


                        // fullfunction is package-function-variant, the key prefix for the
                        // RCommandReference tables. Argument lookups append "-" and the argument
                        // name, while the additional-argument table appends "." instead. Example:
                        // package p, function f, variant v and argument a give p-f-v-a and
                        // p-f-v.a.
                        RFunctionEntry rFunctionEntry = new RFunctionEntry();
                        rFunctionEntry.Package = Rfunction.Package.Name;
                        rFunctionEntry.Function = Rfunction.NameSection;
                        rFunctionEntry.FunctionVariant = CurrentFn.Name;

                        string fullfunction = rFunctionEntry.Package + "-" + rFunctionEntry.Function + "-" + rFunctionEntry.FunctionVariant;

                        // An entry whose Package is "<AdditionalArguments>" names single arguments
                        // stored in SingleArgumentsHT. Any other entry points to a package,
                        // function and variant whose arguments are copied in. A candidate goes
                        // into both RFunctionArgs and CurrentFn.IncludedArgs only if no argument
                        // of the same name is already listed, so the variant's own arguments win
                        // over included ones.
                        List<IncludeArguments> iaList = RCommandReference.GetIncludedArgumentsManualExtensionEntry(rFunctionEntry, "");

                        foreach (IncludeArguments ia in iaList)
                        {
                            if (ia.Package == "<AdditionalArguments>")
                            {
                                foreach (string s in ia.Arguments)
                                {

                                    object O1 = RCommandReference.SingleArgumentsHT[fullfunction + "." + s];
                                    // Names with no stored argument under fullfunction.name are
                                    // skipped without notice.
                                    if (O1 != null)
                                    {
                                        RFunctionArg ra1 = (RFunctionArg)O1;
                                        bool add1 = false;
                                        // Despite its name, add1 turns true when the name is
                                        // already present, and the argument is then skipped.
                                        foreach (RFunctionArg ra11 in RFunctionArgs)
                                        {
                                            if (ra11.Name == ra1.Name)
                                            {
                                                add1 = true;
                                                break;
                                            }
                                        }
                                        if (!add1)
                                        {
                                            RFunctionArgs.Add(ra1);
                                            CurrentFn.IncludedArgs.Add(ra1);
                                        }
                                    }
                                    else
                                    {
                                    }
                                }
                            }
                            else { 
                                // found1 marks that a package with the entry's name was seen, and
                                // the loop stops after that first package whether or not it held
                                // the function. foundEntryExtensionPackage records a variant
                                // match, and it decides whether the extension packages are
                                // searched next.
                                bool found1 = false;
                                bool foundEntryExtensionPackage = false;

                                foreach (RPackage rp in rCommandReference1.listBoxRCorePackages.Items)
                                {
                                    if (rp.Name != ia.Package) continue;

                                    found1 = true;

                                    foreach (RFunctionMan fn1 in rp.Functions)
                                    {
                                        if (fn1.NameSection != ia.Function) continue;
                                        

                                        foreach (RFunctionVariant fnv in fn1.FunctionVariants)
                                        {
                                            if (fnv.Name == ia.Variant)
                                            {
                                                foundEntryExtensionPackage = true;

                                                // With IncludeAllArguments, every argument of the
                                                // referenced variant is a candidate. Otherwise only
                                                // arguments whose names appear in the entry's
                                                // Arguments list are candidates.
                                                if (ia.IncludeAllArguments)
                                                {
                                                    foreach (RFunctionArg ra2 in fnv.Arguments)
                                                    {
                                                        bool add1 = false;

                                                        foreach (RFunctionArg ra11 in RFunctionArgs)
                                                        {
                                                            if (ra11.Name == ra2.Name)
                                                            {
                                                                add1 = true;
                                                                break;
                                                            }
                                                        }

                                                        if (!add1)
                                                        {
                                                            RFunctionArgs.Add(ra2);
                                                            CurrentFn.IncludedArgs.Add(ra2);
                                                        }

                                                    }

                                                }
                                                else
                                                {
                                                    foreach (RFunctionArg ra2 in fnv.Arguments)
                                                    {
                                                        if (!ia.Arguments.Contains(ra2.Name)) continue;

                                                        bool add1 = false;

                                                        foreach (RFunctionArg ra11 in RFunctionArgs)
                                                        {
                                                            if (ra11.Name == ra2.Name)
                                                            {
                                                                add1 = true;
                                                                break;
                                                            }
                                                        }

                                                        if (!add1)
                                                        {
                                                            RFunctionArgs.Add(ra2);
                                                            CurrentFn.IncludedArgs.Add(ra2);
                                                        }


                                                    }

                                                }
                                            }
                                        }

                                    }
                                    if (found1) break;

                                }
                                // The extension packages are searched only when the core packages
                                // held no matching variant. The same first-matching-package rule
                                // and the same duplicate-by-name filter apply.
                                if (!foundEntryExtensionPackage)
                                {
                                    found1 = false;

                                    foreach (RPackage rp in rCommandReference1.listBoxExtensionPackages.Items)
                                    {
                                        if (rp.Name != ia.Package) continue;

                                        found1 = true;

                                        foreach (RFunctionMan fn1 in rp.Functions)
                                        {
                                            if (fn1.NameSection != ia.Function) continue;
                                            

                                            foreach (RFunctionVariant fnv in fn1.FunctionVariants)
                                            {
                                                if (fnv.Name == ia.Variant)
                                                {
                                                    foundEntryExtensionPackage = true;

                                                    if (ia.IncludeAllArguments)
                                                    {
                                                        foreach (RFunctionArg ra2 in fnv.Arguments)
                                                        {
                                                            bool add1 = false;

                                                            foreach (RFunctionArg ra11 in RFunctionArgs)
                                                            {
                                                                if (ra11.Name == ra2.Name)
                                                                {
                                                                    add1 = true;
                                                                    break;
                                                                }
                                                            }

                                                            if (!add1)
                                                            {
                                                                RFunctionArgs.Add(ra2);
                                                                CurrentFn.IncludedArgs.Add(ra2);
                                                            }

                                                        }

                                                    }
                                                    else
                                                    {
                                                        foreach (RFunctionArg ra2 in fnv.Arguments)
                                                        {
                                                            if (!ia.Arguments.Contains(ra2.Name)) continue;

                                                            bool add1 = false;

                                                            foreach (RFunctionArg ra11 in RFunctionArgs)
                                                            {
                                                                if (ra11.Name == ra2.Name)
                                                                {
                                                                    add1 = true;
                                                                    break;
                                                                }
                                                            }

                                                            if (!add1)
                                                            {
                                                                RFunctionArgs.Add(ra2);
                                                                CurrentFn.IncludedArgs.Add(ra2);
                                                            }


                                                        }

                                                    }
                                                }
                                            }

                                        }
                                        if (found1) break;

                                    }

                                }

                            }
                        }








                        for (int j = DotsIndex; j < fn.Arguments.Count; j++)
                        {
                            // The variadic argument and everything after it always follow the
                            // included arguments, until a stored order moves them.
                            RFunctionArg RA = fn.Arguments[j];
                            RFunctionArgs.Add(RA);
                        }


                        // A stored order for this function moves named arguments to fixed
                        // positions. The pair list is sorted in place with CompareKVP, so the
                        // stored list keeps that sorted order. Each pair then removes its argument
                        // and reinserts it at the pair's index, which must not exceed the list
                        // length or Insert throws. Example: a, b, c, d with (d, 1) gives a, d, b,
                        // c. Names that are not in the list are ignored.
                        object OAO = RCommandReference.ArgumentOrders[fullfunction];
                        if (OAO != null)
                        {
                            List<KeyValuePair<string, int>> li = (List<KeyValuePair<string, int>>)OAO;
                            li.Sort(new Comparison<KeyValuePair<string, int>>(CompareKVP));

                            foreach (KeyValuePair<string, int> item in li)
                            {
                                var argName = item.Key;
                                int newIndex = item.Value;
                                for (int j = 0; j < RFunctionArgs.Count; j++)
                                {
                                    if (RFunctionArgs[j].Name == argName)
                                    {
                                        RFunctionArg RA = RFunctionArgs[j];
                                        RFunctionArgs.RemoveAt(j);
                                        RFunctionArgs.Insert(newIndex, RA);
                                        break;
                                    }
                                }
                            }
                            
                        }

                        // The final order is kept on the variant as AllArgsSorted. The label pass,
                        // the unknown-argument check and the control pass all walk this one list,
                        // so labels and controls line up row by row.
                        fn.AllArgsSorted = RFunctionArgs;

                        // The first pass creates labels only, to find MaxWidth (the widest label)
                        // before any control is placed. Labels start at row 8 and controls later
                        // restart at 5, so each control sits 3 pixels above its label's row.
                        foreach (RFunctionArg RA in RFunctionArgs)
                        {




                            // Labels sit 47 pixels from the left, just past the 42-pixel Reset
                            // buttons placed at 4.
                            y = 47;
                            Label L = new Label();
                            // \dots is displayed as "  ...  =", while an argument already named
                            // ... shows its own name.
                            if(RA.Name != "\\dots") L.Text = RA.Name + " ="; else L.Text = "  ...  =";

                            // Required arguments get bold labels. Data arguments, those with a
                            // non-null entry under package-function-variant-argument in
                            // RCommandReference.DataArguments, get dark blue labels.
                            if (RequiredArguments.Contains(RA.Name))
                            {
                                L.Font = new Font(L.Font, FontStyle.Bold);
                            }

                            object O = RCommandReference.DataArguments[rFunctionEntry.Package +
                                    "-" + rFunctionEntry.Function +
                                    "-" + rFunctionEntry.FunctionVariant + "-" + RA.Name];


                            if (O!=null)
                            {
                                L.ForeColor = Color.DarkBlue;
                            }

                            L.Parent = (Control)panelParameters;
                            L.AutoSize = true;
                            L.Location = new System.Drawing.Point(y, x);
                            if (L.Width > MaxWidth) MaxWidth = L.Width;
                            x += dy;

                        }

                        // Unknown arguments are the ArgValues entries whose names match nothing in
                        // the final list. Their orange-red labels follow the known arguments'
                        // labels, so in both passes the rows go known arguments first, then
                        // unknown ones.
                        UnknownArgs = new List<object[]>();

                        foreach (DictionaryEntry DE in ArgValues)
                        {
                            string ArgumentName = (string)DE.Key;
                            string ArgumentValue = (string)DE.Value;
                            bool found = false;
                            foreach (RFunctionArg RA in RFunctionArgs)
                            {
                                if (ArgumentName == RA.Name)
                                {
                                    found = true;
                                    break;
                                }
                            }

                            if (!found) UnknownArgs.Add(new object[] { ArgumentName, ArgumentValue });

                        }

                        foreach (object[] OA in UnknownArgs)
                        {
                            string U = (string)OA[0];
                            fn.UnknownArguments.Add(U);

                            string ArgumentName = U;


                            y = 47;
                            Label L = new Label();
                            L.ForeColor = Color.OrangeRed;
                            // An unknown entry with an empty name gets an empty label but still
                            // takes a row.
                            if ((string)OA[0] == "") L.Text = ""; else L.Text = (string)OA[0] + " =";
                            L.Parent = (Control)panelParameters;
                            L.AutoSize = true;
                            L.Location = new System.Drawing.Point(y, x);
                            if (L.Width > MaxWidth) MaxWidth = L.Width;
                            x += dy;
                        }


                        // The second pass restarts rows at 5 and builds, for each known argument,
                        // a Reset button with a tooltip, followed by its value control.
                        x = 5;


                        foreach (RFunctionArg RA in RFunctionArgs)
                        {
                            // Arguments without an assigned value get their documented default in
                            // ArgumentValues2, even when that default is an empty string.
                            if (!this.HasAssignedValue(RA.Name))
                                ArgumentValues2[RA.Name] = RA.DefaultValue;

                            // The Reset button's Tag carries its argument for GotoDefaultValue.
                            Button B2 = new Button();
                            B2.Font = new Font("Microsoft Sans Serif", 7); ;
                            B2.Text = "Reset";
                            B2.Parent = (Control)panelParameters;
                            B2.Location = new Point(4, x);
                            B2.Width = 42;
                            ResetButtons.Add(B2);
                            B2.Click += new EventHandler(GotoDefaultValue);
                            B2.Tag = RA;
                            string description = RA.Description;

                            // Description text comes from RCommandReference.ArgumentDescriptions
                            // when an override exists for this argument, with its \n line ends
                            // widened to \r\n. Otherwise it comes from the argument's "_default"
                            // description. Helper.LatexToRtf converts it, and reading it back
                            // through a RichTextBox's Text turns the RTF into plain text.
                            object O = RCommandReference.ArgumentDescriptions[rFunctionEntry.Package +
                                "-" + rFunctionEntry.Function +
                                "-" + rFunctionEntry.FunctionVariant + "-" + RA.Name];

                            if (O == null)
                                description = RA.GetDescription("_default");
                            else
                            {
                                description = O.ToString();
                                description = description.Replace("\n", "\r\n");
                            }




                            List<LatexElement> latexElements = new List<LatexElement>();
                            description = Helper.LatexToRtf(description, ref latexElements);

                            RichTextBox rtb = new RichTextBox();
                            rtb.Rtf = description;
                            description = rtb.Text;


                            // A non-empty default is appended on a new line as "Default Value:
                            // ..." unless the text already contains "Default Value". Example:
                            // description "Width." with default 5 gives "Width." and then "Default
                            // Value: 5" on the next line.
                            if (RA.DefaultValue != "")
                            {
                                if (description != "") description += System.Environment.NewLine;
                                if(!description.Contains("Default Value")) description += "Default Value: " + RA.DefaultValue;
                            }

                            // An empty description sets no tooltip. Otherwise the text passes
                            // through Helper.AdjustString with 40, and leading newlines, tabs and
                            // spaces are trimmed.
                            if (description != "")
                            {
                                string st = Helper.AdjustString(description, 40);
                                toolTip1.SetToolTip(B2, st.TrimStart(new char[] { '\n', '\r', '\t', ' ' }));
                            }                            

                            // Controls start 51 pixels past the widest label, which is 4 more than
                            // the multi-variant layout uses.
                            y = MaxWidth + 51;
                            // A default of TRUE or FALSE, in any letter case, gives a radio pair
                            // in a white panel instead of a text box. The panel stops 40 pixels
                            // short of the parameter panel's right edge.
                            if (RA.DefaultValue.ToUpperInvariant() == "TRUE" || RA.DefaultValue.ToUpperInvariant() == "FALSE")
                            {
                                Panel G = new Panel();
                                G.Location = new System.Drawing.Point(y, x);
                                G.Size = new System.Drawing.Size(panelParameters.Width - G.Location.X - 40, dy - 4);
                                G.Parent = (Control)panelParameters;
                                G.BackColor = Color.White;

                                // Only the TRUE button has a Tag (the argument name) and a
                                // CheckedChanged handler. Both buttons share panel G, so checking
                                // FALSE unchecks TRUE and the same handler fires. Checking TRUE
                                // below, after the handler is attached, raises it during
                                // construction.
                                RadioButton rb = new RadioButton();
                                rb.Text = "TRUE";
                                rb.Location = new Point(10, 0);
                                rb.Parent = (Control)G;
                                rb.Width = 60;
                                rb.Tag = RA.Name;
                                rb.BackColor = Color.Transparent;
                                rb.CheckedChanged += new EventHandler(TrueFalseArgValue_CheckedChanged);

                                RadioButton rb2 = new RadioButton();
                                rb2.Text = "FALSE";
                                rb2.Location = new Point(65, 0);
                                rb2.Parent = (Control)G;
                                rb2.Width = 60;
                                rb2.BackColor = Color.Transparent;
                                rb2.BringToFront();
                                // With no stored value, the default's letter case is ignored. A
                                // stored value must be exactly "TRUE" to select TRUE; any other
                                // stored text selects FALSE.
                                object O2 = ArgValues[RA.Name];
                                if (O2 == null)
                                {
                                    if (RA.DefaultValue.ToString().ToUpperInvariant() == "TRUE")
                                    {
                                        rb.Checked = true;
                                    }
                                    else
                                    {
                                        rb2.Checked = true;
                                    }
                                }
                                else
                                {
                                    if (O2.ToString() == "TRUE")
                                    {
                                        rb.Checked = true;
                                    }
                                    else
                                    {
                                        rb2.Checked = true;
                                    }
                                }
                                RadioButtons.Add(rb);
                                RadioButtons2.Add(rb2);
                            }
                            else
                            {
                                TextBox T1 = new TextBox();
                                T1.Dock = DockStyle.None;
                                // Text box rows start from the argument's CurrentValue and report
                                // edits through ArgumentChanged. The box is read-only when AppFn
                                // lists the name, and either variadic spelling matches thanks to
                                // the mirroring at the top of the constructor.
                                T1.Text = RA.CurrentValue;
                                T1.Parent = (Control)panelParameters;
                                T1.Location = new System.Drawing.Point(y, x);
                                T1.Width = panelParameters.Width - T1.Location.X - 40;
                                T1.TextChanged += new EventHandler(ArgumentChanged);
                                TextBoxes.Add(T1);

                                if (AppFn != null)
                                {
                                    if (AppFn.ReadOnlyArguments.Contains(RA.Name))
                                    {
                                        T1.ReadOnly = true;
                                    }
                                }

                                RFunctionEntry rfe = new RFunctionEntry();
                                rfe.Package = Rfunction.Package.Name;
                                rfe.Function = Rfunction.NameSection;
                                rfe.FunctionVariant = CurrentFn.Name;
                                rfe.Argument = RA.Name;
                                // MultiValue starts false here and true in the multi-variant
                                // layout. It is overwritten by each source that sets it: a "Multi"
                                // flag in the data column or data value tables, the
                                // possible-values MultiSelect, the generic argument's
                                // AllowMultiSelect, and ValueSet's own flag.
                                bool MultiValue = false;
                                bool RemoveQuotation = false;

                                // type stays -1 (plain text box) unless a lookup matches, and
                                // later matches overwrite earlier ones. The order is: colour table
                                // (-3 when the value contains "Multi", else -2), font table (-4),
                                // data column table (-66), data value table (-67), possible-values
                                // table (-11), the AppFn viewer, a function-argument match (-133),
                                // and an AppFn data argument (-201). Example: an argument in both
                                // the colour and possible-values tables ends up -11.
                                int type = -1;
                                object o = RCommandReference.ColorDialogArguments[fullfunction+
                                    "-" + RA.Name];
                                if (o is string)
                                {
                                    if(o.ToString().Contains("Multi")) type = -3; else type = -2;
                                    // RemoveQuotation only ever turns on. Any matching table value
                                    // containing "WithoutQuots", AppFn.RemoveQutoationMarks or the
                                    // generic argument's RemoveQutos sets it, and nothing in this
                                    // row clears it.
                                    if (o.ToString().Contains("WithoutQuots")) RemoveQuotation = true;
                                }

                                o = RCommandReference.FontDialogArguments[fullfunction+
                                    "-" + RA.Name];
                                if (o is string)
                                {
                                    type = -4;
                                    if (o.ToString().Contains("WithoutQuots")) RemoveQuotation = true;
                                }

                                o = RCommandReference.DataArguments[fullfunction+
                                    "-" + RA.Name];
                                // A data-table entry chooses no picker. It only adds the name to
                                // DataArgs and may switch on quotation removal.
                                if (o is string)
                                {
                                    DataArgs.Add(RA.Name);
                                    if (o.ToString().Contains("WithoutQuots")) RemoveQuotation = true;
                                }

                                o = RCommandReference.DataColumnArguments[fullfunction +
                                    "-" + RA.Name];
                                if (o is string)
                                {
                                    if (o.ToString().Contains("Multi")) MultiValue = true; else MultiValue = false;
                                    type = -66;
                                    if (o.ToString().Contains("WithoutQuots")) RemoveQuotation = true;
                                }

                                o = RCommandReference.DataColumnValueArgs[fullfunction +
                                    "-" + RA.Name];
                                if (o is string)
                                {
                                    if (o.ToString().Contains("Multi")) MultiValue = true; else MultiValue = false;
                                    type = -67;
                                    if (o.ToString().Contains("WithoutQuots")) RemoveQuotation = true;
                                }


                                ArrayList arrl = new ArrayList();
                                o = RCommandReference.ArgumentValues[fullfunction +
                                    "-" + RA.Name];
                                // A possible-values entry supplies the list arrl that the arrow
                                // picker offers. Otherwise arrl stays an empty list.
                                if (o is ArgumentPossibleValues)
                                {
                                    type = -11;
                                    ArgumentPossibleValues apv = (ArgumentPossibleValues)o;
                                    MultiValue = apv.MultiSelect;
                                    arrl = apv.ArgumentValues;                                                                                                            
                                }

                                if (AppFn != null) if (AppFn.RemoveQutoationMarks) RemoveQuotation = true;

                                RWizardApplicationsFunction rF = null;
                                RWizardApplicationGenericArgument rwf = null;

                                // IsInArguments returns this name's AppFn generic argument, or
                                // null. When it returns one, its AllowMultiSelect replaces
                                // MultiValue and its Viewer string picks the type code. An empty
                                // or unlisted viewer keeps the earlier choice.
                                rwf = IsInArguments(RA.Name);
                                if (rwf != null) if (rwf.RemoveQutos) RemoveQuotation = true;                                

                                string AppString = "";

                                if (rwf != null)
                                {
                                    AppString = rwf.Viewer;
                                    MultiValue = rwf.AllowMultiSelect;
                                }

                                switch (AppString)
                                {
                                    case "":
                                        break;
                                    case "TaxTree":
                                        type = -100;
                                        break;
                                    case "Map":
                                        type = -101;
                                        break;
                                    case "DataColumnsViewer":
                                        type = -66;
                                        break;
                                    case "DataValuesViewer":
                                        type = -67;
                                        break;
                                    case "FontPicker":
                                        type = -4;
                                        break;
                                    case "ColorPicker":
                                        // ColorPicker follows the generic argument's
                                        // AllowMultiSelect rather than a "Multi" text flag.
                                        if (rwf.AllowMultiSelect)
                                        {
                                            type = -3;
                                        }
                                        else
                                        {
                                            type = -2;
                                        }
                                        break;
                                    case "ValueSet":
                                        // ValueSet brings its own value list and multi-select
                                        // flag, replacing any that came from the possible-values
                                        // table.
                                        arrl = rwf.PosibleValues.ArgumentValues;
                                        MultiValue = rwf.PosibleValues.MultiSelect;
                                        type = -11;
                                        break;
                                }

                                // A function-argument match outranks every viewer. Only an AppFn
                                // data argument other than "data" outranks it.
                                rF = IsInFunctionArguments(RA.Name);
                                if (rF != null)
                                {
                                    type = -133;
                                }
                                
                                if (AppFn != null)
                                {
                                    if (RA.Name != "data" && AppFn.DataArguments.Contains(RA.Name))
                                    {
                                        type = -201;
                                    }
                                }

                                // The text box Tag is {argument, value list, generic argument or
                                // null}. The decimal separator step below reads the argument at
                                // index 0, so that position must stay.
                                object[] tags = new object[3] { RA, arrl, rwf };

                                T1.Tag = tags;

                                // Each picker icon is a square as tall as the text box and sits
                                // just right of it. Its image comes from the startup folder, where
                                // a missing file makes the Bitmap constructor throw, or for -201
                                // from the form's resources. Each case lays out its Tag array
                                // differently, and the click handler reads it by position, so the
                                // element order must not change.
                                if (type != -1)
                                {

                                    switch (type)
                                    {
                                        case -100:

                                            // treeArg ends as the last AppFn generic argument with
                                            // this name, because the loop does not stop at a
                                            // match. Its SecondValueField goes into the tree
                                            // picker's Tag.
                                            RWizardApplicationGenericArgument treeArg = null;
                                            foreach (RWizardApplicationGenericArgument genericArg in AppFn.Arguments)
                                            {
                                                if (genericArg.Name == RA.Name)
                                                {
                                                    treeArg = genericArg;
                                                }
                                            }

                                            PictureBox PBB = new PictureBox();
                                            PBB.Parent = (Control)panelParameters;
                                            PBB.Size = new Size(T1.Height, T1.Height);
                                            PBB.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PBB.BackgroundImage = new Bitmap(Application.StartupPath + "/Tree.png");
                                            PBB.BackgroundImageLayout = ImageLayout.Stretch;
                                            PBB.BackColor = Color.Green;
                                            PBB.Click += new EventHandler(Taxtree_Click);
                                            object[] oa1000 = new object[] { RA, arrl, T1, true, AppString, treeArg.SecondValueField, MultiValue, RemoveQuotation };
                                            PBB.Tag = oa1000;
                                            break;

                                        case -101:

                                            // The map picker's Tag carries the generic argument
                                            // itself, rather than a second field name, after the
                                            // viewer string.
                                            PictureBox PBm = new PictureBox();
                                            PBm.Parent = (Control)panelParameters;
                                            PBm.Size = new Size(T1.Height, T1.Height);
                                            PBm.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PBm.BackgroundImage = new Bitmap(Application.StartupPath + "/map3.png");
                                            PBm.BackgroundImageLayout = ImageLayout.Stretch;
                                            PBm.Click += new EventHandler(Map_Click);
                                            object[] oam = new object[] { RA, arrl, T1, true, AppString, rwf, RemoveQuotation };
                                            PBm.Tag = oam;
                                            break;

                                        case -133:

                                            // The function-argument picker's Tag carries the
                                            // application function returned by
                                            // IsInFunctionArguments in place of a generic
                                            // argument.
                                            PictureBox PBF = new PictureBox();
                                            PBF.Parent = (Control)panelParameters;
                                            PBF.Size = new Size(T1.Height, T1.Height);
                                            PBF.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PBF.BackgroundImage = new Bitmap(Application.StartupPath + "/funct.png");
                                            PBF.BackgroundImageLayout = ImageLayout.Stretch;
                                            PBF.Click += new EventHandler(FnArg_Click);
                                            object[] oaF = new object[] { RA, arrl, T1, true, AppString, rF, RemoveQuotation };
                                            PBF.Tag = oaF;
                                            break;

                                        case -11:

                                            // The arrow picker gets the value list arrl together
                                            // with MultiValue and the quotation flag.
                                            PictureBox PB = new PictureBox();
                                            PB.Parent = (Control)panelParameters;
                                            PB.Size = new Size(T1.Height, T1.Height);
                                            PB.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PB.BackgroundImage = new Bitmap(Application.StartupPath + "/ArrowLeft.png");
                                            PB.BackgroundImageLayout = ImageLayout.Stretch;
                                            PB.Click += new EventHandler(PB_Click);
                                            object[] oa2 = new object[] { RA, arrl, T1, MultiValue, RemoveQuotation };
                                            PB.Tag = oa2;
                                            break;

                                        case -4:
                                            PictureBox PB4 = new PictureBox();
                                            PB4.Parent = (Control)panelParameters;
                                            PB4.Size = new Size(T1.Height, T1.Height);
                                            PB4.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PB4.BackgroundImage = new Bitmap(Application.StartupPath + "/FontIcon.png");
                                            PB4.BackgroundImageLayout = ImageLayout.Stretch;
                                            PB4.Click += new EventHandler(PB_FontDialog_Click);
                                            object[] oa6 = new object[] { RA, arrl, T1, MultiValue, RemoveQuotation };
                                            PB4.Tag = oa6;
                                            break;

                                        case -2:
                                            PictureBox PB11 = new PictureBox();
                                            PB11.Parent = (Control)panelParameters;
                                            PB11.Size = new Size(T1.Height, T1.Height);
                                            PB11.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PB11.BackgroundImage = new Bitmap(Application.StartupPath + "/color_picker.png");
                                            PB11.BackgroundImageLayout = ImageLayout.Stretch;
                                            PB11.Click += new EventHandler(PB_ColorPicker_Click);
                                            // Single colour passes false and multi colour passes
                                            // true at index 3 instead of MultiValue, so the colour
                                            // handler learns single or multi from the tag.
                                            object[] oa7 = new object[] { RA, arrl, T1, false, RemoveQuotation };
                                            PB11.Tag = oa7;
                                            break;

                                        case -3:
                                            PictureBox PB12 = new PictureBox();
                                            PB12.Parent = (Control)panelParameters;
                                            PB12.Size = new Size(T1.Height, T1.Height);
                                            PB12.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PB12.BackgroundImage = new Bitmap(Application.StartupPath + "/color_picker.png");
                                            PB12.BackgroundImageLayout = ImageLayout.Stretch;
                                            PB12.Click += new EventHandler(PB_ColorPicker_Click);
                                            object[] oa8 = new object[] { RA, arrl, T1, true, RemoveQuotation };
                                            PB12.Tag = oa8;
                                            break;


                                        case -66:

                                            // Both data variable pickers set HasVarParameter. The
                                            // values picker (-67) also carries the generic
                                            // argument, which shifts RemoveQuotation to index 5.
                                            HasVarParameter = true;
                                            PictureBox PB2 = new PictureBox();
                                            PB2.Parent = (Control)panelParameters;
                                            PB2.Size = new Size(T1.Height, T1.Height);
                                            PB2.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PB2.BackgroundImage = new Bitmap(Application.StartupPath + "/Var.png");
                                            PB2.BackgroundImageLayout = ImageLayout.Stretch;
                                            PB2.BackColor = Color.Green;
                                            PB2.Click += new EventHandler(DataVariable_Click);
                                            object[] oa3 = new object[] { RA, arrl, T1, MultiValue, RemoveQuotation };
                                            PB2.Tag = oa3;
                                            break;

                                        case -67:
                                            HasVarParameter = true;
                                            PictureBox PB3 = new PictureBox();
                                            PB3.Parent = (Control)panelParameters;
                                            PB3.Size = new Size(T1.Height, T1.Height);
                                            PB3.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PB3.BackgroundImage = new Bitmap(Application.StartupPath + "/Var.png");
                                            PB3.BackgroundImageLayout = ImageLayout.Stretch;
                                            PB3.BackColor = Color.Green;
                                            PB3.Click += new EventHandler(DataVariable2_Click);
                                            object[] oa4 = new object[] { RA, arrl, T1, MultiValue, rwf, RemoveQuotation };
                                            PB3.Tag = oa4;
                                            break;

                                        case -201:
                                            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RWFunctionEditor));
                                            PictureBox PBD = new PictureBox();
                                            PBD.Parent = (Control)panelParameters;
                                            PBD.Size = new Size(T1.Height, T1.Height);
                                            PBD.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                            PBD.BackgroundImage = (Image)resources.GetObject("toolStripButtonOpen.Image");
                                            PBD.BackgroundImageLayout = ImageLayout.Stretch;
                                            PBD.Click += new EventHandler(DataArg_Click);
                                            // The data argument picker's Tag ends with the name of
                                            // the first AppFn generic argument whose
                                            // SecondValueField is this argument, or an empty
                                            // string when there is none.
                                            string dataArgumentName = "";
                                            if (AppFn != null)
                                            {
                                                foreach (RWizardApplicationGenericArgument genericArg in AppFn.Arguments)
                                                {
                                                    if (genericArg.SecondValueField == RA.Name)
                                                    {
                                                        if (dataArgumentName == "") dataArgumentName = genericArg.Name;
                                                    }
                                                }
                                            }
                                            object[] oaD = new object[] { RA, arrl, T1, MultiValue, RemoveQuotation, dataArgumentName };
                                            PBD.Tag = oaD;
                                            break;
                                    }
                                }

                                // Arguments whose generic argument has a Condition get a second
                                // TextChanged handler. It runs after ArgumentChanged because
                                // handlers fire in subscription order.
                                if (rwf != null)
                                {
                                    if (rwf.Condition != "")
                                    {
                                        T1.TextChanged += new EventHandler(textboxArg_TextChanged);
                                    }
                                }
                                // The argument's Tag points back to its text box. Radio rows leave
                                // the argument's Tag unset.
                                RA.Tag = T1;
                                y += T1.Width;
                            }
                            x += dy;
                            i++;
                        }

                        // Unknown arguments get value rows in the same order as their labels. A
                        // TRUE/FALSE value in any case gets a radio pair inside a GroupBox raised
                        // 6 pixels, and other values get a text box.
                        foreach (object[] OA in UnknownArgs)
                        {
                            string U = (string)OA[0];
                            string ArgumentName = U;

                            string Value = (string)OA[1];
                            // These controls start 47 pixels past the widest label, 4 fewer than
                            // the known-argument controls in this layout.
                            y = MaxWidth + 47;
                            if (Value.ToUpperInvariant() == "TRUE" || Value.ToUpperInvariant() == "FALSE")
                            {

                                GroupBox G = new GroupBox();
                                G.Location = new System.Drawing.Point(y, x - 6);
                                G.Size = new System.Drawing.Size(panelParameters.Width - G.Location.X-40, dy + 2);
                                G.Parent = (Control)panelParameters;
                                G.BackColor = Color.White;

                                RadioButton rb = new RadioButton();
                                rb.Text = "TRUE";
                                rb.Location = new Point(10, 5);
                                rb.Parent = (Control)G;
                                rb.Width = 60;
                                rb.Tag = ArgumentName;
                                rb.BackColor = Color.Transparent;
                                rb.CheckedChanged += new EventHandler(TrueFalseArgValue_CheckedChanged);

                                RadioButton rb2 = new RadioButton();
                                rb2.Text = "FALSE";
                                rb2.Location = new Point(65, 5);
                                rb2.Parent = (Control)G;
                                rb2.Width = 60;
                                rb2.BackColor = Color.Transparent;
                                rb2.BringToFront();
                                // With no stored value TRUE is checked. Otherwise only an exact
                                // "TRUE" checks TRUE, so a stored "true" shows FALSE even though
                                // it chose this radio row.
                                object O = ArgValues[ArgumentName];
                                if (O == null)
                                {
                                    rb.Checked = true;
                                }
                                else
                                {
                                    if (O.ToString() == "TRUE")
                                    {
                                        rb.Checked = true;
                                    }
                                    else
                                    {
                                        rb2.Checked = true;
                                    }
                                }

                                RadioButtons.Add(rb);
                                RadioButtons2.Add(rb2);
                            }
                            else
                            {
                                // The text box Tag is the plain name string, and edits go to
                                // textboxUnknownArg_TextChanged rather than ArgumentChanged.
                                TextBox T1 = new TextBox();
                                T1.Dock = DockStyle.None;
                                T1.Text = (string)OA[1];
                                T1.Parent = (Control)panelParameters;
                                T1.Location = new System.Drawing.Point(y, x);
                                T1.Width = panelParameters.Width - T1.Location.X-40;
                                T1.TextChanged += new EventHandler(textboxUnknownArg_TextChanged);
                                T1.Tag = ArgumentName;
                                TextBoxes.Add(T1);
                                y += T1.Width;
                            }
                            x += dy;
                            i++;
                        }

                        // Reset all and Add arguments share the next free row after the last
                        // argument: one at the left, the other toward the right edge of
                        // panelParameters.
                        Button B3 = new Button();
                        B3.Font = new Font("Microsoft Sans Serif", 7); ;
                        B3.Text = "Reset all";
                        B3.Parent = (Control)panelParameters;
                        B3.Location = new Point(4, x);
                        B3.Width = 72;
                        B3.Click += new EventHandler(bResetAll_Click);

                        Button B4 = new Button();
                        B4.Font = new Font("Microsoft Sans Serif", 7); ;
                        B4.Text = "Add arguments ...";
                        B4.Parent = (Control)panelParameters;
                        B4.Location = new Point(panelParameters.Width - B4.Width-80, x);
                        B4.Width = 120;
                        B4.Click += new EventHandler(bAddArguments_Click);

                    }

                    panelSingleFn.Show();
                    panelMultiFns.Hide();
                }               

                else
                {
                    // Multi-variant mode gives each variant an AutoScroll tab whose Tag is the
                    // variant, holding a filled panel laid out like the single-variant panel.
                    // CurrentFn starts as the first variant, and the tab choice after the loop may
                    // replace it.
                    labelSelManExt.Parent = panelMultiFns;

                    labelFN2.Text = Rfunction.NameSection + " Parameters: ";
                    CurrentFn = Rfunction.FunctionVariants[0];


                    foreach (RFunctionVariant fn in Rfunction.FunctionVariants)
                    {

                        // Each variant's IncludedArgs is cleared and its UnknownArguments list is
                        // replaced before its own passes, so both reflect only this build.
                        fn.IncludedArgs.Clear();

                        fn.UnknownArguments = new List<string>();

                        TabPage tbp = new TabPage(fn.Name);
                        tbp.AutoScroll = true;
                        tabControl1.TabPages.Add(tbp);
                        tbp.Tag = fn;

                        Panel panelArguments = new Panel();
                        panelArguments.Parent = tbp;
                        panelArguments.AutoScroll = true;
                        panelArguments.Dock = DockStyle.Fill;
                        // labelFN2 is measured again for each variant with the same text, so every
                        // iteration gives the same width.
                        Graphics g = CreateGraphics();
                        SizeF size = g.MeasureString(labelFN2.Text, labelFN2.Font);
                        g.Dispose();
                        labelFN2.Width = (int)size.Width + 50;

                        int i = 0;
                        int x = 8;
                        int y = 0;
                        int dy = 25;
                        // As in the single-variant layout, rows are built only for function
                        // documentation. The coordinates restart for every tab.
                        if (Rfunction.Doctype == RfuncDocType.function)
                        {

                            int DotsIndex = int.MaxValue;
                            int MaxWidth = 0;

                            List<RFunctionArg> RFunctionArgs = new List<RFunctionArg>();

                            int ind = -1;
                            foreach (RFunctionArg RA in fn.Arguments)
                            {
                                ind++;
                                if (RA.Name == "\\dots" || RA.Name == "...")
                                {
                                    DotsIndex = ind;
                                    break;
                                }
                                RFunctionArgs.Add(RA);
                            }

                            RFunctionEntry rFunctionEntry = new RFunctionEntry();
                            rFunctionEntry.Package = Rfunction.Package.Name;
                            rFunctionEntry.Function = Rfunction.NameSection;
                            // The keys use this tab's variant, fn.Name, rather than CurrentFn, so
                            // each tab reads its own RCommandReference entries.
                            rFunctionEntry.FunctionVariant = fn.Name;

                            string fullfunction = rFunctionEntry.Package + "-" + rFunctionEntry.Function + "-" + rFunctionEntry.FunctionVariant;


                            List<IncludeArguments> iaList = RCommandReference.GetIncludedArgumentsManualExtensionEntry(rFunctionEntry, "");

                            // The inclusion rules are the same as in the single-variant layout,
                            // but included arguments go to this variant's IncludedArgs.
                            foreach (IncludeArguments ia in iaList)
                            {
                                if (ia.Package == "<AdditionalArguments>")
                                {
                                    foreach (string s in ia.Arguments)
                                    {

                                        object O1 = RCommandReference.SingleArgumentsHT[fullfunction + "." + s];
                                        if (O1 != null)
                                        {
                                            RFunctionArg ra1 = (RFunctionArg)O1;
                                            bool add1 = false;
                                            foreach (RFunctionArg ra11 in RFunctionArgs)
                                            {
                                                if (ra11.Name == ra1.Name)
                                                {
                                                    add1 = true;
                                                    break;
                                                }
                                            }
                                            if (!add1)
                                            {
                                                RFunctionArgs.Add(ra1);
                                                fn.IncludedArgs.Add(ra1);
                                            }
                                        }
                                        else 
                                        {
                        
                                        }

                                    }


                                }
                                else
                                {
                                    bool found1 = false;
                                    bool foundEntryExtensionPackage = false;

                                    // Core packages are searched first, and only the first package
                                    // whose name matches the entry is examined.
                                    foreach (RPackage rp in rCommandReference1.listBoxRCorePackages.Items)
                                    {
                                        if (rp.Name != ia.Package) continue;

                                        found1 = true;

                                        foreach (RFunctionMan fn1 in rp.Functions)
                                        {
                                            if (fn1.NameSection != ia.Function) continue;


                                            foreach (RFunctionVariant fnv in fn1.FunctionVariants)
                                            {
                                                if (fnv.Name == ia.Variant)
                                                {
                                                    foundEntryExtensionPackage = true;

                                                    if (ia.IncludeAllArguments)
                                                    {
                                                        foreach (RFunctionArg ra2 in fnv.Arguments)
                                                        {
                                                            bool add1 = false;

                                                            foreach (RFunctionArg ra11 in RFunctionArgs)
                                                            {
                                                                if (ra11.Name == ra2.Name)
                                                                {
                                                                    add1 = true;
                                                                    break;
                                                                }
                                                            }

                                                            if (!add1)
                                                            {
                                                                RFunctionArgs.Add(ra2);
                                                                fn.IncludedArgs.Add(ra2);
                                                            }

                                                        }

                                                    }
                                                    else
                                                    {
                                                        foreach (RFunctionArg ra2 in fnv.Arguments)
                                                        {
                                                            if (!ia.Arguments.Contains(ra2.Name)) continue;

                                                            bool add1 = false;

                                                            foreach (RFunctionArg ra11 in RFunctionArgs)
                                                            {
                                                                if (ra11.Name == ra2.Name)
                                                                {
                                                                    add1 = true;
                                                                    break;
                                                                }
                                                            }

                                                            if (!add1)
                                                            {
                                                                RFunctionArgs.Add(ra2);
                                                                fn.IncludedArgs.Add(ra2);
                                                            }


                                                        }

                                                    }
                                                }
                                            }

                                        }
                                        if (found1) break;

                                    }
                                    // Extension packages are tried only if no core package held
                                    // the referenced variant.
                                    if (!foundEntryExtensionPackage)
                                    {
                                        found1 = false;

                                        foreach (RPackage rp in rCommandReference1.listBoxExtensionPackages.Items)
                                        {
                                            if (rp.Name != ia.Package) continue;

                                            found1 = true;

                                            foreach (RFunctionMan fn1 in rp.Functions)
                                            {
                                                if (fn1.NameSection != ia.Function) continue;

                                                
                                                foreach (RFunctionVariant fnv in fn1.FunctionVariants)
                                                {
                                                    if (fnv.Name == ia.Variant)
                                                    {
                                                        foundEntryExtensionPackage = true;

                                                        if (ia.IncludeAllArguments)
                                                        {
                                                            foreach (RFunctionArg ra2 in fnv.Arguments)
                                                            {
                                                                bool add1 = false;

                                                                foreach (RFunctionArg ra11 in RFunctionArgs)
                                                                {
                                                                    if (ra11.Name == ra2.Name)
                                                                    {
                                                                        add1 = true;
                                                                        break;
                                                                    }
                                                                }

                                                                if (!add1)
                                                                {
                                                                    RFunctionArgs.Add(ra2);
                                                                    fn.IncludedArgs.Add(ra2);
                                                                }

                                                            }

                                                        }
                                                        else
                                                        {
                                                            foreach (RFunctionArg ra2 in fnv.Arguments)
                                                            {
                                                                if (!ia.Arguments.Contains(ra2.Name)) continue;

                                                                bool add1 = false;

                                                                foreach (RFunctionArg ra11 in RFunctionArgs)
                                                                {
                                                                    if (ra11.Name == ra2.Name)
                                                                    {
                                                                        add1 = true;
                                                                        break;
                                                                    }
                                                                }

                                                                if (!add1)
                                                                {
                                                                    RFunctionArgs.Add(ra2);
                                                                    fn.IncludedArgs.Add(ra2);
                                                                }


                                                            }

                                                        }
                                                    }
                                                }

                                            }
                                            if (found1) break;

                                        }

                                    }

                                }
                            }



                            // As before, the variadic argument and what follows it come after all
                            // inclusions.
                            for (int j = DotsIndex; j < fn.Arguments.Count; j++)
                            {
                                RFunctionArg RA = fn.Arguments[j];
                                RFunctionArgs.Add(RA);
                            }

                            // The stored order is applied per variant key. Sorting mutates the
                            // shared stored list, so the next tab or editor reads it already
                            // sorted.
                            object OAO = RCommandReference.ArgumentOrders[fullfunction];
                            if (OAO != null)
                            {
                                List<KeyValuePair<string, int>> li = (List<KeyValuePair<string, int>>)OAO;
                                li.Sort(new Comparison<KeyValuePair<string, int>>(CompareKVP));

                                foreach (KeyValuePair<string, int> item in li)
                                {
                                    var argName = item.Key;
                                    int newIndex = item.Value;
                                    for (int j = 0; j < RFunctionArgs.Count; j++)
                                    {
                                        if (RFunctionArgs[j].Name == argName)
                                        {
                                            RFunctionArg RA = RFunctionArgs[j];
                                            RFunctionArgs.RemoveAt(j);
                                            RFunctionArgs.Insert(newIndex, RA);
                                            break;
                                        }
                                    }
                                }

                            }

                            fn.AllArgsSorted = RFunctionArgs;

                            // The label pass again computes MaxWidth for this tab alone, so tabs
                            // can have different control offsets.
                            foreach (RFunctionArg RA in RFunctionArgs)
                            {


                                y = 47;
                                Label L = new Label();
                                if (RA.Name != "\\dots") L.Text = RA.Name + " ="; else L.Text = "  ...  =";

                                if (RequiredArguments.Contains(RA.Name))
                                {
                                    L.Font = new Font(L.Font, FontStyle.Bold);
                                }
                                object O = RCommandReference.DataArguments[rFunctionEntry.Package +
                                        "-" + rFunctionEntry.Function +
                                        "-" + rFunctionEntry.FunctionVariant + "-" + RA.Name];


                                if (O != null)
                                {
                                    L.ForeColor = Color.DarkBlue;
                                }

                                L.Parent = (Control)panelArguments;
                                L.AutoSize = true;
                                L.Location = new System.Drawing.Point(y, x);
                                if (L.Width > MaxWidth) MaxWidth = L.Width;
                                x += dy;

                            }

                            // UnknownArgs is rebuilt for each tab from the same ArgValues, so the
                            // field ends holding the last variant's unknown arguments.
                            UnknownArgs = new List<object[]>();

                            foreach (DictionaryEntry DE in ArgValues)
                            {
                                string ArgumentName = (string)DE.Key;
                                string ArgumentValue = (string)DE.Value;
                                bool found = false;

                                foreach (RFunctionArg RA in RFunctionArgs)
                                {
                                    if (ArgumentName == RA.Name)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found) UnknownArgs.Add(new object[] { ArgumentName, ArgumentValue });
                            }



                            foreach (object[] OA in UnknownArgs)
                            {
                                string U = (string)OA[0];
                                fn.UnknownArguments.Add(U);

                                string ArgumentName = U;

                                y = 47;
                                Label L = new Label();
                                L.ForeColor = Color.OrangeRed;
                                if ((string)OA[0] == "") L.Text = ""; else L.Text = (string)OA[0] + " =";
                                L.Parent = (Control)panelArguments;
                                L.AutoSize = true;
                                L.Location = new System.Drawing.Point(y, x);
                                if (L.Width > MaxWidth) MaxWidth = L.Width;
                                x += dy;

                            }

                            x = 5;

                            foreach (RFunctionArg RA in RFunctionArgs)
                            {

                                // Defaults are written into the one shared ArgumentValues2 table,
                                // so a name present in several variants keeps the last variant's
                                // default.
                                if (!this.HasAssignedValue(RA.Name))
                                    ArgumentValues2[RA.Name] = RA.DefaultValue;

                                Button B2 = new Button();
                                B2.Font = new Font("Microsoft Sans Serif", 7); ;
                                B2.Text = "Reset";
                                B2.Parent = (Control)panelArguments;
                                // Reset buttons sit at the very left edge here (0 rather than 4).
                                B2.Location = new Point(0, x);
                                B2.Width = 42;
                                ResetButtons.Add(B2);
                                B2.Click += new EventHandler(GotoDefaultValue);
                                B2.Tag = RA;

                                string description = RA.Description;
                                object O = RCommandReference.ArgumentDescriptions[rFunctionEntry.Package +
                                    "-" + rFunctionEntry.Function +
                                    "-" + rFunctionEntry.FunctionVariant + "-" + RA.Name];


                                if (O == null)
                                    description = RA.GetDescription("_default");
                                else
                                {
                                    description = O.ToString();
                                    description = description.Replace("\n", "\r\n");
                                }


                                List<LatexElement> latexElements = new List<LatexElement>();
                                description = Helper.LatexToRtf(description, ref latexElements);

                                // Unlike the single-variant layout, this loads the RTF into a
                                // RichTextBoxLinks and adds each "link" element at its start
                                // position plus the total length of the link texts added before
                                // it. Example: links "foo" at 10 and "bar" at 20 are added at 10
                                // and 23. Only the plain Text is kept for the tooltip.
                                RichTextBoxLinks rtb = new RichTextBoxLinks();
                                rtb.Rtf = description;

                                int startPosition = 0;

                                foreach(LatexElement l in latexElements)
                                {
                                    switch(l.Type)
                                    {
                                        case "link":
                                            rtb.AddLink(l.LinkText, l.StartPosition + startPosition);
                                            startPosition = startPosition + l.LinkText.Length;
                                            break;
                                    }
                                }
                                description = rtb.Text;
                                

                                if (RA.DefaultValue != "")
                                {
                                    if (description != "") description += System.Environment.NewLine;
                                    if (!description.Contains("Default Value")) description += "Default Value: " + RA.DefaultValue;
                                }

                                if (description != "")
                                {
                                    string st = Helper.AdjustString(description, 40);
                                    toolTip1.SetToolTip(B2, st.TrimStart(new char[] { '\n', '\r', '\t', ' ' }));
                                }

                                // Controls start 47 pixels past this tab's widest label.
                                y = MaxWidth + 47;


                                if (RA.DefaultValue.ToUpperInvariant() == "TRUE" || RA.DefaultValue.ToUpperInvariant() == "FALSE")
                                {

                                    Panel G = new Panel();
                                    G.Location = new System.Drawing.Point(y, x);
                                    // Widths still come from panelParameters, the single-variant
                                    // panel, minus 55 pixels, not from the tab's panel.
                                    G.Size = new System.Drawing.Size(panelParameters.Width - G.Location.X - 55, dy - 4);
                                    G.Parent = (Control)panelArguments;
                                    G.BackColor = Color.White;

                                    RadioButton rb = new RadioButton();
                                    rb.Text = "TRUE";
                                    rb.Location = new Point(10, 0);
                                    rb.Parent = (Control)G;
                                    rb.Width = 60;
                                    rb.Tag = RA.Name;
                                    rb.BackColor = Color.Transparent;
                                    rb.CheckedChanged += new EventHandler(TrueFalseArgValue_CheckedChanged);

                                    RadioButton rb2 = new RadioButton();
                                    rb2.Text = "FALSE";
                                    rb2.Location = new Point(65, 0);
                                    rb2.Parent = (Control)G;
                                    rb2.Width = 60;
                                    rb2.BringToFront();
                                    rb2.BackColor = Color.Transparent;
                                    object O2 = ArgValues[RA.Name];
                                    if (O2 == null)
                                    {
                                        if (RA.DefaultValue.ToString().ToUpperInvariant() == "TRUE")
                                        {
                                            rb.Checked = true;
                                        }
                                        else
                                        {
                                            rb2.Checked = true;
                                        }
                                    }
                                    else
                                    {
                                        if (O2.ToString() == "TRUE")
                                        {
                                            rb.Checked = true;
                                        }
                                        else
                                        {
                                            rb2.Checked = true;
                                        }
                                    }
                                    RadioButtons.Add(rb);
                                    RadioButtons2.Add(rb2);
                                }
                                else
                                {


                                    TextBox T1 = new TextBox();
                                    T1.Dock = DockStyle.None;
                                    T1.Text = RA.CurrentValue;
                                    T1.Parent = (Control)panelArguments;
                                    T1.Location = new System.Drawing.Point(y, x);
                                    T1.Width = panelParameters.Width - T1.Location.X - 55;
                                    T1.TextChanged += new EventHandler(ArgumentChanged);
                                    TextBoxes.Add(T1);

                                    if (AppFn != null)
                                    {
                                        if (AppFn.ReadOnlyArguments.Contains(RA.Name))
                                        {
                                            T1.ReadOnly = true;
                                        }
                                    }


                                    RFunctionEntry rfe = new RFunctionEntry();
                                    rfe.Package = Rfunction.Package.Name;
                                    rfe.Function = Rfunction.NameSection;
                                    rfe.FunctionVariant = fn.Name;
                                    rfe.Argument = RA.Name;
                                    // MultiValue starts true in this layout. A row with no
                                    // multi-select source, such as a font picker from the table
                                    // alone, therefore passes true in its Tag.
                                    bool MultiValue = true;
                                    bool RemoveQutation = false;

                                    // Same precedence as in the single-variant rows: later lookups
                                    // overwrite type, and -201 has the final say.
                                    int type = -1;

                                    object o = RCommandReference.ColorDialogArguments[fullfunction+
                                        "-" + RA.Name];
                                    if (o is string)
                                    {
                                        if (o.ToString().Contains("Multi")) type = -3; else type = -2;
                                        if (o.ToString().Contains("WithoutQuots")) RemoveQutation = true;
                                    }

                                    o = RCommandReference.FontDialogArguments[fullfunction+
                                        "-" + RA.Name];
                                    if (o is string)
                                    {
                                        type = -4;
                                        if (o.ToString().Contains("WithoutQuots")) RemoveQutation = true;
                                    }

                                    o = RCommandReference.DataArguments[fullfunction+
                                        "-" + RA.Name];
                                    if (o is string)
                                    {
                                        // Adding a name to DataArgs here also affects the other
                                        // tabs, because the set is shared across all variants.
                                        DataArgs.Add(RA.Name);                                        
                                        if (o.ToString().Contains("WithoutQuots")) RemoveQutation = true;
                                    }

                                    o = RCommandReference.DataColumnArguments[fullfunction+
                                        "-" + RA.Name];
                                    if (o is string)
                                    {
                                        if (o.ToString().Contains("Multi")) MultiValue = true; else MultiValue = false;
                                        type = -66;
                                        if (o.ToString().Contains("WithoutQuots")) RemoveQutation = true;
                                    }

                                    o = RCommandReference.DataColumnValueArgs[fullfunction+
                                        "-" + RA.Name];
                                    if (o is string)
                                    {
                                        if (o.ToString().Contains("Multi")) MultiValue = true; else MultiValue = false;
                                        type = -67;
                                        if (o.ToString().Contains("WithoutQuots")) RemoveQutation = true;
                                    }


                                    ArrayList arrl = new ArrayList();
                                    o = RCommandReference.ArgumentValues[fullfunction+
                                        "-" + RA.Name];
                                    if (o is ArgumentPossibleValues)
                                    {
                                        type = -11;
                                        ArgumentPossibleValues apv = (ArgumentPossibleValues)o;
                                        MultiValue = apv.MultiSelect;
                                        arrl = apv.ArgumentValues;
                                    }

                                    if (AppFn != null) if (AppFn.RemoveQutoationMarks) RemoveQutation = true;

                                    RWizardApplicationsFunction rF = null;
                                    RWizardApplicationGenericArgument rwf = null;

                                    // The generic argument lookup is by name only, so every tab
                                    // that has this argument name gets the same viewer.
                                    rwf = IsInArguments(RA.Name);
                                    if (rwf != null) if (rwf.RemoveQutos) RemoveQutation = true;                                     

                                    string AppString = "";

                                    if (rwf != null)
                                    {
                                        AppString = rwf.Viewer;
                                        MultiValue = rwf.AllowMultiSelect;
                                    }

                                    switch (AppString)
                                    {
                                        case "":
                                            break;
                                        case "TaxTree":
                                            type = -100;
                                            break;
                                        case "Map":
                                            type = -101;
                                            break;
                                        case "DataColumnsViewer":
                                            type = -66;
                                            break;
                                        case "DataValuesViewer":
                                            type = -67;
                                            break;
                                        case "FontPicker":
                                            type = -4;
                                            break;
                                        case "ColorPicker":
                                            if (rwf.AllowMultiSelect)
                                            {
                                                type = -3;
                                            }
                                            else
                                            {
                                                type = -2;
                                            }
                                            break;
                                        case "ValueSet":
                                            arrl = rwf.PosibleValues.ArgumentValues;
                                            MultiValue = rwf.PosibleValues.MultiSelect;
                                            type = -11;
                                            break;
                                    }

                                    rF = IsInFunctionArguments(RA.Name);
                                    if (rF != null)
                                    {
                                        type = -133;
                                    }

                                    if (AppFn != null)
                                    {
                                        if (RA.Name != "data" && AppFn.DataArguments.Contains(RA.Name))
                                        {
                                            type = -201;
                                        }
                                    }


                                    // Same {argument, value list, generic argument} Tag layout as
                                    // the single-variant rows.
                                    object[] oaInfo = new object[] { RA, arrl, rwf };

                                    T1.Tag = oaInfo;

                                    if (type != -1)
                                    {

                                        switch (type)
                                        {
                                            case -100:

                                                RWizardApplicationGenericArgument treeArg = null;
                                                foreach (RWizardApplicationGenericArgument genericArg in AppFn.Arguments)
                                                {
                                                    if (genericArg.Name == RA.Name)
                                                    {
                                                        treeArg = genericArg;
                                                    }
                                                }

                                                PictureBox PBB = new PictureBox();
                                                PBB.Parent = (Control)panelArguments;
                                                PBB.Size = new Size(T1.Height, T1.Height);
                                                PBB.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PBB.BackgroundImage = new Bitmap(Application.StartupPath + "/Tree.png");
                                                PBB.BackgroundImageLayout = ImageLayout.Stretch;
                                                PBB.BackColor = Color.Green;
                                                PBB.Click += new EventHandler(Taxtree_Click);
                                                // The tree picker's Tag carries MultiValue at index
                                                // 6, after the fixed true at index 3.
                                                object[] oa1000 = new object[] { RA, arrl, T1, true, AppString, treeArg.SecondValueField, MultiValue, RemoveQutation };
                                                PBB.Tag = oa1000;
                                                break;

                                            case -101:
                                                PictureBox PBm = new PictureBox();
                                                PBm.Parent = (Control)panelArguments;
                                                PBm.Size = new Size(T1.Height, T1.Height);
                                                PBm.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PBm.BackgroundImage = new Bitmap(Application.StartupPath + "/map3.png");
                                                PBm.BackgroundImageLayout = ImageLayout.Stretch;
                                                PBm.Click += new EventHandler(Map_Click);
                                                object[] oam = new object[] { RA, arrl, T1, true, AppString, rwf, RemoveQutation };
                                                PBm.Tag = oam;
                                                break;

                                            case -133:

                                                PictureBox PBF = new PictureBox();
                                                PBF.Parent = (Control)panelArguments;
                                                PBF.Size = new Size(T1.Height, T1.Height);
                                                PBF.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PBF.BackgroundImage = new Bitmap(Application.StartupPath + "/funct.png");
                                                PBF.BackgroundImageLayout = ImageLayout.Stretch;
                                                PBF.Click += new EventHandler(FnArg_Click);
                                                object[] oaF = new object[] { RA, arrl, T1, true, AppString, rF, RemoveQutation };
                                                PBF.Tag = oaF;
                                                break;

                                            case -11:
                                                PictureBox PB = new PictureBox();
                                                PB.Parent = (Control)panelArguments;
                                                PB.Size = new Size(T1.Height, T1.Height);
                                                PB.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PB.BackgroundImage = new Bitmap(Application.StartupPath + "/ArrowLeft.png");
                                                PB.BackgroundImageLayout = ImageLayout.Stretch;
                                                PB.Click += new EventHandler(PB_Click);
                                                object[] oa = new object[] { RA, arrl, T1, MultiValue, RemoveQutation };
                                                PB.Tag = oa;
                                                break;


                                            case -4:
                                                PictureBox PB4 = new PictureBox();
                                                PB4.Parent = (Control)panelArguments;
                                                PB4.Size = new Size(T1.Height, T1.Height);
                                                PB4.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PB4.BackgroundImage = new Bitmap(Application.StartupPath + "/FontIcon.png");
                                                PB4.BackgroundImageLayout = ImageLayout.Stretch;
                                                PB4.Click += new EventHandler(PB_FontDialog_Click);
                                                object[] oa6 = new object[] { RA, arrl, T1, MultiValue, RemoveQutation };
                                                PB4.Tag = oa6;
                                                break;

                                            case -2:
                                                PictureBox PB11 = new PictureBox();
                                                PB11.Parent = (Control)panelArguments;
                                                PB11.Size = new Size(T1.Height, T1.Height);
                                                PB11.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PB11.BackgroundImage = new Bitmap(Application.StartupPath + "/color_picker.png");
                                                PB11.BackgroundImageLayout = ImageLayout.Stretch;
                                                PB11.Click += new EventHandler(PB_ColorPicker_Click);
                                                // Colour pickers again encode single or multi as a
                                                // fixed bool at index 3.
                                                object[] oa7 = new object[] { RA, arrl, T1, false, RemoveQutation };
                                                PB11.Tag = oa7;
                                                break;

                                            case -3:
                                                PictureBox PB12 = new PictureBox();
                                                PB12.Parent = (Control)panelArguments;
                                                PB12.Size = new Size(T1.Height, T1.Height);
                                                PB12.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PB12.BackgroundImage = new Bitmap(Application.StartupPath + "/color_picker.png");
                                                PB12.BackgroundImageLayout = ImageLayout.Stretch;
                                                PB12.Click += new EventHandler(PB_ColorPicker_Click);
                                                object[] oa8 = new object[] { RA, arrl, T1, true, RemoveQutation };
                                                PB12.Tag = oa8;
                                                break;

                                            case -66:

                                                HasVarParameter = true;
                                                PictureBox PB2 = new PictureBox();
                                                PB2.Parent = (Control)panelArguments;
                                                PB2.Size = new Size(T1.Height, T1.Height);
                                                PB2.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PB2.BackgroundImage = new Bitmap(Application.StartupPath + "/Var.png");
                                                PB2.BackgroundImageLayout = ImageLayout.Stretch;
                                                PB2.BackColor = Color.Green;
                                                PB2.Click += new EventHandler(DataVariable_Click);
                                                object[] oa3 = new object[] { RA, arrl, T1, MultiValue, RemoveQutation };
                                                PB2.Tag = oa3;
                                                break;


                                            case -67:
                                                HasVarParameter = true;
                                                PictureBox PB3 = new PictureBox();
                                                PB3.Parent = (Control)panelArguments;
                                                PB3.Size = new Size(T1.Height, T1.Height);
                                                PB3.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PB3.BackgroundImage = new Bitmap(Application.StartupPath + "/Var.png");
                                                PB3.BackgroundImageLayout = ImageLayout.Stretch;
                                                PB3.BackColor = Color.Green;
                                                PB3.Click += new EventHandler(DataVariable2_Click);
                                                object[] oa4 = new object[] { RA, arrl, T1, MultiValue, rwf, RemoveQutation };
                                                PB3.Tag = oa4;
                                                break;

                                            case -201:
                                                System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RWFunctionEditor));
                                                PictureBox PBD = new PictureBox();
                                                PBD.Parent = (Control)panelArguments;
                                                PBD.Size = new Size(T1.Height, T1.Height);
                                                PBD.Location = new Point(T1.Location.X + T1.Width, T1.Location.Y);
                                                PBD.BackgroundImage = (Image)resources.GetObject("toolStripButtonOpen.Image");
                                                PBD.BackgroundImageLayout = ImageLayout.Stretch;
                                                PBD.Click += new EventHandler(DataArg_Click);
                                                // The first AppFn generic argument whose
                                                // SecondValueField names this argument provides the
                                                // label for the data picker.
                                                string dataArgumentName = "";
                                                if (AppFn != null)
                                                {
                                                    foreach (RWizardApplicationGenericArgument genericArg in AppFn.Arguments)
                                                    {
                                                        if (genericArg.SecondValueField == RA.Name)
                                                        {
                                                            if (dataArgumentName == "") dataArgumentName = genericArg.Name;
                                                        }
                                                    }
                                                }
                                                object[] oaD = new object[] { RA, arrl, T1, MultiValue, RemoveQutation, dataArgumentName };
                                                PBD.Tag = oaD;
                                                break;
                                        }
                                    }

                                    if (rwf != null)
                                    {
                                        if (rwf.Condition != "")
                                        {
                                            T1.TextChanged += new EventHandler(textboxArg_TextChanged);
                                        }
                                    }
                                    // The argument object is shared with RCommandReference entries
                                    // that hold the same object, so a later tab's Tag assignment
                                    // replaces an earlier one for a shared argument.
                                    RA.Tag = T1;
                                    y += T1.Width;
                                }
                                x += dy;
                                i++;
                            }

                            foreach (object[] OA in UnknownArgs)
                            {
                                string argName = (string)OA[0];

                                string ArgumentName = argName;


                                string Value = (string)OA[1];

                                y = MaxWidth + 47;
                                // Unknown-argument radio pairs use the same GroupBox offsets as
                                // the single-variant layout, but are placed on the tab panel.
                                if (Value.ToUpperInvariant() == "TRUE" || Value.ToUpperInvariant() == "FALSE")
                                {

                                    GroupBox G = new GroupBox();
                                    G.Location = new System.Drawing.Point(y, x - 6);
                                    G.Size = new System.Drawing.Size(panelParameters.Width - G.Location.X - 40, dy + 2);
                                    G.Parent = (Control)panelArguments;
                                    G.BackColor = Color.White;

                                    RadioButton rb = new RadioButton();
                                    rb.Text = "TRUE";
                                    rb.Location = new Point(10, 5);
                                    rb.Parent = (Control)G;
                                    rb.Width = 60;
                                    rb.Tag = ArgumentName;
                                    rb.BackColor = Color.Transparent;
                                    rb.CheckedChanged += new EventHandler(TrueFalseArgValue_CheckedChanged);

                                    RadioButton rb2 = new RadioButton();
                                    rb2.Text = "FALSE";
                                    rb2.Location = new Point(65, 5);
                                    rb2.Parent = (Control)G;
                                    rb2.Width = 60;
                                    rb2.BackColor = Color.Transparent;
                                    rb2.BringToFront();
                                    object O = ArgValues[ArgumentName];
                                    if (O == null)
                                    {
                                        rb.Checked = true;
                                    }
                                    else
                                    {
                                        if (O.ToString() == "TRUE")
                                        {
                                            rb.Checked = true;
                                        }
                                        else
                                        {
                                            rb2.Checked = true;
                                        }
                                    }

                                    RadioButtons.Add(rb);
                                    RadioButtons2.Add(rb2);
                                }
                                else
                                {
                                    TextBox T1 = new TextBox();
                                    T1.Dock = DockStyle.None;
                                    // The box shows the raw stored value, and its Tag holds only
                                    // the name.
                                    T1.Text = (string)OA[1];
                                    T1.Parent = (Control)panelArguments;
                                    T1.Location = new System.Drawing.Point(y, x);
                                    T1.Width = panelParameters.Width - T1.Location.X - 40;
                                    T1.TextChanged += new EventHandler(textboxUnknownArg_TextChanged);
                                    T1.Tag = ArgumentName;
                                    TextBoxes.Add(T1);
                                    y += T1.Width;
                                }

                                x += dy;
                                i++;
                            }

                            // The bottom buttons sit on the tab panel, with Reset all at the left
                            // edge.
                            Button B3 = new Button();
                            B3.Font = new Font("Microsoft Sans Serif", 7); ;
                            B3.Text = "Reset all";
                            B3.Parent = (Control)panelArguments;
                            B3.Location = new Point(0, x);
                            B3.Width = 72;
                            B3.Click += new EventHandler(bResetAll_Click);

                            Button B4 = new Button();
                            B4.Font = new Font("Microsoft Sans Serif", 7); ;
                            B4.Text = "Add arguments ...";
                            B4.Parent = (Control)panelArguments;
                            B4.Location = new Point(panelParameters.Width-B4.Width-80, x);
                            B4.Width = 120;
                            B4.Click += new EventHandler(bAddArguments_Click);

                        }
                    }

                    // Multi-variant mode hides the single panel and shows the tabbed one.
                    panelSingleFn.Hide();
                    panelMultiFns.Show();
                }

                // The tab choice takes the first tab whose variant IsDefault. If that variant's
                // extracted name differs from FunctionVariant, a tab whose text equals
                // FunctionVariant, ignoring case, replaces it when one exists. If neither kind of
                // tab is found, nothing is selected and CurrentFn keeps its earlier value.
                TabPage tbp0 = null;
                bool foundDefault = false;
                bool foundDefaultRightName = false;
                foreach (TabPage tbp in tabControl1.TabPages)
                {
                    if (tbp.Tag != null)
                    {
                        RFunctionVariant rf = (RFunctionVariant)tbp.Tag;
                        if (rf.IsDefault)
                        {
                            tbp0 = tbp;
                            foundDefault = true;
                            string FunctionVariantFromVariantName = RFunctionMan.ExtractFuncionVariantName(rf.Name);
                            if (FunctionVariantFromVariantName == FunctionVariant)
                            {
                                foundDefaultRightName = true;
                            }
                            break;
                        }
                    }
                }
                if (!foundDefaultRightName)
                {
                    foreach (TabPage tbp in tabControl1.TabPages)
                    {
                        if (tbp.Text.ToLowerInvariant() == FunctionVariant.ToLowerInvariant())
                        {
                            tbp0 = tbp;
                            break;
                        }
                    }
                }

                // Selecting the tab also makes its variant CurrentFn, before the refresh calls
                // run.
                if (tbp0 != null)
                {
                    tabControl1.SelectTab(tbp0);
                    CurrentFn = (RFunctionVariant)tbp0.Tag;
                }

                // These run only after every row control exists and CurrentFn is final.
                UpdateTextBoxValues();
                ShowCurrentCommand();
                ShowFunctionHelp();

                bool ShowDecimalSeparator = true;

                if (ShowDecimalSeparator)
                {
                    // Unless the caller already assigned "dec", each known-argument text box named
                    // dec gets the program's decimal separator in double quotes, and
                    // AssigneNewValue records it. Example: separator , gives the text "," with the
                    // quotes. Unknown-argument boxes carry string Tags and are skipped before the
                    // object[] cast.
                    if (!AssignedArgs.Contains("dec"))
                    {
                        string dc = ProgramProperties.DecimalSeparator;
                        foreach (TextBox T1 in TextBoxes)
                        {
                            if (T1.Tag is string) continue;
                            object[] oa = (object[])T1.Tag;
                            RFunctionArg RA1 = (RFunctionArg)oa[0];
                            if (RA1.Name == "dec")
                            {
                                T1.Text = "\"" + dc + "\"";
                                AssigneNewValue("dec", "\"" + dc + "\"");
                            }
                        }
                    }
                }

                // Non-empty Data is not loaded here. It is kept in DataTmp, and a 500 ms UI timer
                // hands it to DataTimer_Tick once the constructor has returned and the message
                // loop runs. HadData records that data came with the call.
                if (Data != "")
                {
                    HadData = true;
                    DataTmp = Data;
                    DataTimer.Interval = 500;
                    DataTimer.Tick += new EventHandler(DataTimer_Tick);
                    DataTimer.Start();
                }

                // Setting Inited last marks construction complete.
                Inited = true;



            }

      
                    private List<bool> IsNumeric = new List<bool>();

                    private VariableNamesAndValues CurrentVariableNamesAndValues = null;

            /// <summary>
            /// Data text passed to the constructor, kept here for DataTimer_Tick.
            /// </summary>
            string DataTmp = "";

            RichTextBox RTBTxtData = new RichTextBox();

            private int Splitter2SAV = 100;
            bool _FileModified = false;

    private string Filter = "";
    private string FilterDataFile = "";
    /// <summary>
    /// Starting filter settings: a semicolon separator, with the header, fill, Latin and tab-data
    /// flags all on.
    /// </summary>
    private char FilterSeparator = ';';
    private bool FilterDataHeader = true;
    private bool FilterDataFill = true;
    private bool FilterLatin = true;
    private bool FilterDataTxtIsTab = true;
    private System.ComponentModel.IContainer components = null;

     
    }
}
