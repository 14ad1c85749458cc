/*
 * Holds display settings for a custom map: four sample colors, a sample transparency percentage,
 * and an outline color plus fill brush for each polygon type. The three Set methods rebuild those
 * per-type entries from one color, hatch style or brush. SetMainBrushStyle and SetMainBrush index
 * PresenceColors directly, so every selection polygon type must already have an entry, and
 * SetMainColor is the method here that creates missing ones. Pack/UnPack and ToXML/FromXML each
 * write and read the same data in a fixed order, so each pair must be changed together.
 */
using ModestRLib;
using ModestRLib.ColorUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml.Linq;

namespace TorleNo
{
    public class CustomMapMacroProperties
    {
        /// <summary>
        /// Keyed by polygon type; each value pairs an outline color with the brush used to fill
        /// that type's shapes.
        /// </summary>
        public Dictionary<PolygonType, PresenceColor> PresenceColors = new Dictionary<PolygonType, PresenceColor>();
        public Color ColorCorrectSample, ColorErrorSample, ColorManuallyCorrectSample, ColorManuallyIncorrectSample;
        /// <summary>
        /// A percentage, converted to an alpha value only through GetSampleAlphaTransparency.
        /// </summary>
        public int SamplesTransparency = 50;
        /// <summary>
        /// Written as the first int of the Pack output, ahead of all color data.
        /// </summary>
        private const int VersionNumber = 1;

        public class PresenceColor
        {
            public Color LineColor;
            /// <summary>
            /// Typed as Brush so an entry can hold a solid or a hatch brush.
            /// </summary>
            public Brush FillBrush;
            public PresenceColor(Color color)
            {
                LineColor = color;
                FillBrush = new SolidBrush(color);
            }

            public PresenceColor(Color line, Color fill)
            {
                LineColor = line;
                FillBrush = new SolidBrush(fill);
            }

            /// <summary>
            /// Keeps the caller's brush instance instead of creating one, so several entries can
            /// share one brush, as SetMainBrush does.
            /// </summary>
            public PresenceColor(Color line, Brush fill)
            {
                LineColor = line;
                FillBrush = fill;
            }
        }

        public CustomMapMacroProperties()
        {
        }

        public int GetSampleAlphaTransparency()
        {
            return ColorUtils.GetAlphaTransparencyFromPercent(SamplesTransparency);
        }

        /// <summary>
        /// Sets the SAMPLE colors
        /// </summary>
        public void SetMainColor(Color c)
        {
            ColorCorrectSample = c;
            ColorManuallyCorrectSample = c;
            // Besides the two correct-sample colors, every selection polygon type gets c as its
            // outline and a fill derived from c.
            foreach (PolygonType type in PolygonTypeUtils.GetSelectionPolyTypes())
            {
                BrushStyle bev;
                if (PresenceColors.ContainsKey(type))
                {
                    // Building a BrushStyle from the existing brush may throw; a backward-diagonal
                    // hatch is used then. The fore and back colors are overwritten next either
                    // way, so only the old hatch style survives. For example, a cross hatch with c
                    // = blue becomes a blue cross hatch over lightened blue at alpha 100 of 255.
                    try { bev = new BrushStyle(PresenceColors[type].FillBrush); }
                    catch { bev = new BrushStyle(HatchStyle.BackwardDiagonal, c, Color.FromArgb(100, System.Windows.Forms.ControlPaint.Light(c))); }
                    bev.ForeColor = c;
                    bev.BackColor = Color.FromArgb(100, System.Windows.Forms.ControlPaint.Light(c));
                    PresenceColors[type] = new PresenceColor( c, bev.getBrush());
                }
                else
                {
                    // Types without an entry start with a backward-diagonal hatch in the same
                    // colors.
                    bev = new BrushStyle(HatchStyle.BackwardDiagonal, c, Color.FromArgb(100, System.Windows.Forms.ControlPaint.Light(c)));
                    PresenceColors.Add(type, new PresenceColor(c,bev.getBrush()));
                }
            }
        }
        public void SetMainBrushStyle(HatchStyle hatchStyle)
        {
            foreach (PolygonType type in PolygonTypeUtils.GetSelectionPolyTypes())
            { 
                // Line types keep their current fill; only area types get the new hatch style.
                if (PolygonTypeUtils.PolygonTypeIsLineType(type)) { continue; }

                BrushStyle bev = new BrushStyle(PresenceColors[type].FillBrush);
                // Keeps the old foreground color and swaps in the new style; the background is
                // then recomputed from the foreground, so a custom background is not kept.
                bev = new BrushStyle(hatchStyle, bev.ForeColor, bev.BackColor);
                bev.BackColor = Color.FromArgb(100, System.Windows.Forms.ControlPaint.Light(bev.ForeColor));
                PresenceColors[type].FillBrush = bev.getBrush();
            }
        }
        public void SetMainBrush(Brush brush)
        {
            // Read once for its foreground color, which becomes the outline of every selection
            // type.
            BrushStyle bevOfOriginal = new BrushStyle(brush);
            foreach (PolygonType type in PolygonTypeUtils.GetSelectionPolyTypes())
            {
                PresenceColors[type].LineColor = bevOfOriginal.ForeColor;
                // Line types get a brush built from the foreground color alone, while area types
                // share the caller's brush instance.
                if (PolygonTypeUtils.PolygonTypeIsLineType(type)) { PresenceColors[type].FillBrush = new BrushStyle(bevOfOriginal.ForeColor).getBrush(); ; }
                else { PresenceColors[type].FillBrush = brush; }
            }
        }

        public byte[] Pack()
        {
            List<byte> data = new List<byte>();

            // Layout: version, four ARGB sample colors, transparency, entry count, then for each
            // entry its type code, outline ARGB and the brush's own packed bytes.
            PackHelper.AddIntToPack(data, VersionNumber);

            PackHelper.AddIntToPack(data, ColorCorrectSample.ToArgb());
            PackHelper.AddIntToPack(data, ColorErrorSample.ToArgb());
            PackHelper.AddIntToPack(data, ColorManuallyCorrectSample.ToArgb());
            PackHelper.AddIntToPack(data, ColorManuallyIncorrectSample.ToArgb());
            PackHelper.AddIntToPack(data, SamplesTransparency);

            PackHelper.AddIntToPack(data, PresenceColors.Count);
            foreach (PolygonType type in PresenceColors.Keys)
            {
                PackHelper.AddIntToPack(data, (int)type);
                PackHelper.AddIntToPack(data, PresenceColors[type].LineColor.ToArgb());
                PackHelper.AddByteVectorToPack(data, BrushStyle.Pack(PresenceColors[type].FillBrush));
            }

            return data.ToArray();
        }
        public static CustomMapMacroProperties UnPack(byte[] packdata)
        {
            // Each Read call advances pos, so reads must follow Pack's write order exactly.
            int pos = 0;
            int versionNumber = PackHelper.ReadInt(packdata, ref pos);
            CustomMapMacroProperties mmp = new CustomMapMacroProperties();

            mmp.ColorCorrectSample = Color.FromArgb(PackHelper.ReadInt(packdata, ref pos));
            mmp.ColorErrorSample = Color.FromArgb(PackHelper.ReadInt(packdata, ref pos));
            mmp.ColorManuallyCorrectSample = Color.FromArgb(PackHelper.ReadInt(packdata, ref pos));
            mmp.ColorManuallyIncorrectSample = Color.FromArgb(PackHelper.ReadInt(packdata, ref pos));
            mmp.SamplesTransparency = PackHelper.ReadInt(packdata, ref pos);

            int count = PackHelper.ReadInt(packdata, ref pos);
            for (int i = 0; i < count; i++)
            {
                PolygonType type = (PolygonType)PackHelper.ReadInt(packdata, ref pos);
                Color lineColor = Color.FromArgb(PackHelper.ReadInt(packdata, ref pos));
                BrushStyle fill = BrushStyle.UnPack(PackHelper.ReadByteVector(packdata, ref pos));
                // Add throws on a repeated type code; Pack writes each dictionary key once.
                mmp.PresenceColors.Add(type,new PresenceColor(lineColor, fill.getBrush()));
            }

            return mmp;
        }

        public XElement ToXML()
        {
            // No version value is written here, unlike Pack.
            XElement ret = new XElement("CustomMapMacroProperties");
 
            ret.Add(new XElement("ColorCorrectSample", ColorCorrectSample.ToArgb()));
            ret.Add(new XElement("ColorErrorSample", ColorErrorSample.ToArgb()));
            ret.Add(new XElement("ColorManuallyCorrectSample", ColorManuallyCorrectSample.ToArgb()));
            ret.Add(new XElement("ColorManuallyIncorrectSample", ColorManuallyIncorrectSample.ToArgb()));
            ret.Add(new XElement("SamplesTransparency", SamplesTransparency));

            XElement colorsXML = new XElement("CustomSelectionColors");
            foreach (PolygonType type in PresenceColors.Keys)
            {
                XElement typeXML = new XElement("PolygonType");
                typeXML.SetAttributeValue("Code", ((int)type));
                typeXML.SetAttributeValue("LineColor", PresenceColors[type].LineColor.ToArgb());
                typeXML.Add(BrushStyle.ToXML(PresenceColors[type].FillBrush));
                colorsXML.Add(typeXML);
            }
            ret.Add(colorsXML);
      
            return ret;
        }
        public static CustomMapMacroProperties FromXML(XElement xmlData)
        {
            // Accepts the element itself or a parent containing it; if neither matches, xmlData
            // becomes null and the next Element call throws.
            if (xmlData.Name != "CustomMapMacroProperties")
            {
                xmlData = xmlData.Element("CustomMapMacroProperties");
            }
            CustomMapMacroProperties mmp = new CustomMapMacroProperties();

            mmp.ColorCorrectSample = Color.FromArgb(int.Parse(xmlData.Element("ColorCorrectSample").Value));
            mmp.ColorErrorSample = Color.FromArgb(int.Parse(xmlData.Element("ColorErrorSample").Value));
            mmp.ColorManuallyCorrectSample = Color.FromArgb(int.Parse(xmlData.Element("ColorManuallyCorrectSample").Value));
            mmp.ColorManuallyIncorrectSample = Color.FromArgb(int.Parse(xmlData.Element("ColorManuallyIncorrectSample").Value));
            mmp.SamplesTransparency = int.Parse(xmlData.Element("SamplesTransparency").Value);

		    XElement colorsXML = xmlData.Element("CustomSelectionColors");
            // Every child of CustomSelectionColors is read as an entry, whatever its element name.
            foreach (XElement typeXML in colorsXML.Elements())
            {
                PolygonType type = (PolygonType)int.Parse(typeXML.Attribute("Code").Value);
                Color color = Color.FromArgb(int.Parse(typeXML.Attribute("LineColor").Value));
                // The fill comes from the entry's BrushStyle child element.
                mmp.PresenceColors.Add( type, new PresenceColor(color, BrushStyle.FromXML(typeXML.Element("BrushStyle")).getBrush()));
            }

            return mmp;
        }
    }
}
