/*
 * Traces the outlines of regions of occupied cells in a byte grid and returns them as polygons
 * with holes in longitude and latitude. DetectPolygons splits the grid into rectangles separated
 * by fully free columns and then fully free rows, and starts one task per rectangle. Inside a
 * rectangle, a flood fill reaches every cell; a cell still holding the area value starts a
 * corner-by-corner perimeter trace, which then flood-fills the opposite value inside that
 * perimeter to collect nested outlines. Visited cells are overwritten in place with the done
 * values 2 and 3, so all tasks share and rewrite one matrix. The outlines are converted to
 * ExPolygonF, touching holes are merged, and each corner is mapped to degrees and nudged toward
 * the occupied side using the untouched BinaryMatrix, while an ExternCancelation is polled
 * throughout and turns the results into null.
 */
using TorleNo;
using static TorleNo.TaskUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace ModestRLib.Geometry
{

    public class DetectorPolys
    {

        /// <summary>
        /// Cell value 1 marks an occupied cell that has not been visited yet and 0 a free one.
        /// ColumnIsFree, RowIsFree and DetectPolygonsInRect test only for 1, so a cell carrying a
        /// done value counts as free there.
        /// </summary>
        public const byte cellOccupiedflag = 1;
        public const byte cellFreeflag = 0;

        /// <summary>
        /// Done marks written by SetCellAsExplored: 2 after a visit made while filling occupied
        /// areas and 3 after one made while filling free areas. The perimeter tracers match cells
        /// by exact value, so a cell carrying either mark is treated as outside the area being
        /// traced.
        /// </summary>
        public const byte cellOccupiedflagDone = 2;
        public const byte cellFreeflagDone = 3;

        public DetectorPolys()
        {
        }


        /// <summary>
        /// Takes the raster's byte mask, with exportZeroToOne handed through to
        /// GetByteMaskFromRaster, together with the raster's bounds and cell size, and returns the
        /// polygons or null when cancelled.
        /// </summary>
        public List<ExPolygonF> DetectPolygonsInRaster(ModestRLib.Rasters.IRaster2D raster, bool exportZeroToOne, ref ExternCancelation cancelTask)
        {
            var maskedMatrix = raster.GetByteMaskFromRaster(exportZeroToOne);
            return DetectPolygonsInByteMatrix(maskedMatrix, raster.getBounds(), raster.CellSizeMinutes, ref cancelTask);
        }

        /// <summary>
        /// ToByteMatrix supplies the byte matrix that detection will rewrite, while this
        /// BinaryMatrix is kept for the occupancy lookups in AdjustVertex.
        /// </summary>
        public List<ExPolygonF> DetectPolygonsInBitMatrix(BinaryMatrix bitmaskMatrix, CoordsRectangle bounds, double CellSizeMinutes, ref ExternCancelation cancelTask)
        {
            var maskedMatrix = bitmaskMatrix.ToByteMatrix();
            return  DetectPolygonsInByteMatrix(maskedMatrix, bitmaskMatrix, bounds, CellSizeMinutes, ref cancelTask);
        }

        /// <summary>
        /// The BinaryMatrix is built before detection runs because detection rewrites maskedMatrix
        /// in place with the done values 2 and 3; afterwards the caller's array no longer holds the
        /// original mask, and AdjustVertex needs that original occupancy.
        /// </summary>
        public List<ExPolygonF> DetectPolygonsInByteMatrix(byte[,] maskedMatrix, CoordsRectangle bounds, double CellSizeMinutes, ref ExternCancelation cancelTask)
        {
            var bitmaskMatrix = BinaryMatrix.FromDataMatrix(maskedMatrix);
            return DetectPolygonsInByteMatrix(maskedMatrix, bitmaskMatrix, bounds, CellSizeMinutes, ref cancelTask);
        }

        /// <summary>
        /// Runs detection, converts the result to ExPolygonF, then handles the polygons in
        /// parallel: each is simplified, its touching holes are merged, and every outer and hole
        /// vertex is mapped from grid corner units to degrees and then shifted by AdjustVertex.
        /// Returns null when cancelled or when detection returned null.
        /// </summary>
        private List<ExPolygonF> DetectPolygonsInByteMatrix(byte[,] maskedMatrix, BinaryMatrix bitmaskMatrix, CoordsRectangle bounds, double CellSizeMinutes, ref ExternCancelation cancelTask)
        {
            var dPolyList = this.DetectPolygons(maskedMatrix, ref cancelTask);
            if (cancelTask.Cancel || dPolyList == null) return null;
            var polygonList = DetectedPoly.ListToExPolygonFList(dPolyList);
            // Grid corner (X, Y) maps to longitude bounds.Left + X * offset and latitude
            // bounds.Down + Y * offset, so Y grows with latitude. Example: Left 10, Down 40 and
            // CellSizeMinutes 30 give offset 0.5 degrees, and corner (3, 2) becomes (11.5, 41.0).
            double minLat = bounds.Down;
            double minLong = bounds.Left;
            double offset = CellSizeMinutes / 60d;

            // The nudge AdjustVertex applies is one 4000th of a cell. With 30-minute cells that is
            // 0.5 / 4000 = 0.000125 degrees.
            double internOffsetDeg = 4000d;
            float internOffset = (float)(offset / internOffsetDeg);

            if (cancelTask.Cancel) return null;
            Parallel.ForEach(polygonList, (poly) =>
            {
                // Simplify and SimplifyHoles run before the coordinate conversion, so the shared
                // points that trigger a hole merge are still compared in exact grid units.
                poly.Simplify();
                
                SimplifyHoles(poly);

                if (poly.outer != null)
                {
                    // antPoint starts as the vertex before the first one: when the ring repeats
                    // its first point at the end, that is the second to last entry, otherwise the
                    // last entry.
                    PointF antPoint = poly.outer.Last() == poly.outer.First() ? poly.outer[poly.outer.Count - 2] : poly.outer.Last();
                    for (int i = 0; i < poly.outer.Count; i++)
                    {
                        // PointF is a struct, so newPoint is a copy. The grid point stays in the
                        // list until the end of the iteration, which lets AdjustVertex read
                        // occupancy at grid indices and lets antPoint keep grid units for the next
                        // vertex.
                        PointF newPoint = poly.outer[i];
                        newPoint.X = (float)(minLong + newPoint.X * offset);
                        newPoint.Y = (float)(minLat + newPoint.Y * offset);
                        AdjustVertex(poly.outer[i], antPoint, bitmaskMatrix, ref newPoint, internOffset);
                        antPoint = poly.outer[i];
                        poly.outer[i] = newPoint;
                    }
                }

                if (poly.holes != null)
                {
                    foreach (List<PointF> pointsList in poly.holes)
                    {
                        if (pointsList != null)
                        {
                            // Same conversion as for the outer ring, applied to each hole with its
                            // own starting antPoint. Null holes are skipped.
                            PointF antPoint = pointsList.Last() == pointsList.First() ? pointsList[pointsList.Count - 2] : pointsList.Last();
                            for (int i = 0; i < pointsList.Count; i++)
                            {
                                PointF newPoint = pointsList[i];
                                newPoint.X = (float)(minLong + newPoint.X * offset);
                                newPoint.Y = (float)(minLat + newPoint.Y * offset);
                                AdjustVertex(pointsList[i], antPoint, bitmaskMatrix, ref newPoint, internOffset);
                                antPoint = pointsList[i];
                                pointsList[i] = newPoint;
                            }
                        }
                    }
                }


            });


            return polygonList;
        }

        /// <summary>
        /// Groups consecutive columns that hold at least one cell of value 1 into bands and passes
        /// each band to DetectPolygonsInColumn, which starts one task per sub-rectangle. Then it
        /// waits for every task and concatenates their non-empty lists. Example: with value 1 only
        /// in columns 2, 3 and 6, the bands are [2, 4) and [6, 7).
        /// </summary>
        private  List<DetectedPoly> DetectPolygons(byte[,] cellMatrix, ref ExternCancelation cancelTask)
        {
            int i = 0, j = 0;

            List<Task<List<DetectedPoly>>> TaskList = new List<Task<List<DetectedPoly>>>();

            while (i < cellMatrix.GetLength(1))
            {
                if (!ColumnIsFree(cellMatrix, i))
                {
                    // j ends on the first free column or on the matrix width. The band is [i, j),
                    // and scanning resumes at j + 1 because column j is already known to be free.
                    j = i + 1;
                    while (j < cellMatrix.GetLength(1) && !ColumnIsFree(cellMatrix, j))
                    {
                        j++;
                    }
                    // The returned tasks are already running, so earlier bands are processed while
                    // the scan goes on.
                    TaskList.AddRange(DetectPolygonsInColumnTask(cellMatrix, i, j, ref cancelTask));

                    i = j + 1;
                }
                else
                {
                    i++;
                }
                // Cancellation stops new bands from being started. Tasks already started still run
                // and are waited for below.
                if (cancelTask.Cancel)
                {
                    break;
                }
            }

            // Every started task is awaited before any result is read. After cancellation the
            // collected lists are dropped and null is returned.
            Task.WaitAll(TaskList.ToArray());

            if (cancelTask.Cancel) return null;
            // Lists that are null or empty are dropped before flattening.
            return TaskList.Where(t => t.Result != null && t.Result.Count > 0).SelectMany(t => t.Result).ToList();

        }


        /// <summary>
        /// Returns the tasks DetectPolygonsInColumn has already started for one band of columns.
        /// </summary>
        private List<Task<List<DetectedPoly>>> DetectPolygonsInColumnTask(byte[,] cellMatrix, int fromX, int ToXExcluded, ref ExternCancelation cancelTask)
        {
            var resul = DetectPolygonsInColumn(cellMatrix, fromX, ToXExcluded, ref cancelTask);

            return resul;
        }




        /// <summary>
        /// True when no cell in column forX holds exactly 1. The rows are checked in parallel, and
        /// once a hit has set the shared flag the remaining iterations skip their read; the flag
        /// only ever changes from true to false.
        /// </summary>
        private bool ColumnIsFree(byte[,] cellMatrix, int forX)
        {
            bool isFree = true;

            Parallel.For(0, cellMatrix.GetLength(0), (y) =>
            {
                if (!isFree) return;
                {
                    if (GetCellValueAt(new Point(forX, y), cellMatrix) == cellOccupiedflag)
                    {
                        isFree = false;
                    }
                }
            });

            return isFree;
        }

        /// <summary>
        /// Same test as ColumnIsFree, applied to row colY and limited to columns fromX up to
        /// ToXExcluded - 1.
        /// </summary>
        private bool RowIsFree(byte[,] cellMatrix, int colY, int fromX, int ToXExcluded)
        {
            bool isFree = true;

            Parallel.For(fromX, ToXExcluded, (x) =>
            {
                if (!isFree) return;
                {
                    if (GetCellValueAt(new Point(x, colY), cellMatrix) == cellOccupiedflag)
                    {
                        isFree = false;
                    }
                }
            });

            return isFree;
        }

        /// <summary>
        /// Splits the band of columns into bands of rows holding occupied cells
        /// and starts a detection task for each resulting rectangle
        /// </summary>
        /// <param name="cellMatrix"></param>
        /// <param name="fromX"></param>
        /// <param name="ToXExcluded"></param>
        /// <param name="cancelTask"></param>
        /// <returns></returns>
        private List<Task<List<DetectedPoly>>> DetectPolygonsInColumn(byte[,] cellMatrix, int fromX, int ToXExcluded, ref ExternCancelation cancelTask)
        {
            int i = 0, j = 0;

            List<Task<List<DetectedPoly>>> resultTasksList = new List<Task<List<DetectedPoly>>>();

            while (i < cellMatrix.GetLength(0))
            {
                if (!RowIsFree(cellMatrix, i, fromX, ToXExcluded))
                {
                    // As in DetectPolygons, j stops on the first free row of the band or on the
                    // matrix height, and the next search starts at j + 1.
                    j = i + 1;
                    while (j < cellMatrix.GetLength(0) && !RowIsFree(cellMatrix, j, fromX, ToXExcluded))
                    {
                        j++;
                    }
                    // Rectangle built from columns fromX to ToXExcluded - 1 and rows i to j - 1,
                    // all inclusive. Its task starts immediately.
                    LongRectangle bounds = new LongRectangle(fromX, ToXExcluded - 1, j - 1, i);
                    resultTasksList.Add(DetectPolygonsInRectTask(cellMatrix, bounds, ref cancelTask));

                    i = j + 1;
                }
                else
                {
                    i++;
                }
                if (cancelTask.Cancel)
                {
                    break;
                }
            }

            return resultTasksList;
        }

        /// <summary>
        /// Starts one task that runs DetectPolygonsInRect on the shared cellMatrix. A lambda cannot
        /// capture a ref parameter, so the cancellation object is first copied to a local, and the
        /// task passes that local by ref.
        /// </summary>
        private Task<List<DetectedPoly>> DetectPolygonsInRectTask(byte[,] cellMatrix, LongRectangle bounds, ref ExternCancelation cancelTask) 
        {
            ExternCancelation lcancelTask = cancelTask;

            Task<List<DetectedPoly>> resulTask = new Task<List<DetectedPoly>>(() =>
            {
                return DetectPolygonsInRect(cellMatrix, bounds, ref lcancelTask);
            });

            resulTask.Start();

            return resulTask;
        }



        /// <summary>
        /// Walks the rectangle column by column, lowest row index first. Each cell still holding 1
        /// becomes the initial cell of a DetectPolygonsIntern fill that has no limits and uses the
        /// rectangle as its bounds. Every cell is then marked with the occupied done value,
        /// whatever it held. Returns null when cancelled.
        /// </summary>
        private List<DetectedPoly> DetectPolygonsInRect(byte[,] cellMatrix, LongRectangle bounds, ref ExternCancelation cancelTask)
        {
            List<DetectedPoly> result = new List<DetectedPoly>();

            for (int x = (int)bounds.Left; x <= bounds.Right; x++)
            {

                // Progress is the current column as a percentage of the whole matrix width, not of
                // this rectangle. Example: column 25 of a 100-column matrix reports 25.
                cancelTask.ProgressPercent = x * 100 / cellMatrix.GetLength(1);
                for (int y = (int)bounds.Down; y <= bounds.Up; y++)
                {
                    // Cells that an earlier fill has already visited hold 2 or 3 here and are
                    // skipped.
                    if (GetCellValueAt(new Point(x, y), cellMatrix) == 1)
                    {
                        // and we search the other areas composed connecting the adjacent cells
                        var detectedPolys = DetectPolygonsIntern(cellMatrix, bounds, null, new CellWithDir(new Point(x, y), CellWithDir.DirectionFrom.Up), 1, null, ref cancelTask);
                        if (detectedPolys != null)
                            result.AddRange(detectedPolys);
                    }

                    SetCellAsExplored(cellMatrix, new Point(x, y), cellOccupiedflag);

                    if (cancelTask.Cancel)
                    {
                        return null;
                    }

                }
            }
            return result;
        }


        /// <summary>
        /// Flood fill in waves. The queue starts with cellsFromPerimeter, if given, followed by
        /// initCell. A dequeued cell that is not yet done for flagArea is traced when its value
        /// equals flagArea; it is then marked done, and CellsToVisit queues its neighbours whatever
        /// their value, so every reachable cell inside the bounds ends up marked. When limits are
        /// given, the fill never crosses a unit edge of that outline. Returns null when cancelled.
        /// </summary>
        private List<DetectedPoly> DetectPolygonsIntern(byte[,] cellMatrix, LongRectangle rectangleBounds, List<Point> limits, CellWithDir initCell, byte flagArea, List<CellWithDir> cellsFromPerimeter, ref ExternCancelation cancelTask)
        {
            // Precondition: when limits are given, at least one of initCell's four corners must
            // lie on them; otherwise an exception is thrown.
            if (limits != null &&
                (
                !limits.Contains(initCell.Cell) &&
                !limits.Contains(new Point(initCell.Cell.X, initCell.Cell.Y + 1)) &&
                !limits.Contains(new Point(initCell.Cell.X + 1, initCell.Cell.Y)) &&
                !limits.Contains(new Point(initCell.Cell.X + 1, initCell.Cell.Y + 1))
                )
                )
            {
                throw new Exception("DetectPolygonsIntern");
            }
            // Copied to a local because the parallel lambda below cannot capture the ref
            // parameter.
            ExternCancelation lcancelTask = cancelTask;

            List<DetectedPoly> result = new List<DetectedPoly>();

            // The dictionary stays null when limits is null, which makes the TestGoto helpers skip
            // the edge test.
            Dictionary<int, List<SegmentF>> SegmentDict = GetSegmentsDict(limits);

            Queue<CellWithDir> cellsToExplore = new Queue<CellWithDir>();

            if (cellsFromPerimeter != null) cellsToExplore = new Queue<CellWithDir>(cellsFromPerimeter);

            cellsToExplore.Enqueue(initCell);

            while (cellsToExplore.Count > 0)
            {
                // The wave size is read once. Cells enqueued during this wave wait for the next
                // one, and the number of dequeues equals the number of cells present when the wave
                // began.
                Parallel.For(0, cellsToExplore.Count, (i) =>
                {
                    CellWithDir cell = null;
                    lock (cellsToExplore)
                    {
                        cell = cellsToExplore.Dequeue();
                    }
                    // A cell can be queued by several neighbours before it is visited. This check
                    // skips the copies that arrive after the cell has been marked.
                    if (!CellExplored(cellMatrix, cell.Cell, flagArea))
                    {

                        List<CellWithDir> cellsToInclude;
                        // Reading the value, tracing and adding to result all happen under the
                        // queue lock, so this fill runs at most one trace at a time and result is
                        // only changed under that lock.
                        lock (cellsToExplore)
                        {
                            byte cellValue = GetCellValueAt(cell.Cell, cellMatrix);
                            if (cellValue == flagArea)
                            {
                                DetectedPoly resultPoly = SearchPolygonPerimeterAndInners(cellMatrix, rectangleBounds, flagArea, cell, limits, ref lcancelTask);
                                if (resultPoly != null)
                                {
                                    result.Add(resultPoly);
                                }
                            }
                        }
                        // The done value replaces whatever the cell held, including the opposite
                        // done value, unless the cell already carries this one.
                        SetCellAsExplored(cellMatrix, cell.Cell, flagArea);
                        cellsToInclude = CellsToVisit(cellMatrix, rectangleBounds, cell, SegmentDict, flagArea);
                        lock (cellsToExplore)
                        {
                            cellsToInclude.ForEach(c => cellsToExplore.Enqueue(c));
                        }
                    }
                });
                // Cancellation is checked only between waves.
                if (cancelTask.Cancel) return null;
            }
            return result;
        }

        /// <summary>
        /// A safety check to detect if the segment connecting the last vertfex with The previous one
        /// is a limit inside the polygon
        /// </summary>
        /// <param name="cellMatrix"></param>
        /// <param name="flagArea"></param>
        /// <param name="vertexList"></param>
        private void CheckVertexIsOfType(byte[,] cellMatrix, byte flagArea, List<Point> vertexList)
        {
            Point currentVertex = vertexList[vertexList.Count - 1];
            Point previousVertex = vertexList[vertexList.Count - 2];


            // p1 and p2 are the cells on either side of the segment from previousVertex to
            // currentVertex. A side outside the matrix keeps X = -1 and is not read. Example: a
            // vertical segment at X = 4 from Y = 2 to Y = 3 gives (4, 2) and (3, 2).
            Point p1 = new Point(-1, -1), p2 = new Point(-1, -1);
            if (currentVertex.X == previousVertex.X)// vertical line
            {
                int minY = Math.Min(currentVertex.Y, previousVertex.Y);
                if (currentVertex.X < cellMatrix.GetLength(1)) p1 = new Point(currentVertex.X, minY);
                if (currentVertex.X > 0) p2 = new Point(currentVertex.X - 1, minY);
            }
            else // horizontal line
            {
                int minX = Math.Min(currentVertex.X, previousVertex.X);
                if (currentVertex.Y < cellMatrix.GetLength(0)) p1 = new Point(minX, currentVertex.Y);
                if (currentVertex.Y > 0) p2 = new Point(minX, currentVertex.Y - 1);
            }

            bool pOk = false;
            bool pO2 = false;
            if (p1.X >= 0)
                if ((byte)GetCellValueAt(p1, cellMatrix) == flagArea) pOk = true;
            if (p2.X >= 0)
                if ((byte)GetCellValueAt(p2, cellMatrix) == flagArea) pO2 = true;

            // Throws unless at least one side holds exactly flagArea.
            if (!pOk && !pO2) throw new Exception("CheckVertexIsOfType");

        }



        /// <summary>
        /// Traces the outline of the flagArea area that holds initCell, then flood-fills the
        /// opposite value inside it to collect nested outlines. The trace starts on the side of
        /// initCell named by its From value and adds one unit step per GetNextVertex call until the
        /// first two vertices come round again. Every cell returned as nextCell is recorded and
        /// later seeds the inner fill.
        /// </summary>
        public DetectedPoly SearchPolygonPerimeterAndInners(byte[,] cellMatrix, LongRectangle rectangleBounds, byte flagArea, CellWithDir initCell, List<Point> limits, ref ExternCancelation cancelTask)
        {

            // Precondition: the start cell must still hold exactly flagArea. The matrix is indexed
            // [row Y, column X].
            if (cellMatrix[initCell.Cell.Y, initCell.Cell.X] != flagArea)
            {
                throw new Exception("SearchPolygonPerimeterAndInners");
            }

            bool found;

            List<CellWithDir> cellsOfArea = new List<CellWithDir>();
            cellsOfArea.Add(initCell);

            List<Point> vertexList = initCell.GetFirstSegment();
            bool closed = false;
            DetectorPolys.CellWithDir nextCell;

            do
            {
                var currentVertex = GetNextVertex(vertexList, cellMatrix, flagArea, out found, out nextCell);
                cellsOfArea.Add(nextCell);
                // CheckVertexIsOfType runs before the new vertex is appended, so it checks the
                // segment that ends at the current last vertex.
                if (found)
                {
                    CheckVertexIsOfType(cellMatrix, flagArea, vertexList);
                }
                if (!found)
                {
                    if (vertexList.Count > 1) throw new Exception("Cannot find next vertex");
                    return null;
                }
                vertexList.Add(currentVertex);
                // Closure requires the last two vertices to equal the first two, which needs at
                // least four entries. Example: a lone occupied cell at (2, 3), traced from its top
                // side, gives (2,3), (3,3), (3,4), (2,4), (2,3), (3,3); the repeat of (2,3), (3,3)
                // ends the loop.
                if (vertexList.Count > 3)
                {
                    closed = vertexList[0] == vertexList[vertexList.Count - 2] && vertexList[1] == vertexList[vertexList.Count - 1];
                }
                if (cancelTask.Cancel) return null;
            } while (!closed);

            // Drops the repeated second vertex, so the ring ends on a copy of its first vertex. In
            // the example above the list becomes (2,3), (3,3), (3,4), (2,4), (2,3).
            vertexList.RemoveAt(vertexList.Count - 1);

            // Inside an occupied outline the fill looks for free cells, and the other way round.
            // The traced vertices act as limits that the fill cannot cross, and the perimeter
            // cells recorded during the trace are its starting cells.
            byte freeFlagArea = flagArea == cellOccupiedflag ? cellFreeflag : cellOccupiedflag;
            var innerPolys = DetectPolygonsIntern(cellMatrix, rectangleBounds, vertexList, initCell, freeFlagArea, cellsOfArea, ref cancelTask);
            if (cancelTask.Cancel) return null;

            DetectedPoly result = new DetectedPoly(flagArea, vertexList, innerPolys);
            return result;

        }

        /// <summary>
        /// Records whether each of the four cells around a grid corner counts as outside the traced
        /// area. In the tracers, for corner (X, Y), the Up cells lie in row Y - 1 and the Down
        /// cells in row Y.
        /// </summary>
        struct CurrentCellLimits
        {
            public bool leftUpCellisLimit;
            public bool rightUpCellisLimit;
            public bool leftDownCellIsLimit;
            public bool rightDownCellIsLimit;
        }

        private void CheckDiagonalsFreeCellsOLD(ref CurrentCellLimits cellLimits, Point currentVertex, Point previousVertex)
        {
            if (cellLimits.leftUpCellisLimit && cellLimits.rightDownCellIsLimit && !cellLimits.rightUpCellisLimit && !cellLimits.leftDownCellIsLimit)
            {
                if (previousVertex.X < 0)
                {
                    throw new Exception("Cannot find next vertex");
                }
                if (previousVertex.X < currentVertex.X || previousVertex.Y > currentVertex.Y)
                {
                    cellLimits.rightUpCellisLimit = true;
                }
                else
                {
                    cellLimits.leftDownCellIsLimit = true;
                }
            }
            if (!cellLimits.leftUpCellisLimit && !cellLimits.rightDownCellIsLimit && cellLimits.rightUpCellisLimit && cellLimits.leftDownCellIsLimit)
            {
                if (previousVertex.X < 0)
                {
                    throw new Exception("Cannot find next vertex");
                }
                if (previousVertex.X > currentVertex.X || previousVertex.Y > currentVertex.Y)
                {
                    cellLimits.leftUpCellisLimit = true;
                }
                else
                {
                    cellLimits.rightDownCellIsLimit = true;
                }
            }
        }

        /// <summary>
        /// At a corner where only the two cells of one diagonal are limits, every edge separates a
        /// limit from a non-limit. One more cell is therefore marked as a limit, chosen from the
        /// direction of arrival from previousVertex, which leaves a single way on. This variant
        /// serves the free-area tracer. It throws when there is no previous vertex to decide with.
        /// </summary>
        private void CheckDiagonalsFreeCells(ref CurrentCellLimits cellLimits, Point currentVertex, Point previousVertex)
        {
            if (cellLimits.leftUpCellisLimit && cellLimits.rightDownCellIsLimit && !cellLimits.rightUpCellisLimit && !cellLimits.leftDownCellIsLimit)
            {
                if (previousVertex.X < 0)
                {
                    throw new Exception("Cannot find next vertex");
                }
                if (previousVertex.X < currentVertex.X || previousVertex.Y > currentVertex.Y)
                {
                    cellLimits.leftDownCellIsLimit = true;
                }
                else
                {
                    cellLimits.rightUpCellisLimit = true;
                }
            }
            if (!cellLimits.leftUpCellisLimit && !cellLimits.rightDownCellIsLimit && cellLimits.rightUpCellisLimit && cellLimits.leftDownCellIsLimit)
            {
                if (previousVertex.X < 0)
                {
                    throw new Exception("Cannot find next vertex");
                }
                if (previousVertex.X > currentVertex.X || previousVertex.Y > currentVertex.Y)
                {
                    cellLimits.rightDownCellIsLimit = true;
                }
                else
                {
                    cellLimits.leftUpCellisLimit = true;
                }
            }
        }
        /// <summary>
        /// Occupied-area counterpart of CheckDiagonalsFreeCells, with the choices mirrored.
        /// Example: at corner (5, 5) with cells (4, 4) and (5, 5) as limits, arriving from (4, 5)
        /// marks the right-up cell (5, 4) as a limit, so GetNextVertexO then turns down to (5, 6)
        /// beside cell (4, 5).
        /// </summary>
        private void CheckDiagonalsOccupiedCells(ref CurrentCellLimits cellLimits, Point currentVertex, Point previousVertex)
        {
            if (cellLimits.leftUpCellisLimit && cellLimits.rightDownCellIsLimit && !cellLimits.rightUpCellisLimit && !cellLimits.leftDownCellIsLimit)
            {
                if (previousVertex.X < 0)
                {
                    throw new Exception("Cannot find next vertex");
                }
                if (previousVertex.X < currentVertex.X || previousVertex.Y > currentVertex.Y)
                {
                    cellLimits.rightUpCellisLimit = true;
                }
                else
                {
                    cellLimits.leftDownCellIsLimit = true;
                }
            }
            if (!cellLimits.leftUpCellisLimit && !cellLimits.rightDownCellIsLimit && cellLimits.rightUpCellisLimit && cellLimits.leftDownCellIsLimit)
            {
                if (previousVertex.X < 0)
                {
                    throw new Exception("Cannot find next vertex");
                }
                if (previousVertex.X < currentVertex.X || previousVertex.Y < currentVertex.Y)
                {
                    cellLimits.rightDownCellIsLimit = true;
                }
                else
                {
                    cellLimits.leftUpCellisLimit = true;
                }
            }
        }


        /// <summary>
        /// A flagArea of 1 selects the occupied-area tracer. Any other value selects the free-area
        /// tracer.
        /// </summary>
        public Point GetNextVertex(List<Point> VertexList, byte[,] cellMatrix, byte flagArea, out bool found, out CellWithDir nextCell)
        {
            if (flagArea == cellOccupiedflag)
                return GetNextVertexO(VertexList, cellMatrix, flagArea, out found, out nextCell);
            else  // flagArea == cellFreeflag
                return GetNextVertexF(VertexList, cellMatrix, flagArea, out found, out nextCell);
        }

        /// <summary>
        /// Orientation counter clockwise for occupied isolated areas
        /// </summary>
        /// <param name="VertexList"></param>
        /// <param name="cellMatrix"></param>
        /// <param name="flagArea"></param>
        /// <param name="found"></param>
        /// <param name="nextCell"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public Point GetNextVertexO(List<Point> VertexList, byte[,] cellMatrix, byte flagArea, out bool found, out CellWithDir nextCell)
        {
            found = true;
            Point trial;
            Point currentVertex = new Point(-1, -1), previousVertex = new Point(-1, -1);
            nextCell = new CellWithDir(new Point(-1, -1), CellWithDir.DirectionFrom.Down);

            if (VertexList.Count > 0) currentVertex = VertexList[VertexList.Count - 1];
            if (VertexList.Count > 1) previousVertex = VertexList[VertexList.Count - 2];

            // Each flag, as named, is true when its neighbour cell lies outside the matrix, and it
            // short-circuits the array read below: leftBorder for cell (X-1, Y-1), rightBorder for
            // (X, Y-1), upBorder for (X-1, Y) and downBorder for (X, Y).
            bool leftBorder = currentVertex.X == 0 || currentVertex.Y == 0;
            bool rightBorder = currentVertex.X == cellMatrix.GetLength(1) || currentVertex.Y == 0;
            bool upBorder = currentVertex.X == 0 || currentVertex.Y == cellMatrix.GetLength(0);
            bool downBorder = currentVertex.X == cellMatrix.GetLength(1) || currentVertex.Y == cellMatrix.GetLength(0);

            // is occupied or has border, the down part
            CurrentCellLimits cellLimits = new CurrentCellLimits();
            // A cell is a limit when it lies outside the matrix or holds any value other than
            // flagArea, done values included.
            cellLimits.leftUpCellisLimit = leftBorder || CellIsNot(cellMatrix[currentVertex.Y - 1, currentVertex.X - 1], flagArea);
            cellLimits.rightUpCellisLimit = rightBorder || CellIsNot(cellMatrix[currentVertex.Y - 1, currentVertex.X], flagArea);
            cellLimits.leftDownCellIsLimit = upBorder || CellIsNot(cellMatrix[currentVertex.Y, currentVertex.X - 1], flagArea);
            cellLimits.rightDownCellIsLimit = downBorder || CellIsNot(cellMatrix[currentVertex.Y, currentVertex.X], flagArea);

            // in case of diagonal
            CheckDiagonalsOccupiedCells(ref cellLimits, currentVertex, previousVertex);

            // is it going down
            trial = new Point(currentVertex.X, currentVertex.Y + 1);
            // Directions are tried in the fixed order down, left, up, right, and never back to
            // previousVertex. The first edge whose two flanking cells differ in limit state is
            // taken, and nextCell is the non-limit cell beside it. Example: at (3, 3), arriving
            // from (2, 3) around a lone cell at (2, 3), only that cell is not a limit, so down
            // succeeds first and returns (3, 4).
            if (previousVertex != trial)
            {
                if (currentVertex.Y < cellMatrix.GetLength(0))
                {
                    if (cellLimits.leftDownCellIsLimit ^ cellLimits.rightDownCellIsLimit)
                    {
                        nextCell.From = CellWithDir.DirectionFrom.Up;
                        if (cellLimits.leftDownCellIsLimit) nextCell.Cell = new Point(currentVertex.X, currentVertex.Y);
                        else nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y);
                        return trial;

                    }
                }
            }

            // is it going left
            trial = new Point(currentVertex.X - 1, currentVertex.Y);
            if (previousVertex != trial)
            {
                if (currentVertex.X > 0)
                {
                    if (cellLimits.leftDownCellIsLimit ^ cellLimits.leftUpCellisLimit)
                    {
                        nextCell.From = CellWithDir.DirectionFrom.Right;
                        if (cellLimits.leftDownCellIsLimit) nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y - 1);
                        else nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y);
                        return trial;
                    }
                }
            }

            // is it going up
            trial = new Point(currentVertex.X, currentVertex.Y - 1);
            if (previousVertex != trial)
            {
                if (currentVertex.Y > 0)
                {
                    if (cellLimits.rightUpCellisLimit ^ cellLimits.leftUpCellisLimit)
                    {
                        nextCell.From = CellWithDir.DirectionFrom.Down;
                        if (cellLimits.rightUpCellisLimit) nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y - 1);
                        else nextCell.Cell = new Point(currentVertex.X, currentVertex.Y - 1);
                        return trial;
                    }
                }
            }

            //it goes right
            trial = new Point(currentVertex.X + 1, currentVertex.Y);
            if (previousVertex != trial)
            {
                if (currentVertex.X < cellMatrix.GetLength(1))
                {
                    if (cellLimits.rightUpCellisLimit ^ cellLimits.rightDownCellIsLimit)
                    {
                        nextCell.From = CellWithDir.DirectionFrom.Left;
                        if (cellLimits.rightUpCellisLimit) nextCell.Cell = new Point(currentVertex.X, currentVertex.Y);
                        else nextCell.Cell = new Point(currentVertex.X, currentVertex.Y - 1);
                        return trial;
                    }
                }
            }

            throw new Exception("Cannot find next vertex");
        }
        /// <summary>
        /// Names the side the trace arrived from: Left when the previous vertex has a smaller X,
        /// Down for a larger Y, Right for a larger X and Up for a smaller Y. Equal points throw.
        /// </summary>
        private CellWithDir.DirectionFrom DirectionFrom(Point previousVertex, Point currentVertex)
        {
            if (previousVertex.X < currentVertex.X) return CellWithDir.DirectionFrom.Left;
            else if (previousVertex.Y > currentVertex.Y) return CellWithDir.DirectionFrom.Down;
            else if (previousVertex.X > currentVertex.X) return CellWithDir.DirectionFrom.Right;
            else if (previousVertex.Y < currentVertex.Y) return CellWithDir.DirectionFrom.Up;
            else throw new Exception("Cannot find DirectionFrom");
        }
        /// <summary>
        /// Orientation counter clockwise for free, or no occupied areas, 
        /// as are internal to the occupied ones holding them by it's perimeter
        /// </summary>
        /// <param name="VertexList"></param>
        /// <param name="cellMatrix"></param>
        /// <param name="flagArea"></param>
        /// <param name="found"></param>
        /// <param name="nextCell"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public Point GetNextVertexF(List<Point> VertexList, byte[,] cellMatrix, byte flagArea, out bool found, out CellWithDir nextCell)
        {
            found = true;
            Point trial;
            Point currentVertex = new Point(-1, -1), previousVertex = new Point(-1, -1);
            nextCell = new CellWithDir(new Point(-1, -1), CellWithDir.DirectionFrom.Down);

            if (VertexList.Count > 0) currentVertex = VertexList[VertexList.Count - 1];
            if (VertexList.Count > 1) previousVertex = VertexList[VertexList.Count - 2];

            bool leftBorder = currentVertex.X == 0 || currentVertex.Y == 0;
            bool rightBorder = currentVertex.X == cellMatrix.GetLength(1) || currentVertex.Y == 0;
            bool upBorder = currentVertex.X == 0 || currentVertex.Y == cellMatrix.GetLength(0);
            bool downBorder = currentVertex.X == cellMatrix.GetLength(1) || currentVertex.Y == cellMatrix.GetLength(0);

            // is occupied or has border, the down part
            CurrentCellLimits cellLimits = new CurrentCellLimits();
            cellLimits.leftUpCellisLimit = leftBorder || CellIsNot(cellMatrix[currentVertex.Y - 1, currentVertex.X - 1], flagArea);
            cellLimits.rightUpCellisLimit = rightBorder || CellIsNot(cellMatrix[currentVertex.Y - 1, currentVertex.X], flagArea);
            cellLimits.leftDownCellIsLimit = upBorder || CellIsNot(cellMatrix[currentVertex.Y, currentVertex.X - 1], flagArea);
            cellLimits.rightDownCellIsLimit = downBorder || CellIsNot(cellMatrix[currentVertex.Y, currentVertex.X], flagArea);

            // in case of diagonal
            CheckDiagonalsFreeCells(ref cellLimits, currentVertex, previousVertex);


            // Unlike GetNextVertexO, the try order depends on the arrival axis. After a vertical
            // step, left and right are tried before up and down; after a horizontal step, up and
            // down come before left and right. Example: arriving from (3, 2) at (3, 3) tries left,
            // right, up, down, and up is excluded as the step back.
            CellWithDir.DirectionFrom[] trials = null;
            switch (DirectionFrom(previousVertex, currentVertex))
            {
                case CellWithDir.DirectionFrom.Up:
                case CellWithDir.DirectionFrom.Down:
                    trials = new CellWithDir.DirectionFrom[] {
                        CellWithDir.DirectionFrom.Left,
                        CellWithDir.DirectionFrom.Right,
                        CellWithDir.DirectionFrom.Up,
                        CellWithDir.DirectionFrom.Down,
                    };
                    break;
                case CellWithDir.DirectionFrom.Left:
                case CellWithDir.DirectionFrom.Right:
                    trials = new CellWithDir.DirectionFrom[] {
                        CellWithDir.DirectionFrom.Up,
                        CellWithDir.DirectionFrom.Down,
                        CellWithDir.DirectionFrom.Left,
                        CellWithDir.DirectionFrom.Right,
                    };
                    break;
            }

            // Each trial uses the same edge test and nextCell choice as GetNextVertexO. A break
            // moves on to the next direction in trials.
            foreach (var trialTyp in trials)
            {
                switch (trialTyp)
                {
                    case CellWithDir.DirectionFrom.Down:
                        // is it going down
                        trial = new Point(currentVertex.X, currentVertex.Y + 1);
                        if (previousVertex != trial)
                        {
                            if (currentVertex.Y < cellMatrix.GetLength(0))
                            {
                                if (cellLimits.leftDownCellIsLimit ^ cellLimits.rightDownCellIsLimit)
                                {
                                    nextCell.From = CellWithDir.DirectionFrom.Up;
                                    if (cellLimits.leftDownCellIsLimit) nextCell.Cell = new Point(currentVertex.X, currentVertex.Y);
                                    else nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y);
                                    return trial;

                                }
                            }
                        }
                        break;
                    case CellWithDir.DirectionFrom.Up:
                        // is it going up
                        trial = new Point(currentVertex.X, currentVertex.Y - 1);
                        if (previousVertex != trial)
                        {
                            if (currentVertex.Y > 0)
                            {
                                if (cellLimits.rightUpCellisLimit ^ cellLimits.leftUpCellisLimit)
                                {
                                    nextCell.From = CellWithDir.DirectionFrom.Down;
                                    if (cellLimits.rightUpCellisLimit) nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y - 1);
                                    else nextCell.Cell = new Point(currentVertex.X, currentVertex.Y - 1);
                                    return trial;
                                }
                            }
                        }
                        break;
                    case CellWithDir.DirectionFrom.Left:
                        // is it going left
                        trial = new Point(currentVertex.X - 1, currentVertex.Y);
                        if (previousVertex != trial)
                        {
                            if (currentVertex.X > 0)
                            {
                                if (cellLimits.leftDownCellIsLimit ^ cellLimits.leftUpCellisLimit)
                                {
                                    nextCell.From = CellWithDir.DirectionFrom.Right;
                                    if (cellLimits.leftDownCellIsLimit) nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y - 1);
                                    else nextCell.Cell = new Point(currentVertex.X - 1, currentVertex.Y);
                                    return trial;
                                }
                            }
                        }
                        break;
                    case CellWithDir.DirectionFrom.Right:
                        //it goes right
                        trial = new Point(currentVertex.X + 1, currentVertex.Y);
                        if (previousVertex != trial)
                        {
                            if (currentVertex.X < cellMatrix.GetLength(1))
                            {
                                if (cellLimits.rightUpCellisLimit ^ cellLimits.rightDownCellIsLimit)
                                {
                                    nextCell.From = CellWithDir.DirectionFrom.Left;
                                    if (cellLimits.rightUpCellisLimit) nextCell.Cell = new Point(currentVertex.X, currentVertex.Y);
                                    else nextCell.Cell = new Point(currentVertex.X, currentVertex.Y - 1);
                                    return trial;
                                }
                            }
                        }
                        break;
                }

            }



            throw new Exception("Cannot find next vertex");
        }

        /// <summary>
        /// to go to the next polygon perimeter, if not previously explored
        /// the returned points are sorted as clock normal orientation to parametrize the peremiter
        /// as an isolated polygon as in the normal one used to describe occupated areas
        /// </summary>
        /// <param name="initCell"></param>
        /// <param name="cellMatrix"></param>
        /// <param name="flagArea"></param>
        /// <returns></returns>
        public List<Point> GetFirstVertex(Point initCell, byte[,] cellMatrix, byte flagArea)
        {
            if ((byte)GetCellValueAt(initCell, cellMatrix) != flagArea)
            {
                throw new Exception("Cannot find next vertex");
            }

            var result = new List<Point>();

            // Sides are checked top (row Y - 1), bottom, left, right. The first side that borders
            // the matrix edge or a cell of another value gives the two corners returned. Example:
            // cell (4, 2) whose upper neighbour differs returns (4, 2) and (5, 2).
            bool touchesUpLimit = initCell.Y == 0 || CellIsNot(cellMatrix[initCell.Y - 1, initCell.X], flagArea);
            if (touchesUpLimit)
            {
                result.Add(initCell);
                result.Add(new Point(initCell.X + 1, initCell.Y));
                return result;
            }

            bool touchesDownLimit = initCell.Y == cellMatrix.GetLength(0) - 1 || CellIsNot(cellMatrix[initCell.Y + 1, initCell.X], flagArea);
            if (touchesDownLimit)
            {
                result.Add(new Point(initCell.X, initCell.Y + 1));
                result.Add(new Point(initCell.X + 1, initCell.Y + 1));
                return result;
            }

            bool touchesLeftLimit = initCell.X == 0 || CellIsNot(cellMatrix[initCell.Y, initCell.X - 1], flagArea);
            if (touchesLeftLimit)
            {
                result.Add(initCell);
                result.Add(new Point(initCell.X, initCell.Y + 1));
                return result;
            }

            bool touchesRightLimit = initCell.X == cellMatrix.GetLength(1) - 1 || CellIsNot(cellMatrix[initCell.Y, initCell.X + 1], flagArea);
            if (touchesRightLimit)
            {
                result.Add(new Point(initCell.X + 1, initCell.Y));
                result.Add(new Point(initCell.X + 1, initCell.Y + 1));
                return result;
            }

            // A cell surrounded on all four sides by flagArea has no side to start from, so the
            // method throws.
            throw new Exception("Cannot find next vertex");

        }

        /// <summary>
        /// To check if the cell has already being included
        /// if the flag is occupied, the occupied flag has value: cellOccupiedflagDone
        /// else the occupied flag has value: cellFreeflagDone
        /// </summary>
        /// <param name="flagArea"></param>
        /// <returns></returns>
        private byte GetOccupiedFlag(byte flagArea)
        {
            if (flagArea == cellOccupiedflag) return cellOccupiedflagDone;
            else return cellFreeflagDone;
        }

        private bool CellIsNot(byte cellValue, byte flagArea)
        {
            return cellValue != flagArea;
        }

        private bool ContainsSegment(List<Point> limits, Point p1, Point p2)
        {
            if (limits == null || limits.Count < 2) return false;
            int index = -1;
            do
            {
                index = limits.IndexOf(p1, index + 1);
                if (index >= 0)
                {
                    if (index < limits.Count - 1 && limits[index + 1] == p2) return true;
                    if (index > 0 && limits[index - 1] == p2) return true;
                }
            } while (index >= 0);
            return false;
        }

        /// <summary>
        /// Queues the left neighbour (X-1, Y) with From Right and returns true, unless that
        /// neighbour is outside the matrix, is already done for flagArea, or the vertical unit edge
        /// (X, Y)-(X, Y+1) between the two cells is part of limits. The neighbour's value is not
        /// checked.
        /// </summary>
        private bool TestGotoLeft(byte[,] cellMatrix, Point currentPos, Dictionary<int, List<SegmentF>> limits, List<CellWithDir> result, byte flagArea)
        {
            if (currentPos.X > 0)
            {
                Point cellToTest = new Point(currentPos.X - 1, currentPos.Y);
                if (!CellExplored(cellMatrix, cellToTest, flagArea))
                {
                    if (limits != null)
                    {
                        Point p1 = new Point(currentPos.X, currentPos.Y);
                        Point p2 = new Point(currentPos.X, currentPos.Y + 1);
                        if (!ContainsSegment(limits, p1, p2))
                        {
                            result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Right));
                            return true;
                        }
                    }
                    else
                    {
                        result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Right));
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Right neighbour (X+1, Y), blocked by the edge (X+1, Y)-(X+1, Y+1). GetUpperBound(1) is
        /// the last column index.
        /// </summary>
        private bool TestGotoRight(byte[,] cellMatrix, Point currentPos, Dictionary<int, List<SegmentF>> limits, List<CellWithDir> result, byte flagArea)
        {
            if (currentPos.X < cellMatrix.GetUpperBound(1))
            {
                Point cellToTest = new Point(currentPos.X + 1, currentPos.Y);
                if (!CellExplored(cellMatrix, cellToTest, flagArea))
                {
                    if (limits != null)
                    {
                        Point p1 = new Point(currentPos.X + 1, currentPos.Y);
                        Point p2 = new Point(currentPos.X + 1, currentPos.Y + 1);
                        if (!ContainsSegment(limits, p1, p2))
                        {
                            result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Left));
                            return true;
                        }
                    }
                    else
                    {
                        result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Left));
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Neighbour (X, Y-1), blocked by the edge (X, Y)-(X+1, Y).
        /// </summary>
        private bool TestGotoUp(byte[,] cellMatrix, Point currentPos, Dictionary<int, List<SegmentF>> limits, List<CellWithDir> result, byte flagArea)
        {
            if (currentPos.Y > 0)
            {
                Point cellToTest = new Point(currentPos.X, currentPos.Y - 1);
                if (!CellExplored(cellMatrix, cellToTest, flagArea))
                {
                    if (limits != null)
                    {
                        Point p1 = new Point(currentPos.X, currentPos.Y);
                        Point p2 = new Point(currentPos.X + 1, currentPos.Y);
                        if (!ContainsSegment(limits, p1, p2))
                        {
                            result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Down));
                            return true;
                        }
                    }
                    else
                    {
                        result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Down));
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Neighbour (X, Y+1), blocked by the edge (X, Y+1)-(X+1, Y+1). GetUpperBound(0) is the
        /// last row index.
        /// </summary>
        private bool TestGotoDown(byte[,] cellMatrix, Point currentPos, Dictionary<int, List<SegmentF>> limits, List<CellWithDir> result, byte flagArea)
        {
            if (currentPos.Y < cellMatrix.GetUpperBound(0))
            {
                Point cellToTest = new Point(currentPos.X, currentPos.Y + 1);
                if (!CellExplored(cellMatrix, cellToTest, flagArea))
                {
                    if (limits != null)
                    {
                        Point p1 = new Point(currentPos.X, currentPos.Y + 1);
                        Point p2 = new Point(currentPos.X + 1, currentPos.Y + 1);
                        if (!ContainsSegment(limits, p1, p2))
                        {
                            result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Up));
                            return true;
                        }
                    }
                    else
                    {
                        result.Add(new CellWithDir(cellToTest, CellWithDir.DirectionFrom.Up));
                        return true;
                    }
                }
            }
            return false;

        }

        private List<CellWithDir> CellsToVisit(byte[,] cellMatrix, LongRectangle rectangleBounds, CellWithDir currentCell, Dictionary<int, List<SegmentF>> limits, byte flagArea)
        {
            return CellsToVisitFromCell(cellMatrix, rectangleBounds, currentCell, limits, flagArea);
        }

        /// <summary>
        /// Collects the neighbours the TestGoto helpers allow that also stay inside
        /// rectangleBounds. Down is the lowest row bound and Up the highest, since Y &lt; Up is
        /// what permits the step to Y + 1.
        /// </summary>
        private List<CellWithDir> CellsToVisitFromCell(byte[,] cellMatrix, LongRectangle rectangleBounds, CellWithDir currentCell, Dictionary<int, List<SegmentF>> limits, byte flagArea)
        {
            List<CellWithDir> result = new List<CellWithDir>();

            Point currentPos = currentCell.Cell;
            bool canGoToLeft = false;
            bool canGoToRight = false;
            bool canGoToUp = false;
            bool canGoToDown = false;

            if (currentPos.X > rectangleBounds.Left)
                canGoToLeft = TestGotoLeft(cellMatrix, currentPos, limits, result, flagArea);
            if (currentPos.X < rectangleBounds.Right)
                canGoToRight = TestGotoRight(cellMatrix, currentPos, limits, result, flagArea);

            if (currentPos.Y < rectangleBounds.Up)
                canGoToDown = TestGotoDown(cellMatrix, currentPos, limits, result, flagArea);
            if (currentPos.Y > rectangleBounds.Down)
                canGoToUp = TestGotoUp(cellMatrix, currentPos, limits, result, flagArea);


            return result;
        }


        /// <summary>
        /// Each edge is filed under the X of both its endpoints, once in each direction. A lookup
        /// under p1.X that matches A = p1 and B = p2 therefore finds the edge in either
        /// orientation. Example: edge (3,5)-(3,6) is found with p1 (3,5), p2 (3,6) and with p1
        /// (3,6), p2 (3,5).
        /// </summary>
        private bool ContainsSegment(Dictionary<int, List<SegmentF>> limits, Point p1, Point p2)
        {
            if (limits == null || limits.Count == 0) return false;
            if (!limits.ContainsKey(p1.X)) return false;
            List<SegmentF> segments = limits[p1.X];
            if (segments.Exists(s => s.A == p1 && s.B == p2)) return true;
            return false;
        }

        /// <summary>
        /// The matrix is indexed [row, column], so Y comes first.
        /// </summary>
        private byte GetCellValueAt(Point p, byte[,] matrix)
        {
            return matrix[p.Y, p.X];
        }

        /// <summary>
        /// Done means the mark for this kind of fill: 3 for a flagArea of 0, 2 for any other
        /// flagArea. The opposite mark counts as not done.
        /// </summary>
        private bool CellExplored(byte[,] cellMatrix, Point p, byte flagArea)
        {
            byte c = cellMatrix[p.Y, p.X];
            if (flagArea == cellFreeflag) return c == cellFreeflagDone;
            else return c == cellOccupiedflagDone;
        }

        /// <summary>
        /// Writes the done mark over whatever the cell held. Cells already carrying the mark are
        /// left as they are, and flag values other than 0 and 1 write nothing.
        /// </summary>
        private void SetCellAsExplored(byte[,] cellMatrix, Point p, byte flagArea)
        {
            if (CellExplored(cellMatrix, p, flagArea)) return;
            if (flagArea == cellOccupiedflag)
            {
                cellMatrix[p.Y, p.X] = cellOccupiedflagDone;
            }
            else if (flagArea == cellFreeflag)
            {
                cellMatrix[p.Y, p.X] = cellFreeflagDone;
            }
        }

        /// <summary>
        /// Turns the outline into edges between consecutive distinct points, adding a closing edge
        /// when the last point differs from the first. Each edge is stored under A.X as A to B and
        /// under B.X as B to A. Example: the ring (0,0), (1,0), (1,1), (0,1), (0,0) gives four
        /// edges and no extra closing one.
        /// </summary>
        private Dictionary<int, List<SegmentF>> GetSegmentsDict(List<Point> limits)
        {
            Dictionary<int, List<SegmentF>> SegmentDict = null;
            if (limits != null)
            {
                List<SegmentF> segments = new List<SegmentF>();

                for (int i = 1; i < limits.Count; i++)
                {
                    if (limits[i - 1] != limits[i])
                        segments.Add(new SegmentF(limits[i - 1], limits[i]));
                }
                if (limits[0] != limits[limits.Count - 1])
                {
                    segments.Add(new SegmentF(limits[limits.Count - 1], limits[0]));
                }
                SegmentDict = new Dictionary<int, List<SegmentF>>();
                for (int i = 0; i < segments.Count; i++)
                {
                    SegmentF segment = segments[i];
                    int key = (int)segment.A.X;
                    if (!SegmentDict.ContainsKey(key)) SegmentDict.Add(key, new List<SegmentF>());
                    SegmentDict[key].Add(segment);
                    key = (int)segment.B.X;
                    if (!SegmentDict.ContainsKey(key)) SegmentDict.Add(key, new List<SegmentF>());
                    SegmentDict[key].Add(new SegmentF(segment.B, segment.A));
                }
            }
            return SegmentDict;
        }

        /// <summary>
        /// Occupancy lookups around grid corner p in the original BinaryMatrix. Each returns false
        /// where its cell would lie outside the matrix. Here rows grow with Y, so LeftDown reads
        /// [Y-1, X-1], LeftUp [Y, X-1], RightDown [Y-1, X] and RightUp [Y, X], in line with
        /// latitude rising with Y.
        /// </summary>
        bool LeftDownOccupied(BinaryMatrix bitmaskMatrix, PointF p)
        {
            if (p.X == 0 || p.Y == 0) return false;
            return bitmaskMatrix[(int)p.Y - 1, (int)p.X - 1];
        }
        bool LeftUpOccupied(BinaryMatrix bitmaskMatrix, PointF p)
        {
            if (p.X == 0 || p.Y == bitmaskMatrix.RowCount) return false;
            return bitmaskMatrix[(int)p.Y, (int)p.X - 1];
        }
        bool RightDownOccupied(BinaryMatrix bitmaskMatrix, PointF p)
        {
            if (p.X == bitmaskMatrix.ColCount || p.Y == 0) return false;
            return bitmaskMatrix[(int)p.Y - 1, (int)p.X];
        }
        bool RightUpOccupied(BinaryMatrix bitmaskMatrix, PointF p)
        {
            if (p.X == bitmaskMatrix.ColCount || p.Y == bitmaskMatrix.RowCount) return false;
            return bitmaskMatrix[(int)p.Y, (int)p.X];
        }

        /// <summary>
        /// Shifts the already converted finalP by internOffset according to which of the four cells
        /// around grid corner p are occupied. With three occupied cells it moves diagonally away
        /// from the free one. With one occupied cell it moves diagonally toward it, for example
        /// only right-down gives (+internOffset, -internOffset). With two side-by-side cells it
        /// moves straight toward them. With none or all occupied it does not move.
        /// </summary>
        private void AdjustVertex(PointF p, PointF antPoint, BinaryMatrix bitmaskMatrix, ref PointF finalP, float internOffset)
        {
            bool LUocp = LeftUpOccupied(bitmaskMatrix, p);
            bool LDocp = LeftDownOccupied(bitmaskMatrix, p);
            bool RUocp = RightUpOccupied(bitmaskMatrix, p);
            bool RDocp = RightDownOccupied(bitmaskMatrix, p);

            float xAdjust = 0;
            float yAdjust = 0;
            if (!LUocp && LDocp && RUocp && RDocp)
            {
                xAdjust = internOffset;
                yAdjust = -internOffset;
            }
            else if (LUocp && LDocp && !RUocp && RDocp)
            {
                xAdjust = -internOffset;
                yAdjust = -internOffset;
            }
            else if (LUocp && !LDocp && RUocp && RDocp)
            {
                xAdjust = internOffset;
                yAdjust = internOffset;
            }
            else if (LUocp && LDocp && RUocp && !RDocp)
            {
                xAdjust = -internOffset;
                yAdjust = internOffset;
            }
            else if (!LUocp && !LDocp && !RUocp && RDocp)
            {
                xAdjust = internOffset;
                yAdjust = -internOffset;
            }
            else if (!LUocp && LDocp && !RUocp && !RDocp)
            {
                xAdjust = -internOffset;
                yAdjust = -internOffset;
            }
            else if (!LUocp && !LDocp && RUocp && !RDocp)
            {
                xAdjust = internOffset;
                yAdjust = internOffset;
            }
            else if (LUocp && !LDocp && !RUocp && !RDocp)
            {
                xAdjust = -internOffset;
                yAdjust = internOffset;
            }
            else if (LUocp && LDocp && !RUocp && !RDocp)
            {
                xAdjust = -internOffset;
                yAdjust = 0;
            }
            else if (!LUocp && !LDocp && RUocp && RDocp)
            {
                xAdjust = internOffset;
                yAdjust = 0;
            }
            else if (!LUocp && LDocp && !RUocp && RDocp)
            {
                xAdjust = 0;
                yAdjust = -internOffset;
            }
            else if (LUocp && !LDocp && RUocp && !RDocp)
            {
                xAdjust = 0;
                yAdjust = internOffset;
            }
            else if (LUocp && !LDocp && !RUocp && RDocp)
            {
                // Diagonal pair left-up and right-down: one of the two cells is chosen from the
                // previous grid vertex antPoint. Arriving vertically from a smaller Y, or
                // horizontally from a larger X, shifts toward the right-down cell; the other
                // arrivals shift toward the left-up cell.
                if (antPoint.X == p.X)
                {
                    if (antPoint.Y < p.Y)
                    {
                        xAdjust = internOffset;
                        yAdjust = -internOffset;
                    }
                    else
                    {
                        xAdjust = -internOffset;
                        yAdjust = internOffset;
                    }
                }
                else
                {
                    if (antPoint.X < p.X)
                    {
                        xAdjust = -internOffset;
                        yAdjust = internOffset;
                    }
                    else
                    {
                        xAdjust = internOffset;
                        yAdjust = -internOffset;
                    }
                }
            }
            else if (!LUocp && LDocp && RUocp && !RDocp)
            {
                // Diagonal pair left-down and right-up: arriving from a smaller Y or a smaller X
                // shifts toward the left-down cell; otherwise the shift goes toward the right-up
                // cell.
                if (antPoint.X == p.X)
                {
                    if (antPoint.Y < p.Y)
                    {
                        xAdjust = -internOffset;
                        yAdjust = -internOffset;
                    }
                    else
                    {
                        xAdjust = internOffset;
                        yAdjust = internOffset;
                    }
                }
                else
                {
                    if (antPoint.X < p.X)
                    {
                        xAdjust = -internOffset;
                        yAdjust = -internOffset;
                    }
                    else
                    {
                        xAdjust = internOffset;
                        yAdjust = internOffset;
                    }
                }
            }

            finalP.X = finalP.X + xAdjust;
            finalP.Y = finalP.Y + yAdjust;
        }

        /// <summary>
        /// Merges holes that share at least one point. Each hole i is compared with the holes after
        /// it; on the first one sharing a point, the merged ring is stored at position j and
        /// position i is set to null, so the merged ring can still meet holes beyond j. The nulls
        /// are removed at the end. Fewer than two holes returns at once.
        /// </summary>
        public static void SimplifyHoles(ExPolygonF poly)
        {
            if (poly.holes == null || poly.holes.Count < 2) return;
            for (int i = 0; i < poly.holes.Count; i++)
            {
                List<PointF> hole = poly.holes[i];
                for (int j = i + 1; j < poly.holes.Count; j++)
                {
                    List<PointF> hole2 = poly.holes[j];
                    if (poly.holes[i].Exists(p => hole2.Contains(p)))
                    {
                        hole = MergeHoles(poly.holes[i], hole2);
                        poly.holes[j] = hole;
                        poly.holes[i] = null;
                        break;
                    }
                }
            }
            poly.holes = poly.holes.Where(h => h != null).ToList();
        }

        /// <summary>
        /// Splices h2 into h1 at their first common point p. h2 is rotated to start at p,
        /// simplified and closed with p. It is reversed when it reaches p along the other axis than
        /// h1 does, then inserted before p in h1. h1 is changed in place by InsertRange, and the
        /// result of SimplifyPointList on it is returned.
        /// </summary>
        public static List<PointF> MergeHoles(List<PointF> h1, List<PointF> h2)
        {
            PointF p = h1.First(pt => h2.Contains(pt));
            int iD2 = h2.IndexOf(p);
            List<PointF> hole2b = new List<PointF>();
            // Rotation example: h2 = [a, b, p, c] with p at index 2 becomes [p, c, a, b].
            for (int ii = 0; ii < h2.Count; ii++)
            {
                hole2b.Add(h2[iD2]);
                iD2 = iD2 == h2.Count - 1 ? 0 : iD2 + 1;
            }
            hole2b = ExPolygonF.SimplifyPointList(hole2b); // retain 1 repeated vertex just to find the direction
            hole2b.Add(p);
            // direction1 and direction2 name the side from which each ring arrives at p.
            CellWithDir.DirectionFrom direction1 = DirectionFrom(h1, p);
            CellWithDir.DirectionFrom direction2 = DirectionFrom(hole2b, p);
            switch (direction1)
            {
                case CellWithDir.DirectionFrom.Left:
                case CellWithDir.DirectionFrom.Right:
                    if (direction2 == CellWithDir.DirectionFrom.Up || direction2 == CellWithDir.DirectionFrom.Down) hole2b.Reverse();
                    break;
                case CellWithDir.DirectionFrom.Up:
                case CellWithDir.DirectionFrom.Down:
                    if (direction2 == CellWithDir.DirectionFrom.Left || direction2 == CellWithDir.DirectionFrom.Right) hole2b.Reverse();
                    break;
                default:
                    break;
            }
            // hole2b starts and ends with p and goes in before h1's own p, so h1 runs from its
            // predecessor of p through all of h2 and back to p.
            iD2 = h1.IndexOf(p);
            h1.InsertRange(iD2, hole2b);
            h1 = ExPolygonF.SimplifyPointList(h1); // remove repeated vertex

            return h1;
        }


        /// <summary>
        /// Finds the nearest point before the first occurrence of p that differs from p, wrapping
        /// from the start of the list to its end, and names the side it lies on: Left for a smaller
        /// X, Right for a larger X, Up for a smaller Y and Down for a larger Y. Example: in [(0,0),
        /// (2,0), (2,0), (2,3)] with p = (2,0) the point found is (0,0), so the result is Left.
        /// </summary>
        private static CellWithDir.DirectionFrom DirectionFrom(List<PointF> h, PointF p)
        {
            PointF p2;
            int indPoint = h.IndexOf(p);
            while (h[indPoint] == p)
            {
                if (indPoint > 0) indPoint--;
                else indPoint = h.Count - 1;
            }
            p2 = h[indPoint];
            if (p.X > p2.X) return CellWithDir.DirectionFrom.Left;
            else if (p.X < p2.X) return CellWithDir.DirectionFrom.Right;
            else if (p.Y > p2.Y) return CellWithDir.DirectionFrom.Up;
            else if (p.Y < p2.Y) return CellWithDir.DirectionFrom.Down;
            return CellWithDir.DirectionFrom.Down;
        }

        /// <summary>
        /// Class to index a cell with the direction to go
        /// to the perimetral following
        /// </summary>
        public class CellWithDir
        {
            /// <summary>
            /// Column X and row Y of the cell. The tracers overwrite this field, and From, on the
            /// nextCell instance they return.
            /// </summary>
            public Point Cell;
            // follow counter clock orientation
            public DirectionFrom From;

            public CellWithDir(Point Cell, DirectionFrom From)
            {
                this.Cell = Cell;
                this.From = From;
            }

            /// <summary>
            /// The first segment to follow the perimeter
            /// in its first orientation
            /// </summary>
            /// <returns></returns>
            public List<Point> GetFirstSegment()
            {
                // Returns the two corners of the side named by From, in increasing order: Up gives
                // the edge at row Y, Down the edge at row Y + 1, Left the edge at column X and
                // Right the edge at column X + 1. Example: cell (2, 3) with From Up gives (2, 3)
                // and (3, 3).
                List<Point> result = new List<Point>();
                switch (this.From)
                {
                    case DirectionFrom.Down:
                        result.Add(new Point(Cell.X, Cell.Y + 1));
                        result.Add(new Point(Cell.X + 1, Cell.Y + 1));
                        break;
                    case DirectionFrom.Up:
                        result.Add(new Point(Cell.X, Cell.Y));
                        result.Add(new Point(Cell.X + 1, Cell.Y));
                        break;
                    case DirectionFrom.Left:
                        result.Add(new Point(Cell.X, Cell.Y));
                        result.Add(new Point(Cell.X, Cell.Y + 1));
                        break;
                    case DirectionFrom.Right:
                        result.Add(new Point(Cell.X + 1, Cell.Y));
                        result.Add(new Point(Cell.X + 1, Cell.Y + 1));
                        break;
                }
                return result;
            }

            public enum DirectionFrom
            {
                Left,
                Up,
                Right,
                Down,
            }
        }
    }
}
