/*
 * Keeps one shared, reference-counted cache of HPDegreeRasterCell objects keyed by cell id.
 * Callers take the instance with GetHPCellsDBCache and return it with ReleaseHPCellsDBCache; when
 * the count reaches zero the instance is dropped, and the next call starts an empty one.
 * getHPRasterCell loads missing cells from the ModestHighRasterizedDB and evicts in load order
 * once more than 500 are held. All of this runs under one static lock.
 */
using System.Collections.Generic;

namespace TorleNo
{
    public class ModestHighRasterizedDBCache
    {
        static ModestHighRasterizedDBCache CurrentHPCellsDBCache;
        private Dictionary<long, HPDegreeRasterCell> ListaHPCells = new Dictionary<long, HPDegreeRasterCell>();
        /// <summary>
        /// Ids in first-load order; a cache hit does not move an id, so eviction drops the oldest
        /// load rather than the least recently used cell.
        /// </summary>
        Queue<long> FifoHPRasterCells = new Queue<long>();

        static object hpCellsdbMutex = new object();
        /// <summary>
        /// Get calls not yet matched by a Release, clamped at 0 so extra Releases cannot drive it
        /// negative.
        /// </summary>
        static int reasdbUsersCount = 0;

        private ModestHighRasterizedDBCache()
        { }
        
        // singleton pattern
        public static ModestHighRasterizedDBCache GetHPCellsDBCache()
        {
            lock (hpCellsdbMutex)
            {
                
                if (CurrentHPCellsDBCache == null)
                {
                    CurrentHPCellsDBCache = new ModestHighRasterizedDBCache();
                }
                if (reasdbUsersCount < 0)
                    reasdbUsersCount = 0;
                reasdbUsersCount++;
            }
            return CurrentHPCellsDBCache;
        }

        // singleton pattern
        public static void ReleaseHPCellsDBCache()
        {
            lock (hpCellsdbMutex)
            {
                reasdbUsersCount--;
                if (reasdbUsersCount < 0)
                    reasdbUsersCount = 0;
                
                // nessuno lo sta usando più, liberalo.
                if (reasdbUsersCount == 0)
                {
                    CurrentHPCellsDBCache = null;
                }
            }
        }

        public HPDegreeRasterCell getHPRasterCell(int CellId, ModestHighRasterizedDB modestHPRasterDB)
        {
            HPDegreeRasterCell HPCell = null;

            // The static lock also covers the database read on a miss, so other callers wait for
            // it.
            lock (hpCellsdbMutex)
            {
                // se la cella richiesta non è mai stata caricata...
                if (!ListaHPCells.ContainsKey(CellId))
                {
                    // caricala, perchè non è in memoria.
                    HPCell = modestHPRasterDB.UnCachedGetHPRasterCell(CellId);

                    // inseriscila nella cache
                    ListaHPCells.Add(CellId, HPCell);
                    // ..accondiscendi alla politica FIFO sull'utilizzo della memoria
                    FifoHPRasterCells.Enqueue(CellId);
                    // Queuing a 501st id dequeues the oldest and removes its cell, keeping at most
                    // 500. The CellId check stops the cell just loaded from being removed before
                    // it is returned.
                    if (FifoHPRasterCells.Count > 500)
                    {
                        long removedCell = FifoHPRasterCells.Dequeue();
                        if (removedCell != CellId)
                            ListaHPCells.Remove(removedCell);
                    }
                }

                // Ora restituisci la cella
                HPCell = ListaHPCells[CellId];
                return HPCell;
            }
        }
    }
}
