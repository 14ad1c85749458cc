/*
 * Collects log lines in a locked StringBuilder that any thread may append to, and mirrors each new
 * line into a read-only monospaced text box by posting to the UI thread once the window handle
 * exists. ShowLog reloads the box from the builder before showing it modally, so lines added
 * before the window existed still appear. Copy puts the whole collected text on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ModestRLib.Dialogs
{
    /// <summary>
    /// Log window: collects lines (from any thread) and shows them in a read-only text box.
    /// </summary>
    public class LogForm : Form
    {
        /// <summary>
        /// Guards lines, because AddLine may run on worker threads while LogText reads on the UI
        /// thread.
        /// </summary>
        private readonly object lockLines = new object();
        private readonly StringBuilder lines = new StringBuilder();
        private TextBox tbLog;
        private Button btClose;
        private Button btCopy;

        public LogForm()
        {
            Text = "Log";
            Size = new Size(700, 450);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            tbLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f), BackColor = SystemColors.Window };
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            btClose = new Button { Text = "Close", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Top, Size = new Size(80, 26) };
            btClose.Location = new Point(bottom.Width - 90, 5);
            btCopy = new Button { Text = "Copy", Anchor = AnchorStyles.Right | AnchorStyles.Top, Size = new Size(80, 26) };
            btCopy.Location = new Point(bottom.Width - 180, 5);
            // Clipboard errors are swallowed so that a busy clipboard cannot break the window.
            btCopy.Click += (s, e) => { try { Clipboard.SetText(LogText); } catch { } };
            bottom.Controls.Add(btClose);
            bottom.Controls.Add(btCopy);
            // The fill box is added before the bottom panel so that docking gives the panel its
            // strip first and the box takes what is left.
            Controls.Add(tbLog);
            Controls.Add(bottom);
            AcceptButton = btClose;
            CancelButton = btClose;
        }

        /// <summary>Whole text collected so far.</summary>
        public string LogText
        {
            get { lock (lockLines) return lines.ToString(); }
        }

        /// <summary>
        /// Adds a line, prefixed with the time when withTime is true. Callable from worker threads.
        /// </summary>
        public void AddLine(string line, bool withTime)
        {
            string text = (withTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " : "") + (line ?? "");
            // Line breaks are normalised: CRLF becomes LF first, then every LF becomes
            // Environment.NewLine, so "a\r\nb" and "a\nb" end the same and no CR is doubled.
            text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine;
            lock (lockLines)
                lines.Append(text);
            if (IsHandleCreated && !IsDisposed)
            {
                // The append is queued on the UI thread. A failure, such as the handle being
                // destroyed after the check, is ignored because the line is already kept in lines.
                try { BeginInvoke((MethodInvoker)delegate { tbLog.AppendText(text); }); }
                catch (Exception) { }
            }
        }

        /// <summary>Shows the collected lines, modal to owner.</summary>
        public DialogResult ShowLog(IWin32Window owner)
        {
            // Reloading from the builder replaces what AddLine already put in the box, so no line
            // shows twice; the caret goes to the start with nothing selected.
            tbLog.Text = LogText;
            tbLog.SelectionStart = 0;
            tbLog.SelectionLength = 0;
            return owner == null ? ShowDialog() : ShowDialog(owner);
        }
    }
}
