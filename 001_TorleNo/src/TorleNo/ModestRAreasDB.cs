using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorleNo
{
    /// <summary>
    /// Base de datos de áreas de hábitats por celda de 1ºx1º (MapProperties.HabitatAreasDB).
    /// Guarda las celdas igual que la BD de alta precisión (una HPDegreeRasterCell por celda 0..64799);
    /// las áreas en km2 de cada minuto salen de los pixels de cada hábitat en la celda.
    /// </summary>
    public class ModestRAreasDB : ModestHighRasterizedDB
    {
        public const int NUMCELLS = 360 * 180;
        private const string WORLDAREASKEY = "WorldAreasSummary";

        public ModestRAreasDB(string file) : base(file)
        {
        }

        /// <summary>
        /// Lee de la BD la celda de 1º con un identificador dado (sin caché: AreasDBCache tiene la suya)
        /// </summary>
        public HPDegreeRasterCell GetAreasCell(long cellId)
        {
            if (cellId < 0 || cellId >= NUMCELLS) throw new ArgumentOutOfRangeException("cellId");
            return UnCachedGetHPRasterCell((int)cellId);
        }

        /// <summary>
        /// Lee todas las celdas de la BD en un array indexado por el identificador de celda (null si la celda falta)
        /// </summary>
        public HPDegreeRasterCell[] GetFullAreas()
        {
            HPDegreeRasterCell[] result = new HPDegreeRasterCell[NUMCELLS];
            for (int cellId = 0; cellId < NUMCELLS; cellId++)
            {
                if (CellExists(cellId)) result[cellId] = UnCachedGetHPRasterCell(cellId);
            }
            return result;
        }

        /// <summary>
        /// Área en km2 de cada hábitat en una celda de 1º, suma de las de sus 60x60 minutos
        /// </summary>
        private static Dictionary<PolygonType, double> GetCellAreas(HPDegreeRasterCell cell)
        {
            Dictionary<PolygonType, double> result = new Dictionary<PolygonType, double>();
            ZoneInMinuteCells bounds = cell.CellBounds();
            for (int lat = bounds.MinuteDown; lat < bounds.MinuteUp; lat++)
            {
                if (cell.Full)
                {
                    // celda llena de un solo hábitat: toda la fila de 60 minutos es de ese tipo
                    Dictionary<PolygonType, double> areaMinuto = cell.GetHabitatAreasAtMinuteCellM(bounds.MinuteLeft, lat);
                    if (!result.ContainsKey(cell.DefaultPolyType)) result.Add(cell.DefaultPolyType, 0);
                    result[cell.DefaultPolyType] += areaMinuto[cell.DefaultPolyType] * (bounds.MinuteRight - bounds.MinuteLeft);
                    continue;
                }
                for (int lon = bounds.MinuteLeft; lon < bounds.MinuteRight; lon++)
                {
                    foreach (KeyValuePair<PolygonType, double> area in cell.GetHabitatAreasAtMinuteCellM(lon, lat))
                    {
                        if (!result.ContainsKey(area.Key)) result.Add(area.Key, 0);
                        result[area.Key] += area.Value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Área total en km2 de cada hábitat en todo el mundo. Se calcula una vez y se guarda en el diccionario de la BD.
        /// </summary>
        public static Dictionary<PolygonType, double> GetWorldAreasSummary(MapProperties mapProperties)
        {
            ModestRAreasDB areasDB = new ModestRAreasDB(mapProperties.HabitatAreasDB);
            Dictionary<PolygonType, double> result = areasDB.GetDataFromDictionary(WORLDAREASKEY) as Dictionary<PolygonType, double>;
            if (result != null) return result;

            result = new Dictionary<PolygonType, double>();
            object lockResult = new object();
            Parallel.For(0, NUMCELLS, cellId =>
            {
                if (!areasDB.CellExists(cellId)) return;
                Dictionary<PolygonType, double> cellAreas = GetCellAreas(areasDB.UnCachedGetHPRasterCell(cellId));
                lock (lockResult)
                {
                    foreach (KeyValuePair<PolygonType, double> area in cellAreas)
                    {
                        if (!result.ContainsKey(area.Key)) result.Add(area.Key, 0);
                        result[area.Key] += area.Value;
                    }
                }
            });
            areasDB.InsertDatainDiccionary(WORLDAREASKEY, result);
            return result;
        }
    }
}
