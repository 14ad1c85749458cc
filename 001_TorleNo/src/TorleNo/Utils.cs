/*
 * Static helpers for a Windows Forms program: building and de-duplicating file names, form
 * geometry, copying list controls to the clipboard or to CSV lines, starting sibling executables
 * and detecting running ones, degree-minute-second formatting, binary serialisation to bytes or
 * files, and text file reading and writing. The nested LongLat class maps pixel positions on a
 * longitude/latitude map bitmap to degrees and back, and computes distances, midpoints and cell
 * areas. Its overloads that take only pixels need DefaultMapWidth and DefaultMapHeight set first.
 * Serialised bytes and files are read back by the matching unserialise method, which falls back to
 * decoding a bitmap when the formatter fails.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;

namespace TorleNo
{
    public class Utils
    {
        /// <summary>
        /// Maps each NumericUpDown to the last nonzero Increment seen for it, so read-only mode can
        /// zero the step and later restore it. Entries are added or updated but never removed, so
        /// each control stays referenced by this static dictionary.
        /// </summary>
        private static Dictionary<Control, decimal> NumericUpDownReadOnlyLog = new Dictionary<Control, decimal>();
        /// <summary>
        /// Read-only here means ReadOnly set to true plus Increment set to 0, so neither typing nor
        /// the arrow buttons change the value; unlocking restores the remembered step.
        /// </summary>
        public static void SetNumericUpDownReadOnly(NumericUpDown control, bool readonlyv)
        {
            // Only a nonzero step is recorded, so the 0 left by an earlier lock cannot overwrite
            // the saved value; e.g. step 5, lock, lock again, unlock gives back 5.
            if (control.Increment > 0)
            {
                if (!NumericUpDownReadOnlyLog.ContainsKey(control))
                    NumericUpDownReadOnlyLog.Add(control, control.Increment);
                else
                    NumericUpDownReadOnlyLog[control] = control.Increment;
            }

            if (readonlyv)
            {
                control.ReadOnly = true;
                control.Increment = 0;
            }
            else
            {
                control.ReadOnly = false;
                // A control never seen with a nonzero Increment falls back to a step of 1.
                if (NumericUpDownReadOnlyLog.ContainsKey(control))
                    control.Increment = NumericUpDownReadOnlyLog[control];
                else
                    control.Increment = 1;
            }
        }
        /// <summary>
        /// Normalises extension to exactly one leading dot, so 'csv' and '.csv' behave alike. A
        /// file already ending in it, ignoring case, is returned unchanged; otherwise any existing
        /// extension is replaced rather than appended, e.g. 'C:\data\out.dat' with 'csv' gives
        /// 'C:\data\out.csv'.
        /// </summary>
        public static string AddExtensionToFileIfNeeded(string file, string extension)
        {
            string testFile = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
            extension = "." + extension.TrimStart(new char[] { '.' });

            if (file.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                return file;
            else
                return testFile + extension;
        }
        /// <summary>
        /// Inserts suffix between the bare name and the extension: 'C:\maps\a.png' with '_old'
        /// gives 'C:\maps\a_old.png'.
        /// </summary>
        public static string AddSuffixToFileName(string file, string suffix)
        {
            string ret = file;

            string extension = Path.GetExtension(file);
            ret = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + suffix + extension);

            return ret;
        }
        /// <summary>
        /// Returns file itself if it does not exist; otherwise it probes name_0.ext, name_1.ext and
        /// so on in the same folder until one is absent. With report.txt and report_0.txt present
        /// the result is report_1.txt. The check and any later create are separate steps, so the
        /// name is only free at the moment of checking.
        /// </summary>
        public static string FindNoExistingFileWithName(string file)
        {
            int i = 0;
            string opmfile = file;
            string extension = Path.GetExtension(file);

            while (File.Exists(opmfile))
            {
                opmfile = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_" + i.ToString() + extension);
                i++;
            }
            return opmfile;
        }
        /// <summary>
        /// Same probing as for files, but on directories, appending _0, _1 and so on to the folder
        /// name; an existing 'out' yields 'out_0'.
        /// </summary>
        public static string FindNoExistingFolderWithName(string folder)
        {
            int i = 0;
            string opmfile = folder.TrimEnd(new char[] { '\\', '/' });
            while (Directory.Exists(opmfile))
            {
                opmfile = folder + "_" + i.ToString();
                i++;
            }
            return opmfile;
        }
        /// <summary>
        /// Keeps the directory and drops only the last extension: 'a\b.tar.gz' gives 'a\b.tar'.
        /// </summary>
        public static string GetFullFileNamePathWithoutExtension(string file)
        {
            return Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
        }
        /// <summary>
        /// Only the bare file name goes through the filename sanitiser. The directory is then put
        /// back, and AddExtensionToFileIfNeeded re-attaches the extension that GetExtension
        /// returned.
        /// </summary>
        public static string ConvertToValidPathFilename(string file)
        {
            string ret = Path.GetFileNameWithoutExtension(file);
            ret = StringUtils.ConvertToValidFilename(ret);
            ret = Path.Combine(Path.GetDirectoryName(file), ret);
            ret = AddExtensionToFileIfNeeded(ret, Path.GetExtension(file));

            return ret;

        }
        public static string ConvertToValidFilename(string file)
        {
            return StringUtils.ConvertToValidFilename(file);
        }
        /// <summary>
        /// Takes the screen position of the client area's top minus the window's top edge, which is
        /// the caption bar height plus the top border.
        /// </summary>
        public static int FormTitleHeaderHeight(Form f)
        {
            Rectangle titleBarRectangle = f.RectangleToScreen(f.ClientRectangle);
            int titleBarHeight = titleBarRectangle.Top - f.Top;
            return titleBarHeight;
        }

        // Centers a given Form on the PrimaryScreen.
        public static void CenterForm(Form theForm)
        {

            // Uses only the working area's size, not its origin: a 1920x1040 working area and an
            // 800x600 form give the location (560, 220).
            theForm.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width / 2 - theForm.Width / 2, Screen.PrimaryScreen.WorkingArea.Height / 2 - theForm.Height / 2);

        }

        /// <summary>
        /// Assumes the left and right borders are equal, so half the difference between the outer
        /// width and the client width is one side's border.
        /// </summary>
        public static int FormBorderSize(Form theForm)
        {
            return (theForm.Width - theForm.ClientSize.Width) / 2;
        }

        /// <summary>
        /// Writes one text line per item. An empty list returns false and leaves the clipboard
        /// untouched.
        /// </summary>
        public static bool CopyListViewToClipboard(ListView listview)
        {
            if (listview.Items.Count == 0) return false;
            StringBuilder sb = new StringBuilder();

            foreach (ListViewItem lvi in listview.Items)
            {
                // In WinForms, SubItems includes the item's own text as its first entry. Each
                // cell, the first one included, is therefore preceded by a tab, and every line
                // starts with a tab.
                if (lvi.SubItems != null && lvi.SubItems.Count > 0)
                {
                    foreach (ListViewItem.ListViewSubItem subItem in lvi.SubItems)
                    {
                        sb.Append("\t" + subItem.Text);
                    }
                }
                else
                {
                    sb.Append(lvi.Text);
                }
                sb.AppendLine();
            }
            // Clipboard.SetText needs a single-threaded apartment thread, such as a normal
            // WinForms UI thread.
            Clipboard.SetText(sb.ToString());
            return true;
        }

        /// <summary>
        /// Returns null for an empty list. Otherwise it returns one CSV line for the column headers
        /// followed by one line per item, each built by CSVUtils.DataToCSV with the given
        /// separators. A row has as many fields as its item has subitems, which need not match the
        /// column count.
        /// </summary>
        public static List<string> CopyListViewToCSV(ListView listview, string FieldSeparator, string DecimalSeparator)
        {
            if (listview.Items.Count == 0) return null;
            List<string> ret = new List<string>();

            object[] datos = new object[listview.Columns.Count];
            for (int i = 0; i < listview.Columns.Count; i++)
            {
                datos[i] = listview.Columns[i].Text;
            }
            ret.Add(CSVUtils.DataToCSV(datos, FieldSeparator, DecimalSeparator, 4));
            foreach (ListViewItem lvi in listview.Items)
            {


                if (lvi.SubItems != null && lvi.SubItems.Count > 0)
                {
                    // The array is rebuilt for each row because a row's length can differ from the
                    // header's.
                    datos = new object[lvi.SubItems.Count];
                    int i = 0;
                    foreach (ListViewItem.ListViewSubItem subItem in lvi.SubItems)
                    {
                        datos[i] = subItem.Text;
                        i++;
                    }
                }
                else
                {
                    datos = new object[1];
                    datos[0] = lvi.Text;
                }

                ret.Add(CSVUtils.DataToCSV(datos, FieldSeparator, DecimalSeparator, 4));

            }
            return ret;
        }

        /// <summary>
        /// The foreach casts each item to string, so a list holding non-string objects throws
        /// InvalidCastException. An empty list returns false without touching the clipboard.
        /// </summary>
        public static bool CopyListBoxToClipboard(ListBox listbox)
        {
            if (listbox.Items.Count == 0) return false;
            StringBuilder sb = new StringBuilder();
            foreach (string item in listbox.Items)
            {
                sb.AppendLine(item);
            }
            Clipboard.SetText(sb.ToString());
            return true;
        }

        /// <summary>
        /// Switches only the direct children of the menu item; deeper submenus keep their own
        /// state.
        /// </summary>
        public static void SetEnabledSubMenuItems(MenuItem menuItem, bool enabled)
        {
            foreach (MenuItem subItem in menuItem.MenuItems)
            {
                subItem.Enabled = enabled;
            }
        }

        /// <summary>
        /// ToolStrip form of the same rule: every entry in DropDownItems, separators included, is
        /// switched, but nothing below them.
        /// </summary>
        public static void SetEnabledSubMenuItems(ToolStripMenuItem menuItem, bool enabled)
        {
            foreach (ToolStripItem subItem in menuItem.DropDownItems)
            {
                subItem.Enabled = enabled;
            }
        }

        /// <summary>
        /// Counts digits after the decimal separator by comparing the string lengths of |v| and of
        /// its truncated integer part. For 3.25, '3.25' (4 characters) minus '3' (1) minus 1 gives
        /// 2; 7.0 prints as '7', so max(1 - 1 - 1, 0) gives 0. The result depends on how
        /// double.ToString prints v under the current culture.
        /// </summary>
        public static int NumDecimals(double v)
        {
            string decimalStr = Math.Abs(v).ToString();
            string intPart = Math.Abs(Math.Truncate(v)).ToString();

            return Math.Max(decimalStr.Length - intPart.Length - 1, 0);
        }

        /// <summary>
        /// Starts the named executable from the running application's folder. Any failure, such as
        /// a missing file, is caught and reported through MessageBoxWF with owner as parent, and
        /// nothing is returned to the caller.
        /// </summary>
        public static void RunDataManager(Form owner)
        {
            try
            {
                Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "DataManager.exe"));
            }

            catch { MessageBoxWF.Show(owner, "Error: DataManager not found in the ModestR folder, or error executing process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Same launch-and-report pattern. arguments is passed through as one raw command-line
        /// string; the default empty string starts the program with no arguments.
        /// </summary>
        public static void RunMapMaker(Form owner, string arguments = "")
        {
            try
            {
                Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MapMaker.exe"), arguments);
            }

            catch { MessageBoxWF.Show(owner, "Error: MapMaker not found in the ModestR folder, or error executing process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Same launch-and-report pattern, without arguments.
        /// </summary>
        public static void RunMRFinder(Form owner)
        {
            try
            {
                Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MRFinder.exe"));
            }

            catch { MessageBoxWF.Show(owner, "Error: MRFinder not found in the ModestR folder, or error executing process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Same pattern. Because arguments is a single raw string, callers must quote any value
        /// that contains spaces.
        /// </summary>
        public static void RunMRMapping(Form owner, string arguments = "")
        {
            try
            {
                Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MRMapping.exe"), arguments);
            }

            catch { MessageBoxWF.Show(owner, "Error: MRMapping not found in the ModestR folder, or error executing process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Same launch-and-report pattern, with arguments passed through unchanged.
        /// </summary>
        public static void RunMRGrapher(Form owner, string arguments = "")
        {
            try
            {
                Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MRGrapher.exe"), arguments);
            }

            catch { MessageBoxWF.Show(owner, "Error: MRGrapher not found in the ModestR folder, or error executing process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Launches the same 3D viewer executable as StartMREnvLayer3DViewer, but with caller-built
        /// arguments and no temporary data file.
        /// </summary>
        public static void RunMR3DViewer(Form owner, string arguments = "")
        {
            try
            {
                Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MREnvLayer3DViewer.exe"), arguments);
            }

            catch { MessageBoxWF.Show(owner, "Error: MR3DViewer not found in the ModestR folder, or error executing process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Selects the switch that StartMREnvLayer3DViewer puts on the command line: KerneDensity
        /// becomes '-KS', and the other value becomes '-LY'.
        /// </summary>
        public enum MREnvLayer3DViewerArgType { Layer3D, KerneDensity}
        /// <summary>
        /// Packs the layer with its Pack method and hands the bytes and the layer name to
        /// StartMREnvLayer3DViewer in layer mode.
        /// </summary>
        public static Process RunMREnvLayer3DViewer(Form owner, ModestRLib.EnvLayer3D.EnvironmentalPolarMatrix3D layer)
        {
            return StartMREnvLayer3DViewer(owner, layer.Name, layer.Pack(), MREnvLayer3DViewerArgType.Layer3D);
        }

        /// <summary>
        /// Passes already-packed bytes through unchanged, in kernel-density mode.
        /// </summary>
        public static Process RunMREnvKenel3DViewer(Form owner, string name, byte[] rawData)
        {
            return StartMREnvLayer3DViewer(owner, name, rawData, MREnvLayer3DViewerArgType.KerneDensity);
        }

        /// <summary>
        /// Writes rawData to a new temporary file and starts the viewer with the switch, the quoted
        /// temp path and the quoted name. It returns the Process so the caller can watch or stop
        /// it, or returns null after showing an error if anything in the try fails. The temp file
        /// is not deleted here; the started process receives only its path.
        /// </summary>
        public static Process StartMREnvLayer3DViewer(Form owner, string name, byte[] rawData, MREnvLayer3DViewerArgType typeArg)
        {
            try
            {
                string type = typeArg == MREnvLayer3DViewerArgType.KerneDensity ? "KS" : "LY";

                Process thisProcess = new Process();
                thisProcess.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MREnvLayer3DViewer.exe");
                // GetTempFileName creates an empty, uniquely named file, which WriteAllBytes then
                // overwrites with the data.
                string tmpFilePacked = Path.GetTempFileName();
                File.WriteAllBytes(tmpFilePacked, rawData);
                // Quotes are stripped so the name cannot close its own quoted argument. Trailing
                // slashes are trimmed because, under the usual Windows argument parsing, a
                // backslash just before the closing quote would escape it. A null name becomes an
                // empty quoted argument.
                string safeName = name == null ? "" : name.Replace("\"", "").TrimEnd('\\', '/');
                thisProcess.StartInfo.Arguments = "-" + type + " \"" + tmpFilePacked + "\"  \"" + safeName + "\"";
                // With shell execution turned off, the executable is started directly rather than
                // through the shell.
                thisProcess.StartInfo.UseShellExecute = false;
                thisProcess.Start();

                return thisProcess;
            }

            catch
            {
                MessageBoxWF.Show(owner, "Error: MREnvLayer3DViewer not found in the ModestR folder, or error executing process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }
        /// <summary>
        /// Each of these checks calls IsProcessOpen with its default, so a match on this same
        /// process is ignored.
        /// </summary>
        public static bool MapMakerIsOpen()
        {
            return IsProcessOpen("MapMaker");
        }

        public static bool MRFinderIsOpen()
        {
            return IsProcessOpen("MRFinder");
        }

        public static bool GADMDownloaderIsOpen()
        {
            return IsProcessOpen("GADMDownloader");
        }

        public static bool MRIMapProcessorIsOpen()
        {
            return IsProcessOpen("MRIMapProcessor");
        }

        /// <summary>
        /// Matches by case-insensitive substring of the process name, so any process whose name
        /// merely contains name also matches. Names containing name + '.vshost' are skipped. With
        /// checkIsDifferentFromCurrent set, it returns true on the first match whose Id differs
        /// from the current process.
        /// </summary>
        public static bool IsProcessOpen(string name, bool checkIsDifferentFromCurrent = true)
        {

            //here we're going to get a list of all running processes on
            //the computer
            foreach (Process clsProcess in Process.GetProcesses())
            {
                //now we're going to see if any of the running processes
                //match the currently running processes. Be sure to not
                //add the .exe to the name you provide, i.e: NOTEPAD,
                //not NOTEPAD.EXE or false is always returned even if
                //notepad is running
                if (clsProcess.ProcessName.ToLower().Contains(name.ToLower()) && !clsProcess.ProcessName.ToLower().Contains((name + ".vshost").ToLower()))
                {
                    // The comparison is by process Id, which lets an application ask whether
                    // another copy of itself is running.
                    if (checkIsDifferentFromCurrent)
                    {
                        //we ignore our own process
                        if (clsProcess.Id != Process.GetCurrentProcess().Id)
                            return true;
                    }
                }
            }
            //after that whole loop finishes, return false
            return false;
        }


        /// <summary>
        /// Same matching as IsProcessOpen with a fixed name, but the instance to ignore is the
        /// given process rather than the current one. This lets a caller look for copies other than
        /// one it started.
        /// </summary>
        public static bool AnotherMRIMapProcessorOpen(Process MIRProcess)
        {
            //here we're going to get a list of all running processes on
            //the computer
            foreach (Process clsProcess in Process.GetProcesses())
            {
                //now we're going to see if any of the running processes
                //match the currently running processes. Be sure to not
                //add the .exe to the name you provide, i.e: NOTEPAD,
                //not NOTEPAD.EXE or false is always returned even if
                //notepad is running
                if (clsProcess.ProcessName.ToLower().Contains("MRIMapProcessor".ToLower()) && !clsProcess.ProcessName.ToLower().Contains("MRIMapProcessor.vshost".ToLower()))
                {
                    if (clsProcess.Id != MIRProcess.Id)
                        return true;
                }
            }
            //after that whole loop finishes, return false
            return false;
        }
        /// <summary>
        /// Counts every match instead of stopping at the first, with the same substring and
        /// '.vshost' filter. With checkIsDifferentFromCurrent set, the current process is left out
        /// of the count.
        /// </summary>
        public static int CountProcessInstancesOpen(string name, bool checkIsDifferentFromCurrent = true)
        {
            int ret = 0;

            //here we're going to get a list of all running processes on
            //the computer
            foreach (Process clsProcess in Process.GetProcesses())
            {
                //now we're going to see if any of the running processes
                //match the currently running processes. Be sure to not
                //add the .exe to the name you provide, i.e: NOTEPAD,
                //not NOTEPAD.EXE or nothing is counted even if
                //notepad is running
                if (clsProcess.ProcessName.ToLower().Contains(name.ToLower()) && !clsProcess.ProcessName.ToLower().Contains((name + ".vshost").ToLower()))
                {
                    if (checkIsDifferentFromCurrent)
                    {
                        //we ignore our own process
                        if (clsProcess.Id != Process.GetCurrentProcess().Id)
                            ret++;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Formats latitude, then longitude, as degrees, minutes and seconds followed by a
        /// hemisphere word. For example, (-33.5, 151.25) gives 33° 30' 0'' South then 151° 15' 0''
        /// East. Degrees, minutes and seconds are printed as absolute values, so the sign is
        /// carried only by North, South, East or West. twolines puts a newline between the two
        /// parts.
        /// </summary>
        public static string ToStringAsDegreeFormat(double Latitud, double Longitud, bool twolines)
        {
            double grados;
            double minutos;
            double segundos;
            string sgrados;
            string sminutos;
            string ssegundos;
            string pad = "       ";

            ConvertDecimalCoordsToDegree(Longitud, out grados, out minutos, out segundos);
            grados = Math.Abs(grados);
            segundos = Math.Truncate(segundos);
            // pad.Substring(1, 4 - length) yields 4 - length spaces, which right-aligns degrees in
            // four characters: 5 becomes '   5' and 151 becomes ' 151'.
            sgrados = pad.Substring(1, 4 - grados.ToString().Length) + grados.ToString();
            sminutos = Math.Abs(minutos).ToString();
            ssegundos = Math.Abs(segundos).ToString();
            string MapCoordsStringLong = sgrados + "° " + sminutos + "' " + ssegundos + "''";
            if (Longitud < 0)
                MapCoordsStringLong += " West ";
            else
                MapCoordsStringLong += " East ";

            ConvertDecimalCoordsToDegree(Latitud, out grados, out minutos, out segundos);
            grados = Math.Abs(grados);
            segundos = Math.Truncate(segundos);
            sgrados = pad.Substring(1, 4 - grados.ToString().Length) + grados.ToString();
            sminutos = Math.Abs(minutos).ToString();
            ssegundos = Math.Abs(segundos).ToString();
            string coordenadas = sgrados + "° " + sminutos + "' " + ssegundos + "''";
            if (Latitud < 0)
                coordenadas += " South ";
            else
                coordenadas += " North ";
            if (twolines)
                coordenadas += Environment.NewLine;

            return coordenadas + MapCoordsStringLong;


        }

        /// <summary>
        /// Splits decimal degrees into whole degrees, whole minutes and rounded seconds, all
        /// carrying the input's sign because Truncate rounds toward zero. Rounded seconds can reach
        /// 60 and are carried upward: 12.99999 gives 59.9994 minutes, then seconds round(0.9994 *
        /// 60) = 60, so minutes become 60 and the result is 13° 0' 0''. For negative input, -60 is
        /// carried the same way, to -13° 0' 0''.
        /// </summary>
        public static void ConvertDecimalCoordsToDegree(double decimalCoors, out double grados, out double minutos, out double segundos)
        {
            grados = Math.Truncate(decimalCoors);
            minutos = (decimalCoors - grados) * 60;
            segundos = Math.Round((minutos - Math.Truncate(minutos)) * 60);
            minutos = Math.Truncate(minutos);
            if (segundos >= 60)
            {
                minutos += 1;
                segundos = 0;
            }
            if (minutos >= 60)
            {
                minutos = 0;
                grados++;
            }
            if (segundos <= -60)
            {
                minutos -= 1;
                segundos = 0;
            }
            if (minutos <= -60)
            {
                minutos = 0;
                grados--;
            }

        }

        /// <summary>
        /// Linear scan over every bit; an empty BitArray gives 0.
        /// </summary>
        public static int CountOneBits(BitArray bitarray)
        {
            int ret = 0;
            for (int i = 0; i < bitarray.Count; i++)
                if (bitarray.Get(i))
                    ret++;
            return ret;
        }
        private sealed class NOSENSITIVEDeserializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type typeToDeserialize = null;
                typeToDeserialize = Type.GetType(typeName);
                return typeToDeserialize;
            }
        }

        /// <summary>
        /// Reads a dictionary written by SaveDefaults. It returns null when the file is missing, or
        /// when deserialising or the cast fails. An error while opening the file is not caught and
        /// propagates. The stream is closed in finally on every path that reaches the try.
        /// </summary>
        public static Dictionary<string, object> LoadDefaults(string file)
        {
            if (!File.Exists(file)) return null;
            Dictionary<string, object> ret = null;
            FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryFormatter s = new BinaryFormatter();
            // The Simple assembly style matches types by assembly name without an exact version,
            // so saved data can still load after the assembly's version changes.
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            try
            {
                ret = (Dictionary<string, object>)s.Deserialize(stream);
                return ret;
            }
            catch { return null; }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Serialises the whole dictionary into the file. Serialisation errors are swallowed
        /// silently, while a failure to open the file throws from the FileStream constructor, which
        /// sits outside the try.
        /// </summary>
        public static void SaveDefaults(Dictionary<string, object> DefaultOptions, string file)
        {
            FileStream stream = new FileStream(file, FileMode.OpenOrCreate);
            BinaryFormatter s = new BinaryFormatter();
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            try
            {
                s.Serialize(stream, DefaultOptions);
            }
            catch { return; }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Hace un a copia de cualquier objeto en memoria y la devuelve como un object
        /// el objeto original y el nuevo son totalmente independientes
        /// </summary>
        /// <param name="datos">Objeto a copiar</param>
        /// <returns>Un object que es una copia de datos</returns>
        public static object CopyBySerialization(object datos)
        {
            // Makes a deep copy by round trip. It works only for objects the formatter can
            // serialise, or for a Bitmap, which comes back as a new Bitmap decoded from BMP bytes.
            // If SerializeObject fails it returns null, and building the MemoryStream from null
            // then throws.
            return UnSerializeObject(SerializeObject(datos));
        }
        /// <summary> 
        /// Serializa al vuelo un objeto
        /// </summary>
        /// <param name="datos">Objeto a serializar</param>
        /// <returns>Array de bytes resultado de la serialización de datos</returns>
        public static byte[] SerializeObject(object datos)
        {
            // Returns null on any failure inside the try.
            MemoryStream stream = new MemoryStream();
            BinaryFormatter s = new BinaryFormatter();
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            try
            {
                // Bitmaps are stored as BMP image bytes instead of formatter output.
                // UnSerializeObject reaches them through its fallback once the formatter rejects
                // the data.
                if (datos is Bitmap)
                {
                    ((Bitmap)datos).Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                    // GetBuffer returns the stream's whole internal array, which can be longer
                    // than the bytes written, with zero bytes after the data. The caller receives
                    // that possibly padded array.
                    return stream.GetBuffer();

                }
                else
                {
                    s.Serialize(stream, datos);
                    return stream.GetBuffer();
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Deserializa al vuelo un objeto
        /// </summary>
        /// <param name="datos">Array de bytes resultante de la serialización del objeto</param>
        /// <returns>El objeto original sin serializar</returns>
        public static object UnSerializeObject(byte[] datos)
        {
            object ret = null;
            // new MemoryStream throws for a null array before the try is entered, so null input
            // raises an exception rather than giving a null result.
            MemoryStream stream = new MemoryStream(datos);
            BinaryFormatter s = new BinaryFormatter();
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            try
            {
                ret = s.Deserialize(stream);
                return ret;
            }
            catch
            {
                try
                {
                    // Rewinding is needed because the failed Deserialize may have consumed bytes.
                    // The stream is then read as an image, the counterpart of SerializeObject's
                    // Bitmap branch, and null is returned if that also fails.
                    stream.Position = 0;
                    Bitmap bmp = new Bitmap(stream);
                    return bmp;
                }
                catch
                {
                    return null;
                }
            }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Same two-stage decode, but the given binder decides which Type each serialised type name
        /// maps to. This allows data to name types that resolve differently in this program.
        /// </summary>
        public static object UnSerializeObject(byte[] datos, SerializationBinder binder)
        {
            object ret = null;
            MemoryStream stream = new MemoryStream(datos);
            BinaryFormatter s = new BinaryFormatter();
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            s.Binder = binder;
            try
            {
                ret = s.Deserialize(stream);
                return ret;
            }
            catch
            {
                try
                {
                    stream.Position = 0;
                    Bitmap bmp = new Bitmap(stream);
                    return bmp;
                }
                catch
                {
                    return null;
                }
            }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// FileMode.Create creates or truncates the file. Bitmaps are written as BMP and other
        /// objects through the formatter. Any error inside the try is rethrown as a plain Exception
        /// with a fixed message, and the original exception is not attached to it.
        /// </summary>
        public static void FileSerializeObject(object datos, string FileName)
        {
            FileStream stream = new FileStream(FileName, FileMode.Create);
            BinaryFormatter s = new BinaryFormatter();
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            try
            {

                if (datos is Bitmap)
                {
                    ((Bitmap)datos).Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);

                }
                else
                {
                    s.Serialize(stream, datos);
                }

            }
            catch
            {
                throw new Exception("Error creating filestream to serialize data");
            }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Deserializa un objeto a través de un archivo
        /// </summary>
        /// <param name="FileName">Archivo con el dato serializado previamente</param>
        /// <returns>El objeto guardado en el archivo especificado</returns>
        public static object FileUnSerializeObject(string FileName)
        {
            // Reads a file written by FileSerializeObject, trying the formatter first and then a
            // BMP image. It throws a plain Exception when neither works. The file is opened before
            // the try, so a missing file raises FileNotFoundException directly.
            object ret = null;
            FileStream stream = new FileStream(FileName, FileMode.Open);

            BinaryFormatter s = new BinaryFormatter();
            s.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
            try
            {
                ret = s.Deserialize(stream);
                return ret;
            }
            catch
            {
                try
                {
                    stream.Position = 0;
                    Bitmap bmp = new Bitmap(stream);
                    return bmp;
                }
                catch
                {
                    throw new Exception("Error reading filestream to unserialize data");
                }
            }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Overwrites Filename with one line per entry, each ended by WriteLine's newline. Without
        /// an encoding it uses Encoding.UTF8, which writes a byte order mark.
        /// </summary>
        public static void WriteToTextFile(string Filename, List<string> lista, Encoding encoding = null)
        {
            StreamWriter sw = null;
            if (encoding == null)
                sw = new StreamWriter(Filename, false, Encoding.UTF8);
            else
                sw = new StreamWriter(Filename, false, encoding);
            foreach (string linea in lista)
                sw.WriteLine(linea);
            sw.Flush();
            sw.Close();

        }

        /// <summary>
        /// A missing file is created through WriteToTextFile when CreateIfNotExists is set;
        /// otherwise an Exception is thrown. An existing file is opened in append mode and receives
        /// one line per entry.
        /// </summary>
        public static void AppendToTextFile(string Filename, List<string> lista, bool CreateIfNotExists, Encoding encoding = null)
        {
            if (!File.Exists(Filename))
            {
                if (CreateIfNotExists)
                {
                    WriteToTextFile(Filename, lista, encoding);
                    return;
                }
                else
                {
                    throw new Exception("Error in AppendToTextFile. " + Filename + " does not exists");
                }

            }
            StreamWriter sw = null;
            if (encoding == null)
                sw = new StreamWriter(Filename, true, Encoding.UTF8);
            else
                sw = new StreamWriter(Filename, true, encoding);
            foreach (string linea in lista)
                sw.WriteLine(linea);
            sw.Flush();
            sw.Close();

        }

        /// <summary>
        /// String variant: the text is written as is, with no newline added after it. A missing
        /// file is created through the string overload of WriteToTextFile.
        /// </summary>
        public static void AppendToTextFile(string Filename, string lista, bool CreateIfNotExists, Encoding encoding = null)
        {
            if (!File.Exists(Filename))
            {
                if (CreateIfNotExists)
                {
                    WriteToTextFile(Filename, lista, encoding);
                    return;
                }
                else
                {
                    throw new Exception("Error in AppendToTextFile. " + Filename + " does not exists");
                }

            }
            StreamWriter sw = null;
            if (encoding == null)
                sw = new StreamWriter(Filename, true, Encoding.UTF8);
            else
                sw = new StreamWriter(Filename, true, encoding);
            sw.Write(lista);
            sw.Flush();
            sw.Close();

        }

        /// <summary>
        /// Escribe en un archivo de texto el texto que se le pasa como argumento
        /// </summary>
        /// <param name="Filename">Nombre del archivo de texto. Se borra si ya existe</param>
        /// <param name="dato">Texto a guardar en el archivo</param>
        /// <param name="encoding">Codificación del archivo de texto. por defecto UTF8</param>
        public static void WriteToTextFile(string Filename, string dato, Encoding encoding = null)
        {
            // Unlike the list overload, no trailing newline is written, so the file holds exactly
            // dato.
            StreamWriter sw = null;
            if (encoding == null)
                sw = new StreamWriter(Filename, false, Encoding.UTF8);
            else
                sw = new StreamWriter(Filename, false, encoding);

            sw.Write(dato);
            sw.Flush();
            sw.Close();

        }

        /// <summary>
        /// Lee un archivo de texto
        /// </summary>
        /// <param name="Filename">El nombre del archivo</param>
        /// <returns>Una lista con las líneas del archivo</returns>
        public static List<string> ReadFromTextFile(string Filename, Encoding encoding = null)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing. Without an encoding, StreamReader defaults to UTF-8 and detects a byte
            // order mark.
            StreamReader sr;
            if (encoding == null)
                sr = new StreamReader(new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            else
                sr = new StreamReader(new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), encoding);

            List<string> lista = new List<string>();
            // Lines come back without their terminators; an empty file yields an empty list.
            while (!sr.EndOfStream)
            {
                lista.Add(sr.ReadLine());
            }
            sr.Close();
            return lista;
        }

        public static double Sqr(double dato)
        {
            return dato * dato;
        }

        #region Longlat
        /// <summary>
        /// Holds one point as longitude (x) and latitude (y) in degrees, and groups static helpers
        /// that map between map pixels and degrees. The map rectangle spans MinLong to MaxLong
        /// horizontally and MaxLat to MinLat from top to bottom. Overloads without bounds use
        /// -180..180 and -90..90, and those without a size use the static default map size.
        /// </summary>
        public class LongLat
        {

            /// <summary>
            /// Great-circle distance by the spherical law of cosines on PointF values, where X is
            /// longitude and Y is latitude in degrees. The angle in radians is multiplied by 6371.
            /// </summary>
            public static double CalculateDistanceKM(PointF c1, PointF c2)
            {
                //Calulate the distance, lat1, lon1, lat2, lon2) in KM

                if (c1.Y == c2.Y && c1.X == c2.X) return 0;

                // Identical points return 0 before reaching Acos, where rounding could otherwise
                // push the argument just above 1 and yield NaN.
                double radlat1 = Xurxo.JMath.DegToRad(c1.Y); //B
                double radlon1 = Xurxo.JMath.DegToRad(c1.X);  //L
                double radlat2 = Xurxo.JMath.DegToRad(c2.Y);  //b
                double radlon2 = Xurxo.JMath.DegToRad(c2.X);  //l

                double ret = Math.Acos(Math.Sin(radlat1) * Math.Sin(radlat2) + Math.Cos(radlat1) * Math.Cos(radlat2) * Math.Cos(radlon1 - radlon2)) * 6371;
                return ret;
            }

            /// <summary>
            /// Same formula on LongLat values. Equality is tested on the exact doubles, so points
            /// that differ only by rounding still go through Acos.
            /// </summary>
            public static double CalculateDistanceKM(Utils.LongLat c1, Utils.LongLat c2)
            {
                //Calulate the distance, lat1, lon1, lat2, lon2) in KM

                if (c1.Latitud == c2.Latitud && c1.Longitud == c2.Longitud) return 0;

                double radlat1 = Xurxo.JMath.DegToRad(c1.Latitud); //B
                double radlon1 = Xurxo.JMath.DegToRad(c1.Longitud);  //L
                double radlat2 = Xurxo.JMath.DegToRad(c2.Latitud);  //b
                double radlon2 = Xurxo.JMath.DegToRad(c2.Longitud);  //l

                return Math.Acos(Math.Sin(radlat1) * Math.Sin(radlat2) + Math.Cos(radlat1) * Math.Cos(radlat2) * Math.Cos(radlon1 - radlon2)) * 6371;
            }
            /// <summary>
            /// Computes the great-circle midpoint. Bx and By are the second point's horizontal
            /// components rotated by the longitude difference. lat3 comes from Atan2 of the summed
            /// sines over the horizontal length, and lon3 offsets the first point's longitude. Both
            /// input and output use X for longitude and Y for latitude; (0,0) and (90,0) give
            /// (45,0).
            /// </summary>
            public static PointF CalculateMidPoint(PointF c1, PointF c2)
            {
                double lat1 = Xurxo.JMath.DegToRad(c1.Y);
                double dLon = Xurxo.JMath.DegToRad(c2.X - c1.X);
                double lat2 = Xurxo.JMath.DegToRad(c2.Y);

                double Bx = Math.Cos(lat2) * Math.Cos(dLon);
                double By = Math.Cos(lat2) * Math.Sin(dLon);

                double lat3 = Math.Atan2(Math.Sin(lat1) + Math.Sin(lat2), Math.Sqrt((Math.Cos(lat1) + Bx) * (Math.Cos(lat1) + Bx) + By * By));
                double lon3 = Xurxo.JMath.DegToRad(c1.X) + Math.Atan2(By, Math.Cos(lat1) + Bx);

                lat3 = Xurxo.JMath.RadToDeg(lat3);
                lon3 = Xurxo.JMath.RadToDeg(lon3);

                return new PointF((float)lon3, (float)lat3);

            }

            /// <summary>
            /// Backing values in degrees. Instances can be changed through the Longitud and Latitud
            /// setters, which MapCoords2LongLat uses to clamp.
            /// </summary>
            private double xlongitud = 0;
            private double xlatitud = 0;


            /// <summary>
            /// Default pixel size of the map, used by the overloads that take only X and Y. Both
            /// start at -1, and MapCoords2LongLat(int, int) throws until both hold non-negative
            /// values.
            /// </summary>
            public static double DefaultMapHeight
            {
                get
                {
                    return _DefaultMapHeight;
                }
                set
                {
                    _DefaultMapHeight = value;
                }
            }

            public static double DefaultMapWidth
            {
                get
                {
                    return _DefaultMapWidth;
                }
                set
                {
                    _DefaultMapWidth = value;
                }
            }
            private static double _DefaultMapWidth = -1;
            private static double _DefaultMapHeight = -1;

            /// <summary>
            /// Crea un punto a través de sus coordenadas de longitud y latitud
            /// </summary>
            /// <param name="_longitud"></param>
            /// <param name="_latitud"></param>
            public LongLat(double _longitud, double _latitud)
            {
                xlongitud = _longitud;
                xlatitud = _latitud;
            }


            /// <summary>
            /// Método que convierte una posición x,y del mapa a longitud y latitud.
            /// TruncateAt: Indica el mundo cortado en esos parámetros de longitud y latitud (es decir: de -180 a 180 y de -90 a 90 en el mapa)
            /// BitmapSize: Indica el tamaño del rectángulo del mapa
            /// El mapa será lo más ancho posible, abarcando todas las zonas que haya que enseñar.
            /// </summary>
            /// <param name="MinLong"></param>
            /// <param name="MaxLong"></param>
            /// <param name="MinLat"></param>
            /// <param name="MaxLat"></param>
            /// <param name="BitmapWidth"></param>
            /// <param name="BitMapHeight"></param>
            /// <returns></returns>
            public static LongLat MapCoords2LongLat(double X, double Y, double MinLong, double MaxLong, double MinLat, double MaxLat, double BitmapWidth, double BitMapHeight)
            {
                // Converts through the unbounded mapping, then clamps each coordinate into the
                // given bounds, so pixels outside the bitmap land on its edge.
                LongLat ret = MapCoords2LongLatUnBounded(X, Y, MinLong, MaxLong, MinLat, MaxLat, BitmapWidth, BitMapHeight);

                if (ret.Longitud > MaxLong) ret.Longitud = MaxLong;
                if (ret.Longitud < MinLong) ret.Longitud = MinLong;
                if (ret.Latitud > MaxLat) ret.Latitud = MaxLat;
                if (ret.Latitud < MinLat) ret.Latitud = MinLat;

                return ret;
            }

            /// <summary>
            ///  Método que convierte una posición x,y del mapa a longitud y latitud.
            /// No sujeto a los límites minlong,maxlong,minlat,maxlat
            /// </summary>
            /// <param name="X"></param>
            /// <param name="Y"></param>
            /// <param name="MinLong"></param>
            /// <param name="MaxLong"></param>
            /// <param name="MinLat"></param>
            /// <param name="MaxLat"></param>
            /// <param name="BitmapWidth"></param>
            /// <param name="BitMapHeight"></param>
            /// <returns></returns>
            public static LongLat MapCoords2LongLatUnBounded(double X, double Y, double MinLong, double MaxLong, double MinLat, double MaxLat, double BitmapWidth, double BitMapHeight)
            {
                // Linear mapping: X from 0 to BitmapWidth spans MinLong to MaxLong, and Y from 0
                // to BitMapHeight spans MaxLat down to MinLat. On a 100x100 world map, (50, 25)
                // gives longitude 50/100*360 - 180 = 0 and latitude 180 - 25/100*180 - 90 = 45.
                // Pixels outside the bitmap extrapolate past the bounds, and a zero size gives
                // infinite or NaN results.
                double substlong = Math.Abs(MaxLong - MinLong);
                double substlat = Math.Abs(MaxLat - MinLat);

                double longitud = (X / (double)BitmapWidth) * substlong + MinLong;
                double latitud = substlat - ((Y / (double)BitMapHeight) * substlat) + MinLat;


                return new LongLat(longitud, latitud);
            }

            /// <summary>
            /// Método que convierte una posición longlat a x,y del mapa.
            /// TruncateAt: Indica el mundo cortado en esos parámetros de longitud y latitud (es decir: de -180 a 180 y de -90 a 90 en el mapa)
            /// BitmapSize: Indica el tamaño del rectángulo del mapa
            /// El mapa será lo más ancho posible, abarcando todas las zonas que haya que enseñar.
            /// </summary>
            /// <param name="MinLong"></param>
            /// <param name="MaxLong"></param>
            /// <param name="MinLat"></param>
            /// <param name="MaxLat"></param>
            /// <param name="BitmapWidth"></param>
            /// <param name="BitMapHeight"></param>
            /// <returns></returns>
            public static Point LongLat2MapCoords(LongLat longLat, double MinLong, double MaxLong, double MinLat, double MaxLat, double BitmapWidth, double BitMapHeight)
            {
                // Clamps the pixel into 0..width-1 and 0..height-1. A point exactly on MaxLong
                // maps to X = width and is pulled back to the last column.
                Point ret = LongLat2MapCoordsUnBounded(longLat, MinLong, MaxLong, MinLat, MaxLat, BitmapWidth, BitMapHeight);

                ret.X = (int)Math.Min(ret.X, BitmapWidth - 1);
                ret.Y = (int)Math.Min(ret.Y, BitMapHeight - 1);
                ret.X = (int)Math.Max(ret.X, 0);
                ret.Y = (int)Math.Max(ret.Y, 0);

                return ret;
            }

            /// <summary>
            /// Método que convierte una posición longlat a x,y del mapa.
            /// No sujeto a los límites minlong,maxlong,minlat,maxlat
            /// </summary>
            /// <param name="longLat"></param>
            /// <param name="MinLong"></param>
            /// <param name="MaxLong"></param>
            /// <param name="MinLat"></param>
            /// <param name="MaxLat"></param>
            /// <param name="BitmapWidth"></param>
            /// <param name="BitMapHeight"></param>
            /// <returns></returns>
            public static Point LongLat2MapCoordsUnBounded(LongLat longLat, double MinLong, double MaxLong, double MinLat, double MaxLat, double BitmapWidth, double BitMapHeight)
            {
                // Inverse of MapCoords2LongLatUnBounded, truncated toward zero to whole pixels:
                // latitude 45 on a 100-pixel-high world map gives (-45 + 180 - 90)/180*100 = 25.
                // Because truncation is toward zero, small negative results become 0 rather than
                // -1.
                double substlong = Math.Abs(MaxLong - MinLong);
                double substlat = Math.Abs(MaxLat - MinLat);

                Point ret = new Point();

                double X = ((longLat.Longitud - MinLong) / substlong) * (double)BitmapWidth;
                double Y = ((-longLat.Latitud + substlat + MinLat) / substlat) * (double)BitMapHeight;

                ret.X = (int)Math.Truncate(X);
                ret.Y = (int)Math.Truncate(Y);

                return ret;
            }


            /// <summary>
            /// Método que convierte una posición x,y del mapa a longitud y latitud.
            /// TruncateAt: Indica el mundo cortado en esos parámetros de longitud y latitud (es decir: de -180 a 180 y de -90 a 90 en el mapa)
            /// BitmapSize: Indica el tamaño del rectángulo del mapa
            /// Las posiciones X,Y válidas irán desde 0 hasta bitmapwidth y de 0 hasta bitmapheight
            /// </summary>
            /// <param name="X"></param>
            /// <param name="Y"></param>
            /// <param name="BitmapWidth"></param>
            /// <param name="BitMapHeight"></param>
            /// <returns></returns>
            public static LongLat MapCoords2LongLat(double X, double Y, double BitmapWidth, double BitMapHeight)
            {
                // Uses world-wide bounds with an explicit bitmap size; this overload does not read
                // the static defaults.
                return MapCoords2LongLat(X, Y, -180, 180, -90, 90, BitmapWidth, BitMapHeight);
            }

            public static LongLat MapCoords2LongLat(Point MapCoords)
            {
                // Passes the Point's integer fields to the int overload, so it depends on
                // DefaultMapWidth and DefaultMapHeight.
                return MapCoords2LongLat(MapCoords.X, MapCoords.Y);
            }
            public static LongLat MapCoords2LongLat(int X, int Y)
            {
                // Guards call order: the defaults must be assigned before any pixel-only
                // conversion runs.
                if (DefaultMapWidth < 0 || DefaultMapHeight < 0) throw new Exception("Error: default map width and height are not correct in LongLat class");

                return MapCoords2LongLat(X, Y, -180, 180, -90, 90, DefaultMapWidth, DefaultMapHeight);
            }

            /// <summary>
            /// Convierte las coordenadas del mapa (donde el mapa es un rectángulo generar que cubre todos los 0-360)
            /// en union de estas coordenadas lineales (miradas como pares de 0-180)
            /// </summary>
            /// <param name="longlat"></param>
            /// <param name="longC"></param>
            /// <param name="latC"></param>
            public static void MapCoords2LinearCoord(LongLat longlat, out int longC, out int latC)
            {
                // Shifts rounded degrees into non-negative indices, longitude around 0..360 and
                // latitude around 0..180. Longitude -10.4 becomes 180 - 10 = 170, and latitude
                // 45.6 becomes 90 + 46 = 136. Math.Round uses banker's rounding, so 10.5 becomes
                // 10 and 11.5 becomes 12.
                longC = 180 + (int)Math.Round(longlat.Longitud);
                latC = 90 + (int)Math.Round(longlat.Latitud);

                if (longC < 0) longC += 180;
                if (latC < 0) latC += 90;
                if (longC > 360) longC -= 360;
                if (latC > 180) latC -= 180;
            }

            /// <summary>
            /// Converts pixels to degrees through the default map size, then degrees to linear
            /// indices.
            /// </summary>
            public static Point MapCoords2LinearCoord(int X, int Y)
            {
                return MapCoords2LinearCoord(MapCoords2LongLat(X, Y));
            }

            public static Point MapCoords2LinearCoord(LongLat longlat)
            {
                int longC;
                int latC;
                MapCoords2LinearCoord(longlat, out longC, out latC);
                return new Point(longC, latC);
            }

            /// <summary>
            /// Returns the same X and Y unchanged, as a new Point.
            /// </summary>
            public static Point MapCoords2LinearCoord(Point MapCoords)
            {
                return new Point(MapCoords.X, MapCoords.Y);
            }

            /// <summary>
            /// Inverse of the index shift, in whole degrees only: (170, 136) gives longitude -10
            /// and latitude 46.
            /// </summary>
            public static LongLat LinearCoords2LongLat(int X, int Y)
            {
                int newX = X - 180;
                int newY = Y - 90;
                return new LongLat(newX, newY);
            }

            /// <summary>
            /// Returns a new instance with the same two values, independent of this one.
            /// </summary>
            public LongLat Copy()
            {
                LongLat ret = new LongLat(this.xlongitud, this.xlatitud);
                return ret;
            }
            /// <summary>
            /// The pixel-based string overloads go through MapCoords2LongLat(int, int), so they
            /// also need the default map size.
            /// </summary>
            public static string LongitudeToString(Point MapPixelCoords)
            {
                return LongitudeToString(MapPixelCoords.X, MapPixelCoords.Y);
            }

            public static string LatitudeToString(Point MapPixelCoords)
            {
                return LatitudeToString(MapPixelCoords.X, MapPixelCoords.Y);
            }

            public static string LongitudeToString(int X, int Y)
            {
                return LongitudeToString(MapCoords2LongLat(X, Y));
            }

            public static string LatitudeToString(int X, int Y)
            {
                return LatitudeToString(MapCoords2LongLat(X, Y));
            }

            /// <summary>
            /// Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4.
            /// </summary>
            public int ILongitud { get { return (int)Math.Round(xlongitud); } }
            public int ILatitud { get { return (int)Math.Round(xlatitud); } }
            public double Longitud
            {
                get { return this.xlongitud; }
                set { xlongitud = value; }
            }
            public double Latitud
            {
                get { return this.xlatitud; }
                set { xlatitud = value; }
            }

            /// <summary>
            /// Rounds to two decimals and keeps the sign, adding West for negative values: -3.456
            /// becomes '-3.46° West '. The value is converted to float before printing, and the
            /// decimal separator follows the current culture.
            /// </summary>
            public static string LongitudeToString(LongLat MapCoords)
            {
                float longg = (float)Math.Round(MapCoords.Longitud, 2);
                string MapCoordsString = "";
                if (longg < 0)
                    MapCoordsString = longg.ToString() + "° West ";
                else
                    MapCoordsString = longg.ToString() + "° East ";

                return MapCoordsString;
            }

            /// <summary>
            /// Same format for latitude, with South for negative values and North otherwise.
            /// </summary>
            public static string LatitudeToString(LongLat MapCoords)
            {
                float latitud = (float)Math.Round(MapCoords.Latitud, 2);
                string coordenadas = "";
                if (latitud < 0)
                    coordenadas = latitud.ToString() + "° South ";
                else
                    coordenadas = latitud.ToString() + "° North ";

                return coordenadas;
            }

            /// <summary>
            /// Prints longitude first, then latitude, both unrounded and as positive magnitudes
            /// with a hemisphere word: (-3.5, 40) gives '3.5° West 40° North '.
            /// </summary>
            public override string ToString()
            {
                string MapCoordsStringLong = "";
                if (Longitud < 0)
                    MapCoordsStringLong = -Longitud + "° West ";
                else
                    MapCoordsStringLong = Longitud + "° East ";

                string coordenadas = "";
                if (Latitud < 0)
                    coordenadas = -Latitud + "° South ";
                else
                    coordenadas = Latitud + "° North ";

                return MapCoordsStringLong + coordenadas;
            }
            /// <summary>
            /// Prints latitude first here, rounded to decimales places with its sign kept, then an
            /// optional newline, then longitude. (-3.456, 40.1) with 1 decimal gives '40.1° North
            /// -3.5° West '.
            /// </summary>
            public string ToString(int decimales, bool twolines)
            {
                string MapCoordsStringLong = Math.Round(Longitud, decimales).ToString();
                string coordenadas = Math.Round(Latitud, decimales).ToString();

                if (Longitud < 0)
                    MapCoordsStringLong += "° West ";
                else
                    MapCoordsStringLong += "° East ";
                if (Latitud < 0)
                    coordenadas += "° South ";
                else
                    coordenadas += "° North ";
                if (twolines)
                    coordenadas += Environment.NewLine;
                return coordenadas += MapCoordsStringLong;
            }

            /// <summary>
            /// Same carrying rules as Utils.ConvertDecimalCoordsToDegree. ToStringAsDegreeFormat
            /// below calls this nested copy.
            /// </summary>
            public static void ConvertDecimalCoordsToDegree(double decimalCoors, out double grados, out double minutos, out double segundos)
            {
                grados = Math.Truncate(decimalCoors);
                minutos = (decimalCoors - grados) * 60;
                segundos = Math.Round((minutos - Math.Truncate(minutos)) * 60);
                minutos = Math.Truncate(minutos);
                if (segundos >= 60)
                {
                    minutos += 1;
                    segundos = 0;
                }
                if (minutos >= 60)
                {
                    minutos = 0;
                    grados++;
                }

                if (segundos <= -60)
                {
                    minutos -= 1;
                    segundos = 0;
                }
                if (minutos <= -60)
                {
                    minutos = 0;
                    grados--;
                }
            }

            /// <summary>
            /// Same layout as Utils.ToStringAsDegreeFormat, built from this instance's values.
            /// Latitude comes first, then an optional newline, then longitude, each as padded
            /// degrees, absolute minutes and seconds, and a hemisphere word.
            /// </summary>
            public string ToStringAsDegreeFormat(bool twolines)
            {
                double grados;
                double minutos;
                double segundos;
                string sgrados;
                string sminutos;
                string ssegundos;
                string pad = "       ";
                ConvertDecimalCoordsToDegree(Longitud, out grados, out minutos, out segundos);
                segundos = Math.Truncate(segundos);
                sgrados = pad.Substring(1, 4 - grados.ToString().Length) + grados.ToString();
                sminutos = Math.Abs(minutos).ToString();
                ssegundos = Math.Abs(segundos).ToString();
                string MapCoordsStringLong = sgrados + "° " + sminutos + "' " + ssegundos + "''";
                if (Longitud < 0)
                    MapCoordsStringLong += " West ";
                else
                    MapCoordsStringLong += " East ";

                ConvertDecimalCoordsToDegree(Latitud, out grados, out minutos, out segundos);
                segundos = Math.Truncate(segundos);
                sgrados = pad.Substring(1, 4 - grados.ToString().Length) + grados.ToString();
                sminutos = Math.Abs(minutos).ToString();
                ssegundos = Math.Abs(segundos).ToString();
                string coordenadas = sgrados + "° " + sminutos + "' " + ssegundos + "''";
                if (Latitud < 0)
                    coordenadas += " South ";
                else
                    coordenadas += " North ";
                if (twolines)
                    coordenadas += Environment.NewLine;

                return coordenadas + MapCoordsStringLong;


            }


            private static double Radians(double x)
            {
                return x * Math.PI / 180;
            }

            /// <summary>
            /// Named constants for the area helpers: a minute of arc in metres along a meridian, an
            /// Earth radius in kilometres, and half a minute expressed in degrees (1/120).
            /// </summary>
            const double MinutoCuadradoLongEcuador = 1852;
            const double EarthmeanRadius = 6378.1;
            const double CellToDegreeConvert = 1.0 / 120;
            /// <summary>
            /// Returns the area in square kilometres of a 1' x 1' cell at the given latitude. The
            /// north-south side is 1852 m = 1.852 km. The east-west side is the equatorial arc
            /// 6378.1*2π/21600 ≈ 1.855 km scaled by cos(latitude). That gives about 3.44 km² at the
            /// equator and about 1.72 km² at latitude 60.
            /// </summary>
            public static double CalculateAreaOfMinuteSquare(double Latitud)
            {
                //El radio del minuto cuadrado depende su grado de longitud!!!
                //https://en.wikipedia.org/wiki/Nautical_mile
                double minutos = 1;
                double convertTOkm = MinutoCuadradoLongEcuador * minutos / 1000.0;
                double longitudequ = (EarthmeanRadius * 2 * Math.PI / (360.0 * 60 / minutos));
                double longlat2m = longitudequ * Math.Cos(Latitud * Math.PI / 180.0);
                return convertTOkm * longlat2m; ;
            }
            /// <summary>
            /// Same calculation for a 1'' x 1'' cell. Both sides are divided by 60, so the area is
            /// 1/3600 of the minute value, about 0.00095 km² at the equator.
            /// </summary>
            public static double CalculateAreaOfSecondSquare(double Latitud)
            {
                //El radio del minuto cuadrado depende su grado de longitud!!!
                //https://en.wikipedia.org/wiki/Nautical_mile
                double segundos = 1.0 / 60;
                double convertTOkm = MinutoCuadradoLongEcuador * segundos / 1000.0;
                double longitudequ = (EarthmeanRadius * 2 * Math.PI / (360.0 * 60 / segundos));
                double longlat2m = longitudequ * Math.Cos(Latitud * Math.PI / 180.0);
                return convertTOkm * longlat2m; ;
            }



            /// <summary>
            /// Sums row by row from MinuteDown to MinuteUp inclusive. Each row's latitude is
            /// CoordsUtils.LinearMinuteToCoord plus half a minute (CellToDegreeConvert); its
            /// single-cell area comes from CalculateAreaOfMinuteSquare and is multiplied by Width.
            /// A range with MinuteDown above MinuteUp yields 0.
            /// </summary>
            public static double CalculateAreaOfRect(ZoneInMinuteCells coordsrect)
            {
                double ret = 0;
                for (short i = coordsrect.MinuteDown; i <= coordsrect.MinuteUp; i++)
                {
                    double corrgrados = CoordsUtils.LinearMinuteToCoord(i, CoordType.Latitude) + CellToDegreeConvert;
                    ret += CalculateAreaOfMinuteSquare(corrgrados) * coordsrect.Width;
                }
                return ret;
            }


            /// <summary>
            /// Converts the rectangle with ToZoneInMinuteCells and measures the resulting cells
            /// with the overload above.
            /// </summary>
            public static double CalculateAreaOfRect(CoordsRectangle coordsrect)
            {

                return CalculateAreaOfRect(coordsrect.ToZoneInMinuteCells());


            }
        }
        #endregion

        /// <summary>
        /// Mutable, serialisable pair whose equality and hash use both fields. It can serve as a
        /// Dictionary or HashSet key as long as First and Second are not changed while stored. It
        /// also implements IEqualityComparer over itself, so any instance can be passed as the
        /// comparer.
        /// </summary>
        [Serializable]
        public class Pair<T, V> : IEqualityComparer<Utils.Pair<T, V>>
        {
            public Pair(T primero, V segundo)
            {
                this.First = primero;
                this.Second = segundo;
            }

            public T First;
            public V Second;

            /// <summary>
            /// Arguments that are not pairs, null included, give false; a pair is handed to the
            /// typed overload.
            /// </summary>
            public override bool Equals(object other)
            {
                // Verifica que el valor especificado sea nulo o uno 
                // de un tipo diferente.
                if (other is Pair<T, V>)
                {
                    // Llama al método Equals para comparar las propiedades 
                    // de la instancia actual y el valor especificado.
                    return Equals(other as Pair<T, V>);
                }
                else
                {
                    return false;
                }

            }

            /// <summary>
            /// Calls Equals on this instance's First and Second, so both must be non-null here, and
            /// the argument must be non-null too.
            /// </summary>
            public bool Equals(Utils.Pair<T, V> data)
            { if (this.First.Equals(data.First) && this.Second.Equals(data.Second)) return true; else return false; }

            /// <summary>
            /// Comparer form: data2's fields are compared against data1's, under the same non-null
            /// rule.
            /// </summary>
            public bool Equals(Pair<T, V> data1, Pair<T, V> data2)
            { if (data2.First.Equals(data1.First) && data2.Second.Equals(data1.Second)) return true; else return false; }

            /// <summary>
            /// Delegates to the instance's own GetHashCode override.
            /// </summary>
            public int GetHashCode(Pair<T, V> obj)
            {
                return obj.GetHashCode();
            }

            /// <summary>
            /// Null fields hash as 0, then First's hash times 397 is XORed with Second's: hashes 1
            /// and 2 give 397 ^ 2 = 399. unchecked lets the multiplication wrap instead of throwing
            /// in a checked build.
            /// </summary>
            public override int GetHashCode()
            {
                int hashFirst = First == null ? 0 : First.GetHashCode();
                int hashSecond = Second == null ? 0 : Second.GetHashCode();
                return unchecked(hashFirst * 397) ^ hashSecond;
            }

        }

        /// <summary>
        /// Three-field counterpart of Pair, with the same equality, null and hashing rules.
        /// </summary>
        [Serializable]
        public class Terna<T, V, Z> : IEqualityComparer<Utils.Terna<T, V, Z>>
        {
            public Terna(T primero, V segundo, Z tercero)
            {
                this.First = primero;
                this.Second = segundo;
                this.Third = tercero;
            }

            public T First;
            public V Second;
            public Z Third;

            public override bool Equals(object other)
            {
                // Verifica que el valor especificado sea nulo o uno 
                // de un tipo diferente. 
                if (other is Terna<T, V, Z>)
                {
                    // Llama al método Equals para comparar las propiedades 
                    // de la instancia actual y el valor especificado.
                    return Equals(other as Terna<T, V, Z>);
                }
                else
                {
                    return false;
                }

            }

            public bool Equals(Terna<T, V, Z> data)
            { if (this.First.Equals(data.First) && this.Second.Equals(data.Second) && this.Third.Equals(data.Third)) return true; else return false; }

            /// <summary>
            /// All three fields must match, with data2's fields compared against data1's.
            /// </summary>
            public bool Equals(Terna<T, V, Z> data1, Terna<T, V, Z> data2)
            { if (data2.First.Equals(data1.First) && data2.Second.Equals(data1.Second) & data2.Third.Equals(data1.Third)) return true; else return false; }

            public int GetHashCode(Terna<T, V, Z> obj)
            {
                return obj.GetHashCode();
            }

            /// <summary>
            /// Folds the three hashes as ((h1*397) ^ h2) * 397 ^ h3, with null fields as 0. Hashes
            /// 1, 2 and 3 give 399*397 ^ 3 = 158403 ^ 3 = 158400.
            /// </summary>
            public override int GetHashCode()
            {
                int hashFirst = First == null ? 0 : First.GetHashCode();
                int hashSecond = Second == null ? 0 : Second.GetHashCode();
                int hashThird = Third == null ? 0 : Third.GetHashCode();
                return unchecked((hashFirst * 397) ^ hashSecond) * 397 ^ hashThird;
            }

        }

        /// <summary>
        /// Serialisable closed range with public, mutable bounds. The parameterless constructor
        /// leaves both bounds at default(T).
        /// </summary>
        [Serializable]
        public class MinMax<T>
        {
            public MinMax() { }
            public MinMax(T Minimo, T Maximo)
            {
                Min = Minimo;
                Max = Maximo;
            }

            public T Min;
            public T Max;

            /// <summary>
            /// Shallow copy: bounds of a reference type are shared with the original.
            /// </summary>
            public MinMax<T> Copy()
            {
                return new MinMax<T>(Min, Max);
            }
            /// <summary>
            /// Inclusive test through IComparable: with Min 1 and Max 5, both 1 and 5 are inside
            /// and 6 is not. A v that does not implement IComparable, null included, gives false.
            /// </summary>
            public bool Contains(T v)
            {
                if (!(v is IComparable)) return false;
                return ((v as IComparable).CompareTo(Min as IComparable) >= 0
                    && (v as IComparable).CompareTo(Max as IComparable) <= 0);
            }
        }
    }
}
