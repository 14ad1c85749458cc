/*
 * Looks up each sample point's raster cell in a high-resolution rasterized database, opened from a
 * path or from map properties, and decides whether the point's habitat type is accepted.
 * CheckSample tests one operation against its own selected habitat types. CheckSamples filters a
 * macro-operation list to live, automatically placed samples and checks them in parallel through
 * each operation's own check with the stored version. It reports progress from the calling thread
 * while it waits.
 */
using Ionic.Zlib;
using ModestRLib.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorleNo
{
    public class HighRasterizedChecksamples
    {
        ModestHighRasterizedDB HPRasterDB;
        /// <summary>
        /// Passed to every per-sample check in CheckSamples.
        /// </summary>
        string version;

        public HighRasterizedChecksamples(string ModestHPRasterDB, string version)
        {
            HPRasterDB = new ModestHighRasterizedDB(ModestHPRasterDB);
            this.version = version;
        }

        public HighRasterizedChecksamples( MapProperties mapProp)
        {
            HPRasterDB = new ModestHighRasterizedDB(mapProp.HPRasterizedMapMatrix);
            version = mapProp.GetHPRasterizedMapMatrixVersion();
        }

        /// <summary>
        /// The return value says whether the check could run at all, and valida carries the answer.
        /// Any exception during the lookup gives false with valida false, so read the return value
        /// before trusting valida.
        /// </summary>
        public bool CheckSample(MapFillSampleOperation sampleop , out bool valida)
        {
            try
            {
                int gridcell = HPDegreeRasterCell.GetCellIDFromCoords(sampleop.PointSampleF);
                HPDegreeRasterCell gridcellHP = HPRasterDB.GetHPRasterCell(gridcell);
                PolygonType sampletype = gridcellHP.GetPointTypeAt(sampleop.PointSampleF.X, sampleop.PointSampleF.Y);
                // The raw point type is mapped to its selection type before comparing, so the test
                // uses the selection category rather than the raw type.
                sampletype = PolygonTypeUtils.GetSelectionTypeForHabitatType(sampletype);

                if (sampleop.SelectedHabitatTypes.Contains(sampletype))
                {
                    valida = true;
                } else
                {
                    valida = false;
                }
                return true;
            } catch
            {
                valida = false;
                return false;
            }

            
        }

        public delegate void CheckSamplesProgress(int max, int current);

        /// <summary>
        /// Counts valid and invalid samples among additions that are neither deleted nor set by
        /// hand, and returns false if any sample or the run itself threw. An exception in one
        /// sample counts it as invalid and does not stop the others. With no samples it returns
        /// true with both counts zero.
        /// </summary>
        public bool CheckSamples(MapMacroOperationList oplist, out int validas, out int novalidas, CheckSamplesProgress progressMethod)
        {
            validas = 0;
            novalidas = 0;
            bool errorchecking = false;
            int Svalidas = 0;
            int Snovalidas = 0;


            try
            {
                if (!oplist.ContainsSamples(false))
                    return true;

                //Reordenar por Cell ID

                List<MapFillSampleOperation> samples = oplist.getList()
                    .Where(sample => OperationType.AddSample == sample.OperationType && !sample.Deleted && !(sample as MapFillSampleOperation).ManuallySet)
                    .OrderBy(sample => HPDegreeRasterCell.GetCellIDFromCoords((sample as MapFillSampleOperation).PointSampleF))
                    .Select(sample => (sample as MapFillSampleOperation)).ToList();

                int tmax = samples.Count;
                int tcurrent = 0;
                // The loop runs inside a task so this thread can poll for progress, and the
                // counters change only through Interlocked.
                var checktask =  new Task(() => {
                Parallel.ForEach(samples,
                (sampleop) =>
                {
                    try
                    {
                        int gridcell = HPDegreeRasterCell.GetCellIDFromCoords(sampleop.PointSampleF);
                        HPDegreeRasterCell gridcellHP = HPRasterDB.GetHPRasterCell(gridcell);
                        if (sampleop.CheckSample(gridcellHP, version)) {                        
                            Interlocked.Increment(ref Svalidas);;
                        } else {
                            Interlocked.Increment(ref Snovalidas);
                        }
                    }
                    catch
                    {
                        errorchecking = true;
                        Interlocked.Increment(ref Snovalidas);
                    }
                    finally
                    {
                        Interlocked.Increment(ref tcurrent);
                    }
                   
                });

                });

                checktask.Start();

                // Polls every 200 ms, so a task that ends within the first wait never calls the
                // callback, and the final count is not reported. Exceptions from the callback are
                // swallowed.
                while (!checktask.Wait(200))
                {
                    try
                    {
                        if (progressMethod != null)
                            progressMethod(tmax, tcurrent);
                    } catch
                    {

                    }
                }

            } catch
            {
                errorchecking = true;
            }
            // After an outer failure these hold whatever the task tallied before it stopped.
            validas = Svalidas;
            novalidas = Snovalidas;
            return !errorchecking;
        }
    }
}
