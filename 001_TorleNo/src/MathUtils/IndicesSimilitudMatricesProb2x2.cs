/*
 * Holds similarity and distance measures between two probability matrices. When normalizedMatrixes
 * is true, each property setter clamps its value to [0, 1]. Four members carry OverlapIndexAttr
 * and so appear in the inherited index list: EuclideanDistance, ChiSquareDistance, BrayCurtis and
 * BhattacharyyaDistance. Intersection and BhattacharyyaCoef carry no attribute and are read only
 * directly. BhattacharyyaDistance is computed from the stored coefficient, so only the coefficient
 * is ever assigned.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;

namespace MathUtils
{
    public class IndicesSimilitudMatricesProb2x2 : IndexCollectionClass
    {
        /// <summary>
        /// The flag is set only here, and every setter consults it on each assignment, so clamping
        /// behaviour is fixed for the object's lifetime.
        /// </summary>
        public IndicesSimilitudMatricesProb2x2(bool normalizedMatrixes = true)
        {
            this.normalizedMatrixes = normalizedMatrixes;
        }
        public IndicesSimilitudMatricesProb2x2 GetCopy(bool reversed = false)
        {
            // The copy is built with the same flag before any value is assigned, so the copied
            // values pass through identical clamping and come out unchanged. The index cache is
            // not copied; the copy builds its own list, bound to itself, on first lookup.
            var ret = new IndicesSimilitudMatricesProb2x2(normalizedMatrixes);
            ret.EuclideanDistance = EuclideanDistance;
            ret.Intersection = Intersection;
            ret.BrayCurtis = BrayCurtis;
            ret.BhattacharyyaCoef = BhattacharyyaCoef;
            ret.ChiSquareDistance = ChiSquareDistance;
            if (reversed)
            {

            }
            else
            {

            }
            return ret;
        }
        /// <summary>
        /// As a plain field it is never clamped, even when the matrices are normalized.
        /// </summary>
        [OverlapIndexAttr(
             name = "Euclidean Distance",
             _description =
                "Euclidean distance between the two histograms. \n" +
                "As this index can show very small values, the obtained value \n" +
                "was multiplied by 100 to make it more easily readable",
             OneMinusValue = false,
             indextype = OverlapIndexAttr.IndexType.distance
             )]
        public double EuclideanDistance;

        private double _ChiSquareDistance;

        [OverlapIndexAttr(
            name = "Chi Square Distance",
            _description = "The Chi-square distance has a range [0, 1] where values close to 0 reflect similarity\n" +
                " and values close to 1 reflect dissimilarity",
            OneMinusValue = false,
            indextype = OverlapIndexAttr.IndexType.distance
            )]
        public double ChiSquareDistance
        {
            get { return _ChiSquareDistance; }
            set
            {
                // The value is stored first and clamped afterwards: when normalized, 1.3 becomes 1
                // and -0.2 becomes 0; otherwise it is kept as given.
                _ChiSquareDistance = value;
                if (normalizedMatrixes)
                {
                    _ChiSquareDistance = Math.Max(_ChiSquareDistance, 0);
                    _ChiSquareDistance = Math.Min(_ChiSquareDistance, 1);
                }
            }
        }



        private double _BhattacharyyaCoef;
        /// <summary>
        /// When normalized, clamping to [0, 1] keeps 1 - BhattacharyyaCoef non-negative for the
        /// square root below. Without normalization, a coefficient above 1 makes Math.Sqrt return
        /// NaN.
        /// </summary>
        public double BhattacharyyaCoef
        {
            get { return _BhattacharyyaCoef; }
            set
            {
                _BhattacharyyaCoef = value;
                if (normalizedMatrixes)
                {
                    _BhattacharyyaCoef = Math.Max(_BhattacharyyaCoef, 0);
                    _BhattacharyyaCoef = Math.Min(_BhattacharyyaCoef, 1);
                }
            }
        }




        private double _Intersection;
        private double _BrayCurtis;
        private bool normalizedMatrixes;

        public double Intersection
        {
            get { return _Intersection; }
            set
            {
                _Intersection = value;
                if (normalizedMatrixes)
                {
                    _Intersection = Math.Max(_Intersection , 0);
                    _Intersection = Math.Min(_Intersection, 1);
                }
            }
        }



        /// <summary>
        /// Marked OneMinusValue, so in distance mode the index list reports 1 - BrayCurtis; a
        /// similarity of 0.75 becomes a distance of 0.25.
        /// </summary>
        [OverlapIndexAttr(
            name = "Bray Curtis similarity",
            _description = "The Bray Curtis similarity index has a range [0, 1] where values close to 0 reflect dissimilarity\n" +
                "and values close to 1 reflect similarity",
             OneMinusValue = true,
             indextype = OverlapIndexAttr.IndexType.similarity_transformable_to_dist
             )]
        public double BrayCurtis
        {
            get { return _BrayCurtis; }
            set
            {
                _BrayCurtis = value;
                if (normalizedMatrixes)
                {
                    _BrayCurtis = Math.Max(_BrayCurtis, 0);
                    _BrayCurtis = Math.Min(_BrayCurtis, 1);
                }
            }
        }

        [OverlapIndexAttr(
            name = "Bhattacharyya Distance",
            _description = "The Bhattacharyya distance has a range [0, 1] where values close to 0 reflect similarity\n" +
                " and values close to 1 reflect dissimilarity",
            OneMinusValue = false,
            indextype = OverlapIndexAttr.IndexType.distance
            )]
        public double BhattacharyyaDistance
        {
            get
            {
                // Example: a coefficient of 0.64 gives sqrt(0.36) = 0.6, and a coefficient of 1
                // gives a distance of 0.
                return Math.Sqrt(1 - BhattacharyyaCoef);
            }
        }



    }
}
