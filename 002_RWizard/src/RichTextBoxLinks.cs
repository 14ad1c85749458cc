using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// RichTextBox whose help text holds clickable function links: AddLink inserts a text as a link
    /// (blue, underlined) and a click on it raises LinkClicked with that text. The link ranges are
    /// kept by the control itself (no Win32 link styles), so it works the same under Mono.
    /// </summary>
    public class RichTextBoxLinks : RichTextBox
    {
        private class LinkRange
        {
            public int Start;
            public int Length;
            public string Text;
        }

        private List<LinkRange> Links = new List<LinkRange>();

        public RichTextBoxLinks()
        {
            DetectUrls = false;
            ReadOnly = true;
        }

        public new string Rtf
        {
            get { return base.Rtf; }
            set { Links.Clear(); base.Rtf = value; }
        }

        public override string Text
        {
            get { return base.Text; }
            set { Links.Clear(); base.Text = value; }
        }

        /// <summary>Inserts the text at the position as a link.</summary>
        public void AddLink(string text, int position)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (position < 0) position = 0;
            if (position > base.Text.Length) position = base.Text.Length;
            bool ro = ReadOnly;
            ReadOnly = false;
            Select(position, 0);
            SelectedText = text;
            Select(position, text.Length);
            SelectionColor = Color.Blue;
            SelectionFont = new Font(Font, FontStyle.Underline);
            Select(0, 0);
            ReadOnly = ro;
            foreach (LinkRange l in Links)
                if (l.Start >= position) l.Start += text.Length;
            Links.Add(new LinkRange { Start = position, Length = text.Length, Text = text });
        }

        private LinkRange LinkAt(Point p)
        {
            int idx = GetCharIndexFromPosition(p);
            foreach (LinkRange l in Links)
                if (idx >= l.Start && idx < l.Start + l.Length) return l;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = LinkAt(e.Location) != null ? Cursors.Hand : Cursors.IBeam;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            LinkRange l = LinkAt(e.Location);
            if (l != null) OnLinkClicked(new LinkClickedEventArgs(l.Text));
        }
    }
}
