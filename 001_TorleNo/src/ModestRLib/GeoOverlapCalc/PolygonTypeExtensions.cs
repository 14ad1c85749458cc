/*
 * Lets PolygonType values call the PolygonTypeUtils checks and conversions as instance methods.
 * Each method passes its value straight through and returns the utility's result unchanged.
 */
using TorleNo;

namespace ExtensionMethods
{
    /// <summary>
    /// Extensiones sobre PolygonType que delegan en los métodos estáticos de TorleNo.PolygonTypeUtils.
    /// </summary>
    public static class PolygonTypeExtensions
    {
        public static bool IsSelectionPolyType(this PolygonType p)
        {
            return PolygonTypeUtils.IsSelectionPolyType(p);
        }

        public static PolygonType GetSelectionTypeForHabitatType(this PolygonType p)
        {
            return PolygonTypeUtils.GetSelectionTypeForHabitatType(p);
        }

        public static PolygonType GetHabitatTypeForSelectionType(this PolygonType p)
        {
            return PolygonTypeUtils.GetHabitatTypeForSelectionType(p);
        }

        public static string ToHumanReadableString(this PolygonType p)
        {
            return PolygonTypeUtils.ToHumanReadableString(p);
        }
    }
}
