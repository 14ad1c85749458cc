/*
 * Holds a polygon with an outer ring and optional holes as float points, and converts it to and
 * from other forms. Those forms are XML, WKT, a pipe-delimited string, CSV lines, a packed byte
 * layout, DotSpatial features, 3D JPolygon rings and ClipperLib integer polygons. Clean is the
 * shared normaliser: FromXML, FromString, ToExPolygon and ToJPolygon call it, so a degenerate
 * shape leaves them with an empty outer and null holes. The static grouping and distance methods
 * treat each List<ExPolygonF> as one shape. They flatten its outer and hole rings into SegmentF
 * lists, cache them per list reference and compare the shapes pairwise in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Drawing;
using System.Threading.Tasks;

using TorleNo;

using Xurxo;
using Point = System.Drawing.Point;
using DotSpatial.Data;
using DotSpatial.Topology;

using ClipperLib;

using System.Xml.Linq;

using System.Globalization;


namespace ModestRLib.Geometry
{
	[Serializable]
	public class ExPolygonF
	{
		/// <summary>
		/// Ring vertices in stored order; a closing duplicate of the first point is not required,
		/// since ToWellKnownText and ToCSV add one themselves. Clean replaces this with an empty
		/// list rather than null.
		/// </summary>
		public List<PointF> outer = new List<PointF>();
		/// <summary>
		/// Starts as an empty list, but Clean, FromString and UnPack can leave it null, so every
		/// reader here checks for null before iterating.
		/// </summary>
		public List<List<PointF>> holes = new List<List<PointF>>();


		////////////////////
		public ExPolygonF() { }

		public ExPolygonF(List<PointF> outerPoints)
		{
			// Copies the caller's points into the field's own list, so later changes to
			// outerPoints do not reach this polygon.
			this.outer.AddRange(outerPoints);
		}

		public ExPolygonF(List<Point> outerPoints)
		{
			// Integer points are widened to float one by one; holes stay empty.
			this.outer.AddRange(outerPoints.Select(p => new PointF(p.X, p.Y)));
		}



		//////////////////
		public static bool ListsEquals(List<ExPolygonF> list1, List<ExPolygonF> list2)
		{
			// Order-insensitive multiset comparison: each polygon in list1 must claim a distinct
			// Equals match in list2. For example, [A, A] against [A, B] fails because the second A
			// finds no match once the first has been removed.
			if (list1 == null && list2 == null) return true;
			if (list1 == null || list2 == null) return false;
			if (list1.Count() != list2.Count()) return false;
			List<ExPolygonF> remaining = new List<ExPolygonF>(list2);
			foreach (ExPolygonF p in list1)
			{
				// Removing each matched entry means duplicates must appear the same number of
				// times in both lists.
				int idx = remaining.FindIndex(op => p.Equals(op));
				if (idx < 0) return false;
				remaining.RemoveAt(idx);
			}
			return true;
		}




		//////////
		public override bool Equals(Object otherpol)
		{
			if (otherpol == null) return false;
			if (!(otherpol is ExPolygonF)) return false;

			ExPolygonF op = (ExPolygonF)otherpol;
			// Both sides fully null counts as equal; the next four checks reject the cases where
			// only one side has a null list.
			if (op.outer == null && this.outer == null && op.holes == null && this.holes == null) return true;
			if (op.outer == null && this.outer != null) return false;
			if (op.outer != null && this.outer == null) return false;
			if (op.holes != null && this.holes == null) return false;
			if (op.holes == null && this.holes != null) return false;
			if (op.outer.Count != this.outer.Count) return false;
			if (this.holes != null && op.holes != null)
			{
				if (op.holes.Count != this.holes.Count) return false;
			}
			// Comparison is positional and exact. The same ring started at a different vertex, or
			// with reversed orientation, is unequal, and PointF equality compares the float values
			// exactly.
			for (int i = 0; i < this.outer.Count; i++)
			{
				if (op.outer[i] != this.outer[i]) return false;
			}
			if (this.holes != null)
			{
				for (int c = 0; c < this.holes.Count; c++)
				{
					if (op.holes[c].Count() != this.holes[c].Count()) return false;
					for (int i = 0; i < this.holes[c].Count; i++)
					{
						if (op.holes[c][i] != this.holes[c][i]) return false;
					}
				}
			}
			return true;
		}

		public List<SegmentF> GetOuterSegments()
		{
			return SegmentF.GetSegments(this.outer);
		}
		/// <summary>
		/// Keeps one segment list per hole, unlike GetHolesSegments, which merges them all into one
		/// list.
		/// </summary>
		public List<List<SegmentF>> GetHolesSegmentsHole()
		{
			if (this.holes == null) return null;
			return this.holes.Select(h => SegmentF.GetSegments(h)).ToList();
		}

		public List<SegmentF> GetHolesSegments()
		{
			if (this.holes == null) return null;
			return this.holes.SelectMany(h => SegmentF.GetSegments(h)).ToList();
		}
		/// <summary>
		/// Builds the flat edge set that the distance and contiguity methods below compare; null
		/// holes add nothing.
		/// </summary>
		public List<SegmentF> GetOuterAndHoleSegments()
		{
			List<SegmentF> sr = this.GetOuterSegments();
			List<SegmentF> srh = this.GetHolesSegments();
			if (srh != null) sr.AddRange(srh);
			return sr;
		}



		/// <summary>
		/// shapefile format
		/// </summary>
		/// <returns></returns>
		public DotSpatial.Data.IFeature ToShapeFeature()
		{
			// An empty outer yields no feature at all instead of an empty geometry.
			if (this.outer == null || this.outer.Count == 0) return null;

			DotSpatial.Topology.Polygon topopol = null;
			DotSpatial.Topology.ILinearRing outerillring =
				new DotSpatial.Topology.LinearRing(this.outer.Select(p => new DotSpatial.Topology.Coordinate(p.X, p.Y)));

			List<ILinearRing> holeslinrings = null;
			if (this.holes != null && this.holes.Count > 0)
			{
				holeslinrings = new List<ILinearRing>();
				// Null or empty holes are skipped, so the ring array can be shorter than holes.
				foreach (List<PointF> hole in this.holes.Where(h => h != null && h.Count > 0))
				{
					holeslinrings.Add(
						new DotSpatial.Topology.LinearRing(hole.Select(p => new DotSpatial.Topology.Coordinate(p.X, p.Y)))
						);
				}
			}

			// The hole-less Polygon constructor is used when filtering left no usable holes.
			if (holeslinrings != null && holeslinrings.Count > 0)
				topopol = new Polygon(outerillring, holeslinrings.ToArray());
			else
				topopol = new Polygon(outerillring);

			IFeature ifeature = new Feature(topopol);
			return ifeature;
		}


		public XElement ToXML()
		{
			// Invariant culture forces '.' as decimal separator, so the XML reads back the same in
			// FromXML regardless of machine locale.
			NumberFormatInfo numberFormatInfo = CultureInfo.InvariantCulture.NumberFormat;

			XElement xmlexpoly = new XElement("ExPolygonF");
			// An empty outer or hole list omits its element entirely; FromXML accepts the missing
			// elements.
			if (this.outer != null && this.outer.Count > 0)
			{
				XElement xmlouter = new XElement("Outer");
				foreach (PointF p in this.outer)
				{
					PointD pd = new PointD(p.X, p.Y);
					XElement xmlp = new XElement("Point", new XAttribute("X", pd.x.ToString(numberFormatInfo)), new XAttribute("Y", pd.y.ToString(numberFormatInfo)));
					xmlouter.Add(xmlp);
				}
				xmlexpoly.Add(xmlouter);
			}
			if (this.holes != null && this.holes.Count > 0)
			{
				XElement xmlholes = new XElement("Holes");
				foreach (List<PointF> hole in this.holes)
				{
					XElement xmlhole = new XElement("Hole");
					foreach (PointF p in hole)
					{
						PointD pd = new PointD(p.X, p.Y);
						XElement xmlp = new XElement("Point", new XAttribute("X", pd.x.ToString(numberFormatInfo)), new XAttribute("Y", pd.y.ToString(numberFormatInfo)));
						xmlhole.Add(xmlp);
					}
					xmlholes.Add(xmlhole);
				}
				xmlexpoly.Add(xmlholes);
			}
			return xmlexpoly;
		}



		/// <summary>
		/// Reads the layout ToXML writes. A missing X or Y attribute makes Attribute(...) null and
		/// throws, and a malformed number throws from float.Parse.
		/// </summary>
		public static ExPolygonF FromXML(XElement xmldata)
		{
			NumberFormatInfo numberFormatInfo = CultureInfo.InvariantCulture.NumberFormat;
			ExPolygonF poly = new ExPolygonF();
			poly.outer = new List<PointF>();
			if (xmldata.Element("Outer") != null)
			{
				foreach (XElement p in xmldata.Element("Outer").Elements("Point"))
				{
					PointF pf = new PointF();
					pf.X = float.Parse(p.Attribute("X").Value, numberFormatInfo);
					pf.Y = float.Parse(p.Attribute("Y").Value, numberFormatInfo);
					poly.outer.Add(pf);
				}
			}
			if (xmldata.Element("Holes") != null)
			{
				// Holes is set only when a Holes element exists, so a polygon without one keeps
				// holes null.
				poly.holes = new List<List<PointF>>();
				foreach (XElement hole in xmldata.Element("Holes").Elements("Hole"))
				{
					List<PointF> plist = new List<PointF>();
					foreach (XElement p in hole.Elements("Point"))
					{
						PointF pf = new PointF();
						pf.X = float.Parse(p.Attribute("X").Value, numberFormatInfo);
						pf.Y = float.Parse(p.Attribute("Y").Value, numberFormatInfo);
						plist.Add(pf);
					}
					poly.holes.Add(plist);
				}
			}
			// Cleaning here means a round trip of a degenerate polygon, such as one with under
			// three distinct points, comes back empty.
			poly.Clean();
			return poly;
		}



		public string ToWellKnownText()
		{
			// An empty outer returns an empty string rather than "POLYGON EMPTY".
			if (this.outer == null || this.outer.Count == 0) return "";

			NumberFormatInfo numberFormatInfo = CultureInfo.InvariantCulture.NumberFormat;
			StringBuilder sbr = new StringBuilder();
			sbr.Append("POLYGON(");
			// the outer ring, then each hole: Polygon((0 0,1 1,1 0, 0 0),(...))
			foreach (List<PointF> ring in new[] { this.outer }.Concat((this.holes ?? new List<List<PointF>>()).Where(h => h != null && h.Count > 0)))
			{
				sbr.Append("(");
				foreach (PointF p in ring)
				{
					sbr.Append(p.X.ToString(numberFormatInfo) + " " + p.Y.ToString(numberFormatInfo) + ",");
				}
				// WKT rings must be closed; the first point is appended only when the ring does
				// not already end with it.
				if (ring[0] != ring[ring.Count - 1])
				{
					sbr.Append(ring[0].X.ToString(numberFormatInfo) + " " + ring[0].Y.ToString(numberFormatInfo) + ",");
				}
				// Drops the comma after the last coordinate of this ring.
				sbr.Remove(sbr.Length - 1, 1);
				sbr.Append("),");
			}
			// Drops the comma after the last ring before closing the POLYGON text.
			sbr.Remove(sbr.Length - 1, 1);
			sbr.Append(")");

			return sbr.ToString();
		}

		/// <summary>
		/// Format is outer|x;y|x;y then |hole|x;y|... for each hole, for example
		/// outer|0;0|1;0|1;1|hole|0.2;0.2|0.5;0.2|0.5;0.5. FromString parses exactly this shape.
		/// </summary>
		public override string ToString()
		{
			NumberFormatInfo numberFormatInfo = CultureInfo.InvariantCulture.NumberFormat;
			StringBuilder sbr = new StringBuilder();
			sbr.Append("outer|");
			foreach (PointF p in this.outer)
			{
				PointD pd = new PointD(p.X, p.Y);
				sbr.Append(pd.x.ToString(numberFormatInfo) + ";" + pd.y.ToString(numberFormatInfo) + "|");
			}
			// Removes the trailing '|' after the last outer point. If outer is empty this removes
			// the '|' of "outer|", leaving just "outer".
			sbr.Remove(sbr.Length - 1, 1);
			foreach (List<PointF> hole in this.holes ?? new List<List<PointF>>())
			{
				sbr.Append("|hole|");
				foreach (PointF p in hole)
				{
					PointD pd = new PointD(p.X, p.Y);
					sbr.Append(pd.x.ToString(numberFormatInfo) + ";" + pd.y.ToString(numberFormatInfo) + "|");
				}
				sbr.Remove(sbr.Length - 1, 1);
			}
			return sbr.ToString();
		}

		/// <summary>
		/// Tokens are split on '|'. After "outer", every token up to the next "hole" is an x;y
		/// pair, and each "hole" token starts a new ring. Top-level tokens other than these two are
		/// skipped.
		/// </summary>
		public static ExPolygonF FromString(string line)
		{
			NumberFormatInfo numberFormatInfo = CultureInfo.InvariantCulture.NumberFormat;
			ExPolygonF r = new ExPolygonF();
			string[] pointsAndHoles = line.Split(new char[] { '|' });
			int i = 0;
			r.outer = new List<PointF>();
			while (i < pointsAndHoles.Length)
			{
				if (pointsAndHoles[i] == "outer")
				{
					i++;
					// A token without ';' leaves xyparts with one entry, so xyparts[1] throws; an
					// empty token throws inside float.Parse.
					while (i < pointsAndHoles.Length && pointsAndHoles[i] != "hole")
					{
						string[] xyparts = pointsAndHoles[i].Split(new char[] { ';' });
						PointF p = new PointF();
						p.X = float.Parse(xyparts[0], numberFormatInfo);
						p.Y = float.Parse(xyparts[1], numberFormatInfo);
						r.outer.Add(p);
						i++;
					}
				}
				else if (pointsAndHoles[i] == "hole")
				{
					i++;
					List<PointF> ph = new List<PointF>();
					while (i < pointsAndHoles.Length && pointsAndHoles[i] != "hole")
					{
						string[] xyparts = pointsAndHoles[i].Split(new char[] { ';' });
						PointF p = new PointF();
						p.X = float.Parse(xyparts[0], numberFormatInfo);
						p.Y = float.Parse(xyparts[1], numberFormatInfo);
						ph.Add(p);
						i++;
					}
					// Holes is created lazily, so a string with no hole section leaves holes null
					// before Clean runs.
					if (r.holes == null) r.holes = new List<List<PointF>>();
					r.holes.Add(ph);
				}
				else i++;
			}
			r.Clean();
			return r;
		}










		/////////////
		public static ExPolygonF ExPolygonToExPolygonF(ExPolygon Pg, long IFactor2)
		{
			ExPolygonF Result = new ExPolygonF();
			float dfactor = IFactor2;
			foreach (IntPoint pclipper in Pg.outer)
			{
				PointF pm = new PointF((pclipper.X / dfactor), (pclipper.Y / dfactor));
				Result.outer.Add(pm);
			}
			if (Pg.holes != null && Pg.holes.Count > 0)
			{
				foreach (List<IntPoint> holeclipper in Pg.holes)
				{
					List<PointF> hole = new List<PointF>();
					foreach (IntPoint pclipper in holeclipper)
					{
						PointF pm = new PointF((pclipper.X / dfactor), (pclipper.Y / dfactor));
						hole.Add(pm);
					}
					// Result.holes is the empty list from the field initialiser, so it can be
					// appended to directly.
					Result.holes.Add(hole);
				}
			}
			return Result;
		}


		/// <summary>
		/// Calls Clean first, which changes this instance. Coordinates are multiplied by IFactor2
		/// and truncated toward zero by the long cast: 0.0125 × 1000 is about 12.5 and becomes 12.
		/// </summary>
		public ExPolygon ToExPolygon(long IFactor2)
		{
			this.Clean();

			ExPolygon Result = new ExPolygon();
			Result.outer = new List<IntPoint>();
			float dfactor = IFactor2;
			foreach (PointF p in this.outer)
			{
				IntPoint pclipper = new IntPoint((long)(p.X * IFactor2), (long)(p.Y * IFactor2));
				Result.outer.Add(pclipper);
			}
			if (this.holes != null)
			{
				Result.holes = new List<List<IntPoint>>();
				foreach (List<PointF> hole in this.holes)
				{
					List<IntPoint> holeclipper = new List<IntPoint>();
					foreach (PointF PointF in hole)
					{
						IntPoint pclipper = new IntPoint((long)(PointF.X * IFactor2), (long)(PointF.Y * IFactor2));
						holeclipper.Add(pclipper);
					}
					// Clipper.Area is signed by winding direction. A positive product means the
					// hole winds like the outer, so everything after the first point is reversed,
					// flipping the hole's orientation while keeping its start vertex.
					if (Clipper.Area(holeclipper) * Clipper.Area(Result.outer) > 0) holeclipper.Reverse(1, holeclipper.Count - 1);
					Result.holes.Add(holeclipper);
				}
			}
			return Result;
		}

		/// <summary>
		/// se clonan las listas y se desconectan de la anterior
		/// </summary>
		/// <returns></returns>
		public ExPolygonF DeepCopy()
		{
			ExPolygonF Result = new ExPolygonF();
			Result.outer = new List<PointF>();
			foreach (PointF p in this.outer)
			{
				Result.outer.Add(new PointF(p.X, p.Y));
			}
			if (this.holes != null)
			{
				Result.holes = new List<List<PointF>>();
				foreach (List<PointF> hole in this.holes)
				{
					List<PointF> holeclipper = new List<PointF>();
					foreach (PointF p in hole)
					{
						holeclipper.Add(new PointF(p.X, p.Y));
					}
					Result.holes.Add(holeclipper);
				}
			}
			return Result;
		}

		/// <summary>
		/// Null input returns null rather than an empty list. Each coordinate is divided by the
		/// factor, as in ExPolygonToExPolygonF.
		/// </summary>
		public static List<PointF> IntPointListToPointFList(List<IntPoint> Intpointlist, long IFactor2)
		{
			if (Intpointlist == null) return null;

			List<PointF> expol = new List<PointF>();
			float dfactor = IFactor2;
			foreach (IntPoint point in Intpointlist)
			{
				PointF p = new PointF(point.X / dfactor, point.Y / dfactor);
				expol.Add(p);
			}
			return expol;
		}


		/// <summary>
		/// Each ToExPolygon call runs Clean on its source, so converting a list also modifies the
		/// polygons passed in.
		/// </summary>
		public static List<ExPolygon> ExPolygonFListToExpolygonList(IEnumerable<ExPolygonF> expolFlist, long IFactor2)
		{
			List<ExPolygon> expolList = new List<ExPolygon>();
			foreach (ExPolygonF expolF in expolFlist)
			{
				expolList.Add(expolF.ToExPolygon(IFactor2));
			}
			return expolList;
		}


		public static List<ExPolygonF> ExPolygonListToExPolygonFList(IEnumerable<ExPolygon> expollist, long IFactor2)
		{
			List<ExPolygonF> Result = new List<ExPolygonF>();
			foreach (ExPolygon pg in expollist)
			{
				Result.Add(ExPolygonF.ExPolygonToExPolygonF(pg, IFactor2));
			}
			return Result;
		}


		/// <summary>
		/// intersection layer: the z cordinate
		/// </summary>
		/// <param name="IntersectionLayerZ"></param>
		/// <returns></returns>
		public JPolygon ToJPolygon(float IntersectionLayerZ)
		{
			this.Clean();

			JPoint[] outerpoints = new JPoint[this.outer.Count];
			int i = 0;
			foreach (PointF p in this.outer)
			{
				JPoint jp = new JPoint(p.X, p.Y, IntersectionLayerZ);
				outerpoints[i] = jp;
				i++;
			}

			JPolygon r;
			if (this.holes != null && this.holes.Count > 0)
			{
				JPolygon[] holes = new JPolygon[this.holes.Count];
				int ih = 0;
				foreach (List<PointF> hole in this.holes)
				{
					JPoint[] holepoints = new JPoint[hole.Count];
					i = 0;
					foreach (PointF p in hole)
					{
						JPoint jp = new JPoint(p.X, p.Y, IntersectionLayerZ);
						holepoints[i] = jp;
						i++;
					}

					holes[ih] = new JPolygon(holepoints);
					ih++;
				}

				r = new JPolygon(outerpoints, holes);
			}
			else
			{
				r = new JPolygon(outerpoints);
			}
			return r;
		}




		/// <summary>
		/// Emits one "x&lt;sep&gt;y" line per vertex, formatted with decimalSeparator. With
		/// includeHoles, a third field marks outer points with 1 and hole points with 0, and a
		/// blank line comes before and after each hole. For example, with "," and ";" the point
		/// (1.5, 2.25) becomes 1,5;2,25;1.
		/// </summary>
		public List<string> ToCSV(bool includeHoles, bool closepolygon, string decimalSeparator, string CSVFieldSeparator)
		{
			// Only an empty string falls back to ';'; a null separator is kept as is.
			if (CSVFieldSeparator == "") CSVFieldSeparator = ";";
			NumberFormatInfo numberfomratinfo = new System.Globalization.NumberFormatInfo();
			numberfomratinfo.NumberDecimalSeparator = decimalSeparator;
			List<string> contenido = new List<string>();
			foreach (PointF p in this.outer)
			{
				PointD pd = new PointD(p.X, p.Y);
				string line = pd.x.ToString(numberfomratinfo) + CSVFieldSeparator + pd.y.ToString(numberfomratinfo);
				if (includeHoles) line += CSVFieldSeparator + "1";
				contenido.Add(line);
			}
			// closepolygon repeats the first vertex so the ring ends where it began; empty rings
			// get no closing line.
			if (closepolygon && this.outer.Count > 0)
			{
				string line = ((double)this.outer[0].X).ToString(numberfomratinfo) + CSVFieldSeparator + ((double)this.outer[0].Y).ToString(numberfomratinfo);
				if (includeHoles) line += CSVFieldSeparator + "1";
				contenido.Add(line);
			}
			if (includeHoles && this.holes != null && this.holes.Count > 0)
			{
				contenido.Add("");
				foreach (List<PointF> hole in this.holes)
				{
					foreach (PointF p in hole)
					{
						PointD pd = new PointD(p.X, p.Y);
						contenido.Add(pd.x.ToString(numberfomratinfo) + CSVFieldSeparator + pd.y.ToString(numberfomratinfo) + CSVFieldSeparator + "0");
					}
					if (closepolygon && hole.Count > 0)
					{
						contenido.Add(((double)hole[0].X).ToString(numberfomratinfo) + CSVFieldSeparator + ((double)hole[0].Y).ToString(numberfomratinfo) + CSVFieldSeparator + "0");
					}
					contenido.Add("");
				}
			}
			return contenido;
		}

		/// <summary>
		/// Each line is split on whitespace. The first word is taken as X (stored as longitude) and
		/// the second as Y (latitude). Quotes are stripped, and lines with fewer than two words are
		/// skipped. Numbers are parsed with the current UI culture, so the expected decimal
		/// separator depends on the machine. Unlike FromString and FromXML, no Clean is run.
		/// </summary>
		public static ExPolygonF FromStringList(List<string> data)
		{
			ExPolygonF r = new ExPolygonF();
			float IFactor = MapProperties.DefaultIFactorGradesToInt;
			NumberFormatInfo  NFormat;
			char[] charsplit = new char[] { '\n', '\r', '\t', ' ' };
			NFormat = System.Globalization.CultureInfo.CurrentUICulture.NumberFormat;
			int coordX = 0;
			int coordY = 1;
			foreach (string line in data)
			{
				string[] words = line.Split(charsplit, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length < 2) continue;
				float lat = float.Parse(words[coordY].Replace("\"", ""), NFormat);
				float lon = float.Parse(words[coordX].Replace("\"", ""), NFormat);
				r.outer.Add(new PointF(lon, lat));
			}
			return r;
		}



		/// <summary>
		/// packlist format:
		/// stored in bytes:
		/// - Numpoly int (4bytes)
		/// Repeat for each polygon:
		/// - Resulting packed polygon length int (4bytes)
		/// - serialized polygon (ExPolyF)
		/// </summary>
		/// <param name="polyList"></param>
		/// <returns></returns>
		public static byte[] PackList(List<ExPolygonF> polyList)
		{
			List<byte> ret = new List<byte>();
			// Counts only non-null polygons, so the header matches the number of records the loop
			// actually writes.
			ret.AddRange(BitConverter.GetBytes(polyList.Count(p => p != null)));
			foreach (ExPolygonF p in polyList)
			{
				if (p != null)
				{
					byte[] packdata = ExPolygonF.Pack(p);
					ret.AddRange(BitConverter.GetBytes(packdata.Length));
					ret.AddRange(packdata);
				}
			}
			return ret.ToArray();
		}

		/// <summary>
		/// On return, index points just past the last record, so a caller can keep reading data
		/// stored after the list from the same buffer.
		/// </summary>
		public static List<ExPolygonF> UnPackList(byte[] datos, ref int index)
		{
			List<ExPolygonF> list = new List<ExPolygonF>();
			int numpol = BitConverter.ToInt32(datos, index); index = index + 4;
			for (int k = 0; k < numpol; k++)
			{
				int packlength = BitConverter.ToInt32(datos, index); index = index + 4;
				ExPolygonF poly = UnPack(datos, index);
				// Advances by the stored length rather than by what UnPack consumed, so the
				// record's length prefix decides where the next one starts.
				index = index + packlength;
				list.Add(poly);
			}
			return list;
		}

		public static List<ExPolygonF> UnPackList(byte[] datos)
		{
			int temp = 0;
			return UnPackList(datos, ref temp);
		}

		/// <summary>
		/// Layout: int vertex count, then X and Y as 4-byte floats per vertex, then int hole count,
		/// then count and X/Y pairs per hole. A triangle without holes takes 4 + 3×8 + 4 = 32
		/// bytes. Null holes are written as a count of zero.
		/// </summary>
		public static byte[] Pack(ExPolygonF poly)
		{
			List<byte> res = new List<byte>();
			res.AddRange(BitConverter.GetBytes(poly.outer.Count()));
			for (int i = 0; i < poly.outer.Count(); i++)
			{
				res.AddRange(BitConverter.GetBytes(poly.outer[i].X));
				res.AddRange(BitConverter.GetBytes(poly.outer[i].Y));
			}
			if (poly.holes == null)
				res.AddRange(BitConverter.GetBytes(0));
			else
			{
				res.AddRange(BitConverter.GetBytes(poly.holes.Count()));
				for (int k = 0; k < poly.holes.Count(); k++)
				{
					res.AddRange(BitConverter.GetBytes(poly.holes[k].Count()));
					for (int i = 0; i < poly.holes[k].Count(); i++)
					{
						res.AddRange(BitConverter.GetBytes(poly.holes[k][i].X));
						res.AddRange(BitConverter.GetBytes(poly.holes[k][i].Y));
					}
				}
			}
			return res.ToArray();
		}

		public static ExPolygonF UnPack(byte[] datos)
		{
			return UnPack(datos, 0);
		}
		public static ExPolygonF UnPack(byte[] datos, int startindex)
		{
			ExPolygonF r = new ExPolygonF();
			int index = startindex;
			int numvertexout = BitConverter.ToInt32(datos, index); index = index + 4;
			// With zero vertices, outer keeps the empty list from the field initialiser.
			if (numvertexout > 0) r.outer = new List<PointF>();
			for (int k = 0; k < numvertexout; k++)
			{
				float x = BitConverter.ToSingle(datos, index); index = index + 4;
				float y = BitConverter.ToSingle(datos, index); index = index + 4;
				r.outer.Add(new PointF(x, y));
			}
			int numholes = BitConverter.ToInt32(datos, index); index = index + 4;
			// A zero hole count leaves holes as the initialiser's empty list, not null; the new
			// list is created only when there are holes to add.
			if (numholes > 0) r.holes = new List<List<PointF>>();
			for (int k = 0; k < numholes; k++)
			{
				int numvertex = BitConverter.ToInt32(datos, index);
				index = index + 4;
				List<PointF> hole = new List<PointF>();
				r.holes.Add(hole);
				for (int i = 0; i < numvertex; i++)
				{
					float x = BitConverter.ToSingle(datos, index); index = index + 4;
					float y = BitConverter.ToSingle(datos, index); index = index + 4;
					hole.Add(new PointF(x, y));
				}
			}

			return r;
		}




		/// <summary>
		/// se limpia el expolygonF borrando puntos repetidos, líneas, etc...
		/// Se borra el contenido si pasa alguna de estas cosas
		/// - el outer NO tiene 3 puntos o mas
		/// - el holes es igual al outer
		/// </summary>
		public void Clean()
		{
			// A null outer is replaced by an empty list so later callers can iterate without null
			// checks.
			if (this.outer == null)
			{
				this.outer = new List<PointF>();
				holes = null;
				return;
			}
			//si no se cumple la cuenta
			if (this.outer.Count < 3 || this.outer.Distinct().Count() < 3)
			{
				this.outer = new List<PointF>();
				holes = null;
				return;
			}

			if (this.holes != null)
			{
				// Holes with fewer than three points are removed; holes are not checked for
				// distinct points.
				this.holes.RemoveAll(h => h.Count < 3);

				foreach (List<PointF> hole in this.holes)
				{
					// A hole with the same point count that contains every outer point is taken as
					// covering the whole outer, and the polygon is emptied.
					if (hole.Count() == this.outer.Count())
						if (this.outer.TrueForAll(p => hole.Contains(p)))
						{
							this.outer = new List<PointF>();
							holes = null;
							return;
						}
				}
			}

		}


		/// <summary>
		/// Replaces outer and every hole with the result of SimplifyPointList, so lists of four or
		/// more points become new lists.
		/// </summary>
		public void Simplify()
		{
			outer = ExPolygonF.SimplifyPointList(outer);
			if (this.holes != null)
			{
				List<List<PointF>> tmp = new List<List<PointF>>();
				foreach (List<PointF> hole in this.holes)
				{
					tmp.Add(ExPolygonF.SimplifyPointList(hole));
				}
				holes = tmp;
			}
		}

		/// <summary>
		/// Collapses runs of consecutive points that share the current reference point's X, or its
		/// Y, into the run's last point. For example, (0,0),(1,0),(2,0),(2,1) becomes
		/// (0,0),(2,0),(2,1). Lists shorter than four points are returned unchanged, and only
		/// horizontal or vertical runs are merged.
		/// </summary>
		public static  List<PointF> SimplifyPointList(List<PointF> pointList)
		{
			if (pointList == null || pointList.Count < 4)
			{
				return pointList;
			}
			List<PointF> res = new List<PointF>();
			PointF ref0 = pointList[0];
			res.Add(ref0);
			int k = 1;
			while (k < pointList.Count)
			{
				int start = k;
				// The run continues while point k lies on the same vertical (or horizontal) line
				// as both ref0 and the run's first point, so the run keeps one direction.
				while (k < pointList.Count && ((ref0.X == pointList[k].X && ref0.X == pointList[start].X) || (ref0.Y == pointList[k].Y && ref0.Y == pointList[start].Y)))
				{
					k++;
				}
				// When point k matches neither axis, the run is empty; stepping k forward keeps
				// that point as a vertex of its own and avoids an endless loop.
				if (k == start) k++;
				res.Add(pointList[k - 1]);
				ref0 = pointList[k - 1];
			}
			return res;
		}



		/// <summary>
		/// Cleans each polygon in parallel and in place, so the caller's objects are modified. It
		/// then returns a new list without nulls or polygons that Clean emptied. An empty input
		/// list is returned as the same instance.
		/// </summary>
		public static List<ExPolygonF> CleanPolygonList(List<ExPolygonF> expolyList)
		{
			if (expolyList == null) return null;
			if (expolyList.Count == 0) return expolyList;

			ExPolygonF[] resultR = expolyList.ToArray();
			Parallel.For(0, expolyList.Count(), i =>
	        {
				if (resultR[i] != null) resultR[i].Clean();
	        });
			List<ExPolygonF> resultL = resultR.ToList();
			resultL.RemoveAll(p => p == null || p.outer == null || p.outer.Count < 3);
			return resultL;
		}

		/// <summary>
		/// agrupa por poligonos que contienen su caja o poligonos que intersectan
		/// </summary>
		/// <param name="polys"></param>
		/// <returns></returns>
		public static List<HashSet<List<ExPolygonF>>> GroupByContiguousShapes(List<List<ExPolygonF>> polys, ref TaskUtils.ExternCancelation cancellationToken, double minimaldistanceThreshoold = 0.0)
		{
			List<HashSet<List<ExPolygonF>>> result = new List<HashSet<List<ExPolygonF>>>();
			if (polys == null || !polys.Any()) return null;

			if (polys.Count() == 1)
			{
				result.Add(new HashSet<List<ExPolygonF>>(polys));
				return result;
			}

			TaskUtils.ExternCancelation lcancellationToken = cancellationToken;

			// Segment lists are keyed by list reference and built at most once per shape, even
			// though several threads may ask for the same shape; the lock makes check-and-add
			// atomic.
			Dictionary<List<ExPolygonF>, List<SegmentF>> dictSegments = new Dictionary<List<ExPolygonF>, List<SegmentF>>();

			Parallel.ForEach(polys, (polyA, loopState) =>
			{
				if (lcancellationToken.Cancel)
				{
					loopState.Stop();
					return;
				}


				List<SegmentF> segments_polyA = null;
				lock (dictSegments)
				{
					if (!dictSegments.ContainsKey(polyA))
					{
						dictSegments.Add(polyA, polyA.SelectMany(p => p.GetOuterAndHoleSegments()).ToList());
					}
					segments_polyA = dictSegments[polyA];
				}
				CoordsRectangle rectA = CoordsRectangle.From(polyA, CoordsRectangleRound.None);
				ExPolygonF recta = rectA.ToExPolygonF();
				foreach (List<ExPolygonF> polyB in polys)
				{
					if (lcancellationToken.Cancel)
					{
						break;
					}

					//excluirse a si mismo
					if (polys.IndexOf(polyA) >= polys.IndexOf(polyB)) continue;

					CoordsRectangle rectB = CoordsRectangle.From(polyB, CoordsRectangleRound.None);
					ExPolygonF rectb = rectB.ToExPolygonF();
					//probar caja de A dentro de B si no probar caja de B dentro de A si no probar si se tocan las cajas
					if (!recta.IntersectOrContiguousTo(rectb, ref lcancellationToken, minimaldistanceThreshoold) && !rectA.ContainsOrColinear(rectB) && !rectB.ContainsOrColinear(rectA)) continue;

					List<SegmentF> segments_polyB = null;
					lock (dictSegments)
					{
						if (!dictSegments.ContainsKey(polyB))
						{
							dictSegments.Add(polyB, polyB.SelectMany(p => p.GetOuterAndHoleSegments()).ToList());
						}
						segments_polyB = dictSegments[polyB];
					}

					if (SegmentF.CheckSegmentCollectionsIntersectOrContiguous(segments_polyA, segments_polyB, ref lcancellationToken, minimaldistanceThreshoold))
					{
						lock (result)
						{
							HashSet<List<ExPolygonF>> temp = new HashSet<List<ExPolygonF>>();
							temp.Add(polyA);
							temp.Add(polyB);
							result.Add(temp);
						}
					}
				}

				lock (result)
				{
					// A shape with no match yet gets a singleton group. A later thread can still
					// pair it, leaving it in two groups until the merge loop below joins them.
					if (!result.Exists(grupo => grupo.Contains(polyA)))
					{
						HashSet<List<ExPolygonF>> temp = new HashSet<List<ExPolygonF>>();
						temp.Add(polyA);
						result.Add(temp);
					}
				}
			});

			if (lcancellationToken.Cancel) return null;

			//ordenar conjuntos. 
			//si hay un elemento que contiene otro del conjunto que intersecta, se meten en el mismo conjunto y se borra el conjunto que contenia al elemento


			bool ordenado = true;
			// Each pass folds every group into the first earlier result group that shares a
			// member, and passes repeat until one makes no merge. For example, {A,B},{B,C},{D}
			// becomes {A,B,C},{D} in the first pass, and the second pass confirms it.
			do
			{
				ordenado = true;
				List<HashSet<List<ExPolygonF>>> resultOrdenado = new List<HashSet<List<ExPolygonF>>>();
				foreach (HashSet<List<ExPolygonF>> grupo in result)
				{
					HashSet<List<ExPolygonF>> grOrdenado = resultOrdenado.FirstOrDefault(g => grupo.Count(v => g.Contains(v)) > 0);
					if (grOrdenado != null)
					{
						grOrdenado.UnionWith(grupo);
						ordenado = false;
					}
					else
					{
						resultOrdenado.Add(grupo);
					}
				}
				result = resultOrdenado;
			} while (!ordenado);

			return result;
		}



		/// <summary>
		/// devuelve la menor distancia mínima entre los poligonos de una colección de poligonos
		/// NOTA: solo calcula distancias entre poligonos DIFERENTES
		/// </summary>
		/// <param name="polys"></param>
		/// <returns></returns>
		public static double MinimalDistanceBetweenShapes(List<List<ExPolygonF>> polys)
		{
			// Returns 0 for null or empty input. A single shape has no pairs, so it returns
			// double.MaxValue.
			if (polys == null || !polys.Any()) return 0.0;

			double totalMin = double.MaxValue;
			TaskUtils.ExternCancelation cancellationToken = new TaskUtils.ExternCancelation();


			Dictionary<List<ExPolygonF>, List<SegmentF>> dictSegments = new Dictionary<List<ExPolygonF>, List<SegmentF>>();
			// Each worker keeps a thread-local minimum, and the final delegate folds it into
			// totalMin under a lock. A zero distance sets the shared token and stops the loop,
			// because no smaller value is possible.
			Parallel.ForEach(polys, () => double.MaxValue, (polyA, loopState, submin) =>
			{
				List<SegmentF> segments_polyA = null;
				lock (dictSegments)
				{
					if (!dictSegments.ContainsKey(polyA))
					{
						dictSegments.Add(polyA, polyA.SelectMany(p => p.GetOuterAndHoleSegments()).ToList());
					}
					segments_polyA = dictSegments[polyA];
				}
				foreach (List<ExPolygonF> polyB in polys)
				{
					//excluirse a si mismo
					if (polys.IndexOf(polyA) >= polys.IndexOf(polyB)) continue;

					List<SegmentF> segments_polyB = null;
					lock (dictSegments)
					{
						if (!dictSegments.ContainsKey(polyB))
						{
							dictSegments.Add(polyB, polyB.SelectMany(p => p.GetOuterAndHoleSegments()).ToList());
						}
						segments_polyB = dictSegments[polyB];
					}

					double temp = SegmentF.MinimalDistanceBetweenSegmentCollections(segments_polyA, segments_polyB, ref cancellationToken);
					if (submin > temp) submin = temp;
					// A zero minimum cannot be improved, so the remaining comparisons for this
					// shape are skipped.
					if (submin == 0.0) break;
				}
				if (submin == 0.0)
				{
					lock (polys)
					{
						totalMin = 0.0;
					}
					cancellationToken.Cancel = true;
					loopState.Stop();
				}

				return submin;
			}, submin =>
			{
				lock (polys)
				{
					if (submin < totalMin) totalMin = submin;
				}
			});

			return totalMin;
		}


		/// <summary>
		/// obtiene la distancia mínima entre dos grupos de poligonos
		/// NOTA: solo calcula distancias entre poligonos DIFERENTES
		/// </summary>
		/// <param name="polysA"></param>
		/// <param name="polysB"></param>
		/// <returns></returns>
		public static double MinimalDistanceBetweenShapes(List<ExPolygonF> polysA, List<ExPolygonF> polysB, ref TaskUtils.ExternCancelation cancellationToken)
		{

			List<SegmentF> segments_polyA = polysA.SelectMany(p => p.GetOuterAndHoleSegments()).ToList();
			List<SegmentF> segments_polyB = polysB.SelectMany(p => p.GetOuterAndHoleSegments()).ToList();

			double temp = SegmentF.MinimalDistanceBetweenSegmentCollections(segments_polyA, segments_polyB, ref cancellationToken);
			return temp;
		}


		/// <summary>
		/// Both polygons are reduced to their outer and hole edges before SegmentF computes the
		/// closest approach between the two sets.
		/// </summary>
		public double MinimalDistanceTo(ExPolygonF otherPoly, ref TaskUtils.ExternCancelation cancellationToken)
		{
			List<SegmentF> segsThis = this.GetOuterAndHoleSegments();
			List<SegmentF> segsoutherPoly = otherPoly.GetOuterAndHoleSegments();

			double temp = SegmentF.MinimalDistanceBetweenSegmentCollections(segsThis, segsoutherPoly, ref cancellationToken);
			return temp;
		}

		/// <summary>
		/// Both polygons' outer and hole edges are compared by SegmentF, with
		/// minimaldistanceThreshoold passed through as the contiguity distance.
		/// </summary>
		public bool IntersectOrContiguousTo(ExPolygonF otherPoly, ref TaskUtils.ExternCancelation cancellationToken, double minimaldistanceThreshoold = 0.0)
		{
			List<SegmentF> segsThis = this.GetOuterAndHoleSegments();
			List<SegmentF> segsoutherPoly = otherPoly.GetOuterAndHoleSegments();

			return SegmentF.CheckSegmentCollectionsIntersectOrContiguous(segsThis, segsoutherPoly, ref cancellationToken, minimaldistanceThreshoold);
		}



	}










}
