/*
 * Models an R package folder through its help files. The constructor takes the folder path, names
 * the package after the path's last segment and requires a man subfolder to exist. Load then
 * parses the .Rd files in man, plus man/Windows when present, with RFunctionMan.ReadFromTextFile.
 * Function pages go into Functions and all other doc types into Data. Load returns the paths that
 * failed, one per line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RWizard
{
    [Serializable]
    public class RPackage
    {

        public List<RFunctionMan> Functions = new List<RFunctionMan>();
        public List<RFunctionMan> Data = new List<RFunctionMan>();

        public string Folder = "";
        public string Name = "";

        public RPackage() { }
        public RPackage(string Folder)
        {
            this.Folder = Folder;

            string[] splt = Folder.Split(new char[] { '/', '\\' });
            // Splits on either slash style, so "lib/stats" or "lib\stats" both give the name
            // "stats".
            Name = splt[splt.Length - 1];

            if (!Directory.Exists(Folder + "/man"))
                throw new Exception("Error in RPackage. Man folder not found.");
        }

        public string Load()
        {
            string error = "";

            string[] files = Directory.GetFiles(Folder + "/man", "*.Rd");
            if (Directory.Exists(Folder + "/man/Windows"))
            {
                string[] files2 = Directory.GetFiles(Folder + "/man/Windows", "*.Rd");
                // Joins the two arrays so the man/Windows files are parsed after the top-level
                // ones.
                string[] files3 = new string[files.Length + files2.Length];
                for (int i = 0; i < files.Length; i++) files3[i] = files[i];
                for (int i = 0; i < files2.Length; i++) files3[files.Length + i] = files2[i];
                files = files3;
            }

            foreach (string s in files)
            {
                // Paths containing "base-defunct" are skipped and not reported as errors.
                if (s.Contains("base-defunct"))
                    continue;
                try
                {
                    RFunctionMan man = RFunctionMan.ReadFromTextFile(s, this);
                    if (man.Doctype == RfuncDocType.function)
                    {
                        // A function page with no parsed variants is recorded as an error and not
                        // added.
                        if (man.FunctionVariants.Count == 0)
                        {
                            error += s + Environment.NewLine;
                            continue;
                        }
                        else
                            this.Functions.Add(man);
                    }
                    else
                        this.Data.Add(man);
                }
                catch (Exception)
                {
                    // Any parse exception only appends the path, and loading goes on with the next
                    // file.
                    error += s + Environment.NewLine;
                }
            }

            return error;
        }

        override public string ToString()
        {
            return Name;
        }


    }
}
