using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;

using Microsoft.Win32;

namespace TorleNo
{
    /// <summary>
    /// Holds an ESRI ASCII grid's header and, instead of the cell values, a table of character
    /// offsets into the file so that single cells can be read back on demand; only ReadFromFile
    /// creates instances.
    /// </summary>
    public class ESRIASCIICache
    {
        /// <summary>
        /// Static flag that ReadFromFile resets to false at the start of every import.
        /// </summary>
        public static bool ImportationCancelled = false;

        /// <summary>
        /// Sets "." as the decimal separator so header and cell values parse the same way on any
        /// machine culture.
        /// </summary>
        private ESRIASCIICache()
        {
            FormatoNumero = new System.Globalization.NumberFormatInfo();
            FormatoNumero.NumberDecimalSeparator = ".";
        }

        private const bool MAXLIMIT1MINUTEPRECISION = true;
        /// <summary>
        /// Each row's values are split into groups of this many, and the start of every group is
        /// recorded in RowIndexMatrix, so a lookup only has to scan at most one group.
        /// </summary>
        private const int GroupValuesInCol = 100;

        private int ncols = 0;
        public int ColCount { get { return ncols; } }
        private int nrows = 0;
        public int RowCount { get { return nrows; } }
        public double xllcorner = double.NaN;
        public double yllcorner = double.NaN;
        public double cellsize = double.NaN;
        public double NODATA_value = double.NaN;

        private double _MaxValue = double.MinValue;
        private double _MinValue  = double.MaxValue;
        public double MinValue { get { return _MinValue; } }
        public double MaxValue { get { return _MaxValue; } }

        /// <summary>
        /// Indexed [row, group], with row 0 being the last row in the file (the southernmost); each
        /// entry is the file position where that group's first value begins.
        /// </summary>
        public int[,] RowIndexMatrix;

        private string NombreFicheroAscii;

        private volatile bool Canceled = false;

        private static char[] Separators = { ' ', '\n', '\t', '\r' };

        /// <summary>
        /// Opened lazily by getValueAtMatrixPos and shared by all lookups, so seeking and reading
        /// happen under CerrojoFichero.
        /// </summary>
        private System.IO.FileStream FicheroASCII = null;
        private readonly object CerrojoFichero = new object();

        ~ESRIASCIICache()
        {
            try
            {
                if (FicheroASCII != null) FicheroASCII.Close();
            }
            catch { }
        }
        private System.Globalization.NumberFormatInfo FormatoNumero;

        /// <summary>
        /// Parses the header from the first block, then scans every value once to compute MinValue
        /// and MaxValue and to fill RowIndexMatrix, tracking the absolute position in i alongside
        /// the buffer index idx.
        /// </summary>
        public static ESRIASCIICache ReadFromFile(string file, bool showWait, bool allowCancel)
        {
            ImportationCancelled = false;
            System.Globalization.NumberFormatInfo FormatoNumero = new System.Globalization.NumberFormatInfo();
            FormatoNumero.NumberDecimalSeparator = ".";
            
            StreamReader sr = new StreamReader(file);

            try
            {
                //Reads a block in order to clean the header information 
                char[] buffer = new char[1000];
                int lectura;
                lectura = 0;
                // The whole header must fit in this first block of 1000 characters, because it is
                // parsed from this block alone.
                lectura = sr.ReadBlock(buffer, 0, buffer.Length);

                char[] anysep = { '\n', '\r' };
                List<char> escape = Separators.ToList();
                List<string> cabecera = new List<string>();

                //Moves at index where the header ends, i.e. ready to read data
                string cadena = (new string(buffer)).ToLower();
                int i = 0;
                // Finds the last header line, which is the NODATA line when present and the
                // cellsize line otherwise.
                if (cadena.Contains("nodata_value"))
                {
                    i = cadena.IndexOf("nodata_value");
                }
                else
                {
                    i = cadena.IndexOf("cellsize");
                }
                // Walks to the end of that last header line, then past any whitespace, so i ends
                // on the first character of the first data value.
                while (!(anysep.ToList().Contains(buffer[i])))
                {
                    i++;
                }
                while (i < lectura && escape.Contains(buffer[i]))
                {
                    i++;
                }
           
                //Gets header info
                cabecera = cadena.Split(anysep, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Header values are taken by position, so the lines must come in the order ncols,
                // nrows, xllcorner, yllcorner, cellsize and then the optional nodata_value; the
                // keywords are removed in lower case because cadena was lowercased.
                cabecera.RemoveAll(op => op.Trim() == "");

                ESRIASCMatrix.ESRIASCHeader asciicab;
                ESRIASCMatrix.CheckESRIHeader(cabecera, out asciicab);

                ESRIASCIICache metodo = new ESRIASCIICache();
                metodo.NombreFicheroAscii = file;
                metodo.ncols = int.Parse(cabecera[0].Replace("ncols", "").Trim());
                metodo.nrows = int.Parse(cabecera[1].Replace("nrows", "").Trim());
                metodo.xllcorner = double.Parse(cabecera[2].Replace("xllcorner", "").Trim(), metodo.FormatoNumero);
                metodo.yllcorner = double.Parse(cabecera[3].Replace("yllcorner", "").Trim(), metodo.FormatoNumero);
                metodo.cellsize = double.Parse(cabecera[4].Replace("cellsize", "").Trim(), metodo.FormatoNumero);

                metodo.cellsize = AdjustCellSize(metodo.cellsize, metodo.ncols);
                
                // When the sixth line is not a NODATA line, -9999 is used and an empty entry is
                // inserted so that data lines keep the same indices.
                if (cabecera[5].ToLower().Contains("nodata_value"))
                {
                    metodo.NODATA_value = double.Parse(cabecera[5].Replace("nodata_value", "").Trim(), metodo.FormatoNumero);
                }
                else
                {
                    metodo.NODATA_value = -9999.0f;
                    cabecera.Insert(5, "");
                }
                System.IO.FileInfo Info = new System.IO.FileInfo(file);
                int Longitud = (int)Info.Length;

                // Rounds up. For example, ncols = 250 gives 2 full groups plus 1 partial group, so
                // 3 groups per row.
                int ngruposcoord = metodo.ncols / GroupValuesInCol +
                    ((metodo.ncols % GroupValuesInCol > 0) ? 1 : 0);
                metodo.RowIndexMatrix = new int[metodo.nrows, ngruposcoord];

                // Rows are filled from the top of the file downward, so the first file row goes to
                // index nrows-1.
                int irowCoord = metodo.nrows - 1;
                int colgroup = 0;

                //reads the file
                int valores = 0;
                int valoresEngrupo = 0;
                int idxComienzo = i;     //we start where the data begins

                int idx = idxComienzo;
                byte[] marca = new byte[3];
                int nmarca;
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    nmarca = fs.Read(marca, 0, marca.Length);
                // StreamReader hides a UTF-8 byte order mark, so character counts would lag file
                // positions by three bytes; adding 3 keeps every recorded offset a true file
                // position.
                if (nmarca == 3 && marca[0] == 0xEF && marca[1] == 0xBB && marca[2] == 0xBF) i += 3;
                metodo.RowIndexMatrix[irowCoord, colgroup] = (int)i;
                
                string sAux = "";
                bool EOF = false;

                while (true)
                {
                    if (showWait)
                    WaitformThreaded.SetPanelProgressBar("Reading ASC file " +
                        Path.GetFileNameWithoutExtension(file) + Environment.NewLine + "Please wait...", Longitud, i, allowCancel, false);

                    // Skips separators, refilling the buffer when it runs out; a refill that
                    // returns nothing marks the end of the file.
                    while (escape.Contains(buffer[idx]))
                    {
                        idx++;
                        i++;
                        if (!(idx < lectura))
                        {
                            idx = 0;
                            lectura = sr.ReadBlock(buffer, 0, buffer.Length);
                            if (lectura == 0)
                            {
                                EOF = true;
                                break;
                            }
                        }
                    }
                    if (EOF) break;

                    // Collects one value's characters, which may span two buffer refills.
                    while (!escape.Contains(buffer[idx]))
                    {
                        sAux += buffer[idx];
                        idx++;
                        i++;
                        if (!(idx < lectura))
                        {
                            idx = 0;
                            lectura = sr.ReadBlock(buffer, 0, buffer.Length);
                            if (lectura == 0)
                            {
                                EOF = true;
                                break;
                            }
                        }
                    }
                    // A value cut short by the end of the file is still parsed; the loop stops
                    // only when nothing is pending.
                    if (EOF && sAux.Length == 0) break;
                    try
                    {
                        double aux2 = double.Parse(sAux.Trim(),FormatoNumero);
                        // NODATA cells are left out of the min/max range.
                        if (aux2 != metodo.NODATA_value)
                        {
                            metodo._MaxValue = (aux2 < metodo.MaxValue) ? metodo.MaxValue : aux2;
                            metodo._MinValue = (aux2 > metodo.MinValue) ? metodo.MinValue : aux2;
                        }
                }
                catch
                {
                    throw new Exception("Error in file " + file + ": error reading data as number");
                }
                    sAux = "";

                    valores++;
                    valoresEngrupo++;
                    // After ncols values the next value opens a new row one index lower. With
                    // ncols = 250, values 100 and 200 start groups 1 and 2, and value 250 starts
                    // group 0 of the next row.
                    if ((valores % metodo.ncols) == 0)
                    {
                        colgroup = 0;
                        valoresEngrupo = 0;
                        irowCoord--;
                        if (irowCoord >= 0)
                            metodo.RowIndexMatrix[irowCoord, colgroup] = i;
                    }
                    else if ((valoresEngrupo % GroupValuesInCol) == 0)
                    {
                        colgroup++;
                        metodo.RowIndexMatrix[irowCoord, colgroup] = i;
                    }
                }
                
                // After exactly nrows full rows irowCoord reaches -1; any other value means the
                // file held fewer values than the header declared.
                if (!(irowCoord < 0))
                {
                    throw new Exception("Error in file " + file + " : incomplete data series found");
                }
                return metodo;
            }
            catch (Exception ex)
            {
                sr.Close();
                throw new Exception("Error reading ESRI ASCI file. " + ex.Message);
            }
            finally
            {
                sr.Close();
            }
        }

        /// <summary>
        /// Snaps a cellsize that carries rounding error. If cellsize*ncols lands just below a whole
        /// number, the cellsize is recomputed from that whole number. It is then snapped to the
        /// nearest tenth of a minute if it lies within 0.0001 degrees of it. For example, 0.008333
        /// × 60 = 0.49998, which rounds to 0.5, giving 0.0083333.
        /// </summary>
        private static double AdjustCellSize(double cellsize, int ncols)
        {
            //Adjust cellsize for rounding errors to know lat lon aligned to 0 and 0.5 minute degrees
            double aux = (cellsize*ncols);
            aux -= Math.Truncate(aux);
            if (aux < 1 && aux > 0.9999)
            {
                cellsize = Math.Round(cellsize * ncols) / ncols;
            }
            //minute approximation. 1: 1/60 minutes = 1 second
            double cellsizeaux = Math.Round(cellsize * 60.0, 1) / 60.0;
            if (Math.Abs(cellsize - cellsizeaux) < 0.0001) cellsize = cellsizeaux;
            return cellsize;
        }

        public double CellSizeMinutes
        {
            get
            {
                // Converts the cell size from degrees to minutes.
                double aux = 60.0f * cellsize;
                return aux;
            }
        }

        /// <summary>
        /// Returns NaN outside the grid's bounding box. Otherwise it converts the degree offset to
        /// minutes and truncates it to a cell index counted from the lower-left corner. For
        /// example, with xllcorner = -10 and a 30-minute cell, longitude -8.7 gives 78 minutes, 78
        /// / 30 = 2.6, so column 2.
        /// </summary>
        public double getValueAtCoords(double longitude, double latitude)
        {
            if (longitude < xllcorner) return double.NaN;
            if (latitude < yllcorner) return double.NaN;
            if (longitude > xllcorner + ColCount * CellSizeMinutes / 60.0) return double.NaN;
            if (latitude > yllcorner + RowCount * CellSizeMinutes / 60.0) return double.NaN;
            
            double longmin = (longitude - xllcorner) * 60.0f;
            double latmin = (latitude - yllcorner) * 60.0f;

            longmin = (int)(longmin / CellSizeMinutes);
            latmin = (int)(latmin / CellSizeMinutes);
            
            if (longmin > ColCount)
                return double.NaN;
            if (latmin > RowCount)
                return double.NaN;

            // A point exactly on the east or north edge would index one past the last cell, so it
            // is moved into the last column or row.
            if (longmin == ColCount) longmin--;

            int irow = (int)latmin;
            if (irow == RowCount) irow--;
            int icol = (int)longmin;

            return getValueAtMatrixPos(irow, icol);
        }

        /// <summary>
        /// Reads one cell by seeking to its group's recorded offset and parsing only that slice of
        /// text; a NODATA cell comes back as NaN.
        /// </summary>
        public double getValueAtMatrixPos(int irowCoord, int icolCoordn)
        {
            lock (CerrojoFichero)
            {
                if (FicheroASCII == null)
                {
                    FicheroASCII = new System.IO.FileStream(NombreFicheroAscii, System.IO.FileMode.Open, System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite);
                }
            }
            // For example, column 234 is value 34 of group 2.
            int igroup = (int)(icolCoordn / GroupValuesInCol);
            int irelpos = icolCoordn % GroupValuesInCol;

            int longMuestra = 0;
            // The slice runs to the next group in the same row. For a row's last group it runs to
            // the first group of the row above, which is the next line in the file. Row 0's last
            // group runs to the end of the file.
            if (irowCoord > 0 || igroup < RowIndexMatrix.GetLength(1) - 1)
            {
                if (igroup < RowIndexMatrix.GetLength(1) - 1)
                {
                    longMuestra = RowIndexMatrix[irowCoord, (igroup + 1)] - RowIndexMatrix[irowCoord, igroup];
                }
                else
                {
                    longMuestra = RowIndexMatrix[irowCoord - 1, 0] - RowIndexMatrix[irowCoord, igroup];
                }
            }
            else
            {
                System.IO.FileInfo Info = new System.IO.FileInfo(NombreFicheroAscii);
                int Longitud = (int)Info.Length;
                longMuestra = Longitud - RowIndexMatrix[irowCoord, igroup];
            }

            string lin = "";
            double valor = 0f;

            byte[] cadena = new byte[longMuestra];

            lock (CerrojoFichero)
            {
                try
                {
                    // If seeking on the shared stream fails, the stream is reopened and the seek
                    // is retried.
                    FicheroASCII.Position = RowIndexMatrix[irowCoord, igroup];
                }
                catch
                {
                    // If deleted, recreate
                    FicheroASCII = new System.IO.FileStream(NombreFicheroAscii, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    FicheroASCII.Position = RowIndexMatrix[irowCoord, igroup];
                }
                int Leidos = FicheroASCII.Read(cadena, 0, cadena.Length);
            }
            lin = Encoding.ASCII.GetString(cadena);
            // Limiting the split to irelpos+2 pieces stops splitting once the wanted value has
            // been separated out, so it sits at index irelpos.
            string[] lineaLeida = lin.Split(Separators, irelpos + 2, StringSplitOptions.RemoveEmptyEntries);
            valor = Double.Parse(lineaLeida[irelpos], FormatoNumero);

            if (valor == NODATA_value) return double.NaN;
            return valor;
        }
    }
}
