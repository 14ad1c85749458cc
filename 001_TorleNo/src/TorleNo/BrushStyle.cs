/*
 * BrushStyle describes a brush by a solid flag, a fore colour, a back colour and a hatch style,
 * and can be built from a GDI+ brush or turned back into a new one. It is persisted three ways: a
 * byte pack through PackHelper, an XML element, and ISerializable. All three store the colours as
 * ARGB ints and the hatch style as an int. UnPack and FromXML both start from a solid black style
 * and then overwrite the private fields directly, which skips the HatchStyle property check.
 */
using System;
using System.Drawing;
using System.Xml.Linq;
using ModestRLib;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorleNo {
	/// <summary>
	/// Brush styles usefull in mapmaker environment
	/// </summary>
	[Serializable]
	public class BrushStyle : System.Runtime.Serialization.ISerializable {
		/// <summary>
		/// Thrown only by the HatchStyle accessors when the style is solid.
		/// </summary>
		public class BrushStyleException : Exception { public BrushStyleException(string msg) : base(msg) { } }
		/// <summary>
		/// Pack writes this first, and UnPack reads it and then discards it.
		/// </summary>
		private const int VersionNumber = 1;
		private bool _solid;
		private System.Drawing.Color _ForeColor;
		private System.Drawing.Color _BackColor;
		/// <summary>
		/// Used only when _solid is false; for a solid style built by a constructor it stays at the
		/// enum's zero value.
		/// </summary>
		private System.Drawing.Drawing2D.HatchStyle hatchStyle;
		public BrushStyle(System.Drawing.Color solidColor) {
			_solid = true;
			_ForeColor = solidColor;
			_BackColor = solidColor;
		}
		/// <summary>
		/// Only SolidBrush and HatchBrush are accepted; any other Brush subclass throws a plain
		/// Exception, not BrushStyleException.
		/// </summary>
		public BrushStyle(System.Drawing.Brush brush) {
			if (brush is System.Drawing.SolidBrush) {
				_solid = true;
				_ForeColor = (brush as System.Drawing.SolidBrush).Color;
				_BackColor = _ForeColor;
			}
			else if (brush is System.Drawing.Drawing2D.HatchBrush) {
				_solid = false;
				_ForeColor = (brush as System.Drawing.Drawing2D.HatchBrush).ForegroundColor;
				_BackColor = (brush as System.Drawing.Drawing2D.HatchBrush).BackgroundColor;
				hatchStyle = (brush as System.Drawing.Drawing2D.HatchBrush).HatchStyle;
			}
			else
				throw new Exception("BrushStyle: No suppported brush class");
		}
		public BrushStyle(System.Drawing.Drawing2D.HatchStyle hatchStyle, System.Drawing.Color ForeColor, System.Drawing.Color BackColor) {
			_solid = false;
			_ForeColor = ForeColor;
			_BackColor = BackColor;
			this.hatchStyle = hatchStyle;
		}
		public bool Solid { get { return _solid; } }
		public System.Drawing.Color BackColor {
			get { return _BackColor; }
			set { _BackColor = value; }
		}
		public System.Drawing.Color ForeColor {
			get { return _ForeColor; }
			set { _ForeColor = value; }
		}
		public System.Drawing.Drawing2D.HatchStyle HatchStyle {
			get {
				// The setter checks the same rule, so a solid style's hatch can be neither read
				// nor set, and _solid has no setter.
				if (_solid) throw new BrushStyleException("Solid brush cannot have hatch style");
				return hatchStyle;
			}
			set {
				if (_solid) throw new BrushStyleException("Solid brush cannot have hatch style");
				hatchStyle = value;
			}
		}
		/// <summary>
		/// A new brush is created on every call, so the caller owns it and should dispose it.
		/// </summary>
		public System.Drawing.Brush getBrush() {
			if (_solid) {
				return new System.Drawing.SolidBrush(ForeColor);
			}
			else {
				return new System.Drawing.Drawing2D.HatchBrush(hatchStyle, ForeColor, BackColor);
			}
		}

		public byte[] Pack() {
			List<byte> data = new List<byte>();
			PackHelper.AddIntToPack(data, VersionNumber);
			PackHelper.AddBoolToPack(data, Solid);
			PackHelper.AddIntToPack(data, ForeColor.ToArgb());
			PackHelper.AddIntToPack(data, BackColor.ToArgb());
			// The field is used rather than the property because the property would throw for
			// solid styles; the hatch value is written in every case.
			PackHelper.AddIntToPack(data, (int)hatchStyle);

			return data.ToArray();
		}
		public static BrushStyle UnPack(byte[] packdata) {
			int index = 0;
			// Reads must follow the exact order Pack writes: version, solid flag, fore ARGB, back
			// ARGB, hatch.
			BrushStyle result = new BrushStyle(System.Drawing.Color.Black);
			PackHelper.ReadInt(packdata, ref index);
			result._solid = PackHelper.ReadBool(packdata, ref index);
			result.ForeColor = System.Drawing.Color.FromArgb(PackHelper.ReadInt(packdata, ref index));
			result.BackColor = System.Drawing.Color.FromArgb(PackHelper.ReadInt(packdata, ref index));
			result.hatchStyle = (System.Drawing.Drawing2D.HatchStyle)PackHelper.ReadInt(packdata, ref index);

			return result;
		}
		public static byte[] Pack(System.Drawing.Brush brush) {
			return new BrushStyle(brush).Pack();
		}

		public static XElement ToXML(System.Drawing.Brush brush) {
			return new BrushStyle(brush).ToXML();
		}

		public XElement ToXML() {
			XElement xmlData = new XElement("BrushStyle");
			xmlData.Add(new XElement("Solid", (Solid ? 1 : 0)));
			xmlData.Add(new XElement("ForeColor", ForeColor.ToArgb()));
			xmlData.Add(new XElement("BackColor", BackColor.ToArgb()));
			xmlData.Add(new XElement("HatchStyle", (int)hatchStyle));
			return xmlData;
		}

		public static BrushStyle FromXML(XElement xmlData) {
			// Accepts either the BrushStyle element itself or a parent that holds one; if neither,
			// Element returns null and the next read throws NullReferenceException.
			if (xmlData.Name != "BrushStyle") {
				xmlData = xmlData.Element("BrushStyle");
			}
			BrushStyle result = new BrushStyle(Color.Black);
			// ToXML writes 1 or 0, so any value other than 1 reads as a hatched style.
			result._solid = int.Parse(xmlData.Element("Solid").Value) == 1;
			result.ForeColor = Color.FromArgb(int.Parse(xmlData.Element("ForeColor").Value));
			result.BackColor = Color.FromArgb(Int32.Parse(xmlData.Element("BackColor").Value));
			result.hatchStyle = (HatchStyle)Int32.Parse(xmlData.Element("HatchStyle").Value);
			return result;
		}

		#region Serialization
		/// <summary>
		/// Reads the same four keys that GetObjectData adds.
		/// </summary>
		protected BrushStyle(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
			//Get the values from info and assign them to the appropriate properties
			_solid = info.GetBoolean("_solid");
			_ForeColor = Color.FromArgb(info.GetInt32("_ForeColor"));
			_BackColor = Color.FromArgb(info.GetInt32("_BackColor"));
			hatchStyle = (HatchStyle)info.GetInt32("hatchStyle");
		}
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
			info.AddValue("_solid", _solid);
			info.AddValue("_ForeColor", _ForeColor.ToArgb());
			info.AddValue("_BackColor", _BackColor.ToArgb());
			info.AddValue("hatchStyle", hatchStyle);
		}

		/// <summary>
		/// Solid styles are compared by solid flag and fore colour only. For example, two solid red
		/// styles with different back colours are equal.
		/// </summary>
		public override bool Equals(object obj) {
			if (!(obj is BrushStyle))
				return false;
			BrushStyle other = obj as BrushStyle;
			if (other.Solid != Solid)
				return false;
			// Color's == also compares known-colour identity, so Color.Red differs from
			// Color.FromArgb(Color.Red.ToArgb()) here.
			if (other.ForeColor != ForeColor)
				return false;
			if (!Solid && other.BackColor != BackColor)
				return false;
			if (!Solid && other.hatchStyle != hatchStyle)
				return false;
			return true;
		}
		#endregion
	}
}
