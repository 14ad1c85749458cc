/*
 * Edits a geographic bounding box through four NumericUpDown boxes whose ranges start at the world
 * longitude and latitude limits. The constructor creates the boxes and then calls the virtual
 * DoLayout, so a subclass only repositions the same controls; the horizontal subclass lines them
 * up in a row. Values are read back as doubles and written through SetCoordsRegion, which either
 * clamps to the boxes' current ranges or widens them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ModestRCustomControls
{
	/// <summary>
	/// Four-coordinate entry box (left/right longitude, top/bottom latitude, in degrees),
	/// laid out as a cross: top above, left and right in the middle, bottom below.
	/// </summary>
	public class CoordsIntroControl : UserControl
	{
		protected readonly NumericUpDown nudLeft = new NumericUpDown();
		protected readonly NumericUpDown nudRight = new NumericUpDown();
		protected readonly NumericUpDown nudTop = new NumericUpDown();
		protected readonly NumericUpDown nudBottom = new NumericUpDown();
		protected readonly Label lbLeft = new Label();
		protected readonly Label lbRight = new Label();
		protected readonly Label lbTop = new Label();
		protected readonly Label lbBottom = new Label();

		public CoordsIntroControl()
		{
			SuspendLayout();
			InitCoord(nudLeft, lbLeft, "Left", -180, 180);
			InitCoord(nudRight, lbRight, "Right", -180, 180);
			InitCoord(nudTop, lbTop, "Top", -90, 90);
			InitCoord(nudBottom, lbBottom, "Bottom", -90, 90);
			// Starts with the whole world.
			nudLeft.Value = -180; nudRight.Value = 180; nudTop.Value = 90; nudBottom.Value = -90;
			// DoLayout is virtual and called from this constructor, so an override runs before its
			// own class's constructor body. This works here because the override uses only the
			// base-class controls created above.
			DoLayout();
			ResumeLayout(false);
		}

		private void InitCoord(NumericUpDown nud, Label lb, string text, decimal min, decimal max)
		{
			nud.Minimum = min;
			nud.Maximum = max;
			nud.DecimalPlaces = 0;
			nud.Width = 70;
			nud.TextAlign = HorizontalAlignment.Right;
			lb.Text = text;
			lb.AutoSize = true;
			Controls.Add(lb);
			Controls.Add(nud);
		}

		/// <summary>Places the boxes; the horizontal variant overrides it.</summary>
		protected virtual void DoLayout()
		{
			lbTop.Location = new Point(80, 0); nudTop.Location = new Point(80, 14);
			lbLeft.Location = new Point(0, 24); nudLeft.Location = new Point(0, 38);
			lbRight.Location = new Point(158, 24); nudRight.Location = new Point(158, 38);
			lbBottom.Location = new Point(80, 38); nudBottom.Location = new Point(80, 52);
			lbBottom.Visible = false; // cabe en el hueco entre izquierda y derecha
		}

		[DefaultValue(0)]
		public int DecimalPlaces
		{
			get { return nudLeft.DecimalPlaces; }
			set
			{
				foreach (NumericUpDown n in new[] { nudLeft, nudRight, nudTop, nudBottom })
				{
					n.DecimalPlaces = value;
					// With 2 places, for example, the arrows step by 0.01.
					n.Increment = (decimal)Math.Pow(10, -value);
				}
			}
		}

		[DefaultValue(false)]
		public bool ReadOnly
		{
			get { return nudLeft.ReadOnly; }
			set
			{
				foreach (NumericUpDown n in new[] { nudLeft, nudRight, nudTop, nudBottom })
				{
					n.ReadOnly = value;
					// A zero increment stops the arrow keys from changing a read-only box.
					// Clearing ReadOnly restores the step from the current DecimalPlaces.
					n.Increment = value ? 0 : (decimal)Math.Pow(10, -n.DecimalPlaces);
				}
			}
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public double LeftCoord { get { return (double)nudLeft.Value; } }
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public double RightCoord { get { return (double)nudRight.Value; } }
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public double TopCoord { get { return (double)nudTop.Value; } }
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public double BottomCoord { get { return (double)nudBottom.Value; } }

		/// <summary>
		/// Shows a region. With clampToWorld the values are kept inside -180..180 / -90..90;
		/// otherwise the boxes' ranges widen to hold values outside it (e.g. 0..360 longitudes).
		/// </summary>
		public void SetCoordsRegion(double left, double right, double top, double bottom, bool clampToWorld)
		{
			SetValue(nudLeft, left, clampToWorld);
			SetValue(nudRight, right, clampToWorld);
			SetValue(nudTop, top, clampToWorld);
			SetValue(nudBottom, bottom, clampToWorld);
		}

		private static void SetValue(NumericUpDown nud, double v, bool clampToWorld)
		{
			// A NaN argument leaves that box unchanged.
			if (double.IsNaN(v)) return;
			// Doubles beyond the decimal range, including infinities, would throw on conversion,
			// so they are bounded first.
			decimal d = (decimal)Math.Max(-1e12, Math.Min(1e12, v));
			if (!clampToWorld)
			{
				// Widened ranges stay for later calls; for example, 359.5 raises Maximum to 360.
				// With clampToWorld, the clamp below uses the current limits, which are the world
				// limits unless an earlier call widened them.
				if (d < nud.Minimum) nud.Minimum = Math.Floor(d);
				if (d > nud.Maximum) nud.Maximum = Math.Ceiling(d);
			}
			nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, d));
		}
	}

	/// <summary>The same four-coordinate box laid out in one row (left, right, top, bottom).</summary>
	public class CoordsIntroHorizontalControl : CoordsIntroControl
	{
		protected override void DoLayout()
		{
			int x = 0;
			foreach (var pair in new[] { Tuple.Create(lbLeft, nudLeft), Tuple.Create(lbRight, nudRight),
										 Tuple.Create(lbTop, nudTop), Tuple.Create(lbBottom, nudBottom) })
			{
				pair.Item1.Location = new Point(x, 12);
				pair.Item1.Visible = true;
				// Each label-and-box pair takes a 150-pixel slot, with the box 48 pixels to the
				// right of its label. The bottom label, hidden by the base layout, is shown again.
				pair.Item2.Location = new Point(x + 48, 8);
				pair.Item2.Width = 90;
				x += 150;
			}
		}
	}
}
