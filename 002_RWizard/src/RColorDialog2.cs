/*
 * Builds the colour list at construction from the .NET named colours, adding each with a swatch
 * image under its lower-case name, which serves as image key, item key and text. Other... appends
 * a hex item or reuses an existing one. GetSelectedColors reads back the item texts, from ticks in
 * multi mode and from the selection otherwise. Multi decides both whether ticks are shown and
 * which of the two collections is read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Picks one R colour, or several when multi: the named colours that R and .NET share, each with
    /// a swatch, plus "Other..." for any colour as "#RRGGBB".
    /// </summary>
    public class RColorDialog2 : Form
    {
        private ListView listViewColors;
        private ImageList imageList1;
        private Button buttonOther;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelBottom;
        /// <summary>
        /// Fixed for the life of the dialog; every handler branches on it.
        /// </summary>
        private bool Multi;

        public RColorDialog2(bool Multi)
        {
            this.Multi = Multi;
            Text = Multi ? "Select colors" : "Select color";
            Size = new Size(360, 460);
            StartPosition = FormStartPosition.CenterParent;

            imageList1 = new ImageList { ImageSize = new Size(16, 16) };
            // MultiSelect off keeps at most one item selected, so single mode returns zero or one
            // colour.
            listViewColors = new ListView { Dock = DockStyle.Fill, View = View.List, CheckBoxes = Multi, MultiSelect = false, SmallImageList = imageList1, HideSelection = false };
            foreach (KnownColor kc in Enum.GetValues(typeof(KnownColor)))
            {
                Color c = Color.FromKnownColor(kc);
                // System colours are skipped, as is any colour with alpha below 255 (Transparent
                // has alpha 0), so only opaque named colours are listed.
                if (c.IsSystemColor || c.A < 255) continue;
                // Lower-casing turns AliceBlue into aliceblue, the form R's colour names take.
                AddColor(kc.ToString().ToLowerInvariant(), c);
            }
            listViewColors.DoubleClick += new EventHandler(listViewColors_DoubleClick);

            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            buttonOther = new Button { Text = "Other...", Location = new Point(6, 6), Size = new Size(75, 25) };
            buttonOther.Click += new EventHandler(buttonOther_Click);
            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(40, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(120, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            panelBottom.Controls.Add(buttonOther);
            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            Controls.Add(listViewColors);
            Controls.Add(panelBottom);
        }

        /// <summary>
        /// Adds a 16x16 swatch filled with the colour and outlined in black; the rectangle from 0
        /// to 15 covers the last pixel row and column. It then adds an item whose key, text and
        /// image key are all name, which lets Items.ContainsKey find it later.
        /// </summary>
        private ListViewItem AddColor(string name, Color c)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(c);
                g.DrawRectangle(Pens.Black, 0, 0, 15, 15);
            }
            imageList1.Images.Add(name, bmp);
            ListViewItem it = listViewColors.Items.Add(name, name, name);
            return it;
        }

        private void buttonOther_Click(object sender, EventArgs e)
        {
            ColorDialog cd = new ColorDialog();
            if (cd.ShowDialog() != DialogResult.OK) return;
            Color c = cd.Color;
            // Each channel becomes two upper-case hex digits: red 255, green 128, blue 0 gives
            // #FF8000. Alpha from the dialog is dropped.
            string name = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            // Choosing a hex value already in the list reuses its item instead of adding a
            // duplicate key.
            ListViewItem it = listViewColors.Items.ContainsKey(name) ? listViewColors.Items[name] : AddColor(name, c);
            if (Multi) it.Checked = true;
            it.Selected = true;
            it.EnsureVisible();
        }

        private void listViewColors_DoubleClick(object sender, EventArgs e)
        {
            // Double-click accepts only in single mode. In multi mode, choices are made by ticks,
            // so the dialog stays open.
            if (!Multi && listViewColors.SelectedItems.Count > 0)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>The R names (or "#RRGGBB") of the chosen colours.</summary>
        public List<string> GetSelectedColors()
        {
            List<string> res = new List<string>();
            if (Multi)
                foreach (ListViewItem it in listViewColors.CheckedItems) res.Add(it.Text);
            else
                foreach (ListViewItem it in listViewColors.SelectedItems) res.Add(it.Text);
            return res;
        }
    }
}
