/*
 * Accumulates per-cell statistics from many species distribution maps over a selected area, using
 * a grid whose cells are precisionMinutes on a side. Each species map is a sparse raster of
 * occupied one-minute longitude runs, keyed by latitude minute. The add methods clip those runs to
 * the selection bounds, optionally test each minute against the selection polygons with Clipper,
 * and fold the minutes into output cells. Each reached cell gains one in richness, plus the
 * species' rarity, patch, area and latitudinal-range values, and the getters later divide those
 * sums by richness to give per-species means. A separate path counts point samples per cell and
 * how many species contributed them. Result matrices are allocated lazily on the first add that
 * passes its early checks and are reused afterwards; the volatile Cancel flag lets another thread
 * stop an add in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Geometry;
using ClipperLib;
using ModestRLib.Rasters;

namespace TorleNo
{
    /// <summary>
    /// One instance serves one selection at one resolution: bounds, offsets and precision are fixed
    /// in the constructor, and the matrices are sized once from them, so every add on the instance
    /// shares the same grid.
    /// </summary>
    public class RichnessMapAnalizer
    {
        /// <summary>
        /// Output cell edge in minutes; each constructor accepts only 1 to 600. For example, 60
        /// gives one-degree cells.
        /// </summary>
        int precisionMinutes;
        /// <summary>
        /// Species count per cell, indexed [column, row], with row 0 at the southern edge of
        /// bounds. It stays null until the first add passes its early checks, and IsEmpty reports
        /// exactly that.
        /// </summary>
        private int[,] richnessMatrix;
        private int[,] occurrenceCountMatrix;  //NUMERO DE MUESTRAS DE OCURRENCIA    
        private int[,] occurrenceNumSpeciesMatrix;  //NUMERO DE ESPECIES CON OCURRENCIAS
        /// <summary>
        /// These five matrices hold per-cell sums over the counted species and are always updated
        /// together with richnessMatrix; getIndex divides them by richness to give means.
        /// </summary>
        private double[,] rarityMatrix;
        private double[,] patchMatrix;
        private double[,] areaAOOMatrix;
        private double[,] areaEOOMatrix;
        private double[,] latitudinalRangeMatrix;
        /// <summary>
        /// Minute coordinates of the selection's west and south edges, exposed so callers can place
        /// the result matrices on the globe; the whole-globe constructor leaves them at 0.
        /// </summary>
        int offsetX, offsetY;
        CoordsRectangle bounds;
        /// <summary>
        /// Scale factor that turns floating-point selection polygons and minute cells into Clipper
        /// integer coordinates. Polygons and cells must be scaled with the same value for the
        /// intersection test to compare like with like.
        /// </summary>
        long IFactor2;
        private bool _empty;
        /// <summary>
        /// Tests whether the matrix exists, not whether any species was counted. An add call that
        /// reaches allocation but then finds no occupied cell still makes this false.
        /// </summary>
        public bool IsEmpty
        {
            get { return richnessMatrix == null; }
        }
        /// <summary>
        /// Highest richness seen in any cell; the add methods update it after each increment, so it
        /// never decreases.
        /// </summary>
        public int MaxRichnessValue
        {
            get
            {
                return maxRichnessValue;
            }
        }

        public int PrecisionMinutes
        {
            get { return precisionMinutes; }
        }

        /// <summary>
        /// Falls back to the whole globe, expressed in minute cells, when no bounds object is held.
        /// </summary>
        public ZoneInMinuteCells ResultMatrixBounds
        {
            get
            {
                if (bounds == null)
                    return new CoordsRectangle(-180, 180, 90, -90).ToZoneInMinuteCells();
                else
                    return bounds.ToZoneInMinuteCells();
            }
        }

        /// <summary>
        /// Same whole-globe fallback as ResultMatrixBounds, but returned as a degree rectangle.
        /// </summary>
        public CoordsRectangle ResultMatrixRectangle
        {
            get
            {
                if (bounds == null)
                    return new CoordsRectangle(-180, 180, 90, -90);
                else
                    return bounds ;
            }
        }

        public int OffsetX
        {
            get { return offsetX; }
        }

        public int OffsetY
        {
            get { return offsetY; }
        }
        /// <summary>
        /// Returns the live array, not a copy. Changes made by the caller alter the analyzer's
        /// counts and every later getIndex division.
        /// </summary>
        public int[,] getRichnessMatrix()
        {
            return richnessMatrix;
        }
        public int[,] getOccurrenceCountMatrix()
        {
            return occurrenceCountMatrix;
        }

        /// <summary>
        /// Returns null before any occurrence data exists; otherwise returns a double-valued
        /// conversion of the sample counts.
        /// </summary>
        public double[,] getOccurrenceCountMatrixAsDouble()
        {
            if (occurrenceCountMatrix == null)
                return null;
            else
                return MatrixUtils.MatrixCalculus.IntMatrixToDouble(occurrenceCountMatrix);
        }

        /// <summary>
        /// Mean number of samples per contributing species in each cell; for example, 6 samples
        /// from 3 species gives 2. Cells with no species give 0. The occurrence matrices must
        /// already exist, through InitOccurrenceCountMatrix or an occurrence add.
        /// </summary>
        public double[,] getOccurrenceMeanMatrix()
        {
            double[,] mat = MatrixUtils.MatrixCalculus.IntMatrixToDouble(occurrenceCountMatrix);
            for (int i = 0; i <= occurrenceCountMatrix.GetUpperBound(0); i++)
                for (int j = 0; j <= occurrenceCountMatrix.GetUpperBound(1); j++)
                {
                    if (occurrenceNumSpeciesMatrix[i, j] != 0)
                        mat[i, j] = mat[i, j] / occurrenceNumSpeciesMatrix[i, j];
                    else
                    {
                        mat[i, j] = 0;
                    }
                }
            return mat;
        }
        public double[,] getRichnessMatrixAsDouble()
        {
            if (richnessMatrix == null)
                return null;
            else
                return MatrixUtils.MatrixCalculus.IntMatrixToDouble(richnessMatrix);
        }

        /// <summary>
        /// Works on a clone so the stored sums keep accumulating. The result is the mean of
        /// 1/AreaOcupada over the species in each cell; for example, areas 10 and 40 give (0.1 +
        /// 0.025) / 2 = 0.0625.
        /// </summary>
        public double[,] getRarityMatrix()
        {
            double[,] mat = (double[,])rarityMatrix.Clone();
            return getIndex(mat);
        }

        /// <summary>
        /// Mean PatchIndex of the species counted in each cell; for example, indices 0.4 and 0.8
        /// give 1.2 / 2 = 0.6.
        /// </summary>
        public double[,] getPatchMatrix()
        {
            double[,] mat = (double[,])patchMatrix.Clone();
            return getIndex(mat);
        }

        /// <summary>
        /// Mean occupied area (AreaOcupada) of the species counted in each cell, computed on a copy
        /// so the sums are kept.
        /// </summary>
        public double[,] getAreaAOOMatrix()
        {
            double[,] areaAOOMatrix = (double[,])this.areaAOOMatrix.Clone();
            return getIndex(areaAOOMatrix);
        }

        /// <summary>
        /// Mean EOOArea of the species counted in each cell, computed on a copy.
        /// </summary>
        public double[,] getAreaEOOMatrix()
        {
            double[,] areaEOOMatrix = (double[,])this.areaEOOMatrix.Clone();
            return getIndex(areaEOOMatrix);
        }

        /// <summary>
        /// Mean absolute span between LatitudMaxima and LatitudMinima of the species counted in
        /// each cell.
        /// </summary>
        public double[,] getLatitudinalRangeMatrix()
        {
            double[,] mat = (double[,])latitudinalRangeMatrix.Clone();
            return getIndex(mat);
        }

        /// <summary>
        /// Divides each summed value in place by the cell's richness, turning sums into per-species
        /// means. A cell with zero richness must also hold zero in r, because the add methods
        /// update both together. A non-zero value there throws instead of dividing by zero. r must
        /// have the same shape as richnessMatrix.
        /// </summary>
        private double[,] getIndex(double[,] r)
        {
            for (int i = 0; i <= r.GetUpperBound(0); i++)
                for (int j = 0; j <= r.GetUpperBound(1); j++)
                {
                    if (richnessMatrix[i, j] != 0)
                        r[i, j] = r[i, j] / richnessMatrix[i, j];
                    else
                    {
                        if (r[i, j] != 0)
                            throw new Exception("Error GetIndex");
                        r[i, j] = 0;
                    }
                }
            return r;
        }

        /// <summary>
        /// Selection polygons in floating-point coordinates. When null, every minute inside bounds
        /// counts and no clipping is done.
        /// </summary>
        List<ExPolygonF> selectedZone = null;
        /// <summary>
        /// The same polygons, converted once with IFactor2, so each minute cell can be clipped
        /// against them without reconverting the selection every time.
        /// </summary>
        List<ExPolygon> pgSelection = null;
        int maxRichnessValue = 0;
        /// <summary>
        /// Volatile so a value set from another thread is seen inside the parallel loops. If it is
        /// seen before the final write-back loop, an add returns false without changing the result
        /// matrices.
        /// </summary>
        public volatile bool Cancel = false;

        /// <summary>
        /// Covers the whole globe, so the offsets stay 0 and the add methods never clip against
        /// polygons.
        /// </summary>
        public RichnessMapAnalizer(int precisionMinutes)
        {
            if (precisionMinutes < 1 || precisionMinutes > 600)
                throw new Exception("RasterizedMatrixAnalizer: precisionMinutes value not acceptable");
            this.precisionMinutes = precisionMinutes;
            offsetX = 0;
            offsetY = 0;
            bounds = new CoordsRectangle(-180, 180, 90, -90);
        }
        /// <summary>
        /// Limits analysis to a rectangle rounded to whole degrees and records its south-west
        /// minute corner as the offsets; no polygon clipping is done.
        /// </summary>
        public RichnessMapAnalizer(int precisionMinutes, CoordsRectangle rbounds)
        {
            if (precisionMinutes < 1 || precisionMinutes > 600)
                throw new Exception("RasterizedMatrixAnalizer: precisionMinutes value not acceptable");
            this.precisionMinutes = precisionMinutes;
            this.richnessMatrix = null;
            bounds = rbounds;
            bounds.RoundToDegree();
            var restMinuteBounds = bounds.ToZoneInMinuteCells();
            offsetX = restMinuteBounds.MinuteLeft;
            offsetY = restMinuteBounds.MinuteDown;
        }
        /// <summary>
        /// Takes the bounds from the selection polygons' extent, rounded to degrees. The polygons
        /// themselves are kept in float and in scaled integer form, so each minute cell can later
        /// be tested against the actual shape rather than only its box.
        /// </summary>
        public RichnessMapAnalizer(int precisionMinutes, List<ExPolygonF> selectedZone, long IFactor2)
        {
            if (precisionMinutes < 1 || precisionMinutes > 600)
                throw new Exception("RasterizedMatrixAnalizer: precisionMinutes value not acceptable");
            this.precisionMinutes = precisionMinutes;
            this.richnessMatrix = null;

            bounds = CoordsRectangle.From(selectedZone, CoordsRectangleRound.RoundToDegree);
            var restMinuteBounds = bounds.ToZoneInMinuteCells();            
            offsetX = restMinuteBounds.MinuteLeft;
            offsetY = restMinuteBounds.MinuteDown;

            this.selectedZone = selectedZone;
            this.IFactor2 = IFactor2;
            this.pgSelection = ExPolygonF.ExPolygonFListToExpolygonList(selectedZone, IFactor2);


        }

        /// <summary>
        /// Presence-only counting with the default selection polygon types: a species counts in a
        /// cell if any of its minutes there passes the bounds and polygon tests.
        /// </summary>
        public bool AddMapToRichness(MapaEspecies mapa)
        {
            HashSet<PolygonType> polyTypesToCount = PolygonTypeUtils.GetSelectionPolyTypes();
            return AddMapToRichnessPresenceOnly(mapa, polyTypesToCount);
        }


        /// <summary>
        /// Only CountRichness.IfSpeciesOcuppiesAtLeast1x1Cells takes the threshold path; every
        /// other behaviour is handled as presence only, and MinutesCellThreshold is then ignored.
        /// </summary>
        public bool AddMapToRichness(MapaEspecies mapaEspecie, HashSet<PolygonType> polytypesToCount, CountRichness countBehaviour, int MinutesCellThreshold)
        {
            if (countBehaviour == CountRichness.IfSpeciesOcuppiesAtLeast1x1Cells)
                return AddMapToRichnessCommonCase(mapaEspecie, polytypesToCount, countBehaviour, MinutesCellThreshold);
            else
                return AddMapToRichnessPresenceOnly(mapaEspecie, polytypesToCount);
        }

        /// <summary>
        /// Returns true when at least one cell was incremented. Returns false for an empty map, no
        /// overlap with bounds, none of the requested polygon types, cancellation, or no surviving
        /// minutes.
        /// </summary>
        bool AddMapToRichnessPresenceOnly(MapaEspecies mapaEspecie, HashSet<PolygonType> polytypesToCount)
        {
            if (mapaEspecie.IsEmpty)
                return false;
            // Sparse raster read per polygon type as a dictionary from latitude minute to runs of
            // occupied longitude minutes.
            RasteredMapSparseMatrix resterizedMap = mapaEspecie.GetRasterData();
            CoordsRectangle SelectedArea = bounds;
            ZoneInMinuteCells SelectedAreaMinuteBounds = SelectedArea.ToZoneInMinuteCells();

            ZoneInMinuteCells IntersectionZoneMinuteBounds;
            // A null intersection means the species' raster lies entirely outside the selection.
            IntersectionZoneMinuteBounds = SelectedAreaMinuteBounds.IntersectionWith(resterizedMap.ZoneInMinuteCells);
            if (IntersectionZoneMinuteBounds == null)
                return false;
            
            bool anyPolygon = false;
            // Exits early, before any allocation, when the map holds none of the requested polygon
            // types.
            foreach (var polytype in polytypesToCount)
            {
                if (resterizedMap.GetPolyTypeBoundsDict().ContainsKey(polytype))
                {
                    anyPolygon = true;
                    break;
                }
            }
            if (!anyPolygon)
                return false;

            // Matrix size in output cells. For example, a 600-minute width with precision 30 gives
            // 20 columns, while precision 45 leaves a remainder of 15 and throws.
            int IMATAncho = (SelectedAreaMinuteBounds.Width / precisionMinutes);
            if (SelectedAreaMinuteBounds.Width % precisionMinutes > 0)
                throw new Exception("Error in AddMapToRichness: currently only precisionMinutes multiple of a degree are supported");
            int IMATAlto = (SelectedAreaMinuteBounds.Height / precisionMinutes);
            if (SelectedAreaMinuteBounds.Height % precisionMinutes > 0)
                throw new Exception("Error in AddMapToRichness: currently only precisionMinutes multiple of a degree are supported");
            // Allocated only on the first call and sized from bounds; later maps add into the same
            // arrays.
            if (richnessMatrix == null)
            {
                richnessMatrix = new int[IMATAncho, IMATAlto];
                rarityMatrix = new double[IMATAncho, IMATAlto];
                patchMatrix = new double[IMATAncho, IMATAlto];
                areaAOOMatrix = new double[IMATAncho, IMATAlto];
                areaEOOMatrix = new double[IMATAncho, IMATAlto];
                latitudinalRangeMatrix = new double[IMATAncho, IMATAlto];
            }
            var LongitudeRange = new CoordsRange(SelectedAreaMinuteBounds.MinuteLeft, SelectedAreaMinuteBounds.MinuteRight);
            var LatitudeRange = new CoordsRange(SelectedAreaMinuteBounds.MinuteUp, SelectedAreaMinuteBounds.MinuteDown);
           
            // The scratch grid covers only the cells the intersection touches. Example with
            // precision 60, selection MinuteLeft 0, and intersection from minute 120 to 299: the
            // offset is 2, the width is 1 + 299/60 - 2 = 3 columns, and minute 185 lands in
            // scratch column 185/60 - 2 = 1, which is result column 3.
            int offsetCumuledDataX = (IntersectionZoneMinuteBounds.MinuteLeft - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes;
            int offsetCumuledDataY = (IntersectionZoneMinuteBounds.MinuteDown - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes;
            int AnchoCumuledData = 1 + (IntersectionZoneMinuteBounds.MinuteRight - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes - offsetCumuledDataX;
            int AltoCumuledData = 1 + (IntersectionZoneMinuteBounds.MinuteUp - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes - offsetCumuledDataY;
            // One flag per output cell: presence-only counting needs to know whether any minute of
            // the species reached the cell, not how many did.
            bool[,] cumuledData = new bool[AnchoCumuledData, AltoCumuledData];
            foreach (var polytype in polytypesToCount)
            {
                // Checked between polygon types so a cancellation returns before the next scan
                // starts.
                if (Cancel)
                {
                    return false;
                }
                var occupiedRangesDictionary = resterizedMap.GetOcuppiedRanges(polytype);
                if (occupiedRangesDictionary != null)
                {
                    // Latitude minutes are processed in parallel. Each task builds its own row
                    // buffer and only sets flags to true in the shared grid.
                    System.Threading.Tasks.Parallel.ForEach(occupiedRangesDictionary.Keys, Latitude =>
                    {
                        if (LatitudeRange.Contains(Latitude))
                        {
                            // Each entry is a run of occupied longitude minutes; only the part
                            // inside the selection's longitude span is scanned.
                            foreach (ICoordsRange occupiedRangeRowI in occupiedRangesDictionary[Latitude])
                            {
                                // Stops this latitude's work; the check after the parallel loop
                                // then returns false.
                                if (Cancel)
                                {
                                    break;
                                }
                                ICoordsRange intersectionRangeRowI = occupiedRangeRowI.IntersectionWith(LongitudeRange);
                                if (intersectionRangeRowI != null)
                                {
                                    int x;
                                    // Several latitude minutes map to the same row y whenever
                                    // precisionMinutes is above 1; at precision 60, for example,
                                    // 60 consecutive minutes share a row.
                                    int y = (Latitude - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes - offsetCumuledDataY;
                                    // One-minute cell whose latitude edges are fixed for this row;
                                    // its longitude edges are filled per minute, and only when
                                    // polygon clipping is needed.
                                    CoordsRectangle minuteCell = new CoordsRectangle(0, 0, 0, 0);
                                    minuteCell.Down = CoordsUtils.LinearMinuteToCoord(Latitude, CoordType.Latitude, -1);
                                    minuteCell.Up = CoordsUtils.LinearMinuteToCoord(Latitude + 1, CoordType.Latitude, -1);
                                    // Per-run buffer that counts accepted minutes per output
                                    // column before they are folded into the shared grid.
                                    short[] cumuledDataRow = new short[AnchoCumuledData];
                                    for (short Longitude = intersectionRangeRowI.Init; Longitude <= intersectionRangeRowI.End; Longitude++)
                                    {
                                        x = (Longitude - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes - offsetCumuledDataX;
                                        if (selectedZone != null)
                                        {
                                            minuteCell.Left = CoordsUtils.LinearMinuteToCoord(Longitude, CoordType.Longitude, -1);
                                            minuteCell.Right = CoordsUtils.LinearMinuteToCoord(Longitude + 1, CoordType.Longitude, -1);
                                            IntPoint p1, p2;
                                            // The minute cell is scaled with IFactor2 and
                                            // intersected with the selection polygons. Any
                                            // non-empty result means the minute overlaps the
                                            // selection, even partly, and counts.
                                            var pg = GeoGUIHelper.PointFArrayToI64Pg(minuteCell.ToPointList(), out p1, out p2, IFactor2);
                                            var l = Clipping.GetIntersection(pg, pgSelection);
                                            if (l != null && l.Count > 0)
                                            {
                                                cumuledDataRow[x] += 1;
                                            }
                                        }
                                        else
                                        {
                                            cumuledDataRow[x] += 1;
                                        }
                                        if (Cancel)
                                        {
                                            break;
                                        }
                                    }
                                    // Folds the row buffer into the grid: a column with at least
                                    // one accepted minute marks the whole output cell present.
                                    for (int i = 0; i < AnchoCumuledData; i++)
                                    {
                                        if (cumuledDataRow[i] > 0)
                                            cumuledData[i, y] = true;
                                    }
                                }
                            }
                        }
                    }
                         );
                }
            }

            bool anyData = false;
            // A cancelled run returns here, before anything has been written to the result
            // matrices.
            if (Cancel)
            {
                return false;                
            }
            else
            {
                for (int i = 0; i < cumuledData.GetUpperBound(0) + 1; i++)
                {
                    for (int j = 0; j < cumuledData.GetUpperBound(1) + 1; j++)
                    {
                        if (cumuledData[i, j])
                        {
                            // Scratch indices are shifted back by the intersection offsets to
                            // address the full-size matrices; the bounds check skips any scratch
                            // cell that falls past the matrix edge.
                            int inMatrixX = offsetCumuledDataX + i;
                            int inMatrixY = offsetCumuledDataY + j;
                            if (inMatrixX <= richnessMatrix.GetUpperBound(0) && inMatrixY <= richnessMatrix.GetUpperBound(1))
                            {
                                // Each species adds exactly 1 to richness and its own values to
                                // every sum matrix in the same cell, which keeps getIndex's
                                // zero-richness rule true.
                                richnessMatrix[inMatrixX, inMatrixY]++;

                                // A zero or negative occupied area adds nothing to rarity,
                                // avoiding a division by zero; the AOO sum still receives the
                                // value.
                                if (mapaEspecie.AreaOcupada > 0) rarityMatrix[inMatrixX, inMatrixY] += 1.0 / mapaEspecie.AreaOcupada;
                                patchMatrix[inMatrixX, inMatrixY] += mapaEspecie.PatchIndex;
                                areaAOOMatrix[inMatrixX, inMatrixY] += mapaEspecie.AreaOcupada;
                                areaEOOMatrix[inMatrixX, inMatrixY] += mapaEspecie.EOOArea;
                                latitudinalRangeMatrix[inMatrixX, inMatrixY] += Math.Abs(mapaEspecie.LatitudMaxima - mapaEspecie.LatitudMinima);

                                anyData = true;

                                if (richnessMatrix[inMatrixX, inMatrixY] > maxRichnessValue)
                                    maxRichnessValue = richnessMatrix[inMatrixX, inMatrixY];
                            }
                        }
                    }
                }
                return anyData;
            }
        }
 

        /// <summary>
        /// Counts how many accepted one-minute cells the species has in each output cell, then
        /// admits the cell by countBehaviour. IfSpeciesIsPresentInCell admits any count.
        /// IfSpeciesOcuppiesAtLeast1x1Cells requires the count to reach MinutesCellThreshold;
        /// threshold 4 rejects 3 minutes and accepts 5. Any other behaviour admits no cell. Early
        /// exits and the return value match the presence-only method.
        /// </summary>
        bool AddMapToRichnessCommonCase(MapaEspecies mapaEspecie, HashSet<PolygonType> polytypesToCount, CountRichness countBehaviour, int MinutesCellThreshold)
        {
            if (mapaEspecie.IsEmpty)
                return false;
            var rasterMap = mapaEspecie.GetRasterData();
            var SelectedAreaMinuteBounds = this.bounds.ToZoneInMinuteCells();

            ZoneInMinuteCells IntersectionZoneMinuteBounds;
            IntersectionZoneMinuteBounds = SelectedAreaMinuteBounds.IntersectionWith(rasterMap.ZoneInMinuteCells);
            if (IntersectionZoneMinuteBounds == null)
                return false;
            bool anyPolygon = false;
            foreach (var polytype in polytypesToCount)
            {
                if (rasterMap.GetPolyTypeBoundsDict().ContainsKey(polytype))
                {
                    anyPolygon = true;
                    break;
                }
            }
            if (!anyPolygon)
                return false;

            int IMATAncho = (SelectedAreaMinuteBounds.Width / precisionMinutes);
            if (SelectedAreaMinuteBounds.Width % precisionMinutes > 0)
                throw new Exception("Error in AddMapToRichness: currently only precisionMinutes multiple of a degree are supported");
            int IMATAlto = (SelectedAreaMinuteBounds.Height / precisionMinutes);
            if (SelectedAreaMinuteBounds.Height % precisionMinutes > 0)
                throw new Exception("Error in AddMapToRichness: currently only precisionMinutes multiple of a degree are supported");
            if (richnessMatrix == null)
            {
                richnessMatrix = new int[IMATAncho, IMATAlto];
                rarityMatrix = new double[IMATAncho, IMATAlto];
                patchMatrix = new double[IMATAncho, IMATAlto];
                areaAOOMatrix = new double[IMATAncho, IMATAlto];
                areaEOOMatrix = new double[IMATAncho, IMATAlto];
                latitudinalRangeMatrix = new double[IMATAncho, IMATAlto];
            }
            var LongitudeRange = new CoordsRange(SelectedAreaMinuteBounds.MinuteLeft, SelectedAreaMinuteBounds.MinuteRight);
            var LatitudeRange = new CoordsRange(SelectedAreaMinuteBounds.MinuteUp, SelectedAreaMinuteBounds.MinuteDown);
            int offsetCumuledDataX = (IntersectionZoneMinuteBounds.MinuteLeft - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes;
            int offsetCumuledDataY = (IntersectionZoneMinuteBounds.MinuteDown - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes;
            int AnchoCumuledData = 1 + (IntersectionZoneMinuteBounds.MinuteRight - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes - offsetCumuledDataX;
            int AltoCumuledData = 1 + (IntersectionZoneMinuteBounds.MinuteUp - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes - offsetCumuledDataY;
            // Holds integer counts instead of flags because the threshold test needs the number of
            // minutes per cell.
            int[,] cumuledData = new int[AnchoCumuledData, AltoCumuledData];
            foreach (var polytype in polytypesToCount)
            {
                if (Cancel)
                {
                    return false;
                }
                var occupiedRangesDictionary = rasterMap.GetOcuppiedRanges(polytype);
                if (occupiedRangesDictionary != null)
                {
                    System.Threading.Tasks.Parallel.ForEach(occupiedRangesDictionary.Keys, Latitude =>
                    {
                        if (LatitudeRange.Contains(Latitude))
                        {
                            foreach (ICoordsRange occupiedRangeRowI in occupiedRangesDictionary[Latitude])
                            {
                                if (Cancel)
                                {
                                    break;
                                }
                                ICoordsRange intersectionRangeRowI = occupiedRangeRowI.IntersectionWith(LongitudeRange);
                                if (intersectionRangeRowI != null)
                                {
                                    int x;
                                    int y = (Latitude - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes - offsetCumuledDataY;
                                    CoordsRectangle minuteCell = new CoordsRectangle(0, 0, 0, 0);
                                    minuteCell.Down = CoordsUtils.LinearMinuteToCoord(Latitude, CoordType.Latitude, -1);
                                    minuteCell.Up = CoordsUtils.LinearMinuteToCoord(Latitude + 1, CoordType.Latitude, -1);
                                    short[] cumuledDataRow = new short[AnchoCumuledData];
                                    for (short Longitude = intersectionRangeRowI.Init; Longitude <= intersectionRangeRowI.End; Longitude++)
                                    {
                                        x = (Longitude - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes - offsetCumuledDataX;
                                        if (selectedZone != null)
                                        {
                                            minuteCell.Left = CoordsUtils.LinearMinuteToCoord(Longitude, CoordType.Longitude, -1);
                                            minuteCell.Right = CoordsUtils.LinearMinuteToCoord(Longitude + 1, CoordType.Longitude, -1);
                                            IntPoint p1, p2;
                                            var pg = GeoGUIHelper.PointFArrayToI64Pg(minuteCell.ToPointList(), out p1, out p2, IFactor2);
                                            var l = Clipping.GetIntersection(pg, pgSelection);
                                            if (l != null && l.Count > 0)
                                            {
                                                cumuledDataRow[x] += 1;
                                            }
                                        }
                                        else
                                        {
                                            cumuledDataRow[x] += 1;
                                        }
                                        if (Cancel)
                                        {
                                            break;
                                        }
                                    }
                                    // Tasks for different latitude minutes can share the same row
                                    // y and add into the same cells. Without the lock, concurrent
                                    // read-modify-write additions could lose counts.
                                    lock (cumuledData)
                                    {
                                        for (int i = 0; i < AnchoCumuledData; i++)
                                            cumuledData[i, y] += cumuledDataRow[i];
                                    }
                                }
                            }
                        }

                    }
                         );
                }
            }

            bool anyData = false;
            if (Cancel)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < cumuledData.GetUpperBound(0) + 1; i++)
                {
                    for (int j = 0; j < cumuledData.GetUpperBound(1) + 1; j++)
                    {
                        if (cumuledData[i, j] > 0)
                        {
                            if (countBehaviour != CountRichness.IfSpeciesIsPresentInCell
                                && (countBehaviour != CountRichness.IfSpeciesOcuppiesAtLeast1x1Cells || cumuledData[i, j] < MinutesCellThreshold))
                                continue;
                            int inMatrixX = offsetCumuledDataX + i;
                            int inMatrixY = offsetCumuledDataY + j;
                            if (inMatrixX <= richnessMatrix.GetUpperBound(0) && inMatrixY <= richnessMatrix.GetUpperBound(1))
                            {
                                richnessMatrix[inMatrixX, inMatrixY]++;

                                if (mapaEspecie.AreaOcupada > 0) rarityMatrix[inMatrixX, inMatrixY] += 1.0 / mapaEspecie.AreaOcupada;
                                patchMatrix[inMatrixX, inMatrixY] += mapaEspecie.PatchIndex;
                                areaAOOMatrix[inMatrixX, inMatrixY] += mapaEspecie.AreaOcupada;
                                areaEOOMatrix[inMatrixX, inMatrixY] += mapaEspecie.EOOArea;
                                latitudinalRangeMatrix[inMatrixX, inMatrixY] += Math.Abs(mapaEspecie.LatitudMaxima - mapaEspecie.LatitudMinima);

                                anyData = true;

                                // Compared after the increment, so the running maximum tracks the
                                // cell's new value.
                                if (richnessMatrix[inMatrixX, inMatrixY] > maxRichnessValue)
                                    maxRichnessValue = richnessMatrix[inMatrixX, inMatrixY];
                            }
                        }
                    }
                }


                return anyData;
            }
        }

        /// <summary>
        /// Wraps the single polygon type in a set and delegates to the set overload.
        /// </summary>
        public byte[,] GetPresenceMap(RasteredMapSparseMatrix mapa, PolygonType polytypeToCount, CountRichness countBehaviour, int MinutesCellThreshold)
        {
            HashSet<PolygonType> polyTypesToCount = new HashSet<PolygonType>();
            polyTypesToCount.Add(polytypeToCount);
            return GetPresenceMap(mapa, polyTypesToCount, countBehaviour, MinutesCellThreshold);
        }
        /// <summary>
        /// Builds a 0/1 map over the full selection grid for one raster. It uses the same minute
        /// scan and admission rule as the threshold add, but runs on one thread and never touches
        /// the analyzer's matrices or Cancel. Returns null when the raster misses the bounds or
        /// holds none of the requested types, and a matrix of zeros when nothing passes.
        /// </summary>
        public byte[,] GetPresenceMap(RasteredMapSparseMatrix mapa, HashSet<PolygonType> polytypesToCount, CountRichness countBehaviour, int MinutesCellThreshold)
        {
            CoordsRectangle SelectedArea = this.bounds;
            ZoneInMinuteCells SelectedAreaMinuteBounds = SelectedArea.ToZoneInMinuteCells();

            ZoneInMinuteCells IntersectionZoneMinuteBounds;
            IntersectionZoneMinuteBounds = SelectedAreaMinuteBounds.IntersectionWith(mapa.ZoneInMinuteCells);
             
            if (IntersectionZoneMinuteBounds == null)
                return null;
            bool anyPolygon = false;
            foreach (var polytype in polytypesToCount)
            {
                if (mapa.GetPolyTypeBoundsDict().ContainsKey(polytype))
                {
                    anyPolygon = true;
                    break;
                }
            }
            if (!anyPolygon)
                return null; ;

            int IMATAncho = (SelectedAreaMinuteBounds.Width / precisionMinutes);
            if (SelectedAreaMinuteBounds.Width % precisionMinutes > 0)
                throw new Exception("Error in AddMapToRichness: currently only precisionMinutes multiple of a degree are supported");
            int IMATAlto = (SelectedAreaMinuteBounds.Height / precisionMinutes);
            if (SelectedAreaMinuteBounds.Height % precisionMinutes > 0)
                throw new Exception("Error in AddMapToRichness: currently only precisionMinutes multiple of a degree are supported");

            byte[,] result = new byte[IMATAncho, IMATAlto];

            var LongitudeRange = new CoordsRange(SelectedAreaMinuteBounds.MinuteLeft, SelectedAreaMinuteBounds.MinuteRight);
            var LatitudeRange = new CoordsRange(SelectedAreaMinuteBounds.MinuteUp, SelectedAreaMinuteBounds.MinuteDown);
            int offsetCumuledDataX = (IntersectionZoneMinuteBounds.MinuteLeft - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes;
            int offsetCumuledDataY = (IntersectionZoneMinuteBounds.MinuteDown - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes;
            int AnchoCumuledData = 1 + (IntersectionZoneMinuteBounds.MinuteRight - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes - offsetCumuledDataX;
            int AltoCumuledData = 1 + (IntersectionZoneMinuteBounds.MinuteUp - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes - offsetCumuledDataY;
            // Counts go straight into this grid with no row buffer or lock, because the scan below
            // is sequential.
            int[,] cumuledData = new int[AnchoCumuledData, AltoCumuledData];
            foreach (var polytype in polytypesToCount)
            {
                var occupiedRangesDictionary = mapa.GetOcuppiedRanges(polytype);
                if (occupiedRangesDictionary != null)
                {
                    foreach(var Latitude in occupiedRangesDictionary.Keys)
                    {
                        if (LatitudeRange.Contains(Latitude))
                        {
                            foreach (ICoordsRange occupiedRangeRowI in occupiedRangesDictionary[Latitude])
                            {
                                ICoordsRange intersectionRangeRowI = occupiedRangeRowI.IntersectionWith(LongitudeRange);
                                if (intersectionRangeRowI != null)
                                {
                                    int x;
                                    int y = (Latitude - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes - offsetCumuledDataY;
                                    CoordsRectangle minuteCell = new CoordsRectangle(0, 0, 0, 0);
                                    minuteCell.Down = CoordsUtils.LinearMinuteToCoord(Latitude, CoordType.Latitude, -1);
                                    minuteCell.Up = CoordsUtils.LinearMinuteToCoord(Latitude + 1, CoordType.Latitude, -1);
                                    for (short Longitude = intersectionRangeRowI.Init; Longitude <= intersectionRangeRowI.End; Longitude++)
                                    {
                                        x = (Longitude - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes - offsetCumuledDataX;
                                        if (selectedZone != null)
                                        {
                                            minuteCell.Left = CoordsUtils.LinearMinuteToCoord(Longitude, CoordType.Longitude, -1);
                                            minuteCell.Right = CoordsUtils.LinearMinuteToCoord(Longitude + 1, CoordType.Longitude, -1);
                                            IntPoint p1, p2;
                                            var pg = GeoGUIHelper.PointFArrayToI64Pg(minuteCell.ToPointList(), out p1, out p2, IFactor2);
                                            var l = Clipping.GetIntersection(pg, pgSelection);
                                            if (l != null && l.Count > 0)
                                            {
                                                cumuledData[x, y] += 1;
                                            }
                                        }
                                        else
                                        {
                                            cumuledData[x,y] += 1;                                            
                                        }

                                    }
                                }
                            }
                        }

                    }
                }
            }

            for (int i = 0; i < cumuledData.GetUpperBound(0) + 1; i++)
            {
                for (int j = 0; j < cumuledData.GetUpperBound(1) + 1; j++)
                {
                    if (cumuledData[i, j] > 0)
                    {
                        // Same admission rule as AddMapToRichnessCommonCase: presence mode admits
                        // any count, threshold mode needs at least MinutesCellThreshold minutes,
                        // and any other behaviour admits nothing.
                        if (countBehaviour != CountRichness.IfSpeciesIsPresentInCell
                            && (countBehaviour != CountRichness.IfSpeciesOcuppiesAtLeast1x1Cells || cumuledData[i, j] < MinutesCellThreshold))
                            continue;
                        int inMatrixX = offsetCumuledDataX + i;
                        int inMatrixY = offsetCumuledDataY + j;
                        if (inMatrixX <= result.GetUpperBound(0) && inMatrixY <= result.GetUpperBound(1))
                        {
                            result[inMatrixX, inMatrixY] = 1;                            
                        }
                    }
                }
            }
            return result;          
            
        }

        /// <summary>
        /// Allocates the sample-count and species-count matrices once, with the same size and
        /// divisibility checks as the richness path; later calls keep the existing counts.
        /// </summary>
        public void InitOccurrenceCountMatrix()
        {
            if (occurrenceCountMatrix == null)
            {
                var selectedAreaMinuteBounds = this.bounds.ToZoneInMinuteCells();
                int IMATAncho = (selectedAreaMinuteBounds.Width / precisionMinutes);
                if (selectedAreaMinuteBounds.Width % precisionMinutes > 0)
                    throw new Exception("Error in AddMapToOccurrenceCount: currently only precisionMinutes multiple of a degree are supported");
                int IMATAlto = (selectedAreaMinuteBounds.Height / precisionMinutes);
                if (selectedAreaMinuteBounds.Height % precisionMinutes > 0)
                    throw new Exception("Error in AddMapToOccurrenceCount: currently only precisionMinutes multiple of a degree are supported");
                occurrenceCountMatrix = new int[IMATAncho, IMATAlto];
                occurrenceNumSpeciesMatrix = new int[IMATAncho, IMATAlto];
            }
        }

        /// <summary>
        /// Turns the species map into its sample operations and, when polytypesToCount is not null,
        /// keeps only samples whose ValidHabitatTypes share a type with it; null keeps all samples.
        /// Passes the points on, and returns false when there is no map, no macro file, or no
        /// samples.
        /// </summary>
        public bool AddMapToOccurrenceCount(MapaEspecies mapaEspecie, MapProperties mapProperties, HashSet<PolygonType> polytypesToCount)
        {
            if (mapaEspecie.IsEmpty)
                return false;
            var mmolist = mapaEspecie.GetMapMacroFile(mapProperties, null);
            if (mmolist == null)
                return false;
            var ListaMuestras = mmolist.GetSampleOps(true);
            if (ListaMuestras == null || ListaMuestras.Count == 0)
                return false;
            if (polytypesToCount != null)
            {
                ListaMuestras = ListaMuestras.Where(op => polytypesToCount.Any(pp => op.ValidHabitatTypes.Contains(pp))).ToList();
            }
            return AddMapToOccurrenceCount(ListaMuestras.Select(op => op.PointSampleF).ToList());
        }
        /// <summary>
        /// Adds every sample inside bounds, and inside the selection polygons when they are set, to
        /// occurrenceCountMatrix. Adds 1 to occurrenceNumSpeciesMatrix for each cell that received
        /// at least one of these samples, so 5 samples of one species in a cell add 5 and 1
        /// respectively.
        /// </summary>
        bool AddMapToOccurrenceCount(List<System.Drawing.PointF> samplesList)
        {
            if (samplesList == null || samplesList.Count == 0)
                return false;
            var SelectedAreaMinuteBounds = this.bounds.ToZoneInMinuteCells();

                if (occurrenceCountMatrix == null)
                {
                    InitOccurrenceCountMatrix();
                }

                // Rejects the call quickly when the samples' bounding box misses the selection
                // entirely.
                if (!bounds.IntersectsWith(CoordsRectangle.From(samplesList, CoordsRectangleRound.None)))
                {
                    return false;
                }
                bool dataAdded = false;

                // Per-call marks of the cells reached by this species, kept apart from the shared
                // counts so a species counts only once per cell.
                bool[,] speciesCellCount = new bool[occurrenceCountMatrix.GetLength(0), occurrenceCountMatrix.GetLength(1)];
                System.Threading.Tasks.Parallel.For(0, occurrenceCountMatrix.GetLength(0), i =>
                {
                    for (int j = 0; j < occurrenceCountMatrix.GetLength(1); j++)
                        speciesCellCount[i, j] = false;
                }
            );
                System.Threading.Tasks.Parallel.ForEach(samplesList, p =>
                {
                    if (Cancel)
                        return;
                    if (bounds.Contains(p))
                    {
                        // Converts the sample to linear minutes, then to a cell index relative to
                        // the selection's south-west corner; at precision 60, a sample 185 minutes
                        // east of MinuteLeft goes to column 3.
                        System.Drawing.Point posicion = CoordsUtils.CoordsToLinearMinutes(p.X, p.Y);
                        posicion.X = (posicion.X - SelectedAreaMinuteBounds.MinuteLeft) / precisionMinutes;
                        posicion.Y = (posicion.Y - SelectedAreaMinuteBounds.MinuteDown) / precisionMinutes;
                        // Drops indices outside the matrix even after bounds.Contains has accepted
                        // the point.
                        if (posicion.X >= 0 && posicion.Y >= 0 && posicion.X < occurrenceCountMatrix.GetLength(0) && posicion.Y < occurrenceCountMatrix.GetLength(1))
                        {
                            bool add = true;
                            if (selectedZone != null)
                            {
                                add = ModestRLib.Geometry.GeometryUtils.PointIsInPolygon(p, selectedZone);
                            }
                            if (add)
                            {
                                dataAdded = true;

                                // The lock on the count matrix serializes increments from the
                                // parallel sample tasks, and the species mark is set under the
                                // same lock.
                                lock (occurrenceCountMatrix)
                                {
                                    occurrenceCountMatrix[posicion.X, posicion.Y]++;
                                    speciesCellCount[posicion.X, posicion.Y] = true;
                                }
                            }
                        }
                    }
                }
                     );
                // Runs only after all samples are placed, so each marked cell gains exactly one
                // species for this call.
                System.Threading.Tasks.Parallel.For(0, occurrenceCountMatrix.GetLength(0), i =>
                {
                    for (int j = 0; j < occurrenceCountMatrix.GetLength(1); j++)
                    {
                        if (speciesCellCount[i, j])
                        {
                            occurrenceNumSpeciesMatrix[i, j]++;
                        }
                    }
                }
         );
                // Returns false when Cancel is set, even if some samples were already counted
                // above.
                if (Cancel)
                    return false;
                else
                    return dataAdded;
            }

        /// <summary>
        /// Wraps the richness counts as a double-valued in-memory raster over the same bounds and
        /// precision, labelled Richness and Metrics.
        /// </summary>
        public IRaster2D getRichnessRaster()
        {
            var matrix = this.getRichnessMatrix();
            var DoubleMatrix = MatrixUtils.MatrixCalculus.IntMatrixToDouble(matrix);
            IRaster2D raster2D =
             new InMemoryRaster("Richness", "Metrics", DoubleMatrix,             
             bounds, PrecisionMinutes, -9999, false, RasterZValueMeaning.Other,0);
            return raster2D;
        }
    }
}
