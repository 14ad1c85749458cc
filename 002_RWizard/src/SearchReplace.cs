/*
 * Find-and-replace dialog bound to the RScripts control given to its constructor. Each action
 * reads Scripts.CurrentScriptTextBox afresh, so it acts on whichever script is current at click
 * time. FindNext does a plain substring search from the end of the selection. Replace changes the
 * selection only when it equals the search text, then moves on with FindNext. ReplaceAll counts
 * and substitutes every match using a regex built from the escaped search text. The Match case box
 * sets case sensitivity for all three, and labelInfo reports misses and replacement counts.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Find / replace window of the script editor: works on the current script of the RScripts
    /// control it was opened from. Searching goes on from the caret and wraps around at the end.
    /// </summary>
    public class SearchReplace : Form
    {
        private RScripts Scripts;
        public TextBox textBoxSearch;
        public TextBox textBoxReplace;
        public CheckBox checkBoxMatchCase;
        public Button buttonFindNext;
        public Button buttonReplace;
        public Button buttonReplaceAll;
        public Button buttonClose;
        private Label label1;
        private Label label2;
        private Label labelInfo;

        public SearchReplace(RScripts Scripts)
        {
            this.Scripts = Scripts;
            InitializeComponent();
            SyntaxRichTextBox RTB = Scripts.CurrentScriptTextBox;
            // A selection is copied into the search box only if it does not span a line break.
            if (RTB.SelectionLength > 0 && !RTB.SelectedText.Contains("\n")) textBoxSearch.Text = RTB.SelectedText;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.labelInfo = new Label();
            this.textBoxSearch = new TextBox();
            this.textBoxReplace = new TextBox();
            this.checkBoxMatchCase = new CheckBox();
            this.buttonFindNext = new Button();
            this.buttonReplace = new Button();
            this.buttonReplaceAll = new Button();
            this.buttonClose = new Button();
            this.SuspendLayout();
            this.label1.Location = new Point(10, 14);
            this.label1.Size = new Size(80, 20);
            this.label1.Text = "Find:";
            this.textBoxSearch.Location = new Point(95, 11);
            this.textBoxSearch.Size = new Size(220, 20);
            this.label2.Location = new Point(10, 44);
            this.label2.Size = new Size(80, 20);
            this.label2.Text = "Replace with:";
            this.textBoxReplace.Location = new Point(95, 41);
            this.textBoxReplace.Size = new Size(220, 20);
            this.checkBoxMatchCase.Location = new Point(95, 70);
            this.checkBoxMatchCase.Size = new Size(220, 20);
            this.checkBoxMatchCase.Text = "Match case";
            this.labelInfo.Location = new Point(10, 100);
            this.labelInfo.Size = new Size(305, 20);
            this.buttonFindNext.Location = new Point(330, 9);
            this.buttonFindNext.Size = new Size(90, 24);
            this.buttonFindNext.Text = "Find next";
            this.buttonFindNext.Click += new EventHandler(buttonFindNext_Click);
            this.buttonReplace.Location = new Point(330, 39);
            this.buttonReplace.Size = new Size(90, 24);
            this.buttonReplace.Text = "Replace";
            this.buttonReplace.Click += new EventHandler(buttonReplace_Click);
            this.buttonReplaceAll.Location = new Point(330, 69);
            this.buttonReplaceAll.Size = new Size(90, 24);
            this.buttonReplaceAll.Text = "Replace all";
            this.buttonReplaceAll.Click += new EventHandler(buttonReplaceAll_Click);
            this.buttonClose.Location = new Point(330, 99);
            this.buttonClose.Size = new Size(90, 24);
            this.buttonClose.Text = "Close";
            this.buttonClose.Click += new EventHandler(buttonClose_Click);
            this.Controls.AddRange(new Control[] { label1, textBoxSearch, label2, textBoxReplace, checkBoxMatchCase, labelInfo,
                buttonFindNext, buttonReplace, buttonReplaceAll, buttonClose });
            this.AcceptButton = this.buttonFindNext;
            this.CancelButton = this.buttonClose;
            this.ClientSize = new Size(430, 132);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Text = "Find/Replace";
            this.ResumeLayout(false);
        }

        private StringComparison Comparison
        {
            // Both choices compare characters by code, with no culture rules; the unchecked box
            // only folds case.
            get { return checkBoxMatchCase.Checked ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase; }
        }

        /// <summary>
        /// Selects the next occurrence after the current selection; returns false if there is none.
        /// </summary>
        public bool FindNext()
        {
            string What = textBoxSearch.Text;
            if (What == "") return false;
            SyntaxRichTextBox RTB = Scripts.CurrentScriptTextBox;
            string T = RTB.Text;
            // The search starts just past the current selection, so a repeated FindNext does not
            // find the same hit again. The value is clamped to the text length so IndexOf gets a
            // valid start.
            int From = Math.Min(RTB.SelectionStart + RTB.SelectionLength, T.Length);
            int Index = T.IndexOf(What, From, Comparison);
            // The wrap-around pass is needed only when the first pass did not start at 0. If the
            // only occurrence is the one already selected, it is found and selected again.
            if (Index == -1 && From > 0) Index = T.IndexOf(What, 0, Comparison);
            if (Index == -1)
            {
                labelInfo.Text = "\"" + What + "\" not found.";
                return false;
            }
            labelInfo.Text = "";
            RTB.Select(Index, What.Length);
            RTB.ScrollToCaret();
            return true;
        }

        /// <summary>
        /// Replaces the selected occurrence (if the selection is one) and selects the next one.
        /// </summary>
        public void Replace()
        {
            string What = textBoxSearch.Text;
            if (What == "") return;
            SyntaxRichTextBox RTB = Scripts.CurrentScriptTextBox;
            // The selection is replaced only when it is exactly the search text, usually left
            // there by FindNext. Otherwise Replace behaves like Find next.
            if (RTB.SelectionLength == What.Length && string.Equals(RTB.SelectedText, What, Comparison))
            {
                int Start = RTB.SelectionStart;
                string T = RTB.Text;
                // Example: T "abcabc", What "b" selected at 1, replacement "XY". The text becomes
                // "aXYcabc", the caret goes to 3, and FindNext then selects the "b" at 5.
                RTB.Text = T.Substring(0, Start) + textBoxReplace.Text + T.Substring(Start + What.Length);
                RTB.Select(Start + textBoxReplace.Text.Length, 0);
                Scripts.CurrentScriptChanged();
            }
            FindNext();
        }

        /// <summary>
        /// Replaces every occurrence; returns how many were replaced.
        /// </summary>
        public int ReplaceAll()
        {
            string What = textBoxSearch.Text;
            if (What == "") return 0;
            SyntaxRichTextBox RTB = Scripts.CurrentScriptTextBox;
            RegexOptions Options = checkBoxMatchCase.Checked ? RegexOptions.None : RegexOptions.IgnoreCase;
            // Escaping makes characters such as '.' or '(' in the search text match literally.
            Regex R = new Regex(Regex.Escape(What), Options);
            string T = RTB.Text;
            int Count = R.Matches(T).Count;
            if (Count > 0)
            {
                // The scroll position is saved before Text is replaced and restored afterwards, so
                // the view stays where it was.
                int VPos = RTB.VerticalPosition;
                string Replacement = textBoxReplace.Text;
                // The lambda returns the replacement as is, so '$' sequences in it are not treated
                // as group substitutions.
                RTB.Text = R.Replace(T, m => Replacement);
                RTB.VerticalPosition = VPos;
                Scripts.CurrentScriptChanged();
            }
            // The count is shown even when it is 0.
            labelInfo.Text = Count + " occurrence(s) replaced.";
            return Count;
        }

        private void buttonFindNext_Click(object sender, EventArgs e)
        {
            FindNext();
        }

        private void buttonReplace_Click(object sender, EventArgs e)
        {
            Replace();
        }

        private void buttonReplaceAll_Click(object sender, EventArgs e)
        {
            ReplaceAll();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
