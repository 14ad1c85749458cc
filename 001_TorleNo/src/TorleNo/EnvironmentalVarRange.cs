/*
 * Samples one environmental raster at given coordinates, keeps the readings, and derives an
 * accepted value range from them. A fixed 21600×10800 bit grid marks the cells already sampled, so
 * each cell is counted once. The usual order is: call AddValueAtCoords repeatedly, then
 * UpdateRange, which computes statistics and counts how many samples each candidate range
 * (quartile fences, jackknife CRIA and DIVA bounds) accepts. After that the
 * SelectedValidationStyle setter fixes the effective mode, and GetEffectiveAcceptedRange and
 * IsValidValue read it. ResetRangeValues returns the object to its empty state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using ModestRLib.Rasters;
using MathUtils;

namespace TorleNo
{
    /// <summary>
    /// Fixed-size 21600 by 10800 bit grid indexed as [column, row]. The hiding members rebuild the
    /// base results from their internal data, so UnPack, DoOrWith and Inverse return this type
    /// instead of a plain BinaryMatrix.
    /// </summary>
    public class World1x1MinBitMatrix : BinaryMatrix
    {
        public World1x1MinBitMatrix() : base(21600, 10800) { }
        /// <summary>
        /// Wraps data taken from GetInternalData of a grid with the same dimensions.
        /// </summary>
        public World1x1MinBitMatrix(byte[] data) : base(data, 21600, 10800) { }

        /// <summary>
        /// Uses indexes directly with no conversion; bounds checking is left to the base indexer.
        /// </summary>
        public bool GetValueAtMinutes(int longitude, int latitude)
        {
            return this[longitude, latitude];
        }
        public void SetValueAtMinutes(int longitude, int latitude, bool value)
        {
            this[longitude, latitude] = value;
        }

        /// <summary>
        /// Converts coordinates to grid indexes with CoordsUtils.CoordsToLinearMinutes before
        /// writing, so callers never handle indexes.
        /// </summary>
        public void SetValueAtCoords(double longitudeF, double latitudeF, bool value)
        {
            Point minutePoint = CoordsUtils.CoordsToLinearMinutes(longitudeF, latitudeF);
            this[minutePoint.X, minutePoint.Y] = value;
        }

        public bool GetValueAtCoords(double longitudeF, double latitudeF)
        {
            Point minutePoint = CoordsUtils.CoordsToLinearMinutes(longitudeF, latitudeF);
            return this[minutePoint.X, minutePoint.Y];
        }


        /// <summary>
        /// Converts the rectangle to an inclusive zone of grid indexes and scans it.
        /// </summary>
        public bool HasOneIn(CoordsRectangle bounds)
        {
            ZoneInMinuteCells zoneInMins = bounds.ToZoneInMinuteCells();

            return HasOneIn(zoneInMins);
        }
        /// <summary>
        /// Both bounds are inclusive. The scan returns at the first set cell, so its cost grows
        /// with the zone area only when no cell is set. A zone whose left bound exceeds its right
        /// bound, or whose down bound exceeds its up bound, returns false.
        /// </summary>
        public bool HasOneIn(ZoneInMinuteCells zoneInMins)
        {
            for (int i = zoneInMins.MinuteLeft; i <= zoneInMins.MinuteRight; i++)
            {
                for (int j = zoneInMins.MinuteDown; j <= zoneInMins.MinuteUp; j++)
                {
                    if (this[i, j])
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hides the base static method. It unpacks through BinaryMatrix, then copies the internal
        /// data into a new typed instance.
        /// </summary>
        static new public World1x1MinBitMatrix UnPack(byte[] data)
        {
            BinaryMatrix BM =  BinaryMatrix.UnPack(data);

            return new World1x1MinBitMatrix(BM.GetInternalData());
            
        }

        /// <summary>
        /// The OR runs in the base class. The result is rewrapped as a new matrix, and this
        /// instance is not changed.
        /// </summary>
        new public World1x1MinBitMatrix DoOrWith(World1x1MinBitMatrix other)
        {


            return new World1x1MinBitMatrix(base.DoOrWith(other).GetInternalData());
        }

        /// <summary>
        /// Inverts through the base class and returns a new typed matrix.
        /// </summary>
        new public World1x1MinBitMatrix Inverse()
        {
            return new World1x1MinBitMatrix(base.Inverse().GetInternalData());
        }

    }

    /// <summary>
    /// One instance per environmental raster. lock(this) serialises adding values, clearing,
    /// resetting and recomputing the range.
    /// </summary>
    public class EnvironmentalVarRange
    {
        public enum RangeEvalMode
        {
            OnlySamples,
            OnlyAreas,
            All
        }
        
        public enum MissingValueOptions                // Controla personalidad del mapa al encontrarse con una zona sin valor posible para la variable
        {
                SkipVariableWhenMissing,              // Define el valor de la variable para ese trozo como desconocido y omite su impacto en la multiplicacion de probabilidades
                CleanAreaWhenMissing                  // Pone a 0 la probabilidad de esa zona q pasa a ser desconocida
        }

        /// <summary>
        /// ByMinute deduplicates samples on the global coordinate grid. ByInternalVarCoords uses
        /// the raster's own pixel position as the index into the same bit grid.
        /// </summary>
        public enum CellCheckingMode
        {
            ByMinute,
            ByInternalVarCoords
        }

        /// <summary>
        /// Supplies the sampled values and the ForceMinAcceptanceRangeToZero flag, which every
        /// range calculation below checks.
        /// </summary>
        public ModestRLib.Rasters.IRaster2D variableAmbiental;               // Toda el area geo de la varible ambiental

        /// <summary>
        /// Selects which range IsValidValue applies. Automatic is only ever a selection and never
        /// becomes the effective mode. None means no range exists.
        /// </summary>
        public enum ValidationMode { Custom, QuartileOutliers, Tolerance, JackKnifeOutliers, Automatic, None }

        /// <summary>
        /// Maps each mode to a display label. A value outside the listed cases returns an empty
        /// string.
        /// </summary>
        public static string ValidationModeToString(EnvironmentalVarRange.ValidationMode vm)
        {
            string vms = "";
            switch (vm)
            {

                case EnvironmentalVarRange.ValidationMode.Automatic:
                    vms = "AutoSelected";
                    break;
                case EnvironmentalVarRange.ValidationMode.Custom:
                    vms = "Custom";
                    break;
                case EnvironmentalVarRange.ValidationMode.JackKnifeOutliers:
                    vms = "JackKnife";
                    break;
                case EnvironmentalVarRange.ValidationMode.None:
                    vms = "None";
                    break;
                case EnvironmentalVarRange.ValidationMode.QuartileOutliers:
                    vms = "Quartiles";
                    break;
                case EnvironmentalVarRange.ValidationMode.Tolerance:
                    vms = "Tolerance";
                    break;
                default:
                    break;
            }
            return vms;
        }
        
        /// <summary>
        /// AddValueAtCoords throws while this is false. ResetRangeValues sets it back to true.
        /// </summary>
        private bool CanAddMoreValues = true;                               // Cache. Evita actualizaciones de stats mientras se le siguen añadiendo datos

        // Estadisticas para todos los valores al no filtrar por cell, cubriendo todos los minutos, para todas las zonas que se solapan sobre este mapa
        public MathUtils.StatsSummaryRecord StatsAllValues;

        // Estadisticas de los valores por celda al filtrar por cell, cubriendo todos los minutos, para todas las zonas que se solapan sobre este mapa
        public MathUtils.StatsSummaryRecord StatsValuesByCell;
        
        // Agregados desde todos los minutos de cada mapa que se solapa sobre los de la variable actual 
        private List<OutlierModeAcceptanceRec> OutlierModeAcceptances = new List<OutlierModeAcceptanceRec>();

        /// <summary>
        /// AddValueAtCoords increments these counters. The value counts include every sample, while
        /// the cell counts include only the first sample that lands in each cell.
        /// </summary>
        private double _NumValidValues = 0;
        private double _NumNullValues = 0;
        private double _NumValidCells = 0;
        private double _NumNullCells = 0;

        public double NumValidValues
        {
            get
            {
                return _NumValidValues;
            }
            set
            {
                _NumValidValues = value;
            }
        }
        
        
        public double NumNullCells
        {
            get
            {
                return _NumNullCells;
            }
            set
            {
                _NumNullCells = value;
            }
        }
        public double NumNullValues
        {
            get
            {
                return _NumNullValues;
            }
            set
            {
                _NumNullValues = value;
            }
        }
        public double NumValidCells
        {
            get
            {
                return _NumValidCells;
            }
            set
            {
                _NumValidCells = value;
            }
        }
                
        /// <summary>
        /// The limits start inverted (max below min), so a Custom range used before any data
        /// accepts no finite value. SetMaxValue and SetMinValue overwrite both the custom and the
        /// original limit.
        /// </summary>
        private double _CustomMaxValue = double.MinValue;  // Limites, inicialmente + y -infinito que se actualizan con cada punto de muestreo añadido
        private double _CustomMinValue = double.MaxValue;

        /// <summary>
        /// The Tolerance range is computed from the original limits, and ResetCustomValues copies
        /// them back into the custom limits.
        /// </summary>
        private double _OriginalMaxValue = double.MinValue; // Limites originales extraidos del mapa, o de lo muestreado

        private double _OriginalMinValue = double.MaxValue; 

        /// <summary>
        /// IntercuartilOutlier multiplies the quartile spread in quartile mode, and an Automatic
        /// choice of quartile mode overwrites it with 3.0. TolerancePercent is the share of the
        /// original span added on each side of the range.
        /// </summary>
        public double IntercuartilOutlier = 1.5;                                                // Parámetros de la estimación dinámica
        public double TolerancePercent = 1;

        /// <summary>
        /// validationStyle keeps the caller's choice, which may be Automatic.
        /// effectiveValidationStyle is the mode actually applied by GetEffectiveAcceptedRange.
        /// </summary>
        private ValidationMode validationStyle = ValidationMode.Custom;                                    // Modo de estimacion como lo configura la hormiga
        private ValidationMode effectiveValidationStyle = ValidationMode.Custom;                           // Modo de estimacion en curso para las hormigas

        /// <summary>
        /// Holds every valid sample, including repeats within a cell. The by-cell list receives a
        /// value only when it is the first sample in its cell, so a cell whose first sample was
        /// null never adds one later.
        /// </summary>
        public List<double> ListOfFullValues = new List<double>();                                  // TEMPORAL: para seguir el valor min y max de muestreo de la variable y calcular estadisticos
        public List<double> ListOfValuesByCell = new List<double>();                                // TEMPORAL: otro pool de valores filtrado por celda

        /// <summary>
        /// Selects between the CRIA and DIVA bounds when jackknife mode is effective.
        /// </summary>
        public JackKnife_Outliers.OutliersJKMode JackKnifeOutlierMode = JackKnife_Outliers.OutliersJKMode.DIVA;

        /// <summary>
        /// Filled by GetMetricsFromCommonVariable and restored to empty inverted bounds by
        /// ResetStats.
        /// </summary>
        private JackKnifeRanges JackKnifeRangeValues = new JackKnifeRanges();

        /// <summary>
        /// The constructor assigns the shared static set itself, not a copy. Changing it through
        /// the AcceptedModes getter therefore changes it for every instance that still holds it.
        /// </summary>
        private HashSet<ValidationMode> acceptedModes = null;

        public MissingValueOptions MissingValueOption = MissingValueOptions.SkipVariableWhenMissing;     // Como se trata el valor desconocido de una variable ambiental para una hormiga dada: 
                                                                                        // se omite, no se hace nada, si ha llegado a esa zona, y no se sigue penalizando la probabilidad
                                                                                        // no se arriesga ha esa zona, por lo que su probabilidad causada por esa variable ambiental es 0

        static public HashSet<ValidationMode> DefaultAcceptedModes = new HashSet<ValidationMode>( new ValidationMode[] {  ValidationMode.Automatic, ValidationMode.Custom,
                                                                                                                           ValidationMode.JackKnifeOutliers,
                                                                                                                           ValidationMode.None, 
                                                                                                                           ValidationMode.QuartileOutliers, ValidationMode.Tolerance
                                                                                                                         }
                                                                                                                     );

        /// <summary>
        /// Read by AddValueAtCoords to choose the index source for deduplication.
        /// </summary>
        public CellCheckingMode SelectedCellCheckingMode = CellCheckingMode.ByMinute;

        /// <summary>
        /// Marks every cell that has already received a sample, whether valid or null, so cell
        /// counters grow once per cell.
        /// </summary>
        public World1x1MinBitMatrix CellsChecked = new World1x1MinBitMatrix();

        public EnvironmentalVarRange(ModestRLib.Rasters.IRaster2D variableAmbiental )
        {
            this.variableAmbiental = variableAmbiental;
            this.acceptedModes = EnvironmentalVarRange.DefaultAcceptedModes;
           
        }
        
        /// <summary>
        /// Automatic runs SetBest over the candidates from the last UpdateRange, and any other mode
        /// is applied directly. Without valid values, every mode other than Custom falls back to
        /// None. For example, choosing Tolerance before any data leaves None in effect, and
        /// IsValidValue then throws.
        /// </summary>
        public ValidationMode SelectedValidationStyle
        {
            get
            {
                return validationStyle;
            }

            set
            {
                validationStyle = value;

                if (validationStyle == ValidationMode.Automatic)
                {
                    SetBest();
                }
                else
                    effectiveValidationStyle = value;

                if (NumValidValues == 0 && validationStyle != ValidationMode.Custom)
                    effectiveValidationStyle = ValidationMode.None;
            }
        }

        /// <summary>
        /// Reads one sample and updates the counters, the value lists and the checked-cell grid. It
        /// throws once adding is disabled.
        /// </summary>
        public void AddValueAtCoords( double longitude, double latitude)
        {
            if (!CanAddMoreValues)
            {
                throw new Exception("Error EnvironmentalVarRange. Cannot add more values with the current state");
            }

            lock (this)
            {
                Point minutePoint = new Point(0, 0);

                // The index comes either from the coordinate conversion or from the raster's
                // internal position, depending on SelectedCellCheckingMode.
                if (SelectedCellCheckingMode == CellCheckingMode.ByMinute)
                    minutePoint = CoordsUtils.CoordsToLinearMinutes(longitude, latitude);
                else
                    minutePoint = variableAmbiental.getInternalPosAtCoords(longitude, latitude);


                // Esto ocurre a veces porque se accede al mapa por coordenadas y el mapa tiene un limite de resolución o precisión mayor que el del minuto, 
                // por lo que salen de este cuadrado de mapa y no se obtinen el x,y para la matriz de minutos. por ejemplo longitud -os.oooo en el mapa de 30 segundos
                if (minutePoint.X < 0 || minutePoint.Y < 0)
                {
                    // A dropped sample changes no counter and does not mark its cell.
                    return;
                }

                // The value is always read by coordinates, even when the index came from the
                // raster's internal position.
                double value = variableAmbiental.getValueAtCoords(longitude, latitude);

                // NaN and infinite readings count as null values. The null cell count grows only
                // when the cell has not been seen before.
                if (Double.IsNaN(value) || Double.IsInfinity(value))
                {
                    NumNullValues++;
                    if (!CellsChecked.GetValueAtMinutes(minutePoint.X, minutePoint.Y) )
                    {
                        NumNullCells++;
                    }
                }
                else
                {
                    // For example, three valid samples in one cell give NumValidValues 3 and
                    // NumValidCells 1, with three entries in ListOfFullValues and one in
                    // ListOfValuesByCell.
                    if ( !CellsChecked.GetValueAtMinutes(minutePoint.X, minutePoint.Y) )
                    {
                        ListOfValuesByCell.Add(value);
                        NumValidCells++;
                    }
                        
                    ListOfFullValues.Add(value);
                    NumValidValues++;
                        
                }
            
                // The cell is marked after both branches, so the first sample in a cell decides
                // whether that cell counts as valid or null.
                CellsChecked.SetValueAtMinutes(minutePoint.X, minutePoint.Y, true); 
            }


        }

        /// <summary>
        /// Replaces the lists instead of clearing them, so references taken earlier keep the old
        /// contents. The counters are not touched. Passing false keeps the cell marks, so later
        /// samples in cells already seen add no new cells.
        /// </summary>
        public void ClearTmpValues(bool clearCheckedCells = true)
        {
            lock (this)
            {
                ListOfFullValues = new List<double>(); ;
                ListOfValuesByCell = new List<double>();
                
                if (clearCheckedCells)
                    CellsChecked = new World1x1MinBitMatrix();
            }
        }

        /// <summary>
        /// Full restart: re-enables adding, zeroes the limits, statistics and counters, and drops
        /// the samples and cell marks. Any mode other than Custom has nothing to apply afterwards,
        /// so it becomes None.
        /// </summary>
        public void ResetRangeValues()
        {
            lock (this)
            {
                CanAddMoreValues = true;
                ResetStats();
                NumValidValues = 0;
                NumNullValues = 0;
                NumValidCells = 0;
                NumNullCells = 0;
                ClearTmpValues(true);
                if (validationStyle != ValidationMode.Custom)
                    effectiveValidationStyle = ValidationMode.None;
            }
        }

       

        /// <summary>
        /// After this the custom and original limits are both 0. That means a Custom range becomes
        /// [0,0] rather than the inverted empty range used at construction. The jackknife bounds go
        /// back to inverted.
        /// </summary>
        public void ResetStats()
        {
            SetMaxValue(0);
            SetMinValue(0);
            StatsAllValues = new StatsSummaryRecord();
            StatsValuesByCell = new StatsSummaryRecord();

            JackKnifeRangeValues.Reset();
        }

        /// <summary>
        /// Copies configuration only, never samples or statistics. AcceptedModes is set before
        /// SelectedValidationStyle so an Automatic choice is filtered by the copied set. The set is
        /// shared by reference.
        /// </summary>
        public void CopyValidationModeFrom(EnvironmentalVarRange otherRange)
        {
            CustomMaxValue = otherRange.CustomMaxValue;
            CustomMinValue = otherRange.CustomMinValue;
            MissingValueOption = otherRange.MissingValueOption;
            TolerancePercent = otherRange.TolerancePercent;
            JackKnifeOutlierMode = otherRange.JackKnifeOutlierMode;
            IntercuartilOutlier = otherRange.IntercuartilOutlier;
            AcceptedModes = otherRange.AcceptedModes;
            SelectedValidationStyle = otherRange.SelectedValidationStyle;
        }

        public ValidationMode EffectiveValidationStyle
        {
            get { return effectiveValidationStyle; }
        }

        /// <summary>
        /// If the selected mode is not in the new set, SetBest picks among the candidates. That
        /// overrides the effective mode even when a fixed mode was selected.
        /// </summary>
        public HashSet<ValidationMode> AcceptedModes
        {
            get { return acceptedModes; }
            set
            {
                acceptedModes = value;

                if (!acceptedModes.Contains(validationStyle))
                {
                    SetBest();
                }
            }
        }

        /// <summary>
        /// Returns 0 when no cells were sampled. For example, 3 valid cells and 1 null cell give
        /// 75.
        /// </summary>
        public double PercentValidCells
        {
            get
            {
                if (NumNullCells + NumValidCells == 0) return 0;
                return 100.0 * NumValidCells / (NumNullCells + NumValidCells);
            }
        }

        /// <summary>
        /// Call after the samples are added. The candidate counts depend on the statistics computed
        /// just before them.
        /// </summary>
        public void UpdateRange()
        {
            lock (this)
            {
                if (variableAmbiental.ForceMinAcceptanceRangeToZero)
                {
                    ForcingAcceptanceMinToZero();
                }
                else
                {                 
                    GetMetricsFromCommonVariable();
                }

                // Rebuilds the candidate list from the fresh statistics and bounds.
                SetOutliersAcceptances();

                // Assigning the mode again reruns the setter, so Automatic is re-evaluated against
                // the new candidates.
                SelectedValidationStyle = validationStyle;
            }
        }


        /// <summary>
        /// Computes everything as for a normal variable, then pins the jackknife and custom
        /// minimums to 0. The original minimum stays at the sample minimum, and the tolerance
        /// minimum is pinned separately.
        /// </summary>
        private void ForcingAcceptanceMinToZero()
        {
            GetMetricsFromCommonVariable();

            JackKnifeRangeValues.JackKnifeMinValueCRIA = 0;
            JackKnifeRangeValues.JackKnifeMinValueDIVA = 0;
            _CustomMinValue = 0;
        }

        /// <summary>
        /// ResetStats runs first, so with no samples the statistics are empty and every limit is 0.
        /// </summary>
        private void GetMetricsFromCommonVariable()
        {
            ResetStats();

            if (ListOfFullValues != null && ListOfFullValues.Count != 0)
            {
                StatsValuesByCell = EstadisticosCalc.Estadisticos(ListOfValuesByCell);
                StatsAllValues = EstadisticosCalc.Estadisticos(ListOfFullValues);

                SetMaxValue(StatsAllValues.Maximo);
                SetMinValue(StatsAllValues.Minimo);

                // Both jackknife variants run over all valid values. When DetectOutliers returns
                // false, the bounds fall back to the sample minimum and maximum.
                if (!JackKnife_Outliers.DetectOutliers(ListOfFullValues, JackKnife_Outliers.OutliersJKMode.CRIA, out JackKnifeRangeValues.JackKnifeMinValueCRIA, out JackKnifeRangeValues.JackKnifeMaxValueCRIA))
                {
                    JackKnifeRangeValues.JackKnifeMaxValueCRIA = this.StatsAllValues.Maximo;
                    JackKnifeRangeValues.JackKnifeMinValueCRIA = this.StatsAllValues.Minimo;
                }
                if (!JackKnife_Outliers.DetectOutliers(ListOfFullValues, JackKnife_Outliers.OutliersJKMode.DIVA, out JackKnifeRangeValues.JackKnifeMinValueDIVA, out JackKnifeRangeValues.JackKnifeMaxValueDIVA))
                {
                    JackKnifeRangeValues.JackKnifeMaxValueDIVA = this.StatsAllValues.Maximo;
                    JackKnifeRangeValues.JackKnifeMinValueDIVA = this.StatsAllValues.Minimo;
                }
            }
            
        }

        /// <summary>
        /// With no data, a single Custom placeholder is added with zero accepted values. Otherwise
        /// the candidates are quartile fences (when quartiles exist), jackknife CRIA and jackknife
        /// DIVA, each counted over ListOfFullValues. Custom and Tolerance are never candidates when
        /// data exists.
        /// </summary>
        private void SetOutliersAcceptances()
        {
            OutlierModeAcceptances.Clear();

            if (ListOfFullValues == null || ListOfFullValues.Count == 0)
            {
                OutlierModeAcceptances.Add(new OutlierModeAcceptanceRec(ValidationMode.Custom, 0, null, 0,0));
            }
            else
            { 
                if (StatsAllValues.Cuartiles != null)
                {
                    double intervalCoef = 3.0;
                    // The fence uses coefficient 3.0 on the distance between the first and third
                    // entries of Cuartiles. For example, entries 10 and 20 give a span of 10 and
                    // the range [-20, 50].
                    double min = StatsAllValues.Cuartiles[0] - intervalCoef * (StatsAllValues.Cuartiles[2] - StatsAllValues.Cuartiles[0]);
                    double max = StatsAllValues.Cuartiles[2] + intervalCoef * (StatsAllValues.Cuartiles[2] - StatsAllValues.Cuartiles[0]);


                    int NumAcceptedValues = ListOfFullValues.Count( op => (op >= min && op <= max));

                    OutlierModeAcceptances.Add(new OutlierModeAcceptanceRec(ValidationMode.QuartileOutliers, NumAcceptedValues, intervalCoef, min, max));
                }

                {
                    double min = JackKnifeRangeValues.JackKnifeMinValueCRIA;
                    double max = JackKnifeRangeValues.JackKnifeMaxValueCRIA;

                    int NumAcceptedValues = ListOfFullValues.Count(op => (op >= min && op <= max));
                    OutlierModeAcceptances.Add(new OutlierModeAcceptanceRec(ValidationMode.JackKnifeOutliers, NumAcceptedValues, JackKnife_Outliers.OutliersJKMode.CRIA, min, max));
                }

                {
                    double min = JackKnifeRangeValues.JackKnifeMinValueDIVA;
                    double max = JackKnifeRangeValues.JackKnifeMaxValueDIVA;

                    int NumAcceptedValues = ListOfFullValues.Count(op => (op >= min && op <= max));
                    OutlierModeAcceptances.Add(new OutlierModeAcceptanceRec(ValidationMode.JackKnifeOutliers, NumAcceptedValues, JackKnife_Outliers.OutliersJKMode.DIVA, min, max));
                }
                
            }
        }

        /// <summary>
        /// Discards any hand-set custom limits in favour of the limits derived from the data.
        /// </summary>
        public void ResetCustomValues()
        {
            _CustomMaxValue = _OriginalMaxValue;
            _CustomMinValue = _OriginalMinValue;
        }

        public void ResetMaxValue()
        {
            _CustomMaxValue = _OriginalMaxValue;
        }

        public void ResetMinValue()
        {
            _CustomMinValue = _OriginalMinValue;
        }

        /// <summary>
        /// Sets both limits together, so a later ResetMaxValue has nothing to restore.
        /// </summary>
        public void SetMaxValue(double value)
        {
            _CustomMaxValue = value;
            _OriginalMaxValue = value;
        }

        public void SetMinValue(double value)
        {
            _CustomMinValue = value;
            _OriginalMinValue = value;
        }


        /// <summary>
        /// Changes only the custom limit, which Custom mode uses.
        /// </summary>
        public double CustomMaxValue
        {
            get
            {
                return _CustomMaxValue;
            }
            set
            {
                _CustomMaxValue = value;
            }
        }

        public double CustomMinValue
        {
            get
            {
                return _CustomMinValue;
            }
            set
            {
                _CustomMinValue = value;
            }
        }


        /// <summary>
        /// Changing the original limits moves the Tolerance range and the target of the reset
        /// methods.
        /// </summary>
        public double OriginalMaxValue
        {
            get
            {
                return _OriginalMaxValue;
            }
            set
            {
                _OriginalMaxValue = value;
            }
        }

        public double OriginalMinValue
        {
            get
            {
                return _OriginalMinValue;
            }
            set
            {
                _OriginalMinValue = value;
            }
        }


        /// <summary>
        /// One candidate range with its accepted-sample count. OutlierModeParams holds a double
        /// coefficient for quartile mode, an OutliersJKMode for jackknife mode, or null, and
        /// SetBestForCommonVar casts it according to the mode.
        /// </summary>
        private class OutlierModeAcceptanceRec
        {
            public ValidationMode OutlierValidationMode;
            public int NumAcceptedValues = 0;
            public object OutlierModeParams;

            public double MinLimit;
            public double MaxLimit;

            public OutlierModeAcceptanceRec(ValidationMode OutlierValidationMode, int NumAcceptedValues, object OutlierModeParams, double MinLimit, double MaxLimit)
            {
                this.OutlierValidationMode = OutlierValidationMode;
                this.NumAcceptedValues = NumAcceptedValues;
                this.OutlierModeParams = OutlierModeParams;
                this.MinLimit = MinLimit;
                this.MaxLimit = MaxLimit;
            }

            /// <summary>
            /// Used to break ties between candidates with the same count, with the wider range
            /// winning.
            /// </summary>
            public double AcceptedRangeSize
            {
                get
                {
                   return MaxLimit - MinLimit;
                }
            }
        }

        /// <summary>
        /// Both branches end in SetBestForCommonVar.
        /// </summary>
        private void SetBest()
        {
            if (variableAmbiental.ForceMinAcceptanceRangeToZero)
            {
                SetBestForcingMinAcceptanceRangeToZero();
            }
            else
            {
                SetBestForCommonVar();
            }
        }

        /// <summary>
        /// Starts from a Custom sentinel with count -1, so the first accepted candidate always
        /// replaces it. Higher counts win, and ties go to the wider range. For example, quartile 48
        /// over width 70, CRIA 50 over 30 and DIVA 50 over 40 select DIVA.
        /// </summary>
        private void SetBestForCommonVar()
        {
            // With no valid values there is no range to choose, whatever the candidate list holds.
            if (NumValidValues == 0)
            {
                effectiveValidationStyle = ValidationMode.None;
            }
            else if ( ( acceptedModes != null && OutlierModeAcceptances != null) && OutlierModeAcceptances.Count > 0 )
            {
                OutlierModeAcceptanceRec bestMode = new OutlierModeAcceptanceRec(ValidationMode.Custom , -1, null, 0,0);

                foreach (OutlierModeAcceptanceRec oma in OutlierModeAcceptances.Where( op => AcceptedModes.Contains(op.OutlierValidationMode)))
                {
                    if ( oma.NumAcceptedValues > bestMode.NumAcceptedValues ||
                        (oma.NumAcceptedValues == bestMode.NumAcceptedValues  && oma.AcceptedRangeSize > bestMode.AcceptedRangeSize)
                       )
                    {
                        bestMode = oma;
                    }
                }

                // If no candidate passed the AcceptedModes filter, the sentinel remains and Custom
                // takes effect.
                effectiveValidationStyle = bestMode.OutlierValidationMode;

                switch (bestMode.OutlierValidationMode)
                {
                    case ValidationMode.QuartileOutliers:
                        // The winner's parameter is copied so GetEffectiveAcceptedRange rebuilds
                        // exactly the counted range. Quartile mode sets 3.0 here.
                        IntercuartilOutlier = (double)bestMode.OutlierModeParams;
                        break;
                    case ValidationMode.JackKnifeOutliers:
                        JackKnifeOutlierMode = (JackKnife_Outliers.OutliersJKMode)bestMode.OutlierModeParams;
                        break;
                    default:
                        break;
                }

            }
            else
            {
                // Reached when acceptedModes is null or the candidate list is empty, as before the
                // first UpdateRange.
                effectiveValidationStyle = ValidationMode.Custom;
            }          
        }

        private void SetBestForcingMinAcceptanceRangeToZero()
        {
            SetBestForCommonVar();
        }


        /// <summary>
        /// Returns the stored CRIA bounds, with the minimum reported as 0 when the raster forces
        /// it.
        /// </summary>
        public void JackKnifeMinMaxCRIA(out double min, out double max)
        {
            min = JackKnifeRangeValues.JackKnifeMinValueCRIA;
            max = JackKnifeRangeValues.JackKnifeMaxValueCRIA;

            if (variableAmbiental.ForceMinAcceptanceRangeToZero)
            {
                min = 0;
            }
        }

        public void JackKnifeMinMaxDIVA(out double min, out double max)
        {
            min = JackKnifeRangeValues.JackKnifeMinValueDIVA;
            max = JackKnifeRangeValues.JackKnifeMaxValueDIVA;

            if (variableAmbiental.ForceMinAcceptanceRangeToZero)
            {
                min = 0;
            }
        }

        /// <summary>
        /// Widens the original span by TolerancePercent. For example, originals 10 and 30 at 1%
        /// give 9.8, and equal originals of 5 give 4.95. Equal originals of 0 give 0.
        /// </summary>
        public double GetMinTolerance()
        {
            if (variableAmbiental.ForceMinAcceptanceRangeToZero)
            {
                return 0;
            }

            double range = Math.Abs(OriginalMaxValue - OriginalMinValue);

            if (range > 0)
                return OriginalMinValue - range * TolerancePercent / 100.0;
            else
                return OriginalMinValue - Math.Abs(OriginalMinValue) * TolerancePercent / 100.0;                
        }

        /// <summary>
        /// Mirrors GetMinTolerance. For example, originals 10 and 30 at 1% give 30.2. This side is
        /// not pinned by the raster flag.
        /// </summary>
        public double GetMaxTolerance()
        {
            double range = Math.Abs(OriginalMaxValue - OriginalMinValue);

            if (range > 0)
                return OriginalMaxValue + range * TolerancePercent / 100.0;
            else
                return OriginalMaxValue + Math.Abs(OriginalMaxValue) * TolerancePercent / 100.0;
        }

        /// <summary>
        /// None returns (0,0) without error. Any mode other than Custom with no valid values
        /// throws. Quartile mode uses the current IntercuartilOutlier, which is 1.5 unless an
        /// Automatic choice set 3.0, and it needs the Cuartiles array to be present.
        /// </summary>
        public void GetEffectiveAcceptedRange(out double effectiveMin, out double effectiveMax)
        {
            effectiveMin = 0;
            effectiveMax = 0;

            if (EffectiveValidationStyle == ValidationMode.None)
                return;

            if (EffectiveValidationStyle != ValidationMode.Custom && NumValidValues == 0)
                throw new Exception("Cannot calculate GetEffectiveAcceptedRange with empty values");

            switch (effectiveValidationStyle)
            {
                case ValidationMode.QuartileOutliers:
                    double[] cuartiles = StatsAllValues.Cuartiles;
                    effectiveMin = cuartiles[0] - IntercuartilOutlier * (cuartiles[2] - cuartiles[0]);
                    effectiveMax = cuartiles[2] + IntercuartilOutlier * (cuartiles[2] - cuartiles[0]);
                    break;
                case ValidationMode.JackKnifeOutliers:

                    if (JackKnifeOutlierMode == JackKnife_Outliers.OutliersJKMode.CRIA)
                    {
                        effectiveMin = JackKnifeRangeValues.JackKnifeMinValueCRIA;
                        effectiveMax = JackKnifeRangeValues.JackKnifeMaxValueCRIA;
                    }
                    else
                    {
                        effectiveMin = JackKnifeRangeValues.JackKnifeMinValueDIVA;
                        effectiveMax = JackKnifeRangeValues.JackKnifeMaxValueDIVA;
                    }

                    break;
                case ValidationMode.Custom:

                    effectiveMin = CustomMinValue;
                    effectiveMax = CustomMaxValue;

                    break;
                case ValidationMode.Tolerance:

                    effectiveMin = GetMinTolerance();
                    effectiveMax = GetMaxTolerance();
                    break;
            }

            // Applied after every mode, so a forced raster always reports a minimum of 0.
            if (variableAmbiental.ForceMinAcceptanceRangeToZero)
            {
                effectiveMin = 0;
            }
        }

        /// <summary>
        /// Both limits are inclusive. The None check runs first because GetEffectiveAcceptedRange
        /// would otherwise return (0,0) silently.
        /// </summary>
        public bool IsValidValue(double value)
        {
            if (effectiveValidationStyle == ValidationMode.None)
                throw new Exception("Error EnvironmentalVarRange.IsValidValue cannot be done with effectiveValidationStyle == ValidationMode.None");

            double min = 0;
            double max = 0;

            GetEffectiveAcceptedRange(out min, out max);

            return (value >= min && value <= max);

        }

        /// <summary>
        /// The bounds start inverted, so a range read before any computation contains no finite
        /// value. Reset restores that state.
        /// </summary>
        private class JackKnifeRanges
        {
            public double JackKnifeMaxValueCRIA = double.MinValue;
            public double JackKnifeMinValueCRIA = double.MaxValue;
            public double JackKnifeMaxValueDIVA = double.MinValue;
            public double JackKnifeMinValueDIVA = double.MaxValue;

            public void Reset()
            {
                JackKnifeMaxValueCRIA = double.MinValue;
                JackKnifeMinValueCRIA = double.MaxValue;
                JackKnifeMaxValueDIVA = double.MinValue;
                JackKnifeMinValueDIVA = double.MaxValue;
            }
        }

    }
}
