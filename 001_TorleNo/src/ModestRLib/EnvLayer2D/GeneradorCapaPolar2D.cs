/*
 * Builds a compounded environmental layer by loading every raster and then sampling each cell of
 * the area they share. Each sample is standardized into 1 to 2 and collapsed by
 * CoordenadasPolaresAcotadas into one polar point, which is stored in an
 * EnvironmentalPolarMatrix2D. Columns are processed in parallel. One shared ExternCancelation
 * carries both progress (up to 25 while loading, 25 to 100 over the columns) and the cancel flag
 * that each stage polls, and the method returns null when that flag is set. LoadVars depends on
 * the cancellation object that CalcularMapaPolar stores before calling it.
 */
using TorleNo;
using MathUtils;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Linq;
using ModestRLib.Rasters;

namespace ModestRLib.EnvLayer2D
{
    public class GeneradorCapaPolar2D
    {
        /// <summary>
        /// Target range for every variable; it also feeds CoordenadasPolaresAcotadas and the
        /// matrix, so changing it moves the midpoint and the axis lengths everywhere.
        /// </summary>
        NumericRangeD rangoEstandarizacion = new NumericRangeD(1, 2);
        /// <summary>
        /// Lets LoadVars poll cancellation and report progress; CalcularMapaPolar sets it before
        /// LoadVars runs.
        /// </summary>
        TaskUtils.ExternCancelation Estadotarea;

        public EnvironmentalPolarMatrix2D CalcularMapaPolar(List<IRaster2D> variablesAmbientales,
                                                                  ref TaskUtils.ExternCancelation Estadotarea)
        {
            // Passing null ranges makes the other overload take them from the rasters through
            // RasterUtils.GetMinMaxRangeList.
            return CalcularMapaPolar(variablesAmbientales, null, ref Estadotarea);
        }

        public EnvironmentalPolarMatrix2D CalcularMapaPolar(List<IRaster2D> variablesAmbientales,
                                                                  List<NumericRangeD> MinMaxVarsList,
                                                                  ref TaskUtils.ExternCancelation Estadotarea)
        {
            if (variablesAmbientales.Count < 2)
                throw new Exception("Error: at least two variables are needed to calculate a CEL (compounded environmental layer");

            if (MinMaxVarsList == null)
                MinMaxVarsList = RasterUtils.GetMinMaxRangeList(variablesAmbientales);

            this.Estadotarea = Estadotarea;

            List<string> varNames = new List<string>();
            // Uses the finest resolution among the rasters, converted from minutes to degrees; for
            // example, 2.5 minutes gives about 0.0417 degrees.
            double degreesCellSize = variablesAmbientales.Min(op => op.CellSizeMinutes) / 60;

            #region Calculating matrix range
            // Longitude keeps only the band every raster covers (largest left edge, smallest right
            // edge); the latitude corners are combined the same way before RoundToDegree adjusts
            // the rectangle.
            double left = variablesAmbientales.Max(op => op.LeftCornerLong);
            double right = variablesAmbientales.Min(op => op.RightCornerLong);
            double down = variablesAmbientales.Min(op => op.TopCornerLat);
            double up = variablesAmbientales.Max(op => op.BottomCornerLat);
            CoordsRectangle VarsRange = new CoordsRectangle(left, right, down, up);
            VarsRange.RoundToDegree();
            #endregion

            // Load Variables
            LoadVars(variablesAmbientales);
            // Sets progress to exactly 25 after loading, whatever the truncated per-variable
            // increments added up to.
            Estadotarea.ProgressPercent = 25;

            if (Estadotarea.Cancel)
                return null;



            // Per-variable count of sampled cells that have data; each index follows the raster at
            // the same position.
            double[] porcentajesCobertura = new double[variablesAmbientales.Count()];

            var calcPolar = new CoordenadasPolaresAcotadas(variablesAmbientales.Count(), rangoEstandarizacion.Min,
                                                          rangoEstandarizacion.Max);

            // Half-widths of the polar plane, used to give the matrix symmetric X and Y ranges.
            double maxCoordX = calcPolar.GetMaxXValue();
            double maxCoordY = calcPolar.GetMaxYValue();

            // Creating matrix
            var resultMatrix = new EnvironmentalPolarMatrix2D(variablesAmbientales, MinMaxVarsList, degreesCellSize, VarsRange,
                                                              rangoEstandarizacion);
            resultMatrix.SetAngulos(CoordenadasPolaresAcotadas.GetAngulos(variablesAmbientales.Count()));
            resultMatrix.SetXAbsoluteRange(-maxCoordX, maxCoordX);
            resultMatrix.SetYAbsoluteRange(-maxCoordY, maxCoordY);

            int totalCols = resultMatrix.ColCount;
            // A ref parameter cannot be captured in a lambda, so the parallel body works through
            // this local copy.
            var localEstadotarea = Estadotarea;
            int progressstep = 0;

            // Each iteration fills one column, so no two iterations write the same cell; the row
            // counts up from VarsRange.Down.
            Parallel.For(0, totalCols, col =>
                {
                    int row = 0;
                    // Samples at cell centres: column col sits at Left plus col and a half cells.
                    double lg = VarsRange.Left + degreesCellSize * col + degreesCellSize / 2;
                    // Rounding to 7 decimals absorbs drift from repeated addition, so the loop
                    // does not add or drop a row at the edge. Example: Down 0, Up 1 and cell size
                    // 0.5 give rows at 0.25 and 0.75, and the loop stops at 1.25.
                    for (double lt = VarsRange.Down + degreesCellSize / 2; Math.Round(lt, 7) < VarsRange.Up;
                         lt += degreesCellSize)
                    {
                        // Leaves only this column; other columns stop at their own check, and the
                        // caller returns null afterwards.
                        if (localEstadotarea.Cancel)
                            return;

                        double[] valores = CoordenadasPolaresAcotadas.GetValoresEstandarizados(variablesAmbientales,
                                                                                               MinMaxVarsList,
                                                                                               rangoEstandarizacion, lg, lt);
                        bool ithasnans = false;
                        int i = 0;
                        foreach (IRaster2D raster in variablesAmbientales)
                        {
                            if (!double.IsNaN(valores[i]))
                            {
                                // Locking on the raster serializes increments of its own slot,
                                // since each raster matches exactly one index.
                                lock (raster)
                                {
                                    porcentajesCobertura[i] += 1;
                                }
                            }
                            else
                            {
                                ithasnans = true;
                            }
                            i++;
                        }
                        // A cell where any variable is missing is stored as null rather than as a
                        // partial point.
                        if (!ithasnans)
                        {
                            PointD val1 = calcPolar.CalcularResultanteDeValoresEstand(valores);
                            resultMatrix.SetMatrixValue(row, col, val1);
                        }
                        else
                        {
                            resultMatrix.SetMatrixValue(row, col, null);
                        }
                        row++;
                    }
                    // Counts finished columns atomically; for example, 50 of 200 done gives 25 +
                    // 50 * 75 / 200 = 43 after truncation.
                    int currentstep = System.Threading.Interlocked.Increment(ref progressstep);
                    localEstadotarea.ProgressPercent = (int) (25 + (double) (currentstep * 75)/totalCols);
                });

            
            if (localEstadotarea.Cancel)
                return null;

            double maxCobertura = resultMatrix.ColCount * resultMatrix.RowCount;
            porcentajesCobertura = porcentajesCobertura.Select(op => op/maxCobertura).ToArray();
            

            return resultMatrix;
        }

        /// <summary>
        /// Loads the unloaded rasters in parallel, raising progress by 25/n per load (6 each with 4
        /// variables, after truncation). It then requires every raster to hold at least one
        /// non-null value.
        /// </summary>
        void LoadVars(List<IRaster2D> lVariablesAmbientales)
        {
            Exception errorload = null;
            var localCancelacion = Estadotarea;

            try
            {
                Parallel.ForEach(lVariablesAmbientales,
                    v =>
                    {
                        if (!v.IsLoaded())
                        {
                            try
                            {
                                // Cancellation only skips the load; LoadVars does not report it,
                                // and the caller checks Cancel afterwards.
                                if (Estadotarea.Cancel)
                                    return;
                                v.LoadVariable(null);
                                localCancelacion.ProgressPercent = (int)(localCancelacion.ProgressPercent + 25.0 / lVariablesAmbientales.Count);
                                if (Estadotarea.Cancel)
                                    return;
                            }
                            catch (Exception loadEx)
                            {
                                // Worker failures are not thrown inside the loop; one message is
                                // kept under a lock and thrown after all workers finish, so a
                                // later failure replaces an earlier one.
                                lock (lVariablesAmbientales)
                                {
                                    errorload = new Exception("Error: File data for variable '" + v.Name + "' cannot be loaded. Error returned: "
                                   + loadEx.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue task.");
                                }

                            }
                        }
                    }
                    );
            }
            catch (Exception ex)
            {
                // Catches whatever escapes Parallel.ForEach itself, which arrives wrapped in an
                // AggregateException, and rethrows it with the same guidance text.
                throw new Exception("Error: File data for variables cannot be loaded. Error returned: "
                                    + ex.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue task.");
            }

            if (errorload != null)
                throw errorload;

            foreach (IRaster2D variable in lVariablesAmbientales)
            {
                // Checked only after every load has succeeded; any raster without data stops the
                // whole task.
                if (variable.CountNonNullValues() == 0)
                {
                   throw new Exception("Error: variable '" + variable.Name + "' only contains null values." + Environment.NewLine +
                                        "Cannot continue task.");
                }
            }
        }

    }
}
