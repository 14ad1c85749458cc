/*
 * Shows an append-only, coloured console log in a read-only rich text box, with a toolbar whose
 * Clean button empties it. Callers write through AppendText, which moves the call onto the UI
 * thread and starts a new line whenever the colour changes in mid-line. It can also close a block
 * with a trailing newline and a reset to black. While ShowError is set, lines that begin with an
 * error or warning heading are forced to red, and so are their continuation pieces, through
 * InError state that persists between calls. ConsoleMessageDelegate sends a file path, or plain
 * text, down the same path as a closed block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// The output console: coloured, append-only text of the commands run, R's console output and the
    /// results. AppendText(..., true) closes a block (every evaluation ends with one).
    /// </summary>
    public class ROutput : UserControl
    {
        public delegate void ConsoleMessage(string File, Color Color);
        /// <summary>Shows the text of a message file (inf.txt written in the work folder) in the colour given.</summary>
        public ConsoleMessage ConsoleMessageDelegate;
        /// <summary>While set, R's error and warning lines are shown in red.</summary>
        public bool ShowError = false;

        public ToolStrip toolStrip1;
        public ToolStripLabel toolStripLabel1;
        public ToolStripButton toolStripButtonClean;
        public RichTextBox richTextBox1;

        /// <summary>
        /// Colour of the last non-empty write. The next colour is compared against it to decide
        /// whether a line break is inserted first. Every block end and Clean reset it to black.
        /// </summary>
        private Color LastColor = Color.Black;
        /// <summary>
        /// Carries error state across AppendText calls. Continuation pieces of an error (indented,
        /// tabbed or starting with "In ") stay red until an unrelated line or a block end arrives.
        /// </summary>
        private bool InError = false;

        public ROutput()
        {
            toolStrip1 = new ToolStrip();
            toolStripLabel1 = new ToolStripLabel();
            toolStripButtonClean = new ToolStripButton();
            richTextBox1 = new RichTextBox();
            toolStrip1.SuspendLayout();
            SuspendLayout();

            toolStripLabel1.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            toolStripLabel1.Text = "Output";
            toolStripButtonClean.DisplayStyle = ToolStripItemDisplayStyle.Text;
            toolStripButtonClean.Name = "toolStripButtonClean";
            toolStripButtonClean.Text = "Clean";
            toolStripButtonClean.ToolTipText = "Clean the output";
            // Starts disabled. AppendText enables it when a block is closed, and Execute in
            // RScripts enables it directly.
            toolStripButtonClean.Enabled = false;
            toolStripButtonClean.Click += new EventHandler(toolStripButtonClean_Click);
            toolStrip1.BackColor = Color.LightGray;
            toolStrip1.Items.AddRange(new ToolStripItem[] { toolStripLabel1, toolStripButtonClean });
            toolStrip1.Dock = DockStyle.Top;

            richTextBox1.Dock = DockStyle.Fill;
            richTextBox1.ReadOnly = true;
            richTextBox1.BackColor = Color.White;
            richTextBox1.WordWrap = false;
            richTextBox1.Font = new Font("Courier New", ProgramProperties.FontSize, FontStyle.Regular);
            richTextBox1.Name = "richTextBox1";

            // The fill control is added before the top-docked toolbar. WinForms docks in reverse
            // order of addition, so the toolbar claims its strip first and the text box fills only
            // the space below it.
            Controls.Add(richTextBox1);
            Controls.Add(toolStrip1);
            Name = "ROutput";
            Size = new Size(400, 250);
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

            ConsoleMessageDelegate = new ConsoleMessage(ShowConsoleMessage);
        }

        /// <summary>
        /// Treats the argument as a path when such a file exists and shows the file's contents.
        /// Otherwise, or if reading throws, the argument itself is shown as text. Either way the
        /// message closes a block.
        /// </summary>
        private void ShowConsoleMessage(string File, Color Color)
        {
            string Text = File;
            try
            {
                if (System.IO.File.Exists(File)) Text = Helper.ReadTextFile(File);
            }
            catch (Exception) { }
            AppendText(Text, Color, true);
        }

        public void AppendText(string Text, Color Color, bool EndBlock)
        {
            AppendText(Text, Color, null, EndBlock);
        }

        /// <summary>
        /// Null or empty text skips the writing part but still runs the block-ending step, so
        /// AppendText("", c, true) just closes the current block.
        /// </summary>
        public void AppendText(string Text, Color Color, Font Font, bool EndBlock)
        {
            if (InvokeRequired)
            {
                // Invoke is synchronous, so a worker-thread caller waits until the text is in the
                // box, and calls from several threads are applied one at a time on the UI thread.
                Invoke(new Action(() => AppendText(Text, Color, Font, EndBlock)));
                return;
            }
            if (!String.IsNullOrEmpty(Text))
            {
                // Collapsing CRLF to LF keeps each break one character, which is what
                // EndsWithNewLine tests for.
                Text = Text.Replace("\r\n", "\n");
                if (ShowError)
                {
                    // Example: "Error in f(x) : ..." sets InError. A following "  object not
                    // found" piece begins with a space and keeps it, and "In addition: ..." also
                    // keeps it. "[1] 5" clears it. The space and tab test uses the untrimmed text,
                    // while the "In " test uses the trimmed one.
                    string t = Text.TrimStart();
                    if (t.StartsWith("Error") || t.StartsWith("Warning message")) InError = true;
                    else if (!(Text.StartsWith(" ") || Text.StartsWith("\t") || t.StartsWith("In "))) InError = false;
                    if (InError) Color = Color.Red;
                }
                // A new kind of text starts on its own line; console pieces of one line stay together.
                if (Color != LastColor && !EndsWithNewLine()) Write("\n", Color, Font);
                Write(Text, Color, Font);
                LastColor = Color;
            }
            if (EndBlock)
            {
                // The closing newline is written in black with the default font. It is skipped
                // when the text already ended with a break, so blocks are never separated by blank
                // lines.
                if (!EndsWithNewLine()) Write("\n", Color.Black, null);
                InError = false;
                LastColor = Color.Black;
                toolStripButtonClean.Enabled = true;
            }
            // Moving the caret to the end and scrolling keeps the newest output visible after
            // every call, including empty ones.
            richTextBox1.SelectionStart = richTextBox1.TextLength;
            richTextBox1.ScrollToCaret();
        }

        private bool EndsWithNewLine()
        {
            int n = richTextBox1.TextLength;
            // An empty box counts as being at a line start, so the first write never gets a
            // leading blank line.
            if (n == 0) return true;
            return richTextBox1.Text.EndsWith("\n");
        }

        /// <summary>
        /// Collapses the selection to the end and sets colour and font before assigning
        /// SelectedText. The inserted run takes those attributes while earlier text keeps its own.
        /// A null font falls back to the box's own font.
        /// </summary>
        private void Write(string Text, Color Color, Font Font)
        {
            richTextBox1.SelectionStart = richTextBox1.TextLength;
            richTextBox1.SelectionLength = 0;
            richTextBox1.SelectionColor = Color;
            richTextBox1.SelectionFont = Font ?? richTextBox1.Font;
            richTextBox1.SelectedText = Text;
        }

        /// <summary>
        /// Besides clearing the text, resets the colour and error state so the next append starts
        /// fresh. The button itself stays enabled.
        /// </summary>
        private void toolStripButtonClean_Click(object sender, EventArgs e)
        {
            richTextBox1.Clear();
            LastColor = Color.Black;
            InError = false;
        }
    }
}
