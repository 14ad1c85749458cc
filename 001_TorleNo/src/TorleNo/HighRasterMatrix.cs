#define DUMPINFO
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xurxo;

namespace TorleNo
{
  public class HighRasterMatrix
  {
    #region Private Fields
    public const bool CONSIDERISLANDASLAND = true;

    private static volatile bool cancelProcess = false;

    private MapPaint _WorldMap = null;
    Xurxo.XuUserControl xuUserControl1;
    private MapProperties mapProperties;
    private int PixelsPerMinute = 60;

  #endregion

    public delegate void Progress(string message);

    public HighRasterMatrix(MapProperties MapProperties, int PixelsPerMinute)
    {
      this.mapProperties = MapProperties;
      this.PixelsPerMinute = PixelsPerMinute;

      xuUserControl1 = new XuUserControl();
      xuUserControl1.Width = PixelsPerMinute * 60;
      xuUserControl1.Height = PixelsPerMinute * 60;

      this.WorldMap = new MapPaint(xuUserControl1, mapProperties);
      SetMapColors();
    }

    public int MaxSize
    {
      get
      {
        int val = PixelsPerMinute * 60;
        return val;
      }
    }

    public HighRasterMatrix()
    {
      mapProperties = new MapProperties();
    }

    public MapProperties WorldMapProperties
    {
      get { return mapProperties; }
      set { mapProperties = value; }
    }

    public MapPaint WorldMap
    {
      get { return _WorldMap; }
      set { _WorldMap = value; }
    }
    
    #region CancelProcess

    public static bool CancelProcess
    {
      get { return HighRasterMatrix.cancelProcess; }
      set { HighRasterMatrix.cancelProcess = value; }
    }

    #endregion

    #region Public Methods

    public void RenderCurrentMap(PictureBox ImageView)
    {
      if (_WorldMap == null)
        return;

      try
      {
        xuUserControl1.Width = ImageView.Width;
        xuUserControl1.Height = ImageView.Height;
        _WorldMap.PrepareRender();
        _WorldMap.RenderPicture(ImageView, (MapMacroOperationList)null);
      }
      catch
      {
        
      }
    }

    private void SelectRegion(
      float Left, float Right, float Up, float Down)
    {
      if (_WorldMap == null)
        return;

      float dMar = 0.0f;

      xuUserControl1.Width = (int)Math.Round(Math.Abs((Right - Left) * PixelsPerMinute * 60));
      xuUserControl1.Height = (int)Math.Round(Math.Abs((Down - Up) * PixelsPerMinute * 60));


      _WorldMap.XuGL.EnableOrthogonalProjection(Left - dMar / 2, Right + dMar / 2, Down + dMar / 2, Up - dMar / 2);
      MapDetailLevel DetailLevel = MapDetailLevel.ForceHigh;
      _WorldMap.XuGL.ResizeGL(xuUserControl1.Width, xuUserControl1.Height);   

      foreach(PolygonType polyType in _WorldMap.MainProperties.ShowPolygonTypeArray.Keys.ToList())
      {
        _WorldMap.MainProperties.ShowPolygonTypeArray[polyType] = true;
      }

      _WorldMap.MainProperties.ShowPolygonTypeArray[PolygonType.CoastBorder] = false;
      _WorldMap.MainProperties.ShowPolygonTypeArray[PolygonType.Point] = false;
      _WorldMap.MainProperties.ShowPolygonTypeArray[PolygonType.Arrow] = false;
      _WorldMap.MainProperties.ShowPolygonTypeArray[PolygonType.unknown] = false;
      _WorldMap.MainProperties.ShowPolygonTypeArray[PolygonType.unknownLines] = false;
      _WorldMap.UpdateView(
        new PointF(
          _WorldMap.XuGL.OrthogonalLeftClippingPlane - dMar / 2,
          _WorldMap.XuGL.OrthogonalDownClippingPlane + dMar / 2),
        new PointF(
          _WorldMap.XuGL.OrthogonalRightClippingPlane + dMar / 2,
          _WorldMap.XuGL.OrthogonalUpClippingPlane - dMar / 2),
        ref DetailLevel, null, null, true, false);
    }
    #endregion


    #region Private Methods

    private void SetMapColors()
    {
      WorldMap.MainProperties.ResetDefaultColors();

      if(!WorldMap.MainProperties.CheckIfColorsUnique())
      {
        int colorvalue = 0;
        foreach (PolygonType pt in Enum.GetValues(typeof(PolygonType)))
        {
          Color color = Color.FromArgb(colorvalue);
          colorvalue += 1000;
          WorldMap.MainProperties.SetColor(pt, color, false);
        }
      }

      bool ReRenderize = true;

      WorldMap.MainProperties.ShowPolygonTypeArray[PolygonType.RiverLakeIsland] =
        WorldMap.MainProperties.ShowPolygonTypeArray[PolygonType.Land];
      WorldMap.MainProperties.ColorArrayPolygonType[PolygonType.RiverLakeIsland] =
        WorldMap.MainProperties.ColorArrayPolygonType[PolygonType.Land];
    }
    #endregion
    public static void RasterizeWorldMap(MapProperties mapProperties, int PixelsPerMinute, 
      string DBFilename, bool createNewDB, bool OverWriteExistingCells, bool Vacuum, bool copytoTemp, bool makeBackupBefore,
      System.Windows.Forms.PictureBox picture = null, bool repaint = false, HighRasterMatrix.Progress progressMessage = null)
    {
      if (makeBackupBefore && System.IO.File.Exists(DBFilename))
        System.IO.File.Copy(DBFilename, DBFilename + ".bak", true);
      RasterizeWorldMap(-90, 90, -180, 180, mapProperties, PixelsPerMinute, DBFilename,
        createNewDB, OverWriteExistingCells, Vacuum, copytoTemp, picture, repaint, progressMessage);
    }
    public static void RasterizeWorldMap(int latFrom, int latTo, int longFrom, int longTo,
    MapProperties mapProperties, int PixelsPerMinute, 
      string DBFilename, bool createNewDB, bool OverWriteExistingCells, bool Vacuum, bool copytoTemp, System.Windows.Forms.PictureBox picture = null, bool repaint = false, HighRasterMatrix.Progress progressMessage = null)
    {
      cancelProcess = false;
      HashSet<PolygonType> polygonTypesToRaster = PolygonTypeUtils.GetHabitatPolyTypes();

      ModestHighRasterizedDB modestHighRasterizedDB = null;

      ModestHighRasterizedDB modestHighRasterizedDBTemp = null;
      if (!createNewDB)
      {
        if (System.IO.File.Exists(DBFilename))
        {
          modestHighRasterizedDB = new ModestHighRasterizedDB(DBFilename);
          if (PixelsPerMinute != modestHighRasterizedDB.GetPixelsPerMinute())
          {
            throw new Exception("Error en InsertCell: se intenta insertar una celda con un valor de pixels por minuto diferente del de la BD");
          }
        }
        else
          modestHighRasterizedDB = ModestHighRasterizedDB.CreateHPRasterDB(DBFilename, PixelsPerMinute);
      }
      else
      {
        modestHighRasterizedDB = ModestHighRasterizedDB.CreateHPRasterDB(DBFilename, PixelsPerMinute);
      }

      if (copytoTemp)
      {
        if (!File.Exists(Path.ChangeExtension(DBFilename, "TMP")))
          modestHighRasterizedDBTemp = ModestHighRasterizedDB.CreateHPRasterDB(Path.ChangeExtension(DBFilename, "TMP"), PixelsPerMinute);
        else
        {
          modestHighRasterizedDBTemp = new ModestHighRasterizedDB(Path.ChangeExtension(DBFilename, "TMP"));
          if (PixelsPerMinute != modestHighRasterizedDBTemp.GetPixelsPerMinute())
          {
            throw new Exception("Error en InsertCell: se intenta insertar una celda con un valor de pixels por minuto diferente del de la BD");
          }
        }
      }

      List<string> log = new List<string>();
      log.Add("COMIENZO RASTERIZADO; " + DateTime.Now.ToString());

      if (latFrom < latTo)
      {
        if(latFrom  < -90)
          latFrom = -90;
        if(latTo > 90)
          latTo = 90;

        if (longFrom < longTo)
        {
          if (longFrom < -180)
            longFrom = -180;
          if (longTo > 180)
            longTo = 180;
          HighRasterMatrix spmg = new HighRasterMatrix(mapProperties, PixelsPerMinute);
          for (int yLatitude = latFrom; yLatitude < latTo; yLatitude++)
          {
            for (int xLongitude = longFrom; xLongitude < longTo; xLongitude++)
            {
              int irepeat = 0;
              bool lrepeat = false;
              if (cancelProcess)
                return;
              while (!lrepeat && irepeat < 10 && !cancelProcess )
              {
                try
                {
                  if (cancelProcess)
                    return;

                  int idCelda = HPDegreeRasterCell.GetCellIDFromCoords(xLongitude, yLatitude);
                  bool lInsertCell = true;
                  if (!OverWriteExistingCells)
                  {
                    lInsertCell = !modestHighRasterizedDB.CellExists(idCelda);
                  }
                  if (lInsertCell)
                  {
                    PolygonType defaultPolyType = PolygonType.Point;
                    HPDegreeRasterCell HPDeg = spmg.RasterDegreeCell(xLongitude, yLatitude, polygonTypesToRaster, picture, repaint);
                    if (cancelProcess)
                      return;

                    if (cancelProcess)
                      return;

                    modestHighRasterizedDB.InsertCell(HPDeg, true);
                    if (copytoTemp)
                    {
                      modestHighRasterizedDBTemp.InsertCell(HPDeg, true);
                    }

                    HPDegreeRasterCell HPDegRec = modestHighRasterizedDB.GetHPRasterCell(HPDeg.CellID);

                    if (!COMPARAR(HPDegRec, HPDeg))
                      throw new Exception("Error comprobacion celdas");

                    if (progressMessage != null)
                    {
                      progressMessage("Rasterizing Longitude:" + xLongitude.ToString() + " to " + (xLongitude + 1).ToString() +
                        " Latitude:" + yLatitude.ToString() + " to " + (yLatitude + 1).ToString());
                    }

                    if (HPDeg.Full)
                    {
                      string valor = "CELDA; " + idCelda.ToString() + " ;LLENO ; " + defaultPolyType.ToString() + "; " + xLongitude.ToString() + " ; " + yLatitude.ToString();
                      System.Console.WriteLine(valor);
#if DUMPINFO
                      log.Add(valor);
#endif
                    }
                    else
                    {
                      string valor = "CELDA; " + idCelda.ToString() + " ;TO DB; " + xLongitude.ToString() + " ; " + yLatitude.ToString();
                      System.Console.WriteLine(valor);
#if DUMPINFO
                      log.Add(valor);
#endif
                    }
                  }
                  else
                  {
                    if (progressMessage != null)
                      progressMessage("Skipping Longitude:" + xLongitude.ToString() + " Latitude:" + yLatitude.ToString() + ". Data already exist");
                    string valor = "CELDA; " + idCelda.ToString() + " ;YA EXISTENTE; " + xLongitude.ToString() + " ; " + yLatitude.ToString();
                    System.Console.WriteLine(valor);
#if DUMPINFO
                    log.Add(valor);
#endif
                  }
                  lrepeat = true;
                }
                catch
                {
                  throw;

                }
              }
            }
          }
          if (Vacuum)
            modestHighRasterizedDB.Vacuum();
          System.Console.WriteLine("FINALIZADO");
          log.Add("FINALIZADO");
#if DUMPINFO
          Utils.AppendToTextFile(Path.ChangeExtension(DBFilename, ".CSV"), log, true, null);
#endif
        }
      }
    }

    private class RangeRecord
    {
      public int Latitude;
      public int RangeInit;
      public int RangeEnd;
      public PolygonType polygonType;
      public RangeRecord(int Latitude, int RangeInit, int RangeEnd, PolygonType polygonType)
      {
        this.Latitude = Latitude;
        this.RangeInit = RangeInit;
        this.RangeEnd = RangeEnd;
        this.polygonType = polygonType;
      }
    }
    
    public HPDegreeRasterCell RasterDegreeCell(float LeftCoord, float DownCoord, HashSet<PolygonType> polygonTypesToRaster,
      System.Windows.Forms.PictureBox picture = null, bool repaint = false)
    {
      bool Full;
      PolygonType FullPolyType;
      HPDegreeCellSparseMatrix ListaPixels = this.RasterDegreeCellToData(LeftCoord, DownCoord, out Full, out FullPolyType, picture, repaint, polygonTypesToRaster);

      HPDegreeRasterCell HPDegreeRasterCell = new HPDegreeRasterCell(HPDegreeRasterCell.GetCellIDFromCoords(LeftCoord, DownCoord), FullPolyType, Full, ListaPixels);
      return HPDegreeRasterCell;
    }

    private static bool COMPARAR(HPDegreeRasterCell a, HPDegreeRasterCell b)
    {
      if (a.CellID != b.CellID)
        return false;
      if (a.DefaultPolyType != b.DefaultPolyType)
        return false;
      if (a.Full != b.Full)
        return false;

      if (((a.SparceMatrix == null)) && (b.SparceMatrix == null))
        return true;

      if (b.SparceMatrix.InternalPolyMatrix.Count() != a.SparceMatrix.InternalPolyMatrix.Count())
        return false;

      foreach (PolygonType pt in a.SparceMatrix.InternalPolyMatrix.Keys)
      {
        if (!b.SparceMatrix.InternalPolyMatrix.ContainsKey(pt))
          return false;
        foreach (short lat in a.SparceMatrix.InternalPolyMatrix[pt].Keys)
        {
          if (lat >= a.SparceMatrix.PixelsPerMinute * 60 || lat < 0)
            throw new Exception("Error en COMPARAR latitud fuera de rango");
          if (!b.SparceMatrix.InternalPolyMatrix[pt].ContainsKey(lat))
            return false;

          if (b.SparceMatrix.InternalPolyMatrix[pt][lat].Count() != a.SparceMatrix.InternalPolyMatrix[pt][lat].Count())
            return false;

          foreach (CoordsRange range in a.SparceMatrix.InternalPolyMatrix[pt][lat])
          {
            if (range.Init >= a.SparceMatrix.PixelsPerMinute * 60 || range.Init < 0)
              throw new Exception("Error en COMPARAR longitud fuera de rango");
            if (range.End >= a.SparceMatrix.PixelsPerMinute * 60 || range.End < 0)
              throw new Exception("Error en COMPARAR longitud fuera de rango");
            if (!b.SparceMatrix.InternalPolyMatrix[pt][lat].Exists(op => op.Init == range.Init && op.End == range.End))
              return false;
          }

        }
      }

      if (b.SparceMatrix.InternalLineMatrix.Count() != a.SparceMatrix.InternalLineMatrix.Count())
        return false;

      foreach (PolygonType pt in a.SparceMatrix.InternalLineMatrix.Keys)
      {
        if (!b.SparceMatrix.InternalLineMatrix.ContainsKey(pt))
          return false;
        foreach (short lat in a.SparceMatrix.InternalLineMatrix[pt].Keys)
        {
          if (!b.SparceMatrix.InternalLineMatrix[pt].ContainsKey(lat))
            return false;

          if (b.SparceMatrix.InternalLineMatrix[pt][lat].Count() != a.SparceMatrix.InternalLineMatrix[pt][lat].Count())
            return false;

          if (lat >= a.SparceMatrix.PixelsPerMinute * 60 || lat < 0)
            throw new Exception("Error en COMPARAR latitud fuera de rango");
          foreach (short range in a.SparceMatrix.InternalLineMatrix[pt][lat])
          {
            if (range >= a.SparceMatrix.PixelsPerMinute * 60 || range < 0)
              throw new Exception("Error en COMPARAR longitud fuera de rango");
            if (!b.SparceMatrix.InternalLineMatrix[pt][lat].Contains(range))
              return false;

          }

        }
      }
      return true;
    }

    #region RasterWorld
    private HPDegreeCellSparseMatrix RasterDegreeCellToData(float LeftCoord, float DownCoord, out bool Full, out PolygonType FullpolyType,
        PictureBox picture, bool repaint, HashSet<PolygonType> polygonTypesToRaster = null)
    {
      Full = true;
      FullpolyType = PolygonType.Point;
      cancelProcess = false;

      HPDegreeCellSparseMatrix ListaPixels = new HPDegreeCellSparseMatrix(PixelsPerMinute);

      if (cancelProcess)
        return null;

      SelectRegion(LeftCoord, LeftCoord + 1, DownCoord + 1, DownCoord);

      PictureBox pt = new PictureBox();
      pt.Hide();
      pt.Width = xuUserControl1.Width;
      pt.Height = xuUserControl1.Height;
      if (cancelProcess)
        return null;
      RenderCurrentMap(pt);

      try
      {
        if (picture != null & repaint)
        {
          picture.Image = new Bitmap(pt.Image);
          picture.Refresh();
          Application.DoEvents();
        }
      }
      catch
      {
      }

      if (cancelProcess)
        return null;


      Bitmap bmp = RasterizeMapPortionToSparseMatrix(
        new Bitmap(pt.Image), ListaPixels, repaint, polygonTypesToRaster,
        out  Full, out FullpolyType);

      if (picture != null & repaint)
      {
        try
        {

          picture.Image = new Bitmap(bmp as Image);
          picture.Refresh();
          Application.DoEvents();
        }
        catch
        {
          
        }
      }

      bmp.Dispose();
      pt.Image.Dispose();
      pt.Dispose();
      pt = null; 
      return ListaPixels;
    }

    private bool AcceptedPolys(PolygonType polygonType)
    {
      if (polygonType == PolygonType.Sea)
        return true;
      if (polygonType == PolygonType.Land)
        return true;
      if (polygonType == PolygonType.RiverLakeIsland)
        return true;
      if(PolygonTypeUtils.IsFreshWaterHabitat(polygonType))
        return true;
      return false;
    }

    private Bitmap RasterizeMapPortionToSparseMatrix(Bitmap BM, HPDegreeCellSparseMatrix ListaPixels,
      bool repaint, HashSet<PolygonType> polygonTypesToRaster, out bool fFull, out PolygonType FullpolyType)
    {
      System.Drawing.Imaging.BitmapData bmpData = BM.LockBits(
           new System.Drawing.Rectangle(0, 0, BM.Width, BM.Height),
           System.Drawing.Imaging.ImageLockMode.ReadWrite, BM.PixelFormat);

      IntPtr ptr = bmpData.Scan0;

      int pixelsize = 0;
      switch (BM.PixelFormat)
      {
        case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
            pixelsize = 3;
            break;
        case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
        case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
        case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
            pixelsize = 4;
            break;
        default:
          throw new Exception("Error: pixel format not supported in AnalyzeMap");
      }

      Dictionary<PolygonType, int> colorArray = this.mapProperties.GetColorArrayForPolyTypes(false);
      // Declare an array to hold the bytes of the bitmap.
      int bytes = BM.Width * BM.Height * pixelsize;
      byte[] rgbValues = new byte[bytes];


      int rows = BM.Size.Height;
      int cols = BM.Size.Width;



      // Copy the RGB values into the array.
      System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytes);
      int defaultPC = rgbValues[2] * 256*256 + rgbValues[1] * 256 +  rgbValues[0];
      FullpolyType = colorArray.First(op => op.Value == defaultPC).Key;
      if (!AcceptedPolys(FullpolyType))
        throw new Exception("error en RasterizeMapPortionToSparseMatrix: color inesperado");


      Parallel.For<List<RangeRecord>>(0, rows, () => new List<RangeRecord>(),
      (y, loop, subtotal) =>
      {
        int Latitude = (rows - 1 - y);

        PolygonType currentPolyType = PolygonType.unknown;
        int rangeinit = 0;
        for (int x = 0; x < cols; x++)
        {
          int index = (y * cols + x) * pixelsize;
          if (cancelProcess)
          {
            break;
          }
        
          int Longitude = x;
          int PC = rgbValues[index + 2] *256*256 + rgbValues[index + 1] * 256 + rgbValues[index];
          PolygonType observedPolyType = colorArray.First(op => op.Value == PC).Key;
          if (!AcceptedPolys(observedPolyType))
            throw new Exception("error en RasterizeMapPortionToSparseMatrix: color inesperado");
          if (currentPolyType != observedPolyType)
          {
            //En el principio del bucle polygonType es defaultPolyType, luego si empiezo por ahí no guardo
            //polygonTypesToRaster es nulo si no hay que discriminar
            if (polygonTypesToRaster == null || polygonTypesToRaster.Contains(currentPolyType))
            {
              subtotal.Add(new RangeRecord(Latitude, rangeinit, x-1, currentPolyType));
            }
            currentPolyType = observedPolyType;
            rangeinit = x;
          }
        }
        //Se añade el último rango de la fila
        if (!(cols - 1 < rangeinit))
        {
          if (polygonTypesToRaster == null || polygonTypesToRaster.Contains(currentPolyType))
          {
            subtotal.Add(new RangeRecord(Latitude, rangeinit, cols-1, currentPolyType));
          }
        }
        return subtotal;
      },
      (sublist) =>
      {
        lock (ListaPixels)
        {
          foreach (RangeRecord rr in sublist)
          {
            if (rr.RangeInit == rr.RangeEnd)
            {
              ListaPixels.AddOccupiedRangeL(rr.Latitude, rr.RangeInit, rr.polygonType);
            }
            else
            {
              ListaPixels.AddOccupiedRangeL(rr.Latitude, rr.RangeInit, rr.RangeEnd, rr.polygonType);
            }
          }
        }
      });

      if (repaint && !cancelProcess)
      {
        int indexrow = 0;
        foreach (PolygonType pt in ListaPixels.InternalPolyMatrix.Keys)
        {
          foreach (short lat in ListaPixels.InternalPolyMatrix[pt].Keys)
          {
            foreach (CoordsRange cr in ListaPixels.InternalPolyMatrix[pt][lat])
            {
              for (int long1 = cr.Init; long1 <= cr.End; long1++)
              {
                Xurxo.JColor jdest = new JColor( Color.LightSalmon);
                int y = rows - lat - 1;      
                indexrow = BM.Size.Width * y * pixelsize + long1 * pixelsize;
                switch (pt)
                {
                  case PolygonType.Sea:
                    jdest = new JColor(Color.MediumAquamarine);
                    break;
                  case PolygonType.Land:
                    jdest = new JColor(Color.Gray);
                    break;
                  case PolygonType.Channels_Lines:
                  case PolygonType.Channels_Polygons:
                  case PolygonType.Ditches_Lines:
                  case PolygonType.Ditches_Polygons:
                  case PolygonType.Drains_Lines:
                  case PolygonType.Drains_Polygons:
                    jdest = new JColor(Color.Red);
                    break;
                  case PolygonType.RiverPolygons:
                  case PolygonType.RiverLine:
                  case PolygonType.Lake:
                    jdest = new JColor(Color.Orange);
                    break;
                  case PolygonType.Reservoirs:
                  case PolygonType.Wetlands:
                    jdest = new JColor(Color.PaleVioletRed);
                    break;
                }
                rgbValues[indexrow] = (byte)(jdest.Blue * 255);
                rgbValues[indexrow + 1] = (byte)(jdest.Green * 255);
                rgbValues[indexrow + 2] = (byte)(jdest.Red * 255);
              }
            }      
          }
        }
        foreach (PolygonType pt in ListaPixels.InternalLineMatrix.Keys)
        {
          foreach (short lat in ListaPixels.InternalLineMatrix[pt].Keys)
          {
            foreach (short long1 in ListaPixels.InternalLineMatrix[pt][lat])
            {
              Xurxo.JColor jdest = new JColor(Color.LightSalmon);
              int y = rows - lat - 1;
              indexrow = BM.Size.Width * y * pixelsize + long1 * pixelsize;
              switch (pt)
              {
                case PolygonType.Sea:
                  jdest =  new JColor(Color.MediumAquamarine);
                  break;
                case PolygonType.Land:
                  jdest = new JColor(Color.Gray);
                  break;
                case PolygonType.Channels_Lines:
                case PolygonType.Channels_Polygons:
                case PolygonType.Ditches_Lines:
                case PolygonType.Ditches_Polygons:
                case PolygonType.Drains_Lines:
                case PolygonType.Drains_Polygons:
                  jdest = new JColor(Color.Red);
                  break;
                case PolygonType.RiverPolygons:
                case PolygonType.RiverLine:
                case PolygonType.Lake:
                  jdest = new JColor(Color.Orange);
                  break;
                case PolygonType.Reservoirs:
                case PolygonType.Wetlands:
                  jdest = new JColor(Color.PaleVioletRed);
                  break;
              }
              rgbValues[indexrow] = (byte)(jdest.Blue*255);
              rgbValues[indexrow + 1] = (byte)(jdest.Green*255);
              rgbValues[indexrow + 2] = (byte)(jdest.Red*255);
            }
          }
        }

      }
      // Copy the RGB values back to the bitmap
      System.Runtime.InteropServices.Marshal.Copy(rgbValues, 0, ptr, bytes);

      rgbValues = null;
      // Unlock the bits.
      fFull = ListaPixels.InternalPolyMatrix.Count + ListaPixels.InternalLineMatrix.Count == 1;
      BM.UnlockBits(bmpData);
      return BM;
    }
    #endregion



  }
}
