/*
 * Fills the list once, when constructed, with font family names: the generic sans, serif and mono
 * first, then names R reports from its PostScript font database and, if extrafont is installed,
 * its fonts. When R gives nothing usable, the installed system font families are listed instead.
 * The caller reads the chosen item from listViewFonts after OK; a double click on an item also
 * closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Picks a font family for an R graphics argument: the families R knows (generic sans, serif and
    /// mono, the PostScript font database and, with extrafont, its fonts), listed in listViewFonts.
    /// </summary>
    public class RFontDialog : Form
    {
        public ListView listViewFonts;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelBottom;

        public RFontDialog(RWizardEngine Engine)
        {
            Text = "Select font";
            Size = new Size(320, 420);
            StartPosition = FormStartPosition.CenterParent;
            listViewFonts = new ListView { Dock = DockStyle.Fill, View = View.List, MultiSelect = false, HideSelection = false, Name = "listViewFonts" };
            listViewFonts.DoubleClick += new EventHandler(listViewFonts_DoubleClick);

            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(40, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(120, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            Controls.Add(listViewFonts);
            Controls.Add(panelBottom);

            foreach (string f in GetFonts(Engine))
                listViewFonts.Items.Add(f);
        }

        private static List<string> GetFonts(RWizardEngine Engine)
        {
            List<string> fonts = new List<string> { "sans", "serif", "mono" };
            List<string> fromR = null;
            if (Engine != null)
            {
                try
                {
                    fromR = Engine.EvaluateIntern("sort(unique(c(names(grDevices::postscriptFonts()), if (requireNamespace('extrafont', quietly=TRUE)) extrafont::fonts())))");
                }
                catch (Exception) { fromR = null; }
            }
            // No engine, an exception, an empty answer or a single line starting with "Error" all
            // count as no answer from R.
            if (fromR == null || fromR.Count == 0 || (fromR.Count == 1 && fromR[0].StartsWith("Error")))
            {
                fromR = new List<string>();
                foreach (FontFamily ff in FontFamily.Families) fromR.Add(ff.Name);
            }
            foreach (string f in fromR)
            {
                // Quotes and spaces are trimmed from each name; empty names and duplicates are
                // skipped, so the three generic families keep the first places.
                string t = f.Trim().Trim('"');
                if (t != "" && !fonts.Contains(t)) fonts.Add(t);
            }
            return fonts;
        }

        private void listViewFonts_DoubleClick(object sender, EventArgs e)
        {
            // Without a selected item the double click does nothing and the dialog stays open.
            if (listViewFonts.SelectedItems.Count > 0)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
