/*
 * Finds which points of two PointD clouds lie within a tolerance radius of each other, and builds
 * random baselines for those overlap counts. Duplicates are removed by rounding coordinates and
 * hashing them within buckets keyed on a coarser rounding of X. Overlap first keeps points inside
 * the inflated intersection of both bounding boxes, then sorts them into grid cells whose side
 * equals the tolerance and searches only the 3x3 neighbouring cells; brute-force variants compare
 * every pair. Random sampling without replacement feeds the null tests, both for point lists and
 * for BinaryMatrix grids, whose cell counts end in a 2x2 contingency table. Most loops run through
 * Parallel with locks on the shared lists, so output order is not fixed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MathUtils;
using TorleNo;
using System.Threading.Tasks;

namespace ModestRLib.EnvOverlapCalc
{
    public class NubePuntosOverlap
    {
        /// <summary>
        /// Rounds every non-null point and keeps one copy of each, using the PointD instance as the
        /// HashSet equality comparer. Math.Round accepts at most 15 digits, so a numdecimales
        /// magnitude above 15 throws ArgumentOutOfRangeException.
        /// </summary>
        public static List<PointD> FiltrarPuntosDuplicados(PointD[,] nubePuntos, int numdecimales = 10)
        {
            numdecimales = Math.Abs(numdecimales);
            var comparador = new PointD(0, 0);
            // Creo dictionario segmentado en la coordenada X redondeada
            var pointListDict = new Dictionary<double, List<PointD>>();
            var pointHashsetDict = new Dictionary<double, HashSet<PointD>>();
            Parallel.For(0, nubePuntos.GetLength(0), i =>
                {
                    for (int a = 0; a < nubePuntos.GetLength(1); a++)
                    {
                        if (nubePuntos[i, a] != null)
                        {
                            // Bucket keys use a third of the digits, by integer division: with 10
                            // decimals, x = 1.23456 goes to bucket 1.235. Only points in the same
                            // bucket are compared, so each hash set stays small.
                            var key = Math.Round(nubePuntos[i, a].x, numdecimales / 3);
                            List<PointD> lista = null;
                            // The dictionaries are shared by all rows, so a bucket is created and
                            // both of its collections are added under one lock. The per-bucket
                            // list then gets its own lock, so rows writing to different buckets do
                            // not block each other.
                            lock (pointListDict)
                            {
                                if (!pointListDict.ContainsKey(key))
                                {
                                    pointListDict.Add(key, new List<PointD>());
                                    pointHashsetDict.Add(key, new HashSet<PointD>(comparador));
                                }
                                lista = pointListDict[key];
                            }
                            var p = new PointD(Math.Round(nubePuntos[i, a].x, numdecimales), Math.Round(nubePuntos[i, a].y, numdecimales));
                            lock (lista)
                            {
                                lista.Add(p);
                            }
                        }
                    }
                });

            // Añado sólo puntos únicos segmentados en X
            List<PointD> result = new List<PointD>();
            // Each bucket is handled by exactly one iteration, so its hash set needs no lock; only
            // the shared result list does. The snapshot from ToList is taken after the first loop
            // has finished filling the dictionary.
            Parallel.ForEach(pointListDict.ToList(), dictList =>
                {
                    var i = dictList.Key;
                    var tablaHash = pointHashsetDict[i];
                    foreach (var punto in dictList.Value)
                    {
                        tablaHash.Add(punto);

                    }
                    lock (result)
                    {
                        result.AddRange(tablaHash);
                    }
                });

            return result;

        }

        /// <summary>
        /// List overload with the same rounding and bucketing. It splits the input into 10 index
        /// ranges instead of parallelising over matrix rows.
        /// </summary>
        public static List<PointD> FiltrarPuntosDuplicados(List<PointD> nubePuntos, int numdecimales = 10)
        {
            numdecimales = Math.Abs(numdecimales);
            var comparador = new PointD(0, 0);
            // Creo dictionario segmentado en la coordenada X redondeada
            var pointListDict = new Dictionary<double, List<PointD>>();
            var pointHashsetDict = new Dictionary<double, HashSet<PointD>>();
            int parts = 10;
            // Integer division leaves a remainder, which the last part takes. With 25 points,
            // range is 2, parts 0 to 8 cover indices 0 to 17 and part 9 covers 18 to 24. With
            // fewer than 10 points, range is 0 and only the last part does any work.
            int range = (nubePuntos.Count / parts);
            Parallel.For(0, parts, i =>
            {
                int Indexa = (i * range);
                int Indexb = Indexa + range;
                if (i == parts - 1)
                    Indexb = (nubePuntos.Count);
                for (int j = Indexa; j < Indexb; j++)
                {
                    if (nubePuntos[j] != null)
                    {
                        var key = Math.Round(nubePuntos[j].x, numdecimales / 3);
                        List<PointD> lista = null;
                        lock (pointListDict)
                        {
                            if (!pointListDict.ContainsKey(key))
                            {
                                pointListDict.Add(key, new List<PointD>());
                                pointHashsetDict.Add(key, new HashSet<PointD>(comparador));
                            }
                            lista = pointListDict[key];
                        }
                        var p = new PointD(Math.Round(nubePuntos[j].x, numdecimales), Math.Round(nubePuntos[j].y, numdecimales));
                        lock (lista)
                        {
                            lista.Add(p);
                        }
                    }
                }
            });

            // Añado sólo puntos únicos segmentados en X
            List<PointD> result = new List<PointD>();
            Parallel.ForEach(pointListDict.ToList(), dictList =>
            {
                var i = dictList.Key;
                var tablaHash = pointHashsetDict[i];
                foreach (var punto in dictList.Value)
                {
                    tablaHash.Add(punto);

                }
                lock (result)
                {
                    result.AddRange(tablaHash);
                }
            });

            return result;

        }


        /// <summary>
        /// Flattens the matrix row by row into a list, skipping null cells.
        /// </summary>
        public static List<PointD> MatrixPuntosALista(PointD[,] nubePuntos)
        {
            List<PointD> ret = new List<PointD>();
            for (int i = 0; i < nubePuntos.GetLength(0); i++)
            {
                for (int j = 0; j < nubePuntos.GetLength(1); j++)
                {
                    if (nubePuntos[i, j] != null)
                    {
                        ret.Add(nubePuntos[i, j]);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Narrows both lists to points that could have a partner in the other list. Only points
        /// inside the intersection of the two bounding boxes, widened by the tolerance, are kept.
        /// The out lists are assigned before any early return, so callers get empty lists, not null
        /// ones, when a box is missing or the boxes do not meet.
        /// </summary>
        public static void PuntosPotencialmenteComunes(List<PointD> listaA, List<PointD> listaB, double tolerancia, out List<PointD> listaAC, out List<PointD> listaBC)
        {
            List<PointD> listaACl = new List<PointD>();
            List<PointD> listaBCl = new List<PointD>();
            listaAC = listaACl;
            listaBC = listaBCl;
            var RectA = CoordsRectangle.From(listaA);
            var RectB = CoordsRectangle.From(listaB);
            if (RectA == null || RectB == null)
                return;
            var Intersection = RectA.IntersectionWith(RectB);
            if (Intersection == null)
                return;
            Intersection.Inflate(tolerancia, false);

            // Each task writes only to its own output list, so no lock is needed.
            Parallel.Invoke(
             () =>
             {
                 foreach (var p in listaA)
                 {
                     if (Intersection.Contains(p.x, p.y))
                         listaACl.Add(p);
                 }
             },
            () =>
            {
                foreach (var p in listaB)
                {
                    if (Intersection.Contains(p.x, p.y))
                        listaBCl.Add(p);
                }
            });
        }
        /// <summary>
        /// Rejects on each axis separately first, which is cheaper, before calling DistanceTo. A
        /// pair exactly at radioTolerancia counts as overlapping.
        /// </summary>
        private static bool OverlappingPoints(PointD pA, PointD pB, double radioTolerancia)
        {
            if (Math.Abs(pA.x - pB.X) > radioTolerancia)
                return false;
            if (Math.Abs(pA.y - pB.y) > radioTolerancia)
                return false;
            return (pB.DistanceTo(pA) <= radioTolerancia);
        }

        /// <summary>
        /// Full overlap pipeline: the bounding-box prefilter, then the grid search. The same bounds
        /// and radius are passed on to both steps.
        /// </summary>
        public static void CalculaPuntosSolapados(List<PointD> listaA, List<PointD> listaB, double Xmin, double Xmax, double Ymin, double Ymax, double radioTolerancia, out List<PointD> listaACSolap, out List<PointD> listaBCSolap)
        {
            List<PointD> listaAC, listaBC;
            PuntosPotencialmenteComunes(listaA, listaB, radioTolerancia, out listaAC, out listaBC);
            PuntosSolapadosOptimizado(listaAC, listaBC, Xmin, Xmax, Ymin, Ymax, radioTolerancia, out listaACSolap, out listaBCSolap);
        }
        /// <summary>
        /// Builds a grid for each list in which a cell's side equals radioTolerancia. Two points
        /// within that radius differ by at most one cell on each axis, so each point only needs to
        /// check the 3x3 block of cells around its own. A point of A found near some point of B is
        /// stored, along with that B point; B points not matched this way are searched again from
        /// B's side.
        /// </summary>
        public static void PuntosSolapadosOptimizado(List<PointD> listaA, List<PointD> listaB, double Xmin, double Xmax, double Ymin, double Ymax, double radioTolerancia, out List<PointD> listaAC, out List<PointD> listaBC)
        {
            List<PointD> listaACl = new List<PointD>();
            List<PointD> listaBCl = new List<PointD>();
            listaAC = listaACl;
            listaBC = listaBCl;

            // Records B points already matched from the A side. A B point close to several A
            // points is stored once, so the second loop can skip it. The set is written under the
            // listaACl lock and is read only after the first loop ends.
            HashSet<Object> listaBClyaChequeados = new HashSet<object>();
            List<PointD>[,] bandasA = null;
            Exception exceptClasificarPuntosEnCuadrantes = null;
            List<PointD>[,] bandasB = null;
            try
            {
                // Both grids are built at the same time. An exception from either task is stored
                // in one shared variable, which the outer handler rethrows instead of the
                // aggregated error when it is set.
                Parallel.Invoke(
                    () =>
                    {
                        try
                        {
                            bandasA = ClasificarPuntosEnCuadrantes(listaA, Xmin, Xmax, Ymin, Ymax, radioTolerancia); // comprime en bandas de radioTolerancia
                        }
                        catch (Exception e)
                        {
                            exceptClasificarPuntosEnCuadrantes = e;
                        }
                    },
                    () =>
                    {

                        try
                        {
                            bandasB = ClasificarPuntosEnCuadrantes(listaB, Xmin, Xmax, Ymin, Ymax, radioTolerancia); // comprime en bandas de radioTolerancia
                        }
                        catch (Exception e)
                        {
                            exceptClasificarPuntosEnCuadrantes = e;
                        }
                    });
            }
            catch
            {
                if (exceptClasificarPuntosEnCuadrantes != null)
                    throw exceptClasificarPuntosEnCuadrantes;
                else
                    throw;
            }
            Parallel.ForEach(listaA, pA =>
            {
                int numBandaX = getNumBanda(pA.x, Xmin, radioTolerancia);
                int numBandaY = getNumBanda(pA.y, Ymin, radioTolerancia);
                // Indices outside the grid at the edges are skipped by the bounds checks. The
                // return after the first match leaves this point's lambda, so each A point is
                // added at most once.
                for (int i = (numBandaX - 1); i <= (numBandaX + 1); i++)
                {
                    if (i >= 0 && i < bandasB.GetLength(0))
                    {
                        for (int j = (numBandaY - 1); j <= (numBandaY + 1); j++)
                        {
                            if (j >= 0 && j < bandasB.GetLength(1))
                            {
                                if (bandasB[i, j] != null)
                                {
                                    var pBOv = bandasB[i, j].FirstOrDefault(pB => OverlappingPoints(pB, pA, radioTolerancia));
                                    if (pBOv != null)
                                    {
                                        lock (listaACl)
                                        {
                                            listaBClyaChequeados.Add(pBOv);
                                            listaACl.Add(pA);
                                        }
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            });
            // Only B points not matched in the first loop are searched here, against A's grid.
            Parallel.ForEach(listaB, pB =>
            {
                if (!listaBClyaChequeados.Contains(pB)) // Los que no se chequearon se chequean en este loop
                {
                    int numBandaX = getNumBanda(pB.x, Xmin, radioTolerancia);
                    int numBandaY = getNumBanda(pB.y, Ymin, radioTolerancia);
                    for (int i = (numBandaX - 1); i <= (numBandaX + 1); i++)
                    {
                        if (i >= 0 && i < bandasA.GetLength(0))
                        {
                            for (int j = (numBandaY - 1); j <= (numBandaY + 1); j++)
                            {
                                if (j >= 0 && j < bandasA.GetLength(1))
                                {
                                    if (bandasA[i, j] != null)
                                    {
                                        var pAOv = bandasA[i, j].FirstOrDefault(pA => OverlappingPoints(pB, pA, radioTolerancia));
                                        if (pAOv != null)
                                        {
                                            lock (listaBCl)
                                            {
                                                listaBCl.Add(pB);
                                            }
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            });
            // Adds the B points matched from the A side, so listaBCl ends up holding both groups.
            listaBCl.AddRange(listaBClyaChequeados.Select(p => p as PointD));
        }

        /// <summary>
        /// Band index is floor(|p - minval| / anchoBanda). For p = 3.7, minval = 1 and width 0.5,
        /// 2.7 / 0.5 = 5.4 gives band 5. Because of the absolute value, a value below minval lands
        /// in the band for the same distance above it.
        /// </summary>
        public static int getNumBanda(double p, double minval, double anchoBanda)
        {
            return (int)Math.Floor(Math.Abs(p - minval) / anchoBanda);
        }

        /// <summary>
        /// Puts each non-null point into a list in cell [bandX, bandY], creating the list when the
        /// first point arrives. Cells with no points stay null.
        /// </summary>
        public static List<PointD>[,] ClasificarPuntosEnCuadrantes(List<PointD> nubePuntos, double Xmin, double Xmax, double Ymin, double Ymax, double radioTolerancia)
        {

            try
            {
                // With Xmin 0, Xmax 10 and a radius of 2 there are floor(5) + 1 = 6 bands, so x =
                // 10 falls in the last band, 5.
                int numBandasX = (int)Math.Floor(Math.Abs(Xmax - Xmin) / radioTolerancia) + 1;
                int numBandasY = (int)Math.Floor(Math.Abs(Ymax - Ymin) / radioTolerancia) + 1;
                var ret = new List<PointD>[numBandasX, numBandasY];
                for (int i = 0; i < nubePuntos.Count(); i++)
                {
                    if (nubePuntos[i] != null)
                    {
                        var numBandaX = getNumBanda(nubePuntos[i].x, Xmin, radioTolerancia);
                        var numBandaY = getNumBanda(nubePuntos[i].y, Ymin, radioTolerancia);
                        if (ret[numBandaX, numBandaY] == null)
                            ret[numBandaX, numBandaY] = new List<PointD>();
                        ret[numBandaX, numBandaY].Add(nubePuntos[i]);
                    }
                }
                return ret;
            }
            catch
            {
                // Any failure here, such as a point outside the given bounds indexing past the
                // array or a grid too large to allocate, is replaced by this one message.
                throw new Exception("Tolerance value is too lower. Cannot classify points.");
            }
        }


        /// <summary>
        /// Compares every pair and returns true only when every point in each list has a partner in
        /// the other. Otherwise it throws; when that happens inside Parallel.ForEach, callers
        /// receive it wrapped in an AggregateException.
        /// </summary>
        public static bool CheckPuntosSeSolapan(List<PointD> listaA, List<PointD> listaB, double radioTolerancia)
        {
            Parallel.ForEach(listaA, pA =>
             {
                 if (!listaB.Exists(pB => OverlappingPoints(pB, pA, radioTolerancia)))
                 {
                     throw new Exception("Error, existente puntos que no se solapan CheckPuntosSeSolapan");
                 }
             });
            Parallel.ForEach(listaB, pB =>
            {
                if (!listaA.Exists(pA => OverlappingPoints(pB, pA, radioTolerancia)))
                {
                    throw new Exception("Error, existente puntos que no se solapan CheckPuntosSeSolapan");
                }
            });
            return true;
        }

        // Forzoso
        public static void PuntosSolapadosChecking(List<PointD> listaA, List<PointD> listaB, double radioTolerancia, out List<PointD> listaAC, out List<PointD> listaBC)
        {
            List<PointD> listaACl = new List<PointD>();
            List<PointD> listaBCl = new List<PointD>();
            listaAC = listaACl;
            listaBC = listaBCl;
            Parallel.ForEach(listaA, pA =>
            {
                var pBOv = listaB.FirstOrDefault(pB => OverlappingPoints(pB, pA, radioTolerancia));
                if (pBOv != null)
                {
                    lock (listaACl)
                    {
                        listaACl.Add(pA);
                    }
                }
            });
            Parallel.ForEach(listaB, pB =>
            {
                var pAOv = listaA.FirstOrDefault(pA => OverlappingPoints(pB, pA, radioTolerancia));
                if (pAOv != null)
                {
                    lock (listaACl)
                    {
                        listaBCl.Add(pB);
                    }
                }
            });
        }
        
        public static List<PointD> GetRandomValuesFromList(List<PointD> lista, int numVals)
        {
            return GetRandomValuesFromList<PointD>(lista, numVals);
        }
        /// <summary>
        /// Picks numVals distinct positions from the list at random, without replacement. It throws
        /// if more are asked for than exist, and returns a copy of the whole list when the counts
        /// are equal.
        /// </summary>
        public static List<T> GetRandomValuesFromList<T>(List<T> lista, int numVals)
        {
            if (lista.Count < numVals)
                throw new Exception("GetRandomValuesFromList");
            if (lista.Count == numVals)
            {
                List<T> listaBis = lista.ToList();
                return listaBis;
            }
            else
            {
                Random rndGen = new Random();
                int max = lista.Count;
                // Marks positions already taken. It is read without a lock while probing, so a
                // taken position is confirmed again under the lock before being claimed, and the
                // draw is repeated if another thread got there first.
                var AlreadyUsed = new BitArray(max);
                var listaArr = new T[numVals];

                Parallel.For(0, numVals, i =>
                {
                    bool retValidoEncontrado = false;
                    do
                    {
                        int rndn;
                        lock (rndGen) rndn = rndGen.Next(max); // System.Random is not thread-safe
                        int m = rndn;
                        int p = rndn;

                        bool mEncontrado = false;
                        bool pEncontrado = false;
                        // Walks up from the drawn index with m and down with p until either
                        // reaches a free slot; a free slot found going up wins. Example with max
                        // 5, slots 2 and 3 taken and a draw of 2: m goes 2, 3, 4 while p goes 2,
                        // 1, and p finds slot 1 free first, so slot 1 is chosen. Each walk stops
                        // at the ends of the list. Because numVals is less than max, at least one
                        // free slot always exists.
                        while ((!mEncontrado) && (!pEncontrado))
                        {
                            if (m < max)
                            {
                                if (AlreadyUsed[m])
                                    m++;
                                else
                                    mEncontrado = true;
                            }
                            if (p >= 0)
                            {
                                if (AlreadyUsed[p])
                                    p--;
                                else
                                    pEncontrado = true;
                            }
                        }
                        int ret = (mEncontrado ? m : p);
                        lock (AlreadyUsed)
                        {
                            if (!AlreadyUsed[ret])
                            {
                                AlreadyUsed[ret] = true;
                                // Each draw writes to its own slot i, so the result order follows
                                // i, not the order in which draws finished.
                                listaArr[i] = lista[ret];
                                retValidoEncontrado = true;
                            }
                        }
                    }
                    while (!retValidoEncontrado);
                });
                var listaArr4ptr = listaArr.ToList();
                return listaArr4ptr;
            }
        }

        /// <summary>
        /// Random baseline for overlap: two independent samples of the given sizes are drawn from
        /// the full cloud and put through the full overlap pipeline. The number of matched points
        /// on each side is returned. The two samples may share points.
        /// </summary>
        public static void GetNullTestOverlap(List<PointD> nubeCompleta, int nube1Count, int nube2Count, double Xmin, double Xmax, double Ymin, double Ymax, double radioTolerancia, out int TotalMap1OverlapPoints, out int TotalMap2OverlapPoints)
        {
            List<PointD> nube1Rand = null;
            List<PointD> nube2Rand = null;
            Parallel.Invoke(() =>
            {
                nube1Rand = GetRandomValuesFromList(nubeCompleta, nube1Count);
            },
                () =>
                {
                    nube2Rand = GetRandomValuesFromList(nubeCompleta, nube2Count);
                }
            );
            if (nube1Rand.Count != nube1Count || nube2Rand.Count != nube2Count)
                throw new Exception("GetNullTestOverlap");

            List<PointD> mapPointsA1, mapPointsA2;
            NubePuntosOverlap.CalculaPuntosSolapados(nube1Rand, nube2Rand, Xmin, Xmax, Ymin, Ymax, radioTolerancia, out mapPointsA1, out mapPointsA2);
            TotalMap1OverlapPoints = mapPointsA1.Count;
            TotalMap2OverlapPoints = mapPointsA2.Count;
        }

        /// <summary>
        /// Collects the coordinates of every true cell, with X as the row and Y as the column. Each
        /// thread fills its own list, which is merged into the result under a lock, so the order is
        /// not fixed.
        /// </summary>
        public static List<Point> GetTrueCoordsFromBitMatrix(BinaryMatrix matriz)
        {
            List<Point> result = new List<Point>();
            Parallel.For(0, matriz.RowCount, () => new List<Point>(), (rowl, loop, subtotal) =>
            {
                var i = rowl;
                for (int j = 0; j < matriz.ColCount; j++)
                {
                    if (matriz[i, j])
                        subtotal.Add(new Point(i, j));
                }
                return subtotal;
            },
            (subtotal) =>
            {
                lock (result)
                {
                    result.AddRange(subtotal);
                }
            });
            return result;
        }

        /// <summary>
        /// Uses X as the row index and Y as the column index, matching the point layout produced by
        /// GetTrueCoordsFromBitMatrix. Coordinates outside sizeA by sizeB are not checked here.
        /// </summary>
        public static BinaryMatrix CreateBinaryMatrix(int sizeA,int sizeB,List<Point> valuesToTrue)
        {
            BinaryMatrix matriz = new BinaryMatrix(sizeA, sizeB);
            foreach (var punto in valuesToTrue)
            {
                matriz[punto.X, punto.Y] = true;
            }
            return matriz;
        }

        /// <summary>
        /// Matrix version of the random baseline: true cells of the full matrix are sampled twice
        /// into two same-sized matrices, and the three matrices are then passed to
        /// CalcularIndicesSimilitud.
        /// </summary>
        public static IndicesSimilitudTablasContigencia2x2Record GetNullTestOverlap(BinaryMatrix nubeCompleta, int nube1Count, int nube2Count)
        {
            List<Point> puntos = GetTrueCoordsFromBitMatrix(nubeCompleta);
            BinaryMatrix nube1Rand=null;
            BinaryMatrix nube2Rand = null;
            Parallel.Invoke(() =>
            {
                var nube1=GetRandomValuesFromList<Point>(puntos, nube1Count);
                nube1Rand = CreateBinaryMatrix(nubeCompleta.RowCount, nubeCompleta.ColCount, nube1);
            },
               () =>
               {
                var nube2 = GetRandomValuesFromList<Point>(puntos, nube2Count);
                nube2Rand = CreateBinaryMatrix(nubeCompleta.RowCount, nubeCompleta.ColCount, nube2);
               }
            );
            var ret = CalcularIndicesSimilitud(nubeCompleta, nube1Rand, nube2Rand);
            return ret;
        }

        /// <summary>
        /// Builds a 2x2 contingency table over the cells that are true in the full matrix, then
        /// hands the four counts to IndicesSimilitudTablaContingenciaBidim. Together, the two size
        /// checks make all three matrices the same size.
        /// </summary>
        public static IndicesSimilitudTablasContigencia2x2Record CalcularIndicesSimilitud(BinaryMatrix matrizCompleta, BinaryMatrix matrizA, BinaryMatrix matrizB)
        {
            if (matrizCompleta.RowCount != matrizB.RowCount || matrizCompleta.ColCount != matrizB.ColCount)
                throw new Exception("CalcularIndiceSorensenMatrices");
            if (matrizA.RowCount != matrizB.RowCount || matrizA.ColCount != matrizB.ColCount)
                throw new Exception("CalcularIndiceSorensenMatrices");
            double TotalSoloA = 0;
            double TotalSoloB = 0;
            double TotalAB = 0;
            double TotalNoANoB = 0;

            // Each thread counts into its own int[4]: index 0 is A only, 1 is B only, 2 is both, 3
            // is neither. A cell true in the full matrix and in A but not in B adds one to index
            // 0. Cells false in the full matrix are not counted at all.
            Parallel.For(0, matrizCompleta.ColCount, () => new int[4], (lj, loop, subtotal) =>
            {
                var j = lj;
                for (int i = 0; i < matrizCompleta.RowCount; i++)
                {
                    var categC = matrizCompleta[i, j];
                    var categA = matrizA[i, j];
                    var categB = matrizB[i, j];
                    if (categC)
                    {
                        if (!categA && !categB)
                            subtotal[3]++;
                        else
                        {
                            if (categA && categB)
                                subtotal[2]++;
                            else
                                if (categA)
                                subtotal[0]++;
                            else subtotal[1]++;
                        }
                    }
                }
                return subtotal;
            },
            (subtotal) =>
            {
                // Merges one thread's counts into the totals. The lock on matrizA serialises these
                // additions to the shared doubles.
                lock (matrizA)
                {
                    TotalSoloA += subtotal[0];
                    TotalSoloB += subtotal[1];
                    TotalAB += subtotal[2];
                    TotalNoANoB += subtotal[3];
                }
            });
            var ret = TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(TotalSoloA, TotalSoloB, TotalAB, TotalNoANoB, false);
            return ret;
        }
    }
}
