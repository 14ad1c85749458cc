/*
 * A drop-down list whose items are the two Style values, each owner-drawn as a colour strip
 * followed by a label. OnDrawItem samples ColorAt across the strip width to paint it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ModestRCustomControls
{
	/// <summary>
	/// ComboBox to pick the colour scale of a raster. Each item is drawn with a strip of its colours;
	/// SelectedColorScale gives the chosen Style (ColorScale.ComboSelectionToStyle maps it).
	/// </summary>
	public class ComboColorScaleSelector : ComboBox
	{
		public enum Style
		{
			HeatScale,
			GreyScale
		}

		public ComboColorScaleSelector()
		{
			DropDownStyle = ComboBoxStyle.DropDownList;
			DrawMode = DrawMode.OwnerDrawFixed;
			foreach (Style s in Enum.GetValues(typeof(Style)))
				Items.Add(s);
			SelectedIndex = 0;
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Style SelectedColorScale
		{
			// Falls back to HeatScale when nothing is selected.
			get { return SelectedItem is Style ? (Style)SelectedItem : Style.HeatScale; }
			set { SelectedItem = value; }
		}

		private static Color ColorAt(Style s, double f)
		{
			// v is used only by the grey scale. The heat scale splits f into thirds, each ramping
			// one channel over 765 = 3·255 units, so f = 0.5 gives (127, 255, 0).
			int v = (int)Math.Round(255 * f);
			if (s == Style.GreyScale)
				return Color.FromArgb(v, v, v);
			// azul -> verde -> amarillo -> rojo
			if (f < 1.0 / 3) return Color.FromArgb(0, (int)(765 * f), 255 - (int)(765 * f));
			if (f < 2.0 / 3) return Color.FromArgb((int)(765 * (f - 1.0 / 3)), 255, 0);
			return Color.FromArgb(255, 255 - (int)Math.Min(255, 765 * (f - 2.0 / 3)), 0);
		}

		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			e.DrawBackground();
			if (e.Index >= 0 && e.Index < Items.Count)
			{
				Style s = (Style)Items[e.Index];
				Rectangle r = e.Bounds;
				// The strip takes about half the item width and draws one vertical line per pixel,
				// with f running from 0 at the left to 1 at the right.
				int w = Math.Max(1, r.Width / 2 - 4);
				for (int i = 0; i < w; i++)
				{
					using (Pen p = new Pen(ColorAt(s, (double)i / Math.Max(1, w - 1))))
						e.Graphics.DrawLine(p, r.Left + 2 + i, r.Top + 2, r.Left + 2 + i, r.Bottom - 3);
				}
				TextRenderer.DrawText(e.Graphics, s == Style.GreyScale ? "Grey scale" : "Heat scale", e.Font,
					new Point(r.Left + w + 6, r.Top + 1), e.ForeColor);
			}
			e.DrawFocusRectangle();
			base.OnDrawItem(e);
		}
	}
}
