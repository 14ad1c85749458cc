using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Geometry;
namespace TorleNo
{
    public class TriangleEvalResult
    {
        public TriangleEval Evaluated;
        public enum TriangleEval { InternalCandidate, ExternalBound, Excluded };
        public ExPolygonF Triangle;
        public List<SegmentF> SegmentsToCheck = new List<SegmentF>();
        /// <summary>
        /// If any of the segments to check falls block with some empty triangle it
        /// effectively means a void wiually detached from al the mass of the points
        /// set.
        /// </summary>

        // If any of the segments of a triangle is not present in the exposed segments
        // is an "orphan" triangle. That's a void condition, and should be inmediatelly excluded.
        public List<SegmentF> ExposedSegments = new List<SegmentF>();
        public bool CheckSegmentsAreExcluded(List<ExPolygonF> Excludedtriangles, out ExPolygonF matchedTri)
        {
            matchedTri = null;
            foreach (SegmentF opseg in this.SegmentsToCheck)
            {
                matchedTri = Excludedtriangles.FirstOrDefault(op => op.outer.Contains(opseg.A) && op.outer.Contains(opseg.B));
                if (matchedTri != null)
                    return true;
            }
            return false;
        }
        public bool CheckHasExteriorUnexposedSegments(List<ExPolygonF> Delaunaytriangles)
        {
            foreach (SegmentF opseg in this.SegmentsToCheck)
            {
                if (!Delaunaytriangles.Exists(op => op != this.Triangle && op.outer.Contains(opseg.A) && op.outer.Contains(opseg.B)))
                    return true;
            }
            return false;
        }
    }
}
