/*
 * Keeps a uniform grid over a fixed rectangle, where each cell lists the ids of polygons whose
 * bounding box overlaps it. InsertPolygon hands out sequential ids and adds each id to every
 * covered cell. The query methods map a box back to cell indices or to the set of ids stored
 * there. DeletePg strips an id from all cells and then writes the raster out.
 * FileUnSerializeMapRaster reads a stored raster back, and its binder limits the types the file
 * may contain.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ModestRLib.Geometry;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using ModestRLib;


namespace TorleNo

{
    /// <summary>
    /// Because the class is binary-serializable, the private bounds, cell sizes and id counter are
    /// stored too, so a reloaded raster keeps numbering where it stopped.
    /// </summary>
    [Serializable]
    public class FMapRaster2
    {
        /// <summary>
        /// Used as the folder for the file that DeletePg writes.
        /// </summary>
        public string DataFolder;
        private float MinX, MinY, MaxX, MaxY, CellWidth, CellHeight;

        /// <summary>
        /// Holds the next id to hand out; it only grows, so deleted ids are never reused.
        /// </summary>
        private long PolygonNr = 0;
        public int nStepsX = 40, nStepsY = 20;
        public bool UseDoublePrecision = false;
        /// <summary>
        /// Indexed [i, j], where i runs along X from MinX and j along Y from MinY; each cell lists
        /// ids in insertion order.
        /// </summary>
        public List<long>[,] Polygons;
        public FMapRaster2(string PolygonFolder, float MinX, float MinY, float MaxX, float MaxY, int nStepsX, int nStepsY)
        {
            this.DataFolder = PolygonFolder;
            this.MinX = MinX;
            this.MinY = MinY;
            this.MaxX = MaxX;
            this.MaxY = MaxY;
            this.nStepsX = nStepsX;
            this.nStepsY = nStepsY;

            // For example, MinX 0, MaxX 400 and 40 steps give cells 10 units wide, so cell i
            // covers X from 10*i to 10*(i+1).
            CellWidth = (MaxX - MinX) / nStepsX;
            CellHeight = (MaxY - MinY) / nStepsY;
            PolygonNr = 0;
            // Every cell gets its own list, so the queries never meet a null cell.
            Polygons = new List<long>[nStepsX, nStepsY];
            for (int i = 0; i < nStepsX; i++)
            {
                for (int j = 0; j < nStepsY; j++)
                    Polygons[i, j] = new List<long>();
            }
        }

        /// <summary>
        /// InsertPolygon adds an id at most once per cell, so one Remove per cell clears it. Ids
        /// held by other polygons keep their values.
        /// </summary>
        public void DeletePg(long Number)
        {
            for (int i = 0; i < nStepsX; i++)
            {
                for (int j = 0; j < nStepsY; j++)
                {
                    if (Polygons[i, j].Contains(Number))
                    {
                        Polygons[i, j].Remove(Number);
                    }
                }
            }
            // Passes this raster and the path DataFolder + "/LODRaster.dat" to SaveObjectToFile,
            // on every call, even when no cell held the id.
            Xurxo.JFile.SaveObjectToFile(DataFolder + "/LODRaster.dat", this);
        }
        public long InsertPolygon(PointF BBMin, PointF BBmax)
        {
            float MXMin = BBMin.X - MinX, MXMax = BBmax.X - MinX, MYMin = BBMin.Y - MinY, MYMax = BBmax.Y - MinY;
            // Low edges use Floor and high edges use Ceiling. With 10-unit cells, X from 25 to 47
            // gives 2.5 → 2 and 4.7 → 5, so the id goes into columns 2 to 5. A box ending exactly
            // at 50 still reaches column 5.
            float iMin = (BBMin.X - MinX) / CellWidth;
            int iMinI = (int)Math.Floor(iMin);

            if (iMinI < 0) iMinI = 0;
            float iMax = (BBmax.X - MinX) / CellWidth;
            int iMaxI = (int)Math.Ceiling(iMax);
            // Clamping keeps indices inside the array. A box lying wholly outside the grid makes
            // the loop range empty, yet it still uses up and returns an id.
            if (iMaxI >= nStepsX) iMaxI = nStepsX - 1;
            float jMin = (BBMin.Y - MinY) / CellHeight;
            int jMinI = (int)Math.Floor(jMin);
            if (jMinI < 0) jMinI = 0;
            float jMax = (BBmax.Y - MinY) / CellHeight;
            int jMaxI = (int)Math.Ceiling(jMax);
            if (jMaxI >= nStepsY) jMaxI = nStepsY - 1;
            for (int i = iMinI; i <= iMaxI; i++)
            {
                for (int j = jMinI; j <= jMaxI; j++)
                {
                        Polygons[i, j].Add(PolygonNr);
                }
            }
            // The returned id is the value before the increment, so the first polygon gets 0.
            PolygonNr++;
            return PolygonNr - 1;
        } 
        /// <summary>
        /// Same cell mapping as the PointF overload, done in double. The two overloads share one id
        /// counter.
        /// </summary>
        public long InsertPolygon(PointD BBMin, PointD BBmax)
        {
            double MXMin = BBMin.x - MinX, MXMax = BBmax.x - MinX, MYMin = BBMin.y - MinY, MYMax = BBmax.y - MinY;
            double iMin = (BBMin.x - MinX) / CellWidth;
            int iMinI = (int)Math.Floor(iMin);
 
            if (iMinI < 0) iMinI = 0;
            double iMax = (BBmax.x - MinX) / CellWidth;
            int iMaxI = (int)Math.Ceiling(iMax);
            if (iMaxI >= nStepsX) iMaxI = nStepsX - 1;
            double jMin = (BBMin.y - MinY) / CellHeight;
            int jMinI = (int)Math.Floor(jMin);
            if (jMinI < 0) jMinI = 0;
            double jMax = (BBmax.y - MinY) / CellHeight;
            int jMaxI = (int)Math.Ceiling(jMax);
            if (jMaxI >= nStepsY) jMaxI = nStepsY - 1;
            for (int i = iMinI; i <= iMaxI; i++)
            {
                for (int j = jMinI; j <= jMaxI; j++)
                {
                    Polygons[i, j].Add(PolygonNr);
                }
            }
            PolygonNr++;
            return PolygonNr - 1;
        }


        /// <summary>
        /// Returns [i, j] pairs in i-major order and reads no cell contents.
        /// </summary>
        public List<int[]> GetAffectedCells(PointF BBMin, PointF BBmax)
        {
            List<int[]> nCellsAffected = new List<int[]>();
            float iMin = (BBMin.X - MinX) / CellWidth;
            int iMinI = (int)Math.Floor(iMin); if (iMinI < 0) iMinI = 0;
            float iMax = (BBmax.X - MinX) / CellWidth;
            // High edges here use Math.Round, not Ceiling. An edge at 4.3 cells stops at column 4,
            // while 4.7 reaches 5. Round uses banker's rounding, so 4.5 gives 4 and 5.5 gives 6.
            int iMaxI = (int)Math.Round(iMax);
            if (iMaxI >= nStepsX) iMaxI = nStepsX - 1;
            float jMin = (BBMin.Y - MinY) / CellHeight;
            int jMinI = (int)Math.Floor(jMin); if (jMinI < 0) jMinI = 0;
            float jMax = (BBmax.Y - MinY) / CellHeight;
            int jMaxI = (int)Math.Round(jMax);     
            if (jMaxI >= nStepsY) jMaxI = nStepsY - 1;

            for (int i = iMinI; i <= iMaxI; i++)
            {
                for (int j = jMinI; j <= jMaxI; j++)
                {
                    nCellsAffected.Add(new int[] {i,j });
                }
            }
            return nCellsAffected;
        } 
        public List<int[]> GetAffectedCells(PointD BBMin, PointD BBmax)
        {
            List<int[]> nCellsAffected = new List<int[]>();
            double iMin = (BBMin.x - MinX) / CellWidth;
            int iMinI = (int)Math.Floor(iMin); if (iMinI < 0) iMinI = 0;
            double iMax = (BBmax.x - MinX) / CellWidth;
            int iMaxI = (int)Math.Round(iMax);
            if (iMaxI >= nStepsX) iMaxI = nStepsX - 1;
            double jMin = (BBMin.y - MinY) / CellHeight;
            int jMinI = (int)Math.Floor(jMin); if (jMinI < 0) jMinI = 0;
            double jMax = (BBmax.y - MinY) / CellHeight;
            int jMaxI = (int)Math.Round(jMax);
            if (jMaxI >= nStepsY) jMaxI = nStepsY - 1;

            for (int i = iMinI; i <= iMaxI; i++)
            {
                for (int j = jMinI; j <= jMaxI; j++)
                {
                    nCellsAffected.Add(new int[] { i, j });
                }
            }
            return nCellsAffected;
        }
        /// <summary>
        /// Covers the same cells as InsertPolygon's Ceiling mapping. The HashSet merges an id seen
        /// in several cells into one entry.
        /// </summary>
        public HashSet<long> GetAffectedPolygons(PointF BBMin, PointF BBmax)
        {
            HashSet<long> nPolygonsAffected = new HashSet<long>();
            float iMin = (BBMin.X - MinX) / CellWidth;
            int iMinI = (int)Math.Floor(iMin); if (iMinI < 0) iMinI = 0;
            float iMax = (BBmax.X - MinX) / CellWidth;
            int iMaxI = (int)Math.Ceiling(iMax);
            if (iMaxI >= nStepsX) iMaxI = nStepsX - 1;
            float jMin = (BBMin.Y - MinY) / CellHeight;
            int jMinI = (int)Math.Floor(jMin); if (jMinI < 0) jMinI = 0;
            float jMax = (BBmax.Y - MinY) / CellHeight;
            int jMaxI = (int)Math.Ceiling(jMax);

            if (jMaxI >= nStepsY) jMaxI = nStepsY - 1;

            for (int i = iMinI; i <= iMaxI; i++)
            {
                for (int j = jMinI; j <= jMaxI; j++)
                {
                    List<long> polyPerCell = Polygons[i, j];
                    foreach (long polyID in polyPerCell)
                    {
                        int x = (int)polyID;
                        nPolygonsAffected.Add(x);
                    }
                }
            }
            return nPolygonsAffected;
        }

        /// <summary>
        /// Returns the raster stored in FileName. A missing file throws from the FileStream
        /// constructor, before the try block starts.
        /// </summary>
        public static FMapRaster2 FileUnSerializeMapRaster(string FileName)
 {
            FMapRaster2 f2r = null;

            // Opened read-only with FileShare.Read, so other readers may open the file at the same
            // time.
            FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);

            //Create an instance of BinaryFormatter to deserialize a FMapRaster2 object
            //back into usable form. You have to create the instance to line up
            //with the set of serialization data read in from the stream FileStream.
            try
            {
            IFormatter formatter = new BinaryFormatter();
            // The binder runs for each type named in the stream, so a type outside its list stops
            // Deserialize with a SerializationException.
            formatter.Binder = new FMapRaster2DeserializationBinder();
            object ob = formatter.Deserialize(fs);
            //Convert the object back to its original type; note that it must
            //be explicitly converted - it will not automatically do it.
            f2r = (FMapRaster2)ob;
            }
            finally
            {
            // Runs whether or not deserializing or the cast threw, so the file handle is released
            // either way.
            fs.Close();
            fs.Dispose();
            }

            return f2r;
        }    }
    /// <summary>
    /// Resolves each type name found in a raster file, and accepts only the raster class and the
    /// collection types its fields use.
    /// </summary>
    sealed class FMapRaster2DeserializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Matches the field types of FMapRaster2 that are not primitive: the grid array and its
        /// per-cell lists of longs.
        /// </summary>
        private static readonly HashSet<Type> AllowedTypes = new HashSet<Type>
        {
            typeof(FMapRaster2),
            typeof(List<long>),
            typeof(List<long>[,]),
            typeof(long[])
        };

        public override System.Type BindToType(string assemblyName, string typeName)
        {

            System.Type typeToDeserialize = null;

            // Get the type using the typeName and assemblyName
            typeToDeserialize = Type.GetType(typeName);

            // Only the types that make up a raster may be read from the file
            if (typeToDeserialize == null || !AllowedTypes.Contains(typeToDeserialize))
                throw new SerializationException("Unexpected type in raster file: " + typeName);

            // assemblyName is not used, so the type is resolved from typeName alone.
            return typeToDeserialize;
        }
    }
}
