using System.IO;
using TorleNo;

namespace Tests
{
    /// <summary>
    /// The habitat world that the area tests share: every 1-degree cell of lon 0..4, lat 0..4 is land. It is the
    /// same for all of them because the areas cache (AreasDBCache) keeps the first habitat-areas database it opens
    /// for the whole test run, so that database also stays when a test's folder is cleared.
    /// </summary>
    internal static class LandWorld
    {
        /// <summary>Map properties over dataFolder, whose habitat-areas database is made as the land world.</summary>
        public static MapProperties Create(string dataFolder)
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dataFolder;
            ModestHighRasterizedDB habitats = ModestHighRasterizedDB.CreateHPRasterDB(mp.HabitatAreasDB, 1);
            for (int lon = 0; lon < 4; lon++)
                for (int lat = 0; lat < 4; lat++)
                    habitats.InsertCell(new HPDegreeRasterCell(HPDegreeRasterCell.GetCellIDFromCoords(lon + 0.5, lat + 0.5), PolygonType.Land, true, null), true);
            return mp;
        }

        /// <summary>Deletes every file below dataFolder but its habitat-areas database.</summary>
        public static void DeleteAllButHabitatAreas(string dataFolder)
        {
            string keep = Path.GetFullPath(new MapProperties { DataFolder = dataFolder }.HabitatAreasDB);
            foreach (string file in Directory.GetFiles(dataFolder, "*", SearchOption.AllDirectories))
                if (Path.GetFullPath(file) != keep) try { File.Delete(file); } catch { }
        }
    }
}
