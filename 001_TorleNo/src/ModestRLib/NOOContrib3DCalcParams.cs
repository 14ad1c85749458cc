using System;
using System.Collections.Generic;
using System.Linq;
using TorleNo;
using MathUtils;

namespace ModestRLib
{
    //Almacena todos los parámetros de cálculo de un análisis contribucional
    public class NOOContrib3DCalcParams
    {
        //Lista con opciones de controlar comportamiento de cálculo en NOOContrib
        public enum SamplesZValueModes { UseOccurrencesWithZOnly, UseCustomForAll, UseMeanEnvVarForAll, UseMeanForAll, UseMeanZForOccurrencesWithZOnly,
            UseMeanEnvVarForOccurrencesWithZOnly, UseCustomForOccurrencesWithZOnly, UseMeanZForOccurrencesWithMissingZ, UseMeanEnvVarForOccurrencesWithMissingZ,
            UseCustomForOccurrencesWithMissingZ}
        public enum RangeAdjustMode { Strict, Nearest}
        public enum ZMeaning { Depth, Date_Time, Year, OtherZValue, Custom }
        //
        //Tipo de operación
        private enum internProcessMode { Contribution, Kernel}
        //Modo seleccionado para asignar Z a las muestras
        public SamplesZValueModes ZValueMode;
        //Rango de Z usado en el cálculo
        public NumericRangeD ZCalculationRange;
        //Muestras con Z
        public List<Point3D> SamplesWithZValue = null;
        //Valores en muestras sin Z, se usarán sólo para sacar capa media
        public List<Point3D> SamplesForMeanEnvLayer = null;
        //
        //Indica si el modo usa un valor Z personalizado
        public static bool UseCustomValue(SamplesZValueModes v)
        {
            return v == SamplesZValueModes.UseCustomForAll || v == SamplesZValueModes.UseCustomForOccurrencesWithZOnly
                || v == SamplesZValueModes.UseCustomForOccurrencesWithMissingZ;
        }
        //Número total de muestras
        public int TotalSamples
        {
            get
            {
                int n = 0;
                if (SamplesWithZValue != null) n = SamplesWithZValue.Count;
                if (SamplesForMeanEnvLayer != null) n += SamplesForMeanEnvLayer.Count;
                return n;
            }
        }
        //Lista de muestras completas
        public List<Point3D> FullSamplesList
        {
            get
            {
                List<Point3D> lr = new List<Point3D>();
                if (SamplesWithZValue != null) lr.AddRange(SamplesWithZValue);
                if (SamplesForMeanEnvLayer != null) lr.AddRange(SamplesForMeanEnvLayer);
                return lr;
            }
        }
        //Listado de muestras para valorar contribución. Incluye SamplesWithZvalue y SamplesForMeanEnvLayer en su caso
        public List<Point3D> SamplesForContribution
        {
            get
            {
                if (RequiresMeanEnvLayer)
                {
                    //Puede que samplesZWithZ sea null, por eso hacemos esto
                    if (SamplesWithZValue == null) SamplesWithZValue = new List<Point3D>();
                    SamplesWithZValue.AddRange(SamplesForMeanEnvLayer);
                    SamplesForMeanEnvLayer = null;
                }
                return SamplesWithZValue;
            }
        }

        //Indica si se requiere capa media o no
        public bool RequiresMeanEnvLayer { get { return SamplesForMeanEnvLayer != null && SamplesForMeanEnvLayer.Any(); } }
        //
        //Variables 3D actualizadas con capa media, si la hubiera
        public Rasters.Raster3DDataset ContributionSelected3DVars
        {
            get
            {
                //Clonación incompleta sólo de algunas propiedades
                Rasters.Raster3DDataset lr = _Selected3DVars.ShallowCopy();
                lr = lr.GetRaster3DSetForZValueRange(ZCalculationRange);
                if (RequiresMeanEnvLayer)
                {
                    foreach (var vmean in getMeanRastersByOriginalVar() ) 
                    {
                        vmean.ZValue = _ZforMeanLayers;
                        var v = lr.First(x => x.Name == vmean.Name);
                        //Si no hay ningún sample con Z, en vez de fijar un valor, lo limpiamos
                        //con lo que quedará vacío, que es justo lo que queremos
                        if (SamplesWithZValue == null || SamplesWithZValue.Count == 0) { v.ClearAllLayers(); }
                        v.Add(_ZforMeanLayers, vmean);
                    }
                }
                return lr;
            }
        }
        //
        private Rasters.Raster3DDataset _Selected3DVars;
        private Rasters.Raster3DDataset _Original3DVars;
        public Rasters.Raster3DDataset Original3DVars { get { return _Original3DVars; } }
        //
        public enum CELZRangeMode { UseFullLayer, UseOccurrencesZRange, UseCustom}
        public enum ContribLayerSelection { UseAllLayers, UseOnlyWithOccurrences}
        //Modo de selección de variables 3d
        public ContribLayerSelection ContribLayerSelectionMode;
        //
        #region selector de los 3D con ese mismo nombre por si hay que reemplazar alguna

        public void ReplaceVarsByName(Rasters.Raster3DDataset newvars)
        {
            if (newvars == null || newvars.Count != Original3DVars.Count) throw new Exception("Error NOOContrib3DCalcParams:ReplaceVarsByName. Cannot replace by a list with a different number of vars");
            if (newvars.Exists(v => !Original3DVars.Exists(v2 => v2.Name == v.Name))) throw new Exception("Error NOOContrib3DCalcParams:ReplaceVarsByName. Some vars don't have the same names");
            _Original3DVars = newvars;
            _MeanRastersByVar = null;
            if (_Selected3DVars.Any())
            {
                var lz = _Selected3DVars.First().ZValueList;
                _Selected3DVars = newvars.GetRaster3DSetForZValueList(lz, true);
            }
        }
        public void ReplaceVarsBy (Rasters.Raster3DDataset newvars)
        {
            if (newvars == null || newvars.Count != Original3DVars.Count) throw new Exception("Error NOOContrib3DCalcParams:ReplaceVarsByName. Cannot replace by a list with a different number of vars");
            _Original3DVars = newvars;
            _MeanRastersByVar = null;
            if (_Selected3DVars.Any())
            {
                var lz = _Selected3DVars.First().ZValueList;
                _Selected3DVars = newvars.GetRaster3DSetForZValueList(lz, true);
            }
        }

        #endregion
        //Medias de las variables medioambientales, para calcular la capa media
        private List<Rasters.IRaster2D> _MeanRastersByVar = null;
        public List<Rasters.IRaster2D> getMeanRastersByOriginalVar()
        {
            if (Original3DVars == null) return null;
            if (_MeanRastersByVar == null)
            {
                _MeanRastersByVar = Original3DVars.GetMeanRastersForRange(ZCalculationRange);
            }
            return _MeanRastersByVar;
        }
        //
        //Valor sintético para todos los layers que no tienen Z, si el modo se usa para eso
        private double _ZforMeanLayers;
        //Permite al usuario aplicar máscaras sobre las capas de contribución
        public bool ApplyMaskToContribVars;
        //Indica si una muestra tiene valor distinto de null con el modo indicado
        public static bool SampleZIsNull(MapFillSampleOperation sample, ZMeaning zMeaning)
        {
            switch (zMeaning)
            {
                case ZMeaning.Depth: return double.IsNaN(sample.Depth);
                case ZMeaning.Date_Time: return sample.EventDate == null;
                case ZMeaning.Year: return sample.EventDate == null;
                case ZMeaning.OtherZValue: return double.IsNaN(sample.OtherZvalue);
                default: return true;
            }
        }
        //Indica si una muestra está dentro de un rango
        public static bool SampleZInRange(MapFillSampleOperation sample, ZMeaning zMeaning, NumericRangeD ZRange)
        {
            switch (zMeaning)
            {
                case ZMeaning.Depth: return ZRange.Contains(sample.Depth);
                case ZMeaning.Date_Time: return ZRange.Contains(sample.EventDate.Ticks());
                case ZMeaning.Year: return ZRange.Contains(sample.EventDate.Year);
                case ZMeaning.OtherZValue: return ZRange.Contains(sample.OtherZvalue);
                default: return true;
            }
        }
        //Devuelve el valor de una muestra según el modo indicado. No sirve para el modo custom (lanza excepción)
        public static double SampleZValue(MapFillSampleOperation sample, ZMeaning zMeaning)
        {
            switch (zMeaning)
            {
                case ZMeaning.Depth: return sample.Depth;
                case ZMeaning.Date_Time: return sample.EventDate.Ticks();
                case ZMeaning.Year: return sample.EventDate.Year;
                case ZMeaning.OtherZValue: return sample.OtherZvalue;
                default: throw new Exception($"Error SampleZIsNull: cannot use Custom with this method");
            }
        }
        //
        //Devuelve la lista de muestras que pueden usarse para el cálculo contribucional
        public static List<MapFillSampleOperation> GetUsableSamples (MapMacroOperationList operationList, ZMeaning zMeaning, SamplesZValueModes samplesZMode,
            bool allowDuplicated, NumericRangeD ZRange)
        {
            var lr = operationList.GetSampleOps(true);
            if (lr == null) return null;
            //En caso de todos como custom, devolvemos todas
            if (samplesZMode == SamplesZValueModes.UseCustomForAll) { return lr; }
            //Si hay que dejar fuera las que no tienen Z, lo hacemos
            if (samplesZMode == SamplesZValueModes.UseCustomForOccurrencesWithZOnly)
            {
                lr = lr.Where(c=>!SampleZIsNull(c,zMeaning)).ToList();
                return lr;
            }
            //Filtramos por rango para borrar ocurrencias fuera del mismo
            if (ZRange != null)
            {
                lr = lr.Where(c => SampleZIsNull(c, zMeaning) || SampleZInRange(c, zMeaning, ZRange)).ToList();
            }
            //Y ahora borramos los duplicados
            if (!allowDuplicated)
            {
                HashSet<Point3D> lh = new HashSet<Point3D>();
                List<MapFillSampleOperation> lf = new List<MapFillSampleOperation>();
                foreach (var a in lr)
                {
                    Point3D p = new Point3D(a.PointSampleD.X, a.PointSampleD.Y, double.MinValue);
                    if (!SampleZIsNull(a, zMeaning)) p.Z = SampleZValue(a, zMeaning);
                    //Redondeamos el Z a 5 decimales
                    p.RoundTo(5);
                    if (!lh.Contains(p))
                    {
                        lh.Add(p);
                        lf.Add(a);
                    }
                }
                lr = lf;
            }
            return lr;
        }

        //Calcula y rellena los valores de los parámetros necesarios para los cálculos en contribución
        //operationList: listado de operaciones completo
        //zMeaning: indica qué criterio ha de seguirse para clasificar en el Z cada muestra
        //SelectedZValueMode: indica qué estrategia seguir para calcular el Z de las muestras que no tienen asignado alguno
        //ZCustomValue: si alguna operación del listado contiene un Z a NaN, decidimos cuál es su Z.
        //contribLayerSelection: al crear el raster 3D contribucional, indica qué layer se usa en cada par XY. Si UseOnlyWithOcurrences cada muestra
        //                       usará layers distintos
        //lista3DVars: listado de variables EA que vamos a usar en el problema contribucional
        public static NOOContrib3DCalcParams GetContrib3DCalcParams(MapMacroOperationList operationList, ZMeaning zMeaning, SamplesZValueModes SelectedZValueMode,
            NumericRangeD ZRange, double ZCustomValue, ContribLayerSelection contribLayerSelection, Rasters.Raster3DDataset lista3DVars, 
            bool ApplyMaskToContribVars)
        {
            return getParams(internProcessMode.Contribution, operationList, zMeaning, SelectedZValueMode, ZRange, ZCustomValue, contribLayerSelection, 
                lista3DVars, ApplyMaskToContribVars);
        }

        public static NOOContrib3DCalcParams GetKernel3DCalcParams(MapMacroOperationList operationList, ZMeaning zMeaning, SamplesZValueModes SelectedZValueMode,
            NumericRangeD ZRange, double ZCustomValue)
        {
            return getParams(internProcessMode.Kernel, operationList, zMeaning, SelectedZValueMode, ZRange, ZCustomValue, 
                ContribLayerSelection.UseAllLayers, null, false);
        }
        //Obtiene los parámetros correspondientes
        private static NOOContrib3DCalcParams getParams (internProcessMode mode, MapMacroOperationList operationList, 
            ZMeaning zMeaning, SamplesZValueModes SelectedZValueMode,
            NumericRangeD ZRange, double ZCustomValue, ContribLayerSelection contribLayerSelection, Rasters.Raster3DDataset lista3DVars, 
            bool ApplyMaskToContribVars)
        {
            NOOContrib3DCalcParams lr = new NOOContrib3DCalcParams();
            lr.ApplyMaskToContribVars = ApplyMaskToContribVars;
            lr.ContribLayerSelectionMode = contribLayerSelection;
            lr.ZValueMode = SelectedZValueMode;
            lr.ZCalculationRange = ZRange;
            //Listado final
            List<MapFillSampleOperation> lista = GetUsableSamples(operationList, zMeaning, SelectedZValueMode,
                mode == internProcessMode.Kernel, ZRange);
            List<MapFillSampleOperation> listaNull = lista.Where(c => SampleZIsNull(c, zMeaning)).ToList();
            List<MapFillSampleOperation> listaNotNull = lista.Where(c => !SampleZIsNull(c, zMeaning)).ToList();
            //
            lr._ZforMeanLayers = getZMeans(ZRange);
            //Según el modo que se haya seleccionado para Z, calculamos todo
            switch (SelectedZValueMode)
            {
                //Da igual el modo que se haya escogido para la Z. Se usará valor custom
                case SamplesZValueModes.UseCustomForAll:
                    lr.SamplesWithZValue = lista.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, ZCustomValue)).ToList();
                    break;
                //Sólo las que tienen Z, a las que se asigna el valor custom
                case SamplesZValueModes.UseCustomForOccurrencesWithZOnly:
                    lr.SamplesWithZValue = listaNotNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, ZCustomValue)).ToList();
                    break;
                //Se usa valor custom para las que no tienen Z y las que tienen conservan su Z
                case SamplesZValueModes.UseCustomForOccurrencesWithMissingZ:
                    lr.SamplesWithZValue = listaNotNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, SampleZValue(s, zMeaning))).ToList();
                    lr.SamplesWithZValue.AddRange(listaNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, ZCustomValue)));
                    break;
                //Sólo las que tienen Z, con su propio valor
                case SamplesZValueModes.UseOccurrencesWithZOnly:
                    lr.SamplesWithZValue = listaNotNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, SampleZValue(s, zMeaning))).ToList();
                    break;
                //Todas las muestras se valoran contra la capa media
                case SamplesZValueModes.UseMeanEnvVarForAll:
                    lr.SamplesForMeanEnvLayer = lista.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, lr._ZforMeanLayers)).ToList();
                    break;
                //Calculamos la media de todas las muestras CON Z y se la asignamos a todas las muestras del listado
                case SamplesZValueModes.UseMeanForAll:
                    if (listaNotNull != null && listaNotNull.Count > 0)
                    {
                        double MeanZ = listaNotNull.Sum(c=>SampleZValue(c,zMeaning)) / listaNotNull.Count;
                        lr.SamplesWithZValue = lista.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, MeanZ)).ToList();
                    }
                    break;
                //Calculamos la media de todas las muestras CON Z y se la asignamos sólo a ellas
                case SamplesZValueModes.UseMeanZForOccurrencesWithZOnly:
                    if (listaNotNull != null && listaNotNull.Count > 0)
                    {
                        double MeanZ = listaNotNull.Sum(c => SampleZValue(c, zMeaning)) / listaNotNull.Count;
                        lr.SamplesWithZValue= listaNotNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, MeanZ)).ToList();
                    }
                    break;
                //Igual que el anterior pero en vez de calcular las medias de las Z, calcualmos la media de los layers
                case SamplesZValueModes.UseMeanEnvVarForOccurrencesWithZOnly:
                    if (listaNotNull != null && listaNotNull.Count > 0)
                    {
                        lr.SamplesForMeanEnvLayer = listaNotNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, lr._ZforMeanLayers)).ToList();
                    }
                    break;
                //Las que tienen Z conservan su valor
                case SamplesZValueModes.UseMeanZForOccurrencesWithMissingZ:
                    lr.SamplesWithZValue = listaNotNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, SampleZValue(s, zMeaning))).ToList();
                    //Calculamos la media de los que sí tienen Z y se la asignamos sólo a las que no tienen
                    if (listaNotNull != null && listaNotNull.Count > 0)
                    {
                        double MeanZ = listaNotNull.Sum(c => SampleZValue(c, zMeaning)) / listaNotNull.Count;
                        lr.SamplesWithZValue.AddRange(listaNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, MeanZ)));
                    }
                    break;
                //Igual que el anterior, pero la media se guarda en una capa, la capa media, para ser usada por NOO
                case SamplesZValueModes.UseMeanEnvVarForOccurrencesWithMissingZ:
                    lr.SamplesWithZValue = listaNotNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, SampleZValue(s, zMeaning))).ToList();
                    if (listaNull != null && listaNull.Count > 0)
                    {
                        lr.SamplesForMeanEnvLayer = listaNull.Select(s => new Point3D(s.PointSampleF.X, s.PointSampleF.Y, lr._ZforMeanLayers)).ToList();
                    }
                    break;
            }
            if (mode == internProcessMode.Contribution)
            {
                //Si el SamplesWithZValue contiene puntos repetidos, los filtramos
                if (lr.SamplesWithZValue != null) lr.SamplesWithZValue = lr.SamplesWithZValue.Distinct().ToList();
                if (lr.SamplesForMeanEnvLayer != null) lr.SamplesForMeanEnvLayer = lr.SamplesForMeanEnvLayer.Distinct().ToList();
                //
                //desde la lista de variables crea raster3dData
                if (lista3DVars != null)
                {
                    lr._Original3DVars = lista3DVars;
                    lr._Selected3DVars = lista3DVars.ShallowCopy();
                    if (contribLayerSelection == ContribLayerSelection.UseOnlyWithOccurrences)
                    {
                        if (lr.SamplesWithZValue != null && lr.SamplesWithZValue.Count > 0)
                        {
                            lr._Selected3DVars = new Rasters.Raster3DDataset();
                            HashSet<double> lZValues = new HashSet<double>();
                            foreach (var s3d in lr.SamplesWithZValue)
                            {
                                //Todas las capas 3D tendrán las mismas talla, resolución y extent en Z
                                lZValues.Add (lista3DVars[0].GetNearestZForZValue(s3d.Z));
                            }
                            lr._Selected3DVars = lista3DVars.GetRaster3DSetForZValueList(lZValues, true);
                        }
                    }
                }
            }
            return lr;
        }
        //Calcula el valor que se asignará en las muestras con valores NaN en Z, cuando se decida darles una Z.
        private static double getZMeans (NumericRangeD ZRange)
        {
            //Lo situamos en el doble del máximo más tres veces la talla, y si no es válido 
            //lo situamos por debajo del mínimo en cinco veces la talla. Por último, en caso de que no, lo convertimos
            //en el máximo posible
            double val = ZRange.Max * 2 + ZRange.Size * 3;
            if(double.IsInfinity(val) || double.IsNaN(val) || ZRange.Contains(val) || ZRange.Size > val - ZRange.Max)
            {
                val = ZRange.Min - Math.Abs(ZRange.Max-ZRange.Min)*5;
            }
            if (double.IsInfinity(val) || double.IsNaN(val) || ZRange.Contains(val))
            {
                val = double.MaxValue;
            }
            return val;
        }
        //
        //
    }
}
