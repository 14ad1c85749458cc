/*
 * Turns species map records read from a SQLite database into in-memory objects. MapsRecordSet
 * wraps an open reader and the connection that owns it: the caller calls MoveNext, then GetData
 * for each row, and closes the set when done. Each row becomes a MapDataRow, which converts to
 * either a metadata-only DatosMapaEspecies or a full MapaEspecies carrying the compressed raster,
 * macro and area blobs. MapaEspecies keeps those blobs compressed and decodes each one only on
 * first access, caching the result until FreeMem or a setter clears it. The static
 * GetDataFromMapDataRow methods read the same columns from a DataRow instead of a reader.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Ionic.Zlib;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Linq;
using static TorleNo.Utils;


namespace TorleNo
{
    /// <summary>
    /// Taxonomy data as loaded from the database
    /// </summary>
    public class TaxonomyDataRow
    {
        public Int64 EspecieID;
        public Int64 ClaseID;
        public Int64 OrdenID;
        public Int64 FamiliaID;
        public Int64 GeneroID;
        public string Especie;
        public string Clase;
        public string Orden;
        public string Familia;
        public string Genero;

        /// <summary>
        /// Copies each ID and name into a new Taxonomia, so changing the result's fields leaves
        /// this row untouched.
        /// </summary>
        public Taxonomia GetTaxonomy()
        {
            Taxonomia result = new Taxonomia();
            result.EspecieID = EspecieID;
            result.GeneroID = GeneroID;
            result.FamiliaID = FamiliaID;
            result.OrdenID = OrdenID;
            result.ClaseID = ClaseID;
            result.Especie = Especie;
            result.Genero = Genero;
            result.Familia = Familia;
            result.Orden = Orden;
            result.Clase = Clase;

            return result;
        }
    }

    /// <summary>
    /// Map data as loaded from the database, including the taxonomy
    /// </summary>
    public class MapDataRow
    {
        public Int64 EspecieID;
        public Int64 ClaseID;
        public Int64 OrdenID;
        public Int64 FamiliaID;
        public Int64 GeneroID;
        public string Especie;
        public string Clase;
        public string Orden;
        public string Familia;
        public string Genero;
        /// <summary>
        /// These blobs hold the database bytes still compressed; DatosMapaAsRaster, MacroFileAsMap
        /// or a MapaEspecies built by MapaEspecie decompress them. GetData leaves DatosMapa null
        /// when the row is not processed.
        /// </summary>
        public byte[] DatosMapa;
        public byte[] AreaData;
        public byte[] MacroFile;
        /// <summary>
        /// Kept as the raw integer from the database and cast to CodTipoEspecie only when a
        /// DatosMapaEspecies or MapaEspecies is built.
        /// </summary>
        public Int32 TipoEspecie;
        public double LatitudMinima;
        public double LatitudMaxima;
        public double LongitudMinima;
        public double LongitudMaxima;
        public double AreaOcupada;
        public double PatchIndex;
        public double ConvexHullArea;
        public double EOOArea;
        public double AlphaShapeParam;
        public EOOCalculationMode EOOMode;
        public bool Rasterizado;
        public string ReferenceMapVersion;
        /// <summary>
        /// GetData leaves both dates at 0 when parsing fails, unlike the DataRow readers, which
        /// store -1 for an empty value.
        /// </summary>
        public Int64 ProcessDate;
        public Int64 InsertionDate;

        /// <summary>
        /// Builds a fresh Taxonomia on each call, so every map object built from this row gets its
        /// own taxonomy instance.
        /// </summary>
        public Taxonomia TaxoMapa()
        {
            Taxonomia result = new Taxonomia();
            result.EspecieID = EspecieID;
            result.GeneroID = GeneroID;
            result.FamiliaID = FamiliaID;
            result.OrdenID = OrdenID;
            result.ClaseID = ClaseID;
            result.Especie = Especie;
            result.Genero = Genero;
            result.Familia = Familia;
            result.Orden = Orden;
            result.Clase = Clase;

            return result;
        }

        /// <summary>
        /// Processed means rasterized and rasterized against the current reference map: the stored
        /// version string must equal the one MapProperties reports, otherwise the raster is out of
        /// date and false is returned.
        /// </summary>
        public Boolean EstaProcesado(MapProperties mapProperties)
        {
            if (Rasterizado && mapProperties.GetRasterizedMapMatrixVersion() == ReferenceMapVersion) return true;
            return false;
        }

        public bool IsLimitedToRect(int maxEndemicWidth, int MaxEndemicHeight)
        {
            // Uses only the four bounding-box fields; the map blobs are not read.
            return DatosMapaEspecies.IsLimitedToRect(LatitudMinima,LatitudMaxima,LongitudMinima,LongitudMaxima,maxEndemicWidth,MaxEndemicHeight);
        }

        /// <summary>
        /// Hands the three blobs over still compressed; each setter clears its decoded cache, so
        /// the work is deferred until GetRasterData, RawMacroFile or GetMapMacroFile, or AreaData
        /// is first read.
        /// </summary>
        public MapaEspecies MapaEspecie()
        {
            MapaEspecies mapdata = new MapaEspecies();
            mapdata.SetRawRasterData(DatosMapa);
            mapdata.setAreaData(AreaData);
            mapdata.setRawMacroFile(MacroFile);

            mapdata.TipoEspecie = (CodTipoEspecie)TipoEspecie;
            mapdata.LatitudMinima = LatitudMinima;
            mapdata.LatitudMaxima = LatitudMaxima;
            mapdata.LongitudMinima = LongitudMinima;
            mapdata.LongitudMaxima = LongitudMaxima;
            mapdata.AreaOcupada = AreaOcupada;
            mapdata.PatchIndex = PatchIndex;
            mapdata.EOOArea = EOOArea;
            mapdata.AlphaShapeParam = AlphaShapeParam;
            mapdata.EOOMode = EOOMode;
            mapdata.TaxonomiaEspecie = TaxoMapa();
            mapdata.Rasterizado = Rasterizado;
            mapdata.ReferenceMapVersion = ReferenceMapVersion;
            mapdata.ProcessDate = ProcessDate;
            mapdata.InsertionDate = InsertionDate;
            mapdata.ConvexHullArea = ConvexHullArea;
            mapdata.AlphaShapeParam = AlphaShapeParam;
            return mapdata;
        }

        /// <summary>
        /// Copies the same scalar fields and taxonomy as MapaEspecie but none of the blobs, giving
        /// a lighter object that is enough for IsEndemic, IsLimitedToRect and EstaProcesado.
        /// </summary>
        public DatosMapaEspecies AsDatosMapaEspecies()
        {
            DatosMapaEspecies mapdata = new DatosMapaEspecies();
            mapdata.TipoEspecie = (CodTipoEspecie)TipoEspecie;
            mapdata.LatitudMinima = LatitudMinima;
            mapdata.LatitudMaxima = LatitudMaxima;
            mapdata.LongitudMinima = LongitudMinima;
            mapdata.LongitudMaxima = LongitudMaxima;
            mapdata.AreaOcupada = AreaOcupada;
            mapdata.PatchIndex = PatchIndex;
            mapdata.EOOArea = EOOArea;
            mapdata.AlphaShapeParam = AlphaShapeParam;
            mapdata.EOOMode = EOOMode;
            mapdata.TaxonomiaEspecie = TaxoMapa();
            mapdata.Rasterizado = Rasterizado;
            mapdata.ReferenceMapVersion = ReferenceMapVersion;
            mapdata.ProcessDate = ProcessDate;
            mapdata.InsertionDate = InsertionDate;
            mapdata.ConvexHullArea = ConvexHullArea;
            return mapdata;
        }

        public DatosMapaEspecies DatosMapaEspecie()
        {
            // Gives the same result as AsDatosMapaEspecies.
            DatosMapaEspecies res = AsDatosMapaEspecies();
            return res;
        }

        /// <summary>
        /// Decompresses and unpacks the macro blob on each call, with no caching and no taxonomy
        /// attached, unlike MapaEspecies.GetMapMacroFile. It returns null when no blob was loaded
        /// and throws when unpacking yields null.
        /// </summary>
        public MapMacroOperationList MacroFileAsMap(MapProperties mapProps)
        {
            if (MacroFile != null )
            {
                MapMacroOperationList res = MapMacroOperationList.UnPack(ZipUtils.DeCompress(MacroFile), mapProps);
                if (res == null) throw new Exception("Error reading Map macrofile from database");
                return res;
            }
            else return null;
        }
        /// <summary>
        /// Decodes the raster blob on each call without caching; null blob gives null, an
        /// undecodable one throws.
        /// </summary>
        public RasteredMapSparseMatrix DatosMapaAsRaster()
        {
            if (DatosMapa != null)
            {
                RasteredMapSparseMatrix res = RasteredMapSparseMatrix.UnPack(ZipUtils.DeCompress(DatosMapa));
                if (res == null) throw new Exception("Error reading Map raster data from database");
                return res;
            }
            else return null;
        }
    }

    /// <summary>
    /// Handles a read set of maps from the database
    /// </summary>
    public class MapsRecordSet
    {
        /// <summary>
        /// A forward-only reader: MoveNext advances it, and GetData reads whichever row it is
        /// currently on.
        /// </summary>
        private IDataReader maptable;
        /// <summary>
        /// Supplied by the caller and never updated, so it need not match the number of rows
        /// MoveNext actually visits.
        /// </summary>
        private Int32 _count=0;
        /// <summary>
        /// Starts true and is set false only by the constructor; SecureClose uses it to skip a
        /// second release.
        /// </summary>
        private Boolean Closed = true;

        /// <summary>
        /// The record set owns this connection and closes it together with the reader.
        /// </summary>
        private SQLiteConnection conexionModestRCursor;
        public MapsRecordSet(IDataReader _maptable,Int32 count,SQLiteConnection _conexionModestRCursor)
        {
            maptable = _maptable;
            _count = count;
            conexionModestRCursor = _conexionModestRCursor;
            Closed = false;
        }

        /// <summary>
        /// The finalizer releases reader and connection if the caller never closed the set, and
        /// swallows exceptions because one thrown from a finalizer would end the process.
        /// </summary>
        ~MapsRecordSet()
        {
            try { SecureClose(); }
            catch { }
        }
        /// <summary>
        /// Does not check Closed and lets exceptions propagate: if Dispose throws, the connection
        /// is not closed and Closed stays false.
        /// </summary>
        public void Close()
        {
            maptable.Dispose();
            ModestRDBBaseClass.SafeCloseConection(conexionModestRCursor);
            Closed = true;
        }

        /// <summary>
        /// Marks itself closed before releasing anything and resets the flag if either step throws,
        /// so a later call retries. Each step has its own try, so the connection is still closed
        /// when disposing the reader fails.
        /// </summary>
        public void SecureClose()
        {
            if (Closed) return;
            Closed = true;
            try { maptable.Dispose(); }
            catch { Closed = false; }
            try { ModestRDBBaseClass.CloseConection(conexionModestRCursor); }
            catch { Closed = false; }
        }


        public Boolean MoveNext()
        {
            // Must be called before the first GetData, since a reader starts before the first row;
            // returns false once the rows run out.
            return maptable.Read();
        }

        public Int32 Count()
        {
            // Returns the count given to the constructor, not a count of rows read.
            return _count;
        }

        /// <summary>
        /// Builds a MapDataRow from the current row by column name. IDs and integers are parsed
        /// from their text form, so a NULL in those columns becomes an empty string and the parse
        /// throws a FormatException.
        /// </summary>
        public MapDataRow GetData()
        {
            MapDataRow mapData =new MapDataRow();

            mapData.EspecieID = long.Parse(maptable["especieID"].ToString());
            mapData.ClaseID = long.Parse(maptable["claseID"].ToString());
            mapData.OrdenID = long.Parse(maptable["ordenID"].ToString());
            mapData.FamiliaID = long.Parse(maptable["familiaID"].ToString());
            mapData.GeneroID = long.Parse(maptable["generoID"].ToString());
            mapData.Clase = maptable["clase"].ToString();
            mapData.Orden = maptable["orden"].ToString();
            mapData.Familia = maptable["familia"].ToString();
            mapData.Genero = maptable["genero"].ToString();
            mapData.Especie = maptable["especie"].ToString();
            // NULL blobs become null references; a non-NULL value must be a byte array or the cast
            // throws.
            if (maptable["macrofile"] == DBNull.Value || maptable["macrofile"] == null)
            {
                mapData.MacroFile = null;
            }
            else
            {
                mapData.MacroFile = (byte[])maptable["macrofile"];
            }
            // Only the value 1 counts as processed; any other integer means not rasterized.
            mapData.Rasterizado = int.Parse(maptable["processed"].ToString()) == 1;
            // Raster bytes are dropped for unprocessed rows, so DatosMapa is non-null only when
            // Rasterizado is true and the column holds data.
            if (!mapData.Rasterizado || maptable["data"] == DBNull.Value || maptable["data"] == null) 
                mapData.DatosMapa = null;
            else
            {
                mapData.DatosMapa = (byte[])maptable["data"];
            }
            if (maptable["AreaData"] == DBNull.Value || maptable["AreaData"] == null)
            {
                mapData.AreaData = null;
            }
            else
            {
                mapData.AreaData = (byte[])maptable["AreaData"];
            }
            
            mapData.TipoEspecie = int.Parse(maptable["tipo_especie"].ToString());
            // Bounds, area and patch index are read without a NULL check, unlike the optional
            // columns that follow.
            mapData.LatitudMinima = ModestRDBBaseClass.GetDoubleField(maptable["latitudminima"]);
            mapData.LatitudMaxima = ModestRDBBaseClass.GetDoubleField(maptable["latitudmaxima"]);
            mapData.LongitudMinima = ModestRDBBaseClass.GetDoubleField(maptable["longitudminima"]);
            mapData.LongitudMaxima = ModestRDBBaseClass.GetDoubleField(maptable["longitudmaxima"]);
            mapData.AreaOcupada = ModestRDBBaseClass.GetDoubleField(maptable["Area"]);
            mapData.PatchIndex = ModestRDBBaseClass.GetDoubleField(maptable["PatchIndex"]);
            // Optional columns fall back to defaults: ConvexHullArea, EOOArea and AlphaShapeParam
            // to 0, and EOOMode to ConvexHull.
            if (maptable["ConvexHullArea"] == null || maptable["ConvexHullArea"] == DBNull.Value)
            {
                mapData.ConvexHullArea = 0;
            }
            else
            {
                mapData.ConvexHullArea = ModestRDBBaseClass.GetDoubleField(maptable["ConvexHullArea"]);
            }

            if (maptable["EOOArea"] == null || maptable["EOOArea"] == DBNull.Value)
            {
                mapData.EOOArea = 0;
            }
            else
            {
                mapData.EOOArea = ModestRDBBaseClass.GetDoubleField(maptable["EOOArea"]);
            }

            if (maptable["AlphaShapeParam"] == null || maptable["AlphaShapeParam"] == DBNull.Value)
            {
                mapData.AlphaShapeParam = 0;
            }
            else
            {
                mapData.AlphaShapeParam = ModestRDBBaseClass.GetDoubleField(maptable["AlphaShapeParam"]);
            }
            if (maptable["EOOMode"] == null || maptable["EOOMode"] == DBNull.Value)
            {
                mapData.EOOMode = EOOCalculationMode.ConvexHull;
            }
            else
            {
                // The integer is cast straight to the enum; C# does not check the range, so an
                // unknown number is kept as an undefined EOOCalculationMode value.
                mapData.EOOMode = (EOOCalculationMode)int.Parse(maptable["EOOMode"].ToString());
            }
            // A NULL version becomes an empty string here, while the DataRow readers turn an empty
            // version into "0"; EstaProcesado compares these strings exactly.
            mapData.ReferenceMapVersion = maptable["referencemapversion"].ToString();
            {
                // Any failure, such as a missing column, an empty value or non-numeric text, is
                // swallowed. ProcessDate is assigned first, so if only insertDate fails
                // ProcessDate keeps its parsed value and InsertionDate stays 0.
                try
                {
                    mapData.ProcessDate = long.Parse(maptable["processDate"].ToString());
                    mapData.InsertionDate = long.Parse(maptable["insertDate"].ToString());
                }
                catch
                {
                }
            }

            return mapData;
        }

    }

    /// <summary>
    /// Map data as it comes from the database 
    /// </summary>
    public class DatosMapaEspecies
    {
        /// <summary>
        /// The DataRow readers store -1 for a missing date, so 0 here means the value was never
        /// set.
        /// </summary>
        public Int64 ProcessDate = 0;
        public Int64 InsertionDate = 0;
        public CodTipoEspecie TipoEspecie;

        /// <summary>
        /// the species taxonomy 
        /// </summary>
        public Taxonomia TaxonomiaEspecie = null;
        /// <summary>
        /// The MIN_LATITUDE_FIELD AS LATITUD_MINIMA
        /// </summary>
        public double LatitudMinima = 0;
        /// <summary>
        /// the MAX_LATITUDE_FIELD AS LATITUD_MAXIMA
        /// </summary>
        public double LatitudMaxima = 0;
        /// <summary>
        /// the MIN_LONGITUDE_FIELD as LONGITUD_MINIMA
        /// </summary>
        public double LongitudMinima = 0;
        /// <summary>
        /// the MAX_LONGITUDE_FIELD as LONGITUD_MAXIMA
        /// </summary>
        public double LongitudMaxima = 0;
        /// <summary>
        /// the area of the map in KM2
        /// </summary>
        public double AreaOcupada = 0;
        public double PatchIndex = 0;
        /// <summary>
        /// the area of the convex hull in KM^2
        /// </summary>
        public double ConvexHullArea = 0;
        /// <summary>
        /// the MAPS.EOOArea field property. the area of the EOO in KM^2
        /// </summary>
        public double EOOArea = 0;
        /// <summary>
        /// the alpha shape parameter used to calculate EOO area
        /// </summary>
        public double AlphaShapeParam = 0;
        /// <summary>
        /// the EOO calculation mode
        /// </summary>
        public EOOCalculationMode EOOMode = EOOCalculationMode.ConvexHull;
        /// <summary>
        /// true if the species has been rasterized, false otherwise
        /// </summary>
        public Boolean Rasterizado = false;
        /// <summary>
        /// If the species data has been calculated with a modified map database, 
        /// the rasterized maps needs to be recalculated
        /// </summary>
        public string ReferenceMapVersion = "-1";

        /// <summary>
        /// true if the map is already procesed. False otherwise
        /// </summary>
        /// <returns></returns>
        public Boolean EstaProcesado(MapProperties mapProperties)
        {
            // With the default Rasterizado false, a newly built object is never processed until
            // the flag and version are filled in.
            if (Rasterizado && mapProperties.GetRasterizedMapMatrixVersion() == ReferenceMapVersion) return true;
            return false;
        }

        /// <summary>
        /// check if the map bounding box has width and height under predefined limits
        /// </summary>
        /// <returns>true if it is, false otherwise</returns>
        public static bool IsLimitedToRect(double _MinLat , double _MaxLat ,double _MinLon ,double _MaxLon , int maxEndemicWidth, int MaxEndemicHeight)        
        {
            // Width is measured along the minimum-latitude edge and height along the
            // maximum-longitude edge. The width test returns early, so with a limit of 100 and a
            // width of 120 km, false comes back without computing the height.
            double mapwidth = LongLat.CalculateDistanceKM(new LongLat(_MaxLon,_MinLat),new LongLat(_MinLon,_MinLat));
            if (mapwidth > maxEndemicWidth) return false;
            double mapheight = LongLat.CalculateDistanceKM(new LongLat(_MaxLon,_MinLat),new LongLat(_MaxLon,_MaxLat));
            if (mapheight > MaxEndemicHeight) return false;
            return true;
        }

        public static double OccupiedRectArea(double _MinLat, double _MaxLat, double _MinLon, double _MaxLon)
        {
            // Each bound is rounded through float before the rectangle is built, so the area
            // reflects single-precision coordinates. The arguments go in the order min longitude,
            // max longitude, max latitude, min latitude.
            return LongLat.CalculateAreaOfRect(new CoordsRectangle(
                (double)((float)_MinLon), (double)((float)_MaxLon), (double)((float)_MaxLat), (double)((float)_MinLat)));
        }


        public static bool IsLimitedToRect(DatosMapaEspecies mapa, int maxEndemicWidth, int MaxEndemicHeight)
        {
            // Instance and static overloads all reach the coordinate overload, so all of them
            // apply the same limits.
            return IsLimitedToRect(mapa.LatitudMinima, mapa.LatitudMaxima, mapa.LongitudMinima, mapa.LongitudMaxima, maxEndemicWidth, MaxEndemicHeight);
        }

        public bool IsLimitedToRect(int maxEndemicWidth, int MaxEndemicHeight)
        {
            return IsLimitedToRect(this,maxEndemicWidth, MaxEndemicHeight);
        }

        public double OccupiedRectArea()
        {
            return OccupiedRectArea(LatitudMinima, LatitudMaxima, LongitudMinima, LongitudMaxima);
        }

        /// <summary>
        /// returns true if the map is endemic according to the criteria given
        /// </summary>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public Boolean IsEndemic(EndemicCriteria criteria)
        {
            // Each style compares one stored area against one threshold, inclusive. The percent
            // styles compare AreaOcupada or EOOArea directly against MaximumAreaPercent with no
            // conversion here, so any scaling has to be done before these fields are set.
            switch (criteria.EndemicCriterion )
            {
                case EndemicCriteriaStyle.AbsoluteAOO:
                    return AreaOcupada <= criteria.MaximumAbsoluteAOO;
                case EndemicCriteriaStyle.AbsoluteEOO:
                    return EOOArea <= criteria.MaximumAbsoluteEOO;
                case EndemicCriteriaStyle.LowerAOOPercent:
                    return AreaOcupada <= criteria.MaximumAreaPercent;
                case EndemicCriteriaStyle.LowerEOOAreaPercent: 
                    return EOOArea <= criteria.MaximumAreaPercent;

            }
            // Reached only for a style without a case above, such as a new enum member.
            throw new Exception("Invalid  EndemicCriteriaStyle in IsEndemic(EndemicCriteria criteria)");
        }

        /// <summary>
        /// Reads the same columns as MapsRecordSet.GetData but from a DataRow, and skips the three
        /// blob columns, so the result carries metadata only.
        /// </summary>
        public static DatosMapaEspecies GetDataFromMapDataRow(DataRow mapData)
        {
            DatosMapaEspecies especie = new DatosMapaEspecies();
            especie.TaxonomiaEspecie = new Taxonomia();
            especie.TaxonomiaEspecie.EspecieID = long.Parse(mapData["especieID"].ToString());
            especie.TaxonomiaEspecie.ClaseID = long.Parse(mapData["ClaseID"].ToString());
            especie.TaxonomiaEspecie.OrdenID = long.Parse(mapData["OrdenID"].ToString());
            especie.TaxonomiaEspecie.FamiliaID = long.Parse(mapData["FamiliaID"].ToString());
            especie.TaxonomiaEspecie.GeneroID = long.Parse(mapData["GeneroID"].ToString());
            especie.TaxonomiaEspecie.Clase = mapData["clase"].ToString();
            especie.TaxonomiaEspecie.Orden = mapData["orden"].ToString();
            especie.TaxonomiaEspecie.Familia = mapData["familia"].ToString();
            especie.TaxonomiaEspecie.Genero = mapData["genero"].ToString();
            especie.TaxonomiaEspecie.Especie = mapData["especie"].ToString();
            // As in GetData, only 1 counts as rasterized.
            especie.Rasterizado = int.Parse(mapData["processed"].ToString()) == 1;
            especie.TipoEspecie = (CodTipoEspecie)int.Parse(mapData["tipo_especie"].ToString());
            especie.LatitudMinima = ModestRDBBaseClass.GetDoubleField(mapData["latitudminima"]);
            especie.LatitudMaxima = ModestRDBBaseClass.GetDoubleField(mapData["latitudmaxima"]);
            especie.LongitudMinima = ModestRDBBaseClass.GetDoubleField(mapData["longitudminima"]);
            especie.LongitudMaxima = ModestRDBBaseClass.GetDoubleField(mapData["longitudmaxima"]);
            especie.AreaOcupada = ModestRDBBaseClass.GetDoubleField(mapData["Area"]);
            if (mapData["EOOArea"] == null || mapData["EOOArea"] == DBNull.Value)
            {
                especie.EOOArea = 0;
            }
            else
            {
                especie.EOOArea = ModestRDBBaseClass.GetDoubleField(mapData["EOOArea"]);
            }
            if (mapData["ConvexHullArea"] == null || mapData["ConvexHullArea"] == DBNull.Value)
            {
                especie.ConvexHullArea = 0;
            }
            else
            {
                especie.ConvexHullArea = ModestRDBBaseClass.GetDoubleField(mapData["ConvexHullArea"]);
            }

            if (mapData["AlphaShapeParam"] == null || mapData["AlphaShapeParam"] == DBNull.Value)
            {
                especie.AlphaShapeParam = 0;
            }
            else
            {
                especie.AlphaShapeParam = ModestRDBBaseClass.GetDoubleField(mapData["AlphaShapeParam"]);
            }
            if (mapData["EOOMode"] == null || mapData["EOOMode"] == DBNull.Value)
            {
                especie.EOOMode = EOOCalculationMode.ConvexHull;
            }
            else
            {
                especie.EOOMode = (EOOCalculationMode)int.Parse(mapData["EOOMode"].ToString());
            }

            especie.PatchIndex = ModestRDBBaseClass.GetDoubleField(mapData["PatchIndex"]);
            // DBNull gives an empty string, which is stored as "0", unlike GetData, which keeps
            // the empty string.
            if (mapData["referencemapversion"].ToString() == "") especie.ReferenceMapVersion = "0";
            else especie.ReferenceMapVersion = mapData["referencemapversion"].ToString();

            // An empty date becomes -1; any other text must be a valid long or long.Parse throws.
            if (mapData["processDate"].ToString() == "") especie.ProcessDate = -1;
            else especie.ProcessDate = long.Parse(mapData["processDate"].ToString());

            if (mapData["insertDate"].ToString() == "") especie.InsertionDate = -1;
            else especie.InsertionDate = long.Parse(mapData["insertDate"].ToString());

            return especie;
        }
    }

    /// <summary>
    /// A loaded map instance used in calculations
    /// </summary>
    public class MapaEspecies : DatosMapaEspecies
    {
        /// <summary>
        /// Each resource has a compressed form and a decoded cache. The setters keep the two
        /// consistent by clearing whichever side would be out of date.
        /// </summary>
        private byte[] _rawRasterData = null;
        private RasteredMapSparseMatrix _data = null;
        /// <summary>
        /// _rawMacroFile holds the compressed database bytes and _packedMacroFile the decompressed
        /// bytes still to be unpacked; mapfile caches the unpacked list.
        /// </summary>
        private byte[] _rawMacroFile;
        private byte[] _packedMacroFile = null;
        private MapMacroOperationList mapfile = null;

        /// <summary>
        /// The compressed serialized area dictionary, and the cached dictionary decoded from it.
        /// </summary>
        private byte[] RawAreaData = null;
        private Dictionary<PolygonType, double> _areaData = null;

        /// <summary>
        /// true if the map is empty 
        /// </summary>
        public Boolean IsEmpty { get { return _rawRasterData == null; } }

        /// <summary>
        /// Decompresses and unpacks the raster on first call and caches it. It returns null when
        /// there is neither a cached matrix nor a blob, and throws when the blob cannot be decoded.
        /// </summary>
        public RasteredMapSparseMatrix GetRasterData()
        {
            if (_data == null && _rawRasterData != null)
            {
                _data = RasteredMapSparseMatrix.UnPack(ZipUtils.DeCompress(_rawRasterData));
                if (_data == null) throw new Exception("Error reading map data. Please reprocess maps");
            }
            return _data;
            
        }

        public void SetRasterData(RasteredMapSparseMatrix rasterdata)
        {
            // The compressed copy is dropped so stale bytes can never replace this matrix on a
            // later decode.
            _data = rasterdata;
            _rawRasterData = null;
        }
        public void SetRawRasterData(Byte[] data)
        {
            _rawRasterData = data;
            // Clearing the cache makes the next GetRasterData decode the new bytes.
            _data = null;
        }

        public Byte[] RawMacroFile
        {
            // Decompression happens once; after that _rawMacroFile is ignored in favour of the
            // cached bytes.
            get {
                if (_packedMacroFile == null && _rawMacroFile != null ) 
                {
                    _packedMacroFile = ZipUtils.DeCompress(_rawMacroFile);
                    if (_packedMacroFile == null) throw new Exception("Error reading Map macrofile from database");
                }
                return _packedMacroFile; 
            }
            // The setter takes already-decompressed bytes and bypasses the compressed form.
            set { _packedMacroFile = value; }

        }

        /// <summary>
        /// Neither cache is cleared here, so the new blob is only used by a map whose macro file
        /// has not been read yet.
        /// </summary>
        public void setRawMacroFile(Byte[] data)
        {
            _rawMacroFile = data;
        }




        /// <summary>
        /// frees resources used by theh map
        /// </summary>
        public void FreeMem()
        {
            // Only the decoded raster and macro list are dropped; blobs and the area dictionary
            // stay, so later calls rebuild from the blobs. A matrix given through SetRasterData
            // has no blob, so after FreeMem GetRasterData returns null.
            mapfile = null;
            _data = null;
        }

        /// <summary>
        /// Gets the mapping recipe for a species
        /// </summary>
        /// <param name="databaseFile">If given, the macros referencing datasets will be relative to it</param>
        /// <returns></returns>
        public MapMacroOperationList GetMapMacroFile(MapProperties mapProperties,string databaseFile = null)
        {
            // The first call fixes the macro list with this call's mapProperties and databaseFile
            // and attaches this map's taxonomy. Later calls return the cached list and ignore
            // their arguments until FreeMem clears it.
            if (mapfile == null && RawMacroFile != null)
            {
                mapfile = MapMacroOperationList.UnPack(RawMacroFile, mapProperties);
                mapfile.MapTaxonomy = TaxonomiaEspecie;
                mapfile.DatabaseFile = databaseFile;
            }
            return mapfile;
        }


        public Dictionary<PolygonType, double> AreaData
        {
            get
            {
                if (_areaData == null && RawAreaData != null)
                {
                    // The decompressed bytes are deserialized by Utils.UnSerializeObject and cast
                    // to the dictionary type; a payload of another type makes the cast throw.
                    _areaData = (Dictionary<PolygonType, double>)Utils.UnSerializeObject(ZipUtils.DeCompress(RawAreaData));
                    if (_areaData == null) throw new Exception("Error reading Map areas data from database");
                }
                return _areaData;
            }
            set
            {
                // Assigning a dictionary drops the compressed copy so it cannot overwrite the new
                // value later.
                _areaData = value;
                RawAreaData = null;
            }
        }
        /// <summary>
        /// Replaces the compressed area bytes and clears the cache so the next AreaData read
        /// decodes them.
        /// </summary>
        public void setAreaData(Byte[] data)
        {
            RawAreaData = data;
            _areaData = null;
        }
        /// <summary>
        /// Hides the base method, so calling it through DatosMapaEspecies returns a base object
        /// without blobs. This version also stores the three blobs, still compressed, directly in
        /// the private fields.
        /// </summary>
        public static new MapaEspecies GetDataFromMapDataRow(DataRow mapData)
        {
            MapaEspecies especie = new MapaEspecies();
            especie.TaxonomiaEspecie = new Taxonomia();
            especie.TaxonomiaEspecie.EspecieID = long.Parse(mapData["especieID"].ToString());
            especie.TaxonomiaEspecie.ClaseID = long.Parse(mapData["ClaseID"].ToString());
            especie.TaxonomiaEspecie.OrdenID = long.Parse(mapData["OrdenID"].ToString());
            especie.TaxonomiaEspecie.FamiliaID = long.Parse(mapData["FamiliaID"].ToString());
            especie.TaxonomiaEspecie.GeneroID = long.Parse(mapData["GeneroID"].ToString());
            especie.TaxonomiaEspecie.Clase = mapData["clase"].ToString();
            especie.TaxonomiaEspecie.Orden = mapData["orden"].ToString();
            especie.TaxonomiaEspecie.Familia = mapData["familia"].ToString();
            especie.TaxonomiaEspecie.Genero = mapData["genero"].ToString();
            especie.TaxonomiaEspecie.Especie = mapData["especie"].ToString();

            if (mapData["macrofile"] == DBNull.Value || mapData["macrofile"] == null)
            {
                especie._rawMacroFile = null;
            }
            else
            {
                especie._rawMacroFile = (byte[])mapData["macrofile"];
            }
            especie.Rasterizado = int.Parse(mapData["processed"].ToString()) == 1;
            // As in GetData, the raster blob is kept only for processed rows, so IsEmpty is true
            // for any unprocessed map.
            if (!especie.Rasterizado || mapData["data"] == DBNull.Value || mapData["data"] == null)
                especie._rawRasterData = null;
            else
            {
                especie._rawRasterData = (byte[])mapData["data"];
            }
            if (mapData["AreaData"] == DBNull.Value || mapData["AreaData"] == null)
            {
                especie.RawAreaData = null;
            }
            else
            {
                especie.RawAreaData = (byte[])mapData["AreaData"];
            }

            especie.TipoEspecie = (CodTipoEspecie)int.Parse(mapData["tipo_especie"].ToString());
            especie.LatitudMinima = ModestRDBBaseClass.GetDoubleField(mapData["latitudminima"]);
            especie.LatitudMaxima = ModestRDBBaseClass.GetDoubleField(mapData["latitudmaxima"]);
            especie.LongitudMinima = ModestRDBBaseClass.GetDoubleField(mapData["longitudminima"]);
            especie.LongitudMaxima = ModestRDBBaseClass.GetDoubleField(mapData["longitudmaxima"]);
            especie.AreaOcupada = ModestRDBBaseClass.GetDoubleField(mapData["Area"]);
            if (mapData["EOOArea"] == null || mapData["EOOArea"] == DBNull.Value)
            {
                especie.EOOArea = 0;
            }
            else
            {
                especie.EOOArea = ModestRDBBaseClass.GetDoubleField(mapData["EOOArea"]);
            }
            if (mapData["ConvexHullArea"] == null || mapData["ConvexHullArea"] == DBNull.Value)
            {
                especie.ConvexHullArea = 0;
            }
            else
            {
                especie.ConvexHullArea = ModestRDBBaseClass.GetDoubleField(mapData["ConvexHullArea"]);
            }

            if ( mapData["AlphaShapeParam"] == null || mapData["AlphaShapeParam"] == DBNull.Value)
            {
                especie.AlphaShapeParam = 0;
            }
            else
            {
                especie.AlphaShapeParam = ModestRDBBaseClass.GetDoubleField(mapData["AlphaShapeParam"]);
            }
            if (mapData["EOOMode"] == null || mapData["EOOMode"] == DBNull.Value)
            {
                especie.EOOMode = EOOCalculationMode.ConvexHull;
            }
            else
            {
                especie.EOOMode = (EOOCalculationMode)int.Parse(mapData["EOOMode"].ToString());
            }

            especie.PatchIndex = ModestRDBBaseClass.GetDoubleField(mapData["PatchIndex"]);
            // Same fallbacks as the base reader: an empty version becomes "0" and empty dates
            // become -1.
            if (mapData["referencemapversion"].ToString() == "") especie.ReferenceMapVersion = "0";
            else especie.ReferenceMapVersion = mapData["referencemapversion"].ToString();

            if (mapData["processDate"].ToString() == "") especie.ProcessDate = -1;
            else especie.ProcessDate = long.Parse(mapData["processDate"].ToString());

            if (mapData["insertDate"].ToString() == "") especie.InsertionDate = -1;
            else especie.InsertionDate = long.Parse(mapData["insertDate"].ToString());


            return especie;
        }
    }
    
}
