/*
 * Turns occurrence points from CSV rows, 3D points or GBIF search results into sample-fill
 * operations on a map operation list, and tallies in a shared ImportPointsResult why other points
 * were turned away. The 3D entry point converts its points to SampleData and hands them to the CSV
 * path. The CSV and GBIF paths run the same chain of checks in the same order: optional duplicate
 * detection on rounded coordinates, optional rejection of (0,0), optional rejection of equal
 * latitude and longitude, then a range check before AddOp. A separate routine keeps only the GBIF
 * records that sit on existing map samples and repeat. Nested classes carry the import settings
 * and build GBIF query-string fragments.
 */
using ModestRLib.Geometry;
using TorleNo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModestRLib
{
    public class ImportFromCSVGBIFHelper
    {
        #region Variables, clases y enum

        /// <summary>
        /// The shared static list of choices for assigning CSV columns; the property hands out a
        /// copy, so changing a returned array never touches this one.
        /// </summary>
        private static string[] _columnOptions = new string[] { "--skip--", "Latitude", "Longitude", "Date", "Depth", "Altitude", "Other z-Value", "Species" };

        public static string[] ColumnCSVImportOptions
        {
            get
            {
                return (string[])_columnOptions.Clone();
            }
        }

        /// <summary>
        /// A single CSV-derived sample; NaN in a numeric field means "not provided", which decides
        /// whether depth joins the duplicate key and is passed on to MapFillSampleOperation as is.
        /// </summary>
        public class SampleData
        {
            public string ID = "";
            public double Latitude = double.NaN;
            public double Longitude = double.NaN;
            public double Depth = double.NaN;
            public double Altitude = double.NaN;
            public double OtherZ = double.NaN;
            public DateTimeEx EventDate = null;

            public SampleData()
            {

            }

            /// <summary>
            /// Takes longitude first (x) and then latitude (y), the same order PointD uses later.
            /// </summary>
            public SampleData(double Longitude, double Latitude)
            {
                this.Longitude = Longitude;
                this.Latitude = Latitude;
            }
        }

        #endregion

        #region Métodos para importar puntos (muestras) de CSV o de GBIF

        /// <summary>
        /// Maps X to longitude and Y to latitude, and splits Z by sign: Z=12 gives Depth 12 with
        /// Altitude NaN, and Z=-300 gives Altitude 300 with Depth NaN. It then delegates to the CSV
        /// path and returns that path's list of accepted samples.
        /// </summary>
        public static List<ImportFromCSVGBIFHelper.SampleData> Add3DSamplesToOperationList(MapMacroOperationList operationList, List<Point3D> samplesData, HashSet<PolygonType> SelectedHabitatTypes, bool RemoveDuplicatesIfSameDecimals, int roundDecimalToDetectDuplicates, bool setdynamic, bool Delete00Point, bool SkipSamplesWithEqualCoords, int PointSize, ref ImportPointsResult importPointsResult)
        {
            List<ImportFromCSVGBIFHelper.SampleData> samplesData2 = new List<SampleData>();
            foreach (Point3D point3D in samplesData)
            {
                var sampleData = new ImportFromCSVGBIFHelper.SampleData(point3D.X, point3D.Y);
                // The comparison is strict, so a Z of 0 lands in Altitude; a NaN Z also fails it
                // and leaves Altitude NaN.
                if (point3D.Z > 0)
                    sampleData.Depth = point3D.Z;
                else
                    sampleData.Altitude = -point3D.Z;
                samplesData2.Add(sampleData);
            }
            return AddCSVSamplesToOperationList(operationList, samplesData2, SelectedHabitatTypes, RemoveDuplicatesIfSameDecimals, roundDecimalToDetectDuplicates, setdynamic, Delete00Point, SkipSamplesWithEqualCoords, PointSize, ref importPointsResult);
        }

        /// <summary>
        /// Runs each sample through the checks in order and stops at the first one that fails, so
        /// every rejected sample adds to exactly one skip counter. Counters add on to whatever the
        /// passed result already holds and are never reset; a null result is replaced by a new one
        /// that the caller gets back through ref. The returned list holds only the samples whose
        /// AddOp returned true, and a false return changes no counter.
        /// </summary>
        public static List<ImportFromCSVGBIFHelper.SampleData> AddCSVSamplesToOperationList(MapMacroOperationList operationList, List<ImportFromCSVGBIFHelper.SampleData> samplesData, HashSet<PolygonType> SelectedHabitatTypes, bool RemoveDuplicatesIfSameDecimals, int roundDecimalToDetectDuplicates, bool setdynamic, bool Delete00Point, bool SkipSamplesWithEqualCoords, int PointSize, ref ImportPointsResult importPointsResult)
        {
            List<ImportFromCSVGBIFHelper.SampleData> importedSamplesData = new List<ImportFromCSVGBIFHelper.SampleData>();

            if (importPointsResult == null)
                importPointsResult = new ImportPointsResult();
            // The key set lives only for this call, so duplicates are detected within the given
            // list, never against earlier imports or samples already on the map.
            HashSet<string> listaControlDuplicados = new HashSet<string>();
            foreach (ImportFromCSVGBIFHelper.SampleData op in samplesData)
            {
                if (RemoveDuplicatesIfSameDecimals)
                {
                    // Comprobamos duplicados teniendo en cuenta también la profundidad, si está informada
                    string sCoord = System.Math.Round(op.Longitude, roundDecimalToDetectDuplicates) + "|" + System.Math.Round(op.Latitude, roundDecimalToDetectDuplicates);

                    // With 2 decimals, lon -3.70379, lat 40.41678 and depth 5.004 give the key
                    // "-3.7|40.42|5". The same point with NaN depth gives "-3.7|40.42" and so is
                    // not a duplicate of the first.
                    if (!double.IsNaN(op.Depth))
                        sCoord += "|" + System.Math.Round(op.Depth, roundDecimalToDetectDuplicates);
                    // The first occurrence of a key is kept even if a later check rejects it, so
                    // its repeats are still counted as duplicates. A repeat is counted only as
                    // Duplicados and never reaches the other checks.
                    if (!listaControlDuplicados.Contains(sCoord))
                        listaControlDuplicados.Add(sCoord);
                    else
                    {
                        importPointsResult.Duplicados += 1;
                        continue;
                    }
                }

                PointD point = new TorleNo.PointD(op.Longitude, op.Latitude);
                // Equivalent to rejecting only when Delete00Point is set and both coordinates are
                // exactly 0.
                if (Delete00Point == false || (Delete00Point && !(op.Longitude == 0 && op.Latitude == 0)))
                {
                    // With the option set, a point such as (5, 5) is rejected and counted in
                    // LatitudIgualLongitud.
                    if (SkipSamplesWithEqualCoords == false || (SkipSamplesWithEqualCoords && op.Longitude != op.Latitude))
                    {
                        // Bounds are inclusive. A NaN coordinate fails every comparison, so it
                        // passes the equality check above and is counted here as out of range.
                        if (op.Longitude >= -180 && op.Longitude <= 180 && op.Latitude >= -90 && op.Latitude <= 90)
                        {
                            // Only when AddOp accepts the operation is the sample counted as
                            // imported and returned.
                            if (operationList.AddOp(new MapFillSampleOperation(point, SelectedHabitatTypes, setdynamic, PointSize, !setdynamic, op.Depth, op.Altitude, op.OtherZ, 1, op.ID, op.EventDate)))
                            {
                                importedSamplesData.Add(op);
                                importPointsResult.Importados += 1;
                            }
                        }
                        else
                            importPointsResult.FueraDeRango += 1;
                    }
                    else
                        importPointsResult.LatitudIgualLongitud += 1;
                }
                else
                    importPointsResult.Coords00 += 1;
            }
            return importedSamplesData;
        }




        /// <summary>
        /// Unpacks ImportOccurrencesOptions into the full overload and drops the returned list;
        /// options must not be null.
        /// </summary>
        public static void AddSamplesToOperationList(MapMacroOperationList operationList, IEnumerable<ModestRLib.GBIFModestR.GBIFOccurrenceSearchResultItemResponse> samplesData, ImportFromCSVGBIFHelper.ImportOccurrencesOptions options, ref ImportFromCSVGBIFHelper.ImportPointsResult importPointsResult)
        {
            AddSamplesToOperationList(operationList, samplesData, options.SelectedHabitatTypes, options.RemoveDuplicatesIfSameDecimals, options.DetectDuplicatesDecimalPrecision, options.SetDynamicSample, options.Delete00Point, options.SkipSamplesWithEqualCoords, options.PointSize, ref importPointsResult);
        }

        /// <summary>
        /// GBIF records keep latitude in Point.y and longitude in Point.x. Depth and elevation come
        /// from the record, OtherZ is always NaN, and records rejected by AddOp change no counter.
        /// </summary>
        public static List<ModestRLib.GBIFModestR.GBIFOccurrenceSearchResultItemResponse> AddSamplesToOperationList(MapMacroOperationList operationList, IEnumerable<ModestRLib.GBIFModestR.GBIFOccurrenceSearchResultItemResponse> samplesData
            , HashSet<PolygonType> SelectedHabitatTypes, bool RemoveDuplicatesIfSameDecimals, int roundDecimalToDetectDuplicates, bool setdynamic, bool Delete00Point, bool SkipSamplesWithEqualCoords, int PointSize, ref ImportPointsResult importPointsResult)
        {
            List<ModestRLib.GBIFModestR.GBIFOccurrenceSearchResultItemResponse> importedSamplesData = new List<ModestRLib.GBIFModestR.GBIFOccurrenceSearchResultItemResponse>();

            if (importPointsResult == null)
                importPointsResult = new ImportPointsResult();
            HashSet<string> listaControlDuplicados = new HashSet<string>();
            foreach (ModestRLib.GBIFModestR.GBIFOccurrenceSearchResultItemResponse op in samplesData)
            {

                double latit = op.Point.y;
                double longit = op.Point.x;

                if (RemoveDuplicatesIfSameDecimals)
                {
                    // The key puts latitude first and has no depth, so two records that differ
                    // only in depth count as duplicates here, unlike on the CSV path.
                    string sCoord = System.Math.Round(op.Point.y, roundDecimalToDetectDuplicates) + "|" + System.Math.Round(op.Point.x, roundDecimalToDetectDuplicates);
                    if (!listaControlDuplicados.Contains(sCoord))
                        listaControlDuplicados.Add(sCoord);
                    else
                    {
                        importPointsResult.Duplicados += 1;
                        continue;
                    }
                }

                var point = new TorleNo.PointD(longit, latit);

                if (Delete00Point == false || (Delete00Point && !(longit == 0 && latit == 0)))
                {
                    if (SkipSamplesWithEqualCoords == false || (SkipSamplesWithEqualCoords && longit != latit))
                    {
                        if (longit >= -180 && longit <= 180 && latit >= -90 && latit <= 90)
                        {
                            // The event date is parsed only for records that passed every
                            // coordinate check.
                            DateTimeEx eventDate = DateTimeEx.FromString(op.eventDate);
                            if (operationList.AddOp(new MapFillSampleOperation(point, SelectedHabitatTypes, setdynamic, PointSize, !setdynamic, op.depth, op.elevation, double.NaN, 1, op.ocurrenceID, eventDate)))
                            {
                                importedSamplesData.Add(op);
                                importPointsResult.Importados += 1;
                            }
                        }
                        else
                            importPointsResult.FueraDeRango += 1;
                    }
                    else
                        importPointsResult.LatitudIgualLongitud += 1;
                }
                else
                    importPointsResult.Coords00 += 1;
            }
            return importedSamplesData;
        }

        #endregion


        /// <summary>
        /// Gives the rounded copy used as an equality key; it must round the same way as the map
        /// samples in FILTERONLYDUPLICATEDSAMPLES, or matches are lost.
        /// </summary>
        private static PointD RoundPointDTo(PointD op, int decimals)
        {
            return new PointD(Math.Round(op.x, decimals), Math.Round(op.y, decimals));
        }

        /// <summary>
        /// Returns null when there is no operation list or it has no samples. Otherwise it keeps
        /// only the records whose 4-decimal point matches a map sample and appears more than once
        /// in the input, minus one record per point. Example: A three times and on the map, B once
        /// and on the map, C twice but not on the map. The first A visited is removed and A is
        /// marked as done; the other two A records stay; B and C are removed entirely; the result
        /// is two A records.
        /// </summary>
        public static List<GBIFModestR.GBIFOccurrenceSearchResultItemResponse> FILTERONLYDUPLICATEDSAMPLES(MapMacroOperationList operationList, List<GBIFModestR.GBIFOccurrenceSearchResultItemResponse> samplesGBIFData)
        {

            // Map samples are rounded to 4 decimals so they compare equal to the rounded GBIF
            // points.
            var mapSamples = operationList?.GetAllSamples(true).ConvertAll(op => new PointD(Math.Round(op.X, 4), Math.Round(op.Y, 4)));
            if (mapSamples == null || mapSamples.Count == 0)
                return null;
            List<GBIFModestR.GBIFOccurrenceSearchResultItemResponse> retVal = samplesGBIFData.ToList();

            // Dejar solo los puntos que están repetidos en el GBIFData, quitando una de sus apariciones
            List<PointD> controlados = new List<PointD>();

            // The string order of points sets which record of a repeated point is the one removed.
            // Each visit scans the whole input again, so the cost grows with the square of its
            // size.
            foreach (GBIFModestR.GBIFOccurrenceSearchResultItemResponse gbifPunto in samplesGBIFData.OrderBy(op => op.Point.ToString()))
            {
                // si el punto no está en la lista de los puntos del mapa en cuestión, lo descartamos
                PointD gbifPuntoR = RoundPointDTo(gbifPunto.Point, 4);
                // Removes every record at this rounded point at once; later visits to the same
                // point repeat a removal that finds nothing.
                if (!mapSamples.Exists(punto => punto.Equals(gbifPuntoR)))
                {
                    retVal.RemoveAll(op => RoundPointDTo(op.Point, 4).Equals(gbifPuntoR));
                    continue;
                }
                // si ya hemos hecho antes la comprobación del punto, lo saltamos
                if (controlados.Contains(gbifPuntoR))
                    continue;
                // si el punto no está repetido, lo descartamos
                if (!(samplesGBIFData.Count(muestra => RoundPointDTo(muestra.Point, 4).Equals(gbifPuntoR)) > 1))
                {
                    // Covers a point that occurs once; its single record leaves the result.
                    retVal.RemoveAll(op => RoundPointDTo(op.Point, 4).Equals(gbifPuntoR));
                    continue;
                }
                // en otro caso, lo aceptamos y quitamos una de sus apariciones de la lista devuelta
                retVal.Remove(gbifPunto);
                // Marking the point keeps the other records of a repeated point in the result.
                controlados.Add(gbifPuntoR);
            }

            return retVal;
        }


        #region Clases en la que se implementan los objetos que se usan en el plugin para configurar las opciones de descarga / importación

        /// <summary>
        /// Settings bundle for an import; its first seven fields supply, one for one, the
        /// parameters of the long GBIF overload, with DetectDuplicatesDecimalPrecision as the
        /// rounding digits.
        /// </summary>
        public class ImportOccurrencesOptions
        {
            public HashSet<PolygonType> SelectedHabitatTypes;
            public bool RemoveDuplicatesIfSameDecimals;
            public int DetectDuplicatesDecimalPrecision;
            public bool SetDynamicSample;
            public bool Delete00Point;
            public bool SkipSamplesWithEqualCoords;
            public int PointSize;
            public bool UseExistingMapsForHabitat;
            public bool OverWriteExistingMaps;
            public bool MergeMaps;
        }

        /// <summary>
        /// Serializable is what DeepCopy depends on: it copies by serializing and then
        /// deserializing, and the "as" cast yields null if the result is not this type.
        /// </summary>
        [System.Serializable]
        public class GBIFv1DownloadOptions
        {
            // Obtener un deepcopy del objeto
            public GBIFv1DownloadOptions DeepCopy()
            {
                return Utils.UnSerializeObject(Utils.SerializeObject(this)) as GBIFv1DownloadOptions;
            }

            public CoordsRectangle SearchAreas
            {
                get
                {
                    return _SearchAreas;
                }

                set
                {
                    _SearchAreas = value;
                }
            }
            public string SpeciesName = "";
            public bool BatchMode = false;

            #region Record Type

            /// <summary>
            /// Reads true only when all nine record-type flags are set. Assigning true sets all
            /// nine, but assigning false leaves them unchanged.
            /// </summary>
            public bool AllRecords
            {
                get
                {
                    return this.FossilRecords && this.HumanObservationRecords && this.LiteratureRecords && this.LivingSpecimenRecords && this.MachineObservationRecords && this.MaterialSamples && this.ObservationRecords && this.PreservedSpecimenRecords && this.UnknownRecords;
                }
                set
                {
                    if (value == true)
                    {
                        this.FossilRecords = value;
                        this.HumanObservationRecords = value;
                        this.LiteratureRecords = value;
                        this.LivingSpecimenRecords = value;
                        this.MachineObservationRecords = value;
                        this.MaterialSamples = value;
                        this.ObservationRecords = value;
                        this.PreservedSpecimenRecords = value;
                        this.UnknownRecords = value;
                    }
                }
            }
            public bool FossilRecords = false;
            public bool HumanObservationRecords = false;
            public bool LiteratureRecords = false;
            public bool LivingSpecimenRecords = false;
            public bool MachineObservationRecords = false;
            public bool MaterialSamples = false;
            public bool ObservationRecords = false;
            public bool PreservedSpecimenRecords = false;
            public bool UnknownRecords = false;

            #endregion



            /// <summary>
            /// DateTime.MinValue means unset; with both bounds unset the fragment is empty. A
            /// missing bound is widened, so StartDate 2010-05-01 with no EndDate gives
            /// "&amp;eventDate=2010-05-01,3000-01-01".
            /// </summary>
            public string StartEndDate
            {
                get
                {
                    string retVal = "";
                    if (StartDate == DateTime.MinValue && EndDate == DateTime.MinValue)
                        return "";
                    DateTime startDate = StartDate, endDate = EndDate;
                    if (startDate == DateTime.MinValue)
                        startDate = DateTime.Parse("1000-01-01");
                    if (endDate == DateTime.MinValue)
                        endDate = DateTime.Parse("3000-01-01");

                    retVal = "&eventDate=" + String.Format("{0:yyyy-MM-dd}", startDate);
                    retVal = retVal + "," + String.Format("{0:yyyy-MM-dd}", endDate);
                    return retVal;
                }
            }



            public DateTime StartDate = DateTime.MinValue;
            public DateTime EndDate = DateTime.MinValue;
            public DateTime ModifiedSince = DateTime.MinValue;

            /// <summary>
            /// Builds the polygon from the rectangle's point list and appends its well-known text
            /// after "&amp;geometry="; an unset area adds nothing.
            /// </summary>
            public string SearchAreaParam
            {
                get
                {
                    if (SearchAreas == null)
                        return "";
                    else
                    {
                        StringBuilder rslt = new StringBuilder();

                        ExPolygonF examplePolygon = new ExPolygonF(SearchAreas.ToPointList());
                        rslt.Append("&geometry=" + examplePolygon.ToWellKnownText());
                        return rslt.ToString();
                    }
                }
            }

            private CoordsRectangle _SearchAreas = null;

            #region Setting up the chosen dispersal values for data cleaning

            public HashSet<DispersalCapacityType> SelectedDispersalDataCleaning = null;

            #endregion


            /// <summary>
            /// When set, it gives an open-ended range up to 3000-01-01, for example
            /// "&amp;lastInterpreted=2020-03-15,3000-01-01"; when unset it is empty.
            /// </summary>
            public string ModifiedSinceDate
            {
                get
                {
                    string retVal = "";
                    if (ModifiedSince != DateTime.MinValue)
                    {
                        retVal = "&lastInterpreted=" + String.Format("{0:yyyy-MM-dd}", ModifiedSince);
                        retVal = retVal + "," + String.Format("{0:yyyy-MM-dd}", DateTime.Parse("3000-01-01"));
                    }
                    return retVal;
                }
            }

            public bool CheckIsSynonym = false;
        }

        /// <summary>
        /// The import methods in this class raise only Importados and the four skip counters; the
        /// other counters are not written by this class.
        /// </summary>
        public class ImportPointsResult
        {
            public int TotalPuntos = 0;
            public int Importados = 0;

            #region Errores
            public int Duplicados = 0;
            public int FueraDeRango = 0;
            public int LatitudIgualLongitud = 0;
            public int Coords00 = 0;
            public int ErrorCheckingHabitat = 0;
            #endregion

            public int HabitatValidas = 0;
            public int DataCleaningValidas = 0;
            public int DataCleaningInvalidas = 0;

            /// <summary>
            /// The first three lines always appear, even at zero. Each later line appears only when
            /// its counter is positive, and TotalPuntos is never reported.
            /// </summary>
            public string getMessage()
            {
                string retVal = Importados.ToString() + " occurrences have been imported to map. " + Environment.NewLine;
                retVal += HabitatValidas.ToString() + " occurrences were located in valid habitats." + Environment.NewLine;
                retVal += ErrorCheckingHabitat.ToString() + " occurrences were located in invalid habitats." + Environment.NewLine;
                if (DataCleaningValidas > 0)
                    retVal += DataCleaningValidas.ToString() + " occurrences have been checked as valid after map data cleaning. " + Environment.NewLine;
                if (DataCleaningInvalidas > 0)
                    retVal += DataCleaningInvalidas.ToString() + " occurrences have been checked as invalid after map data cleaning. " + Environment.NewLine;
                if (Duplicados > 0)
                    retVal += Duplicados.ToString() + " occurrences skipped because duplicated. " + Environment.NewLine;
                if (FueraDeRango > 0)
                    retVal += FueraDeRango.ToString() + " occurrences skipped because out of range. " + Environment.NewLine;
                if (LatitudIgualLongitud > 0)
                    retVal += LatitudIgualLongitud.ToString() + " occurrences skipped because latitude=longitude. " + Environment.NewLine;
                if (Coords00 > 0)
                    retVal += Coords00.ToString() + " occurrences skipped because they have coords 0,0. " + Environment.NewLine;

                return retVal;
            }

            /// <summary>
            /// Gives one line of semicolon-separated parts, such as "Samples imported:10;
            /// duplicated (skipped):2". Habitat counts are left out, and DataCleaningInvalidas is
            /// reported as cleaned from the whole map.
            /// </summary>
            public string getShortMessage()
            {
                string retVal = "Samples imported:" + Importados.ToString();
                if (Duplicados > 0)
                    retVal += "; duplicated (skipped):" + Duplicados.ToString();
                if (FueraDeRango > 0)
                    retVal += "; out of range (skipped):" + FueraDeRango.ToString();
                if (LatitudIgualLongitud > 0)
                    retVal += "; lat=long (skipped):" + LatitudIgualLongitud.ToString();
                if (Coords00 > 0)
                    retVal += "; coords 0,0 (skipped):" + Coords00.ToString();
                if (DataCleaningInvalidas > 0)
                    retVal += "; cleaned from the whole map:" + DataCleaningInvalidas.ToString();

                return retVal;
            }
        }
        #endregion
    }
}
