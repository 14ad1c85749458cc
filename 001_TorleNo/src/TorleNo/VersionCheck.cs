/*
 * Checks a web-hosted XML release list for software and data that this installation lacks, and
 * shows any pending items in a dialog. FormCheckUpdates shows a notice, starts a polling timer and
 * calls CheckVersions. CheckVersions stores the map properties and the fresh-water flag in static
 * fields, then starts a task that begins an asynchronous download. When the download completes,
 * DownLoadVersionCompleted passes the text to the XML overload of CheckVersions, which compares
 * each release's newest version and its updates against tag files in the data folder. Every exit
 * path sets closewaitform so the timer can stop itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;

namespace TorleNo {
    public class VersionCheck : Form {

        /// <summary>
        /// Set by CheckVersions before the task starts; CheckFileTag reads its data folder, so this
        /// must be assigned before any XML is checked.
        /// </summary>
        static MapProperties currentMapProperties;
        /// <summary>
        /// Raised at the end of every check path; the timer tick clears it again and stops the
        /// timer.
        /// </summary>
        static bool closewaitform;
        /// <summary>
        /// When true, an up-to-date result is confirmed with a message; when false, that result
        /// passes silently.
        /// </summary>
        static bool _ConfirmUpdated;
        static System.Windows.Forms.Timer closeWaitTimer;

        private TextBox textBox1;
        private Button btOK;
        private Label label1;
        private LinkLabel linkLabel1;
        private System.ComponentModel.IContainer components = null;

        public VersionCheck() {
            InitializeComponent();
        }

        /// <summary>
        /// The information message is modal, so the background check only starts after the user
        /// dismisses it; any exception during setup is reported as a connection error.
        /// </summary>
        public static void FormCheckUpdates(MapProperties mapProperties, bool ConfirmUpdated) {
            try {
                MessageBoxWF.Show(null, "Click OK to continue. You can continue working normally while ModestR is checking for updates.", "Checking for updates available in ModestR website", MessageBoxButtons.OK, MessageBoxIcon.Information);

                closewaitform = false;
                closeWaitTimer = new System.Windows.Forms.Timer();
                // Ticks every 100 ms on the UI thread and polls closewaitform.
                closeWaitTimer.Interval = 100;
                closeWaitTimer.Tick += new EventHandler(CloseWaitTimerEvent);
                closeWaitTimer.Enabled = true;
                _ConfirmUpdated = ConfirmUpdated;
                CheckVersions(mapProperties, _ConfirmUpdated);
            } catch {
                MessageBoxWF.Show(null, "Net connection error. Cannot check for updates. Verify if you have full access to Internet.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                closewaitform = true;
            }
        }

        static void CloseWaitTimerEvent(object sender, EventArgs e) {
            try {
                // Clearing the flag after stopping leaves it false, so the next check starts from
                // a clean state.
                if (closewaitform) {
                    closeWaitTimer.Stop();
                    closewaitform = false;
               }

            } catch {
            }
        }

        /// <summary>
        /// Returns at once after starting the task; exceptions during setup are swallowed without a
        /// message.
        /// </summary>
        public static void CheckVersions(MapProperties mapProperties, bool ConfirmUpdated) {
            try {
                _ConfirmUpdated = ConfirmUpdated;
                currentMapProperties = mapProperties;
                CurrentInstallIncludesFreswater = mapProperties.MapVersionIncludesFreshWater();
                Task ts = new Task(() => CheckVersionsTask());
                ts.Start();    
            } catch {

            }
        }

        static MapProperties logRunMapProperties;

        /// <summary>
        /// Records a start of the program in RunLog.txt of the version-check data folder, on a task
        /// so that the caller never waits; like the update check, a failure is silent.
        /// </summary>
        public static void LogRun(MapProperties mapProperties, string program) {
            try {
                logRunMapProperties = mapProperties;
                Task ts = new Task(() => LogRunTask(program));
                ts.Start();
            } catch {
            }
        }

        static void LogRunTask(string program) {
            try {
                string dir = logRunMapProperties.DataFolderVersionCheck;
                Directory.CreateDirectory(dir);
                lock (typeof(VersionCheck)) {
                    File.AppendAllText(Path.Combine(dir, "RunLog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + program + "\t" +
                        (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine);
                }
            } catch {
            }
        }

        /// <summary>
        /// Address of the update list (setting; the local replacement server in stubs/LocalServices answers it too).
        /// </summary>
        public static string UpdateCheckURL = "http://www.mapmaker.example/ModestR/UpdateCheck.xml";

        static void CheckVersionsTask() {
            try {
                // Added here and removed in DownLoadVersionCompleted; while it is registered,
                // unhandled UI-thread exceptions show a connection error and raise closewaitform.
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

                WebClient client = new WebClient();
                string url = UpdateCheckURL;
                
                client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(DownLoadVersionCompleted);
                // DownloadStringAsync returns immediately; success, failure and cancellation all
                // arrive in DownLoadVersionCompleted, with failures carried in e.Error.
                client.DownloadStringAsync(new Uri(url));

            }catch (Exception ep) {
                MessageBoxWF.Show(null, "Net connection error. Cannot check for updates. Verify if you have full access to Internet.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                closewaitform = true;
            }
        }

        static void DownLoadVersionCompleted(object sender, DownloadStringCompletedEventArgs e) {
            try {
                try {
                    // Removing a new delegate for the same static method removes the one added
                    // earlier, because delegate equality compares the method and the target.
                    Application.ThreadException -= new ThreadExceptionEventHandler(Application_ThreadException);
                    if (!e.Cancelled && e.Error == null) {
                        // A blank response reports nothing; the finally block still raises
                        // closewaitform.
                        if (e.Result.Trim() == "") return;
                        bool updated;
                        // Malformed XML or a non-numeric version number throws here and ends in
                        // the catch below.
                        List<string> report = CheckVersions(e.Result, out updated);
                        if (!updated) {
                            VersionCheck vc = new VersionCheck();
                            // Each report entry becomes one line, and Select(0, 0) stops the text
                            // from opening fully selected.
                            vc.textBox1.Lines = report.ToArray();
                            vc.textBox1.Select(0, 0);
                            vc.btOK.Focus();
                            DialogControlerWF.ShowDialogWF(vc, null);
                        }
                        else {
                            if (_ConfirmUpdated) MessageBoxWF.Show(null, "Your ModestR software and data are currently up-to-date", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            closewaitform = true; 
                        }
                    }
                    // A cancelled download with no error shows no message at all.
                    if (e.Error != null ) MessageBoxWF.Show(null, "Net connection error. Cannot check for updates. " + e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    closewaitform = true;
                }
                catch (Exception ep) {                    
                    MessageBoxWF.Show(null, "Net connection error. Cannot check for updates. Verify if you have full access to Internet.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally {
                // Runs even if the message box in the catch throws, so the timer is always
                // released.
                closewaitform = true;        
            }
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            closewaitform = true;
            MessageBoxWF.Show(null, e.Exception.Message, "Net connection error. Cannot check for updates.", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Returns true when the item counts as installed: either the file or file.tag exists, or
        /// file.txt exists. Example: for the tag maps2 with only maps2.tag present the result is
        /// true; with none of maps2, maps2.tag and maps2.txt present it is false.
        /// </summary>
        public static bool CheckFileTag(string file) {
            string dir = currentMapProperties.DataFolderVersionCheck;
            if ( !(!File.Exists(Path.Combine(dir, file)) && !File.Exists(Path.Combine(dir, file + ".tag"))) || File.Exists(Path.Combine(dir, file + ".txt")) )
                return true;
            else
                return false;
        }

        enum TargetPlatform { x86, x64, any };

        /// <summary>
        /// A missing element or unrecognised text maps to any, so an item without a platform
        /// applies everywhere; case and surrounding spaces are ignored, so " X64 " gives x64.
        /// </summary>
        static TargetPlatform getPlatform(XElement xplatform) {
            TargetPlatform platform = TargetPlatform.any;
            if (xplatform != null)
            {
                switch(xplatform.Value.ToLower().Trim()) {
                    case "any":
                        platform = TargetPlatform.any;
                        break;
                    case "x86":
                        platform = TargetPlatform.x86;
                        break;
                    case "x64":
                        platform = TargetPlatform.x64;
                        break;
                    default:
                        platform = TargetPlatform.any;
                        break;
                }           
            }
            return platform;
        }

        /// <summary>
        /// Tests the bitness of the process, not of the OS, so a 32-bit process on 64-bit Windows
        /// matches x86.
        /// </summary>
        static bool IsTargetPlatform(TargetPlatform platform) {
            switch (platform) {
                case TargetPlatform.any:
                    return true;
                case TargetPlatform.x86:
                    return !Environment.Is64BitProcess;
                case TargetPlatform.x64:
                    return Environment.Is64BitProcess;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True until CheckVersions reads it from the map properties; when false, items marked
        /// OnlyFreshWater are skipped.
        /// </summary>
        static bool CurrentInstallIncludesFreswater = true;

        /// <summary>
        /// For each child of the root, only the version with the highest number is considered. If
        /// its tag is missing, its own description is reported and its updates are not examined; if
        /// it is present, each update beneath it is checked the same way. Example: a release
        /// listing versions 3 and 5 checks only version 5.
        /// </summary>
        public static List<string> CheckVersions(string XMLData, out bool updated) {
            XElement root = XElement.Parse(XMLData);
            updated = true;
            List<string> result = new List<string>();
          
            foreach (XElement xqueue in root.Elements())
            {
                // Max throws on a release with no version elements; with equal numbers, First
                // takes the earlier element in document order.
                int maxVersion = xqueue.Elements("version").Max(op => int.Parse((op.Element("number").Value)));
                XElement xversion = xqueue.Elements("version").Where(op => int.Parse(op.Element("number").Value) == maxVersion).First();
                string filetag = xversion.Element("filetag").Value.Trim();
                TargetPlatform platform = getPlatform(xversion.Element("platform"));
                bool IsOnlyFreshWater = false;
                if (xversion.Element("OnlyFreshWater") != null) {
                    IsOnlyFreshWater = xversion.Element("OnlyFreshWater").Value.Trim() == "1";
                }
                // Skips the whole release, updates included.
                if(!CurrentInstallIncludesFreswater) if( IsOnlyFreshWater ) continue;

                if (!CheckFileTag(filetag) )
                {
                    // An item missing for another platform is neither reported nor counted against
                    // updated.
                    if (IsTargetPlatform(platform) ) 
                    {
                        updated = false;
                        // Replacing bare newlines lets the description break into lines in the
                        // multiline text box.
                        string line = xversion.Element("description").Value.Replace("\n",Environment.NewLine);
                        result.Add(line);
                    }
                }
                else
                {                  
                    // Updates are only inspected once the base version's tag is found.
                    foreach (XElement xup in xversion.Elements("update"))
                    {
                        filetag = xup.Element("filetag").Value.Trim();
                        platform = getPlatform(xup.Element("platform"));
                        IsOnlyFreshWater = false;
                        if (xup.Element("OnlyFreshWater") != null) {
                            IsOnlyFreshWater = xup.Element("OnlyFreshWater").Value.Trim() == "1";
                        }
                        if (!CurrentInstallIncludesFreswater) if (IsOnlyFreshWater) continue;

                        if (!CheckFileTag(filetag))
                        {
                            if(IsTargetPlatform(platform))
                            {
                                updated = false;
                                string line = xup.Element("description").Value.Replace("\n", Environment.NewLine);
                                result.Add(line);
                            }
                        }
                    }
                }
            }
            return result;
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            try { 
                // The link text is passed to the shell, which opens it with the default handler
                // for web addresses.
                System.Diagnostics.Process.Start(linkLabel1.Text);
            }
            catch (Exception ec) {
                MessageBoxWF.Show(null, "An error ocurred while trying to open website in a web browser. ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        private void btOK_Click(object sender, EventArgs e) {
            Close();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VersionCheck));
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.btOK = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Font = new System.Drawing.Font("Calibri", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.Location = new System.Drawing.Point(12, 91);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox1.Size = new System.Drawing.Size(573, 143);
            this.textBox1.TabIndex = 0;
            // 
            // btOK
            // 
            this.btOK.Image = ((System.Drawing.Image)(resources.GetObject("btOK.Image")));
            this.btOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btOK.Location = new System.Drawing.Point(517, 28);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(68, 41);
            this.btOK.TabIndex = 12;
            this.btOK.Text = "Close";
            this.btOK.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(499, 46);
            this.label1.TabIndex = 13;
            this.label1.Text = "Your current version of ModestR is not updated. See below the list of available updates. You can download and install them from ModestR Website.\r\n";
            // 
            // linkLabel1
            // 
            this.linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkLabel1.Location = new System.Drawing.Point(165, 55);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(180, 17);
            this.linkLabel1.TabIndex = 14;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "http://www.mapmaker.example/ModestR/Updates.php";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // VersionCheck
            // 
            this.AcceptButton = this.btOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(597, 246);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.textBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VersionCheck";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Online ModestR available updates checking";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
