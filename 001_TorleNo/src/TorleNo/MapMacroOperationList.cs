/*
 * The "recipe" of a species map: the ordered list of the operations done on it (habitat fills,
 * restores, samples, placemarks, texts, arrows, deletions). Replaying the list rebuilds the map.
 * Consolidating merges, per habitat, every fill into one operation with the union of the
 * polygons, takes away the restored zones and drops what was deleted.
 * Two save routes: XML (root MapMakerMapOpList, one MapMakerMapOperation element per operation)
 * and byte packing (PackHelper; each operation as a byte vector of its own Pack). Packed data ends
 * exactly where the list ends, so CustomizableMapMacroOpList can append its own fields after it.
 */
using MathUtils;
using ModestRLib;
using ModestRLib.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TorleNo
{
    [Serializable]
    public class MapMacroOperationList
    {
        #region Constantes
        /// <summary>
        /// Pack writes this string first and UnPack compares it, returning null at any position
        /// whose first string differs, so changing it makes existing packed lists unreadable.
        /// </summary>
        const string PackTag = "MapMacroOperationList";
        /// <summary>
        /// FromXML accepts only an element with exactly this name, and ToXML writes its root under
        /// it.
        /// </summary>
        const string XMLRootName = "MapMakerMapOpList";
        #endregion

        #region Miembros
        /// <summary>
        /// Version of the packed and XML format of the list.
        /// </summary>
        public int FormatVERSIONNUMBER = 1;

        /// <summary>
        /// May be null: Pack then writes a false flag and no taxonomy fields, ToXML leaves out the
        /// Taxonomy element, and SpeciesName falls back to the description.
        /// </summary>
        protected Taxonomia taxoMap = null;
        /// <summary>
        /// Kept in replay order, and Consolidate depends on that order, since a restore only takes
        /// area from the fills that come before it.
        /// </summary>
        protected List<MapOperationReg> ListaOps = new List<MapOperationReg>();
        /// <summary>
        /// AddOp raises it for a FillFromData operation, AddOpList ORs in the other list's value,
        /// ClearSelectionOps recomputes it and Clear lowers it. Both formats store it rather than
        /// rebuilding it on load.
        /// </summary>
        protected bool _ContainsDependentMapData = false;
        protected bool samplesHaveBeenRechecked = false;
        /// <summary>
        /// Raised by every change to the operations, the description or the taxonomy through its
        /// setter, whether or not the distribution changes.
        /// </summary>
        protected bool _AnyModified = false;
        /// <summary>
        /// List-level half of MapModified; each operation also carries its own flag, and the
        /// property ORs the two.
        /// </summary>
        protected bool _MapModified = false;

        private string _DatabaseFile = null;
        private string _Description = "";
        #endregion

        /// <summary>
        /// progress of the samples checking: max = samples to check, current = samples checked
        /// </summary>
        public delegate void CheckSamplesProgress(int max, int current);

        public MapMacroOperationList()
        {
        }

        #region Propiedades
        public bool ContainsDependentMapData
        {
            get { return _ContainsDependentMapData; }
        }
        public bool SamplesHaveBeenRechecked
        {
            get { return samplesHaveBeenRechecked; }
        }
        public Taxonomia MapTaxonomy
        {
            get { return taxoMap; }
            // Only this setter marks the list as changed; the ToXML, ToString and SaveMacroToFile
            // overloads that take a Taxonomia assign the field directly and leave the flag as it
            // is.
            set { taxoMap = value; _AnyModified = true; }
        }
        /// <summary>
        /// Database the map comes from: datasets referenced by the map are relative to it
        /// </summary>
        public string DatabaseFile
        {
            get { return _DatabaseFile; }
            set { _DatabaseFile = value; }
        }
        public string SpeciesName
        {
            get
            {
                // The taxonomy's species name wins. With no taxonomy or an empty name the
                // description is used, so the result is never null.
                if (taxoMap != null && !string.IsNullOrEmpty(taxoMap.Especie))
                    return taxoMap.Especie;
                return _Description ?? "";
            }
        }
        public string Description
        {
            get { return _Description; }
            set { _Description = value; _AnyModified = true; }
        }
        /// <summary>
        /// True if the list or any of its operations changed the distribution data
        /// </summary>
        public bool MapModified
        {
            // True as soon as one operation reports a change, even when the list flag is false, so
            // a reset has to clear both levels.
            get { return _MapModified || ListaOps.Exists(op => op.MapModified); }
        }
        /// <summary>
        /// After this call MapModified equals value: every operation flag is cleared, and only the
        /// list flag carries the given value.
        /// </summary>
        public void ResetMapModifiedFlag(bool value)
        {
            foreach (MapOperationReg op in ListaOps)
                op.MapModified = false;
            _MapModified = value;
        }
        public int TotalVertices
        {
            get
            {
                int total = 0;
                // Deleted operations, null polygons and null rings add nothing. Example: one live
                // polygon with a 5-point outer ring and one 4-point hole gives 9.
                foreach (MapOperationReg op in ListaOps.Where(op => !op.Deleted && op.ExPolygonList != null))
                {
                    foreach (ExPolygonF p in op.ExPolygonList.Where(p => p != null))
                    {
                        total += p.outer == null ? 0 : p.outer.Count;
                        if (p.holes != null) total += p.holes.Sum(h => h.Count);
                    }
                }
                return total;
            }
        }
        #endregion

        #region Lista de operaciones
        public List<MapOperationReg> getList()
        {
            return ListaOps;
        }
        public int Count()
        {
            return ListaOps.Count;
        }
        public bool AddOp(MapOperationReg op)
        {
            // Null is rejected with false. Any other operation is appended and true is returned.
            if (op == null)
                return false;
            ListaOps.Add(op);
            // The flags below are only raised here, never lowered. Removing the operation later
            // does not undo them.
            if (op.OperationType == OperationType.FillFromData)
                _ContainsDependentMapData = true;
            // Only operation types that OperationModifyDistribData reports as changing
            // distribution data count as a map change. Objects and the like only raise
            // _AnyModified.
            if (OperationTypeUtils.OperationModifyDistribData(op.OperationType))
                _MapModified = true;
            _AnyModified = true;
            return true;
        }
        public void AddOpList(MapMacroOperationList opList)
        {
            if (opList == null)
                return;
            AddOpList(opList.getList());
            // Also copies the other list's flag, so it carries over even when that list got it
            // from a loaded attribute without holding any FillFromData operation.
            _ContainsDependentMapData |= opList.ContainsDependentMapData;
        }
        public void AddOpList(List<MapOperationReg> opList)
        {
            if (opList == null)
                return;
            // Each add goes through AddOp so it raises the same flags as a single add. The
            // operation objects are shared with the source list, not copied.
            foreach (MapOperationReg op in opList)
                AddOp(op);
        }
        public void Clear()
        {
            // Clearing an empty list is not a map change, but it still marks the list as changed.
            if (ListaOps.Count > 0)
                _MapModified = true;
            ListaOps.Clear();
            _ContainsDependentMapData = false;
            _AnyModified = true;
        }
        public void RemoveOp(MapOperationReg op)
        {
            // List.Remove drops only the first element equal to op. The flags change only when
            // something was actually removed.
            if (ListaOps.Remove(op))
            {
                _MapModified |= OperationTypeUtils.OperationModifyDistribData(op.OperationType);
                _AnyModified = true;
            }
        }
        public void RemoveOperationsOfType(OperationType opType)
        {
            RemoveWhere(op => op.OperationType == opType);
        }
        public void ClearSampleOps()
        {
            RemoveWhere(op => op.OperationType == OperationType.AddSample);
        }
        /// <summary>
        /// Removes the habitat fills and the restores (the areas of the map)
        /// </summary>
        public void ClearSelectionOps()
        {
            RemoveWhere(op => OperationTypeUtils.IsFillOperation(op.OperationType) || op.OperationType == OperationType.Restore);
            // Recomputed from the operations that remain, instead of keeping a value that may no
            // longer hold after the removal.
            _ContainsDependentMapData = ListaOps.Exists(op => op.OperationType == OperationType.FillFromData);
        }
        private void RemoveWhere(Predicate<MapOperationReg> match)
        {
            // The matches are gathered first so the flag update can look at what goes away. With
            // no match the flags stay untouched.
            List<MapOperationReg> removed = ListaOps.FindAll(match);
            if (removed.Count == 0)
                return;
            ListaOps.RemoveAll(match);
            _MapModified |= removed.Exists(op => OperationTypeUtils.OperationModifyDistribData(op.OperationType));
            _AnyModified = true;
        }

        public MapMacroOperationList Clone(MapProperties mapProperties)
        {
            // Packing and unpacking gives the clone its own operation objects, read back from the
            // bytes, so edits to one list do not reach the other.
            MapMacroOperationList res = UnPack(Pack(), mapProperties);
            // The taxonomy is taken from Copy() of the original rather than from the packed
            // fields. The database file is not packed, so it is carried over here.
            res.taxoMap = taxoMap == null ? null : taxoMap.Copy();
            res._DatabaseFile = _DatabaseFile;
            return res;
        }
        #endregion

        #region Consultas
        private static bool IsAreaOp(MapOperationReg op)
        {
            // A fill counts as an area only when it is live and at least one of its polygons has a
            // non-empty outer ring. Every query built on this ignores fills whose polygons are all
            // null or empty.
            return !op.Deleted && OperationTypeUtils.IsFillOperation(op.OperationType)
                && op.ExPolygonList != null && op.ExPolygonList.Exists(p => p != null && p.outer != null && p.outer.Count > 0);
        }
        public bool ContainsSelectionData()
        {
            return ListaOps.Exists(op => IsAreaOp(op));
        }
        public bool ContainsObjects()
        {
            return ListaOps.Exists(op => !op.Deleted && OperationTypeUtils.IsAddObjectOperation(op.OperationType));
        }
        public bool ContainsSamples(bool onlyValid)
        {
            // Deleted samples never count. onlyValid adds the IsValid condition.
            return ListaOps.Exists(op => op is MapFillSampleOperation && !op.Deleted && (!onlyValid || ((MapFillSampleOperation)op).IsValid));
        }
        public List<MapFillSampleOperation> GetSampleOps(bool onlyValid)
        {
            return ListaOps.OfType<MapFillSampleOperation>().Where(op => !op.Deleted && (!onlyValid || op.IsValid)).ToList();
        }
        public IEnumerable<MapFillSampleOperation> GetSampleOpsIn(List<PointF> selectionPoints, bool onlyValid)
        {
            // The selection's bounding rectangle is a cheap first filter, so only the samples
            // inside it reach the point-in-polygon test.
            CoordsRectangle rect = CoordsRectangle.From(selectionPoints, CoordsRectangleRound.None);
            return GetSampleOps(onlyValid).Where(op => rect.Contains(op.PointSampleF) && GeometryUtils.PointIsInPolygon(op.PointSampleF, selectionPoints)).ToList();
        }
        /// <summary>
        /// With checkCellSample the whole one-minute cell of the sample counts, not only its point.
        /// </summary>
        public bool ContainsSamplesIn(CoordsRectangle bounds, bool onlyValid, bool checkCellSample, ref bool canceled)
        {
            // canceled is read before each sample, so a caller can stop a long scan. A cancel
            // returns false even if a later sample would have matched.
            foreach (MapFillSampleOperation op in GetSampleOps(onlyValid))
            {
                if (canceled)
                    return false;
                PointF p = op.PointSampleF;
                if (bounds.Contains(p))
                    return true;
                // A sample just outside bounds still counts when the one-minute cell holding it
                // overlaps bounds.
                if (checkCellSample)
                {
                    CoordsRectangle cell = MinuteCellOf(p);
                    if (bounds.IntersectsWith(cell))
                        return true;
                }
            }
            return false;
        }
        public bool ContainsSamplesIn(List<PointF> selectionPoints, bool onlyValid, bool checkCellSample, ref bool canceled)
        {
            foreach (MapFillSampleOperation op in GetSampleOps(onlyValid))
            {
                if (canceled)
                    return false;
                PointF p = op.PointSampleF;
                if (GeometryUtils.PointIsInPolygon(p, selectionPoints))
                    return true;
                // With checkCellSample, a sample outside the polygon still counts when any point
                // that ToPointList gives for its one-minute cell lies inside the polygon.
                if (checkCellSample && MinuteCellOf(p).ToPointList().Exists(c => GeometryUtils.PointIsInPolygon(c, selectionPoints)))
                    return true;
            }
            return false;
        }
        private static CoordsRectangle MinuteCellOf(PointF p)
        {
            // Floor works toward negative infinity, so the cell always contains p. Example: X =
            // 2.51 gives 150.6 minutes, floor 150, left 2.5 and right about 2.5167. X = -3.01
            // gives -180.6, floor -181, left about -3.0167.
            double left = Math.Floor(p.X * 60.0) / 60.0;
            double down = Math.Floor(p.Y * 60.0) / 60.0;
            return new CoordsRectangle(left, left + 1.0 / 60.0, down + 1.0 / 60.0, down);
        }
        public List<PointF> GetAllSamples(bool onlyValid)
        {
            return GetSampleOps(onlyValid).Select(op => op.PointSampleF).ToList();
        }
        /// <summary>
        /// Sample points without repeats, two points being the same when they agree once rounded to
        /// the given number of decimals.
        /// </summary>
        public List<PointF> GetNotDuplicatedSamples(bool onlyValid, int decimals)
        {
            // Only the first sample of each rounded position is kept, in list order.
            HashSet<Tuple<double, double>> seen = new HashSet<Tuple<double, double>>();
            List<PointF> result = new List<PointF>();
            foreach (PointF p in GetAllSamples(onlyValid))
            {
                // Math.Round rounds midpoints to even by default. With decimals 2, (1.234, 5.678)
                // and (1.2349, 5.6781) both become (1.23, 5.68), so only the first is kept.
                if (seen.Add(new Tuple<double, double>(Math.Round(p.X, decimals), Math.Round(p.Y, decimals))))
                    result.Add(p);
            }
            return result;
        }
        public NumericRangeD GetSamplesDepthRange()
        {
            // Invalid samples are included. Samples without depth (NaN) are skipped.
            List<double> depths = GetSampleOps(false).Select(op => op.Depth).Where(d => !double.IsNaN(d)).ToList();
            if (depths.Count == 0)
                return new NumericRangeD(double.NaN, double.NaN);
            return new NumericRangeD(depths.Min(), depths.Max());
        }
        /// <summary>
        /// Polygons of the areas of the map (the restored zones already taken away).
        /// </summary>
        public List<ExPolygonF> GetAllExPolygons()
        {
            MapMacroOperationList source = this;
            // Only a live restore needs Consolidate to subtract area. Without one, the fills are
            // read as they are, one entry per polygon, and overlapping polygons are not merged.
            if (ListaOps.Exists(op => !op.Deleted && op.OperationType == OperationType.Restore))
                source = Consolidate();
            return source.ListaOps.Where(op => IsAreaOp(op)).SelectMany(op => op.ExPolygonList.Where(p => p != null)).ToList();
        }
        /// <summary>
        /// Habitats (as selection types) of the areas of the map and, with includeSamples, the valid
        /// habitats of the valid samples.
        /// </summary>
        public HashSet<PolygonType> GetValidHabitats(bool includeSamples)
        {
            HashSet<PolygonType> result = new HashSet<PolygonType>();
            // FillFromData is left out, so only the habitat fills count. Each fill type is mapped
            // to its selection type.
            foreach (MapOperationReg op in ListaOps.Where(op => IsAreaOp(op) && op.OperationType != OperationType.FillFromData))
                result.Add(PolygonTypeUtils.GetPolygonSelectionForOperation(op.OperationType));
            if (includeSamples)
            {
                foreach (MapFillSampleOperation op in GetSampleOps(true))
                {
                    // A sample with null ValidHabitatTypes adds nothing.
                    if (op.ValidHabitatTypes != null)
                        result.UnionWith(op.ValidHabitatTypes);
                }
            }
            return result;
        }
        #endregion

        #region Comprobacion de muestras
        public bool CheckSamples(MapProperties mapProperties, out int valid, out int error)
        {
            HighRasterizedChecksamples checker = new HighRasterizedChecksamples(mapProperties);
            // No progress callback is given. The rechecked flag is set whatever the checker
            // returns.
            bool ok = checker.CheckSamples(this, out valid, out error, null);
            samplesHaveBeenRechecked = true;
            return ok;
        }
        public bool CheckSamplesIfNeeded(MapProperties mapProperties)
        {
            return CheckSamplesIfNeeded(mapProperties, null);
        }
        /// <summary>
        /// Checks the habitat of the samples whose marker depends on it (not set by hand) when they
        /// were not checked yet or were checked against another version of the map.
        /// Returns true if samples were rechecked.
        /// </summary>
        public bool CheckSamplesIfNeeded(MapProperties mapProperties, CheckSamplesProgress progress)
        {
            string version = mapProperties.GetHPRasterizedMapMatrixVersion();
            // Only samples whose marker depends on the habitat are considered, invalid ones
            // included. Each needs a check when it was never checked or was checked against a
            // different matrix version.
            bool needed = GetSampleOps(false).Exists(op => op.SetDynamicMarker && (!op.Checked || op.SamplesCheckingMapVersion != version));
            // Returns false without checking when no sample needs it or the rasterized matrix file
            // is missing. In that case samplesHaveBeenRechecked keeps its value.
            if (!needed || !File.Exists(mapProperties.HPRasterizedMapMatrix))
                return false;
            // Built from the matrix file and the same version string compared above, rather than
            // from MapProperties as in CheckSamples.
            HighRasterizedChecksamples checker = new HighRasterizedChecksamples(mapProperties.HPRasterizedMapMatrix, version);
            HighRasterizedChecksamples.CheckSamplesProgress pm = null;
            if (progress != null)
                pm = (max, current) => progress(max, current);
            int valid, error;
            // The valid and error counts are discarded, so true only means that a check ran.
            checker.CheckSamples(this, out valid, out error, pm);
            samplesHaveBeenRechecked = true;
            return true;
        }
        #endregion

        #region Consolidacion
        /// <summary>
        /// Returns a new list that holds: per habitat one fill with the union of its polygons, without
        /// the zones restored afterwards; the samples and objects not deleted; the fills from data.
        /// Deleted operations and the deletions themselves (already applied) are dropped.
        /// </summary>
        public MapMacroOperationList Consolidate()
        {
            // Same taxonomy, description, database file and format version, but no operations.
            MapMacroOperationList res = NewEmptyCopy();
            Dictionary<OperationType, List<ExPolygonF>> areas = new Dictionary<OperationType, List<ExPolygonF>>();
            List<MapOperationReg> others = new List<MapOperationReg>();
            foreach (MapOperationReg op in ListaOps)
            {
                if (op.Deleted)
                    continue;
                switch (op.OperationType)
                {
                    case OperationType.Restore:
                        List<ExPolygonF> restored = op.ExPolygonList;
                        // A restore without polygons falls back to its UserSeleccion points, which
                        // need more than two points to form a polygon.
                        if (restored == null && op.UserSeleccion != null && op.UserSeleccion.Count > 2)
                            restored = new List<ExPolygonF>() { new ExPolygonF(op.UserSeleccion) };
                        if (restored == null || restored.Count == 0)
                            break;
                        // The keys are copied with ToList because assigning into the dictionary
                        // while enumerating Keys throws. Only habitats already seen are cut: fill
                        // A, restore R, fill B gives (A − R) ∪ B.
                        foreach (OperationType t in areas.Keys.ToList())
                            areas[t] = Clipping.GetDifference(areas[t], restored);
                        break;
                    case OperationType.DeleteObjects:
                    case OperationType.DeleteSamples:
                    case OperationType.None:
                        // Deletions are dropped. The operations they removed are already skipped
                        // through their Deleted flag.
                        break;
                    default:
                        // FillFromData goes to others and is kept whole, never clipped by restores
                        // or merged.
                        if (OperationTypeUtils.IsFillOperation(op.OperationType) && op.OperationType != OperationType.FillFromData)
                        {
                            if (op.ExPolygonList == null)
                                break;
                            if (!areas.ContainsKey(op.OperationType))
                                areas.Add(op.OperationType, new List<ExPolygonF>());
                            // Only polygons with more than two outer points are kept, which drops
                            // degenerate ones before clipping.
                            areas[op.OperationType].AddRange(op.ExPolygonList.Where(p => p != null && p.outer != null && p.outer.Count > 2));
                        }
                        else
                            others.Add(op);
                        break;
                }
            }
            // The merged fills go first, in dictionary order, followed by the other operations.
            // The result no longer interleaves the two as the source did.
            foreach (KeyValuePair<OperationType, List<ExPolygonF>> a in areas)
            {
                // A habitat whose whole area was restored away gets no fill at all.
                if (a.Value.Count == 0)
                    continue;
                MapOperationReg fill = new MapOperationReg();
                fill.OperationType = a.Key;
                // Clipping runs only when there are two or more polygons to join. A single polygon
                // is copied into a new list as it is.
                fill.ExPolygonList = a.Value.Count > 1 ? Clipping.GetUnion(a.Value) : new List<ExPolygonF>(a.Value);
                fill.Consolidated = true;
                res.AddOp(fill);
            }
            foreach (MapOperationReg op in others)
                res.AddOp(op);
            res.samplesHaveBeenRechecked = samplesHaveBeenRechecked;
            // Overwrites whatever AddOp raised for the new fills, so the result reports a change
            // exactly when the source, operation flags included, does.
            res._MapModified = MapModified;
            return res;
        }
        public void ConsolidateThis()
        {
            MapMacroOperationList c = Consolidate();
            // Only the operations and the dependent-data flag are taken over. _MapModified keeps
            // its current value.
            ListaOps = c.ListaOps;
            _ContainsDependentMapData = c._ContainsDependentMapData;
            _AnyModified = true;
        }
        /// <summary>
        /// Joins, per habitat, every fill of the list into one (union of the polygons), in the place
        /// of the first fill of that habitat. Used when several maps are added to one list.
        /// </summary>
        public void MergeSelections()
        {
            List<MapOperationReg> merged = new List<MapOperationReg>();
            Dictionary<OperationType, MapOperationReg> byType = new Dictionary<OperationType, MapOperationReg>();
            Dictionary<OperationType, List<ExPolygonF>> polys = new Dictionary<OperationType, List<ExPolygonF>>();
            foreach (MapOperationReg op in ListaOps)
            {
                // Only live fills with some polygon, excluding FillFromData, are merged. Deleted
                // or empty fills and every other operation keep their place.
                if (IsAreaOp(op) && op.OperationType != OperationType.FillFromData)
                {
                    if (!byType.ContainsKey(op.OperationType))
                    {
                        MapOperationReg fill = new MapOperationReg();
                        fill.OperationType = op.OperationType;
                        fill.Consolidated = true;
                        byType.Add(op.OperationType, fill);
                        polys.Add(op.OperationType, new List<ExPolygonF>());
                        // The new fill is inserted when its habitat first appears, so it takes the
                        // position of that first fill.
                        merged.Add(fill);
                    }
                    // Later fills of the same habitat add only their polygons and disappear from
                    // the sequence.
                    polys[op.OperationType].AddRange(op.ExPolygonList.Where(p => p != null));
                }
                else
                    merged.Add(op);
            }
            foreach (KeyValuePair<OperationType, MapOperationReg> f in byType)
                f.Value.ExPolygonList = polys[f.Key].Count > 1 ? Clipping.GetUnion(polys[f.Key]) : polys[f.Key];
            ListaOps = merged;
            _MapModified = true;
            _AnyModified = true;
        }
        private MapMacroOperationList NewEmptyCopy()
        {
            MapMacroOperationList res = new MapMacroOperationList();
            // Shares the same Taxonomia instance, so a change to it shows in both lists.
            res.taxoMap = taxoMap;
            res._Description = _Description;
            res._DatabaseFile = _DatabaseFile;
            res.FormatVERSIONNUMBER = FormatVERSIONNUMBER;
            return res;
        }

        /// <summary>
        /// The map as a record for ModestRDB.SaveMapToDB: taxonomy and packed (zipped) recipe.
        /// </summary>
        public MapaEspecies GetMapaEspecies()
        {
            MapaEspecies mapa = new MapaEspecies();
            mapa.TaxonomiaEspecie = taxoMap;
            byte[] packed = Pack();
            // RawMacroFile gets the bytes as Pack returns them, and setRawMacroFile gets their
            // zipped form.
            mapa.RawMacroFile = packed;
            mapa.setRawMacroFile(ZipUtils.Compress(packed));
            return mapa;
        }
        #endregion

        #region CSV
        public IEnumerable<string> SelectionsToCSV(string decimalSeparator, string fieldSeparator, bool addHeaders)
        {
            // Only the decimal separator is set; the rest keeps the defaults of a new
            // NumberFormatInfo.
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = decimalSeparator;
            List<string> lines = new List<string>();
            if (addHeaders)
                lines.Add(string.Join(fieldSeparator, new string[] { "Species", "Habitat", "Polygon", "Ring", "Longitude", "Latitude" }));
            int npoly = 0;
            // FillFromData is not exported, only the habitat fills.
            foreach (MapOperationReg op in ListaOps.Where(op => IsAreaOp(op) && op.OperationType != OperationType.FillFromData))
            {
                // The fill type is turned into its selection type, then its habitat type, then
                // that type's text.
                string habitat = PolygonTypeUtils.PolygonTypeToString(PolygonTypeUtils.GetHabitatTypeForSelectionType(PolygonTypeUtils.GetPolygonSelectionForOperation(op.OperationType)));
                foreach (ExPolygonF p in op.ExPolygonList.Where(p => p != null))
                {
                    // Numbering starts at 1 and runs across all habitats, so each polygon number
                    // is unique in the output.
                    npoly++;
                    // Ring 0 is the outer ring and the holes follow it, labelled by index: the
                    // first hole is "hole1", the second "hole2".
                    List<List<PointF>> rings = new List<List<PointF>>() { p.outer };
                    if (p.holes != null) rings.AddRange(p.holes);
                    for (int r = 0; r < rings.Count; r++)
                    {
                        foreach (PointF pt in rings[r])
                        {
                            // One line per vertex, so a polygon with a 5-point outer ring and a
                            // 4-point hole gives 9 lines.
                            lines.Add(string.Join(fieldSeparator, new string[] { SpeciesName, habitat, npoly.ToString(), r == 0 ? "outer" : "hole" + r.ToString(),
                                pt.X.ToString(nfi), pt.Y.ToString(nfi) }));
                        }
                    }
                }
            }
            // Built eagerly; all lines are in memory before the caller enumerates them.
            return lines;
        }

        /// <param name="region">if not null, a last column tells whether the sample falls in it (1) or not (0)</param>
        public IEnumerable<string> SamplesToCSV(bool onlyValid, string decimalSeparator, string fieldSeparator, bool addSpeciesColumn, bool addHeaders, List<ExPolygonF> region)
        {
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = decimalSeparator;
            List<string> lines = new List<string>();
            if (addHeaders)
            {
                List<string> h = new List<string>();
                if (addSpeciesColumn) h.Add("Species");
                // The header order has to match the order in which the fields are added below.
                h.AddRange(new string[] { "Longitude", "Latitude", "Valid", "Depth", "Elevation", "occurrenceID" });
                if (region != null) h.Add("InRegion");
                lines.Add(string.Join(fieldSeparator, h));
            }
            foreach (MapFillSampleOperation op in GetSampleOps(onlyValid))
            {
                List<string> f = new List<string>();
                if (addSpeciesColumn) f.Add(SpeciesName);
                // Coordinates come from PointSampleD, while the region test below uses
                // PointSampleF.
                f.Add(op.PointSampleD.X.ToString(nfi));
                f.Add(op.PointSampleD.Y.ToString(nfi));
                f.Add(op.IsValid ? "1" : "0");
                // A NaN depth or elevation becomes an empty field rather than the text "NaN".
                f.Add(double.IsNaN(op.Depth) ? "" : op.Depth.ToString(nfi));
                f.Add(double.IsNaN(op.Elevation) ? "" : op.Elevation.ToString(nfi));
                // string.Join writes a null occurrenceID as an empty field.
                f.Add(op.occurrenceID);
                if (region != null) f.Add(GeometryUtils.PointIsInPolygon(op.PointSampleF, region) ? "1" : "0");
                lines.Add(string.Join(fieldSeparator, f));
            }
            return lines;
        }
        #endregion

        #region XML
        public virtual void SaveMacroToFile(string fileName, Taxonomia taxo)
        {
            // The taxonomy stays in the list after saving, and the list is not marked as changed.
            taxoMap = taxo;
            SaveMacroToFile(fileName);
        }
        public virtual void SaveMacroToFile(string fileName)
        {
            ToXML().Save(fileName);
        }
        public virtual string ToString(Taxonomia taxo)
        {
            taxoMap = taxo;
            return ToString();
        }
        public override string ToString()
        {
            StringWriter sw = new StringWriter();
            // XDocument.Save to a StringWriter takes the writer's UTF-16 encoding for the
            // declaration, so this text declares utf-16 rather than the utf-8 set in ToXML.
            ToXML().Save(sw);
            return sw.ToString();
        }
        public virtual XDocument ToXML(Taxonomia taxo)
        {
            taxoMap = taxo;
            return ToXML();
        }
        public virtual XDocument ToXML()
        {
            // Flags are written as 1 or 0; FromXML counts a flag as true only for "1".
            XElement root = new XElement(XMLRootName,
                new XAttribute("FormatVersion", FormatVERSIONNUMBER),
                new XAttribute("ContainsDependentMapData", _ContainsDependentMapData ? 1 : 0),
                new XAttribute("SamplesRechecked", samplesHaveBeenRechecked ? 1 : 0));
            root.Add(new XElement("Description", _Description ?? ""));
            if (taxoMap != null)
            {
                // These element names and their order must match what FromXML reads.
                root.Add(new XElement("Taxonomy",
                    new XElement("Clase", taxoMap.Clase), new XElement("ClaseID", taxoMap.ClaseID),
                    new XElement("Orden", taxoMap.Orden), new XElement("OrdenID", taxoMap.OrdenID),
                    new XElement("Familia", taxoMap.Familia), new XElement("FamiliaID", taxoMap.FamiliaID),
                    new XElement("Genero", taxoMap.Genero), new XElement("GeneroID", taxoMap.GeneroID),
                    new XElement("Especie", taxoMap.Especie), new XElement("EspecieID", taxoMap.EspecieID)));
            }
            // Each operation writes its own element, in list order, so replay order survives the
            // round trip.
            foreach (MapOperationReg op in ListaOps)
                root.Add(op.ToXML());
            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }
        /// <summary>
        /// Returns null if the element is not a MapMakerMapOpList.
        /// </summary>
        public static MapMacroOperationList FromXML(XElement mapOpList, MapProperties mapProperties)
        {
            if (mapOpList == null || mapOpList.Name != XMLRootName)
                return null;
            MapMacroOperationList res = new MapMacroOperationList();
            // Without the attribute the default format version 1 stays.
            if (mapOpList.Attribute("FormatVersion") != null)
                res.FormatVERSIONNUMBER = int.Parse(mapOpList.Attribute("FormatVersion").Value, CultureInfo.InvariantCulture);
            if (mapOpList.Element("Description") != null)
                res._Description = mapOpList.Element("Description").Value;
            XElement xt = mapOpList.Element("Taxonomy");
            if (xt != null)
            {
                Taxonomia t = new Taxonomia();
                // Each of the ten children must be present, or reading throws. The IDs are parsed
                // with the current culture.
                t.Clase = xt.Element("Clase").Value; t.ClaseID = long.Parse(xt.Element("ClaseID").Value);
                t.Orden = xt.Element("Orden").Value; t.OrdenID = long.Parse(xt.Element("OrdenID").Value);
                t.Familia = xt.Element("Familia").Value; t.FamiliaID = long.Parse(xt.Element("FamiliaID").Value);
                t.Genero = xt.Element("Genero").Value; t.GeneroID = long.Parse(xt.Element("GeneroID").Value);
                t.Especie = xt.Element("Especie").Value; t.EspecieID = long.Parse(xt.Element("EspecieID").Value);
                res.taxoMap = t;
            }
            foreach (XElement xop in mapOpList.Elements("MapMakerMapOperation"))
                res.ListaOps.Add(MapOperationReg.FromXML(xop));
            // The stored attribute wins. Without it, the flag is rebuilt from whether any
            // FillFromData operation is present.
            res._ContainsDependentMapData = mapOpList.Attribute("ContainsDependentMapData") != null
                ? mapOpList.Attribute("ContainsDependentMapData").Value == "1"
                : res.ListaOps.Exists(op => op.OperationType == OperationType.FillFromData);
            // A missing attribute reads as false.
            res.samplesHaveBeenRechecked = mapOpList.Attribute("SamplesRechecked") != null && mapOpList.Attribute("SamplesRechecked").Value == "1";
            return res;
        }
        #endregion

        #region Pack / UnPack
        public virtual byte[] Pack()
        {
            List<byte> pack = new List<byte>();
            PackHelper.AddStringToPack(pack, PackTag);
            PackHelper.AddIntToPack(pack, FormatVERSIONNUMBER);
            PackHelper.AddStringToPack(pack, _Description);
            // The flag comes before the taxonomy so UnPack knows whether ten taxonomy fields
            // follow.
            PackHelper.AddBoolToPack(pack, taxoMap != null);
            if (taxoMap != null)
            {
                PackHelper.AddStringToPack(pack, taxoMap.Clase);
                PackHelper.AddLongToPack(pack, taxoMap.ClaseID);
                PackHelper.AddStringToPack(pack, taxoMap.Orden);
                PackHelper.AddLongToPack(pack, taxoMap.OrdenID);
                PackHelper.AddStringToPack(pack, taxoMap.Familia);
                PackHelper.AddLongToPack(pack, taxoMap.FamiliaID);
                PackHelper.AddStringToPack(pack, taxoMap.Genero);
                PackHelper.AddLongToPack(pack, taxoMap.GeneroID);
                PackHelper.AddStringToPack(pack, taxoMap.Especie);
                PackHelper.AddLongToPack(pack, taxoMap.EspecieID);
            }
            PackHelper.AddBoolToPack(pack, _ContainsDependentMapData);
            PackHelper.AddBoolToPack(pack, samplesHaveBeenRechecked);
            // The count precedes the operations so UnPack knows how many byte vectors to read.
            PackHelper.AddIntToPack(pack, ListaOps.Count);
            foreach (MapOperationReg op in ListaOps)
                PackHelper.AddByteVectorToPack(pack, op.Pack());
            return pack.ToArray();
        }
        public static MapMacroOperationList UnPack(byte[] packdata, MapProperties mapProperties)
        {
            int pos = 0;
            // Starts at the beginning of the data; the end position is discarded.
            return UnPack(packdata, mapProperties, ref pos);
        }
        /// <summary>
        /// Reads a list packed by Pack starting at pos and leaves pos just after it. Returns null if
        /// the data there is not a packed list.
        /// </summary>
        public static MapMacroOperationList UnPack(byte[] packdata, MapProperties mapProperties, ref int pos)
        {
            if (packdata == null)
                return null;
            int start = pos;
            string tag;
            // Only the tag read is guarded. A failure while reading a later field propagates to
            // the caller.
            try
            {
                tag = PackHelper.ReadString(packdata, ref pos);
            }
            catch
            {
                // pos is put back so the caller can try another reading at the same offset.
                pos = start;
                return null;
            }
            if (tag != PackTag)
            {
                pos = start;
                return null;
            }
            MapMacroOperationList res = new MapMacroOperationList();
            res.FormatVERSIONNUMBER = PackHelper.ReadInt(packdata, ref pos);
            res._Description = PackHelper.ReadString(packdata, ref pos);
            if (PackHelper.ReadBool(packdata, ref pos))
            {
                Taxonomia t = new Taxonomia();
                t.Clase = PackHelper.ReadString(packdata, ref pos);
                t.ClaseID = PackHelper.ReadLong(packdata, ref pos);
                t.Orden = PackHelper.ReadString(packdata, ref pos);
                t.OrdenID = PackHelper.ReadLong(packdata, ref pos);
                t.Familia = PackHelper.ReadString(packdata, ref pos);
                t.FamiliaID = PackHelper.ReadLong(packdata, ref pos);
                t.Genero = PackHelper.ReadString(packdata, ref pos);
                t.GeneroID = PackHelper.ReadLong(packdata, ref pos);
                t.Especie = PackHelper.ReadString(packdata, ref pos);
                t.EspecieID = PackHelper.ReadLong(packdata, ref pos);
                res.taxoMap = t;
            }
            res._ContainsDependentMapData = PackHelper.ReadBool(packdata, ref pos);
            res.samplesHaveBeenRechecked = PackHelper.ReadBool(packdata, ref pos);
            int count = PackHelper.ReadInt(packdata, ref pos);
            // Reads exactly the stored count of operations, in stored order.
            for (int i = 0; i < count; i++)
                res.ListaOps.Add(MapOperationReg.UnPack(PackHelper.ReadByteVector(packdata, ref pos)));
            // pos now points just past the last operation, where a derived list's own fields
            // begin.
            return res;
        }
        #endregion
    }
}
