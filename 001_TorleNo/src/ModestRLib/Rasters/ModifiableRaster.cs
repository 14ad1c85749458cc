/*
 * Adds write access to the in-memory raster: single cells by geographic coordinates or grid
 * indices, and batches of cells set to NaN from a point list or a bit mask. Every write goes
 * through SetValueAtMatrixPos, which drops indices outside the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using TorleNo;
using ModestRLib.Rasters;

namespace ModestRLib.Rasters
{
    /// <summary>
    /// This raster fits in MEmory. So it implemented as a single one
    /// </summary>
    public class ModifiableRaster : InMemoryRaster
    {
        /// <summary>
        /// Copies the source's data and passes latitudeOnRows as true, so the copy is used as it
        /// is, without a transpose.
        /// </summary>
        public ModifiableRaster(IRaster2D v)
            :base(v.Name, v.Type, v.GetDataMatrixCopy(), v.getBounds(), v.CellSizeMinutes, v.NoDataValue, true, v.ZValueType, v.ZValue)
        {
        }

        public ModifiableRaster(string name, string type, double[,] data, TorleNo.CoordsRectangle CoorsRegion, double MinutesPrecision, double NODATAVALUE, bool latitudeOnRows)
            : base(name, type, data, CoorsRegion, MinutesPrecision, NODATAVALUE, latitudeOnRows, RasterZValueMeaning.Other)
        {
        }

        public void SetValueAtCoords(double longitude, double latitude, double value)
        {
            // Points outside the bounding box are ignored, while points exactly on an edge pass.
            if (longitude < this.LeftCornerLong)
                return;
            if (latitude < this.BottomCornerLat)
                return;
            if (longitude > this.RightCornerLong)
                return;
            if (latitude > this.TopCornerLat)
                return;

            // Minutes from the bottom-left corner are divided by the cell size and truncated to
            // give the cell. With a left edge of 10, longitude 10.5 and 5-minute cells, 30 / 5
            // gives column 6. Row 0 is the bottom latitude.
            double X = (longitude - this.LeftCornerLong) * 60;
            double Y = (latitude - this.BottomCornerLat) * 60;

            X = (int)(X / this.CellSizeMinutes);
            Y = (int)(Y / this.CellSizeMinutes);

            if (X < 0)
                return;
            if (Y < 0)
                return;

            //this takes into account latitude NODATA corners.
            if (Y > this.internalDataMatrix.GetLongLength(0))
                return;

            if (X > this.internalDataMatrix.GetLongLength(1))
                return;

            // A point exactly on the top or right edge gives an index equal to the grid size, so
            // it is moved into the last row or column.
            if (Y == this.internalDataMatrix.GetLongLength(0))
                Y--;
            if (X == this.internalDataMatrix.GetLongLength(1))
                X--;

            //Here X and Y are grid coordinates.
            SetValueAtMatrixPos((int)Y, (int)X, value);
        }
        public void SetValueAtMatrixPos(int irowCoord, int icolCoord, double value)
        {
            if (irowCoord >= 0 && icolCoord >= 0 && irowCoord < this.internalDataMatrix.GetLongLength(0) && icolCoord < this.internalDataMatrix.GetLongLength(1))
            {
                this.internalDataMatrix[irowCoord, icolCoord] = value;
            }
        }

        public void SetNullValueAtMatrixPos(IEnumerable<Point> cellList)
        {
            if (null == cellList)
                return;

            Parallel.ForEach(cellList, p =>
            {
                // Point.X is used as the row and Point.Y as the column, and the points are written
                // in parallel.
                SetValueAtMatrixPos(p.X, p.Y, double.NaN);
            });
        }
        public void SetNullValueAtMatrixPos(World1x1MinBitMatrix cellMask)
        {
            if (null == cellMask)
                return;

            // Mask indices map directly to raster indices, and any beyond the grid are dropped by
            // the bounds check.
            Parallel.For(0, cellMask.RowCount, r =>
            {
                for (int c = 0; c < cellMask.ColCount; c++)
                {
                    if (!cellMask[r, c])
                        continue;
                    SetValueAtMatrixPos(r, c, double.NaN);
                }
            });
        }

        /// <summary>
        /// Returns the live array, not a copy.
        /// </summary>
        public double[,] GetDataMatrix()
        {
            return internalDataMatrix;
        }
    }
}
