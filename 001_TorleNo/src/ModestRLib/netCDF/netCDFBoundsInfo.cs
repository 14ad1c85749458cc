/*
 * Pairs an original and an adjusted rectangle with a BoundsMode tag. The constructors set only the
 * mode, or set both rectangles to one value, or set each rectangle separately.
 */
using TorleNo;
using ModestRLib.Rasters;


namespace ModestRLib.netCDF {
   public class netCDFBoundsInfo {
        public CoordsRectangle origBounds;
        public CoordsRectangle adjustedBounds;
        public BoundsMode boundsMode;
        /// <summary>
        /// Only the mode is set, so both rectangles keep their default values.
        /// </summary>
        public netCDFBoundsInfo(BoundsMode mode) {
            boundsMode = mode;
        }
        public netCDFBoundsInfo(BoundsMode mode,CoordsRectangle origBounds) {
            boundsMode = mode;
            this.origBounds = origBounds;
            // The adjusted rectangle starts equal to the original, so readers of adjustedBounds
            // get the original when no adjustment is supplied.
            this.adjustedBounds = origBounds;
        }
        public netCDFBoundsInfo(BoundsMode mode, CoordsRectangle origBounds, CoordsRectangle adjustedBounds) {
            boundsMode = mode;
            this.origBounds = origBounds;
            this.adjustedBounds = adjustedBounds;
        }

        public enum BoundsMode {
            Metadata,
            Default,
            Adjusted,
            NotFound
        }
    }
}
