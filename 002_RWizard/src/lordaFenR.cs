using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using RDotNet;
using RDotNet.Devices;
using RWizard;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;

namespace RWizard
{
    /// <summary>
    /// Holds a progress value and a message to show while the program waits.
    /// </summary>
    public class WaitEventArgs : EventArgs
    {
        public int Progress;
        public string WaitMessage;
    }
    /// <summary>
    /// Signature of WaitStatusChanged; the payload is an untyped object array, so whoever raises
    /// the event and whoever handles it must agree on what the array holds.
    /// </summary>
    public delegate void WaitEventHandler(object sender, object[] WArgs);

    public class RWizardEngine
    {
     #region CreationAndDeletion
        /// <summary>
        /// Static flag that every evaluation method here clears when it starts; EvaluateScriptMode
        /// reads it after a failed script run. Being static, it is shared by all engine instances.
        /// </summary>
        public static bool bErrorOcurred = false;
        /// <summary>
        /// Set by setWorkingFolder to watch .jpg files in the working folder;
        /// ActivateFileSystemWatcher switches it, so setWorkingFolder must have run before that
        /// call.
        /// </summary>
        public FileSystemWatcher FileSystemWatcher;
        /// <summary>
        /// Watches inf.txt in the working folder, both for creation and for changes.
        /// </summary>
        public FileSystemWatcher FileSystemWatcher2;
        /// <summary>
        /// Watches Vif.txt in the working folder; its creation opens the VIF dialog.
        /// </summary>
        public FileSystemWatcher FileSystemWatcherVIF;
        /// <summary>
        /// Watches the script folder given to the constructor for new script files.
        /// </summary>
        public FileSystemWatcher FileSystemWatcherScript;
        /// <summary>
        /// Watches every file in the working folder so the directory browser can refresh on
        /// creation and deletion.
        /// </summary>
        public FileSystemWatcher FileSystemWatcherWorkingDir;
        public event WaitEventHandler WaitStatusChanged;
        /// <summary>
        /// Raises WaitStatusChanged only when a handler is attached, so raising it with no
        /// subscribers does not throw.
        /// </summary>
        protected void onWaitStatusChanged(object sender, object[] WArgs)
        {
            if (WaitStatusChanged != null)
                WaitStatusChanged(sender, WArgs);
        }


        /// <summary>
        /// The R.NET engine that InitR starts; every evaluation path in this class runs through it.
        /// </summary>
        private REngine engine;
        private ConsoleDevice ConsoleDevice;
        /// <summary>
        /// The constructor fills this with the packages a plain R session attaches by default.
        /// </summary>
        public List<string> DefaultLibraries=new List<string>();
        private bool AutoRefreshGraphic=true;
        /// <summary>
        /// Count of R graphics windows taken just before the latest evaluation. Comparing it with a
        /// count taken afterwards tells whether one plot or several new devices appeared. It is
        /// static, so instances share it.
        /// </summary>
        public static int NGraphicWindows=0;
        private Panel RPanel1=new Panel();
        /// <summary>
        /// Set to false while an evaluation method runs and back to true before it returns, so
        /// callers can tell whether the engine is busy.
        /// </summary>
        public bool ReadyForEvaluation=true;
        public string RPath = "";
        public RGraphicWindow GraphicWindow = null;
        public ROutput OutputWindow=null;
        public RScripts RScripts1 = null;
        public RWorkingDirectoryBrowser RWorkingDirBrowser = null;
        /// <summary>
        /// Path of the marker file that the R plot hooks write. Evaluation methods delete it before
        /// running code and check for it afterwards to learn whether R began a new plot.
        /// </summary>
        public string NewPlotPath="";

        /// <summary>
        /// InitR must run before any EvaluateIntern call, since every such call goes through the
        /// engine it creates. If the RPath folder is missing, the process ends here and InitR is
        /// never called.
        /// </summary>
        public RWizardEngine(string RPath, ROutput OutputWindow, string ScriptFolder)
        {
            this.RPath = RPath;
            RPanel1.Size = new Size(1021, 768);
            DefaultLibraries.Add("base");
            DefaultLibraries.Add("datasets");
            DefaultLibraries.Add("utils");
            DefaultLibraries.Add("grDevices");
            DefaultLibraries.Add("graphics");
            DefaultLibraries.Add("stats");
            DefaultLibraries.Add("methods");
            // Nothing can start without R's folder, so the user is told and the process ends with
            // exit code 0.
            if (!Directory.Exists(this.RPath))
            {
                MessageBox.Show("R not found on the system. Please check registry. RWizard has to close now", "R not found in registry", MessageBoxButtons.OK, MessageBoxIcon.Error);
                System.Environment.Exit(0);
            }
            else
            {
                InitR(OutputWindow);

                // Set memory.limit to higher value so bigger data sets can be loaded
                EvaluateIntern("memory.limit(1E10)");

                // EvaluateIntern returns an R failure as text instead of throwing, so a package
                // that is not installed does not stop start-up.
                EvaluateIntern("library(sos)");
                EvaluateIntern("library(extrafont)");
             
             
                NewPlotPath = Path.Combine(ProgramProperties.AppDataPath, "NewPlot.txt");

                // Inside an R string literal a backslash starts an escape, so Windows paths are
                // given forward slashes before they are pasted into R code; the same conversion is
                // repeated everywhere a path goes into R.
                NewPlotPath = NewPlotPath.Replace('\\', '/');

                // Defines newplot() in R, which writes the text New Plot to the marker file; the
                // marker path is baked into the function as its default argument.
                string ES = "newplot<-function(x=\"" + NewPlotPath + "\"){write(\"New Plot\", x)}";
                EvaluateIntern(ES);

                // The base graphics hook plot.new and the grid hook before.grid.newpage both call
                // newplot(), so a plot begun by either graphics system leaves the marker file
                // behind for the evaluation methods to find.
                string ES2 = "setHook(\"plot.new\", function(...) cat(newplot()))";
                EvaluateIntern(ES2);
                string ES3 = "setHook(\"before.grid.newpage\", function(...) cat(newplot()))";
                EvaluateIntern(ES3);


                string ErrorFile = Path.Combine(ProgramProperties.AppDataPath, "ErrorFile.txt");
                ErrorFile = ErrorFile.Replace('\\', '/');
                // Sets R's error option to a function that copies geterrmessage() into
                // ErrorFile.txt in the app data folder each time R calls that option.
                string ES4 = "options(error = function() { ErrorMessageRW1 <- geterrmessage();  write( ErrorMessageRW1, \""+ ErrorFile + "\"  ) })";
              
                EvaluateIntern(ES4);

                // Defines sink.reset(), which calls sink(NULL) once for each diversion that
                // sink.number() reports and so closes all open sinks. A sourced temporary script
                // that stops with an error never reaches its closing sink(), which can leave such
                // diversions open.
                string sink_reset = "sink.reset <- function(){  for(i in seq_len(sink.number())){ sink(NULL) }  }";
                EvaluateIntern(sink_reset);

                // R's CRAN follows the program's repository setting
                EvaluateIntern("options(repos = c(CRAN = \"" + ProgramProperties.Repository.Replace('\\', '/') + "\"))");

                // ScriptMode holds the per-command output files of ExecuteAsScript and
                // ExecuteWithSourceCommand. At start-up it is emptied, with files that cannot be
                // deleted silently kept, or it is created when absent.
                if (Directory.Exists(ProgramProperties.AppDataPath + "/ScriptMode"))
                {
                    try
                    {
                        DirectoryInfo di = new DirectoryInfo(ProgramProperties.AppDataPath + "/ScriptMode");
                        foreach (FileInfo fi in di.EnumerateFiles())
                            fi.Delete();
                    }
                    catch (Exception) { }

                }
                else { Directory.CreateDirectory(ProgramProperties.AppDataPath + "/ScriptMode"); }

            }

            // A null, empty or whitespace folder name, or a folder that does not exist, skips both
            // the script watcher and the two packages loaded below.
            if (!String.IsNullOrWhiteSpace(ScriptFolder))
            {
                if (Directory.Exists(ScriptFolder))
                {
                    FileSystemWatcherScript = new FileSystemWatcher(ScriptFolder); // *.r and *.R (the filter is case-sensitive on Linux)
                    FileSystemWatcherScript.EnableRaisingEvents = true;
                    FileSystemWatcherScript.Created += new FileSystemEventHandler(FileSystemWatcherScript_Created);


                    // The working folder is only reset when it differs after slash conversion. For
                    // example, C:\data\scripts becomes C:/data/scripts, which equals a stored
                    // C:/data/scripts, so setWorkingFolder is not called again.
                    string TestScriptsPath = ScriptFolder.Replace('\\', '/');
                    if (TestScriptsPath != ProgramProperties.Workfolder)
                    {
                        ProgramProperties.Workfolder = TestScriptsPath;
                        setWorkingFolder(ProgramProperties.Workfolder);
                    }
                    EvaluateIntern("library(PlotsR)");
                    EvaluateIntern("library(StatR)");
                    
                }
            }
        }

        public void Close()
        {
        }

        /// <summary>
        /// Sets R's working directory and then creates a fresh set of working-folder watchers. A
        /// null, empty or non-existent folder returns at once, with no message and no change.
        /// </summary>
        public void setWorkingFolder(string Folder)
        {
            if (Folder == null) return;
            if (Folder == "") return;
            if (!Directory.Exists(Folder)) return;
            string NewFolder = Folder.Replace('\\', '/');
            
            EvaluateIntern("setwd(\"" + NewFolder + "\")");

            // A new or rewritten .jpg file in the working folder reaches the graphics window as a
            // new plot through FileSystemWatcher_Changed.
            FileSystemWatcher = new FileSystemWatcher(NewFolder, "*.jpg");
            FileSystemWatcher.Changed += new FileSystemEventHandler(FileSystemWatcher_Changed);
            FileSystemWatcher.EnableRaisingEvents = true;
            // Stored so that FileSystemWatcher2_Changed can read inf.txt's last write time.
            InfTxtFullPath = NewFolder + "/" + "inf.txt";
            FileSystemWatcher2 = new FileSystemWatcher(NewFolder, "inf.txt");
            FileSystemWatcher2.EnableRaisingEvents = true;
            FileSystemWatcher2.Created += new FileSystemEventHandler(FileSystemWatcher2_Created);
            FileSystemWatcher2.Changed += new FileSystemEventHandler(FileSystemWatcher2_Changed);
            FileSystemWatcherVIF = new FileSystemWatcher(NewFolder, "Vif.txt");
            FileSystemWatcherVIF.EnableRaisingEvents = true;
            FileSystemWatcherVIF.Created += new FileSystemEventHandler(FileSystemWatcherVIF_Created);

            // The filter * matches every file name, so any creation or deletion in the working
            // folder triggers a browser refresh.
            FileSystemWatcherWorkingDir = new FileSystemWatcher(NewFolder, "*");
            FileSystemWatcherWorkingDir.EnableRaisingEvents = true;
            FileSystemWatcherWorkingDir.Created += new FileSystemEventHandler(FileSystemWatcherWorkingDir_Created);
            FileSystemWatcherWorkingDir.Deleted += new FileSystemEventHandler(FileSystemWatcherWorkingDir_Deleted);
        }
        public void ActivateFileSystemWatcher(bool active)
        {
            FileSystemWatcher.EnableRaisingEvents = active;
        }
        /// <summary>
        /// Last write time of inf.txt that has already been reported. It starts at DateTime's
        /// default value, so the first change gets through.
        /// </summary>
        private DateTime DT=new DateTime();
        string InfTxtFullPath="";
        /// <summary>
        /// FileSystemWatcher can raise Changed several times for a single write. Comparing
        /// inf.txt's last write time with DT drops the repeats, so only the first event for each
        /// timestamp reaches the output window.
        /// </summary>
        private void FileSystemWatcher2_Changed(object sender, FileSystemEventArgs e)
        {
            if (OutputWindow == null) return;
            FileInfo fi = new FileInfo(InfTxtFullPath);
            if (DT == fi.LastWriteTime) return;
            DT = fi.LastWriteTime;
            // Both paths are lowercased and given backslashes, so the prefix test ignores case and
            // separator style. For example, C:/Work/inf.txt against c:\work becomes
            // c:\work\inf.txt against c:\work, and the event passes.
            string sFullPath = e.FullPath.ToLowerInvariant();
            string WorkPath = ProgramProperties.Workfolder.ToLowerInvariant();
            sFullPath = sFullPath.Replace('/', '\\');
            WorkPath = WorkPath.Replace('/', '\\');
            if (!sFullPath.StartsWith(WorkPath)) return;
            try
            {
                // Watcher events arrive on a thread-pool thread, so the output window's delegate
                // runs on its UI thread through Control.Invoke; any exception from that call is
                // ignored.
                OutputWindow.Invoke(OutputWindow.ConsoleMessageDelegate, e.FullPath, Color.DarkGreen);
            }
            catch (Exception E) { }
        }

        private void FileSystemWatcherVIF_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                string D = "data";
                string S = "10";
                if (File.Exists(ProgramProperties.Workfolder + "/Threshold.txt")) {
                    S = Helper.ReadTextFile(ProgramProperties.Workfolder + "/Threshold.txt").Trim();
                }
                RScripts1.Invoke(RScripts1.ShowVIFDialogDelegate, "@_VIF_[Data="+D+", Threshold="+S+"]");

                // Vif.txt is deleted after the request, so a later request creates it anew and
                // raises Created again; a failed delete is ignored.
                try {
                    File.Delete(e.FullPath); }
                catch (Exception) { }
            }
            catch (Exception E) { 
                // A failure while reading the threshold or invoking the dialog is shown with its
                // message and any inner exception.
                MessageBox.Show(E.Message+Environment.NewLine+E.InnerException);

            }
        }

        /// <summary>
        /// Uses the same path filter as FileSystemWatcher2_Changed but has no timestamp check, so
        /// each creation of inf.txt is reported.
        /// </summary>
        private void FileSystemWatcher2_Created(object sender, FileSystemEventArgs e)
        {
            if (OutputWindow == null) return;
            string sFullPath = e.FullPath.ToLowerInvariant();
            string WorkPath = ProgramProperties.Workfolder.ToLowerInvariant();
            sFullPath = sFullPath.Replace('/', '\\');
            WorkPath = WorkPath.Replace('/', '\\');
            if (!sFullPath.StartsWith(WorkPath)) return;
            try
            {
                OutputWindow.Invoke(OutputWindow.ConsoleMessageDelegate,  e.FullPath, Color.DarkGreen);
            }
            catch (Exception E) { }
        }
        /// <summary>
        /// A .jpg change is passed on only when a graphics window is attached and the file lies
        /// under ProgramProperties.Workfolder.
        /// </summary>
        private void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (GraphicWindow == null) return;
            string sFullPath = e.FullPath.ToLowerInvariant();
            string WorkPath = ProgramProperties.Workfolder.ToLowerInvariant();
            sFullPath = sFullPath.Replace('/', '\\');
            WorkPath = WorkPath.Replace('/', '\\');
            if (!sFullPath.StartsWith(WorkPath)) return;
            try
            {
                GraphicWindow.Invoke(GraphicWindow.AddNewPlotDelegate, e.FullPath);
            }
            catch (Exception E) { }
        }

        /// <summary>
        /// Creation and deletion share this refresh. If no browser is attached, the access throws
        /// inside the try and the exception is ignored.
        /// </summary>
        private void FileSystemWatcherWorkingDir_Deleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                RWorkingDirBrowser.Invoke(RWorkingDirBrowser.UpdateDelegate);
            }
            catch (Exception E) { }
        }

        private void FileSystemWatcherWorkingDir_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                RWorkingDirBrowser.Invoke(RWorkingDirBrowser.UpdateDelegate);
            }
            catch (Exception E) { }
        }

        /// <summary>
        /// Opens a new script for each file created in the script folder whose name ends in .r or
        /// .R, compared without regard to case. Other files are skipped, and so is everything when
        /// no RScripts window is attached.
        /// </summary>
        private void FileSystemWatcherScript_Created(object sender, FileSystemEventArgs e)
        {
            if (RScripts1 == null || !e.FullPath.EndsWith(".r", StringComparison.OrdinalIgnoreCase)) return;
            string fullPath = e.FullPath;
            string FileNameWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);
            // The 300 ms pause gives the writing program time to finish before the file is read;
            // an empty or whitespace-only read is dropped.
            System.Threading.Thread.Sleep(300);
            try
            {
                string Code = Helper.ReadTextFile(fullPath);
                if (String.IsNullOrWhiteSpace(Code)) return;
                try { RScripts1.Invoke(RScripts1.NewScriptDelegate, fullPath, FileNameWithoutExtension, Code); }
                catch (Exception) { }
            }
            catch (Exception E) { }
        }
     #endregion

        /// <summary>
        /// Works out R's version, switches to the registry's R if the version is below 3.5,
        /// prepares the user library folder, and then starts R.NET with an RConsole that writes
        /// into ROut. Failures in the version and library steps are swallowed. A failed engine
        /// start only shows a message, so the returned engine can be null.
        /// </summary>
        public REngine InitR(ROutput ROut)
        {
            try
            {
                // The version is read from the folder name after R-. For C:/Program
                // Files/R/R-4.1.2/bin/x64, IndexOf finds R-, adding 2 skips it, and the loop stops
                // at the next slash, which gives 4.1.2.
                int i1 = RPath.IndexOf("R-")+2;
                string s1 = "";
                for(int k = i1; k<RPath.Length; k++)
                {
                    var c = RPath[k];
                    if (c == '\\') break;
                    if (c == '/') break;
                    s1 += c.ToString();
                }
                Version V;
                // With no R- in the path, the text gathered above is not used; the version comes
                // from GetRPath, and the path that call returns is discarded. A folder name that
                // is not a valid version makes new Version throw, and the outer catch then skips
                // the library setup.
                if (RPath.IndexOf("R-") < 0) GetRPath(out V); // R's folder has no R-x.y.z name (Linux): ask R
                else V = new Version(s1);
                // Below 3.5 the R that GetRPath reports is tried. If it is 3.5 or newer, its
                // folder is stored in ProgramProperties.RPath; otherwise the user is told and the
                // program exits.
                if (V < new Version(3, 5))
                {
                    Version VersionHigh;
                    string RPath2 = RWizardEngine.GetRPath(out VersionHigh);
                    if (VersionHigh >= new Version(3, 5))
                    {
                        ProgramProperties.RPath = RPath2;
                    }
                    else
                    {
                        MessageBox.Show("This version of RWizard only works with versions of R >= 3.5");
                        Application.Exit();
                        Environment.Exit(0);
                    }
                }
                string MyDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // Windows user library layout, using only the major and minor version:
                // Documents/R/win-library/4.1 for R 4.1.2. On Unix, R itself is asked for the
                // folder instead.
                string MyRUserLibrary = MyDocs + "/R/win-library/" + V.Major + "." + V.Minor;
                if (Environment.OSVersion.Platform == PlatformID.Unix) MyRUserLibrary = GetRUserLibraryUnix(V);
                ProgramProperties.RUserLibraryPath = MyRUserLibrary;
                if (!Directory.Exists(MyRUserLibrary))
                {
                    try
                    {
                        Directory.CreateDirectory(MyRUserLibrary);
                    }
                    catch (Exception) { };
                }
            }
            catch (Exception) { };
            // Environment variable names are case-sensitive on Unix, hence PATH there. RPath is
            // put first, followed by the platform's path separator, so the R binaries in it are
            // found before any other R on the path when the engine loads.
            string PathVariable = Environment.OSVersion.Platform == PlatformID.Unix ? "PATH" : "Path";
            string currPath = System.Environment.GetEnvironmentVariable(PathVariable);
            currPath = RPath + System.IO.Path.PathSeparator + currPath;
            System.Environment.SetEnvironmentVariable(PathVariable, currPath);
            RConsole Cons = new RConsole(ROut);
            try
            {
                // With initialize set to true, GetInstance starts R at once, and Cons receives R's
                // console output. R.NET keeps a single engine per process.
                engine = REngine.GetInstance(null, true, null, Cons);
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
            }
            if (engine == null || !engine.IsRunning) MessageBox.Show("R Engine not running");
            return engine;
        }

        /// <summary>
        /// Strips carriage returns, line feeds and spaces from both ends only; tabs and inner line
        /// breaks stay. For example, a command typed as a line break, two spaces and x &lt;- 1
        /// comes back as x &lt;- 1.
        /// </summary>
        private string CleanString(string c)
        {
            c = c.TrimStart(new Char[] {'\r', '\n',' '});
            c = c.TrimEnd(new Char[] { '\r', '\n', ' ' });
            return c;
        }

        /// <summary>
        /// Asks R for its last error text and returns each non-empty element on its own line with
        /// &gt; in front. If that query itself fails, it returns an empty string.
        /// </summary>
        private string GetErrMessage()
        {
            StringBuilder Message = new StringBuilder();
            try
            {
                var evalErr = engine.Evaluate("geterrmessage()");
                var stringVectorErr = evalErr.AsCharacter();
                foreach (string s in stringVectorErr)
                {
                    if (s == "") continue;
                    Message.AppendLine("> " + s);
                }
                return Message.ToString();
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Writes a script that wraps c in print and diverts its output with sink() to summary.txt,
        /// sources that script from summscript.r, and returns the text of summary.txt.
        /// ExecuteScriptIntern uses the same two fixed file names, so the two calls must not
        /// overlap.
        /// </summary>
        public string ExecuteSummaryScript(string c)
        {
            bErrorOcurred = false;
            string ScriptString = "";
            string App = ProgramProperties.AppDataPath + "/summscript.r";
            string OutPutFileRtf = ProgramProperties.AppDataPath + "/summary.txt";
            OutPutFileRtf = OutPutFileRtf.Replace('\\', '/');
            App = App.Replace('\\', '/');
            ScriptString += "sink(\"" + OutPutFileRtf + "\")" + Environment.NewLine;
            ScriptString += "print((" + c + "))" + Environment.NewLine;
            ScriptString += "sink()" + Environment.NewLine;
            StreamWriter sw = new StreamWriter(App, false, Encoding.Default);
            sw.Write(ScriptString);
            sw.Close();
            // Fixed 100 ms pauses sit on both sides of source(); nothing else here waits for the
            // files.
            System.Threading.Thread.Sleep(100);
            EvaluateIntern("source(\"" + App + "\")");
            System.Threading.Thread.Sleep(100);
            StreamReader sr = new StreamReader(OutPutFileRtf, Encoding.Default);
            string ESR = sr.ReadToEnd();
            sr.Close();
            return ESR;
        }

        /// <summary>
        /// Uses the same temporary files as ExecuteSummaryScript, but c runs as written, without
        /// print, and summary.txt is not read back. Only what c prints itself goes to that file.
        /// </summary>
        public void ExecuteScriptIntern(string c)
        {
            bErrorOcurred = false;
            string ScriptString = "";
            string App = ProgramProperties.AppDataPath + "/summscript.r";
            string OutPutFileRtf = ProgramProperties.AppDataPath + "/summary.txt";
            OutPutFileRtf = OutPutFileRtf.Replace('\\', '/');
            App = App.Replace('\\', '/');
            ScriptString += "sink(\"" + OutPutFileRtf + "\")" + Environment.NewLine;
            ScriptString += c + Environment.NewLine;
            ScriptString += "sink()" + Environment.NewLine;
            StreamWriter sw = new StreamWriter(App, false, Encoding.Default);
            sw.Write(ScriptString);
            sw.Close();
            System.Threading.Thread.Sleep(100);
            EvaluateIntern("source(\"" + App + "\")");
        }

        /// <summary>
        /// Runs c through a sourced RWscript.r whose output a sink sends to a new randomly named
        /// file in ScriptMode, then reads that file back and deletes it. The result is one of four
        /// things: that output, which is empty for assignments; ERR_MSG:: followed by an error
        /// message; _BLOCKED_FILE_ERROR, possibly followed by output read from a copy; or
        /// RESULTFILE_DOESNT_EXIST. EvaluateScriptMode tells these apart by their text.
        /// </summary>
        public string ExecuteAsScript(string c)
        {
            bErrorOcurred = false;
            string ScriptString = "";
            string App = ProgramProperties.AppDataPath + "/RWscript.r";
            // Each call gets a fresh random name, so a file still held open from an earlier call
            // cannot mix with this call's output.
            string FileName = System.IO.Path.GetRandomFileName() + ".txt";
            string OutPutFile = ProgramProperties.AppDataPath + "/ScriptMode/" + FileName;
            OutPutFile = OutPutFile.Replace('\\', '/');
            App = App.Replace('\\', '/');
            ScriptString += "sink(\"" + OutPutFile + "\",type = c(\"output\", \"message\"))" + Environment.NewLine;
            // Unless c already starts with print(, it is wrapped so that its value is printed into
            // the sink. For example, 1+1 becomes print((1+1)), and the returned text is R's [1] 2.
            if(!c.StartsWith("print(")) ScriptString += "print((" + c + "))" + Environment.NewLine;
            else ScriptString += c+Environment.NewLine;
            ScriptString += "sink()" + Environment.NewLine;
            
            StreamWriter sw = new StreamWriter(App, false, Encoding.Default);
            sw.Write(ScriptString);
            sw.Close();
            // NGraphicWindows is recounted here, so it holds the count from just before source()
            // even when callers counted earlier.
            List<OpenWindowInfo> StartGraphicWindows = GetRGraphicsWindow(GraphicWindow);
            NGraphicWindows = StartGraphicWindows.Count;
            // Unlike EvaluateIntern, this call switches console output on while it runs.
            EvaluateInternAndPrintToConsole("source(\"" + App + "\")");
           
            string ESS;
            // If a file named like the output file with Error.rda appended exists, it is loaded,
            // and the error.message attribute of its last.dump object is returned, one element per
            // line, after ERR_MSG::.
            if (File.Exists(OutPutFile + "Error.rda"))
            {
                string CMD = "load(\"" + OutPutFile + "Error.rda\")" + Environment.NewLine + "attr(x = last.dump , which = \"error.message\")";
                List<string> LESS = EvaluateIntern(CMD);
                string CCC = "";
                foreach (string ET in LESS) CCC += ET + Environment.NewLine;
                return "ERR_MSG::" + CCC;
            }
            ESS = "";
            if (File.Exists(OutPutFile))
            {
                try
                {
                    // FileShare.Delete allows the file to be deleted while this stream is still
                    // open.
                    FileStream fs = new FileStream(OutPutFile, FileMode.Open, FileAccess.Read, FileShare.Delete);
                    StreamReader sr = new StreamReader(fs, Encoding.Default);
                    // Output of an assignment is skipped: for x <- 5 the result is an empty string
                    // even though the file exists.
                    if (!IsAssignment(c))
                    {
                        ESS = sr.ReadToEnd();

                    }
                    sr.Close();
                    
                    try
                    {
                        File.Delete(OutPutFile);
                    }
                    catch(Exception){ }

                }
                catch (Exception )
                {
                    // If the output file cannot be opened, a copy of it is read instead. The
                    // result is _BLOCKED_FILE_ERROR, a line break and whatever the copy held, or
                    // the marker alone if reading the copy fails too.
                    File.Copy(OutPutFile, OutPutFile + "_copy");
                    try
                    {
                        FileStream fs = new FileStream(OutPutFile + "_copy", FileMode.Open, FileAccess.Read, FileShare.Delete);
                        StreamReader sr = new StreamReader(fs, Encoding.Default);
                        if (!IsAssignment(c))
                        {
                            ESS = sr.ReadToEnd();
                        }
                        sr.Close();
                         try
                         {
                             File.Delete(OutPutFile + "_copy");
                         }
                         catch (Exception) { }
                    }
                    catch (Exception) { 
                        return "_BLOCKED_FILE_ERROR";}
                    return "_BLOCKED_FILE_ERROR" + Environment.NewLine + ESS;
                }

            }
            else
            {
                  // No output file means the sink never created it, so there is no result; callers
                  // treat this marker as a failure.
                  return "RESULTFILE_DOESNT_EXIST";
            }
            return ESS;

        }

        /// <summary>
        /// Works like ExecuteAsScript, except that c is written unchanged between the two sink()
        /// lines. There is no print wrapping, no assignment check, no error-dump lookup and no
        /// message type, so whatever c prints is returned.
        /// </summary>
        public string ExecuteWithSourceCommand(string c)
        {
            bErrorOcurred = false;
            string ScriptString = c;
            string App = ProgramProperties.AppDataPath + "/RWscript.r";

            string FileName = System.IO.Path.GetRandomFileName() + ".txt";
            string OutPutFile = ProgramProperties.AppDataPath + "/ScriptMode/" + FileName;
            OutPutFile = OutPutFile.Replace('\\', '/');
            App = App.Replace('\\', '/');
            // the output of the script goes to OutPutFile, which is read back below
            ScriptString = "sink(\"" + OutPutFile + "\")" + Environment.NewLine + ScriptString + Environment.NewLine + "sink()" + Environment.NewLine;

            StreamWriter sw = new StreamWriter(App, false, Encoding.Default);
            sw.Write(ScriptString);
            sw.Close();
            List<OpenWindowInfo> StartGraphicWindows = GetRGraphicsWindow(GraphicWindow);
            NGraphicWindows = StartGraphicWindows.Count;
            EvaluateInternAndPrintToConsole("source(\"" + App + "\")");

            string ESS="";
            if (File.Exists(OutPutFile))
            {
                try
                {
                    FileStream fs = new FileStream(OutPutFile, FileMode.Open, FileAccess.Read, FileShare.Delete);
                    StreamReader sr = new StreamReader(fs, Encoding.Default);
                    ESS = sr.ReadToEnd();
                    sr.Close();

                    try
                    {
                        File.Delete(OutPutFile);
                    }
                    catch (Exception) { }

                }
                catch (Exception )
                {
                    File.Copy(OutPutFile, OutPutFile + "_copy");
                    try
                    {
                        FileStream fs = new FileStream(OutPutFile + "_copy", FileMode.Open, FileAccess.Read, FileShare.Delete);
                        StreamReader sr = new StreamReader(fs, Encoding.Default);
                        ESS = sr.ReadToEnd();
                        sr.Close();
                        try
                        {
                            File.Delete(OutPutFile + "_copy");
                        }
                        catch (Exception) { }
                    }
                     catch (Exception) { return "_BLOCKED_FILE_ERROR"; }
                    return "_BLOCKED_FILE_ERROR" + Environment.NewLine + ESS;
                }

            }
            else
            {
                 return "RESULTFILE_DOESNT_EXIST";
            }
            return ESS;
        }

        /// <summary>
        /// Evaluates c with RConsole output switched on, then restores the earlier setting. The
        /// result is converted element by element to strings; an R error instead becomes a single
        /// element holding GetErrMessage's text. A lone carriage return yields an empty list and
        /// nothing is evaluated.
        /// </summary>
        public List<string> EvaluateInternAndPrintToConsole(string c)
        {
            bErrorOcurred = false;
            bool bPreviousConsoleOutputEnabled = RConsole.ConsoleOutputEnabled;
            RConsole.ConsoleOutputEnabled = true;
            if (c == "\r") return new List<string>();
            List<string> Return = new List<string>();
            try
            {
                // The null checks keep a missing result, or a failed conversion to character, from
                // adding any entries.
                var eval = engine.Evaluate(c);
                CharacterVector stringVector = null;
                if (eval != null) {
                    stringVector = eval.AsCharacter();
                    if (stringVector != null) { 
                        foreach (string s in stringVector)
                        {
                            Return.Add(s);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                string ErrMessage = GetErrMessage();
                Return.Add(ErrMessage);
            }
            finally
            {
            }
            RConsole.ConsoleOutputEnabled = bPreviousConsoleOutputEnabled;
            return Return;
        }

        /// <summary>
        /// Evaluates c with RConsole output switched off and restores the earlier setting
        /// afterwards. An R error comes back as the list's only element rather than as an
        /// exception, which is why the constructor can call it freely during set-up.
        /// </summary>
        public List<string> EvaluateIntern(string c)
        {
            bErrorOcurred = false;

            bool bPreviousConsoleOutputEnabled = RConsole.ConsoleOutputEnabled;
            RConsole.ConsoleOutputEnabled = false;

            if (c == "\r") return new List<string>();
            List<string> Return = new List<string>();
            try
            {
                var eval = engine.Evaluate(c);
                CharacterVector stringVector = null;
                if (eval != null) {
                    stringVector = eval.AsCharacter();
                    if (stringVector != null) { 
                        foreach (string s in stringVector)
                        {
                            Return.Add(s);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                string ErrMessage = GetErrMessage();
                Return.Add(ErrMessage);
            }
            finally
            {
            }
            RConsole.ConsoleOutputEnabled = bPreviousConsoleOutputEnabled;
            return Return;
        }

        /// <summary>
        /// Runs c only for its side effects, with console output off. Unlike EvaluateIntern, an R
        /// error is shown in a message box with R's message, the .NET message and any inner
        /// exception.
        /// </summary>
        public void EvaluateIntern2(string c)
        {
            bErrorOcurred = false;

            bool bPreviousConsoleOutputEnabled = RConsole.ConsoleOutputEnabled;
            RConsole.ConsoleOutputEnabled = false;

            if (c == "\r") return;
            try
            {
                var eval = engine.Evaluate(c);
            }
            catch (Exception E)
            {
                string ErrMessage = GetErrMessage();
                MessageBox.Show(ErrMessage + Environment.NewLine + E.Message + Environment.NewLine + E.InnerException);
            }
            finally
            {
            }
            RConsole.ConsoleOutputEnabled = bPreviousConsoleOutputEnabled;
        }

        /// <summary>
        /// Evaluates trimmed c through ExecuteAsScript, shows the result in ROutput, and returns
        /// true when an error was seen. If no output file appears and bErrorOcurred is not set, the
        /// command is evaluated directly through Evaluate instead. Afterwards the marker file and
        /// the graphics window count decide how the graphics window refreshes.
        /// </summary>
        public bool EvaluateScriptMode(string c, bool PrintToConsole, ROutput ROutput)
        {
            c = CleanString(c);
            if (c == "") return false;
            bErrorOcurred = false;
            if (c == "") return false;
            bool test = false;
            // Deleting the marker first means that its presence afterwards points to a plot begun
            // during this command.
            if (File.Exists(NewPlotPath))
            {
                File.Delete(NewPlotPath);
            }
            ReadyForEvaluation = false;
            try
            {
                if (PrintToConsole)
                {
                    ROutput.AppendText(c, Color.Black, false);
                }
                // Lets pending UI messages, such as painting the echoed command, be handled before
                // R takes over the thread.
                Application.DoEvents();
                List<OpenWindowInfo> StartGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                NGraphicWindows = StartGraphicWindows.Count;

                string ESS = ExecuteAsScript(c);
                if (ESS.StartsWith("_BLOCKED_FILE_ERROR") || ESS == "RESULTFILE_DOESNT_EXIST")
                {
                    // On Windows, where a line break is \r\n, splitting on both characters turns
                    // _BLOCKED_FILE_ERROR\r\n[1] 5 into the marker, an empty entry and [1] 5.
                    // Everything after the first entry is joined again and shown, here as an empty
                    // line followed by [1] 5. A bare RESULTFILE_DOESNT_EXIST splits into one entry
                    // and prints nothing.
                    string[] r = ESS.Split(new char[] { '\n', '\r' });
                    if (r.Length > 1)
                    {
                        string EEE = "";
                        for (int v = 1; v < r.Length; v++)
                        {
                            if (v != 1) EEE += Environment.NewLine;
                            EEE += r[v];
                        }
                        ROutput.AppendText(EEE, Color.DarkBlue, new System.Drawing.Font("Courier New", ProgramProperties.FontSize, FontStyle.Regular), true);
                    }
                    // A set bErrorOcurred ends the call as failed and skips the direct-evaluation
                    // fallback below.
                    if (RWizardEngine.bErrorOcurred)
                    {
                        ReadyForEvaluation = true;
                        return true;
                    }
                    if (ESS.StartsWith("_BLOCKED_FILE_ERROR"))
                    {
                        // source() has already run the command: do not run it a second time
                        ReadyForEvaluation = true;
                        return false;
                    }
                    // The command is evaluated directly, with PrintCommand false so it is not
                    // echoed a second time; Evaluate's result becomes this call's result.
                    bool B = Evaluate(c, false, PrintToConsole, ROutput);
                    return B;
                }
                else ROutput.AppendText(ESS, Color.DarkBlue, new System.Drawing.Font("Courier New", ProgramProperties.FontSize, FontStyle.Regular), true);
                // If the plot marker is present and no graphic file is being created, the graphics
                // window's clean flag is cleared, its proportions are recomputed, and a new plot
                // is started unless the current one is empty.
                if (File.Exists(NewPlotPath))
                {
                    if (!RScripts.GraphicFileInCreation)
                    {
                        GraphicWindow.CleanButtonHit = false;
                        GraphicWindow.setProportion();
                        if (!GraphicWindow.CurrentPlotIsEmpty()) GraphicWindow.NewPlot();
                    }
                }
                // If the window count grew by less than two, for example from 1 to 2, the newest
                // device is refreshed once, unless the command starts with par(, which only
                // changes graphics settings. If it grew by two or more, for example from 1 to 4,
                // the difference of 3 is passed to RefreshGraphic. NGraphicWindows takes the new
                // count in both cases.
                if (GraphicWindow != null && AutoRefreshGraphic && !RScripts.GraphicFileInCreation)
                {
                    List<OpenWindowInfo> NextGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                    if (NextGraphicWindows.Count - NGraphicWindows < 2)
                    {
                        NGraphicWindows = NextGraphicWindows.Count;
                        if (NextGraphicWindows.Count > 0)
                        {
                            OpenWindowInfo MainGraphicWindow = NextGraphicWindows[NextGraphicWindows.Count - 1];
                            if (MainGraphicWindow != null)
                            {
                                if (!c.StartsWith("par("))
                                {
                                    GraphicWindow.RefreshGraphic();
                                }
                            }
                        }
                    }
                    else
                    {
                        GraphicWindow.RefreshGraphic(NextGraphicWindows.Count - NGraphicWindows);
                        NGraphicWindows = NextGraphicWindows.Count;
                    }
                }
                ReadyForEvaluation = true;
                return test;
            }
            catch (RDotNet.ParseException)
            {
                test = true;
            }
            catch (Exception)
            {
                string ErrMessage = GetErrMessage();
                test = true;
            }
            finally
            {
            }
            // Reached only from the catch blocks, since every other path inside the try returns.
            // It repeats the plot checks without the par( exception and returns true.
            ROutput.AppendText("", Color.Black, true);
            if (File.Exists(NewPlotPath))
            {
                if (!RScripts.GraphicFileInCreation)
                {
                    GraphicWindow.CleanButtonHit = false;
                    GraphicWindow.setProportion();
                    if (!GraphicWindow.CurrentPlotIsEmpty()) GraphicWindow.NewPlot();
                }
            }
            if (GraphicWindow != null && AutoRefreshGraphic && !RScripts.GraphicFileInCreation)
            {
                List<OpenWindowInfo> NextGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                if (NextGraphicWindows.Count - NGraphicWindows < 2)
                {
                    NGraphicWindows = NextGraphicWindows.Count;
                    if (NextGraphicWindows.Count > 0)
                    {
                        OpenWindowInfo MainGraphicWindow = NextGraphicWindows[NextGraphicWindows.Count - 1];
                        if (MainGraphicWindow != null)
                        {
                            GraphicWindow.RefreshGraphic();
                        }
                    }
                }
                else
                {
                    GraphicWindow.RefreshGraphic(NextGraphicWindows.Count - NGraphicWindows);
                    NGraphicWindows = NextGraphicWindows.Count;
                }
            }
            ReadyForEvaluation = true;
            return test;
        }

        
        /// <summary>
        /// Follows the same flow as EvaluateScriptMode but over ExecuteWithSourceCommand. Here
        /// either failure marker ends the call as failed, with no direct-evaluation fallback.
        /// </summary>
        public bool EvaluateWithSourceCommand(string c, bool Print, ROutput ROutput)
        {
            c = CleanString(c);
            if (c == "") return false;

            bErrorOcurred = false;
            if (c == "") return false;
            bool test = false;
            if (File.Exists(NewPlotPath))
            {
                File.Delete(NewPlotPath);
            }
            ReadyForEvaluation = false;
            try
            {
                if (Print)
                {
                    ROutput.AppendText(c, Color.Black, false);
                }
                Application.DoEvents();
                List<OpenWindowInfo> StartGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                NGraphicWindows = StartGraphicWindows.Count;

                string ESS = ExecuteWithSourceCommand(c);
                if (ESS.StartsWith("_BLOCKED_FILE_ERROR") || ESS == "RESULTFILE_DOESNT_EXIST")
                {
                    string[] r = ESS.Split(new char[] { '\n', '\r' });
                    if (r.Length > 1)
                    {
                        string EEE = "";
                        for (int i = 1; i < r.Length; i++)
                        {
                            if (i != 1) EEE += Environment.NewLine;
                            EEE += r[i];
                        }
                        ROutput.AppendText(EEE, Color.DarkBlue, new System.Drawing.Font("Courier New", ProgramProperties.FontSize, FontStyle.Regular), true);
                    }
                    ReadyForEvaluation = true;
                    return true;
                }

                ROutput.AppendText(ESS, Color.DarkBlue, new System.Drawing.Font("Courier New", ProgramProperties.FontSize, FontStyle.Regular), true);
                if (File.Exists(NewPlotPath))
                {
                    if (!RScripts.GraphicFileInCreation)
                    {
                        GraphicWindow.CleanButtonHit = false;
                        GraphicWindow.setProportion();
                        if (!GraphicWindow.CurrentPlotIsEmpty()) GraphicWindow.NewPlot();
                    }
                }
                if (GraphicWindow != null && AutoRefreshGraphic && !RScripts.GraphicFileInCreation)
                {
                    List<OpenWindowInfo> NextGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                    if (NextGraphicWindows.Count - NGraphicWindows < 2)
                    {
                        NGraphicWindows = NextGraphicWindows.Count;
                        if (NextGraphicWindows.Count > 0)
                        {
                            OpenWindowInfo MainGraphicWindow = NextGraphicWindows[NextGraphicWindows.Count - 1];
                            if (MainGraphicWindow != null)
                            {
                                if (!c.StartsWith("par("))
                                {
                                    GraphicWindow.RefreshGraphic();
                                }
                            }
                        }
                    }
                    else
                    {
                        GraphicWindow.RefreshGraphic(NextGraphicWindows.Count - NGraphicWindows);
                        NGraphicWindows = NextGraphicWindows.Count;
                    }
                }
                ReadyForEvaluation = true;
                return test;
            }
            catch (RDotNet.ParseException)
            {
                test = true;
            }
            catch (Exception)
            {
                string ErrMessage = GetErrMessage();
                test = true;
            }
            finally
            {
            }
            ROutput.AppendText("", Color.Black, true);
            if (File.Exists(NewPlotPath))
            {
                if (!RScripts.GraphicFileInCreation)
                {
                    GraphicWindow.CleanButtonHit = false;
                    GraphicWindow.setProportion();
                    if (!GraphicWindow.CurrentPlotIsEmpty()) GraphicWindow.NewPlot();
                }
            }
            if (GraphicWindow != null && AutoRefreshGraphic && !RScripts.GraphicFileInCreation)
            {
                List<OpenWindowInfo> NextGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                if (NextGraphicWindows.Count - NGraphicWindows < 2)
                {
                    NGraphicWindows = NextGraphicWindows.Count;
                    if (NextGraphicWindows.Count > 0)
                    {
                        OpenWindowInfo MainGraphicWindow = NextGraphicWindows[NextGraphicWindows.Count - 1];
                        if (MainGraphicWindow != null)
                        {
                            GraphicWindow.RefreshGraphic();
                        }
                    }
                }
                else
                {
                    GraphicWindow.RefreshGraphic(NextGraphicWindows.Count - NGraphicWindows);
                    NGraphicWindows = NextGraphicWindows.Count;
                }
            }
            ReadyForEvaluation = true;
            return test;
        }

        /// <summary>
        /// Reports whether c assigns at top level, outside any parentheses. Only parentheses are
        /// counted; brackets, braces and quoted text get no special treatment. Callers use the
        /// answer to skip printing a value that was only stored.
        /// </summary>
        private bool IsAssignment(string c)
        {
            // Returns at once when neither <- nor = occurs anywhere in c.
            if (!c.Contains("<-") && !c.Contains("=")) return false;
            int Depth = 0;
            char Previous = ' ';
            char BeforePrevious = ' ';
            for (int i = 0; i < c.Length; i++)
            {
                switch (c[i])
                {
                    case '(':
                        Depth++;
                        break;
                    case ')':
                        Depth--;
                        break;
                    case '-':
                        // A - right after <, as in x<-5 or x <- 5, marks <- at depth 0.
                        if (Depth == 0 && Previous == '<') return true;
                        break;
                    default:
                        // A single = is recognised one character late: the current character must
                        // not be =, and the one before the = must not be =, !, < or >. For x = 5,
                        // at the space after = the previous character is = and the one before is a
                        // space, so the result is true; x == 5 fails on the earlier =, and x >= 5
                        // fails on >. An = followed directly by (, ) or -, as in x=(1), or
                        // standing last in c, is never tested.
                        if (Depth == 0 && Previous == '=' && c[i] != '=' && "=!<>".IndexOf(BeforePrevious) < 0) return true;
                        break;
                }
                BeforePrevious = Previous;
                Previous = c[i];
            }
            return false;
        }

        /// <summary>
        /// Direct evaluation path. It trims c and sends help, ?, findFn and summary commands to
        /// their own handling; anything else is evaluated in the engine and, if it is a matrix or
        /// vector, printed to ROutput. It returns true on a parse or evaluation error and when R
        /// returns no object. The command is echoed only when Print and PrintCommand are both true.
        /// </summary>
        public bool Evaluate(string c, bool PrintCommand, bool Print, ROutput ROutput)
        {
            c = CleanString(c);
            if (c == "") return false;
            bErrorOcurred = false;
            bool test = false;
            if (File.Exists(NewPlotPath))
            {
                File.Delete(NewPlotPath);
            }
            ReadyForEvaluation = false;
            try
            {
                if (Print && PrintCommand)
                {
                    ROutput.AppendText(c, Color.Black, false);
                }
                Application.DoEvents();
                // A prefix test, so any command whose text begins with help also lands here. The
                // query's value is stored in the temporary HELP_RETURN99, printed and then
                // removed; findFn first loads sos with require.
                if (c.StartsWith("help") || c.StartsWith("?") || c.StartsWith("findFn"))
                {
                    if (c.StartsWith("findFn")) EvaluateIntern("require(sos)");
                    EvaluateIntern("HELP_RETURN99 <- " + c);
                    EvaluateIntern("print(HELP_RETURN99)");
                    ROutput.AppendText("", Color.Black, true);
                    EvaluateIntern("rm(HELP_RETURN99)");
                    ReadyForEvaluation = true;
                    return false;
                }
                // Any command that starts with summary is printed by R into summary.txt through
                // ExecuteSummaryScript and shown as that text, not through the formatting below.
                if (c.StartsWith("summary"))
                {
                    string Summary = ExecuteSummaryScript(c);
                    ROutput.AppendText(Summary, Color.DarkBlue, new System.Drawing.Font("Courier New", ProgramProperties.FontSize, FontStyle.Regular), true);
                    ReadyForEvaluation = true;
                    return test;
                }
                List<OpenWindowInfo> StartGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                NGraphicWindows = StartGraphicWindows.Count;

                // The assignment test comes after evaluation, so an assignment still runs and only
                // its printing is dropped.
                SymbolicExpression eval = engine.Evaluate(c);
                if (IsAssignment(c)) Print = false;
                // A null result counts as a failure: the output line is closed and true is
                // returned, skipping the plot checks at the end.
                if (eval == null)
                {
                    ReadyForEvaluation = true;
                    ROutput.AppendText("", Color.Black, true);
                    return true;
                }
                if (Print)
                {
                    string[] attr = eval.GetAttributeNames();
                    // Matrices are checked first, because a matrix is itself a vector in R and
                    // would otherwise be printed flat.
                    if (eval.IsMatrix())
                    {
                        CharacterMatrix Matrix = eval.AsCharacterMatrix();
                        StringBuilder SB = new StringBuilder();
                        // A single column prints one value per line, each followed by a tab. With
                        // more columns the layout is turned, and each column becomes a line,
                        // headed by its name and a colon on a line of their own when names exist.
                        // For example, a 2x2 matrix with columns a and b prints a:, then 1 and 2
                        // separated by tabs, then b:, then 3 and 4.
                        if (Matrix.ColumnCount == 1)
                        {
                            for (int i = 0; i < Matrix.RowCount; i++)
                            {
                                StringBuilder Row = new StringBuilder();
                                for (int j = 0; j < Matrix.ColumnCount; j++)
                                    Row.Append(Matrix[i, j] + "\t");
                                SB.Append(Row.ToString() + Environment.NewLine);
                            }
                        }
                        else
                        {
                            for (int j = 0; j < Matrix.ColumnCount; j++)
                            {
                                StringBuilder Column = new StringBuilder();
                                if (Matrix.ColumnNames != null && Matrix.ColumnNames.Length > j)
                                    Column.Append(Matrix.ColumnNames[j] + ":" + Environment.NewLine);
                                for (int i = 0; i < Matrix.RowCount; i++)
                                    Column.Append(Matrix[i, j] + "\t");
                                SB.Append(Column.ToString() + Environment.NewLine);
                            }
                        }
                        ROutput.AppendText(SB.ToString(), Color.DarkBlue, false);
                    }
                    else if (eval.IsVector())
                    {
                        CharacterVector stringVector = eval.AsCharacter();
                        if (stringVector != null)
                        {
                            StringBuilder SB = new StringBuilder();
                            // Each element is printed on its own line with > in front. Results
                            // that are neither a matrix nor a vector, such as functions or
                            // environments, print nothing here.
                            foreach (string s in stringVector)
                                SB.Append("> " + s + Environment.NewLine);
                            ROutput.AppendText(SB.ToString(), Color.DarkBlue, false);
                        }
                    }
                }
            }
            catch (RDotNet.ParseException)
            {
                test = true;
            }
            catch (Exception)
            {
                string ErrMessage = GetErrMessage();
                test = true;
            }
            // Tail shared by normal and error runs: it closes the output line, then handles the
            // plot marker and the window count as EvaluateScriptMode does, before returning
            // whether an exception was caught.
            ROutput.AppendText("", Color.Black, true);
            if (File.Exists(NewPlotPath))
            {
                if (!RScripts.GraphicFileInCreation)
                {
                    GraphicWindow.CleanButtonHit = false;
                    GraphicWindow.setProportion();
                    if (!GraphicWindow.CurrentPlotIsEmpty()) GraphicWindow.NewPlot();
                }
            }
            if (GraphicWindow != null && AutoRefreshGraphic && !RScripts.GraphicFileInCreation)
            {
                List<OpenWindowInfo> NextGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                if (NextGraphicWindows.Count - NGraphicWindows < 2)
                {
                    NGraphicWindows = NextGraphicWindows.Count;
                    if (NextGraphicWindows.Count > 0)
                    {
                        OpenWindowInfo MainGraphicWindow = NextGraphicWindows[NextGraphicWindows.Count - 1];
                        if (MainGraphicWindow != null && !c.StartsWith("par("))
                        {
                            GraphicWindow.RefreshGraphic();
                        }
                    }
                }
                else
                {
                    GraphicWindow.RefreshGraphic(NextGraphicWindows.Count - NGraphicWindows);
                    NGraphicWindows = NextGraphicWindows.Count;
                }
            }
            ReadyForEvaluation = true;
            return test;
        }

        /// <summary>
        /// Same as Evaluate but without the help and summary routing. In single-column matrices
        /// each row ends with \r\n, and column lines end with \r\n too.
        /// </summary>
        public bool EvaluateConsoleMode(string c, bool PrintCommand, bool Print, ROutput ROutput)
        {
            c = CleanString(c);
            if (c == "") return false;
            bErrorOcurred = false;
            if (c == "") return false;
            bool test = false;
            if (File.Exists(NewPlotPath))
            {
                File.Delete(NewPlotPath);
            }
            ReadyForEvaluation = false;
            try
            {
                if (Print)  if (PrintCommand)
                {
                    ROutput.AppendText(c, Color.Black, false);
                }
                Application.DoEvents();
                List<OpenWindowInfo> StartGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                NGraphicWindows = StartGraphicWindows.Count;

               RDotNet.SymbolicExpression eval = engine.Evaluate(c);

                  if (IsAssignment(c)) Print = false;
                    if (eval == null)
                    {
                        ReadyForEvaluation = true;
                        ROutput.AppendText("", Color.Black, true);
                        return true;
                    }
                     if(Print)
                     {
                        string[] attr = eval.GetAttributeNames();
                      if (eval.IsMatrix())
                      {
                          CharacterMatrix stringVector = null;
                          if (eval != null)
                          {
                              stringVector = eval.AsCharacterMatrix();
                              StringBuilder SB = new StringBuilder();

                              if (stringVector.ColumnCount == 1)
                              {
                                  for (int i = 0; i < stringVector.RowCount; i++)
                                  {
                                      StringBuilder SB2 = new StringBuilder();
                                      for (int j = 0; j < stringVector.ColumnCount; j++)
                                      {
                                          SB2.Append(stringVector[i, j] + "\t");

                                      }
                                      SB.Append(SB2.ToString() + "\r\n");
                                  }
                              }
                              else
                              {
                                  for (int j = 0; j < stringVector.ColumnCount; j++)
                                  {
                                      StringBuilder SB2 = new StringBuilder();
                                      if (stringVector.ColumnNames != null)
                                      {
                                          if (stringVector.ColumnNames.Length > j) SB2.Append(stringVector.ColumnNames[j] + ":\r\n");
                                      }
                                          for (int i = 0; i < stringVector.RowCount; i++)
                                      {
                                          SB2.Append(stringVector[i, j] + "\t");
                                      }
                                      SB.Append(SB2.ToString() + "\r\n");
                                  }
                              }
                              ROutput.AppendText(SB.ToString(), Color.DarkBlue, false);
                          }

                      }
                      else if (eval.IsVector())
                      {
                          CharacterVector stringVector = null;
                          if (eval != null)
                          {
                              stringVector = eval.AsCharacter();
                              if (stringVector != null)
                              {
                                  StringBuilder SB = new StringBuilder();
                                  foreach (string s in stringVector)
                                  {
                                    SB.Append("> " + s + Environment.NewLine);

                                }
                                  ROutput.AppendText(SB.ToString(), Color.DarkBlue, false);
                              }
                          }
                      }
                  }
                  

            }
          
           catch (RDotNet.ParseException)
            {
                test = true;
                
            }
            
            catch (Exception)
            {
                string ErrMessage = GetErrMessage();
                test = true;
            }
            
            finally
            {
            }
            ROutput.AppendText("", Color.Black, true);
                if (File.Exists(NewPlotPath))
                {
                    if (!RScripts.GraphicFileInCreation)
                    {
                        GraphicWindow.CleanButtonHit = false;
                        GraphicWindow.setProportion();
                        if (!GraphicWindow.CurrentPlotIsEmpty()) GraphicWindow.NewPlot();

                    }
                }
                if (GraphicWindow != null && AutoRefreshGraphic && !RScripts.GraphicFileInCreation)
                {
                   List<OpenWindowInfo> NextGraphicWindows = GetRGraphicsWindow(GraphicWindow);
                    if (NextGraphicWindows.Count - NGraphicWindows < 2)
                    {
                        NGraphicWindows = NextGraphicWindows.Count;
                        if (NextGraphicWindows.Count > 0)
                        {
                            OpenWindowInfo MainGraphicWindow = NextGraphicWindows[NextGraphicWindows.Count - 1];
                            if (MainGraphicWindow != null)
                            {
                                   if (!c.StartsWith("par("))
                                  {
                                GraphicWindow.RefreshGraphic();
                                }
                            }
                        }
                    }
                    else
                    {
                        GraphicWindow.RefreshGraphic(NextGraphicWindows.Count - NGraphicWindows);
                        NGraphicWindows = NextGraphicWindows.Count;
                    }
                }
            ReadyForEvaluation = true;
            return test;
        }

        /// <summary>
        /// Reads InstallPath from HKEY_LOCAL_MACHINE\Software\RWizard and throws
        /// ApplicationException when the key is absent; a key without that value yields null.
        /// </summary>
        public static string GetRWizardPath()
        {
            RegistryKey localMachine = Registry.LocalMachine.OpenSubKey(@"Software\RWizard");
            if (localMachine == null) { throw new ApplicationException("Registry key is not found."); }
            string InstallPath = (string)localMachine.GetValue("InstallPath");
            return InstallPath;
        }
        /// <summary>
        /// Checks that R's registry key exists, using R64 in a 64-bit process (8-byte pointers) and
        /// R otherwise, and only shows a message when it does not. It returns nothing. If
        /// SOFTWARE\R-core itself is absent, the second lookup runs on null and the message box
        /// shows that exception's text.
        /// </summary>
        public static void CheckRegistry()
        {
            try
            {
                RegistryKey localMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\R-core");
                bool is64BitProcess = (IntPtr.Size == 8);
                RegistryKey r = localMachine.OpenSubKey(is64BitProcess ? "R64" : "R");
                if (r == null) { throw new ApplicationException("Registry key is not found."); }
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
            }
        }

        /// <summary>
        /// Walks every subkey under R-core's R64 or R key. Each subkey overwrites rBinPath, and
        /// each name that parses as a version overwrites version, so the final pair comes from the
        /// last subkeys enumerated. R 2.12 and later keep binaries in per-architecture folders:
        /// version 4.1.2 in a 64-bit process returns InstallPath\bin\x64, while older versions
        /// return InstallPath\bin. Any failure shows a message and returns an empty path with
        /// version 0.0.
        /// </summary>
        public static string GetRPath(out Version Version)
        {
            try
            {
                RegistryKey localMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\R-core");
                if (localMachine == null)
                {
                    // No Windows registry entry (Linux/Mono): R_HOME, or `R RHOME` of the R on the PATH
                    string RBin = GetRPathFromRHome(out Version);
                    // If neither R_HOME nor the R command yields a folder, the code goes on with
                    // the null key; the exception that follows lands in the catch below, which
                    // reports R as missing.
                    if (RBin != "") return RBin;
                }
                bool is64BitProcess = (IntPtr.Size == 8);
                RegistryKey r = localMachine.OpenSubKey(is64BitProcess ? "R64" : "R");
                if (r == null) { throw new ApplicationException("Registry key is not found."); }
                Version version = null;
                string rBinPath = "";
                var subkeyNames = r.GetSubKeyNames();
                foreach (var name in subkeyNames)
                {
                    var subkey = r.OpenSubKey(name);
                    rBinPath = (string)subkey.GetValue("InstallPath");
                    try
                    {
                        version = new Version(name);
                    }
                    catch (Exception)
                    {

                    }
                }

                string ToReturn = Path.Combine(rBinPath, "bin");
                Version = version;
                if (version != null)
                    return version < new Version(2, 12) ? ToReturn : Path.Combine(ToReturn, is64BitProcess ? "x64" : "i386");
                else
                    return Path.Combine(ToReturn, is64BitProcess ? "x64" : "i386");
            }
            catch (Exception)
            {
                MessageBox.Show("Could not find R on the system. Please make sure that R is installed correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Version = new Version(0, 0);
                return "";
            }
        }

        /// <summary>
        /// R's bin folder found without the registry: $R_HOME, or what `R RHOME` prints; the version is
        /// read from `R --version`. Returns "" when R is not found.
        /// </summary>
        private static string GetRPathFromRHome(out Version Version)
        {
            Version = new Version(0, 0);
            string RHome = Environment.GetEnvironmentVariable("R_HOME");
            // R_HOME counts only if it names an existing folder; otherwise R RHOME is run and its
            // trimmed output is used.
            if (String.IsNullOrEmpty(RHome) || !Directory.Exists(RHome)) RHome = RunR("RHOME").Trim();
            if (RHome == "" || !Directory.Exists(RHome)) return "";
            string RBin = Path.Combine(RHome, "bin");
            string VersionText = RunR("--version");
            // Matches output such as R version 4.3.1 and keeps 4.3.1; a two-part version such as
            // 4.3 also matches, and no match leaves 0.0.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(VersionText, @"R version (\d+\.\d+(\.\d+)?)");
            if (m.Success) Version = new Version(m.Groups[1].Value);
            // Returns R_HOME itself when it has no bin subfolder.
            return Directory.Exists(RBin) ? RBin : RHome;
        }

        /// <summary>
        /// Runs R with the given arguments and returns its standard output, or an empty string on
        /// any failure, for example when no R can be started. R_HOME/bin/R is used when that file
        /// exists; otherwise the plain name R is looked up on the PATH.
        /// </summary>
        private static string RunR(string Arguments)
        {
            try
            {
                string R = "R";
                string RHome = Environment.GetEnvironmentVariable("R_HOME");
                if (!String.IsNullOrEmpty(RHome) && File.Exists(Path.Combine(Path.Combine(RHome, "bin"), "R"))) R = Path.Combine(Path.Combine(RHome, "bin"), "R");
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(R, Arguments);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                {
                    // Reading the output to its end before WaitForExit keeps R from blocking on a
                    // full pipe. The wait then allows up to 10 seconds for the process to exit,
                    // and the output is returned either way.
                    string Output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(10000);
                    return Output;
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>R's user library on Linux: R_LIBS_USER as R itself expands it (Debian's default ~/R/&lt;platform&gt;-library/x.y).</summary>
        private static string GetRUserLibraryUnix(Version V)
        {
            // -s runs R quietly and -e evaluates the cat() expression, which prints R_LIBS_USER
            // with ~ expanded. An empty answer falls back to R/library/major.minor under the
            // Personal folder.
            string Lib = RunR("--no-save --no-restore -s -e \"cat(path.expand(Sys.getenv('R_LIBS_USER')))\"").Trim();
            if (Lib == "") Lib = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "R"), "library"), V.Major + "." + V.Minor);
            return Lib;
        }

        /// <summary>
        /// Lists desktop windows whose title starts with R Graphics: Device and returns them with
        /// the highest-numbered device last; callers count the list and take its last element as
        /// the main window. The close buttons of the graphics window are enabled when at least one
        /// such window exists and disabled otherwise.
        /// </summary>
        public static List<OpenWindowInfo> GetRGraphicsWindow(RGraphicWindow GW)
        {
            List<OpenWindowInfo> ReturnList = new List<OpenWindowInfo>();
            List<OpenWindowInfo> AllOpenedWindows = EnumerateOpenedWindows.GetDesktopWindowsTitles();
            List<OpenWindowInfo> RWindows = new List<OpenWindowInfo>();
            foreach (OpenWindowInfo E in AllOpenedWindows)
            {
                if (E.WindowsText.StartsWith("R Graphics: Device"))
                {
                    RWindows.Add(E);
                }
            }
            if (RWindows.Count > 0)
            {
                GW.toolStripButtonCloseOne.Enabled = true;
                GW.toolStripButtonCloseAll.Enabled = true;
                OpenWindowInfo MainWindow = null;
                int MainDevice = 0;
                foreach (OpenWindowInfo E in RWindows)
                {
                    // Skips the 18 characters of R Graphics: Device and reads the number before
                    // the parenthesis. For example, R Graphics: Device 3 (ACTIVE) leaves 3 with
                    // spaces around it, which Trim and Int32.Parse turn into 3.
                    string s = E.WindowsText.Substring(18);
                    int i = s.IndexOf('(');
                    s = s.Substring(0, i);
                    int NR = Int32.Parse(s.Trim());
                    if (NR > MainDevice)
                    {
                        MainDevice = NR;
                        MainWindow = E;
                    }

                }
                foreach (OpenWindowInfo E in RWindows)
                {
                    if (E != MainWindow) ReturnList.Add(E);
                }
                // The main window is added after the others, so the callers' Count - 1 index finds
                // it. If no title carries a number above 0, MainWindow stays null and null is
                // added; the callers check for null before using it.
                ReturnList.Add(MainWindow);
                return ReturnList;
            }
            GW.toolStripButtonCloseOne.Enabled = false;
            GW.toolStripButtonCloseAll.Enabled = false;
            return ReturnList;
        }
    }
}
