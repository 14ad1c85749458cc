/*
 * Computes, for each occurrence sample, the average distance in kilometres to the other samples of
 * the same map, and exposes it as a raster variable keyed by cell. LoadVariable with an operation
 * list fills the table, IsLoaded reports whether it exists, and getValueAtCoords reads it by the
 * cell that contains a coordinate. Parameterless loading, counting and cell-mean queries throw.
 */
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace TorleNo
{
    public class MeanDistanceBetweenSamples : Raster, IRaster2D
    {
        /// <summary>
        /// Maps a cell ID from CoordsUtils.GetCellUniqueIDFromCoords to the mean distance. It stays
        /// null until GetMeanDistances runs on a list that has samples.
        /// </summary>
        ConcurrentDictionary<int, double> MeanDistances = null;

        public MeanDistanceBetweenSamples()
        {
            _CalculatedFromMap = true;
            _AppliableOnAreas = false;
            _AppliableOnSamples = true;
            _ForceMinAcceptanceRangeToZero = true;
            Name = "Mean distance (only for occurrences)";
            Description = "Mean distance between an occurrence and any other";
            Type = "Dispersal capacity";
        }
        /// <summary>
        /// A null or empty sample list leaves MeanDistances unchanged, so IsLoaded stays false if
        /// nothing was loaded before.
        /// </summary>
        public void GetMeanDistances(MapMacroOperationList operationList)
        {
            var listaMuestras = operationList.GetAllSamples(true);
            if(listaMuestras == null ||listaMuestras.Count == 0)
            {

            }
            else
            {
                var exp = operationList.GetAllExPolygons();

                // Each sum also includes the pair of a sample with itself, so it is divided by n −
                // 1. For example, samples at distances 0, 10 and 20 km from A give 30 / 2 = 15 km.
                // With a single sample, the divisor is clamped to 1.
                double diviser = Math.Max(1, listaMuestras.Count - 1);

                MeanDistances = new ConcurrentDictionary<int, double>();
                // The outer loop runs in parallel, and each body reads the shared sample list and
                // writes only through the concurrent dictionary.
                Parallel.ForEach(listaMuestras, (PointF sampleA) =>
                {
                    var idSampleA = CoordsUtils.GetCellUniqueIDFromCoords(sampleA.X, sampleA.Y);
                    double acumDistance = 0;
                    // Samples in the same cell share one ID, so only the first sum added for a
                    // cell is kept by GetOrAdd and later ones are discarded.
                    if (!MeanDistances.ContainsKey(idSampleA))
                    {
                        foreach (PointF sampleB in listaMuestras)
                        {
                            var idSampleB = CoordsUtils.GetCellUniqueIDFromCoords(sampleB.X, sampleB.Y);
                            var distance = CalcDistance(sampleA, sampleB);
                            acumDistance += distance;
                        }
                        MeanDistances.GetOrAdd(idSampleA, acumDistance);
                    }
                });
                // Division happens only after the parallel loop has finished, over a snapshot of
                // the keys, so each stored sum is divided exactly once.
                foreach (var id in MeanDistances.Keys.ToList())
                {
                    MeanDistances[id] = MeanDistances[id] / diviser;
                }
            }
        }
        private double CalcDistance(PointF A, PointF B)
        {
            var distance = Utils.LongLat.CalculateDistanceKM(A, B);
            return distance;
        }
        public override long CountNonNullValues()
        {
            throw new System.Exception(" CountNonNullValues not implemented in MeanDistanceBetweenSamples");
        }

        public override void LoadVariable()
        {
            throw new System.Exception("LoadVariable not suported in Dispersal capacity variable");
        }
        public override void LoadVariable(MapMacroOperationList operationList)
        {
            GetMeanDistances(operationList);
        }

        /// <summary>
        /// True only after GetMeanDistances has built the table. getValueAtCoords needs this,
        /// because it reads MeanDistances without a null check.
        /// </summary>
        public override bool IsLoaded()
        {
            return MeanDistances != null;
        }

        /// <summary>
        /// A coordinate whose cell holds no sample returns NaN rather than a distance.
        /// </summary>
        public override double getValueAtCoords(double longitude, double latitude)
        {
            var cellID = CoordsUtils.GetCellUniqueIDFromCoords(longitude, latitude);
            if (MeanDistances.ContainsKey(cellID))
                return MeanDistances[cellID];
            return double.NaN;
        }
        public override double getMeanValueForCell(double longitudeLeft, double latitudeTop, double cellsizeMinutes)
        {
            throw new System.Exception("getMeanValueForCell not suported in Dispersal capacity variable");
        }
        public override double getMeanValueForCellMinutes(int longitudeMinutesLeft, int latitudeMinutesTop, double cellsizeMinutes)
        {
            throw new System.Exception("getMeanValueForCell not suported in Dispersal capacity variable");
        }
        
        public override Point getInternalPosAtCoords(double longitude, double latitude)
        {
            return CoordsUtils.CoordsToLinearMinutes(longitude, latitude);
        }
        public override void FreeMem()
        {
        }
    }
}
