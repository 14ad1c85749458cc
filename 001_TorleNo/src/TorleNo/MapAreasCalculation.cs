/*
 * Computes per-habitat area totals, as dictionaries keyed by PolygonType, at one-minute
 * resolution. Each minute cell's areas come from the HPDegreeRasterCell that holds it, fetched
 * from an AreasDBCache chosen for the map properties, and are summed. A region can be a square
 * block of minutes, a rectangular zone, a list of polygons handed to a GDIRasterizer, or a species
 * raster's occupied latitude runs. Large zones are split by latitude row across Parallel.For, and
 * each thread's dictionary is merged under a lock. The CancelProcess flag and the wait form's
 * cancel state end the work early; several methods then return null or partial sums.
 */
using TorleNo;
using ModestRLib;
using ModestRLib.Geometry;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorleNo
{
  /// <summary>
  /// Area quantitation routines for a world layer of 21600 cells and 
  /// information in minutes.
  /// </summary>
  public class MapAreasCalculation
  {
  #region constructors

    MapProperties mapProperties;

    AreasDBCache areasDBCache;

    /// <summary>
    /// Volatile so worker threads in the parallel loops see a cancel set from another thread; loops
    /// check it between cells or rows.
    /// </summary>
    public volatile bool CancelProcess = false;

    public MapAreasCalculation(MapProperties mapProperties)
    {
      areasDBCache = AreasDBCache.GetAreasDBCache(mapProperties);
      this.mapProperties = mapProperties;
    }

    #endregion

    #region public methods

    /// <summary>
    /// Return the areas of each polygon type inside a given cell.
    /// </summary>
    /// <remarks>
    /// Note that although physically, the arrays are minute resoluted, 
    /// logically the may be seen as a virtual array of MinutesPrecision columns
    /// and MinutesPrecision rows. The longitudLeftMinutos and latitudDownMinutos coordinates correspond with the lower left
    /// corner of the virtual array in linear minute coordinates.
    /// Parameter MinutesPrecision gives the planar extent of such virtual minute grid.
    /// </remarks>
    public Dictionary<PolygonType, double> GetCellAreasByType(int longitudLeftMinutos,
           int latitudDownMinutos, int MinutesPrecision)
    {
      // Walks a MinutesPrecision by MinutesPrecision block from the lower-left minute, so
      // precision 5 visits 25 minute cells. Each type is keyed on first sight and accumulated. A
      // precision of zero or less gives an empty dictionary.
      Dictionary<PolygonType, double> result = new Dictionary<PolygonType, double>();
      long CurrentLayerCellID = -1;
      HPDegreeRasterCell layerCell = null;

      for (int i = 0; i < MinutesPrecision; i++)
      {
        int longitudMinutos = longitudLeftMinutos + i;
        float longitud = CoordsUtils.LinearMinuteToCoordF(longitudMinutos, CoordType.Longitude);

        for (int j = 0; j < MinutesPrecision; j++)
        {
          int latitudMinutos = latitudDownMinutos + j;
          float latitud = CoordsUtils.LinearMinuteToCoordF(latitudMinutos, CoordType.Latitude);

          // The raster cell holding each minute is fetched from the cache and asked only for that
          // minute's areas.
          CurrentLayerCellID = HPDegreeRasterCell.GetCellIDFromMinuteCoords(longitudMinutos, latitudMinutos);
          layerCell = areasDBCache.GetCell(CurrentLayerCellID);

          Dictionary<PolygonType, double> subtotal = layerCell.GetHabitatAreasAtMinuteCellM(longitudMinutos, latitudMinutos);
          foreach (PolygonType type in subtotal.Keys)
          {
            if (!result.ContainsKey(type))
            {
              result.Add(type, 0);
            }
            result[type] += subtotal[type];
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Converts degrees to linear minutes, truncating with the int cast, and delegates to the
    /// minute overload.
    /// </summary>
    public Dictionary<PolygonType, double> GetCellAreasByType(double longitudLeft,
                                      double latitudDown, int MinutesPrecision)
    {
      return GetCellAreasByType(
         (int)CoordsUtils.CoordToLinearMinute(longitudLeft, CoordType.Longitude),
         (int)CoordsUtils.CoordToLinearMinute(latitudDown, CoordType.Latitude),
         MinutesPrecision);
    }

    #region area from map Area
    public Dictionary<PolygonType, double> GetAreasByType(Form owner,
      List<ExPolygonF> Area, MapProperties mapProperties
      , bool ShowProgress, ref TaskUtils.ExternCancelation Cancelraster)
    {
      // Overload that throws away the raster map produced during the calculation.
      RasteredMapSparseMatrix dummy = null;
      return GetAreasByType(owner, Area, mapProperties, out dummy ,ShowProgress, ref Cancelraster);
    }

    public Dictionary<PolygonType, double> GetAreasByType(Form owner,
          List<ExPolygonF> Area, MapProperties mapProperties,out RasteredMapSparseMatrix rasteredMap, bool ShowProgress
      , ref TaskUtils.ExternCancelation Cancelraster)
    {
      Dictionary<PolygonType, double> result = null;
      // Without progress, the calculation runs directly on the caller's thread.
      if (!ShowProgress)
      {
        result = GetAreasByType(Area, mapProperties, out rasteredMap, ref Cancelraster);
      }
      else
      {
        // Local copy because a ref parameter cannot be used inside the lambda below.
        TaskUtils.ExternCancelation lCancelraster = Cancelraster;
        RasteredMapSparseMatrix THErastered = null;

        var cancellationTokenSource = new System.Threading.CancellationTokenSource();
        // Background task that polls every 200 ms until its token is cancelled. It passes a
        // wait-form cancel on to the cancellation object and updates the status text.
        var task = Task.Factory.StartNew(() =>
         {

           while (!cancellationTokenSource.IsCancellationRequested)
           {
             System.Threading.Thread.Sleep(200);
             if (ActiveWaitForm.Cancel)
             {
               lCancelraster.Cancel = true;
               ActiveWaitForm.SetPanelWorkingBar("Canceling task. Please wait...", true, true);
             }
             else
             {
               ActiveWaitForm.SetPanelWorkingBar("Calculating areas. Please wait...", true, true);
             }
           }
         }, cancellationTokenSource.Token);
        try
        {
          result = GetAreasByType(Area, mapProperties, out THErastered, ref lCancelraster);
        }
        finally
        {
          // In finally so the polling task stops even when the calculation throws.
          cancellationTokenSource.Cancel();
        }
        rasteredMap = THErastered; 

      }
      return result;

    }

    public Dictionary<PolygonType, double> GetAreasByType(List<ExPolygonF> Area, 
      MapProperties mapProperties, out RasteredMapSparseMatrix rasteredMap,ref TaskUtils.ExternCancelation Cancelraster)
    {
      GDIRasterizer rasteizer = new GDIRasterizer(mapProperties ,ref Cancelraster);
      Dictionary<PolygonType, double> result = null;
      int totalVertex = ModestRLib.Geometry.GeometryUtils.TotalVertices(Area);
      rasteredMap = null;
      // Above one million vertices the FAST path is used directly. Otherwise the regular
      // rasterization runs first, and any exception falls back to the FAST path; both fill
      // rasteredMap and result by ref.
      if (totalVertex > 1000000)
      {
        rasteizer.FASTRasterizePolygons(null, Area,ref rasteredMap, ref result);
      }
      else
      {
        try
        {
          rasteizer.RasterizePolygons(null, Area,ref rasteredMap, ref result);
        }
        catch
        {
          rasteizer.FASTRasterizePolygons(null, Area,ref rasteredMap, ref result);
        }
      }
      return result;

    }

    #endregion

    #region area from Zone

    public Dictionary<PolygonType, double> GetAreasByType(
          ZoneInMinuteCells Rect, MapProperties mapProperties, bool ShowProgress,out bool Canceled)
    {
      return GetAreasByTypeParallel(Rect, mapProperties, ShowProgress , out Canceled);
      
    }

    private Dictionary<PolygonType, double> GetAreasByTypeParallel(
      ZoneInMinuteCells bounds, MapProperties mapProperties, bool ShowProgress, out bool Canceled)
    {
      Canceled = false ;

      // Zones under 30 minutes in both width and height are summed sequentially. A null result
      // from that sum means it was cancelled.
      if (bounds.Width < 30 && bounds.Height < 30)
      {
        Dictionary<PolygonType, double> smallResult = GetMapZoneAreasByType(bounds, mapProperties, ShowProgress); // No processing on small parts
        Canceled = smallResult == null;
        return smallResult;
      }

      // Progress counts latitude rows inclusively, so rows 100..129 give 30 steps.
      int maxSteps = bounds.MinuteUp + 1 - bounds.MinuteDown;
      if (ShowProgress)
      {
        ActiveWaitForm.SetPanelProgressBar("Calculating areas in selected zone", maxSteps, 1, true, false);
        Application.DoEvents();
      }
      int step = 0;
      Dictionary<PolygonType, double> result = new Dictionary<PolygonType, double>();
      try
      {
        // Each iteration sums one full-width latitude row, without progress, into the thread-local
        // dictionary.
        Parallel.For(bounds.MinuteDown, bounds.MinuteUp + 1, () => new Dictionary<PolygonType, double>(),
          (lat, loop, subtotal) =>
         {
           if (CancelProcess)
             return subtotal;
           ZoneInMinuteCells bottomUp = new ZoneInMinuteCells((int)bounds.MinuteLeft, (int)bounds.MinuteRight, (int)lat, (int)lat);
           Dictionary<PolygonType, double> auxSubresult = GetMapZoneAreasByType(bottomUp, mapProperties, false);
           // A row cut short by CancelProcess comes back null, and this recheck returns before it
           // is enumerated.
           if (CancelProcess)
             return subtotal;
           foreach (PolygonType type in auxSubresult.Keys)
           {
             if (subtotal.ContainsKey(type))
               subtotal[type] += auxSubresult[type];
             else
               subtotal.Add(type, auxSubresult[type]);

           }
           // Interlocked keeps the shared row counter consistent across threads.
           int currentStep = System.Threading.Interlocked.Increment(ref step);
           if (ShowProgress)
             ActiveWaitForm.SetPanelProgressBar("Calculating areas in selected zone", maxSteps, currentStep, true, false);
           // && binds tighter than ||, so this reads as (ShowProgress && Cancel) || CancelProcess.
           // loop.Stop keeps new rows from starting.
           if (ShowProgress && ActiveWaitForm.Cancel || CancelProcess)
           {
             loop.Stop();
             return subtotal;
           }
           return subtotal;
         },
         (x) =>
         {
           // The lock is needed because each worker's final merge can run at the same time as
           // others; once CancelProcess is set, thread sums are dropped.
           lock (result) //Adding thread sub results
           {
             if (!CancelProcess && x != null)
               foreach (PolygonType type in x.Keys)
               {
                 if (result.ContainsKey(type))
                   result[type] += x[type];
                 else
                   result.Add(type, x[type]);

               }
           }
         });

        // On cancellation the returned dictionary holds only the rows merged so far, and Canceled
        // is set.
        if (ShowProgress && ActiveWaitForm.Cancel || CancelProcess)
        {
          Canceled = true;
          return result;
        }


        return result;
      }
      catch
      {
        // An exception raised while cancelling gives null with Canceled set; any other exception
        // is rethrown.
        if (ShowProgress && ActiveWaitForm.Cancel || CancelProcess)
        {
          Canceled = true;
          return null;
        }
        throw;
      }
    }

    /// <summary>
    /// Returns the areas calculation of all polygon types inside the rectangle of a world minute Matrix
    /// </summary>
    public Dictionary<PolygonType, double> GetMapZoneAreasByType(
      ZoneInMinuteCells minuteBounds, MapProperties mapProperties, bool ShowProgress)
    {
      Dictionary<PolygonType, double> result = new Dictionary<PolygonType, double>();
      int step = 0;
      // Clamps the right and top edges to the 21600 by 10800 minute grid, at 21599 and 10799.
      if (minuteBounds.MinuteRight >= 21600) minuteBounds.MinuteRight = 21599;
      if (minuteBounds.MinuteUp >= 10800) minuteBounds.MinuteUp = 10799;

      // One step per minute cell: for example, 10 columns by 3 rows gives 30 steps.
      int maxSteps = (minuteBounds.MinuteRight - minuteBounds.MinuteLeft + 1) 
        *(minuteBounds.MinuteUp - minuteBounds.MinuteDown + 1);
      for (int min = minuteBounds.MinuteLeft; min <= minuteBounds.MinuteRight; min++)
      {
        double longitude = CoordsUtils.LinearMinuteToCoord(min, CoordType.Longitude);
        for (int lat = minuteBounds.MinuteDown; lat <= minuteBounds.MinuteUp; lat++)
        {
          // Cancelling, whether through the flag or through the wait form while showing progress,
          // discards all sums and returns null.
          if (CancelProcess)
            return null;
          double latitude = CoordsUtils.LinearMinuteToCoord(lat, CoordType.Latitude);
          // The cell is found from the degree coordinates of the minute rather than from minute
          // coordinates.
          HPDegreeRasterCell currentCell = areasDBCache.GetCell(HPDegreeRasterCell.GetCellIDFromCoords(longitude, latitude));
          Dictionary<PolygonType, double> subtotal = currentCell.GetHabitatAreasAtMinuteCellM(min, lat);
          foreach (PolygonType type in subtotal.Keys)
          {
            if (!result.ContainsKey(type))
            {
              result.Add(type, 0);
            }
            result[type] += subtotal[type];
          }
          step++;
          if (ShowProgress)
            ActiveWaitForm.SetPanelProgressBar("Calculating areas in selected zone", maxSteps, step, true, false);
          if (ShowProgress && ActiveWaitForm.Cancel)
            return null;
        }
      }


      return result;
    }
    #endregion
    #endregion

    #region auxiliary world areas

    public Dictionary<PolygonType, double> GetOccupiedAreasByType(RasteredMapSparseMatrix speciesmap, MapProperties mapProperties)
    {
      Dictionary<PolygonType, double> result = new Dictionary<PolygonType, double>();
      // Occupied ranges map each selection type to latitude rows and each row to its longitude
      // ranges.
      Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>> ocupied = speciesmap.GetOcuppiedRanges();
      foreach (PolygonType type in ocupied.Keys)
      {
        PolygonType polytype = type;
        // Areas are summed for the matching habitat type but stored under the selection type.
        PolygonType Habitattype = PolygonTypeUtils.GetHabitatTypeForSelectionType(type);
        Dictionary<short, List<ICoordsRange>> rangeType = ocupied[type];


        // Rows run in parallel, each thread keeps a double subtotal, and the subtotals are added
        // under a lock. A range that comes back null or lacks the habitat type adds nothing.
        Parallel.ForEach(rangeType.Keys, () => 0.0,
         (Latitude, loop, subtotal) =>
         {
           List<ICoordsRange> ranges = rangeType[Latitude];
           foreach (ICoordsRange range in ranges)
           {
             ZoneInMinuteCells bottomUp = new ZoneInMinuteCells((int)range.Init, (int)range.End, (int)Latitude, (int)Latitude);
             Dictionary<PolygonType, double> auxSubresult = GetMapZoneAreasByType(bottomUp, mapProperties, false);
             if (auxSubresult != null && auxSubresult.ContainsKey(Habitattype))
               subtotal += auxSubresult[Habitattype];

           }
           return subtotal;

         }, (subarea) =>
         {
           lock (result)
           {
             if (result.ContainsKey(polytype))
               result[polytype] += subarea;
             else
               result.Add(polytype, subarea);

           }
         });
      }
      return result;

    }




    /// <summary>
    /// Returns null if CancelProcess is set after the occupied areas are computed.
    /// </summary>
    public Dictionary<PolygonType, double> GetWorldSpeciesAreas(MapaEspecies mapaEspecie, MapProperties mapproperties, bool ShowProgress)
    {

      Dictionary<PolygonType, double> areasEscena = GetOccupiedAreasByType(mapaEspecie.GetRasterData(), mapproperties);
      if (CancelProcess)
        return null;
      ZoneInMinuteCells RECT = mapaEspecie.GetRasterData().ZoneInMinuteCells;
      // Every valid habitat of the species gets an entry, set to zero when it has no occupied
      // area.
      foreach (PolygonType type in mapaEspecie.GetMapMacroFile(mapproperties, null).GetValidHabitats(true))
      {
        if (!areasEscena.ContainsKey(type))
          areasEscena.Add(type, 0);
      }
      return areasEscena;

    }

    #endregion

    #region auxiliary checks

    /// <summary>
    /// Builds the one-minute square whose lower-left corner is the minute containing the sample and
    /// tests it against the selection. The fifth point repeats the first to close the ring.
    /// </summary>
    public static bool SampleCellIsInSelection(PointF sample, List<ExPolygonF> SelectedRegion)
    {
      float step = (float)1.0 / (float)60.0; //One MInute;
      float Left = CoordsUtils.LinearMinuteToCoordF(CoordsUtils.CoordToLinearMinute(sample.X, CoordType.Longitude), CoordType.Longitude);
      float Down = CoordsUtils.LinearMinuteToCoordF(CoordsUtils.CoordToLinearMinute(sample.Y, CoordType.Latitude), CoordType.Latitude);
      List<PointF> quadrilatero = new List<PointF>();
      quadrilatero.Add(new PointF(Left, Down));
      quadrilatero.Add(new PointF(Left, Down + step));
      quadrilatero.Add(new PointF(Left + step, Down + step));
      quadrilatero.Add(new PointF(Left + step, Down));
      quadrilatero.Add(new PointF(Left, Down));

      return GeometryUtils.HasIntersections(quadrilatero, SelectedRegion);
    }



    #endregion




  }


}
