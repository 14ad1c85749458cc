using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Script editor box of one script tab. Every change of the text is kept on UnDoStack (its top is
    /// the current text); UNDO moves the top to ReDoStack and shows the text below it, REDO moves it
    /// back. VerticalPosition is the first visible line, so that callers can refill the text and
    /// scroll back to where the user was.
    /// </summary>
    public class SyntaxRichTextBox : RichTextBox
    {
        public Stack<string> UnDoStack = new Stack<string>();
        public Stack<string> ReDoStack = new Stack<string>();

        private bool InUndoRedo = false;

        public SyntaxRichTextBox()
        {
            this.AcceptsTab = true;
            this.DetectUrls = false;
            this.WordWrap = false;
            this.ScrollBars = RichTextBoxScrollBars.Both;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (InUndoRedo) return;
            string T = this.Text;
            if (UnDoStack.Count == 0 || UnDoStack.Peek() != T)
            {
                UnDoStack.Push(T);
                ReDoStack.Clear();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Undo and redo are done by the owner (RScripts) through UNDO/REDO, not by the box itself.
            if (e.Control && (e.KeyCode == Keys.Z || e.KeyCode == Keys.Y))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        public void UNDO()
        {
            if (UnDoStack.Count <= 1) return;
            ReDoStack.Push(UnDoStack.Pop());
            SetTextKeepingPosition(UnDoStack.Peek());
        }

        public void REDO()
        {
            if (ReDoStack.Count == 0) return;
            string T = ReDoStack.Pop();
            UnDoStack.Push(T);
            SetTextKeepingPosition(T);
        }

        private void SetTextKeepingPosition(string T)
        {
            int Pos = this.SelectionStart;
            int VPos = this.VerticalPosition;
            InUndoRedo = true;
            try
            {
                this.Text = T;
            }
            finally
            {
                InUndoRedo = false;
            }
            this.SelectionStart = Math.Min(Pos, this.TextLength);
            this.SelectionLength = 0;
            this.VerticalPosition = VPos;
            CheckLineSize();
        }

        /// <summary>
        /// Index of the first visible line.
        /// </summary>
        public int VerticalPosition
        {
            get
            {
                if (this.TextLength == 0) return 0;
                int Index = this.GetCharIndexFromPosition(new Point(1, 1));
                if (Index < 0) return 0;
                return this.GetLineFromCharIndex(Index);
            }
            set
            {
                if (this.TextLength == 0) return;
                int Line = Math.Max(0, value);
                int Index = this.GetFirstCharIndexFromLine(Line);
                if (Index < 0) return;
                int Start = this.SelectionStart;
                int Length = this.SelectionLength;
                // Scrolling to the end first and then back to the line leaves the line at the top.
                this.Select(this.TextLength, 0);
                this.ScrollToCaret();
                this.Select(Index, 0);
                this.ScrollToCaret();
                // The old selection is kept only if it is in view; otherwise the caret stays on the line.
                int Last = this.GetCharIndexFromPosition(new Point(this.ClientSize.Width - 1, this.ClientSize.Height - 1));
                if (Start >= Index && Start <= Last) this.Select(Start, Length);
            }
        }

        /// <summary>
        /// Shows the horizontal scroll bar only when a line is wider than the box.
        /// </summary>
        public void CheckLineSize()
        {
            int MaxWidth = 0;
            foreach (string L in this.Lines)
            {
                if (L.Length == 0) continue;
                int W = TextRenderer.MeasureText(L.Replace("\t", "    "), this.Font).Width;
                if (W > MaxWidth) MaxWidth = W;
            }
            RichTextBoxScrollBars SB = MaxWidth > this.ClientSize.Width ? RichTextBoxScrollBars.Both : RichTextBoxScrollBars.Vertical;
            if (this.ScrollBars != SB) this.ScrollBars = SB;
        }
    }
}
