/*
 * Covers small helper types: SQLite command helpers, brush and map-style packing, CSV writing and
 * parsing, lon/lat boxes, Clipper polygon text and bracket expressions. Most tests follow a round
 * trip: a value is packed to bytes or XML, or written to text, then read back and compared field
 * by field. The other tests assert computed results whose numbers are traced in the comments. Only
 * the SQL test writes to disk, in a per-test temp folder that Dispose deletes after clearing the
 * SQLite pools.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using ClipperLib;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapsAndRanges
{
    /// <summary>
    /// Jobs T1, T3, T4, T7, T8, T20, T21 of jobs/torleno.md: SQL helper, brush and colour packing,
    /// CSV helpers, lon/lat boxes, Clipper polygon text and expression evaluation.
    /// </summary>
    public class CoreTypesTests : IDisposable
    {
        private readonly string dir;

        public CoreTypesTests()
        {
            // A fresh GUID gives each test instance its own folder for the database file.
            dir = Path.Combine(Path.GetTempPath(), "coretypes_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Releases pooled connections that would otherwise keep t1.db open during the delete.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch { }
        }

        // T1
        [Fact]
        public void ADOHelper_BindsAtPlaceholdersInOrder()
        {
            string cs = "Data Source=" + Path.Combine(dir, "t1.db");
            ADOHelper.ExecuteNonQuery(cs, "CREATE TABLE t (id INTEGER, name TEXT, v REAL)");
            // Values bind to the @ placeholders by position, not by name: 1 to @id, "uno" to @name
            // and 2.5 to @v.
            Assert.Equal(1, ADOHelper.ExecuteNonQuery(cs, "INSERT INTO t VALUES (@id,@name,@v)", 1, "uno", 2.5));
            // Spaces after the commas do not change binding, and a float is accepted for the REAL
            // column.
            Assert.Equal(1, ADOHelper.ExecuteNonQuery(cs, "INSERT INTO t VALUES (@id, @name, @v)", 2, "dos", 4.0f));
            // Both rows have id >= 1, so the sum is 2.5 + 4.0 = 6.5.
            Assert.Equal(6.5, Convert.ToDouble(ADOHelper.ExecuteScalar(cs, "SELECT SUM(v) FROM t WHERE id >= @min", 1)));

            using (SQLiteConnection cn = new SQLiteConnection(cs))
            {
                // id = 2 and v > 3.0 leave only the "dos" row, whose v is 4.0.
                DataSet ds = ADOHelper.ExecuteDataSet(cn, "SELECT name FROM t WHERE id=@id AND v>@v", 2, 3.0);
                Assert.Equal("dos", ds.Tables[0].Rows.Cast<DataRow>().Single()[0]);
                // A null values array means no parameters are bound.
                Assert.Equal(2L, Convert.ToInt64(ADOHelper.ExecuteScalar(cn, "SELECT COUNT(*) FROM t", null)));
                // Rows come back ordered by id descending, so the first one read is "dos".
                IDataReader reader = ADOHelper.ExecuteReader(cn, "SELECT name FROM t ORDER BY id DESC");
                Assert.True(reader.Read());
                Assert.Equal("dos", reader.GetString(0));
                reader.Close();
                // the reader closes the connection it was given
                Assert.Equal(ConnectionState.Closed, cn.State);
            }
            // more values than placeholders
            Assert.Throws<IndexOutOfRangeException>(() => ADOHelper.ExecuteScalar(cs, "SELECT @a", 1, 2));
        }

        // T3
        [Fact]
        public void BrushStyle_HatchBrushSurvivesBytesAndXml()
        {
            // Alpha 200 on the fore colour checks that alpha survives packing, since ToArgb
            // includes the alpha byte.
            Color fore = Color.FromArgb(200, 10, 20, 30), back = Color.FromArgb(255, 1, 2, 3);
            HatchBrush brush = new HatchBrush(HatchStyle.Cross, fore, back);

            // The byte path and the XML path must restore the same fields, so both results go
            // through the same checks.
            BrushStyle fromBytes = BrushStyle.UnPack(BrushStyle.Pack(brush));
            BrushStyle fromXml = BrushStyle.FromXML(BrushStyle.ToXML(brush));
            foreach (BrushStyle b in new[] { fromBytes, fromXml })
            {
                Assert.False(b.Solid);
                Assert.Equal(HatchStyle.Cross, b.HatchStyle);
                Assert.Equal(fore.ToArgb(), b.ForeColor.ToArgb());
                Assert.Equal(back.ToArgb(), b.BackColor.ToArgb());
                Assert.IsType<HatchBrush>(b.getBrush());
            }

            // A solid brush keeps only its colour.
            BrushStyle solid = BrushStyle.UnPack(BrushStyle.Pack(new SolidBrush(fore)));
            Assert.True(solid.Solid);
            Assert.Equal(fore.ToArgb(), ((SolidBrush)solid.getBrush()).Color.ToArgb());
            // rules: no hatch on a solid brush, only solid and hatch brushes
            Assert.Throws<BrushStyle.BrushStyleException>(() => solid.HatchStyle);
            Assert.Throws<Exception>(() => new BrushStyle(new LinearGradientBrush(new Point(0, 0), new Point(1, 1), fore, back)));
        }

        // T4
        [Fact]
        public void CSVUtils_MatrixToLinesAndLineToFields()
        {
            double[,] m = { { 1.26, 2 }, { 3, 4.5 } };   // m[col,row]
            // With one decimal, output row 0 reads m[0,0] = 1.26 as "1,3" and m[1,0] = 3 as "3";
            // comma decimals and ";" as the separator are expected.
            Assert.Equal(new List<string> { "1,3;3", "2;4,5" }, CSVUtils.ConvertMatrixToCSV(m, 1));
            // This overload takes the separator and a quote string that wraps every value.
            Assert.Equal(new List<string> { "\"1\"|\"3\"", "\"2\"|\"4\"" },
                CSVUtils.ConvertMatrixToCSV(new int[,] { { 1, 2 }, { 3, 4 } }, "|", "\""));
            // The transposed form writes the first index as the row, so {1, 2} becomes the line
            // "1;2".
            Assert.Equal(new List<string> { "1;2", "3;4" }, CSVUtils.ConvertTransposedMatrixToCSV(new int[,] { { 1, 2 }, { 3, 4 } }));
            // Each inner array is a column under its quoted header: column a is 1, 2 and column b
            // is 3, 4, giving rows "1";"3" and "2";"4".
            Assert.Equal(new List<string> { "\"a\";\"b\"", "\"1\";\"3\"", "\"2\";\"4\"" },
                CSVUtils.ConvertMatrixToCSV(new int[][] { new[] { 1, 2 }, new[] { 3, 4 } }, new[] { "a", "b" }));

            // NaN and null give empty fields, strings are quoted
            Assert.Equal("\"sp\";1.23;;7;", CSVUtils.DataToCSV(new object[] { "sp", 1.234, double.NaN, 7, null }, ";", "."));
            // An embedded quote is doubled inside the quoted field, and decimal 2 is written as
            // plain 2.
            Assert.Equal("\"x\"\"y\";2", CSVUtils.DataToCSV(new object[] { "x\"y", (decimal)2 }, ";", "."));
            // A trailing separator yields a final empty field.
            Assert.Equal(new List<string> { "a", "b", "" }, CSVUtils.CSVToData("a;b;", ';'));
            // A quoted field may hold the separator, a doubled quote inside quotes reads as one
            // quote, and a pair of quotes alone is an empty string.
            Assert.Equal(new List<string> { "a;b", "3", "x\"y", "" }, CSVUtils.CSVToData("\"a;b\";3;\"x\"\"y\";\"\"", ';'));
            // An empty line gives no fields at all rather than one empty field.
            Assert.Empty(CSVUtils.CSVToData("", ';'));
        }

        // T7
        [Fact]
        public void CoordsRectangle_BoxOfPolygonsAndBoxAlgebra()
        {
            // Two triangles spanning lon -3.5..2.1 and lat 40.2..43.7.
            var polys = new List<ExPolygonF> {
                new ExPolygonF(new List<PointF> { new PointF(-3.5f, 40.2f), new PointF(-1f, 41f), new PointF(-2f, 42f) }),
                new ExPolygonF(new List<PointF> { new PointF(1f, 43.7f), new PointF(2.1f, 41f), new PointF(1.5f, 42f) }) };
            // Rounding to whole degrees widens outward: -3.5 to -4, 2.1 to 3, 43.7 to 44 and 40.2
            // to 40, in the order left, right, top, bottom.
            CoordsRectangle box = CoordsRectangle.From(polys, CoordsRectangleRound.RoundToDegree);
            Assert.Equal(new CoordsRectangle(-4, 3, 44, 40), box);

            // Lon -4..3 overlaps 0..10 on 0..3, and lat 40..44 overlaps 42..50 on 42..44.
            Assert.Equal(new CoordsRectangle(0, 3, 44, 42), box.IntersectionWith(new CoordsRectangle(0, 10, 50, 42)));
            // Lon 10..20 does not touch -4..3, so there is no intersection and the result is null.
            Assert.Null(box.IntersectionWith(new CoordsRectangle(10, 20, 50, 42)));
            // equal boxes give equal hash codes
            Assert.Equal(new CoordsRectangle(-4, 3, 44, 40).GetHashCode(), box.GetHashCode());
            // The set keeps one element because Equals and GetHashCode agree for equal boxes.
            Assert.Single(new HashSet<CoordsRectangle> { box, new CoordsRectangle(-4, 3, 44, 40) });

            // A box on the world's north-east corner.
            CoordsRectangle edge = new CoordsRectangle(179, 180, 90, 89);
            edge.Inflate(1);
            // Inflate(1) grows left and bottom by one degree, while right and top stay held at 180
            // and 90.
            Assert.Equal(new CoordsRectangle(178, 180, 90, 88), edge);

            // The one-degree box maps to minute cells offset by 180 * 60 = 10800 in lon and 90 *
            // 60 = 5400 in lat; the right and up values are the last minute inside, 10800 + 59 and
            // 5400 + 59.
            ZoneInMinuteCells z = new CoordsRectangle(0, 1, 1, 0).ToZoneInMinuteCells();
            Assert.Equal(new short[] { 10800, 10859, 5400, 5459 }, new[] { z.MinuteLeft, z.MinuteRight, z.MinuteDown, z.MinuteUp });
            // an empty polygon gives the degenerate box at the south-west corner
            Assert.Equal(new CoordsRectangle(-180, -180, -90, -90), CoordsRectangle.From(new ExPolygonF(new List<PointF>())));
        }

        // T8
        [Fact]
        public void CustomMapMacroProperties_MainColorAndHatchSurviveBytesAndXml()
        {
            CustomMapMacroProperties p = new CustomMapMacroProperties();
            p.SetMainColor(Color.FromArgb(255, 200, 0, 0));
            p.SetMainBrushStyle(HatchStyle.Cross);
            p.SamplesTransparency = 30;

            // Both the byte round trip and the XML round trip must preserve the main colour,
            // transparency and presence styles.
            foreach (CustomMapMacroProperties back in new[] { CustomMapMacroProperties.UnPack(p.Pack()), CustomMapMacroProperties.FromXML(p.ToXML()) })
            {
                Assert.Equal(Color.FromArgb(255, 200, 0, 0).ToArgb(), back.ColorCorrectSample.ToArgb());
                Assert.Equal(30, back.SamplesTransparency);
                // Presence styles are expected for exactly the selection polygon types.
                Assert.Equal(PolygonTypeUtils.GetSelectionPolyTypes().OrderBy(t => t), back.PresenceColors.Keys.OrderBy(t => t));
                foreach (var kv in back.PresenceColors)
                {
                    Assert.Equal(Color.FromArgb(255, 200, 0, 0).ToArgb(), kv.Value.LineColor.ToArgb());
                    BrushStyle fill = new BrushStyle(kv.Value.FillBrush);
                    // Line types are expected to keep a backward-diagonal fill, while every other
                    // type takes the main hatch, Cross.
                    Assert.Equal(PolygonTypeUtils.PolygonTypeIsLineType(kv.Key) ? HatchStyle.BackwardDiagonal : HatchStyle.Cross, fill.HatchStyle);
                }
            }
        }

        // T20
        [Fact]
        public void ExPolygonUtils_TextRoundTripAndPointConversion()
        {
            // Text form: "outer", then points written as x;y, then a "hole" marker before each
            // hole's points, all separated by '|'.
            string text = "outer|0;0|100;0|100;100|hole|20;20|40;20|40;40";
            ExPolygon poly = ExPolygonUtils.ExPolygonFromString(text);
            Assert.Equal(3, poly.outer.Count);
            Assert.Single(poly.holes);
            Assert.Equal(new IntPoint(40, 20), poly.holes[0][1]);
            // Writing the parsed polygon back gives the same text.
            Assert.Equal(text, ExPolygonUtils.ExPolygonToString(poly));

            // Points are divided by 10 (100 becomes 10); only the outer ring is returned, closed
            // by repeating its first point, and the hole is dropped.
            List<PointF> pts = ExPolygonUtils.ExpolygonToPointF(poly, 10);
            Assert.Equal(new List<PointF> { new PointF(0, 0), new PointF(10, 0), new PointF(10, 10), new PointF(0, 0) }, pts);
            // Take(3) drops the closing point, and the scale 10 multiplies the coordinates back to
            // integer points.
            ExPolygon again = ExPolygonUtils.PointFListToExPolygon(pts.Take(3).ToList(), 10);
            Assert.False(again.IsEqualTo(poly));   // no hole
            again.holes = poly.holes;
            Assert.True(again.IsEqualTo(poly));
        }

        // T21
        [Fact]
        public void ExpressionEval_SubstitutesBracketArguments()
        {
            // Key case differs from the bracket names in the expressions ("A" is used as [a], "b"
            // as [B]), so the lookup ignores case: 1.5 * 2 + 3 = 6.
            var args = new Dictionary<string, object> { { "A", 1.5 }, { "b", 3 } };
            Assert.Equal(6.0, ExpressionEval.EvaluateAsDouble("[a]*2+[B]", args));
            // 3 > 2 and 1.5 < 2 hold, so the result is true; with 1.5 < 1 on the next line it is
            // false.
            Assert.True(ExpressionEval.EvaluateAsBool("[b] > 2 AND [a] < 2", args));
            Assert.False(ExpressionEval.EvaluateAsBool("[b] > 2 AND [a] < 1", args));
            // an argument that was not given stays a column reference that does not exist
            Assert.ThrowsAny<Exception>(() => ExpressionEval.EvaluateAsDouble("[a]+[c]", args));
        }
    }
}
