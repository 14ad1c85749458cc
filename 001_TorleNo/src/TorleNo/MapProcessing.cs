/*
 * Keeps a fixed grid over a rectangular map extent and records, for each of five polygon
 * categories, which numbered polygons have bounding boxes overlapping each grid cell.
 * InsertPolygon takes the next number from one counter shared by all categories, lists it in every
 * overlapped cell of that category's grid and writes the point list to a file named after the
 * number. GetAffectedPolygons maps a query box to the same cells and gathers the numbers found
 * there, so a caller can load only candidate files. A whole raster can be read back by binary
 * deserialization, limited by a binder to a short set of types.
 */
using ClipperLib;
using Xurxo;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// All fields, private ones included, go into the serialized form, so the grids and the counter
    /// survive a round trip through FileUnSerializeMapRaster.
    /// </summary>
    [Serializable]
    public class MapRaster
    {
        /// <summary>
        /// Extent of the map in the same integer coordinates as IntPoint; cell indexes are measured
        /// from MinX and MinY.
        /// </summary>
        long MinX;
        long MinY;
        long MaxX;
        long MaxY;

        /// <summary>
        /// Size of one cell, computed once in the constructor as extent divided by step count; e.g.
        /// MinX 0, MaxX 400 and 40 steps give 10.
        /// </summary>
        float CellWidth;
        float CellHeight;

        /// <summary>
        /// Each grid holds, per cell [i, j] with i along X and j along Y, the numbers of polygons
        /// of one category whose bounding box touches that cell; one number can sit in many cells
        /// of its grid.
        /// </summary>
        public List<Int64>[,] LandPolygons;
        public List<Int64>[,] RiverPolygons;
        public List<Int64>[,] RiverLines;
        public List<Int64>[,] LakePolygons;
        public List<Int64>[,] RiverLakeIslands;

        /// <summary>
        /// Next number to hand out; shared by all categories, so a number names exactly one file
        /// across the category folders.
        /// </summary>
        long PolygonNr = 0;

        // Hand performed adjustments to raster dimension
        int nStepsX = 40;
        /// <summary>
        /// The only constructor replaces these starting values with its arguments.
        /// </summary>
        int nStepsY = 20;


        public string PolygonFolder;

        /// <summary>
        /// Every cell of all five grids gets its own empty list, so lookups never meet a null cell;
        /// the step counts fix the grid size for the raster's lifetime.
        /// </summary>
        public MapRaster(string PolygonFolder,
            long MinX, long MinY, long MaxX, long MaxY,
            int nStepsX, int nStepsY)
        {
            this.PolygonFolder = PolygonFolder;
            this.MinX = MinX;
            this.MinY = MinY;
            this.MaxX = MaxX;
            this.MaxY = MaxY;

            this.nStepsX = nStepsX;
            this.nStepsY = nStepsY;

            this.CellWidth = (float)(MaxX - MinX) / nStepsX;
            this.CellHeight = (float)(MaxY - MinY) / nStepsY;

            PolygonNr = 0;

            LandPolygons = new List<long>[nStepsX, nStepsY];
            for (int i = 0; i < nStepsX; i++)
            {
                for (int j = 0; j < nStepsY; j++)
                    LandPolygons[i, j] = new List<long>();
            }


            RiverPolygons = new List<long>[nStepsX, nStepsY];
            for (int i = 0; i < nStepsX; i++)
            {
                for (int j = 0; j < nStepsY; j++)
                    RiverPolygons[i, j] = new List<long>();
            }


            RiverLines = new List<long>[nStepsX, nStepsY];
            for (int i = 0; i < nStepsX; i++)
            {
                for (int j = 0; j < nStepsY; j++)
                    RiverLines[i, j] = new List<long>();
            }

            LakePolygons = new List<long>[nStepsX, nStepsY];
            for (int i = 0; i < nStepsX; i++)
            {
                for (int j = 0; j < nStepsY; j++)
                    LakePolygons[i, j] = new List<long>();
            }

            RiverLakeIslands = new List<long>[nStepsX, nStepsY];
            for (int i = 0; i < nStepsX; i++)
            {
                for (int j = 0; j < nStepsY; j++)
                    RiverLakeIslands[i, j] = new List<long>();
            }

        }

        /// <summary>
        /// Returns a list with the one path written for this polygon; the number used is the
        /// counter value before the increment at the end.
        /// </summary>
        public List<string> InsertPolygon(List<IntPoint> Polygon, IntPoint BBMin, IntPoint BBmax, PolygonType Type)
        {
            List<string> FilePaths = new List<string>();

            // Box corners become cell indexes by flooring the low side and taking the ceiling of
            // the high side. Example with MinX 0 and CellWidth 10: X from 25 to 37 gives 2.5
            // floored to 2 and 3.7 raised to 4, so columns 2 to 4 are marked; a max exactly on a
            // boundary, such as 40, still reaches column 4.
            float fBBminX = (BBMin.X - MinX) / this.CellWidth;
            int BBminXc = (int)Math.Floor(fBBminX);
            if (BBminXc < 0) BBminXc = 0;

            float fBBmaxX = (BBmax.X - MinX) / this.CellWidth;
            int BBmaxXc = (int)Math.Ceiling(fBBmaxX);
            // Clamping keeps boxes reaching past the extent inside the array; a box lying wholly
            // past the high edge ends with a low index above the high one, so no cell is marked,
            // though the file is still written.
            if (BBmaxXc >= nStepsX) BBmaxXc = nStepsX - 1;

            float fBBminY = (BBMin.Y - MinY) / this.CellHeight;
            int BBminYc = (int)Math.Floor(fBBminY);
            if (BBminYc < 0) BBminYc = 0;

            float fBBmaxY = (BBmax.Y - MinY) / this.CellHeight;
            int BBmaxYc = (int)Math.Ceiling(fBBmaxY);
            if (BBmaxYc >= nStepsY) BBmaxYc = nStepsY - 1;

            // Each case marks the same cell range in its own grid and writes under its own
            // subfolder, so a number found later in a grid maps back to PolygonFolder, that
            // subfolder and the number plus .dat.
            switch (Type)
            {
                case PolygonType.Land:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            LandPolygons[i, j].Add(PolygonNr);
                        }
                    }
                    JFile.SaveObjectToFile(PolygonFolder + "/Land/" + PolygonNr.ToString() + ".dat", Polygon);
                    FilePaths.Add(PolygonFolder + "/Land/" + PolygonNr.ToString() + ".dat");
                    break;
                case PolygonType.RiverPolygons:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            RiverPolygons[i, j].Add(PolygonNr);
                        }
                    }
                    JFile.SaveObjectToFile(PolygonFolder + "/Rivers/" + PolygonNr.ToString() + ".dat", Polygon);
                    FilePaths.Add(PolygonFolder + "/Rivers/" + PolygonNr.ToString() + ".dat");
                    break;
                case PolygonType.RiverLine:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            RiverLines[i, j].Add(PolygonNr);
                        }
                    }
                    JFile.SaveObjectToFile(PolygonFolder + "/RiverLines/" + PolygonNr.ToString() + ".dat", Polygon);
                    FilePaths.Add(PolygonFolder + "/RiverLines/" + PolygonNr.ToString() + ".dat");
                    break;
                case PolygonType.Lake:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            LakePolygons[i, j].Add(PolygonNr);
                        }
                    }
                    JFile.SaveObjectToFile(PolygonFolder + "/Lakes/" + PolygonNr.ToString() + ".dat", Polygon);
                    FilePaths.Add(PolygonFolder + "/Lakes/" + PolygonNr.ToString() + ".dat");
                    break;
                case PolygonType.RiverLakeIsland:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            RiverLakeIslands[i, j].Add(PolygonNr);
                        }
                    }
                    JFile.SaveObjectToFile(PolygonFolder + "/LakeRiverIslands/" + PolygonNr.ToString() + ".dat", Polygon);
                    FilePaths.Add(PolygonFolder + "/LakeRiverIslands/" + PolygonNr.ToString() + ".dat");
                    break;
            }
            // Advances even when Type matches no case; then nothing is stored and the returned
            // list is empty.
            PolygonNr++;
            return FilePaths;
        }

        /// <summary>
        /// Uses the same floor, ceiling and clamping as InsertPolygon, so a query box and a stored
        /// box meet whenever they share a cell. The result holds candidates by cell overlap only,
        /// not by tested geometry; the HashSet drops numbers met in several cells.
        /// </summary>
        public HashSet<long> GetAffectedPolygons(IntPoint BBMin, IntPoint BBmax, PolygonType Type)
        {
            HashSet<long> Result = new HashSet<long>();

            float fBBminX = (BBMin.X - MinX) / this.CellWidth;
            int BBminXc = (int)Math.Floor(fBBminX);
            if (BBminXc < 0) BBminXc = 0;

            float fBBmaxX = (BBmax.X - MinX) / this.CellWidth;
            int BBmaxXc = (int)Math.Ceiling(fBBmaxX);
            if (BBmaxXc >= nStepsX) BBmaxXc = nStepsX - 1;

            float fBBminY = (BBMin.Y - MinY) / this.CellHeight;
            int BBminYc = (int)Math.Floor(fBBminY);
            if (BBminYc < 0) BBminYc = 0;

            float fBBmaxY = (BBmax.Y - MinY) / this.CellHeight;
            int BBmaxYc = (int)Math.Ceiling(fBBmaxY);
            if (BBmaxYc >= nStepsY) BBmaxYc = nStepsY - 1;

            switch (Type)
            {
                case PolygonType.Land:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            List<long> data = LandPolygons[i, j];
                            foreach (int p in data)
                            {
                                Result.Add(p);
                            }
                        }
                    }
                    break;
                case PolygonType.Lake:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            List<long> data = LakePolygons[i, j];
                            foreach (int p in data)
                            {
                                Result.Add(p);
                            }
                        }
                    }
                    break;
                case PolygonType.RiverLakeIsland:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            List<long> data = RiverLakeIslands[i, j];
                            foreach (int p in data)
                            {
                                Result.Add(p);
                            }
                        }
                    }
                    break;
                case PolygonType.RiverPolygons:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            List<long> data = RiverPolygons[i, j];
                            foreach (int p in data)
                            {
                                Result.Add(p);
                            }
                        }
                    }
                    break;
                case PolygonType.RiverLine:
                    for (int i = BBminXc; i <= BBmaxXc; i++)
                    {
                        for (int j = BBminYc; j <= BBmaxYc; j++)
                        {
                            List<long> data = RiverLines[i, j];
                            foreach (int p in data)
                            {
                                Result.Add(p);
                            }
                        }
                    }
                    break;
                // Unlike InsertPolygon, a type outside the five categories raises an exception
                // instead of giving an empty result.
                default:
                    throw new Exception("Error in GetAffectedPolygons. PolygonType not supported");
            }
            return Result;
        }


        /// <summary>
        /// The stream is closed in finally even when deserialization throws, and the exception then
        /// reaches the caller.
        /// </summary>
        public static MapRaster FileUnSerializeMapRaster(string FileName)
        {
            MapRaster theObject = null;

            // Reading binary data from a file
            FileStream TestFileStream = new FileStream(FileName, FileMode.Open);
            try
            {
                System.Runtime.Serialization.IFormatter deserializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder refuses any type outside its allowed set, so the file must hold a
                // MapRaster built only from those types.
                deserializer.Binder = new MapRasterDeserializationBinder();
                Object anObject = deserializer.Deserialize(TestFileStream);
                // The cast throws if the root object is not a MapRaster.
                theObject = (MapRaster)anObject;
            }
            finally
            {
                TestFileStream.Close();
                TestFileStream.Dispose();
            }

            return theObject;
        }


    } // Class MapRaster

    /// <summary>
    /// Lets deserialization resolve only the listed types and throws SerializationException for
    /// anything else.
    /// </summary>
    sealed class MapRasterDeserializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// A field of another non-primitive type added to MapRaster needs its type listed here, or
        /// loading fails.
        /// </summary>
        static readonly HashSet<Type> AllowedTypes = new HashSet<Type>
        {
            typeof(MapRaster),
            typeof(List<long>),
            typeof(List<long>[,]),
            typeof(long[])
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type typeToDeserialize = null;

            // Get the type using the typeName
            typeToDeserialize = Type.GetType(typeName);
            // The type is looked up by its name alone and assemblyName is not used; a name that
            // does not resolve is refused the same way as a disallowed one.
            if (typeToDeserialize == null || !AllowedTypes.Contains(typeToDeserialize))
                throw new System.Runtime.Serialization.SerializationException("Type not allowed in a map raster file: " + typeName);
            return typeToDeserialize;
        }
    } // Class MapRasterDeserializationBinder



} // namespace
