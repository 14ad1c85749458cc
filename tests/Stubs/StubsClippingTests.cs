using System.Collections.Generic;
using System.Drawing;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Stubs
{
    /// <summary>TorleNo.Clipping over the ClipperLib replacement (Clipper2): square A (0,0)-(10,10) with a hole
    /// (6,6)-(8,8), square B (5,5)-(15,15); the hole lies inside B.</summary>
    public class StubsClippingTests
    {
        private static List<PointF> Rect(float x0, float y0, float x1, float y1, bool counterClockwise)
        {
            var r = new List<PointF> { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) };
            if (!counterClockwise) r.Reverse();
            return r;
        }

        private static ExPolygonF SquareWithHole()
        {
            var a = new ExPolygonF(Rect(0, 0, 10, 10, true));
            a.holes = new List<List<PointF>> { Rect(6, 6, 8, 8, false) };
            return a;
        }

        private static List<ExPolygonF> SquareB() { return new List<ExPolygonF> { new ExPolygonF(Rect(5, 5, 15, 15, true)) }; }

        [Fact]
        public void IntersectionUnionDifferenceAndAreaOfOverlappingSquaresWithHole()
        {
            // areas worked out by hand: A = 100 - 4, A∩B = 25 - 4, A∪B = 100 + 100 - 25 (B fills the hole),
            // A\B = 100 - 25, B\A = 100 - 25 + 4
            Assert.Equal(96, Clipping.GetArea(new List<ExPolygonF> { SquareWithHole() }), 6);

            var inter = Clipping.GetIntersection(new List<ExPolygonF> { SquareWithHole() }, SquareB());
            Assert.Single(inter);
            Assert.Single(inter[0].holes);
            Assert.Equal(21, Clipping.GetArea(inter), 6);
            // a hole of A outside the other square stays out of the intersection: (0,0)-(5,5)
            Assert.Equal(25, Clipping.GetArea(Clipping.GetIntersection(new List<ExPolygonF> { SquareWithHole() }, new List<ExPolygonF> { new ExPolygonF(Rect(0, 0, 5, 5, true)) })), 6);

            var union = Clipping.GetUnion(new List<ExPolygonF> { SquareWithHole(), SquareB()[0] });
            Assert.Single(union);
            Assert.Equal(175, Clipping.GetArea(union), 6);
            // the pairwise parallel union gives the same area, and nothing for an empty list
            Assert.Equal(175, Clipping.GetArea(Clipping.GetUnionV2(new List<ExPolygonF> { SquareWithHole(), SquareB()[0] }, false)), 6);
            Assert.Empty(Clipping.GetUnionV2(new List<ExPolygonF>(), false));
            int percent = 0;
            Assert.Empty(Clipping.GetUnionV4(new List<ClipperLib.ExPolygon>(), ref percent));

            Assert.Equal(75, Clipping.GetArea(Clipping.GetDifference(new List<ExPolygonF> { SquareWithHole() }, SquareB())), 6);
            Assert.Equal(79, Clipping.GetArea(Clipping.GetDifference(SquareB(), new List<ExPolygonF> { SquareWithHole() })), 6);
        }

        [Fact]
        public void DisjointSquaresHaveEmptyIntersection()
        {
            var far = new List<ExPolygonF> { new ExPolygonF(Rect(20, 20, 30, 30, true)) };
            Assert.Empty(Clipping.GetIntersection(new List<ExPolygonF> { SquareWithHole() }, far));
        }
    }
}
