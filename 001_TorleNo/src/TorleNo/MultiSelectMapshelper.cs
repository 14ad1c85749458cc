/*
 * Loads species maps by id from a database, turns each into a macro operation list, and then
 * merges them into one, returns them paired with optional raster data, or merges them per taxonomy
 * group. Each loader opens the database through ModestRDB.GetModestRDB, walks the id set while
 * posting progress to ActiveWaitForm and polling its Cancel flag, and reports a cancel through the
 * out parameter with a null result. The CreateCustomMapsList overloads then give each list a color
 * and a backward diagonal hatch for display, and CreateCustomMap routes a single list through the
 * dictionary overload.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModestRLib;
using ModestRLib.ColorUtils;

namespace TorleNo
{
    public class MultiSelectMapshelper
    {
        public static MapMacroOperationList GetMergedSelectedMaps(Form owner, string databaseFile, HashSet<long> selectedMapsList, MapProperties mapProperties, bool showProgress, bool allowCancel, out bool Canceled)
        {
            Canceled = false;
            var modestRdb = ModestRDB.GetModestRDB(owner, databaseFile, mapProperties, true);
            var mergedSelectionsList = new MapMacroOperationList();
            var inc = 0;
            foreach (var mapid in selectedMapsList)
            {
                var map = modestRdb.GetSpeciesMap(mapid);
                if (showProgress)
                {
                    // Cancel is polled inside the loop only when showProgress is true; without
                    // progress it is checked just once, after every map has been read.
                    if(ActiveWaitForm.Cancel)
                    {
                        Canceled = true;
                        return null;
                    }
                    ActiveWaitForm.SetPanelProgressBar("Reading " + map.TaxonomiaEspecie.Especie + " (" + inc + " of " + selectedMapsList.Count + ")", selectedMapsList.Count, inc, allowCancel, allowCancel);
                }
                inc++;
                // The database name passed here is the one reported by the opened database object,
                // while the other loaders pass databaseFile directly.
                mergedSelectionsList.AddOpList(map.GetMapMacroFile(mapProperties, modestRdb.GetDBFileName()));                
            }
            if (ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }

            // Merging runs only for two or more maps; a single map skips it and goes straight to
            // consolidation.
            if (selectedMapsList.Count > 1)
            {
                ActiveWaitForm.RefreshWaitForm2("Merging maps", "Merging maps. Please wait...", false, false);
                TaskUtils.RunTaskWithWorkingBar(new Task(()=>
                {
                    mergedSelectionsList.MergeSelections();
                }), "Merging maps. Please wait...");
            }
            // Consolidation runs in every non-cancelled case, including an empty id set, which
            // yields an empty consolidated list.
            mergedSelectionsList.ConsolidateThis();
            mergedSelectionsList.DatabaseFile = databaseFile;
            return mergedSelectionsList;
        }

        public static Dictionary<MapMacroOperationList, RasteredMapData> GetSelectedMaps(Form owner, string databaseFile, HashSet<long> selectedMapsList, MapProperties mapProperties, bool LoadRasteredMaps, bool showProgress, bool allowCancel, out bool Canceled)
        {
            Canceled = false;
            // The operation lists themselves are the keys, so callers reach the raster data by the
            // list object returned for each map.
            var speciesMaps = new Dictionary<MapMacroOperationList, RasteredMapData>();
            var modestRdb = ModestRDB.GetModestRDB(owner, databaseFile, mapProperties, true);
            var inc = 0;
            foreach (var mapid in selectedMapsList)
            {
                var map = modestRdb.GetSpeciesMap(mapid);
                if (showProgress)
                {
                    if (ActiveWaitForm.Cancel)
                    {
                        Canceled = true;
                        return null;
                    }
                    ActiveWaitForm.SetPanelProgressBar("Reading " + map.TaxonomiaEspecie.Especie + " (" + inc + " of " + selectedMapsList.Count + ")", selectedMapsList.Count, inc, allowCancel, allowCancel);
                }
                inc++;
                if (LoadRasteredMaps)
                {
                    // Raster data is loaded only for maps that report themselves processed for
                    // these properties; unprocessed maps, and every map when LoadRasteredMaps is
                    // false, get a null value.
                    if(map.EstaProcesado(mapProperties))
                        speciesMaps.Add(map.GetMapMacroFile(mapProperties, databaseFile), new RasteredMapData(map.TaxonomiaEspecie.Especie, map.GetRasterData(), map.AreaData));
                    else
                        speciesMaps.Add(map.GetMapMacroFile(mapProperties, databaseFile), null);
                }
                else speciesMaps.Add(map.GetMapMacroFile(mapProperties, databaseFile), null);
            }
            if (ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }
            return speciesMaps;
        }

        public static List<CustomizableMapMacroOpList> CreateCustomMapsList(Dictionary<MapMacroOperationList, RasteredMapData> mapList, MapProperties mapProperties)
        {
            var customSpeciesMaps = new List<CustomizableMapMacroOpList>();
            if (mapList == null || mapList.Count == 0) return customSpeciesMaps;

            var initcolor = 260;
            var finalcolor = 0;
            var initSaturation = (float)0.8;
            var finalSaturation = (float)1;
            var initIllumination = (float)0.8;
            var finalIllumination = (float)1;

            // One more color than maps is requested along the hue range from 260 to 0; for 3 maps,
            // 4 colors are made and the maps take indices 0, 1 and 2 in key order.
            var colorshift = ColorScale.GetColorRange(initcolor, finalcolor, initSaturation, finalSaturation, initIllumination, finalIllumination, mapList.Count + 1, false);
            var inc = 0;
            foreach (var map in mapList.Keys)
            {
                var color = colorshift[inc];
                // The index wraps back to 0 after the last array slot, so the lookup never runs
                // past the color array.
                inc = inc < colorshift.Length - 1 ? inc + 1 : 0;
                var customMap = new CustomizableMapMacroOpList(map, mapProperties);
                customMap.CustomProperties.SetMainColor(color);
                customMap.CustomProperties.SetMainBrushStyle(HatchStyle.BackwardDiagonal);
                customMap.RasteredMapDataRecord = mapList[map];              

                customSpeciesMaps.Add(customMap);
            }
            return customSpeciesMaps;
        }

        public static List<CustomizableMapMacroOpList> CreateCustomMapsList(List<MapMacroOperationList> mapList, MapProperties mapProperties)
        {
            var customSpeciesMaps = new List<CustomizableMapMacroOpList>();
            if (mapList == null || mapList.Count == 0) return customSpeciesMaps;

            // The scale spans 0 to Count + 2 and is read starting at a random point, so repeated
            // calls give differently colored sets.
            var colorscale = new ColorScale(0, mapList.Count + 2, ColorScale.Style.HeatScale);
            Random rand = new Random();
            int inc = rand.Next((int)colorscale.MaxValue);
            foreach (var map in mapList)
            {
                var color = colorscale.GetColorScale(inc);
                // The index climbs by one until it reaches MaxValue and then restarts at 0,
                // cycling through the scale.
                inc = inc < colorscale.MaxValue ? inc + 1 : 0;
                var customMap = new CustomizableMapMacroOpList(map, mapProperties);
                customMap.CustomProperties.SetMainColor(color);
                customMap.CustomProperties.SetMainBrushStyle(HatchStyle.BackwardDiagonal);
                // This overload has no raster data to attach, so every custom map gets a null
                // record.
                customMap.RasteredMapDataRecord = null;

                customSpeciesMaps.Add(customMap);
            }
            return customSpeciesMaps;
        }

        public static CustomizableMapMacroOpList CreateCustomMap(MapMacroOperationList map, MapProperties mapProperties)
        { 
            if (map == null) return null;
            var mapDict = new Dictionary<MapMacroOperationList, RasteredMapData>();
            mapDict.Add(map, null);
            // A one-entry dictionary yields a one-element list, so index 0 is the custom map for
            // this list, colored with the first color of the range and without raster data.
            return CreateCustomMapsList(mapDict, mapProperties)[0];
        }

        public static Dictionary<string,MapMacroOperationList> GetGroupedSelectedMaps(Form owner, string databaseFile, HashSet<long> selectedMapsList, TaxonomyLevel grouplevel, MapProperties mapProperties, bool showProgress, bool allowCancel, out bool Canceled)
        {
            Canceled = false;
            var modestRdb = ModestRDB.GetModestRDB(owner, databaseFile, mapProperties, true);
            var mapsResult = new Dictionary<string, MapMacroOperationList>();
            var ungroupedMaps = new List<MapMacroOperationList>();
            var inc = 0;

            // An empty id set returns null with Canceled left false, which callers can tell apart
            // from a cancel.
            if (selectedMapsList.Count == 0) return null;
            foreach (var mapid in selectedMapsList)
            {
                var map = modestRdb.GetSpeciesMap(mapid);
                if (showProgress)
                {
                    if (ActiveWaitForm.Cancel)
                    {
                        Canceled = true;
                        return null;
                    }
                    ActiveWaitForm.SetPanelProgressBar("Reading " + map.TaxonomiaEspecie.Especie + " (" + inc + " of " + selectedMapsList.Count + ")", selectedMapsList.Count, inc, allowCancel, allowCancel);
                }
                inc++;
                ungroupedMaps.Add(map.GetMapMacroFile(mapProperties, databaseFile));
            }

            // GroupBy is deferred, so the taxonomy grouping is actually computed when
            // Parallel.ForEach enumerates it.
            var groupedmaps = ungroupedMaps.GroupBy(m => TaxonomyGroup.TaxonomiaToTaxoGroup(m.MapTaxonomy, grouplevel));

            if (ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }
            ActiveWaitForm.RefreshWaitForm2("Merging maps", "Merging maps. Please wait...", false, false);
            // Groups are merged in parallel; each task builds its own local list, so only
            // mapsResult is shared between threads.
            Parallel.ForEach(groupedmaps, mapGroup =>
            {
              
                var groupmap = mapGroup.ToList();
                if (groupmap.Count > 0)
                {
                    TaskUtils.RunTaskWithWorkingBar(new Task(() =>
                    {
                        var localgroup = new MapMacroOperationList();
                        groupmap.ForEach((MapMacroOperationList map) => localgroup.AddOpList(map));

                        localgroup.MergeSelections();
                        var groupname = TaxonomyGroup.GetTaxoGroupName(mapGroup.Key, grouplevel);
                        // The merged list gets a fresh taxonomy whose species field holds the
                        // group name, so the group is labelled by that name wherever the species
                        // name is shown.
                        localgroup.MapTaxonomy = new Taxonomia();
                        localgroup.MapTaxonomy.Especie = groupname;
                        lock (mapsResult)
                        {
                            // homonymous groups (e.g. the same genus name in two families) get a number
                            string uniquename = groupname;
                            // Because groups finish in thread order, which of two homonymous
                            // groups keeps the plain name and which gets " (2)" can change between
                            // runs.
                            for (int n = 2; mapsResult.ContainsKey(uniquename); n++) uniquename = groupname + " (" + n + ")";
                            mapsResult.Add(uniquename, localgroup);
                        }
                    }), "Merging maps. Please wait...");
                }
            });

            // Keys are the group names made unique above, each mapped to its merged list.
            return mapsResult;
        }
    }
}
