/*
 * Loads an ESRI ASCII grid into an in-memory matrix, answers point lookups, traces cells at or
 * above a cutoff into polygons, and writes matrices back out as ASC or CSV. CheckESRIHeader
 * validates the first non-empty lines. ReadFromFile calls it, parses the header again into the
 * instance, and fills the matrix from the last text line upward with one task per line, so matrix
 * row 0 is the southern edge. Coordinate lookups map longitude and latitude through the lower-left
 * corner and cell size to a (row, column) pair. The static exporters take [column, row] arrays,
 * build row text in batches of parallel tasks and append the rows from north to south, with
 * progress and cancellation going through the shared wait form or a status object.
 */
using ClipperLib;
using System;
using System.Collections.Concurrent;
using ModestRLib;
using ModestRLib.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestRLib.Rasters;
using static TorleNo.TaskUtils;
using System.Text;
using System.Windows.Forms;
using MatrixUtils;

namespace TorleNo
{
    public class ESRIASCMatrix
    {
        /// <summary>
        /// Read by the polling loop in GetAreasNEW and by the Parallel.For workers in GetAreasOLD
        /// while other code sets it, so it is volatile. Each area or sampling method resets it to
        /// false on entry.
        /// </summary>
        volatile private bool Canceled = false;

        /// <summary>
        /// Header values only, with no data matrix, so callers can check a file's extent and size
        /// before loading it. CellSizeMinutes is filled only by CheckESRIHeader, after the cell
        /// size has been snapped.
        /// </summary>
        public class ESRIASCHeader
        {
            public int ncols;
            public int nrows;
            public double xllcorner;
            public double yllcorner;
            public double CellsizeDegrees;
            public double CellSizeMinutes;
            public double NODATA_value = -9999;

            public double BottomCornerLat
            {
                get
                {
                    return this.yllcorner;
                }
            }

            public double TopCornerLat
            {
                get
                {
                    // Rounding to 8 decimals removes floating-point noise from corner + count ×
                    // cellsize. For example, 0 + 3 × 0.1 gives 0.30000000000000004, which this
                    // returns as 0.3.
                    return Math.Round(this.yllcorner + this.nrows * this.CellsizeDegrees, 8);
                }
            }

            public double LeftCornerLong
            {
                get
                {
                    return this.xllcorner;
                }
            }

            public double RightCornerLong
            {
                get
                {
                    return Math.Round(this.xllcorner + this.ncols * this.CellsizeDegrees, 8);
                }
            }

            /// <summary>
            /// CoordsRectangle takes left, right, top and bottom in that order, the same order the
            /// instance getBounds uses.
            /// </summary>
            public CoordsRectangle getBounds()
            {
                CoordsRectangle areaPre = new CoordsRectangle(LeftCornerLong, RightCornerLong, TopCornerLat, BottomCornerLat);
                return areaPre;
            }

            public bool TestRasterLargeSize(Form owner, bool showMessage, string filename)
            {
                DialogResult resp;
                // Overload with no Cancel button, for callers that only need the size test; the
                // dialog result is discarded.
                return TestRasterLargeSize(owner, showMessage, false, filename, out resp);
            }

            /// <summary>
            /// Returns true for a raster finer than 5 arc-minutes with more than ten million cells,
            /// optionally after showing a warning. resp stays OK unless the warning is shown with
            /// OK/Cancel and the user picks Cancel, so callers can abort only when allowCancel is
            /// set.
            /// </summary>
            public bool TestRasterLargeSize(Form owner, bool showMessage, bool allowCancel, string filename, out DialogResult resp)
            {
                long numcells = this.ncols * this.nrows;
                resp = DialogResult.OK;
                if (this.CellSizeMinutes < 5 && numcells > 10000000)
                {
                    if (showMessage)
                    {
                        MessageBoxButtons buttons = MessageBoxButtons.OK;
                        if (allowCancel) buttons = MessageBoxButtons.OKCancel;
                        resp = MessageBoxWF.Show(owner, "Warning: ESRI ASC file " + filename + " has a cell size lower than 5'. ModestR is optimized for precisions >=5', so using this file can significantly slow down the system.", "Warning", buttons, MessageBoxIcon.Warning);
                    }
                    return true;
                }
                else return false;
            }

        }

        /// <summary>
        /// Static, so it is shared by every load. ReadFromFile clears it at the start, and any row
        /// task sets it when the wait form reports a cancel.
        /// </summary>
        public static bool ImportationCancelled = false;

        public static bool CheckESRIHeader(System.Collections.Generic.List<string> rawDataO, out ESRIASCHeader headerData)
        {
            try
            {
                System.Globalization.NumberFormatInfo formato = new System.Globalization.NumberFormatInfo();
                formato.NumberDecimalSeparator = ".";

                List<string> rawData = new List<string>();
                int krd = 0, kro = 0;
                // krd counts the lines kept and kro walks the source list, so blank lines are
                // skipped without using up the ten-line budget.
                while (krd < 10 && krd < rawDataO.Count)
                {
                    if (!string.IsNullOrEmpty(rawDataO[kro]))
                    {
                        rawData.Add(rawDataO[kro].ToLower());
                        krd++;
                    }
                    kro++;
                }

                if (rawData.Count < 5) throw new Exception("File doesn't seem to have a valid ESRI ASC format");
                int ncols = int.Parse(rawData[0].Replace("ncols", "").Trim());
                int nrows = int.Parse(rawData[1].Replace("nrows", "").Trim());

                ESRIASCHeader result = new ESRIASCHeader();
                result.ncols = ncols;
                result.nrows = nrows;
                result.xllcorner = double.Parse(rawData[2].Replace("xllcorner", "").Trim(), formato);
                result.yllcorner = double.Parse(rawData[3].Replace("yllcorner", "").Trim(), formato);
                result.CellsizeDegrees = double.Parse(rawData[4].Replace("cellsize", "").Trim(), formato);

                if (rawData[5].ToLower().Contains("nodata_value"))
                {
                    result.NODATA_value = double.Parse(rawData[5].Replace("nodata_value", "").Trim(), formato);
                }
                else
                {
                    result.NODATA_value = DEFAULT_NODATA_VALUE;
                }

                // Adjust the cellsize
                double verif = result.CellsizeDegrees * result.ncols;
                // Keeps only the fractional part of cellsize × ncols. For example, 0.08333333 ×
                // 432 = 35.99999856, whose fraction 0.99999856 lies in (0.9999, 1), so the cell
                // size becomes Round(35.99999856) / 432 = 36 / 432 = 0.0833333… and the grid spans
                // a whole number of degrees.
                verif = verif - Math.Truncate(verif);
                if (verif < 1 && verif > 0.9999)
                {
                    result.CellsizeDegrees = Math.Round(result.CellsizeDegrees * result.ncols) / result.ncols;
                }

                // Check consistence
                int ncells = (int) (result.ncols * result.CellsizeDegrees * result.nrows * result.CellsizeDegrees);
                // The product is the grid's area in square degrees, so anything above 360 × 180 =
                // 64800 cannot fit on the globe.
                if (ncells > 360 * 180) throw new Exception("Number of cells exceeding a world map.");
                if (result.xllcorner < -180 || result.xllcorner > 180) throw new Exception("xllcorner value out of range.");
                if (result.yllcorner < -90 || result.yllcorner > 90) throw new Exception("yllcorner value out of range.");
                // nrows × cellsize is the height in degrees, truncated to int. Added to yllcorner,
                // it must not pass the north pole. The next check does the same for the width
                // against longitude 180.
                ncells = (int)(result.nrows * result.CellsizeDegrees);
                if (Math.Truncate(result.yllcorner + ncells) > 90) throw new Exception("Number of rows out of range.");
                ncells = (int)(result.ncols * result.CellsizeDegrees);
                if (Math.Truncate(result.xllcorner + ncells) > 180) throw new Exception("Number of columns out of range.");

                // Only tested for precision of >=1 minute
                if (result.CellsizeDegrees < 1.0 / 60.0)
                {
                    throw new Exception("ModestR currently only supports rasters with a precision equal or greater than 1 minute.");
                }

                // AdjustCellSize also snaps to the nearest tenth of a minute, so CellSizeMinutes
                // can differ slightly from CellsizeDegrees × 60.
                result.CellSizeMinutes = AdjustCellSize(result.CellsizeDegrees, result.ncols) * 60;

                headerData = result;
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including the checks above, reaches the caller as a single
                // exception type with a common prefix.
                throw new Exception("Error reading ESRI ASCI file. " + ex.Message);
            }
        }

        public double BottomCornerLat
        {
            get
            { return yllcorner; }
        }

        public double TopCornerLat
        {
            get
            { 
                // Same rounding as the header's TopCornerLat, using the cell size already snapped
                // during loading.
                return Math.Round(yllcorner + nrows * cellsize, 8); }
        }

        public double LeftCornerLong
        {
            get
            {
                return xllcorner;
            }
        }

        public double RightCornerLong
        {
            get
            {
                return Math.Round(xllcorner + ncols * cellsize, 8);
            }
        }


        public CoordsRectangle getBounds()
        {
            CoordsRectangle areaPre = new CoordsRectangle(LeftCornerLong, RightCornerLong, TopCornerLat, BottomCornerLat);
            return areaPre;
        }
        
        /// <summary>
        /// Reads only until ten non-empty lines are collected, then applies the same validation as
        /// a full load, so large files can be checked cheaply.
        /// </summary>
        public static bool CheckESRIFile(string filename, out ESRIASCHeader headerData)
        {
            List<string> rawData = new List<string>();
            try
            {
                string line;
                System.IO.StreamReader file =
                   new System.IO.StreamReader(filename);
                int krd = 0;
                // The krd test comes after ReadLine, so one extra line may be read and dropped
                // once ten lines have been kept.
                while ((line = file.ReadLine()) != null && krd < 10)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        rawData.Add(line);
                        krd ++;
                    }
                }
                file.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Error reading ESRI ASCI file. " + ex.Message);
            }
            return CheckESRIHeader(rawData, out headerData);
        }

        /// <summary>
        /// Matrix is stored [row, column] with row 0 at the south edge. Passing false gives the
        /// [column, row] layout the exporters index as [icol, row].
        /// </summary>
        public double[,] getMatrix(bool latitudeOnRows = true)
        {
            if (latitudeOnRows)
                return Matrix;
            else return MatrixCalculus.MatrixTranspose(Matrix);
        }

        /// <summary>
        /// Reads the whole file, validates the header, then parses every data token into Matrix.
        /// Cells equal to NODATA_value are left as NaN. Min, max and non-null count are updated as
        /// values arrive. Throws if the token count is not ncols × nrows.
        /// </summary>
        public static ESRIASCMatrix ReadFromFile(string file, bool showWait, bool allowCancel)
        {
            try
            {
                ImportationCancelled = false;

                System.Globalization.NumberFormatInfo formato = new System.Globalization.NumberFormatInfo();
                formato.NumberDecimalSeparator = ".";

                List<string> rawInData = Utils.ReadFromTextFile(file, null);
                rawInData.RemoveAll(op => op.Trim() == "");

                // Only the header area is lowercased. Data lines are left unchanged because they
                // are parsed as numbers.
                for (int ksline = 0; ksline < 10; ksline++)
                {
                    if (ksline < rawInData.Count()) rawInData[ksline] = rawInData[ksline].ToLower();
                }

                ESRIASCHeader headerData;
                // Used only as a validation gate. It throws on a bad header, and its result is not
                // used because the fields are parsed again below.
                CheckESRIHeader(rawInData, out headerData);

                ESRIASCMatrix result = new ESRIASCMatrix();
                result.ncols = int.Parse(rawInData[0].Replace("ncols", "").Trim());
                result.nrows = int.Parse(rawInData[1].Replace("nrows", "").Trim());
                result.xllcorner = double.Parse(rawInData[2].Replace("xllcorner","").Trim(), formato);
                result.yllcorner = double.Parse(rawInData[3].Replace("yllcorner", "").Trim(), formato);
                result.cellsize = double.Parse(rawInData[4].Replace("cellsize", "").Trim(), formato);
                // The raw cell size is snapped before any coordinate maths, so bounds and lookups
                // use the same value as the header check.
                result.cellsize = AdjustCellSize(result.cellsize, result.ncols);

                if (rawInData[5].ToLower().Contains("nodata_value"))
                {
                    result.NODATA_value = double.Parse(rawInData[5].Replace("nodata_value", "").Trim(), formato);
                }
                else
                {
                    result.NODATA_value = DEFAULT_NODATA_VALUE;
                    // An empty placeholder at index 5 keeps data at index 6 when the nodata line
                    // is missing. The data loop stops before index 6, so the placeholder is never
                    // parsed.
                    rawInData.Insert(5, "");
                }
                // Pre-filling with NaN lets nodata cells, which are never written, read as NaN in
                // getValueAtCoords and in the exporters.
                result.Matrix = new double[result.nrows, result.ncols];
                result.nonNullValues = 0;
                Parallel.For(0, result.nrows, i =>
                {
                    for (int j = 0; j < result.ncols; j++) result.Matrix[i, j] = double.NaN;
                });

                

                int totalLines = rawInData.Count();
                if (showWait)
                {
                    WaitformThreaded.SetPanelProgressBar(
                      "Reading ASC file " + System.IO.Path.GetFileNameWithoutExtension(file) + Environment.NewLine + "Please wait...",
                      totalLines, 0, allowCancel, true);
                }
                // p counts tokens already assigned. nrow and ncol give the cell where the next
                // line's last token goes, starting at the bottom-right cell (row 0, column
                // ncols-1).
                int p = 0, nrow = 0, ncol = result.ncols-1;
                List<Task> tasksrows = new List<Task>();
                // ESRI files list the northern row first. Walking lines from the end, and tokens
                // from right to left within a line, places the file's last row in matrix row 0
                // while keeping column order.
                for (int ksline = rawInData.Count()-1; ksline >= 6; ksline--)
                {
                    string[] sdata = rawInData[ksline].Split(new[] { ' ', '\n', '\t', '\r' },StringSplitOptions.RemoveEmptyEntries);
                    if (sdata == null || sdata.Count() == 0)
                    {
                        continue;
                    }
                    int ndatadatamax = sdata.Count();
                    // Each task gets its own copy of the start position, so later updates to nrow
                    // and ncol on this thread cannot change a task that is already running.
                    int[] paruta = new int[3] { ndatadatamax, nrow, ncol };
                    

                    // For performance only Z values parallelized, 
                    // althopugh should be as fast with similar files of spted the reading of a row
                    Task trow = new Task(rowparams =>
                        {
                            int localndata = (rowparams as int[])[0];
                            int localnrow = (rowparams as int[])[1];
                            int localncol = (rowparams as int[])[2];
                            // Fills leftward from the start cell and wraps to column ncols-1 of
                            // the next row up. Because of this, a text line need not match one
                            // raster row.
                            for (int ndata = localndata-1; ndata >=0; ndata--)
                            {
                                // Checked once per token, so a cancel stops the task partway
                                // through its line. The static flag records that the load was
                                // cancelled.
                                if (allowCancel && ActiveWaitForm.Cancel)
                                {
                                    ImportationCancelled = true;
                                    return;
                                }
                                string sdatatemp = sdata[ndata];
                                double ldata = double.Parse(sdatatemp.Trim(), formato);
                                if (ldata != result.NODATA_value)
                                {
                                    // Several row tasks run at once. The count is updated with
                                    // Interlocked, and the lock on the instance keeps the min/max
                                    // read-and-write pairs atomic.
                                    System.Threading.Interlocked.Increment(ref result.nonNullValues);
                                    result.Matrix[localnrow, localncol] = ldata;
                                    lock (result)
                                    {
                                        result._MaxValue = (ldata > result.MaxValue ? ldata : result.MaxValue);
                                        result._MinValue = (ldata < result.MinValue ? ldata : result.MinValue);
                                    }
                                }

                                localncol--;
                                if (localncol < 0)
                                {
                                    localncol = result.ncols - 1;
                                    localnrow++;
                                }
                            }
                        },
                        paruta
                    );
                    trow.Start();
                    tasksrows.Add(trow);
                    // Next start position from the running total. With ncols = 4, a first line of
                    // 6 tokens fills (0,3),(0,2),(0,1),(0,0),(1,3),(1,2). Then p = 6 gives nrow =
                    // 6/4 = 1 and ncol = 4-1-6%4 = 1, so the next line starts at (1,1).
                    p += ndatadatamax;
                    nrow = p / result.ncols;
                    ncol = result.ncols - 1 - p % result.ncols;

                    if (showWait) WaitformThreaded.SetPanelProgressBar(
                        "Reading ASC file " + System.IO.Path.GetFileNameWithoutExtension(file) + ". Please wait...",
                        totalLines, totalLines - ksline, allowCancel, true);

                }
                
                Task.WaitAll(tasksrows.ToArray());
                // Too few tokens would leave cells at NaN, and too many would index past the
                // matrix inside a task, so the total must equal ncols × nrows.
                if (p != result.ncols * result.nrows)
                {
                    throw new Exception("Error reading ESRI ASCI file. Number of data don't match expected");
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("Error reading ESRI ASCI file. " + ex.Message);
            }
        }

        /// <summary>
        /// Two snaps in a row. The first makes cellsize × ncols an integer when it is within 0.0001
        /// of one. The second rounds to the nearest tenth of a minute when within 0.0001 degrees.
        /// For example, 0.0833 gives 4.998' → 5.0' → 0.0833333…, a difference of 0.0000333, so 5'
        /// is used.
        /// </summary>
        private static double AdjustCellSize(double cellsize, int ncols)
        {
            // Adjust the cellsize
            double verif = cellsize * ncols;
            verif = verif - Math.Truncate(verif);
            if (verif < 1 && verif > 0.9999)
            {
                cellsize = Math.Round(cellsize * ncols) / ncols;
            }
            double verif2 = Math.Round(cellsize * 60, 1)/60;
            if (Math.Abs(cellsize - verif2) < 0.0001)
                cellsize = verif2;
                
            return cellsize;
        }

        public double CellSizeMinutes
        {
            get
            {
                double toshow = 60 * this.cellsize;
                return toshow;
            }
        }

        /// <summary>
        /// Returns a Point whose X is the row and whose Y is the column, or (-1,-1) outside the
        /// grid extent. Row 0 is the southern edge, matching the bottom-up load.
        /// </summary>
        public System.Drawing.Point getInternalPosAtCoords(double longitude, double latitude)
        {
            System.Drawing.Point notfound = new System.Drawing.Point(-1, -1);
            if (longitude < xllcorner) return notfound;
            else if (latitude < yllcorner) return notfound;
            else if (longitude > xllcorner + ColCount * CellSizeMinutes / 60) return notfound;
            else if (latitude > yllcorner + RowCount * CellSizeMinutes / 60) return notfound;
            else
            {
                // Offsets are in minutes and are divided by the cell size in minutes. For example,
                // with xllcorner -10 and 5' cells, longitude -9.5 is 30 minutes in, so column 30/5
                // = 6.
                double minCol = (longitude - xllcorner) * 60;
                double minRow = (latitude - yllcorner) * 60;
                minCol = (int)(minCol / CellSizeMinutes);
                minRow = (int)(minRow / CellSizeMinutes);
                if (minCol > ColCount) return notfound;
                else if (minRow > RowCount) return notfound;
                else {
                    // A point exactly on the east or north boundary gives index == count and is
                    // moved into the last cell instead of being rejected.
                    if (minCol == ColCount) minCol--;
                    if (minRow == RowCount) minRow--;
                    return new System.Drawing.Point((int)minRow, (int)minCol);
                }
            }
        }

        /// <summary>
        /// NaN means either outside the extent or a nodata cell, because nodata cells keep their
        /// NaN fill.
        /// </summary>
        public double getValueAtCoords(double longitude, double latitude)
        {
            System.Drawing.Point position = getInternalPosAtCoords(longitude, latitude);
            if (position.X < 0 || position.Y < 0) return double.NaN;
            else return getValueAtMatrixPos(position.X, position.Y);
        }

        /// <summary>
        /// No bounds check. Indices are row then column, the order getInternalPosAtCoords returns
        /// in X and Y.
        /// </summary>
        public double getValueAtMatrixPos(int irowCoord, int icolCoord)
        {
            return Matrix[irowCoord, icolCoord];
        }

        public int ColCount
        {
            get { return this.ncols; }
        }

        public int RowCount
        {
            get { return this.nrows; }
        }

        /// <summary>
        /// Until a value is loaded this holds double.MaxValue, and MaxValue holds double.MinValue.
        /// An all-nodata raster therefore reports min greater than max.
        /// </summary>
        public double MinValue
        {
            get { return this._MinValue;  }
        }

        public double MaxValue
        {
            get { return this._MaxValue; }
        }

        /// <summary>
        /// Incremented with Interlocked during loading, so it counts cells whose value differed
        /// from NODATA_value.
        /// </summary>
        private int nonNullValues = 0;
        public int NonNullValues
        {
            get 
            { return nonNullValues; } 
        }

        private double _MaxValue = double.MinValue;
        private double _MinValue = double.MaxValue;

        private int ncols;
        private int nrows;
        public double xllcorner;
        public double yllcorner;
        public double cellsize;
        public double NODATA_value;

        private const bool MAXLIMIT1MINUTEPRECISION = true;
        public const int DEFAULT_NODATA_VALUE = -9999;
        
        /// <summary>
        /// Indexed [row, column] with nrows × ncols cells. It is filled only by ReadFromFile and is
        /// null on an instance built any other way.
        /// </summary>
        private double[,] Matrix;

        /// <summary>
        /// Boxed as the task state, so each export task gets its own copy of the row index.
        /// NumThreads is the number of row tasks started before a batch is waited on and written.
        /// </summary>
        private struct DataForExportingRow
        {
            public int row;
            public const int NumThreads = 40;
        }
        /// <summary>
        /// Delegates to the polygon-detector implementation.
        /// </summary>
        public List<ExPolygonF> GetAreas(double cutoffValue, bool showWait, ref bool _allowCancel)
        {
            return GetAreasNEW(cutoffValue, showWait, ref _allowCancel);
        }
        /// <summary>
        /// Runs polygon detection on a separate task and polls it every 100 ms to update the wait
        /// form and pass on cancellation. On return, _allowCancel no longer holds the input option
        /// but whether the run was cancelled, and the result is null in that case.
        /// </summary>
        public List<ExPolygonF> GetAreasNEW(double cutoffValue, bool showWait, ref bool _allowCancel)
        {
            this.Canceled = false;

            if (showWait)
            {
                WaitformThreaded.SetPanelProgressBar(
                    "Calculating occupied areas. Please wait...", nrows, 0, _allowCancel, true);
            }
            DetectorPolys detecto = new DetectorPolys();
            // Reduces the matrix to a bit grid using cutoffValue. The detector gets the grid's
            // bounds and cell size to turn cell outlines into geographic polygons.
            BinaryMatrix bitmatrix = BinaryMatrix.FromDataMatrix(Matrix, cutoffValue);
            ExternCancelation cancelTask = new ExternCancelation();
            Task<List<ExPolygonF>> taskp = new Task<List<ExPolygonF>>(() =>
            {
                return detecto.DetectPolygonsInBitMatrix(bitmatrix, getBounds(), CellSizeMinutes, ref cancelTask);
            });
            taskp.Start();
            while(!taskp.Wait(100))
            {
                if (showWait)
                {
                    if (_allowCancel && ActiveWaitForm.Cancel)
                    {
                        this.Canceled = true;
                    }
                    else
                        WaitformThreaded.SetPanelWorkingBar("Calculating occupied areas. Please wait.....", _allowCancel, _allowCancel);
                }
                if (this.Canceled)
                    cancelTask.Cancel = true;
            }
            _allowCancel = Canceled;
            if (this.Canceled)
                return null;
            else return taskp.Result;
        }

        /// <summary>
        /// Row-parallel approach: each row's runs of cells at or above the cutoff become
        /// rectangles, merged into a per-thread list and then into one union. Like GetAreasNEW, it
        /// reports cancellation through _allowCancel.
        /// </summary>
        public List<ExPolygonF> GetAreasOLD(double cutoffValue, bool showWait, ref bool _allowCancel)
        {
            List<ClipperLib.ExPolygon> FullSolution = new List<ClipperLib.ExPolygon>();
            Object localMutex = new Object();
            int pStep = 0;
            this.Canceled = false;
            bool allowCancel = _allowCancel;
            if (showWait)
            {
                WaitformThreaded.SetPanelProgressBar(
                    "Calculating occupied areas. Please wait...", nrows, 0, allowCancel, true);
            }
            // The per-thread local list starts empty and collects unions across the rows that
            // thread handles. The final delegate merges each thread's list into FullSolution under
            // localMutex.
            Parallel.For(0, nrows, () => new List<ClipperLib.ExPolygon>(),
            (i, loop, subtotal) =>
            {
                System.Threading.Interlocked.Increment(ref pStep);
                if (showWait)
                {
                    if (allowCancel && ActiveWaitForm.Cancel)
                    {
                        this.Canceled = true;
                    }
                    else
                        WaitformThreaded.SetPanelProgressBar(
                            "Calculating occupied areas. Please wait.....", nrows, pStep, allowCancel, true);
                }
                // The start value is Int16.MinValue, so End + 1 can never equal a column index of
                // 0 or more, and the first matching cell always opens a new range.
                CoordsRange current_range = new CoordsRange(Int16.MinValue, Int16.MinValue);
                Dictionary<int, List<CoordsRange>> locRangos = new Dictionary<int, List<CoordsRange>>();

                for (int j = 0; j < ncols; j++)
                {
                    if (Canceled)
                    {
                        break;
                    }
                    else if (this.Matrix[i, j] >= cutoffValue)
                    {
                        // Extends the current run when this cell directly follows it. A gap or a
                        // value below the cutoff starts a new range on the next match. NaN cells
                        // fail the >= test and end runs.
                        if (current_range.End + 1 == j)
                        {
                            current_range.End = (Int16)j;
                        }
                        else
                        {
                            // Column indices are stored as Int16 here, so this path assumes fewer
                            // than 32768 columns.
                            current_range = new CoordsRange((Int16)j, (Int16)j);
                            if (!locRangos.ContainsKey(i)) locRangos.Add(i, new List<CoordsRange>());
                            locRangos[i].Add(current_range);
                        }
                    }

                }

                foreach (int k in locRangos.Keys)
                {
                    if (Canceled)
                    {
                        break;
                    }
                    foreach (CoordsRange current_range_in in locRangos[k])
                    {
                        if (Canceled)
                        {
                            break;
                        }
                        // Each run is unioned into the thread-local list immediately, so the list
                        // stays a merged set of polygons rather than a list of rectangles.
                        subtotal = this.AddRange(subtotal, current_range_in, k);

                    }
                }

                return subtotal;
            },
            polylist =>
            {
                // A cancelled run skips merging, so FullSolution may be partial or empty when
                // Canceled is returned.
                if (!Canceled)
                {
                    lock (localMutex)
                    {
                        FullSolution = Clipping.GetUnion(FullSolution, polylist);
                    }
                }
            }
            );

            _allowCancel = Canceled;
            // Converts the integer-coordinate Clipper polygons back to float coordinates with the
            // same scale factor AddRange used.
            return ExPolygonF.ExPolygonListToExPolygonFList(FullSolution, MapProperties.DefaultIFactorGradesToInt);
        }

        /// <summary>
        /// Finds the smallest raster value at the sample points, ignoring points outside the grid
        /// and nodata cells. Returns false and leaves CutoffValue at double.MaxValue when no sample
        /// hits data. As in the area methods, _allowCancel returns the cancellation state.
        /// </summary>
        public bool GetMinimalValueAtSamples(List<System.Drawing.PointF> mapsamples,
            out double CutoffValue, bool showWait, ref bool _allowCancel)
        {
            bool found = false;
            double min = double.MaxValue;
            int numsamples = 0;
            bool allowCancel = _allowCancel;
            this.Canceled = false;

            if (showWait)
            {
                // Clears any cancel left over on the shared wait form, so an earlier request does
                // not stop this run immediately.
                ActiveWaitForm.Cancel = false;
                WaitformThreaded.SetPanelProgressBar(
                    "Calculating minimal probability. Please wait...", nrows, 0, allowCancel, true);
            }
            foreach (System.Drawing.PointF sample in mapsamples)
            {
                numsamples++;
                if (showWait)
                {
                    WaitformThreaded.SetPanelProgressBar(
                            "Calculating minimal probability. Please wait...", nrows, numsamples, allowCancel, true);
                    if (allowCancel && ActiveWaitForm.Cancel)
                    {
                        this.Canceled = true;
                        break;
                    }
                }
                // X is the longitude and Y the latitude, matching getValueAtCoords.
                double value = getValueAtCoords(sample.X, sample.Y);
                if (!double.IsNaN(value) && min > value)
                {
                    found = true;
                    min = value;
                }
            }

            _allowCancel = Canceled;
            CutoffValue = min;
            return found;
        }

        /// <summary>
        /// Adds the rectangle covering columns range.Init to range.End of row krow to the union, as
        /// a closed five-point ring in Clipper integer coordinates.
        /// </summary>
        private List<ExPolygon> AddRange(List<ExPolygon> FullSolution, CoordsRange range, int krow)
        {
            List<IntPoint> points = new List<IntPoint>();
            float longI = (float)(this.xllcorner + this.cellsize * range.Init);
            // The 1.00001 factor stretches the offset to the far edge, so neighbouring rectangles
            // overlap slightly and the union merges them. With xllcorner -10, cellsize 0.5 and End
            // 4, the edge is -10 + 2.5 × 1.00001 = -7.499975 instead of -7.5.
            float longF = (float)(this.xllcorner + this.cellsize * (range.End + 1) * 1.00001);
            float latI = (float)(this.yllcorner + this.cellsize * krow);
            float latF = (float)(this.yllcorner + this.cellsize * (krow + 1) * 1.00001);
            // Clamped to the valid longitude and latitude ranges, because the stretch or the grid
            // extent can push edges past ±180 or ±90.
            if (longI > 180) longI = 180;
            if (longI < -180) longI = -180;
            if (longF > 180) longF = 180;
            if (longF < -180) longF = -180;
            if (latI > 90) latI = 90;
            if (latI < -90) latI = -90;
            if (latF > 90) latF = 90;
            if (latF < -90) latF = -90;

            // The first point is repeated at the end to close the ring explicitly.
            points.Add(GeoGUIHelper.PointFToIntPoint(new PointF(longI, latI), MapProperties.DefaultIFactorGradesToInt));
            points.Add(GeoGUIHelper.PointFToIntPoint(new PointF(longI, latF), MapProperties.DefaultIFactorGradesToInt));
            points.Add(GeoGUIHelper.PointFToIntPoint(new PointF(longF, latF), MapProperties.DefaultIFactorGradesToInt));
            points.Add(GeoGUIHelper.PointFToIntPoint(new PointF(longF, latI), MapProperties.DefaultIFactorGradesToInt));
            points.Add(GeoGUIHelper.PointFToIntPoint(new PointF(longI, latI), MapProperties.DefaultIFactorGradesToInt));

            ExPolygon exp = new ExPolygon();
            exp.outer = points;
            exp.holes = null;
            List<ExPolygon> lista = new List<ExPolygon>();
            lista.Add(exp);
            FullSolution = Clipping.GetUnion(lista, FullSolution);
            return FullSolution;
        }

        public void SaveAsCSV(string filename, string FieldDelimiter, string DecimalSeparator, ref RasterClipExportingStatus exportingStatus,
            bool ExportZeroAsNoData, double NODATAVALUE = -9999, int NumberDecimalDigits = 10)
        {
            // Passes the matrix in [column, row] layout, which is what the CSV writer indexes when
            // latitudeOnRows is false.
            ESRIASCMatrix.SaveESRIRasterAsCSV(this.getMatrix(false), false, this.getBounds(), this.CellSizeMinutes, filename, FieldDelimiter, DecimalSeparator,
                ref exportingStatus, ExportZeroAsNoData, NODATAVALUE, NumberDecimalDigits);

        }
    
        /// <summary>
        /// Convenience overload: the region is anchored at the given lower-left corner, with a
        /// fixed top-right corner of (180, 90), and a fresh export status is used, so this call can
        /// only be cancelled through that status.
        /// </summary>
        public static void SaveESRIRasterDataMatrix(Array datamatrix, string filename, double MinutesPrecision, bool ExportZeroAsNoData = false,
            double CoordsRegionLeft = -180, double CoordsRegionDown = -90, double NODATAVALUE = -999999, int NumberDecimalDigits = 10)
        {
            CoordsRectangle CoorsRegion = new CoordsRectangle(CoordsRegionLeft, 180, 90, CoordsRegionDown);
            RasterClipExportingStatus exportingStatus = new RasterClipExportingStatus();
            ESRIASCMatrix.SaveESRIRasterDataMatrix(datamatrix, CoorsRegion, MinutesPrecision, filename, ref exportingStatus, ExportZeroAsNoData, NODATAVALUE, NumberDecimalDigits);
        }

        /// <summary>
        /// Writes an ASC file from a [column, row] double or int array. Only the region's Left and
        /// Down values are written, as the corner. The six header lines are written first and
        /// overwrite the file, then row text is appended from the highest row index down to 0, so
        /// the northern row comes first in the file, the reverse of ReadFromFile.
        /// </summary>
        public static void SaveESRIRasterDataMatrix(Array datamatrix, CoordsRectangle CoorsRegion, double MinutesPrecision,
            string filename, ref RasterClipExportingStatus exportingStatus, bool ExportZeroAsNoData, double NODATAVALUE = -999999, int NumberDecimalDigits = 10)
        {
            if (exportingStatus == null)
                exportingStatus = new RasterClipExportingStatus();

            // The extension is appended when missing, and the check ignores case.
            if (!filename.ToUpper().EndsWith(".ASC")) filename += ".ASC";
            System.Globalization.NumberFormatInfo formato = new System.Globalization.NumberFormatInfo();
            formato.NumberDecimalSeparator = ".";
            formato.NumberDecimalDigits = NumberDecimalDigits;
                
            List<string> rawDataO = new List<string>();
            // Dimension 0 is columns and dimension 1 is rows, matching the [icol, row] indexing
            // below.
            rawDataO.Insert(0, "ncols " +datamatrix.GetLongLength(0));
            rawDataO.Insert(1, "nrows " + datamatrix.GetLongLength(1));
            rawDataO.Insert(2, "xllcorner " + CoorsRegion.Left.ToString(formato));
            rawDataO.Insert(3, "yllcorner " + CoorsRegion.Down.ToString(formato));
            rawDataO.Insert(4, "cellsize " + ((double) MinutesPrecision/60.0).ToString(formato) );
            rawDataO.Insert(5, "nodata_value " + NODATAVALUE.ToString(formato));
            Utils.WriteToTextFile(filename, rawDataO);
            
            Task<StringBuilder>[] tasks = new Task<StringBuilder>[DataForExportingRow.NumThreads];
            int tasknum = 0;
            bool localCancelar = false;
            // Starts one task per row and collects up to NumThreads of them before writing, so
            // rows are formatted in parallel while the file is still written in order.
            for (int krow = datamatrix.GetUpperBound(1); krow >= 0; krow--)
            {
                // Pumps pending window messages between rows, so a cancel request can update
                // exportingStatus during a long export.
                Application.DoEvents();
                if (exportingStatus.Canceled)
                { return;}
                DataForExportingRow argsForTask = new DataForExportingRow();
                argsForTask.row = krow;

                // Returns null when formatting throws, including for an unsupported array type.
                // The write loop turns that into an exception. localCancelar lets a running task
                // stop early after a cancel.
                tasks[tasknum] = new Task<StringBuilder>(op =>
                {
                    try
                    {
                        DataForExportingRow localArgsForTask = (DataForExportingRow)op;
                        StringBuilder st = new StringBuilder("", datamatrix.GetUpperBound(0) * 10);
                        for (int icol = 0; icol <= datamatrix.GetUpperBound(0); icol++)
                        {
                            if (localCancelar)
                            { return st; }
                            if (datamatrix is double[,])
                            {
                                // Zero becomes NODATAVALUE only when requested, and NaN always
                                // does, so cells left as NaN by ReadFromFile are written as
                                // nodata.
                                double vdata = (datamatrix as double[,])[icol, localArgsForTask.row];
                                if (ExportZeroAsNoData && vdata == 0) vdata = NODATAVALUE;
                                if (double.IsNaN(vdata)) vdata = NODATAVALUE;
                                st.Append(vdata.ToString(formato) + " ");
                            }
                            else if (datamatrix is int[,])
                            {
                                double vdata = (datamatrix as int[,])[icol, localArgsForTask.row];
                                if (ExportZeroAsNoData && vdata == 0) vdata = NODATAVALUE;
                                if (double.IsNaN(vdata)) vdata = NODATAVALUE;
                                st.Append(vdata.ToString() + " ");
                            }
                            else throw new Exception("Error: format not supported in SaveESRIRasterDataMatrix");
                        }
                        return st;
                    }
                    catch { return null;}
                }, argsForTask);

                tasks[tasknum].Start();
                tasknum++;
                // A batch is flushed when full or after row 0, so the final partial batch is
                // written too.
                if (tasknum == DataForExportingRow.NumThreads || krow == 0)
                {
                    // write the data when all NumThreads have finished
                    List<string> datawrite = new List<string>();
                    for (int k2task = 0; k2task < tasknum; k2task++)
                    {
                        // Tasks are awaited in creation order, which is north-to-south row order,
                        // and the 300 ms timeout allows cancel checks during long rows.
                        while (!tasks[k2task].Wait(300))
                        {
                            if (exportingStatus.Canceled)
                            {
                                localCancelar = true;
                                // On cancel the file is emptied instead of being left
                                // half-written. A cancel seen before a row starts returns without
                                // emptying the file.
                                Utils.WriteToTextFile(filename, "");
                                return;
                            }
                        }
                        if (tasks[k2task].Result == null && !exportingStatus.Canceled)
                            throw new Exception("Error: format not supported in SaveDataAsCSVMatrix");
                        datawrite.Add(tasks[k2task].Result.ToString());
                    }
                    // Last append proceessed
                    Utils.AppendToTextFile(filename, datawrite, true);
                    // Resets the batch so the task array slots are reused for the next rows.
                    tasknum = 0;
                }
            }
        }

        /// <summary>
        /// Writes a CSV grid. The first line is "0" then each column's western longitude, and each
        /// following line is a latitude then that row's values, from the highest row index down to
        /// 0. Batching, ordering and cancellation work as in SaveESRIRasterDataMatrix.
        /// </summary>
        public static void SaveESRIRasterAsCSV(double[,] datamatrix, bool latitudeOnRows, CoordsRectangle CoorsRegion,
           double MinutesPrecision,
            string filename, string FieldDelimiter,
           string DecimalSeparator, ref RasterClipExportingStatus exportingStatus,
            bool ExportZeroAsNoData, double NODATAVALUE = -9999, int NumberDecimalDigits = 10)
        {
            if (exportingStatus == null)
                exportingStatus = new RasterClipExportingStatus();

            if (!filename.ToUpper().EndsWith(".CSV")) filename += ".CSV";
            System.Globalization.NumberFormatInfo formato = new System.Globalization.NumberFormatInfo();
            formato.NumberDecimalSeparator = DecimalSeparator;
            formato.NumberDecimalDigits = NumberDecimalDigits;
            // The writer indexes [column, row], so a [row, column] matrix is transposed first.
            if (latitudeOnRows) datamatrix = MatrixCalculus.MatrixTranspose(datamatrix);
            StringBuilder datalines = new StringBuilder("0" + FieldDelimiter, datamatrix.GetUpperBound(0) * 5);
            for (int icol = 0; icol <= datamatrix.GetUpperBound(0); icol++)
            {
                // Column edge from the region's left edge and the precision in minutes. For
                // example, Left -10 with 30' cells gives -10 + 30 × 3 / 60 = -8.5 for column 3.
                double vdata = CoorsRegion.Left + MinutesPrecision * icol / 60.0;
                datalines.Append(vdata.ToString(formato) + FieldDelimiter);
            }
            // Removes the trailing delimiter after the last header value, and the same is done at
            // the end of each data row.
            datalines.Remove(datalines.Length - FieldDelimiter.Length, FieldDelimiter.Length);
            datalines.AppendLine();
            Utils.WriteToTextFile(filename, datalines.ToString());

            Task<StringBuilder>[] tasks = new Task<StringBuilder>[DataForExportingRow.NumThreads];
            int tasknum = 0;
            bool localCancelar = false;
            for (int krow = datamatrix.GetUpperBound(1); krow >= 0; krow--)
            {
                Application.DoEvents();
                if (exportingStatus.Canceled)
                { return; }
                DataForExportingRow argsForTask = new DataForExportingRow();
                argsForTask.row = krow;

                tasks[tasknum] = new Task<StringBuilder>(op =>
                {
                    try
                    {
                        DataForExportingRow localArgsForTask = (DataForExportingRow)op;
                        StringBuilder st = new StringBuilder("", datamatrix.GetUpperBound(0) * 10);
                        // The row's southern latitude, from Down plus the row index times the
                        // precision in degrees. Row 0 is the southern edge.
                        double vdata = CoorsRegion.Down + MinutesPrecision * localArgsForTask.row / 60.0;
                        st.Append(vdata.ToString(formato) + FieldDelimiter);
                        for (int icol = 0; icol <= datamatrix.GetUpperBound(0); icol++)
                        {
                            if (localCancelar)
                            { return st; }
                            vdata = datamatrix[icol, localArgsForTask.row];
                            if (ExportZeroAsNoData && vdata == 0) vdata = NODATAVALUE;
                            if (double.IsNaN(vdata)) vdata = NODATAVALUE;
                            st.Append(vdata.ToString(formato) + FieldDelimiter);
                        }
                        st.Remove(st.Length - FieldDelimiter.Length, FieldDelimiter.Length);
                        return st;
                    }
                    catch { return null; }
                }, argsForTask);

                tasks[tasknum].Start();
                tasknum++;
                if (tasknum == DataForExportingRow.NumThreads || krow == 0)
                {
                    // write the data when all NumThreads have finished
                    List<string> datawrite = new List<string>();
                    for (int k2task = 0; k2task < tasknum; k2task++)
                    {
                        while (!tasks[k2task].Wait(300))
                        {
                            if (exportingStatus.Canceled)
                            {
                                localCancelar = true;
                                Utils.WriteToTextFile(filename, "");
                                return;
                            }
                        }
                        if (tasks[k2task].Result == null && !exportingStatus.Canceled)
                            throw new Exception("Error: format not supported in SaveDataAsCSVMatrix");
                        datawrite.Add(tasks[k2task].Result.ToString());
                    }
                    // Last append proceessed
                    Utils.AppendToTextFile(filename, datawrite, true);
                    tasknum = 0;
                }
            }
        }

        /// <summary>
        /// Estimates output size in whole MiB. The zone size divided by the precision gives the
        /// column and row counts, at 7 bytes per cell. For example, 4320 × 2160 = 9,331,200 cells ×
        /// 7 = 65,318,400 bytes, and integer division by 1048576 gives 62 MB per file.
        /// </summary>
        public static int CalculateMBForASC(int numFiles, double MinutesPrecision, CoordsRectangle range)
        {
            try
            {
                int ncols = (int)(range.ToZoneInMinuteCells().Width / MinutesPrecision);
                int nrows = (int)(range.ToZoneInMinuteCells().Height / MinutesPrecision);
                int numcells = ncols * nrows;
                int bytertm = (numcells * 7) / 1048576;
                return numFiles * bytertm;
            }
            catch
            {
                // Any failure, such as an invalid range or a zero precision, gives an estimate of
                // 0 instead of an error.
                return 0;
            }
        }
    
    }
}
