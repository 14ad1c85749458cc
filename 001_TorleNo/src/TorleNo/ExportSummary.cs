/*
 * Turns a list of rastered maps into delimited text lines, one for each non-null map, with an
 * optional header line first. Habitat columns are gathered once from all maps, so every row has
 * the same columns in the same order. A map that lacks one of those habitats gets 0 in that
 * column. A null list gives an empty result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorleNo
{
    /// <summary>
    /// Summary table (CSV lines) of rastered maps: name, total area, area of each habitat and
    /// bounding coordinates.
    /// </summary>
    public class ExportSummary
    {
        public static List<string> ExportMapsToSumaryCSV(List<RasteredMapData> maps, string fieldSeparator, string decimalSeparator, bool addHeaders, bool includeHabitats)
        {
            // Only the decimal separator is changed; the other number format settings keep the
            // defaults of a new NumberFormatInfo.
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = decimalSeparator;
            List<string> lines = new List<string>();
            if (maps == null)
                return lines;
            // Habitat columns are sorted by the enum's integer value, so header and data columns
            // line up whatever order each map's dictionary holds.
            List<PolygonType> habitats = includeHabitats
                ? maps.Where(m => m != null && m.AreasPorHabitat != null).SelectMany(m => m.AreasPorHabitat.Keys).Distinct().OrderBy(h => (int)h).ToList()
                : new List<PolygonType>();
            if (addHeaders)
            {
                List<string> h = new List<string>() { "Name", "Area (km2)" };
                h.AddRange(habitats.Select(p => PolygonTypeUtils.ToHumanReadableString(p) + " (km2)"));
                h.AddRange(new string[] { "Min latitude", "Max latitude", "Min longitude", "Max longitude" });
                lines.Add(string.Join(fieldSeparator, h));
            }
            foreach (RasteredMapData m in maps.Where(m => m != null))
            {
                List<string> f = new List<string>() { m.Name, m.AreaTotalOcupada.ToString(nfi) };
                foreach (PolygonType p in habitats)
                {
                    double a = 0;
                    // TryGetValue sets a to 0 when the habitat is missing, so the column still
                    // gets a value.
                    if (m.AreasPorHabitat != null) m.AreasPorHabitat.TryGetValue(p, out a);
                    f.Add(a.ToString(nfi));
                }
                f.Add(m.LatitudMinima.ToString(nfi));
                f.Add(m.LatitudMaxima.ToString(nfi));
                f.Add(m.LongitudMinima.ToString(nfi));
                f.Add(m.LongitudMaxima.ToString(nfi));
                lines.Add(string.Join(fieldSeparator, f));
            }
            return lines;
        }
    }
}
