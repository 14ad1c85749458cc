/*
 * Static helpers for an R front end. They read and write text files, and the readers fall back to
 * a copy in the application data folder when the first open fails. They also show file and folder
 * dialogs, save and load objects in binary form, extract zip and tar archives, split strings while
 * respecting quotes, guess CSV separators, turn polygon outlines into an R data frame, turn
 * marked-up text into RTF, parse an update XML feed and load CSV text into a DataGridView.
 * LoadCSVDataFile chains ReadTextFile, the row-limited Split and the plain Split. The three update
 * parsers nest by passing one XmlReader down from file to version to update.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using ModestRLib.Geometry;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Globalization;
using RDotNet;
using ModestRLib;

namespace RWizard
{
    /// <summary>
    /// Has only static members. The one shared value is the read-only CommaDecimal format; settings
    /// come from ProgramProperties.
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Asks R for its table of available packages and reports whether Package appears among the
        /// names read from the front of the returned text lines. It returns false with a message
        /// when the first returned line reports an R error.
        /// </summary>
        public static bool PackageExistsOnCran(RWizardEngine Engine, string Package)
        {
            var packages = new List<string>();
            // With AutoRepository false, R uses whatever repositories it has configured. With it
            // true, the call names ProgramProperties.Repository explicitly as the repos argument.
            if (!ProgramProperties.AutoRepository)
            {
                packages = Engine.EvaluateIntern("available.packages()");
            }
            else
            {
                packages = Engine.EvaluateIntern("available.packages(repos =\"" + ProgramProperties.Repository + "\")");
            }

            if (packages.Count > 0)
            {
                // Only the first output line is checked for "Error", so an error message that
                // appears later is read as ordinary package names.
                if (packages[0].Contains("Error"))
                {
                    MessageBox.Show("It was not possible to download the available package list from the CRAN server.");
                    return false;
                }
            }
            var availablePackages = new List<string>();
            foreach (string p in packages)
            {
                // Collection stops at the first line starting with any digit 0 through 9, and
                // every line after it is ignored. Only the lines before that point count as
                // package names.
                if (p.StartsWith("0")) break;
                if (p.StartsWith("1")) break;
                if (p.StartsWith("2")) break;
                if (p.StartsWith("3")) break;
                if (p.StartsWith("4")) break;
                if (p.StartsWith("5")) break;
                if (p.StartsWith("6")) break;
                if (p.StartsWith("7")) break;
                if (p.StartsWith("8")) break;
                if (p.StartsWith("9")) break;
                availablePackages.Add(p);
            }
            availablePackages.Sort();
            // List.Contains is exact and case-sensitive, so "ggplot2" does not match "GGPLOT2" or
            // a name with a trailing space.
            if (!availablePackages.Contains(Package)) return false;
            return true;
        }


        /// <summary>
        /// Draws random names under the system temp folder until one does not name an existing
        /// directory. Nothing is created, so the caller must create the directory. Directory.Exists
        /// is false for a plain file, so a file of the same name does not cause another draw.
        /// </summary>
        public static string GetRandomTempPath()
        {
            string tempDirectory = System.IO.Path.GetTempPath();

            string directory;
            do
            {
                string fileName = System.IO.Path.GetRandomFileName();
                directory = System.IO.Path.Combine(tempDirectory, fileName);
            }
            while (System.IO.Directory.Exists(directory));

            return directory;
        }

        /// <summary>
        /// Copies every file of sourceDirName into destDirName, creating the destination when
        /// needed, and recurses into subfolders when copySubDirs is set. Overwrite goes straight to
        /// FileInfo.CopyTo. When it is false, an existing target file throws IOException and leaves
        /// the copy half done.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool Overwrite)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // The subfolder list is read from the source before anything is written, and the
            // recursion below walks that same list.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                //Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);

                // Copy the file.
                file.CopyTo(temppath, Overwrite);
            }

            // If copySubDirs is true, copy the subdirectories.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    // Create the subdirectory.
                    string temppath = Path.Combine(destDirName, subdir.Name);

                    // Copy the subdirectories.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, Overwrite);
                }
            }

        }

        /// <summary>
        /// Wraps words into lines. Each word is appended with a trailing space to a running line,
        /// and once that line reaches width characters it is emitted, so a line can run past width
        /// by its last word. Example with width 5: "aa bb cc" builds "aa bb " (6 characters) and
        /// emits "aa bb", then the leftover "cc" is added after a space. The result is "aa bb cc"
        /// with no second line.
        /// </summary>
        public static string AdjustString(string s, int width)
        {
            if (s == null) return "";
            if (s == "") return "";
            string[] words = s.Split(' ');
            string s2 = "";
            string S = "";
            for (int i = 0; i < words.Length; i++)
            {
                S = S + words[i] + " ";
                if (S.Length >= width)
                {
                    if (s2 != "") s2 = s2 + Environment.NewLine + S.Trim();
                    else s2 = S.Trim();
                    S = "";
                    continue;
                }
            }
            // The leftover words join the last line with a space, not a newline. When no line was
            // ever emitted, the result starts with that space, so "ab" with width 10 returns "
            // ab".
            if (S != "") s2 = s2 + " " + S.Trim();
            return s2;
        }

        /// <summary>
        /// Returns the first line, decoded with Encoding.Default. An empty file yields null,
        /// because ReadLine returns null there. When opening or reading fails, the file is copied
        /// under a random name into ProgramProperties.AppDataPath and the copy is read instead.
        /// </summary>
        public static string ReadTextFileLine(string FileName)
        {
            string S = "";

            try
            {
                StreamReader sr = new StreamReader(FileName, Encoding.Default);
                S = sr.ReadLine();
                sr.Close();
            }
            catch (Exception)
            {
                // The copy gets a fresh random name and is left in the application data folder. An
                // exception from File.Copy is not caught here and reaches the caller. If the copy
                // cannot be read, the method returns the empty string.
                string randomName = Path.GetRandomFileName();
                string FileName2 = ProgramProperties.AppDataPath + "/" + randomName;
                FileName2 = FileName2.Replace('\\', '/');
                System.IO.File.Copy(FileName, FileName2);
                try
                {
                    StreamReader sr2 = new StreamReader(FileName2, Encoding.Default);
                    S = sr2.ReadLine();
                    sr2.Close();
                }
                catch (Exception)
                {

                }
            }

            return S;
        }

        /// <summary>
        /// Reads at most X lines and stops early at end of stream. X of zero or less gives an empty
        /// list. An empty file gives a list holding one null, because the first ReadLine runs
        /// before the end-of-stream check. A failed open falls back to a copy in the application
        /// data folder, as ReadTextFileLine does.
        /// </summary>
        public static List<string> ReadTextFileXLines(string FileName, int X)
        {
            List<string> Result = new List<string>();

            try
            {
                StreamReader sr = new StreamReader(FileName, Encoding.Default);
                for (int i = 0; i < X; i++)
                {
                    // The line is added before the end check, so the last line of the file is
                    // still included when reading stops there.
                    Result.Add(sr.ReadLine());
                    if (sr.EndOfStream) { sr.Close(); return Result; }
                }
                sr.Close();
            }
            catch (Exception)
            {
                string randomName = Path.GetRandomFileName();
                string FileName2 = ProgramProperties.AppDataPath + "/" + randomName;
                FileName2 = FileName2.Replace('\\', '/');
                System.IO.File.Copy(FileName, FileName2);
                try
                {
                    StreamReader sr = new StreamReader(FileName2, Encoding.Default);
                    for (int i = 0; i < X; i++)
                    {
                        Result.Add(sr.ReadLine());
                        if (sr.EndOfStream) { sr.Close(); return Result; }
                    }
                    sr.Close();
                }
                catch (Exception)
                {

                }
            }


            return Result;
        }

        /// <summary>
        /// Reads the whole file with Encoding.Default. On failure it uses the same copy-and-retry
        /// path as ReadTextFileLine and returns "" if the retry also fails.
        /// </summary>
        public static string ReadTextFile(string FileName)
        {
            string S = "";

            try
            {
                StreamReader sr = new StreamReader(FileName, Encoding.Default);
                S = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception)
            {
                string randomName = Path.GetRandomFileName();
                string FileName2 = ProgramProperties.AppDataPath + "/" + randomName;
                FileName2 = FileName2.Replace('\\', '/');
                System.IO.File.Copy(FileName, FileName2);
                try
                {
                    StreamReader sr2 = new StreamReader(FileName2, Encoding.Default);
                    S = sr2.ReadToEnd();
                    sr2.Close();
                }
                catch (Exception)
                {

                }
            }

            
            return S;
        }

        /// <summary>
        /// Same as ReadTextFile but decodes as UTF-8. A UTF-8 byte order mark at the start is
        /// consumed by StreamReader and not returned.
        /// </summary>
        public static string ReadTextFileUTF8(string FileName)
        {
            string S = "";

            try
            {
                StreamReader sr = new StreamReader(FileName, Encoding.UTF8);
                S = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception)
            {
                string randomName = Path.GetRandomFileName();
                string FileName2 = ProgramProperties.AppDataPath + "/" + randomName;
                FileName2 = FileName2.Replace('\\', '/');
                System.IO.File.Copy(FileName, FileName2);
                try
                {
                    StreamReader sr2 = new StreamReader(FileName2, Encoding.UTF8);
                    S = sr2.ReadToEnd();
                    sr2.Close();
                }
                catch (Exception)
                {

                }
            }

            return S;
        }

        /// <summary>
        /// Returns all lines with Encoding.Default and has no fallback, so open errors reach the
        /// caller. An empty file gives an empty list, since the loop tests EndOfStream first.
        /// </summary>
        public static List<string> ReadTextFile2(string FileName)
        {
            List<string> S = new List<string>();
            
            StreamReader sr = new StreamReader(FileName, Encoding.Default);
            while (!sr.EndOfStream)
            {
                S.Add(sr.ReadLine());
            }
            sr.Close();

            return S;
        }

        /// <summary>
        /// UTF-8 counterpart of the one-argument ReadTextFile2, with the same lack of a fallback.
        /// </summary>
        public static List<string> ReadTextFile3(string FileName)
        {
            List<string> S = new List<string>();

            StreamReader sr = new StreamReader(FileName, Encoding.UTF8);
            while (!sr.EndOfStream)
            {
                S.Add(sr.ReadLine());
            }
            sr.Close();

            return S;
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite, so a file that another process still holds open for
        /// writing can be read. Up to Limit+1 lines are returned, because each line is added before
        /// the counter check. Example: Limit 2 adds lines at counter 0, 1 and 2, which is 3 lines.
        /// </summary>
        public static List<string> ReadTextFile2(string FileName, int Limit, ref bool LimitReached)
        {
            List<string> S = new List<string>();

            using (FileStream fstream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fstream, Encoding.Default))
            {
                int counter = 0;
                while (!sr.EndOfStream)
                {
                    S.Add(sr.ReadLine());
                    // A negative Limit never equals counter, so the whole file is read.
                    if (counter == Limit)
                    {
                        // LimitReached is only ever set to true here, and only when lines remain
                        // unread, so the caller must start it at false.
                        if (!sr.EndOfStream) LimitReached = true;
                        break;
                    }
                    counter++;
                }
                sr.Close();
            }

            return S;
        }


        /// <summary>
        /// Creates or overwrites the file, because append is false. The text is written with
        /// Encoding.Default and no trailing newline is added.
        /// </summary>
        public static void WriteToTextFile(string FileName, string Text)
        {
            StreamWriter sw = new StreamWriter(FileName,false,Encoding.Default);
            sw.Write(Text);
            sw.Close();
        }

        /// <summary>
        /// Writes UTF-8 through StreamWriter(…, Encoding.UTF8), which emits a byte order mark at
        /// the start of the file.
        /// </summary>
        public static void WriteToTextFileUTF8(string FileName, string Text)
        {
            StreamWriter sw = new StreamWriter(FileName, false, Encoding.UTF8);
            sw.Write(Text);
            sw.Close();
        }

        /// <summary>
        /// Does exactly what WriteToTextFile does: an overwriting write with Encoding.Default.
        /// </summary>
        public static void WriteToTextFile2(string FileName, string Text)
        {
            StreamWriter sw = new StreamWriter(FileName, false, Encoding.Default);
            sw.Write(Text);
            sw.Close();
        }

        /// <summary>
        /// Returns the chosen path, or "" when the dialog is not confirmed with OK.
        /// RestoreDirectory makes the dialog put the process working directory back after it
        /// closes.
        /// </summary>
        public static string DoOpenFileDialog(string Directory, string Filter, string FileName)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = Filter;
            openFileDialog1.RestoreDirectory = true;
            // Forward slashes in the start folder are turned into the platform separator before
            // being used as InitialDirectory.
            Directory = Directory.Replace('/', Path.DirectorySeparatorChar);
            openFileDialog1.InitialDirectory = Directory;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
                return openFileDialog1.FileName;
            else
                return "";
        }

        /// <summary>
        /// Pre-fills the proposed file name and returns the chosen path, or "" when cancelled.
        /// </summary>
        public static string DoSaveFileDialog(string Directory, string Filter, string FileName)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.FileName = FileName;
            saveFileDialog1.Filter = Filter;
            Directory = Directory.Replace('/', Path.DirectorySeparatorChar);
            saveFileDialog1.InitialDirectory = Directory;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                return saveFileDialog1.FileName;
            else
                return "";
        }

        /// <summary>
        /// Serializes an object to a file in binary format.
        /// </summary>
        /// <param name="Filename">Specify the Filename.</param>
        /// <param name="o">Specify the object to save</param>
        public static void SaveObjectToFile(string Filename, object o)
        {
            // FileMode.Create truncates or creates the target. Any error is shown in a message box
            // and not rethrown, so the caller cannot tell whether the save worked.
            try
            {
                FileStream FS = new FileStream(Filename, FileMode.Create);
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(FS, o);
                FS.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }

        }

        /// <summary>
        /// Loads an object from a binary file if the file exists and is compatible
        /// </summary>
        /// <param name="FileName">Definition of FileName</param>
        /// <returns>A object if successful, null if failed </returns>
        public static object LoadObjectFromFile(string FileName)
        {
            // Every failure is handled alike: a missing file, a locked file and a type that no
            // longer deserializes all close the stream, ask whether to delete the file and return
            // null. The caller cannot tell these cases apart.
            object o;
            FileStream FS = null;
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                FS = new FileStream(FileName, FileMode.Open);

                o = formatter.Deserialize(FS);
                FS.Close();
                return o;
            }
            catch (Exception)
            {
                if (FS != null) FS.Close();

                // Ask for deletion of the Incompatible file
                DialogResult dr = MessageBox.Show("Error loading " + FileName + "." + Environment.NewLine + " Should the file be deleted in order to prevent further errors when accessing this file?", "Information", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                // Deletion is attempted only after the user answers Yes. A failed delete is
                // reported, and null is still returned.
                if (dr == System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        System.IO.File.Delete(FileName);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Could not delete file " + FileName + ".", "Information", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false for null. FileInfo throws ArgumentException for an empty string or a path
        /// with invalid characters, so those inputs do not return false.
        /// </summary>
        public static bool FileExists(string FileName)
        {
            if (FileName == null) return false;

            FileInfo f = new FileInfo(FileName);
            if (f.Exists)
                return true;
            else return false;
        }

        /// <summary>
        /// StartFolder must not be null, because Replace is called on it. The result is the
        /// selected path, or "" when the dialog is cancelled.
        /// </summary>
        public static string DoFolderBrowserDialog(string StartFolder, string Description)
        {
            FolderBrowserDialog folderBrowserDialog1 = new FolderBrowserDialog();
            folderBrowserDialog1.Description = Description;
            folderBrowserDialog1.SelectedPath = StartFolder.Replace('/', Path.DirectorySeparatorChar);
            folderBrowserDialog1.ShowNewFolderButton = true;
            if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                return folderBrowserDialog1.SelectedPath;
            else
                return "";
        }

        /// <summary>
        /// Filter is a wildcard pattern such as "*.csv". Only the top folder is searched, and the
        /// array is copied into a new list.
        /// </summary>
        public static List<string> GetFiles(string Dir, string Filter)
        {
            List<string> Files = new List<string>();
            string[] Files2 = System.IO.Directory.GetFiles(Dir, Filter);

            foreach (string S in Files2) Files.Add(S);

            return Files;
        }

        /// <summary>
        /// The recursive flag chooses between searching every nested level and only the immediate
        /// children.
        /// </summary>
        public static string[] GetSubDirs(string Dirname, string SearchPattern, bool recursive)
        {
            if (recursive)
                return System.IO.Directory.GetDirectories(Dirname, SearchPattern, SearchOption.AllDirectories);
            else
                return System.IO.Directory.GetDirectories(Dirname, SearchPattern, SearchOption.TopDirectoryOnly);
        }

        public static string[] GetSubDirs(string Dirname, string SearchPattern)
        {
            // An empty name returns an empty array instead of letting GetDirectories throw. A null
            // name still reaches GetDirectories.
            if (Dirname == "") return new string[0];
            return System.IO.Directory.GetDirectories(Dirname, SearchPattern, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Extracts every entry of a tar archive into destFolder through SharpZipLib. The using
        /// blocks dispose the archive and stream even when extraction throws.
        /// </summary>
        public static void ExtractTar(string tarFileName, string destFolder)
        {
            using (Stream stream = File.OpenRead(tarFileName))
            using (var tarArchive = ICSharpCode.SharpZipLib.Tar.TarArchive.CreateInputTarArchive(stream))
            {
                tarArchive.ExtractContents(destFolder);
                tarArchive.Close();
                stream.Close();
            }
            
        }

        /// <summary>
        /// Extracts into the folder that holds the zip file. Existing files are never overwritten,
        /// and entries whose resolved path lands outside that folder are skipped. A missing zip
        /// file returns true without doing anything. Any exception is shown in a message box and
        /// returns false, and files written before the error stay on disk.
        /// </summary>
        public static bool UnZipFile(string InputPathOfZipFile)
        {
            bool sucess = true;
            try
            {
                if (File.Exists(InputPathOfZipFile))
                {
                    string directoryName = Path.GetDirectoryName(InputPathOfZipFile);
                    using (ICSharpCode.SharpZipLib.Zip.ZipInputStream zipFileInputStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(InputPathOfZipFile)))
                    {
                        ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry;
                        while ((theEntry = zipFileInputStream.GetNextEntry()) != null)
                        {
                            if (theEntry.IsFile)
                            {
                                if (theEntry.Name != String.Empty)
                                {
                                    string Name = Path.Combine(directoryName, theEntry.Name);
                                    // Entry names can contain ".." parts. Checking the combined
                                    // path against the base folder keeps such entries from being
                                    // written elsewhere.
                                    if (!IsInsideFolder(directoryName, Name))
                                    {
                                        continue;
                                    }
                                    // An existing file is left untouched and the entry's data is
                                    // never read. GetNextEntry skips the unread bytes itself.
                                    if (File.Exists(Name))
                                    {
                                        continue;
                                    }
                                    // Creates any parent folders the entry path needs, since a zip
                                    // file need not list directory entries before the files in
                                    // them.
                                    Directory.CreateDirectory(Path.GetDirectoryName(Name));
                                    using (FileStream Stream = File.Create(Name))
                                    {
                                        int size = 2048;
                                        byte[] Data = new byte[2048];
                                        while (true)
                                        {
                                            // Copies in 2048-byte chunks. Read returns 0 at the
                                            // end of the current entry, which ends the loop.
                                            size = zipFileInputStream.Read(Data, 0, Data.Length);
                                            if (size > 0)
                                                Stream.Write(Data, 0, size);
                                            else break;
                                        }
                                        Stream.Close();
                                    }
                                }
                            }
                            else if (theEntry.IsDirectory)
                            {
                                string path = Path.Combine(directoryName, theEntry.Name);
                                // Directory entries pass the same containment check before the
                                // folder is created.
                                if (!IsInsideFolder(directoryName, path))
                                {
                                    continue;
                                }
                                if (!Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }
                            }
                        }
                        zipFileInputStream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                sucess = false;
            }
            return sucess;
        }

        /// <summary>
        /// Resolves both paths to full form and checks that the path starts with the base. The base
        /// gets a trailing separator first, so base "C:\data" accepts "C:\data\x" but not
        /// "C:\data2\x". The comparison ignores case. An empty base stands for the root of the
        /// current drive.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "\\" : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the separator from the current thread's culture, for example "," under de-DE and
        /// "." under en-US.
        /// </summary>
        public static string GetDecimalSeparator()
        {
            string S;
            CultureInfo tCulture = Thread.CurrentThread.CurrentCulture;
            S = tCulture.NumberFormat.NumberDecimalSeparator;
            return S;
        }

        /// <summary>
        /// Splits s at c only outside double quotes, drops every cremove character and trims each
        /// piece. Quotes switch the inside state and are kept unless cremove is '"'. Example with c
        /// ';' and cremove '"': a;"b;c";d gives a, b;c and d. When s has no c at all, one piece is
        /// returned with cremove removed but untrimmed.
        /// </summary>
        public static List<string> SplitAndRemove(string s, char c, char cremove)
        {
            var v = new List<string>();
            if (!s.Contains(c.ToString()))
            {
                v.Add(s.Replace(cremove.ToString(),""));
                return v;
            }
            string t = "";
            bool bTwoApostrophe = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // The separator test comes before the quote test, so a separator inside quotes is
                // kept as text.
                if (ch == c)
                {
                    if (bTwoApostrophe == false)
                    {
                        t = t.Trim(new char[] { ' ', '\r', '\n' });
                        v.Add(t.Trim());
                        t = "";
                    }
                    else
                    {
                        t = t + ch;
                    }
                }
                else
                {
                    if (ch == '"')
                    {
                        bTwoApostrophe = !bTwoApostrophe;
                    }
                    if (ch != cremove)
                        t = t + ch;
                }
            }
            t = t.Trim(new char[] { ' ', '\r', '\n' });
            v.Add(t.Trim());
            return v;
        }

        /// <summary>
        /// Splits at c outside double quotes and keeps the quotes in the pieces, trimming
        /// whitespace from each. Example with ',': "a,,b" gives a, "" and b. When c is a space,
        /// empty pieces between runs of spaces are dropped, so "a  b" gives a and b. The final
        /// piece is always added even when empty. Input without c is returned as one untrimmed
        /// piece.
        /// </summary>
        public static List<string> Split(string s, char c)
        {            
            var v = new List<string>();
            if (!s.Contains(c.ToString()))
            {
                v.Add(s);
                return v;
            }
            string t = "";
            bool bTwoApostrophe = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == c)
                {
                    if (bTwoApostrophe == false)
                    {
                        // remove whitespace characters \r \n
                        t = t.Trim(new char[] { ' ', '\r', '\n' });
                        // remove other whitespace
                        t = t.Trim();
                        if (c == ' ')
                        { // remove empty space warnings
                            if (t != "") v.Add(t);
                        }
                        else
                            v.Add(t);
                        t = "";
                    }
                    else
                    {
                        t = t + ch;
                    }
                }
                else
                {
                    if (ch == '"')
                    {
                        // An unmatched quote leaves the inside state on until the end, so
                        // everything after it becomes one piece.
                        bTwoApostrophe = !bTwoApostrophe;
                    }
                    t = t + ch;                    
                }
            }
            t = t.Trim(new char[] { ' ', '\r', '\n' });
            v.Add(t.Trim());
            return v;
        }

        /// <summary>
        /// Splits a string by a separator char. If the Limit is reached (number of colums read), the process aborts and LimitReached is set to true.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="c"></param>
        /// <param name="Limit"></param>
        /// <param name="LimitReached"></param>
        /// <returns></returns>
        public static List<string> Split(string s, char c, int Limit, ref bool LimitReached)
        {
            LimitReached = false;
            var v = new List<string>();
            if (!s.Contains(c.ToString()))
            {
                v.Add(s);
                return v;
            }
            string t = "";
            bool bTwoApostrophe = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == c)
                {
                    if (bTwoApostrophe == false)
                    {
                        // Trims spaces and carriage returns, so "\r\n" line ends leave no '\r' on
                        // a row. The Trim() on the next line then removes any other whitespace as
                        // well.
                        t = t.Trim(new char[] { ' ', '\r' });
                        v.Add(t.Trim());
                        if (v.Count > Limit)
                        {
                            LimitReached = true;
                            return v;
                        }
                        t = "";
                    }
                    else
                    {
                        t = t + ch;
                    }
                }
                else
                {
                    if (ch == '"')
                    {
                        bTwoApostrophe = !bTwoApostrophe;
                    }
                    t = t + ch;
                }
            }
            t = t.Trim(new char[] { ' ', '\r' });
            v.Add(t.Trim());
            return v;
        }
        /// <summary>
        /// Given a set of variables the routine guesses the separator for .csvs.
        /// No sanity checking of the data is made. File should by preferred over just a string because it sill use only the first line in the analysis.
        /// </summary>
        /// <param name="File"></param>
        /// <param name="sString"></param>
        /// <param name="Separator"></param>
        /// <param name="DecSeparator"></param>
        /// <param name="english"></param>
        public static void DetermineSeparator(string File, string sString, out char Separator, out char DecSeparator, out int english)
        {
            Separator = ';';
            DecSeparator = '.';
            string s = sString;
            if (!string.IsNullOrEmpty(File)) s = Helper.ReadTextFileLine(File);

            english = -1;
            // Example: "Lon;Lat;Area" has ';' and no '.', so english is 0, giving separator ';'
            // and decimal ','. "x,y" gives 1, so ',' and '.'.
            if (s.Contains(";"))
            {
                if (!s.Contains("."))
                {
                    english = 0;
                }
            }
            if (s.Contains(","))
            {
                if (!s.Contains(";"))
                {
                    string[] s1 = s.Split(',');
                    if (s1.Length > 1) // strange. But now we can guess. 
                        english = 1;
                }
            }
            string[] s2 = new string[0];

            switch (english)
            {
                // Undecided lines such as "1.5;2.5" or "abc" follow
                // ProgramProperties.DecimalSeparator. A ',' setting picks ';' and ','; anything
                // else picks ',' and '.'.
                case -1:
                    if (ProgramProperties.DecimalSeparator == ",")
                    {
                        Separator = ';';
                        DecSeparator = ',';
                    }
                    else
                    {
                        Separator = ',';
                        DecSeparator = '.';
                    }
                    break;
                case 0:
                    Separator = ';';
                    DecSeparator = ',';
                    break;
                case 1:
                    Separator = ',';
                    DecSeparator = '.';
                    break;
            }


        }

        /// <summary>
        /// Builds three R vectors, Lon, Lat and Area, from the outer ring of every polygon, joins
        /// them into a data frame named RObjectName and then removes the three temporary vectors. R
        /// objects already named Lon, Lat or Area in the session are overwritten and then deleted.
        /// Values travel as R source text, so each call to EvaluateIntern2 parses one long c(...)
        /// expression.
        /// </summary>
        public static void BuildAdworld(RWizardEngine RWizard, List<KeyValuePair<string, List<ExPolygonF>>> SelectedCountries, string RObjectName)
        {

            StringBuilder s = new StringBuilder();
            s.AppendLine("Lon;Lat;Area");
            // Uses the en-US number format with grouping switched off, so coordinates are written
            // with '.' decimals and no thousands marks whatever the machine culture.
            CultureInfo ci = CultureInfo.GetCultureInfo("en-US");
            NumberFormatInfo ni = (NumberFormatInfo)ci.NumberFormat.Clone();
            ni.NumberGroupSeparator = "";
            ni.NumberDecimalDigits = 12;

            // just for testing
            bool doDebug = false;

            bool doRWizard = true;
            StringBuilder sb = new StringBuilder();
            StringBuilder sbl = new StringBuilder();
            StringBuilder sba = new StringBuilder();
            sb.Append("c(");
            sbl.Append("c(");
            sba.Append("c(");
            bool first = true;
            int c = 0;
            foreach (KeyValuePair<string, List<ExPolygonF>> Pair in SelectedCountries)
            {                
                string Area = Pair.Key;
                List<ExPolygonF> ExPolygons = Pair.Value;

                int d = 0;
                foreach (ExPolygonF g in ExPolygons)
                {
                    int d2 = 0;
                    // Only g.outer is read; each point adds X to Lon, Y to Lat and the quoted area
                    // key to Area.
                    foreach (PointF p in g.outer)
                    {
                        if (doRWizard)
                        {
                            if (!first)
                            {
                                sb.Append(",");
                                sb.Append(p.X.ToString(ni));
                                sbl.Append(",");
                                sbl.Append(p.Y.ToString(ni));
                                sba.Append(",");
                                sba.Append("\"" + Area + "\"");
                            }
                            else
                            {
                                sb.Append(p.X.ToString(ni));
                                sbl.Append(p.Y.ToString(ni));
                                sba.Append("\"" + Area + "\"");
                                first = false;
                            }
                        }
                        if (doDebug) s.AppendLine(p.X.ToString() + ";" + p.Y.ToString() + ";" + Area);
                        d2++;
                    }
                    // Between two polygons of one country, NA is added to Lon and Lat and the
                    // country key to Area. Between countries, NA is added to all three. Example:
                    // country A with two 3-point polygons and B with one 3-point polygon gives
                    // 3+1+3+1+3 = 11 entries in each vector.
                    if (d != ExPolygons.Count - 1)
                    {
                        if (doDebug) s.AppendLine(";;" + Area);
                        if (doRWizard)
                        {
                            sb.Append(",NA");
                            sbl.Append(",NA");
                            sba.Append(",\"" + Area + "\"");                            
                        }
                    }
                    d++;
                }
                if (c != SelectedCountries.Count - 1)
                {
                    if (doDebug) s.AppendLine(";;");
                    if (doRWizard)
                    {
                        sb.Append(",NA");
                        sbl.Append(",NA");
                        sba.Append(",NA");
                    }
                }
                c++;
            }
            if (doRWizard)
            {
                sb.Append(")");
                sbl.Append(")");
                sba.Append(")");
                RWizard.EvaluateIntern2("Lon <- " + sb.ToString());
                RWizard.EvaluateIntern2("Lat <- " + sbl.ToString());
                RWizard.EvaluateIntern2("Area <- " + sba.ToString());

                string tempR = RObjectName;
                // data.frame needs the three vectors at equal length. The separator rules above
                // keep them equal, because each step appends to all three together.
                RWizard.EvaluateIntern2(tempR + " <- data.frame(Lon,Lat,Area)");
                RWizard.EvaluateIntern2("rm(Lat)");
                RWizard.EvaluateIntern2("rm(Lon)");
                RWizard.EvaluateIntern2("rm(Area)");
            }


            if (doDebug)
            {
                WriteToTextFile2(@"C:\tmp\adworld.csv", s.ToString());
            }
        }

        /// <summary>
        /// RTFFormatingInfo turns S into plain text plus a list of marked spans, and that list is
        /// handed back through Links. A hidden RichTextBox holds the text and formats the spans.
        /// "code" spans get grey Arial at the box font size, "emph" spans get dark red, and other
        /// span types are left plain. The result is the box's RTF.
        /// </summary>
        public static string LatexToRtf(string S, ref List<LatexElement> Links)
        {
            RichTextBox rt = new RichTextBox();
            RTFFormatingInfo rfi = new RTFFormatingInfo(S);

            Links = rfi.LatexCodes;

            rt.Text = rfi.Text;
            foreach (LatexElement e in rfi.LatexCodes)
            {
                switch (e.Type)
                {
                    case "code":
                        // Start and length index into rfi.Text, the plain text, not the original
                        // S.
                        rt.SelectionStart = e.StartPosition;
                        rt.SelectionLength = e.Length;
                        rt.SelectionFont = new Font("Arial", rt.Font.Size, FontStyle.Regular);
                        rt.SelectionColor = Color.DarkGray;
                        break;
                    case "emph":
                        rt.SelectionStart = e.StartPosition;
                        rt.SelectionLength = e.Length;
                        rt.SelectionColor = Color.DarkRed;
                        break;
                }
            }
            return rt.Rtf;
        }



        /// <summary>
        /// Fills one UIUpdate from the child elements that follow an update tag. For each known
        /// element one Read moves to its text node, whose Value is stored. The loop returns at the
        /// first closing update or version tag, or when the reader runs out.
        /// </summary>
        public static UIUpdate ParseUpdateInfoUpdate(XmlReader reader, UIVersion Version)
        {
            UIUpdate Update = new UIUpdate(Version);
            bool g = false;
            while (reader.Read())
            {
                if (g) break;
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        string type = reader.Name;
                        // The three attribute moves read names and values that none of the cases
                        // below use. The reader stays on the element when it has no more
                        // attributes.
                        reader.MoveToNextAttribute();
                        string name = reader.Name;
                        string value = reader.Value;
                        reader.MoveToNextAttribute();
                        string showDir = reader.Name;
                        string dir = reader.Value;
                        reader.MoveToNextAttribute();
                        string number = reader.Name;
                        string number2 = reader.Value;

                        switch (type)
                        {
                            case "name":
                                // An element with no text, such as <name/>, makes this Read move
                                // to the next node instead, and that node's value is stored.
                                reader.Read();
                                value = reader.Value;
                                Update.Name = value;
                                break;
                            case "description":
                                reader.Read();
                                value = reader.Value;
                                Update.Description = value;
                                break;
                            case "number":
                                reader.Read();
                                value = reader.Value;
                                Update.Number = value;
                                break;
                            case "filetag":
                                reader.Read();
                                value = reader.Value;
                                Update.Filetag = value;
                                break;
                            case "platform":
                                reader.Read();
                                value = reader.Value;
                                Update.Platform = value;
                                break;
                            case "URL":
                                reader.Read();
                                value = reader.Value;
                                Update.URL = value;
                                break;

                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "version":
                                {
                                    return Update;
                                }
                            case "update":
                                {
                                    return Update;
                                }
                        }
                        break;

                }


            }
            return Update;
        }

        /// <summary>
        /// Fills one UIVersion from its child elements in the same way as ParseUpdateInfoUpdate.
        /// Each nested update is handed to that parser, and the result is appended to
        /// Version.Updates. Control returns at a closing version tag.
        /// </summary>
        public static UIVersion ParseUpdateInfoVersion(XmlReader reader, UIProduct Product)
        {
            UIVersion Version = new UIVersion(Product);
            bool g = false;
            while (reader.Read())
            {
                if (g) break;
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        string type = reader.Name;
                        reader.MoveToNextAttribute();
                        string name = reader.Name;
                        string value = reader.Value;
                        reader.MoveToNextAttribute();
                        string showDir = reader.Name;
                        string dir = reader.Value;
                        reader.MoveToNextAttribute();
                        string number = reader.Name;
                        string number2 = reader.Value;

                        switch (type)
                        {
                            case "name":
                                reader.Read();
                                value = reader.Value;
                                Version.Name = value;
                                break;
                            case "description":
                                reader.Read();
                                value = reader.Value;
                                Version.Description = value;
                                break;
                            case "number":
                                reader.Read();
                                value = reader.Value;
                                Version.Number = value;
                                break;
                            case "filetag":
                                reader.Read();
                                value = reader.Value;
                                Version.Filetag = value;
                                break;
                            case "platform":
                                reader.Read();
                                value = reader.Value;
                                Version.Platform = value;
                                break;
                            case "URL":
                                reader.Read();
                                value = reader.Value;
                                Version.URL = value;
                                break;
                            case "update":
                                {
                                    // One Read steps past the node just after the opening update
                                    // tag, then the nested parser reads on. It consumes everything
                                    // up to the update's closing tag, so this loop continues after
                                    // it.
                                    reader.Read();
                                    UIUpdate Upd = ParseUpdateInfoUpdate(reader,Version);
                                    Version.Updates.Add(Upd);
                                }
                                break;

                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "version":
                                {
                                    return Version;
                                }
                            case "update":
                                {
                                    return Version;
                                }
                        }
                        break;

                }


            }
            return Version;
        }

        /// <summary>
        /// Expects packages holding name, description and version elements, where versions hold
        /// their own fields and update elements. Version and update fields are consumed by the
        /// nested parsers, so a name inside a version sets the version's name, not the product's.
        /// The reader is disposed by the using block.
        /// </summary>
        public static List<UIProduct> ParseUpdateXMLFile(string XMLFile)
        {
            List<UIProduct> L = new List<UIProduct>();

            XmlReaderSettings readerSettings = new XmlReaderSettings();

            using (XmlReader reader = XmlReader.Create(XMLFile, readerSettings))
            {
                // A product object exists even before the first package tag, so stray fields have
                // somewhere to go. It joins the list only at a closing package tag.
                UIProduct currentProduct = new UIProduct();
                bool g = false;
                while (reader.Read())
                {
                    if (g) break;
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            string type = reader.Name;
                            reader.MoveToNextAttribute();
                            string name = reader.Name;
                            string value = reader.Value;
                            reader.MoveToNextAttribute();
                            string showDir = reader.Name;
                            string dir = reader.Value;
                            reader.MoveToNextAttribute();
                            string number = reader.Name;
                            string number2 = reader.Value;

                            switch (type)
                            {
                                // Each opening package tag starts a fresh product. A self-closing
                                // <package/> has no EndElement in XmlReader and is never added.
                                case "package":
                                    currentProduct = new UIProduct();
                                    break;
                                case "name":
                                    reader.Read();
                                    value = reader.Value;
                                    currentProduct.Name = value;
                                    break;
                                case "description":
                                    reader.Read();
                                    value = reader.Value;
                                    currentProduct.Description = value;
                                    break;
                                case "version":
                                    {                                        
                                        reader.Read();                                        
                                        UIVersion Version = ParseUpdateInfoVersion(reader, currentProduct);
                                        currentProduct.Versions.Add(Version);
                                    }
                                    break;

                            }
                            break;
                        case XmlNodeType.EndElement:
                            switch (reader.Name)
                            {
                                case "package":                                    
                                    L.Add(currentProduct);
                                    break;
                            }
                            break;

                    }
                }

                reader.Close();
            }

            return L;
        }


        /// <summary>
        /// Loads a csv file into the datagridview
        /// </summary>
        /// <param name="dataGridView1"></param>
        /// <param name="FileName"></param>
        /// <param name="cDecSeparator"></param>
        /// <param name="cSeparator"></param>
        /// <returns>True if rows or columns were cut off</returns>
        /// <summary>Numbers written with a decimal comma (whatever the culture of the machine).</summary>
        private static readonly NumberFormatInfo CommaDecimal = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

        /// <summary>
        /// Clears the grid and fills it from a CSV file. The header row gives the columns, and at
        /// most ProgramProperties.DataLimitRows data rows and DataLimitColumns columns are loaded.
        /// StartColumn and EndColumn are 1-based, and -1 means no bound. DataColumNames and
        /// ColumnValues hold one entry per shown column. IsNumeric is indexed by absolute column
        /// and padded with false for skipped leading columns.
        /// </summary>
        public static bool LoadCSVDataFile(DataGridView dataGridView1, string FileName, char cDecSeparator, char cSeparator, int StartColumn, int EndColumn, out System.Collections.ArrayList DataColumNames, out List<HashSet<string>> ColumnValues, out List<bool> IsNumeric)
        {
            bool LimitReached = false;
            dataGridView1.Columns.Clear();
            dataGridView1.Rows.Clear();
            DataColumNames = new System.Collections.ArrayList(); // Column headers in data
            ColumnValues = new List<HashSet<string>>();
            IsNumeric = new List<bool>(); // Contain Information which column is integer data?
            bool HitLimit = false;
            string Text = ReadTextFile(FileName);
            // Splits lines with the quote-aware splitter, so a quoted field that contains a
            // newline stays in one record. Up to DataLimitRows+1 pieces come back: the header plus
            // DataLimitRows rows.
            List<string> lines = Helper.Split(Text, '\n',ProgramProperties.DataLimitRows, ref HitLimit);
            if (HitLimit) LimitReached = true;
            if (lines.Count == 0) return LimitReached;

            string FirstLine = lines[0];


            List<string> colomTitels = Helper.Split(FirstLine, cSeparator);
            string[] titels = colomTitels.ToArray();

            List<DataGridViewRow> dgvr = new List<DataGridViewRow>();


            
            int Subtract = 0;
            // Example: StartColumn 2 and EndColumn 4 give Subtract 1 and End 3. Indexes 1 and 2,
            // the 2nd and 3rd columns, are loaded.
            if (StartColumn != -1) Subtract = StartColumn - 1;
            int Subtract2 = -1;
            if (EndColumn != -1) Subtract2 = EndColumn - 1;
            // The padding lets the later IsNumeric.Count <= i test work on absolute column
            // indexes.
            for (int i = 0; i < Subtract; i++)
                IsNumeric.Add(false);

            int End = Subtract2;
            if (End == -1) End = titels.Length;
            // The cap is compared with the absolute end index, so with StartColumn above 1 fewer
            // than DataLimitColumns columns are shown.
            if (End > ProgramProperties.DataLimitColumns)
            {
                End = ProgramProperties.DataLimitColumns;
                LimitReached = true;
            }
            dataGridView1.AutoGenerateColumns = false;
            DataGridViewColumn[] cols = new DataGridViewColumn[End - Subtract];
            for (int i = Subtract; i < End; i++)
            {
                string s = titels[i];                                  
                // Header text loses its double quotes and surrounding spaces. The grid shows the
                // text as it is, while DataColumNames turns spaces into dots, so "Mean value"
                // becomes "Mean.value".
                string s1 = s.Replace('"', ' ');
                s1 = s1.Trim();
                DataGridViewColumn col1 = new DataGridViewTextBoxColumn();                
                col1.FillWeight = 1;
                col1.HeaderText = s1;
                col1.Name = s1;
                col1.SortMode = DataGridViewColumnSortMode.Programmatic;                
                cols[i - Subtract] = col1;

                DataColumNames.Add(s1.Replace(' ', '.'));
                ColumnValues.Add(new HashSet<string>());
            }

            dataGridView1.Columns.AddRange(cols);

            // Row 0 is the header. Blank or whitespace-only lines are skipped and do not produce
            // grid rows.
            for (int j = 1; j < lines.Count; j++)
            {
                string Trimmeds = lines[j].Trim(new char[]{' ','\n','\r'});
                if (string.IsNullOrWhiteSpace(Trimmeds))
                {
                    continue;
                }
                // One slot per shown column. Cells past the end of a short row stay null.
                object[] obj = new object[DataColumNames.Count];
                string[] an = new string[0];                
                List<string> split = Helper.Split(lines[j], cSeparator);
                an = split.ToArray();

                int End2 = Subtract2;

                // The row's own end is limited by its field count, by DataLimitColumns and by the
                // header-based End, so a row with extra fields cannot write past obj.
                if (End2 == -1 || End2 > an.Length) End2 = an.Length;
                if (End2 > ProgramProperties.DataLimitColumns)
                {
                    End2 = ProgramProperties.DataLimitColumns;        
                }
                if (End2 > End) End2 = End;
                
                for (int i = Subtract; i < End2; i++)
                {                    
                    string str = an[i];
                    str = str.Replace('"', ' ');
                    str = str.Trim();
                    obj[i-Subtract] = str;

                    #region computelevels
                    // The levels set stores the cleaned text, not the parsed number, so "3.0" and
                    // "3" count as two values.
                    HashSet<string> levels = ColumnValues[i-Subtract];
                    levels.Add(str);
                    #endregion

                    #region isnumeric
                    // has to be done differenty for first line because we do not know the IsNumeric Array information
                    if (IsNumeric.Count <= i)
                    {
                        // The first row that reaches column i decides its type. A non-empty raw
                        // value that parses makes the column numeric, and anything else makes it
                        // text. The raw field still holds its quotes, so a quoted number such as
                        // "3" makes the column text.
                        string X = an[i];
                        if (X != "")
                        {
                            try
                            {
                                double d = 0;
                                string st = cDecSeparator.ToString();
                                // With decimal ',' the CommaDecimal format is used, so "3,5" gives
                                // 3.5. Otherwise the invariant culture reads "3.5".
                                if (st == ",")
                                    d = double.Parse(X, CommaDecimal);
                                else
                                    d = double.Parse(an[i], System.Globalization.CultureInfo.InvariantCulture);
                                obj[i - Subtract] = d;
                                IsNumeric.Add(true);
                            }
                            catch (Exception)
                            {
                                IsNumeric.Add(false);
                            }
                        }
                        else
                        {
                            // find the first non-empty element which menas line 2
                            for (int n = 2; n < lines.Count; n++)
                            {
                                // Later lines are searched from index 2 with a plain string.Split
                                // that ignores quotes. If every later value is empty, X stays "",
                                // the parse fails and the column becomes text.
                                string[] an2 = new string[0];
                                an2 = lines[n].Split(cSeparator);
                                X = an2.Length > i ? an2[i] : "";
                                if (X != "")
                                {
                                    break;
                                }
                            }

                            try
                            {
                                double d = 0;
                                string st = cDecSeparator.ToString();
                                if (st == ",")
                                    d = double.Parse(X, CommaDecimal);
                                else
                                    d = double.Parse(X, System.Globalization.CultureInfo.InvariantCulture);
                                obj[i - Subtract] = d;
                                IsNumeric.Add(true);
                                // This row's own field is empty, so its cell ends as NaN whatever
                                // sample decided the column type.
                                obj[i - Subtract] = double.NaN;
                            }
                            catch (Exception)
                            {
                                IsNumeric.Add(false);
                                // A text column gets an empty string for this empty field.
                                obj[i - Subtract] = "";
                            }
                        }
                    }
                    else
                    {
                        // After classification only numeric columns are parsed. Text columns keep
                        // the cleaned string stored above. Any parse failure in a numeric column,
                        // including a blank field on the '.' path, stores NaN.
                        bool v = IsNumeric[i];
                        if (v)
                        {
                            try
                            {
                                double d = 0;
                                string st = cDecSeparator.ToString();
                                string s = an[i];
                                if (string.IsNullOrWhiteSpace(s)) 
                                    s = double.NaN.ToString();
                                if (st == ",")
                                    d = double.Parse(s, CommaDecimal);
                                else
                                    d = double.Parse(an[i], System.Globalization.CultureInfo.InvariantCulture);
                                obj[i - Subtract] = d;
                            }
                            catch (Exception)
                            {
                                obj[i - Subtract] = double.NaN;
                            }
                        }
                    }
                    #endregion
                }

                // Rows are built off-grid and added in one AddRange after the loop. CreateCells
                // pairs obj entries with the grid's columns by position.
                DataGridViewRow dr = new DataGridViewRow();
                dr.CreateCells(dataGridView1, obj);
                dgvr.Add(dr);
            }

            dataGridView1.Rows.AddRange(dgvr.ToArray());

            // True when rows were cut by DataLimitRows or when the column end had to be capped at
            // DataLimitColumns.
            return LimitReached;
        }
    }
}
