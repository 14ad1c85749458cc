/*
 * Compares species distribution maps pair by pair inside a two-dimensional environmental layer,
 * and writes the comparisons as CSV reports and optional JPEG images. The grouped entry point
 * reads the map records and splits them by a higher taxon. It then attaches raster data one group
 * at a time, optionally merges maps to a lower taxon, and hands each group to
 * GetOverlappingPercent. That method walks every unordered pair, with the inner loop running in
 * parallel. For each pair, GetEnvOverlappingPercent builds each map's region, probability and
 * presence matrices on first use, caches them on the map's parameter object, and appends one
 * result to a shared, locked result list. After all pairs, p-values are FDR-corrected and clusters
 * are computed, and the static report methods then read the finished lists.
 */
using TorleNo;
using MathUtils;
using ModestRLib.ColorUtils;
using ModestRLib.EnvLayer2D;
using ModestRLib.GeoOverlapCalc;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;

namespace ModestRLib.EnvOverlapCalc
{
    /// <summary>
    /// Each instance is bound to one environmental layer, one grid size and one null-test trial
    /// count, so every matrix it builds is on the same grid and comparable. The presence matrix of
    /// the whole layer is built on first use and then reused by every pair computed by that
    /// instance.
    /// </summary>
    public class EnvOverlappingCalc
    {
        /// <summary>
        /// Number of decimals used when merging duplicate points, both for the layer count
        /// (getNumNotDuplicatedValues) and for each map's region count (FiltrarPuntosDuplicados).
        /// Using one value in both places keeps NumPointsInLayer and NumPointsInRegion counted by
        /// the same rule.
        /// </summary>
        public const int NumDecimalesRedondeo = 10;

        /// <summary>
        /// Random trials run per pair by the null test. Zero skips the test entirely and also lets
        /// GetOverlappingPercent run eight pairs at once instead of two.
        /// </summary>
        private int PassNullTestTimes;

        private EnvironmentalPolarMatrix2D envLayerMatrix;
        /// <summary>
        /// Grid size handed to every presence and probability matrix call, including the
        /// whole-layer matrix, so all binary matrices compared in the contingency table share one
        /// shape.
        /// </summary>
        private int anchoReticula = 0;

        /// <summary>
        /// Backing field for BinaryMatEnvLayer; it stays null until the first pair asks for it.
        /// </summary>
        private BinaryMatrix _BinaryMatEnvLayer = null;


        /// <summary>
        /// Only stores its arguments; no matrix is built until a pair is calculated.
        /// </summary>
        public EnvOverlappingCalc(EnvironmentalPolarMatrix2D envLayerMatrix, int gridSize, int PassNullTestTimes)
        {
            this.envLayerMatrix = envLayerMatrix;
            anchoReticula = gridSize;
            this.PassNullTestTimes = PassNullTestTimes;
        }

        /// <summary>
        /// Calculates one pair and appends it to resultList. Each map's matrices are built only
        /// while its PresenceBinaryMatrix is still null, so a map shared by many pairs is prepared
        /// once while the cache holds, and its stats and richness are recorded under a lock. Every
        /// cancellation check returns before the Add at the end, so a cancelled pair leaves no
        /// partial result in the list.
        /// </summary>
        public void GetEnvOverlappingPercent(EnvOverlappingCalcParam map1, EnvOverlappingCalcParam map2, ref EnvOverlappingCalcResultList resultList, bool exportImage, string filename, ref TaskUtils.ExternCancelation externalCancel)
        {
            EnvOverlappingCalcResult result = new EnvOverlappingCalcResult();

            // map1 is the same object for all pairs of one outer iteration, and those pairs run in
            // parallel. Several tasks can therefore find this null together and build the matrices
            // concurrently. The ContainsKey check inside the lock is what keeps the stats and the
            // richness contribution to one entry per map.
            if (map1.PresenceBinaryMatrix == null)
            {
                map1.RegionEnvLayerMatrix = envLayerMatrix.GetDataMatrixForMapRegion(map1.OverlapMap);
                // the presence matrix, which the other iterations test, is set last, when the rest is ready
                map1.ProbabilityMatrix = envLayerMatrix.GetPolarProbabilityMatrix(map1.RegionEnvLayerMatrix, anchoReticula, true);
                map1.PresenceBinaryMatrix = envLayerMatrix.GetPolarPresenceMatrix(map1.RegionEnvLayerMatrix, anchoReticula);

                // The lock is on the StatsByMap dictionary, not on resultList, so it also
                // serializes AddToRichness; the final resultList.Add takes a different lock.
                lock (resultList.StatsByMap)
                {
                    if (!resultList.StatsByMap.ContainsKey(map1))
                    {
                        resultList.StatsByMap.Add(map1, getStatsForRegion(map1.RegionEnvLayerMatrix));
                        // Richness accumulates each map's probability matrix once, because the
                        // call sits inside the same ContainsKey test that guards the stats entry.
                        resultList.AddToRichness(map1.ProbabilityMatrix);
                    }
                }
            }

            if (externalCancel.Cancel)
                return;

            // Same preparation for the second map; later pairs that include this map reuse its
            // cached matrices while they are still set.
            if (map2.PresenceBinaryMatrix == null)
            {
                map2.RegionEnvLayerMatrix = envLayerMatrix.GetDataMatrixForMapRegion(map2.OverlapMap);
                map2.PresenceBinaryMatrix = envLayerMatrix.GetPolarPresenceMatrix(map2.RegionEnvLayerMatrix, anchoReticula);
                map2.ProbabilityMatrix = envLayerMatrix.GetPolarProbabilityMatrix(map2.RegionEnvLayerMatrix, anchoReticula, true);

                lock (resultList.StatsByMap)
                {
                    if (!resultList.StatsByMap.ContainsKey(map2))
                    {
                        resultList.StatsByMap.Add(map2, getStatsForRegion(map2.RegionEnvLayerMatrix));
                        resultList.AddToRichness(map2.ProbabilityMatrix);
                    }
                }
            }

            // Distances between the two probability matrices; the reports later read the
            // Euclidean, Bray-Curtis, chi-square and Bhattacharyya values from this record.
            result.IndicesSimilitudHistogramas = MathUtils.TestsSimilitudMatricesProb2x2.ProbMatrixDistances(map1.ProbabilityMatrix, map2.ProbabilityMatrix);
            // The contingency indices take the whole-layer presence matrix as the set of all
            // available cells, alongside the two map presence matrices. The resulting
            // TotalMap1Cells and TotalMap2Cells become the cell counts the null test draws with.
            result.IndicesSimilitudTablaContin2x2 = NubePuntosOverlap.CalcularIndicesSimilitud(BinaryMatEnvLayer, map1.PresenceBinaryMatrix, map2.PresenceBinaryMatrix);

            if (externalCancel.Cancel)
                return;


            // Stored even when zero, because the report adds the random-test columns only for
            // results whose NullTestPasadas is above zero.
            result.NullTestPasadas = PassNullTestTimes;
            if (PassNullTestTimes > 0)
            {
                // The random trials reuse the observed cell counts, cast from the record's values
                // to int. GetNullTestOverlap returns null when cancelled, and the cancel check
                // right after returns before Count would be called on that null list.
                List<IndicesSimilitudTablasContigencia2x2Record> nullTestResult = GetNullTestOverlap(map1.PresenceBinaryMatrix, (int)result.IndicesSimilitudTablaContin2x2.TotalMap1Cells,
                                                                                                    map2.PresenceBinaryMatrix, (int)result.IndicesSimilitudTablaContin2x2.TotalMap2Cells,
                                                                                                    PassNullTestTimes, ref externalCancel);
                if (externalCancel.Cancel)
                    return;

                // Three tallies against the observed overlap percents: both trial percents
                // strictly greater, both greater or equal, and at least one greater or equal. With
                // observed values of 40 and 30, a trial of 45 and 30 counts in the second and
                // third tallies. A trial of 35 and 50 counts only in the third, and a trial of 45
                // and 35 counts in all three.
                result.NullTestNumVecesMayor = nullTestResult.Count(v => v.TotalMap1RealOverlapPercent > result.IndicesSimilitudTablaContin2x2.TotalMap1RealOverlapPercent &&
                                                                                 v.TotalMap2RealOverlapPercent > result.IndicesSimilitudTablaContin2x2.TotalMap2RealOverlapPercent);
                result.NullTestNumVecesMayorIgual = nullTestResult.Count(v => v.TotalMap1RealOverlapPercent >= result.IndicesSimilitudTablaContin2x2.TotalMap1RealOverlapPercent &&
                                                                                      v.TotalMap2RealOverlapPercent >= result.IndicesSimilitudTablaContin2x2.TotalMap2RealOverlapPercent);
                result.NullTestNumVecesAlMenosUnoMayorIgual = nullTestResult.Count(v => v.TotalMap1RealOverlapPercent >= result.IndicesSimilitudTablaContin2x2.TotalMap1RealOverlapPercent ||
                                                                                      v.TotalMap2RealOverlapPercent >= result.IndicesSimilitudTablaContin2x2.TotalMap2RealOverlapPercent);

            }

            if (externalCancel.Cancel)
                return;



            // Assigned before ExportImageOverlap, which reads both maps back from result.
            result.Map1 = map1;
            result.Map2 = map2;

            if (exportImage)
            {
                // filename is the full path inside the output folder here, since the caller builds
                // it that way only when images are enabled.
                ExportImageOverlap(result, filename, ref externalCancel);
            }

            // Parallel pair tasks add concurrently, so the list itself is locked; results are
            // therefore stored in completion order, not map order.
            lock (resultList)
                resultList.Add(result);
            

        }



        /// <summary>
        /// Summarises one map's region. The X and Y statistics come from GetRegionStats, and their
        /// means are what the layer-percent report prints as centre of mass. The point count is the
        /// number of region points left after duplicates are merged at NumDecimalesRedondeo
        /// decimals.
        /// </summary>
        private EnvOverlappingCalcResultList.XYstats getStatsForRegion(PointD[,] region)
        {
            EnvironmentalLayerRegionsReport.XYstats xyStats = EnvironmentalLayerRegionsReport.GetRegionStats(region, 0);

            EnvOverlappingCalcResultList.XYstats result = new EnvOverlappingCalcResultList.XYstats();
            result.XStats = xyStats.XStats;
            result.YStats = xyStats.YStats;
            result.NumPointsInRegion = NubePuntosOverlap.FiltrarPuntosDuplicados(region, NumDecimalesRedondeo).Count;

            return result;
        }


        /// <summary>
        /// On first access, builds the presence matrix of the entire layer from its vector matrix,
        /// using the same grid size as the map matrices. Later accesses return the cached matrix.
        /// </summary>
        private BinaryMatrix BinaryMatEnvLayer
        {
            get
            {
                if (_BinaryMatEnvLayer == null)
                    _BinaryMatEnvLayer = envLayerMatrix.GetPolarPresenceMatrix(envLayerMatrix.GetVectorMatrix(), anchoReticula);

                return _BinaryMatEnvLayer;
            }
        }



        /// <summary>
        /// Draws one pair in environmental space and saves it as a JPEG. ANDing the two presence
        /// matrices gives the grid cells both maps occupy. Those cells are turned back into layer
        /// data points and painted in the overlap color over the two regions, and then a
        /// three-entry legend is attached.
        /// </summary>
        private void ExportImageOverlap(EnvOverlappingCalcResult result, string filename, ref TaskUtils.ExternCancelation externalCancel)
        {
            BinaryMatrix implicacionMatrix = result.Map1.PresenceBinaryMatrix.DoAndWith(result.Map2.PresenceBinaryMatrix);

            List<PointD> implicacionPoints = NubePuntosOverlap.MatrixPuntosALista(envLayerMatrix.GetDataMatrixForBinaryMatrix(implicacionMatrix));

            // Variable names from the layer are cut to their first six characters for labelling,
            // so a name like "Temperature" becomes "Temper" while "Alt" stays as it is.
            List<string> originalNewVars = envLayerMatrix.getOriginalVarList().Select(op => op.Length > 6 ? op.Substring(0, 6) : op).ToList();

            Color colorMap1 = Color.Blue;
            Color colorMap2 = Color.Green;
            Color colorOverlap = Color.Red;
            List<Utils.Pair<int, Color>> colorList = new List<Utils.Pair<int, Color>>();
            colorList.Add(new Utils.Pair<int, Color>(-1, Color.White));
            colorList.Add(new Utils.Pair<int, Color>(0, Color.Gray));
            colorList.Add(new Utils.Pair<int, Color>(1, colorMap1));
            colorList.Add(new Utils.Pair<int, Color>(2, colorMap2));
            colorList.Add(new Utils.Pair<int, Color>(3, colorOverlap));

            PointD[,] region1 = result.Map1.RegionEnvLayerMatrix;
            PointD[,] region2 = result.Map2.RegionEnvLayerMatrix;

            // When Map1 has more cells than Map2, the regions are swapped so that the first region
            // argument is always the one with no more cells.
            if (result.IndicesSimilitudTablaContin2x2.TotalMap1Cells > result.IndicesSimilitudTablaContin2x2.TotalMap2Cells)
            {
                region1 = result.Map2.RegionEnvLayerMatrix;
                region2 = result.Map1.RegionEnvLayerMatrix;
            }

            Bitmap image = envLayerMatrix.PaintOverlappingDataMaps(region1, colorMap1, region2, colorMap2, implicacionPoints, colorOverlap,
                                                                        new Size(1000, 1000), originalNewVars, Color.Gray, 15.0f, ref externalCancel);

            // Labels and brushes are added in the same order (Map1, Map2, overlap), so each label
            // pairs with the color at its index.
            LegendMaker.LegendParams lp = new LegendMaker.LegendParams();
            lp.Position = LegendMaker.LegendParams.LegendPosition.Right;
            lp.legendFont = new Font(lp.legendFont, FontStyle.Italic);
            lp.Labels = new List<string>();
            lp.Labels.Add(result.Map1.MapName);
            lp.Labels.Add(result.Map2.MapName);
            lp.Labels.Add("Overlap");

            lp.Colors = new List<System.Drawing.Brush>();
            lp.Colors.Add(new System.Drawing.SolidBrush(colorMap1));
            lp.Colors.Add(new System.Drawing.SolidBrush(colorMap2));
            lp.Colors.Add(new System.Drawing.SolidBrush(colorOverlap));
            image = LegendMaker.AddLegendTo(image, lp);

            // ChangeExtension replaces whatever follows the last dot in the file name, or appends
            // the extension when there is none; for example, "OverlapMap_A_B" becomes
            // "OverlapMap_A_B.JPG".
            filename = System.IO.Path.ChangeExtension(filename, ".JPG");
            ImageUtils.saveJpegFile(filename, image, 100);

        }


        /// <summary>
        /// Convenience entry with no progress display or external cancellation: builds a fresh
        /// instance for the given layer, grid size and trial count, and runs every pair.
        /// </summary>
        public static EnvOverlappingCalcResultList RunGetOverlappingPercent(EnvironmentalPolarMatrix2D envLayer, List<EnvOverlappingCalcParam> mapList, string groupName,
                                                                            int gridSize, int NullTestPasses, bool generateImages, string folder, int NumPointsInLayer = 0)
        {
            EnvOverlappingCalc eoc = new EnvOverlappingCalc(envLayer, gridSize, NullTestPasses);
            return eoc.GetOverlappingPercent(mapList, groupName, generateImages, folder, NumPointsInLayer);
        }


        /// <summary>
        /// Supplies a cancellation object that nothing else holds, so from here the run can only
        /// end by finishing all pairs.
        /// </summary>
        public EnvOverlappingCalcResultList GetOverlappingPercent(List<EnvOverlappingCalcParam> mapList, string groupName, bool generateImages, string folder, int NumPointsInLayer = 0)
        {
            TaskUtils.ExternCancelation localtaskStatus = new TaskUtils.ExternCancelation();
            return GetOverlappingPercent(mapList, groupName, generateImages, folder, ref localtaskStatus, NumPointsInLayer);
        }



        /// <summary>
        /// Runs every unordered pair of maps and then post-processes the list. The outer loop over
        /// map1 is sequential, while the pairs of map1 with every later map run in parallel. After
        /// the loop, a richness image may be saved, and then p-values are corrected and clusters
        /// computed, even when cancellation left the loop early.
        /// </summary>
        public EnvOverlappingCalcResultList GetOverlappingPercent(List<EnvOverlappingCalcParam> mapList, string groupName, bool generateImages, string folder, ref TaskUtils.ExternCancelation externalCancel, int NumPointsInLayer = 0)
        {
            TaskUtils.ExternCancelation localtaskStatus;

            // A folder that cannot be created turns image output off for the whole run instead of
            // failing it.
            if (generateImages && !Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch
                {
                    generateImages = false;
                }
            }




            EnvOverlappingCalcResultList result = new EnvOverlappingCalcResultList();

            // With fewer than two maps the list is returned empty, before NumPointsInLayer is set
            // and without the FDR and clustering steps.
            if (mapList == null || mapList.Count < 2)
                return result;

            // Lambdas cannot capture a ref parameter, so the token is copied into a local that the
            // parallel body can use.
            localtaskStatus = externalCancel;
            // The total is the pair count from CombinacionesDeParesSinRep plus one, kept within
            // int range by Math.Min. The pair loop raises CurrentMainStep once per pair it
            // reaches, so five non-empty maps count ten steps against this total.
            localtaskStatus.TotalMainSteps = (int)Math.Min(MathUtils.Others.CombinacionesDeParesSinRep(mapList.Count) + 1, Int32.MaxValue);

            ParallelOptions po = new ParallelOptions();
            // With the null test on, at most two pairs run at once; without it, eight.
            if (PassNullTestTimes > 0)
            {
                po.MaxDegreeOfParallelism = 2;
            }
            else
            {
                po.MaxDegreeOfParallelism = 8;
            }

            // A nonzero NumPointsInLayer from the caller skips this count; the grouped run relies
            // on this to count the layer once for all groups.
            lock (envLayerMatrix)
            {
                if (NumPointsInLayer == 0)
                    result.NumPointsInLayer = envLayerMatrix.getNumNotDuplicatedValues(NumDecimalesRedondeo);
                else
                    result.NumPointsInLayer = NumPointsInLayer;
            }

            // Each map is paired only with the maps after it in the list, so every unordered pair
            // is computed once. With maps A, B and C, A runs with B and C in parallel, then B runs
            // with C, and C has no later partner.
            foreach (EnvOverlappingCalcParam map1 in mapList)
            {
                try
                {

                    // Null or empty maps are named in EmptyMaps and skipped; a null map has no
                    // name to record.
                    if (map1 == null || map1.OverlapMap == null || map1.OverlapMap.IsEmpty())
                    {
                        if (map1 != null) lock (result.EmptyMaps) result.EmptyMaps.Add(map1.MapName);
                        continue;
                    }

                    // pos1 is the index just after map1; when map1 is last it has no partners, and
                    // the parallel step is skipped.
                    int pos1 = mapList.IndexOf(map1) + 1;
                    if (pos1 < mapList.Count)
                    {
                        List<EnvOverlappingCalcParam> mapList2 = mapList.GetRange(pos1, mapList.Count - pos1).ToList();

                        System.Threading.Tasks.Parallel.ForEach(mapList2, po, (map2) =>
                        {
                            if (map2 == null || map2.OverlapMap == null || map2.OverlapMap.IsEmpty())
                            {
                                if (map2 != null) lock (result.EmptyMaps) result.EmptyMaps.Add(map2.MapName);
                                return;
                            }

                            if (localtaskStatus.Cancel)
                                return;

                            // The image name joins both map names and is then made a valid file
                            // name.
                            string newfilename = "OverlapMap_" + map1.MapName + "_" + map2.MapName;
                            newfilename = TorleNo.StringUtils.ConvertToValidFilename(newfilename);

                            GetEnvOverlappingPercent(map1, map2, ref result, generateImages, generateImages ? Path.Combine(folder, newfilename) : newfilename, ref localtaskStatus);


                            // Advanced after every pair that reaches this line, including a pair
                            // that returned early because of cancellation.
                            localtaskStatus.CurrentMainStep++;

                            // A garbage collection is forced after every pair, and then
                            // MemoryFailPoint asks for 1000 megabytes. If that request throws,
                            // map2's cached data is cleared to free memory before the next pair.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            try
                            {
                                MemoryFailPoint memFailPoint = new MemoryFailPoint(1000); //reserve at least 1GB
                            }
                            catch
                            {
                                map2.ClearCachedData(); //this is to prevent out of memory excepcion. It is not perfect but Garbage collector is not doing a great job.
                            }

                        });
                    }

                    // map1 never appears in a later pair, because later outer iterations only pair
                    // maps after their own position, so its cached data can be released here.
                    map1.ClearCachedData();

                }
                catch { throw;  }

                // Cancellation leaves the outer loop, but the method still goes on to the richness
                // image, correction and clustering for the pairs already in the list.
                if (localtaskStatus.Cancel)
                {
                    break;
                }

            }





            // The richness image is written only when images are on and at least one map has added
            // to richness. Its name is built from the group name and passed through
            // FindNoExistingFileWithName.
            if (generateImages && result.RichnessMatrix != null)
            {
                string filename2 = "EnvMapRichness_" + groupName;
                filename2 = TorleNo.StringUtils.ConvertToValidFilename(filename2);
                filename2 = System.IO.Path.Combine(folder, filename2 + ".JPG");
                filename2 = Utils.FindNoExistingFileWithName(filename2);
                result.ExportImageRichness(filename2, envLayerMatrix);
            }


            // FDR correction runs over every pair in this list, so the corrected p-values depend
            // on how many pairs the group has.
            ApplicarCorreccionPValue(result);

            result.CalculateKMeansClusters(-1);


            return result;
        }


        /// <summary>
        /// Applies FDR correction to two sets of p-values, chi-square and Fisher lower-tail mid-p.
        /// The values are gathered in list order, the correction returns them keyed by that same
        /// index, and they are written back by index. The dictionary must therefore hold a key for
        /// every position from 0 to Count - 1.
        /// </summary>
        private void ApplicarCorreccionPValue(EnvOverlappingCalcResultList result)
        {
            List<double> valoresPchiCuad = result.Select(r => r.IndicesSimilitudTablaContin2x2.pValueChiCuad).ToList();
            Dictionary<int, double> correctedP = MathUtils.TestsSimilitudTablasContigencia2x2.AplicarCorreccionFDR(valoresPchiCuad);
            for (int i = 0; i < result.Count; i++)
            {
                result[i].IndicesSimilitudTablaContin2x2.pValueChiCuadCorrected = correctedP[i];
            }

            List<double> valoresP2 = result.Select(r => r.IndicesSimilitudTablaContin2x2.FisherLowerTailMidP).ToList();
            correctedP = MathUtils.TestsSimilitudTablasContigencia2x2.AplicarCorreccionFDR(valoresP2);
            for (int i = 0; i < result.Count; i++)
            {
                result[i].IndicesSimilitudTablaContin2x2.FisherLowerTailMidPCorrected = correctedP[i];
            }
        }

        /// <summary>
        /// Entry point that can show progress. Without progress it runs on the calling thread. With
        /// progress, the calculation runs on a task while this thread polls the active wait form.
        /// Canceled reports whether the user pressed cancel, in which case the returned list holds
        /// only the pairs finished before the stop.
        /// </summary>
        public static EnvOverlappingCalcResultList RunGetOverlappingPercent(EnvironmentalPolarMatrix2D envLayer, List<EnvOverlappingCalcParam> mapList, string groupName,
                                                                            int gridSize, int NullTestPasses, bool generateImages, string folder, bool ShowProgress, bool AllowCancel, out bool Canceled, int NumPointsInLayer=0)
        {
            // The layer's distinct point count is computed here when the caller gave none.
            if (NumPointsInLayer == 0)
                NumPointsInLayer = envLayer.getNumNotDuplicatedValues(NumDecimalesRedondeo);

            EnvOverlappingCalc eoc = new EnvOverlappingCalc(envLayer, gridSize, NullTestPasses);

            Canceled = false;


            if (!ShowProgress)
                return eoc.GetOverlappingPercent(mapList, groupName, generateImages, folder);
            else
            {
                // A fresh token shared with the task through the lambda; setting its Cancel below
                // is how the user's cancel reaches the pair loop.
                TaskUtils.ExternCancelation taskStatus = new TaskUtils.ExternCancelation();

                Task<EnvOverlappingCalcResultList> work1 = new Task<EnvOverlappingCalcResultList>(() =>
                {
                    return eoc.GetOverlappingPercent(mapList, groupName, generateImages, folder, ref taskStatus, NumPointsInLayer);
                });
        

                work1.Start();
                // Waits in 200-millisecond slices so the wait form can be refreshed between them;
                // DoEvents keeps the Windows Forms message loop running while this thread stays in
                // the loop.
                while (!work1.Wait(200))
                {
                    // Once cancel is pressed, the bar switches to a cancelling message with its
                    // cancel controls disabled, and the loop keeps waiting until the task actually
                    // returns.
                    if (ActiveWaitForm.Cancel)
                    {
                        taskStatus.Cancel = true;
                        Canceled = true;
                        ActiveWaitForm.SetMainProgressBar("Canceling task. Please wait....", taskStatus.TotalMainSteps, taskStatus.CurrentMainStep, false, false);
                    }
                    else
                    {
                        ActiveWaitForm.SetMainProgressBar("Calculating map overlappings. Please wait....", taskStatus.TotalMainSteps, taskStatus.CurrentMainStep, AllowCancel, AllowCancel);
                        System.Windows.Forms.Application.DoEvents();
                    }
                }

                // Returned after a cancellation too; callers check Canceled to decide whether to
                // use it.
                return work1.Result;
            }
        }

        
        /// <summary>
        /// Joins the per-map layer table, the short pairwise report, the contingency tables and the
        /// clustering output, separated by blank lines; a null list gives an empty report.
        /// </summary>
        public static List<string> GenerateFullCSVReport(EnvOverlappingCalcResultList overlapResultList, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            System.Globalization.NumberFormatInfo ni = new System.Globalization.NumberFormatInfo();
            ni.NumberDecimalSeparator = CSVDecimalSeparator;

            List<string> report = new List<string>();

            if (overlapResultList == null)
                return report;

            report = GenerateCSVPreviousEnvLayerPercentReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator);

            report.Add("");

            report.AddRange(GenerateShortCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));

            report.Add("");

            report.AddRange(GenerateContingencyTablesCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));

            if (overlapResultList.getRealOverlapPercentKMeansResult() != null)
            {
                report.Add(Environment.NewLine);
                report.AddRange(overlapResultList.getRealOverlapPercentKMeansResult().BestToCSVReport(CSVFieldSeparator, CSVDecimalSeparator));
            }

            return report;
        }


        /// <summary>
        /// Writes one line per distinct map, in name order. Each line holds the share of layer
        /// cells the map occupies, the layer point count, the map's own point count and its centre
        /// of mass.
        /// </summary>
        public static List<string> GenerateCSVPreviousEnvLayerPercentReport(EnvOverlappingCalcResultList overlapResultList, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            List<string> report = new List<string>();

            System.Globalization.NumberFormatInfo ni = new System.Globalization.NumberFormatInfo();
            ni.NumberDecimalSeparator = CSVDecimalSeparator;


            if (overlapResultList == null)
                return report;

            
            string lineReport = TorleNo.CSVUtils.DataToCSV(new object[]{"Distribution", "Percent.Env.Layer.Cells.Presence", "NumPointsInLayer",
                "NumPointsInDistrib", "X.Centre.Of.Mass", "Y.Centre.of.Mass" },
                                                                       CSVFieldSeparator,
                                                                       CSVDecimalSeparator,
                                                                       2);
            report.Add(lineReport);

            // Maps are collected from both sides of every result, so a map that appears only as
            // Map2 is listed too.
            HashSet<EnvOverlappingCalcParam> allMaps = new System.Collections.Generic.HashSet<EnvOverlappingCalcParam>();
            allMaps.UnionWith(overlapResultList.Select(p => p.Map1));
            allMaps.UnionWith(overlapResultList.Select(p => p.Map2));

            foreach (EnvOverlappingCalcParam result in allMaps.OrderBy(op => op.MapName))
            {
                double CellCount = 0;
                // The map's cell count is read from the first result that names it, taken from the
                // Map1 or Map2 column to match its side. First cannot fail here, because every map
                // in allMaps came from some result.
                EnvOverlappingCalcResult resultado = overlapResultList.FirstOrDefault(p => p.Map1 == result);
                if (resultado == null)
                {
                    resultado = overlapResultList.First(p => p.Map2 == result);
                    CellCount = resultado.IndicesSimilitudTablaContin2x2.TotalMap2Cells;
                }
                else
                {
                    CellCount = resultado.IndicesSimilitudTablaContin2x2.TotalMap1Cells;
                }

                // Cells as a percentage of all layer cells, capped at 100: 250 cells out of 1000
                // give 25.
                double PercentEnvLayer = Math.Min(100, CellCount * 100 / resultado.IndicesSimilitudTablaContin2x2.TotalAllCells);

                string mapName = result.MapName;
                if (string.IsNullOrWhiteSpace(mapName))
                    mapName = "Map";

                // Maps missing from StatsByMap print NaN centre coordinates and zero points.
                double centreOfMassX = Double.NaN;
                double centreOfMassY = Double.NaN;
                int numPointsInRegion = 0;


                if (overlapResultList.StatsByMap.ContainsKey(result))
                {
                    centreOfMassX = overlapResultList.StatsByMap[result].XStats.Media;
                    centreOfMassY = overlapResultList.StatsByMap[result].YStats.Media;
                    numPointsInRegion = overlapResultList.StatsByMap[result].NumPointsInRegion;
                }


                lineReport = TorleNo.CSVUtils.DataToCSV(new object[]{ mapName, PercentEnvLayer, overlapResultList.NumPointsInLayer,
                    numPointsInRegion, centreOfMassX, centreOfMassY },
                                                                       CSVFieldSeparator,
                                                                       ni,
                                                                       5);
                report.Add(lineReport);
            }


            report.Add(Environment.NewLine);

            return report;
        }


        /// <summary>
        /// Lists every ordered pair of maps with observed and expected overlaps, test statistics,
        /// corrected p-values and probability distances. These rows are followed by any chi-square
        /// warnings, the triangular Sorensen and index tables, and the clustering output.
        /// </summary>
        public static List<string> GenerateShortCSVReport(EnvOverlappingCalcResultList overlapResultList, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            List<string> report = new List<string>();

            if (overlapResultList == null)
                return report;


            List<object> headers = new List<object>(new object[]{"Distribution1", "Distribution2", "Observed.%Overlap.Distribution1", "Observed.%Overlap.Distribution2",
                "Expected.H0.%Overlap.Distribution1", "Expected.H0.%Overlap.Distribution2", "ESP.observed",
                "ESP.H0.expected", "Chi-Square", "ChiSqr_P_Value", "ChiSqr_P_Value.FDR.Corrected", "Fisher.Lower.MidP", "Fisher.Lower.MidP.FDR.Corrected", "Correl.Coef", "OddsRatio", "YuleQ",
                "Prob.Dist.EuclideanDistx100", "Prob.Dist.BrayCurtis", "Prob.Dist.ChiSquare", "Prob.Dist.Bhattacharyya"});

            //Si hay algun nullTest añado las columnas
            if (overlapResultList.Exists(r => r.NullTestPasadas>0))
            {
                // The columns are added when any result ran the null test. All results in a list
                // built by GetOverlappingPercent share one trial count, so the header and the rows
                // then have matching widths.
                headers.Add("Random.Test.Trials"); headers.Add("Percent.Better.Than.Random.Trials");
                headers.Add("Percent.BetterOrEquals.Random.Trials");
            }

            report.Add(CSVUtils.DataToCSV(headers.ToArray(),
                                           CSVFieldSeparator,
                                           CSVDecimalSeparator,
                                                             2));


            HashSet<EnvOverlappingCalcParam> allMaps = new System.Collections.Generic.HashSet<EnvOverlappingCalcParam>(overlapResultList.Select(op => op.Map1));
            allMaps.UnionWith(overlapResultList.Select(op => op.Map2));

            int mapNum = 0;

            List<string> warnings = new List<string>();

            // Both loops run over the same name-sorted maps, skipping each map paired with itself,
            // so each unordered result is printed twice: with maps A and B, the rows are A/B and
            // B/A.
            foreach (EnvOverlappingCalcParam map1 in allMaps.OrderBy(op => op.MapName))
            {
                foreach (EnvOverlappingCalcParam map2 in allMaps.OrderBy(op => op.MapName))
                {
                    //Saltamos si se está tomando el mismo.
                    if (map1 == map2)
                        continue;


                    // Unnamed maps get "Map" plus a running number, written back into the
                    // parameter object, so the name persists in later reports; mapNum restarts at
                    // zero on every call.
                    if (string.IsNullOrWhiteSpace(map1.MapName))
                        map1.MapName = "Map"+(mapNum++);
                    if (string.IsNullOrWhiteSpace(map2.MapName))
                        map2.MapName = "Map"+(mapNum++);

                    // Finds the pair's result whichever side each map is on. Every pair of listed
                    // maps must have a result, since First throws when none matches.
                    EnvOverlappingCalcResult result = overlapResultList.First(op => op.ContainsMaps(map1, map2));

                    // The stored result may hold the maps in the opposite order; GetReversed gives
                    // one with map1 first, so the columns follow this row's order.
                    if (result.Map1 == map2)
                        result = result.GetReversed();

                    string resultLine = GenerateShortCSVReportLine(result, CSVFieldSeparator, CSVDecimalSeparator);

                    report.Add(resultLine);

                    // When ChiCuadradoResult.Valida is false, a warning naming the pair is added,
                    // and all warnings are printed after the rows.
                    if (!result.IndicesSimilitudTablaContin2x2.ChiCuadradoResult.Valida)
                    {
                        warnings.Add("Warning: chi-square test for pair "+map1.MapName+"/"+map2.MapName+" contains frequencies <5");
                    }
                }

            }


            if (warnings.Count > 0)
            {
                report.Add(Environment.NewLine);
                report.AddRange(warnings);
            }


            report.Add(Environment.NewLine);
            report.AddRange(GenerateTriangularSorensenCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));

            report.Add(Environment.NewLine);
            report.AddRange(GenerateTriangularIndicesCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));

            if (overlapResultList.getRealOverlapPercentKMeansResult() != null)
            {
                report.Add(Environment.NewLine);
                report.AddRange(overlapResultList.getRealOverlapPercentKMeansResult().BestToCSVReport(CSVFieldSeparator, CSVDecimalSeparator));
            }


            return report;
        }


        /// <summary>
        /// Builds one CSV line from a single result in its stored map order; a null result gives an
        /// empty string. Random-test columns are appended only when that result ran trials.
        /// </summary>
        public static string GenerateShortCSVReportLine(EnvOverlappingCalcResult overlapcalcResult, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            System.Globalization.NumberFormatInfo ni = new System.Globalization.NumberFormatInfo();
            ni.NumberDecimalSeparator = CSVDecimalSeparator;

            if (overlapcalcResult == null)
                return "";

            string map1name = overlapcalcResult.Map1.MapName;
            string map2name = overlapcalcResult.Map2.MapName;
            
            string lineReport = null;
           
            List<object> data = new List<object>();
            data.AddRange(new object[]{ map1name, map2name, overlapcalcResult.IndicesSimilitudTablaContin2x2.TotalMap1RealOverlapPercent,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.TotalMap2RealOverlapPercent,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.TotalMap1ExpectedOverlapPercent,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.TotalMap2ExpectedOverlapPercent,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.SorensenReal,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.SorensenEsperado,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.ChiCuadrado,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.pValueChiCuad,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.pValueChiCuadCorrected,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.FisherLowerTailMidP,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.FisherLowerTailMidPCorrected,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.CorrelationCoef,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.OddsRatio,
                                overlapcalcResult.IndicesSimilitudTablaContin2x2.YuleQ,
                                overlapcalcResult.IndicesSimilitudHistogramas.EuclideanDistance * 100,
                                overlapcalcResult.IndicesSimilitudHistogramas.BrayCurtis,
                                overlapcalcResult.IndicesSimilitudHistogramas.ChiSquareDistance,
                                overlapcalcResult.IndicesSimilitudHistogramas.BhattacharyyaDistance });

            if (overlapcalcResult.NullTestPasadas > 0)
            {
                // Share of trials that beat the observed overlap: 37 of 200 trials gives 18.5.
                double numVecesMayorPorc = overlapcalcResult.NullTestNumVecesMayor * 100.0 / overlapcalcResult.NullTestPasadas;
                double numVecesMayorIgualPorc = overlapcalcResult.NullTestNumVecesMayorIgual * 100.0 / overlapcalcResult.NullTestPasadas;
                data.AddRange(new object[]{ overlapcalcResult.NullTestPasadas, numVecesMayorPorc, numVecesMayorIgualPorc });
            }


            lineReport = TorleNo.CSVUtils.DataToCSV(data.ToArray(),
                                                         CSVFieldSeparator,
                                                         ni,
                                                         5);


            return lineReport;
        }
        
        /// <summary>
        /// Two triangular tables built from the stored results, one for the observed Sorensen value
        /// and one for its expected value, separated by a blank line.
        /// </summary>
        public static List<string> GenerateTriangularSorensenCSVReport(EnvOverlappingCalcResultList overlapResultList, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            if (overlapResultList == null)
                return new List<string>();

            List<ReportUtils.ValueByPairs> datosEnv1 = overlapResultList.Select(v=> new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudTablaContin2x2.SorensenReal)).ToList();
            List<string> report1 = ReportUtils.GenerateTriangularCSVReport(datosEnv1, CSVFieldSeparator, CSVDecimalSeparator, "ESP.observed");

            List<ReportUtils.ValueByPairs> datosEnv2 = overlapResultList.Select(v=> new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudTablaContin2x2.SorensenEsperado)).ToList();
            List<string> report2 = ReportUtils.GenerateTriangularCSVReport(datosEnv2, CSVFieldSeparator, CSVDecimalSeparator,  "ESP.H0.expected");

            report1.Add(Environment.NewLine);
            report1.AddRange(report2);
            return report1;

            
        }

        /// <summary>
        /// One triangular table per association index and probability distance, each followed,
        /// where one exists, by a line explaining how to read its values.
        /// </summary>
        public static List<string> GenerateTriangularIndicesCSVReport(EnvOverlappingCalcResultList overlapResultList, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            if (overlapResultList == null)
                return new List<string>();

            List<string> allreports = new List<string>();
            

            List<ReportUtils.ValueByPairs> datosEnv = overlapResultList.Select(v=> new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudTablaContin2x2.CorrelationCoef)).ToList();
            List<string> report = ReportUtils.GenerateTriangularCSVReport(datosEnv, CSVFieldSeparator, CSVDecimalSeparator,  "Correl.Coef");
            allreports.AddRange(report);
            allreports.Add("Values close to 0 reflect independency. Close to -1 reflect negative association.  Close to 1 reflect positive association");

            allreports.Add(Environment.NewLine);
            datosEnv = overlapResultList.Select(v => new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudTablaContin2x2.YuleQ)).ToList();
            report = ReportUtils.GenerateTriangularCSVReport(datosEnv, CSVFieldSeparator, CSVDecimalSeparator, "YuleQ");
            allreports.AddRange(report);
            allreports.Add("Values close to 0 reflect independency. Close to -1 reflect negative association. Close to 1 reflect positive association");


            allreports.Add(Environment.NewLine);
            // Euclidean distance scaled by 100, matching the short report column of the same name.
            datosEnv = overlapResultList.Select(v => new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudHistogramas.EuclideanDistance * 100)).ToList();
            report = ReportUtils.GenerateTriangularCSVReport(datosEnv, CSVFieldSeparator, CSVDecimalSeparator, "Prob.Dist.EuclideanDistx100");
            allreports.AddRange(report);

            allreports.Add(Environment.NewLine);
            datosEnv = overlapResultList.Select(v => new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudHistogramas.BrayCurtis)).ToList();
            report = ReportUtils.GenerateTriangularCSVReport(datosEnv, CSVFieldSeparator, CSVDecimalSeparator, "Prob.Dist.BrayCurtis");
            allreports.AddRange(report);
            allreports.Add("Values close to 0 reflect disimilarity. Values close to 1 reflect similarity.");


            allreports.Add(Environment.NewLine);
            datosEnv = overlapResultList.Select(v => new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudHistogramas.ChiSquareDistance)).ToList();
            report = ReportUtils.GenerateTriangularCSVReport(datosEnv, CSVFieldSeparator, CSVDecimalSeparator, "Prob.Dist.ChiSquare");
            allreports.AddRange(report);
            allreports.Add("Values close to 0 reflect similarity. Values close to 1 reflect disimilarity.");

            allreports.Add(Environment.NewLine);
            datosEnv = overlapResultList.Select(v => new ReportUtils.ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitudHistogramas.BhattacharyyaDistance)).ToList();
            report = ReportUtils.GenerateTriangularCSVReport(datosEnv, CSVFieldSeparator, CSVDecimalSeparator, "Prob.Dist.Bhattacharyya");
            allreports.AddRange(report);
            allreports.Add("Values close to 0 reflect similarity. Values close to 1 reflect disimilarity.");


            allreports.Add(Environment.NewLine);


            return allreports;

            
        }


        /// <summary>
        /// Writes a contingency table for every ordered pair of distinct maps. The result is used
        /// in its stored map order, not reversed, so each unordered pair yields the same table
        /// twice.
        /// </summary>
        public static List<string> GenerateContingencyTablesCSVReport(EnvOverlappingCalcResultList overlapResultList, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            List<string> report = new List<string>();

            if (overlapResultList == null)
                return report;


            report.Add(Environment.NewLine);

            HashSet<EnvOverlappingCalcParam> allMaps = new System.Collections.Generic.HashSet<EnvOverlappingCalcParam>(overlapResultList.Select(op => op.Map1));
            allMaps.UnionWith(overlapResultList.Select(op => op.Map2));

            int mapNum = 0;
            foreach (EnvOverlappingCalcParam map1 in allMaps.OrderBy(op => op.MapName))
            {
                foreach (EnvOverlappingCalcParam map2 in allMaps.OrderBy(op => op.MapName))
                {
                    //Saltamos si se está tomando el mismo.
                    if (map1 == map2)
                        continue;

                    if (string.IsNullOrWhiteSpace(map1.MapName))
                        map1.MapName = "Map"+(mapNum++);
                    if (string.IsNullOrWhiteSpace(map2.MapName))
                        map2.MapName = "Map"+(mapNum++);

                    EnvOverlappingCalcResult result = overlapResultList.First(op => op.ContainsMaps(map1, map2));

                    List<string> resultLine = ReportUtils.GenerateContingencyTableCSV(result.Map1.MapName, result.Map2.MapName, result.IndicesSimilitudTablaContin2x2.ChiCuadradoResult, true, true, CSVFieldSeparator, CSVDecimalSeparator);
                    report.AddRange(resultLine);
                    report.Add(Environment.NewLine);

                }

            }

            return report;
        }



        /// <summary>
        /// For each map, collects its observed overlap percent from every pair it takes part in,
        /// and writes the mean and standard deviation with the given scope. A map overlapping 40
        /// percent with one partner and 60 with another gets a mean of 50. If the statistics call
        /// throws, zeros are written.
        /// </summary>
        private static List<string> GenerateSummaryCSVReport(string scope, EnvOverlappingCalcResultList overlapResultList, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            List<string> report = new List<string>();

            if (overlapResultList == null)
                return report;

            System.Globalization.NumberFormatInfo ni = new System.Globalization.NumberFormatInfo();
            ni.NumberDecimalSeparator = CSVDecimalSeparator;


            Dictionary<EnvOverlappingCalcParam, List<double>> percentsByMap = new Dictionary<EnvOverlappingCalcParam, List<double>>();

            foreach (EnvOverlappingCalcResult result in overlapResultList)
            {
                if (!percentsByMap.ContainsKey(result.Map1))
                    percentsByMap[result.Map1] = new List<double>();

                if (!percentsByMap.ContainsKey(result.Map2))
                    percentsByMap[result.Map2] = new List<double>();

                percentsByMap[result.Map1].Add(result.IndicesSimilitudTablaContin2x2.TotalMap1RealOverlapPercent);
                percentsByMap[result.Map2].Add(result.IndicesSimilitudTablaContin2x2.TotalMap2RealOverlapPercent);
            }



            foreach (EnvOverlappingCalcParam map in percentsByMap.Keys.OrderBy(m => m.MapName))
            {

                string mapName = map.MapName;
                // Unnamed maps print as "Map1" in this summary.
                if (string.IsNullOrWhiteSpace(mapName))
                    mapName = "Map1";

                double mean = 0;
                double std = 0;

                try
                {
                    StatsSummaryRecord rs = MathUtils.EstadisticosCalc.Estadisticos(percentsByMap[map]);
                    mean = rs.Media;
                    std = rs.DesvEst;
                }
                catch
                {
                }

                string lineReport = TorleNo.CSVUtils.DataToCSV(new object[]{ scope, mapName, mean, std },
                                                                    CSVFieldSeparator,
                                                                    ni,
                                                                    5);
                report.Add(lineReport);
            }

            return report;
        }


        /// <summary>
        /// Writes one section per taxonomy group, ordered by the group's CSV text, each with a
        /// heading, a rule line and either the short or the full report. Empty groups are skipped,
        /// and a null input gives null rather than an empty list.
        /// </summary>
        public static List<string> GenerateCSVReport(EnvOverlappingCalcGrouppedResult overlappingCalcResult, bool shortMode, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            if (overlappingCalcResult == null)
                return null;

            ExtendedTaxonomyLevel highLevel = overlappingCalcResult.HighGrouppingLevel;
            TaxonomyLevel lowLevel = overlappingCalcResult.LowGrouppingLevel;

            List<string> report = new List<string>();
            foreach (TaxonomyGroup tg in overlappingCalcResult.Keys.OrderBy(t => t.ToCSV(";", true)))
            {
                EnvOverlappingCalcResultList overlapResultList = overlappingCalcResult[tg];
                if (overlapResultList == null || overlapResultList.Count == 0)
                    continue;

                // The heading names the low grouping level and, when a high level is set, the
                // high-level group as well.
                string header1 = "EnvOverlapping between groups " + TaxonomyGroup.TaxonomyLevelToString(lowLevel);

                if (!highLevel.None)
                {
                    header1 = header1+" of "+TaxonomyGroup.TaxonomyLevelToString(highLevel.Level)+" "+tg.GetGroupName(highLevel.Level);
                }

                report.Add(header1);
                report.Add("--------------------------------------------------------------------------------------------------------");
                report.Add("");

                List<string> envOverlapLineReport = null;
                if (shortMode)
                {
                    envOverlapLineReport = GenerateShortCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator);
                }
                else
                {
                    envOverlapLineReport = GenerateFullCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator);
                }

                

                report.AddRange(envOverlapLineReport);

                report.Add("");
                report.Add("");
            }


            return report;
        }


        /// <summary>
        /// Writes one header line, then the summary lines of every non-empty group, using the
        /// high-level group name as scope or "None" when no high level is used.
        /// </summary>
        public static List<string> GenerateCSVSummaryReport(EnvOverlappingCalcGrouppedResult overlappingCalcResult, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            if (overlappingCalcResult == null)
                return null;

            ExtendedTaxonomyLevel highLevel = overlappingCalcResult.HighGrouppingLevel;
            TaxonomyLevel lowLevel = overlappingCalcResult.LowGrouppingLevel;

            List<string> report = new List<string>();

            string lineReport = TorleNo.CSVUtils.DataToCSV(new object[]{"Scope", "Taxon", "Mean.Percent.Overlap", "STD.Percent.Overlap"},
                                                                       CSVFieldSeparator,
                                                                       CSVDecimalSeparator,
                                                                       2);
            report.Add(lineReport);

            foreach (TaxonomyGroup tg in overlappingCalcResult.Keys.OrderBy(t => t.ToCSV(";", true)))
            {
                EnvOverlappingCalcResultList overlapResultList = overlappingCalcResult[tg];
                if (overlapResultList == null || overlapResultList.Count == 0)
                    continue;

                string scope = "None";

                if (!highLevel.None)
                {
                    scope = tg.GetGroupName(highLevel.Level);
                }


                List<string> lines = null;
                lines = GenerateSummaryCSVReport(scope, overlapResultList, CSVFieldSeparator, CSVDecimalSeparator);
                

                report.AddRange(lines);
            }


            return report;
        }

        /// <summary>
        /// Grouped run. It reads the taxonomy of all selected maps and splits them into one group
        /// per high-level taxon, or a single group. For each group it loads raster data, merges
        /// maps to the low level unless that level is species, and runs the pairwise calculation.
        /// Any cancellation returns null, and a group with no pairs is named in EmptyGroups instead
        /// of being added.
        /// </summary>
        public static EnvOverlappingCalcGrouppedResult RunGetGrouppedOverlappingPercent(System.Windows.Forms.Form owner, EnvironmentalPolarMatrix2D envLayer, MapProperties mapProperties,
                                                                                        int gridSize, int NullTestPasses, ModestRDB BDIdentificacion, IEnumerable<long> selectedMapsList, 
                                                                                        ExtendedTaxonomyLevel GroupHighLevel, TaxonomyLevel GroupLowLevel,
                                                                                        bool generateImages, string folder, bool showProgress, bool allowCancel,
                                                                                        ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            if (showProgress)
            {
                WaitformDoubleBar.ShowWaitForm("Calculating overlaps", "Calculating overlaps. Please wait...", owner, allowCancel, allowCancel);
            }

            // Compared as enum integers, the high level's value must not exceed the low level's;
            // otherwise the grouping is rejected.
            if (!GroupHighLevel.None && (int)GroupLowLevel < (int)GroupHighLevel.Level)
                throw new Exception("Cannot calculate overlappings. Higher level groupping must be lower than low level groupping");

            EnvOverlappingCalcGrouppedResult output = new EnvOverlappingCalcGrouppedResult(GroupHighLevel, GroupLowLevel);

            List<EnvOverlappingCalcParam> mapsInfo = new List<EnvOverlappingCalcParam>();
            // Fewer than two selected maps returns null before any map is read.
            if (selectedMapsList.Count() < 2)
                return null;

            // The maps come back with taxonomy only; raster data is attached per group below.
            mapsInfo = LoadMapTaxonomies(selectedMapsList, BDIdentificacion, mapProperties, showProgress, allowCancel, ref externCancelationStatus);

            if (externCancelationStatus.Cancel)
                return null;



            //Separar en general, o por grupo taxonomico alto
            IEnumerable<IGrouping<TaxonomyGroup, EnvOverlappingCalcParam>> mapGroups = null;
            // Without a high level, every map is keyed to the same empty TaxonomyGroup instance,
            // so GroupBy yields one group holding all maps.
            if (GroupHighLevel.None)
            {
                TaxonomyGroup tg = new TaxonomyGroup();
                mapGroups = mapsInfo.GroupBy(m => tg);
            }
            else
            {
                mapGroups = mapsInfo.GroupBy(m => TaxonomyGroup.TaxonomiaToTaxoGroup(m.TaxonGroup, GroupHighLevel.Level));
            }

            
            

            bool canceled = false;
            

            // The main bar counts one step per group plus one; onlyForSteps advances as each group
            // starts.
            int totalGroups = mapGroups.Count()+1;
            int onlyForSteps = 1;
            // Counted once here and passed to every group's run, so the layer is not recounted for
            // each group.
            int NumPointsInLayer = envLayer.getNumNotDuplicatedValues(NumDecimalesRedondeo);

            foreach (IGrouping<TaxonomyGroup, EnvOverlappingCalcParam> mapGroup in mapGroups)
            {
                List<EnvOverlappingCalcParam> groupmaps = mapGroup.ToList();

                string groupName = "";
                if (!GroupHighLevel.None)
                    groupName = mapGroup.Key.GetGroupName(GroupHighLevel.Level);


                if (showProgress)
                {
                    WaitformDoubleBar.SetMainProgressBar("Calculating overlaps for " + groupName, totalGroups, onlyForSteps, allowCancel, allowCancel);
                    WaitformDoubleBar.SetSecondProgressBar("Loading data... ", 2, 1, allowCancel, allowCancel);
                    onlyForSteps++;
                }

                LoadMapsToOverlap(groupmaps, BDIdentificacion, mapProperties, showProgress, allowCancel, ref externCancelationStatus);

                if (externCancelationStatus.Cancel)
                    return null;

                // At species level the maps stay individual; otherwise the group's maps are
                // replaced by one merged map per low-level taxon.
                if (GroupLowLevel != TaxonomyLevel.Species)
                {
                    WaitformDoubleBar.SetSecondProgressBar("Merging data... ", 2, 1, allowCancel, allowCancel);
                    groupmaps = MergeMapsTolevel(owner, groupmaps, GroupLowLevel, mapProperties, showProgress, allowCancel, ref externCancelationStatus);

                    if (externCancelationStatus.Cancel)
                        return null;
                }




                // Canceled comes back true when the user cancelled during the pairwise run; that
                // is copied into the external status, and the whole grouped run returns null.
                EnvOverlappingCalcResultList result = RunGetOverlappingPercent(envLayer, groupmaps, groupName, gridSize,
                                                                                NullTestPasses, generateImages, folder, showProgress, allowCancel, out canceled, NumPointsInLayer);

                if (canceled)
                {
                    externCancelationStatus.Cancel = true;
                    return null;
                }

                if (result != null && result.Count>0)
                {
                    output.Add(mapGroup.Key, result);
                }
                else
                {
                    output.EmptyGroups.Add(mapGroup.Key.GetGroupName(GroupHighLevel.Level));
                }


            }

            return output;
        }

        /// <summary>
        /// Reads each selected map from the database, requires it to be processed, and returns a
        /// parameter object that holds only its species-level taxonomy. OverlapMap stays null until
        /// LoadMapsToOverlap fills it. Cancellation returns null, including a press of the wait
        /// form's button when CancelOnWaitFormCancelButton is set.
        /// </summary>
        private static List<EnvOverlappingCalcParam> LoadMapTaxonomies(IEnumerable<long> selectedMapsList, ModestRDB BDIdentificacion, MapProperties mapProperties, bool showProgress, bool allowCancel, ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            List<EnvOverlappingCalcParam> output = new List<EnvOverlappingCalcParam>();

            int currentMapNum = 0;
            int totalMaps = selectedMapsList.Count();
            foreach (long id in selectedMapsList)
            {
                MapaEspecies map = BDIdentificacion.GetSpeciesMap(id);

                if (externCancelationStatus.Cancel)
                    return null;

                if (showProgress)
                {
                    if (externCancelationStatus.CancelOnWaitFormCancelButton && ActiveWaitForm.Cancel)
                    {
                        externCancelationStatus.Cancel = true;
                        return null;
                    }

                    ActiveWaitForm.SetPanelProgressBar("Reading " + map.TaxonomiaEspecie.Especie + " (" + currentMapNum.ToString() + " of " + totalMaps.ToString() + ")",
                                                                totalMaps, currentMapNum, allowCancel, allowCancel);
                }

                currentMapNum++;


                // A single unprocessed map aborts the whole run with an exception.
                if (!map.EstaProcesado(mapProperties))
                    throw new Exception("Cannot calculate overlappings. Some maps are not processed.");

                RasteredMapSparseMatrix overlapMap = null;

                output.Add(new EnvOverlappingCalcParam(overlapMap, TaxonomyGroup.TaxonomiaToTaxoGroup(map.TaxonomiaEspecie, TaxonomyLevel.Species)));
            }

            return output;
        }


        /// <summary>
        /// Attaches raster data to each parameter object of one group, fetching the map again by
        /// the species id stored in its taxonomy. Empty maps get a fresh sparse matrix instead of
        /// raster data. Cancellation returns early and leaves the remaining maps without an
        /// OverlapMap.
        /// </summary>
        private static void LoadMapsToOverlap(List<EnvOverlappingCalcParam> selectedMapsList, ModestRDB BDIdentificacion, MapProperties mapProperties, bool showProgress, bool allowCancel, ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            int currentMapNum = 0;
            int totalMaps = selectedMapsList.Count();
            foreach (var mapinfo in selectedMapsList)
            {
                long id = mapinfo.TaxonGroup.EspecieID;
                MapaEspecies map = BDIdentificacion.GetSpeciesMap(id);

                if (externCancelationStatus.Cancel)
                    return;

                if (showProgress)
                {
                    if (externCancelationStatus.CancelOnWaitFormCancelButton && ActiveWaitForm.Cancel)
                    {
                        externCancelationStatus.Cancel = true;
                        return;
                    }

                    ActiveWaitForm.SetPanelProgressBar("Reading " + map.TaxonomiaEspecie.Especie + " (" + currentMapNum.ToString() + " of " + totalMaps.ToString() + ")",
                                                                totalMaps, currentMapNum, allowCancel, allowCancel);
                }

                currentMapNum++;


                if (!map.EstaProcesado(mapProperties))
                    throw new Exception("Cannot calculate overlappings. Some maps are not processed.");

                RasteredMapSparseMatrix overlapMap = null;

                Dictionary<PolygonType, double> areas = null;

                if (map.IsEmpty) {
                    overlapMap = new RasteredMapSparseMatrix();
                    areas = new Dictionary<PolygonType, double>();
                } else {
                    overlapMap = map.GetRasterData();
                    areas = map.AreaData;
                }
                mapinfo.OverlapMap = overlapMap;
            }
        }

        /// <summary>
        /// Runs numTimes random trials for one pair. The union of both presence matrices is the
        /// pool of cells, and each trial passes it, with both maps' cell counts, to
        /// NubePuntosOverlap.GetNullTestOverlap. Cancellation returns null, which callers must
        /// check before using the list; otherwise the list holds exactly numTimes records.
        /// </summary>
        public static List<IndicesSimilitudTablasContigencia2x2Record> GetNullTestOverlap(BinaryMatrix nube1, int TotalMap1Cells, BinaryMatrix nube2, int TotalMap2Cells, int numTimes, ref TaskUtils.ExternCancelation externalCancel)
        {
            TaskUtils.ExternCancelation localtaskStatus = externalCancel;

            List<IndicesSimilitudTablasContigencia2x2Record> result = new List<IndicesSimilitudTablasContigencia2x2Record>();

            BinaryMatrix union = nube1.DoOrWith(nube2);
            int numTruesStart = union.CountNumTrueValues();

            for (int i = 0; i < numTimes; i++)
            {
                if (localtaskStatus.Cancel)
                {
                    return null;
                }
              
                result.Add(NubePuntosOverlap.GetNullTestOverlap(union, TotalMap1Cells, TotalMap2Cells));
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
            return result;
        }


        /// <summary>
        /// Merges the maps of one group to the low taxonomy level. Maps are grouped by their
        /// low-level taxon, and each group's rasters are added into a new sparse matrix in
        /// parallel, labelled with the first map's low-level taxonomy. Because groups finish in any
        /// order, the order of the returned list is not fixed. Cancellation returns null.
        /// </summary>
        private static List<EnvOverlappingCalcParam> MergeMapsTolevel(System.Windows.Forms.Form ownerForm, List<EnvOverlappingCalcParam> fullList, TaxonomyLevel GroupLowLevel, MapProperties mapProperties, bool showProgress, bool allowCancel, ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            List<EnvOverlappingCalcParam> grouppedMapsList = new List<EnvOverlappingCalcParam>();

            //Agrupar
            var grouppedMaps = fullList.GroupBy(m => TaxonomyGroup.TaxonomiaToTaxoGroup(m.TaxonGroup, GroupLowLevel));

            if (externCancelationStatus.CancelOnWaitFormCancelButton && ActiveWaitForm.Cancel)
            {
                externCancelationStatus.Cancel = true;
                return null;
            }

            // Copied so the lambdas can use the token, since a ref parameter cannot be captured.
            TaskUtils.ExternCancelation localExts = externCancelationStatus;
            Action work = (() => 
                        Parallel.ForEach(grouppedMaps, (mapGroup) =>
                        {
                            if (localExts.Cancel)
                                return;
                    
                    
                            List<EnvOverlappingCalcParam> groupmap = mapGroup.ToList();

                                TaskUtils.RunCancelableTask(() =>
                                {
                                    if (groupmap.Count > 0)
                                    {
                                        RasteredMapSparseMatrix localgroup = new RasteredMapSparseMatrix();

                                        groupmap.ForEach(map => localgroup.AddRasteredMapSparseMatrix(map.OverlapMap));

                                        MapAreasCalculation MAC = new MapAreasCalculation(mapProperties);

                                        EnvOverlappingCalcParam lowGroup = new EnvOverlappingCalcParam(localgroup, TaxonomyGroup.TaxonomiaToTaxoGroup(groupmap[0].TaxonGroup, GroupLowLevel));

                                        // Parallel groups add to the shared list, so the add is
                                        // locked.
                                        lock (grouppedMapsList)
                                        {
                                            grouppedMapsList.Add(lowGroup);
                                        }
                                    }
                                }, ref localExts);
                        })
            );

            // With progress, the merge runs under a working bar with its own status object. The
            // wait form's cancel button is honoured when allowed, and forced interruption is set
            // with a 3000-millisecond wait. A false return or a cancel marks the external status
            // as cancelled and returns null.
            if (showProgress)
            {
                TaskUtils.ExternCancelation taskStatus = new TaskUtils.ExternCancelation();

                taskStatus.CancelOnWaitFormCancelButton = allowCancel;
                taskStatus.MiliSecondsWaitToForceCancel = 3000;
                taskStatus.ForceInterrupt = true;
                taskStatus.ShowCancellingMessage = true;

                if (!TaskUtils.RunTaskWithWorkingBar(ownerForm, work, "Merging maps. Please wait...", ref taskStatus) || taskStatus.Cancel)
                {
                    externCancelationStatus.Cancel = true;
                    return null;
                }
            }
            else
            {
                // Without progress the merge still runs on a task, but this thread blocks until
                // the task ends.
                Task work1 = new Task(work);
                work1.Start();
                work1.Wait();
            }


            return grouppedMapsList;
        }


    }
}
