/*
 * Shows a modal "file saved" message that includes the path, with OK and optional buttons that
 * open the file or its folder through the shell. A successful open closes the dialog with Yes. A
 * failed open reports the error and leaves the dialog open, so Yes comes back only when something
 * was opened.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TorleNo;

namespace ModestRLib
{
    /// <summary>
    /// "File saved" message with buttons to open the saved file or the folder that holds it.
    /// </summary>
    public class MessageBoxFileSavedOptionOpen : Form
    {
        private Label lbText;
        private Button btOpenFile;
        private Button btOpenFolder;
        private Button btOK;
        private readonly string path;

        private MessageBoxFileSavedOptionOpen(string title, string text, string path, bool showOpenFile, bool showOpenFolder)
        {
            this.path = path;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 140);

            lbText = new Label { Text = text + Environment.NewLine + path, Location = new Point(12, 12), Size = new Size(416, 84) };
            btOpenFile = new Button { Text = "Open file", Size = new Size(90, 26), Location = new Point(148, 104), Visible = showOpenFile };
            btOpenFolder = new Button { Text = "Open folder", Size = new Size(90, 26), Location = new Point(244, 104), Visible = showOpenFolder };
            btOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(90, 26), Location = new Point(340, 104) };
            // Yes closes the modal dialog only when Open succeeded.
            btOpenFile.Click += (s, e) => { if (Open(path)) { DialogResult = DialogResult.Yes; } };
            // A path that is itself a folder is opened directly; otherwise the folder part of the
            // path is opened.
            btOpenFolder.Click += (s, e) => { if (Open(Directory.Exists(path) ? path : Path.GetDirectoryName(path))) { DialogResult = DialogResult.Yes; } };
            Controls.AddRange(new Control[] { lbText, btOpenFile, btOpenFolder, btOK });
            AcceptButton = btOK;
            CancelButton = btOK;
        }

        private bool Open(string target)
        {
            try
            {
                // An empty or missing target becomes a FileNotFoundException, so it is reported by
                // the same catch as shell failures.
                if (string.IsNullOrEmpty(target) || (!File.Exists(target) && !Directory.Exists(target)))
                    throw new FileNotFoundException("Not found", target);
                // UseShellExecute lets the shell choose the program for the file type, or open a
                // folder window.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(this, "Cannot open " + target + ": " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Shows the message. OK closes; "Open file" / "Open folder" open the file or its folder
        /// (a folder path offers only the folder). Returns Yes when something was opened.
        /// </summary>
        public static DialogResult Show(string title, string text, string path, Form owner, bool showOpenFile = true, bool showOpenFolder = true)
        {
            // A path that is an existing folder has no file to open, so that button is hidden
            // whatever showOpenFile says.
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) showOpenFile = false;
            using (MessageBoxFileSavedOptionOpen dlg = new MessageBoxFileSavedOptionOpen(title, text, path, showOpenFile, showOpenFolder))
                return DialogControlerWF.ShowDialogWF(dlg, owner);
        }
    }
}
