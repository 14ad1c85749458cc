/*
 * Holds the program's settings as static fields and properties, saves them to disk and loads them
 * back, and switches the per-argument tables that RCommandReference uses. Folder properties fall
 * back to subfolders of ApplicationStartupPath or ManualBasePath while their backing field is
 * empty, so ApplicationStartupPath has to be set before they are read. Save writes a Hashtable of
 * settings to Defaults.sav in AppDataPath, then writes the current manual extension's tables to
 * that extension's file, then records AppDataPath in the UserPaths files. Load reads the same keys
 * back into the fields. SetUsedManualExtension can first save the current extension's tables, then
 * either empties them or loads them from the file listed in ManualExtensions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Every member is static, so one set of settings is shared by the whole process, and Save and
    /// Load act on those shared values.
    /// </summary>
    public class ProgramProperties
    {
        #region OwnerVariables

        /// <summary>
        /// The three package folders are built from ManualBasePath, with backslashes turned into
        /// forward slashes; for example a ManualBasePath of C:\App\PackageManuals gives
        /// C:/App/PackageManuals/BasePackages here.
        /// </summary>
        public static string RCoreManFolder
        {
            get
            {
                return Path.Combine(ManualBasePath, "BasePackages").Replace('\\', '/');
            }
        }

        public static string RExtensionPackagesFolder
        {
            get
            {
                return Path.Combine(ManualBasePath, "ExtensionPackages").Replace('\\', '/');
            }
        }

        public static string ManualExtensionsFolder
        {
            get
            {
                return Path.Combine(ManualBasePath, "ManualExtensions").Replace('\\', '/');
            }
        }

        /// <summary>
        /// This value is not among the keys Save writes, and neither are UseRParser,
        /// AdWorldSeparator, UseHook and ScriptFolder, so a restart begins from the initializer
        /// again.
        /// </summary>
        public static string RUserLibraryPath = "";

        public static bool WindowStyleFill = true;

        public static int WindowSizeX = 0;

        public static int WindowSizeY = 0;

        public static bool UseRParser = false;

        public static char AdWorldSeparator = (char)62;

        public static bool UseHook = false;

        public static bool ContinueWithError = false;

        public static bool ShowRConsole = false;

        public static bool ShowLabels = false;

        /// <summary>
        /// If a Defaults.sav file lacks this key, Load sets it from Helper.GetDecimalSeparator()
        /// rather than keeping this initializer.
        /// </summary>
        public static string DecimalSeparator=",";

        public static string Repository = "http://lib.stat.cmu.edu/R/CRAN";

        public static bool AutoRepository = false;

        /// <summary>Folder watched for new R scripts, which are run at once (RWizardEngine), where the user has created it.</summary>
        public static string _ScriptFolder = "";
        public static string ScriptFolder
        {
            get
            {
                // An empty backing field means the Scripts folder under ApplicationStartupPath, so
                // assigning "" restores the default; if ApplicationStartupPath is still "",
                // Path.Combine yields the relative path "Scripts".
                if (_ScriptFolder == "")
                    return Path.Combine(ApplicationStartupPath, "Scripts");
                else
                    return _ScriptFolder;
            }
            set
            {
                _ScriptFolder = value;
            }
        }
        #endregion

        #region BasicProperties

        /// <summary>
        /// contains the folder where the userdata are situated (folder of a specific loaded workspace)
        /// </summary>
        public static string Workfolder = "C:/RWizard/Data";

        /// <summary>
        /// contains the size of the used font
        /// </summary>
        public static int FontSize = 8;


        private static string _RPath = "";

        /// <summary>
        /// contains the path where R is installed
        /// </summary>
        public static string RPath
        {
            get
            {
                // The path is detected again whenever it is empty or its directory has vanished,
                // and the result is cached in _RPath; the version GetRPath returns through its out
                // parameter is discarded.
                if (_RPath == "" || !Directory.Exists(_RPath))
                {
                    Version Rversion;
                    _RPath = RWizardEngine.GetRPath(out Rversion);
                }
                return _RPath;
            }
            set
            {
                _RPath = value;
            }
        }

        public static string ApplicationStartupPath = "";

        /// <summary>
        /// Each read creates the RWizard folder under the user's application-data folder if it is
        /// missing, so Save and Load can use it without checking first.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                string APath = "";
                APath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RWizard");
                if (!Directory.Exists(APath)) Directory.CreateDirectory(APath);
                return APath;
            }
        }

        public static string _ManualBasePath = "";
        /// <summary>
        /// Save stores whatever this getter returns, including the derived fallback, and Load
        /// assigns that value back; after that the path is fixed and no longer follows
        /// ApplicationStartupPath.
        /// </summary>
        public static string ManualBasePath
        {
            get
            {
                if (_ManualBasePath == "")
                    return Path.Combine(ApplicationStartupPath, "PackageManuals");
                else
                    return _ManualBasePath;
            }
            set
            {
                _ManualBasePath = value;
            }
        }

        public static string _DataPath = "";

        public static string DataPath
        {
            get
            {
                if (_DataPath == "")
                    return Path.Combine(ApplicationStartupPath, "Data");
                else
                    return _DataPath;
            }
            set
            {
                _DataPath = value;
            }
        }

        /// <summary>
        /// These three preselection file paths are always built under
        /// ApplicationStartupPath/ADWorldData and, unlike DataPath, have no override.
        /// </summary>
        public static string ModestRPreSelectionsPath
        {
            get
            {
                return Path.Combine(ApplicationStartupPath, "ADWorldData", "ModestRPreSelections.BD");
            }
        }

        public static string ModestRPreSelectionsPath2
        {
            get
            {
                return Path.Combine(ApplicationStartupPath, "ADWorldData", "PreSelections.BD");
            }
        }

        public static string ModestRPreSelectionsPathTMP
        {
            get
            {
                return Path.Combine(ApplicationStartupPath, "ADWorldData", "PreSelectionsTMP.BD");
            }
        }

        public static string _ModestRPreSelectionsPath = "";


        /// <summary>
        /// searching in the following sites
        /// </summary>
        public static List<string> SearchSites = new List<string> { 
                                                    "http://r.789695.n4.nabble.com/",
                                                    "http://stackoverflow.com/",
                                                    "http://www.inside-r.org/",
                                                    "http://tolstoy.newcastle.edu.au/R/",
                                                    "https://www.mail-archive.com/r-help@r-project.org/",
                                                    "https://stat.ethz.ch/",
                                                    "http://grokbase.com/g/r/r-help",
                                                    "https://bugs.r-project.org//"
                                                 };

        /// <summary>
        /// Enables parsing of non "simple" argument values (e.g. map1 = c("A","B","C"))
        /// Levels:
        /// 0 = no, -1 = nevers, 1 = by only x or y, 2 = by x, y or z
        /// </summary>
        public static int EagerParse = 2;

        /// <summary>
        /// number of rows allowed in the local data frame. If more rows then show a warning 
        /// </summary>
        public static int DataLimitRows = 20000;

        public static int DataLimitColumns = 1000;

        /// <summary>
        /// Save always writes false under this key and Load never reads it back; whether stored
        /// settings are applied is decided by Load's Firststart parameter instead.
        /// </summary>
        public static bool FirstStart = true;

        public static bool RequiredPackagesInstalled = false;

        public static bool CheckNewVersions = true;

        /// <summary>The update catalogue checked when CheckNewVersions is set: a file (relative to the program folder) or a URL on this machine.</summary>
        public static string UpdateInfoURL = "_Config/UpdateInfo.xml";

        public static bool CheckNewApplications = true;

        public static bool AutoUpdateVariables = false;

        public static bool ShowManExMessage = true;

        /// <summary>
        /// Maps an extension name to the file that holds its tables; both
        /// SaveCurrentManualExtension and SetUsedManualExtension cast the value to string.
        /// </summary>
        public static Hashtable ManualExtensions = new Hashtable();

        /// <summary>
        /// The values "" and "_default" stand for no extension file, and SaveCurrentManualExtension
        /// writes nothing for either of them.
        /// </summary>
        public static string CurrentManualExtension = "RWizard";
        #endregion


        /// <summary>
        /// saves all programm defaults in a config file
        /// </summary>
        public static void Save()
        {
            Hashtable ht = new Hashtable();
            // Several keys differ from their field names: Workfolder is stored as "DataPath",
            // ManualBasePath as "RPackageManualsBaseFolder", CurrentManualExtension as "StdCode"
            // and DataLimitRows as "DataLimit". Load must read them under these same names.
            ht["DataPath"] = Workfolder;
            ht["RPackageManualsBaseFolder"] = ManualBasePath;
            ht["FontSize"] = FontSize;
            // Reading RPath here can trigger R detection if the cached path is empty or its folder
            // no longer exists.
            ht["RPath"] = RPath;
            ht["ShowLabels"] = ShowLabels;
            ht["ShowRConsole"] = ShowRConsole;
            ht["ContinueWithError"] = ContinueWithError;
            ht["EagerParse"] = EagerParse;
            ht["StdCode"] = CurrentManualExtension;
            ht["SearchSites"] = SearchSites;
            ht["DataLimit"] = DataLimitRows;
            ht["DataLimitColumns"] = DataLimitColumns;
            ht["DecimalSeparator"] = DecimalSeparator;
            ht["FirstStart"] = false;
            ht["RequiredPackagesInstalled"] = RequiredPackagesInstalled;
            ht["CheckNewVersions"] = CheckNewVersions;
            ht["CheckNewApplications"] = CheckNewApplications;
            ht["ShowManExMessage"] = ShowManExMessage;
            ht["Repository"] = Repository;
            ht["AutoRepository"] = AutoRepository;

            ht["AutoUpdateVariables"] = AutoUpdateVariables;

            ht["WindowStyleFill"] = WindowStyleFill;
            ht["WindowSizeX"] = WindowSizeX;
            ht["WindowSizeY"] = WindowSizeY;

            // Settings are written before the extension tables and the user paths, so a failure in
            // those later steps still leaves Defaults.sav written.
            Helper.SaveObjectToFile(AppDataPath + "/Defaults.sav", ht);

            SaveCurrentManualExtension();

            // Any exception from the user-path bookkeeping is swallowed, so Save never throws from
            // this part.
            try
            {
                // A HashSet keeps each settings folder once; for example, two users who save
                // repeatedly leave exactly two entries in the set.
                HashSet<string> userPaths = new HashSet<string>();
                if (File.Exists(ApplicationStartupPath + "/_Config/UserPaths.dat"))
                {
                    userPaths = (HashSet<string>)Helper.LoadObjectFromFile(ApplicationStartupPath + "/_Config/UserPaths.dat");
                    // A file that loads as null is treated like a missing one, so AppDataPath is
                    // still recorded.
                    if (userPaths == null) userPaths = new HashSet<string>();
                }
                userPaths.Add(AppDataPath);
                Helper.SaveObjectToFile(ApplicationStartupPath + "/_Config/UserPaths.dat", userPaths);

                string uPath = "";
                foreach (string s in userPaths)
                {
                    uPath = uPath + s + System.Environment.NewLine;
                }
                // UserPaths.txt gets one line per set entry, then the path of UserPaths.dat
                // itself, then Rlapack.dll when that file sits in the program folder; for example,
                // one user and no dll gives two lines.
                uPath = uPath + Path.Combine(ApplicationStartupPath, "_Config", "UserPaths.dat") + System.Environment.NewLine;
                if (File.Exists(ApplicationStartupPath + "/Rlapack.dll"))
                {
                    uPath = uPath + ApplicationStartupPath + @"/Rlapack.dll" + System.Environment.NewLine;
                }
                Helper.WriteToTextFile(ApplicationStartupPath + @"/_Config/UserPaths.txt", uPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// loads programm defaults
        /// </summary>
        public static void Load(bool Firststart)
        {
            // Without a saved file, only Workfolder changes, set from DataPath, which is
            // ApplicationStartupPath/Data unless _DataPath was given.
            if (!Helper.FileExists(AppDataPath + "/Defaults.sav"))
            {
                Workfolder = DataPath;
            }
            else
            {
                // When Firststart is true and a saved file exists, nothing is read and every
                // setting keeps its initializer.
                if (!Firststart)
                {
                    try
                    {
                        // Each key is optional, and a missing key keeps the current value. The
                        // casts unbox to the exact stored type, and an exception stops the
                        // reading, which keeps the keys already applied and leaves the rest
                        // unchanged.
                        Hashtable ht = (Hashtable)Helper.LoadObjectFromFile(AppDataPath + "/Defaults.sav");
                        object obj = ht["DataPath"];
                        
                        if (obj != null) Workfolder = (string)obj;
                        obj = ht["RPackageManualsBaseFolder"];
                        if (obj != null) ManualBasePath = (string)obj;
                        obj = ht["FontSize"];
                        if (obj != null) FontSize = (int)obj;
                        obj = ht["RPath"];
                        // Assigning a stored path that no longer exists does not stick for long,
                        // because the RPath getter detects a new path on its next read.
                        if (obj != null) RPath = (string)obj;
                        obj = ht["ShowLabels"];
                        if (obj != null) ShowLabels = (bool)obj;
                        obj = ht["ShowRConsole"];
                        if (obj != null) ShowRConsole = (bool)obj;
                        obj = ht["ContinueWithError"];
                        if (obj != null) ContinueWithError = (bool)obj;
                        obj = ht["EagerParse"];
                        if (obj != null) EagerParse = (int)obj;
                        obj = ht["StdCode"];
                        if (obj != null) CurrentManualExtension = (string)obj;
                        obj = ht["SearchSites"];
                        // The whole list is replaced by the stored one, so sites added or removed
                        // before saving come back the same way.
                        if (obj != null) SearchSites = (List<string>)obj;
                        obj = ht["DataLimit"];
                        if (obj != null) DataLimitRows = (int)obj;
                        obj = ht["DataLimitColumns"];
                        if (obj != null) DataLimitColumns = (int)obj;
                        obj = ht["DecimalSeparator"];
                        if (obj != null)
                        { DecimalSeparator = (string)obj; }
                        else DecimalSeparator = Helper.GetDecimalSeparator();
                        obj = ht["RequiredPackagesInstalled"];
                        if (obj != null)
                        {
                            RequiredPackagesInstalled = (bool)obj;
                        }
                        obj = ht["CheckNewVersions"];
                        if (obj != null)
                        {
                            CheckNewVersions = (bool)obj;
                        }
                        obj = ht["CheckNewApplications"];
                        if (obj != null)
                        {
                            CheckNewApplications = (bool)obj;
                        }
                        obj = ht["ShowManExMessage"];
                        if (obj != null)
                        {
                            ShowManExMessage = (bool)obj;
                        }
                        
                        obj = ht["Repository"];
                        if (obj != null)
                        {
                            // ToString is used here instead of a cast, so a stored value of any
                            // type is accepted.
                            Repository = obj.ToString();
                        }

                        obj = ht["AutoRepository"];
                        if (obj != null)
                        {
                            AutoRepository = (bool)obj;
                        }
                        
                        obj = ht["AutoUpdateVariables"];
                        if (obj != null)
                        {
                            AutoUpdateVariables = (bool)obj;
                        }

                        obj = ht["WindowStyleFill"];
                        if (obj != null)
                        {
                            WindowStyleFill = (bool)obj;
                        }

                        obj = ht["WindowSizeX"];
                        if (obj != null)
                        {
                            WindowSizeX = (int)obj;
                        }

                        obj = ht["WindowSizeY"];
                        if (obj != null)
                        {
                            WindowSizeY = (int)obj;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }


        public static void SaveCurrentManualExtension()
        {
            // Neither "" nor "_default" has an entry in ManualExtensions with a file to write to.
            if (CurrentManualExtension == "")
                return;
            if (CurrentManualExtension == "_default")
                return;

            ManualExtensionClass2 x = new ManualExtensionClass2();

            // The ten RCommandReference tables are gathered into one ManualExtensionClass2 object
            // so that the whole extension is saved to a single file.
            x.SingleArguments = RCommandReference.SingleArgumentsHT;
            x.ColorDialogArguments = RCommandReference.ColorDialogArguments;
            x.FontDialogArguments = RCommandReference.FontDialogArguments;

            x.DataArguments = RCommandReference.DataArguments;
            x.DataColumnArguments = RCommandReference.DataColumnArguments;
            x.DataColumnValueArgs = RCommandReference.DataColumnValueArgs;
            x.ArgumentOrders = RCommandReference.ArgumentOrders;
            x.ArgumentDescriptions = RCommandReference.ArgumentDescriptions;
            x.ArgumentValues = RCommandReference.ArgumentValues;
            x.IncludedArguments = RCommandReference.IncludedArguments;

            // The target file is looked up under the current name, so the tables are written to
            // the file of the extension that is active right now.
            string ManualExtensionFile = (string)ManualExtensions[CurrentManualExtension];
            Helper.SaveObjectToFile(ManualExtensionFile, x);
        }

        public static void SetUsedManualExtension(string ManEx, bool SavOld)
        {

            // "_default" empties the tables and has no file of its own.
            if (ManEx == "_default")
            {
                if (SavOld)
                {
                    if (CurrentManualExtension != "")
                    {
                        // Saving comes before the name and the tables change, so the outgoing
                        // extension's data goes to its own file.
                        SaveCurrentManualExtension();
                    }
                }
                CurrentManualExtension = ManEx;
                // The tables are cleared in place, so other code that holds these same table
                // objects also sees them empty.
                RCommandReference.SingleArgumentsHT.Clear();
                RCommandReference.ColorDialogArguments.Clear();
                RCommandReference.FontDialogArguments.Clear();
                RCommandReference.DataArguments.Clear();
                RCommandReference.DataColumnArguments.Clear();
                RCommandReference.DataColumnValueArgs.Clear();
                RCommandReference.ArgumentOrders.Clear();
                RCommandReference.ArgumentDescriptions.Clear();
                RCommandReference.ArgumentValues.Clear();
                RCommandReference.IncludedArguments.Clear();
            }
            else
            {
                object ht = ManualExtensions[ManEx];
                // An unknown name is handled like "_default", and the name recorded is "_default",
                // not the one that was asked for.
                if (ht == null)
                {
                    if (SavOld)
                    {
                        if (CurrentManualExtension != "")
                        {
                            SaveCurrentManualExtension();
                        }
                    }
                    CurrentManualExtension = "_default";
                    RCommandReference.SingleArgumentsHT.Clear();
                    RCommandReference.ColorDialogArguments.Clear();
                    RCommandReference.FontDialogArguments.Clear();
                    RCommandReference.DataArguments.Clear();
                    RCommandReference.DataColumnArguments.Clear();
                    RCommandReference.DataColumnValueArgs.Clear();
                    RCommandReference.ArgumentOrders.Clear();
                    RCommandReference.ArgumentDescriptions.Clear();
                    RCommandReference.ArgumentValues.Clear();
                    RCommandReference.IncludedArguments.Clear();
                }
                else
                {
                    if (SavOld)
                    {
                        if (CurrentManualExtension != "")
                        {
                            SaveCurrentManualExtension();
                        }
                    }
                    string ManualExtensionFile = (string)ht;
                    ManualExtensionClass2 x = new ManualExtensionClass2();

                    try
                    {
                        // After a successful load, the RCommandReference tables are the loaded
                        // object's own tables, not copies.
                        x = (ManualExtensionClass2)Helper.LoadObjectFromFile(ManualExtensionFile);
                        RCommandReference.SingleArgumentsHT = x.SingleArguments;
                        RCommandReference.ColorDialogArguments = x.ColorDialogArguments;
                        RCommandReference.FontDialogArguments = x.FontDialogArguments;

                        RCommandReference.DataArguments = x.DataArguments;
                        RCommandReference.DataColumnArguments = x.DataColumnArguments;
                        RCommandReference.DataColumnValueArgs = x.DataColumnValueArgs;
                        RCommandReference.ArgumentOrders = x.ArgumentOrders;
                        RCommandReference.ArgumentDescriptions = x.ArgumentDescriptions;
                        RCommandReference.ArgumentValues = x.ArgumentValues;
                        RCommandReference.IncludedArguments = x.IncludedArguments;
                        // switched only once its file is read, so that a failed load keeps the data and the name together
                        CurrentManualExtension = ManEx;

                        // Entries in the older format are merged into the tables under keys of the
                        // form Package-Function-FunctionVariant-Argument. For example, package
                        // graphics, function plot, variant 1 and argument col give the key
                        // graphics-plot-1-col, and a later entry with the same key overwrites an
                        // earlier one. The message appears once per load when the list is
                        // non-empty.
                        if (x.ManualExtensionEntries != null)
                        {
                            if (x.ManualExtensionEntries.Count > 0)
                                MessageBox.Show("Old manual format found");
                            foreach (ManualExtensionEntry mee in x.ManualExtensionEntries) 
                            {
                                switch (mee.Type)
                                {
                                    case ManualExtensionType.ArgumentDescription:
                                        RCommandReference.ArgumentDescriptions[mee.RFunction.Package + "-" + mee.RFunction.Function + "-" + mee.RFunction.FunctionVariant + "-" + mee.RFunction.Argument] = mee.ArgumentDescription;
                                        break;
                                    case ManualExtensionType.ArgumentValues:
                                        // The allowed values are wrapped together with the
                                        // multi-selection flag, so the entry records both the
                                        // choices and whether several may be picked.
                                        RCommandReference.ArgumentValues[mee.RFunction.Package + "-" + mee.RFunction.Function + "-" + mee.RFunction.FunctionVariant + "-" + mee.RFunction.Argument] = new ArgumentPossibleValues(mee.AllowMultiSelection, mee.ArgumentValues);
                                        break;
                                    case ManualExtensionType.IncludedArgument:
                                        RCommandReference.IncludedArguments[mee.RFunction.Package + "-" + mee.RFunction.Function + "-" + mee.RFunction.FunctionVariant + "-" + mee.RFunction.Argument] = mee.IncludedArguments;
                                        break;
                                    // Entry types other than the three handled above are skipped
                                    // without any change.
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
            
                }
            }
        }
    }
}
