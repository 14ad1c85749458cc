/*
 * Caches habitat-area raster cells read from a database, as one shared instance with a reference
 * count. GetAreasDBCache creates the instance under a mutex on the first call and adds one to the
 * user count. ReleaseAreasDBCache takes one away and drops the instance when the count reaches
 * zero. Every lookup goes through getCell, which returns the cell from an array indexed by cell id
 * or loads it from the database and stores it there. In 32-bit processes the ids of loaded cells
 * are queued so that the oldest cells can be evicted once the queue passes a capacity limit.
 */
using ModestRLib.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace TorleNo
{
    public class AreasDBCache
    {
        /// <summary>
        /// Highest number of queued cell ids before getCell starts evicting; it is only read when
        /// DeleteWhenFull is true.
        /// </summary>
        static int MaxCacheCellsCapacity = 100000;
        private static AreasDBCache areasDBCache = null;
        private static Mutex areasdbMutex = new Mutex();
        /// <summary>
        /// Counts GetAreasDBCache calls not yet matched by ReleaseAreasDBCache; it is only changed
        /// while areasdbMutex is held.
        /// </summary>
        private static int reasdbUsersCount = 0;
        ModestRAreasDB AreasDatabase;
        /// <summary>
        /// Indexed directly by cell id, so ids must fall inside the array (64800 slots in the lazy
        /// case); a null slot means the cell was never loaded or was evicted.
        /// </summary>
        HPDegreeRasterCell[] HPAreasCellCache;
        private static HashSet<PolygonType> SmallFreshWatersHabitats = PolygonTypeUtils.GetSmallFreshWaterPolyTypes();
        /// <summary>
        /// Eviction is on only in 32-bit processes; 64-bit processes keep every cell they load.
        /// </summary>
        bool DeleteWhenFull = !Environment.Is64BitProcess;
        /// <summary>
        /// First-in, first-out list of loaded cell ids, used to choose which slots to null when
        /// evicting.
        /// </summary>
        ConcurrentQueue<long> ListaAreaCells = new ConcurrentQueue<long>();
        /// <summary>
        /// Static, so it is reset only when the last user releases the cache.
        /// </summary>
        private static bool FullPreloadded = false;
        /// <summary>
        /// All users share one instance, so setting this changes AreasInMinute results for every
        /// caller.
        /// </summary>
        public bool AddSmallFreshWatersToLand = false;


        private AreasDBCache(MapProperties mapprops) {
            AreasDatabase = new ModestRAreasDB(mapprops.HabitatAreasDB);
        }
        public static AreasDBCache GetAreasDBCache(MapProperties mapprops) 
        {
            // Preloading is off here, so the cache always starts as an empty array and fills on
            // demand.
            bool preload = false;
            areasdbMutex.WaitOne();
            if (areasDBCache == null)
            {
                // mapprops is used only when the instance is first built; later callers get the
                // existing instance, whatever properties they pass.
                areasDBCache = new AreasDBCache(mapprops);
                if(preload)
                    areasDBCache.FullPreloadDB();
                else
                    areasDBCache.HPAreasCellCache = new HPDegreeRasterCell[64800];
            }
            if (reasdbUsersCount < 0)
                reasdbUsersCount = 0;
            reasdbUsersCount += 1;
            areasdbMutex.ReleaseMutex();
            return areasDBCache;
        }

        private void FullPreloadDB()
        {
            if (FullPreloadded)
                return;
            areasDBCache.HPAreasCellCache = AreasDatabase.GetFullAreas();
            FullPreloadded = true;
        }

        public static void ReleaseAreasDBCache()
        {
            areasdbMutex.WaitOne();
            reasdbUsersCount -= 1;
            if (reasdbUsersCount < 0)
                reasdbUsersCount = 0;
            // When the last user releases, the static reference is cleared so that the next
            // GetAreasDBCache builds a fresh instance.
            if (reasdbUsersCount == 0)
            {
                areasDBCache = null;
                FullPreloadded = false;
            }
            areasdbMutex.ReleaseMutex();
        }

        /// <summary>
        /// Returns true only when the habitat has a strictly positive area in the minute cell;
        /// otherwise AreaOccupied stays 0. The value comes from AreasInMinute, so the fresh-water
        /// folding applies here too.
        /// </summary>
        public bool HasAreaOfTypeInMinute(PolygonType habitat, int minuteCoordX, int minuteCoordY, out double AreaOccupied)
        {
            AreaOccupied = 0;

            Dictionary<PolygonType, double> cellAreas = AreasInMinute(minuteCoordX, minuteCoordY);

            if (cellAreas.ContainsKey(habitat) && cellAreas[habitat] > 0)
            {
                AreaOccupied = cellAreas[habitat];
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Returns true if any habitat key at the point is in validhabs, whatever its area, even 0.
        /// This path does not apply the small fresh-water folding.
        /// </summary>
        public bool CheckMinuteCellContainsHabitats(double currentlong, double currentlat, HashSet<PolygonType> validhabs)
        {
            long cellid = HPDegreeRasterCell.GetCellIDFromCoords(currentlong, currentlat);
            HPDegreeRasterCell targetCell = getCell(cellid);
            Dictionary<PolygonType, double> habsAreasInMinute = targetCell.GetHabitatAreasAtMinuteCellF((float)currentlong, (float)currentlat);
            return habsAreasInMinute.Keys.Count(op => validhabs.Contains(op)) > 0;
        }

        public Dictionary<PolygonType, double> AreasInMinute(int minuteCoordX, int minuteCoordY)
        {
            long cellid = HPDegreeRasterCell.GetCellIDFromMinuteCoords(minuteCoordX, minuteCoordY);
            HPDegreeRasterCell targetCell = getCell(cellid);
            Dictionary<PolygonType, double> habsAreasInMinute = targetCell.GetHabitatAreasAtMinuteCellM(minuteCoordX, minuteCoordY);
            if (AddSmallFreshWatersToLand)
            {
                // Example: {Land: 2.0, small lake type: 0.5} gives a sum of 0.5, so Land becomes
                // 2.5 and the lake entry is removed.
                var ZmallFreshWatersToLand = habsAreasInMinute.Sum(op => SmallFreshWatersHabitats.Contains(op.Key) ? op.Value : 0);
                if (ZmallFreshWatersToLand > 0)
                {
                    if (!habsAreasInMinute.ContainsKey(PolygonType.Land))
                        habsAreasInMinute.Add(PolygonType.Land, 0);
                    habsAreasInMinute[PolygonType.Land] += ZmallFreshWatersToLand;
                    // Every small fresh-water key is removed, including those whose area was zero.
                    foreach (var habkey in SmallFreshWatersHabitats)
                    {
                        habsAreasInMinute.Remove(habkey);
                    }
                }
            }
            return habsAreasInMinute;
        }

        #region Areaerdata db

        public HPDegreeRasterCell GetCell(long CellId)
        {
            return getCell(CellId);
        }
        private HPDegreeRasterCell getCell(long CellId)
        {
            HPDegreeRasterCell targetCell = null;
            if (DeleteWhenFull)
            {
                // Eviction runs before the lookup. While more than the capacity is queued, ids are
                // dequeued in batches of 1000 and their slots nulled; for example, 100001 queued
                // ids drop to 99001.
                while (ListaAreaCells.Count > MaxCacheCellsCapacity)
                {
                    for (int i = 0; i < 1000; i++)
                    {
                        long TitoCelL;
                        if (ListaAreaCells.TryDequeue(out TitoCelL))
                        {
                            HPAreasCellCache[TitoCelL] = null;
                        }
                    }
                }
            }
            if (HPAreasCellCache[CellId] != null)
            {
                targetCell = HPAreasCellCache[CellId];
            }

            if (targetCell == null)
            {
                // Only misses are queued, so an evicted cell that is loaded again is queued again.
                if (DeleteWhenFull)
                    ListaAreaCells.Enqueue(CellId);
                targetCell = AreasDatabase.GetAreasCell(CellId);
                HPAreasCellCache[CellId] = targetCell;
            }

            return targetCell;
        }
        #endregion

    }
}
