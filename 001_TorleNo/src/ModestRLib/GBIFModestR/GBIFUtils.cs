/*
 * Helpers for GBIF ranks and names: conversions between the rank enum and its text, and ValidName,
 * which checks a name against a rank and trims it in place to that rank's word count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleNo;

namespace ModestRLib.GBIFModestR
{    
    public class GBIFUtils
    {
        public enum GBIFRank {species, subspecies, unknown  };

        public static string RankToString(GBIFRank rank)
        {
            switch (rank)
            {
                case GBIFRank.species: return "species";
                case GBIFRank.subspecies: return "subspecies";
                case GBIFRank.unknown: return "unknown";
                // Reached only for an integer cast to GBIFRank outside the three defined values.
                default: throw new Exception("Error RankToString: not recognized");
            }
        }

        public static GBIFRank StringToRank(string rank)
        {
            // Case and surrounding spaces are ignored; any other text gives unknown, and a null
            // rank throws.
            switch (rank.ToLower().Trim())
            {
                case "species": return GBIFRank.species;
                case "subspecies": return GBIFRank.subspecies;
                default: return GBIFRank.unknown;
            }
        }

        /// <summary>
        /// For example, "Apis mellifera ligustica" with species is cut to "Apis mellifera" and true
        /// is returned. With subspecies and only two words it returns false, but still strips a
        /// trailing * and applies SetFirstUpper. Any "?" returns false and leaves the name
        /// untouched, and an unknown rank only strips the *.
        /// </summary>
        public static bool ValidName(ref string FullName,GBIFRank rank)
        {
            string[] NameParts = FullName.Split(new char[] { ' ' },StringSplitOptions.RemoveEmptyEntries);
            bool ok = true;
            if (FullName.Contains("?"))
                return false;
            if (rank == GBIFRank.species)
            {
                if (NameParts.Count() < 2)
                    ok = false;
                else
                {
                    FullName = NameParts[0] + " " + NameParts[1];
                }
            }
            else if (rank == GBIFRank.subspecies)
            {
                if (NameParts.Count() < 3)
                    ok = false;
                else
                {
                    FullName = NameParts[0] + " " + NameParts[1]+ " " + NameParts[2];
                }
            }            

            if (FullName.EndsWith("*"))
                FullName = FullName.Remove(FullName.Length - 1);

            FullName = Taxonomia.SetFirstUpper(FullName);
            return ok;
        }
              
    }  
}
