/*
 * Lookup tables for PolygonType. Each static method is a switch or a fixed set that maps a type to
 * one of these: a display level, a storage name, an integer code, a label, a fill operation, its
 * paired selection or habitat type, or the same-named member of the ModestRCustomControls enum. No
 * method keeps state, and each set-returning method builds a fresh set on every call. Several
 * tables form inverse pairs (storage name, integer code, operation, selection/habitat, library
 * enum), so a change to one side has to be mirrored in its partner. Among the switches, only
 * PolyVisibleAtLevel and IsFreshWaterHabitat fall back to a value; every other switch throws a
 * plain Exception for an unlisted member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestRCustomControls;

namespace TorleNo
{
    /// <summary>
    /// Every member is static and none reads or writes a field, so calls need no setup and their
    /// order does not matter.
    /// </summary>
    public class PolygonTypeUtils
    {
        /// <summary>
        /// Returns 2 exactly for the eleven freshwater habitat types and their eleven selection
        /// types, the same kinds IsFreshWaterHabitat and IsFreshWaterHabitatSelection accept. It
        /// returns 0 for anything else: Sea, Land, their selections, CoastBorder, islands, the
        /// unknown types and Arrow or Text. Unlike most methods here it never throws. Example:
        /// Wetlands gives 2, SeaSelection gives 0.
        /// </summary>
        public static int PolyVisibleAtLevel(PolygonType f)
        {
            switch (f)
            {
                // The selection cases come first and the habitat cases after them, and the two
                // groups list the same eleven freshwater kinds, so a new kind needs a case in each
                // group.
                case PolygonType.LakeSelection:
                    return 2;
                case PolygonType.SmallRiverSelection:
                    return 2;
                case PolygonType.LargeRiverSelection:
                    return 2;
                case PolygonType.Channels_LinesSelection:
                    return 2;
                case PolygonType.Channels_PolygonsSelection:
                    return 2;
                case PolygonType.Ditches_LinesSelection:
                    return 2;
                case PolygonType.Ditches_PolygonsSelection:
                    return 2;
                case PolygonType.Drains_LinesSelection:
                    return 2;
                case PolygonType.Drains_PolygonsSelection:
                    return 2;
                case PolygonType.ReservoirsSelection:
                    return 2;
                case PolygonType.WetlandsSelection:
                    return 2;
                case PolygonType.Lake:
                    return 2;
                case PolygonType.RiverLine:
                    return 2;
                case PolygonType.RiverPolygons:
                    return 2;
                case PolygonType.Channels_Lines:
                    return 2;
                case PolygonType.Channels_Polygons:
                    return 2;
                case PolygonType.Ditches_Lines:
                    return 2;
                case PolygonType.Ditches_Polygons:
                    return 2;
                case PolygonType.Drains_Lines:
                    return 2;
                case PolygonType.Drains_Polygons:
                    return 2;
                case PolygonType.Reservoirs:
                    return 2;
                case PolygonType.Wetlands:
                    return 2;
                // Catches every unlisted member, so a freshwater type added to the enum shows at
                // level 0 until a case is added above.
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Parses a storage name into one of 17 habitat, border or unknown types, and is the exact
        /// inverse of PolygonTypeToString. A C# string switch compares ordinally, so matching is
        /// exact and case-sensitive, and "land" or " Land" fall to the default. Selection types and
        /// Arrow, Text, Point, SpecificZoneSelection and EditObject have no storage name and can
        /// never be produced here.
        /// </summary>
        public static PolygonType StringToPolygonType(string Str)
        {
            switch (Str)
            {
                case "Border":
                    return PolygonType.CoastBorder;
                case "Land":
                    return PolygonType.Land;
                case "Sea":
                    return PolygonType.Sea;
                // Several storage names differ from the member names: "Islands" gives
                // RiverLakeIsland and "LenticHabitats" gives Lake.
                case "Islands":
                    return PolygonType.RiverLakeIsland;
                // The Small/Big prefixes choose line or polygon geometry. SmallRivers is
                // RiverLine, which PolygonTypeIsLineType reports as a line, and BigRivers is
                // RiverPolygons, which it reports as an area. The same holds for channels, ditches
                // and drains below.
                case "SmallRivers":
                    return PolygonType.RiverLine;
                case "BigRivers":
                    return PolygonType.RiverPolygons;
                case "LenticHabitats":
                    return PolygonType.Lake;
                case "Reservoirs":
                    return PolygonType.Reservoirs;
                case "SmallChannels":
                    return PolygonType.Channels_Lines;
                case "BigChannels":
                    return PolygonType.Channels_Polygons;
                case "SmallDitches":
                    return PolygonType.Ditches_Lines;
                case "BigDitches":
                    return PolygonType.Ditches_Polygons;
                // These storage names start with a capital, while ToHumanReadableString gives
                // "unknown" and "unknownLines" in lower case. The two string tables are therefore
                // not interchangeable.
                case "Unknown":
                    return PolygonType.unknown;
                case "UnknownLines":
                    return PolygonType.unknownLines;
                case "Wetlands":
                    return PolygonType.Wetlands;
                case "SmallDrains":
                    return PolygonType.Drains_Lines;
                case "BigDrains":
                    return PolygonType.Drains_Polygons;
                default:
                    // A null Str also reaches this line. String concatenation treats null as
                    // empty, so the message still builds and the exception is thrown as usual.
                    throw new Exception(Str + " not found in StringToPolygonType");
            }
        }
        /// <summary>
        /// Inverse of StringToPolygonType over the same 17 types: every name returned here parses
        /// back to the same member. For example, Lake gives "LenticHabitats", which
        /// StringToPolygonType turns back into Lake. Adding a type to one table without the other
        /// breaks that round trip.
        /// </summary>
        public static string PolygonTypeToString(PolygonType PT)
        {
            switch (PT)
            {
                case PolygonType.CoastBorder:
                    return "Border";
                case PolygonType.Land:
                    return "Land";
                case PolygonType.Sea:
                    return "Sea";
                case PolygonType.RiverLakeIsland:
                    return "Islands";
                case PolygonType.RiverLine:
                    return "SmallRivers";
                case PolygonType.RiverPolygons:
                    return "BigRivers";
                case PolygonType.Lake:
                    return "LenticHabitats";
                case PolygonType.Reservoirs:
                    return "Reservoirs";
                case PolygonType.Channels_Lines:
                    return "SmallChannels";
                case PolygonType.Channels_Polygons:
                    return "BigChannels";
                case PolygonType.Ditches_Lines:
                    return "SmallDitches";
                case PolygonType.Ditches_Polygons:
                    return "BigDitches";
                case PolygonType.unknown:
                    return "Unknown";
                case PolygonType.unknownLines:
                    return "UnknownLines";
                case PolygonType.Wetlands:
                    return "Wetlands";
                case PolygonType.Drains_Lines:
                    return "SmallDrains";
                case PolygonType.Drains_Polygons:
                    return "BigDrains";
                // Selection types, Arrow, Text, Point, SpecificZoneSelection and EditObject land
                // here and throw.
                default:
                    throw new Exception(PT.ToString() + " not found in PolygonTypeToString");
            }
        }
        /// <summary>
        /// Maps each of the 13 fill operations to the selection type it works on.
        /// GetOperationForPolygonSelection reverses it exactly, and the 13 results are the same set
        /// GetSelectionPolyTypes returns. Example: FillDitches_Polygons gives
        /// Ditches_PolygonsSelection, which maps back to FillDitches_Polygons.
        /// </summary>
        public static PolygonType GetPolygonSelectionForOperation(OperationType f)
        {
            switch (f)
            {
                case OperationType.FillLake:
                    return PolygonType.LakeSelection;
                case OperationType.FillLand:
                    return PolygonType.LandSelection;
                case OperationType.FillSea:
                    return PolygonType.SeaSelection;
                case OperationType.FillSmallRiver:
                    return PolygonType.SmallRiverSelection;
                case OperationType.FillLargeRiver:
                    return PolygonType.LargeRiverSelection;
                case OperationType.FillReservoirs:
                    return PolygonType.ReservoirsSelection;
                case OperationType.FillChannels_Lines:
                    return PolygonType.Channels_LinesSelection;
                case OperationType.FillChannels_Polygons:
                    return PolygonType.Channels_PolygonsSelection;
                case OperationType.FillDitches_Lines:
                    return PolygonType.Ditches_LinesSelection;
                case OperationType.FillDitches_Polygons:
                    return PolygonType.Ditches_PolygonsSelection;
                case OperationType.FillWetlands:
                    return PolygonType.WetlandsSelection;
                case OperationType.FillDrains_Lines:
                    return PolygonType.Drains_LinesSelection;
                case OperationType.FillDrains_Polygons:
                    return PolygonType.Drains_PolygonsSelection;
                // Any other operation throws, so a new fill operation needs a case here and its
                // mirror in GetOperationForPolygonSelection.
                default:
                    throw new Exception("OperationType not recognized in GetPolygonSelectionForOperation");
            }
        }

        /// <summary>
        /// Reverse of GetPolygonSelectionForOperation. Only the 13 selection types are accepted. A
        /// habitat type such as Lake, or SpecificZoneSelection, reaches the default and throws, so
        /// a habitat has to go through GetSelectionTypeForHabitatType first.
        /// </summary>
        public static OperationType GetOperationForPolygonSelection(PolygonType f)
        {
            switch (f)
            {
                case PolygonType.LakeSelection:
                    return OperationType.FillLake;
                case PolygonType.LandSelection:
                    return OperationType.FillLand;
                case PolygonType.SeaSelection:
                    return OperationType.FillSea;
                case PolygonType.SmallRiverSelection:
                    return OperationType.FillSmallRiver;
                case PolygonType.LargeRiverSelection:
                    return OperationType.FillLargeRiver;
                case PolygonType.ReservoirsSelection:
                    return OperationType.FillReservoirs;
                case PolygonType.Channels_LinesSelection:
                    return OperationType.FillChannels_Lines;
                case PolygonType.Channels_PolygonsSelection:
                    return OperationType.FillChannels_Polygons;
                case PolygonType.Ditches_LinesSelection:
                    return OperationType.FillDitches_Lines;
                case PolygonType.Ditches_PolygonsSelection:
                    return OperationType.FillDitches_Polygons;
                case PolygonType.WetlandsSelection:
                    return OperationType.FillWetlands;
                case PolygonType.Drains_LinesSelection:
                    return OperationType.FillDrains_Lines;
                case PolygonType.Drains_PolygonsSelection:
                    return OperationType.FillDrains_Polygons;
                default:
                    throw new Exception("PolygonType not recognized in GetOperationForPolygonSelection");
            }
        }

        /// <summary>
        /// Gives each of 35 members a fixed integer from 0 to 34 with no gaps, and
        /// ByteToPolygonType holds the same table in reverse. Every value fits in a byte, although
        /// the return type is int. The number comes from this table, not from the enum, so
        /// renumbering a case changes that type's code everywhere it is produced. It also breaks
        /// decoding of any code made before the change.
        /// </summary>
        public static int PolygonTypeToByte(PolygonType value)
        {
            switch (value)
            {
                // Codes 0 to 6 are the base habitat, border and island types, and 7 to 11 the
                // selection types for sea, land, small river, large river and lake. From 12 to 27,
                // each habitat type is followed directly by its selection type, e.g.
                // Channels_Lines 12 and Channels_LinesSelection 13.
                case PolygonType.Sea:
                    return 0;
                case PolygonType.Land:
                    return 1;
                case PolygonType.CoastBorder:
                    return 2;
                case PolygonType.RiverPolygons:
                    return 3;
                case PolygonType.RiverLine:
                    return 4;
                case PolygonType.Lake:
                    return 5;
                case PolygonType.RiverLakeIsland:
                    return 6;
                case PolygonType.SeaSelection:
                    return 7;
                case PolygonType.LandSelection:
                    return 8;
                case PolygonType.SmallRiverSelection:
                    return 9;
                case PolygonType.LargeRiverSelection:
                    return 10;
                case PolygonType.LakeSelection:
                    return 11;
                case PolygonType.Channels_Lines:
                    return 12;
                case PolygonType.Channels_LinesSelection:
                    return 13;
                case PolygonType.Channels_Polygons:
                    return 14;
                case PolygonType.Channels_PolygonsSelection:
                    return 15;
                case PolygonType.Ditches_Lines:
                    return 16;
                case PolygonType.Ditches_LinesSelection:
                    return 17;
                case PolygonType.Ditches_Polygons:
                    return 18;
                case PolygonType.Ditches_PolygonsSelection:
                    return 19;
                case PolygonType.Drains_Lines:
                    return 20;
                case PolygonType.Drains_LinesSelection:
                    return 21;
                case PolygonType.Drains_Polygons:
                    return 22;
                case PolygonType.Drains_PolygonsSelection:
                    return 23;
                case PolygonType.Reservoirs:
                    return 24;
                case PolygonType.ReservoirsSelection:
                    return 25;
                case PolygonType.Wetlands:
                    return 26;
                case PolygonType.WetlandsSelection:
                    return 27;
                // Codes 28 to 34 hold the two unknown types followed by Arrow, Text, Point,
                // SpecificZoneSelection and EditObject.
                case PolygonType.unknown:
                    return 28;
                case PolygonType.unknownLines:
                    return 29;
                case PolygonType.Arrow:
                    return 30;
                case PolygonType.Text:
                    return 31;
                case PolygonType.Point:
                    return 32;
                case PolygonType.SpecificZoneSelection:
                    return 33;
                case PolygonType.EditObject:
                    return 34;
                // An unlisted member throws instead of getting a spare number. A new member needs
                // a code here and the same code in ByteToPolygonType.
                default:
                    throw new Exception("PolygonType not recognized in PolygonTypeToByte");
            }
        }
        /// <summary>
        /// Gives the label shown for each of the same 35 members PolygonTypeToByte covers. All
        /// labels are distinct, which lets FromHumanReadableString map a label back to one member.
        /// Most read as plain words, e.g. Lake is "Lentic waters" and RiverLakeIsland is
        /// "Freshwater islands". SpecificZoneSelection, EditObject, unknown and unknownLines return
        /// their identifiers as written.
        /// </summary>
        public static string ToHumanReadableString(PolygonType value)
        {
            switch (value)
            {
                case PolygonType.Sea:
                    return "Sea";
                case PolygonType.Land:
                    return "Land";
                case PolygonType.CoastBorder:
                    return "Coast line";
                case PolygonType.RiverPolygons:
                    return "Large rivers";
                case PolygonType.RiverLine:
                    return "Small rivers";
                case PolygonType.Lake:
                    return "Lentic waters";
                case PolygonType.RiverLakeIsland:
                    return "Freshwater islands";
                case PolygonType.SeaSelection:
                    return "Sea selection";
                case PolygonType.LandSelection:
                    return "Land selection";
                case PolygonType.SmallRiverSelection:
                    return "Small rivers selection";
                case PolygonType.LargeRiverSelection:
                    return "Large rivers selection";
                case PolygonType.LakeSelection:
                    return "Lentic waters selection";
                case PolygonType.Arrow:
                    return "Arrow";
                case PolygonType.Text:
                    return "Text";
                case PolygonType.Point:
                    return "Point";
                case PolygonType.Channels_Lines:
                    return "Small channels";
                case PolygonType.Channels_LinesSelection:
                    return "Small channels selection";
                case PolygonType.Channels_Polygons:
                    return "Large channels";
                case PolygonType.Channels_PolygonsSelection:
                    return "Large channels selection";
                case PolygonType.Ditches_Lines:
                    return "Small ditches";
                case PolygonType.Ditches_LinesSelection:
                    return "Small ditches selection";
                case PolygonType.Ditches_Polygons:
                    return "Large ditches";
                case PolygonType.Ditches_PolygonsSelection:
                    return "Large ditches selection";
                case PolygonType.Drains_Lines:
                    return "Small drains";
                case PolygonType.Drains_LinesSelection:
                    return "Small drains selection";
                case PolygonType.Drains_Polygons:
                    return "Large drains";
                case PolygonType.Drains_PolygonsSelection:
                    return "Large drains selection";
                case PolygonType.Reservoirs:
                    return "Reservoirs";
                case PolygonType.ReservoirsSelection:
                    return "Reservoirs selection";
                case PolygonType.Wetlands:
                    return "Wetlands";
                case PolygonType.WetlandsSelection:
                    return "Wetlands selection";
                case PolygonType.SpecificZoneSelection:
                    return "SpecificZoneSelection";
                case PolygonType.EditObject:
                    return "EditObject";
                case PolygonType.unknown:
                    return "unknown";
                case PolygonType.unknownLines:
                    return "unknownLines";
                // Throws for any member not listed above.
                default:
                    throw new Exception("PolygonType not recognized in ToHumanReadableString");
            }
        }

        /// <summary>
        /// Reverses ToHumanReadableString by trying each enum member in turn rather than keeping a
        /// second table, so a label added there parses here with no further change. Enum.GetValues
        /// yields members in order of their underlying value, and the first member whose label
        /// equals s is returned. The labels are distinct, so at most one can match. The comparison
        /// is exact and case-sensitive: "sea" fails while "Sea" returns Sea. Each visited member is
        /// passed to ToHumanReadableString, so every enum member needs a label there or this loop
        /// throws that method's exception.
        /// </summary>
        public static PolygonType FromHumanReadableString(string s)
        {
            foreach (PolygonType polyType in Enum.GetValues(typeof(PolygonType)))
            {
                if (ToHumanReadableString(polyType) == s)
                {
                    return polyType;
                }
            }
            // Reached when no label matches, including when s is null.
            throw new Exception("PolygonType not recognized in FromHumanReadableString");
        }
        /// <summary>
        /// Inverse of PolygonTypeToByte over 0 to 34: for every member listed there,
        /// ByteToPolygonType(PolygonTypeToByte(t)) returns t. For example, 26 gives Wetlands and
        /// Wetlands gives 26.
        /// </summary>
        public static PolygonType ByteToPolygonType(int value)
        {
            switch (value)
            {
                case 0:
                    return PolygonType.Sea;
                case 1:
                    return PolygonType.Land;
                case 2:
                    return PolygonType.CoastBorder;
                case 3:
                    return PolygonType.RiverPolygons;
                case 4:
                    return PolygonType.RiverLine;
                case 5:
                    return PolygonType.Lake;
                case 6:
                    return PolygonType.RiverLakeIsland;
                case 7:
                    return PolygonType.SeaSelection;
                case 8:
                    return PolygonType.LandSelection;
                case 9:
                    return PolygonType.SmallRiverSelection;
                case 10:
                    return PolygonType.LargeRiverSelection;
                case 11:
                    return PolygonType.LakeSelection;
                case 12:
                    return PolygonType.Channels_Lines;
                case 13:
                    return PolygonType.Channels_LinesSelection;
                case 14:
                    return PolygonType.Channels_Polygons;
                case 15:
                    return PolygonType.Channels_PolygonsSelection;
                case 16:
                    return PolygonType.Ditches_Lines;
                case 17:
                    return PolygonType.Ditches_LinesSelection;
                case 18:
                    return PolygonType.Ditches_Polygons;
                case 19:
                    return PolygonType.Ditches_PolygonsSelection;
                case 20:
                    return PolygonType.Drains_Lines;
                case 21:
                    return PolygonType.Drains_LinesSelection;
                case 22:
                    return PolygonType.Drains_Polygons;
                case 23:
                    return PolygonType.Drains_PolygonsSelection;
                case 24:
                    return PolygonType.Reservoirs;
                case 25:
                    return PolygonType.ReservoirsSelection;
                case 26:
                    return PolygonType.Wetlands;
                case 27:
                    return PolygonType.WetlandsSelection;
                case 28:
                    return PolygonType.unknown;
                case 29:
                    return PolygonType.unknownLines;
                case 30:
                    return PolygonType.Arrow;
                case 31:
                    return PolygonType.Text;
                case 32:
                    return PolygonType.Point;
                case 33:
                    return PolygonType.SpecificZoneSelection;
                case 34:
                    return PolygonType.EditObject;
                // Negative values and anything above 34 throw rather than being clamped or mapped
                // to an unknown type.
                default:
                    throw new Exception("PolygonType not recognized in ByteToPolygonType");
            }
        }

        /// <summary>
        /// Builds a new set of the 13 selection types on every call. These are exactly the inputs
        /// GetOperationForPolygonSelection and GetHabitatTypeForSelectionType accept.
        /// SpecificZoneSelection is not in it. A caller may change the returned set without
        /// affecting later calls.
        /// </summary>
        public static HashSet<PolygonType> GetSelectionPolyTypes()
        {
            HashSet<PolygonType> availablePolygonTypes = new HashSet<PolygonType>();
            availablePolygonTypes.Add(PolygonType.SeaSelection);
            availablePolygonTypes.Add(PolygonType.LandSelection);
            availablePolygonTypes.Add(PolygonType.LargeRiverSelection);
            availablePolygonTypes.Add(PolygonType.SmallRiverSelection);
            availablePolygonTypes.Add(PolygonType.LakeSelection);
            availablePolygonTypes.Add(PolygonType.Channels_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Channels_PolygonsSelection);
            availablePolygonTypes.Add(PolygonType.Ditches_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Ditches_PolygonsSelection);
            availablePolygonTypes.Add(PolygonType.Drains_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Drains_PolygonsSelection);
            availablePolygonTypes.Add(PolygonType.ReservoirsSelection);
            availablePolygonTypes.Add(PolygonType.WetlandsSelection);
            return availablePolygonTypes;
        }

        /// <summary>
        /// True exactly for the 13 types in GetSelectionPolyTypes, so SpecificZoneSelection gives
        /// false. A true result means GetHabitatTypeForSelectionType and
        /// GetOperationForPolygonSelection will not throw for that value. The set is rebuilt on
        /// each call, so a caller testing many values can fetch it once and use Contains.
        /// </summary>
        public static bool IsSelectionPolyType(PolygonType p)
        {
            return GetSelectionPolyTypes().Contains(p);
        }
        /// <summary>
        /// Maps a selection type to its habitat type, e.g. LargeRiverSelection gives RiverPolygons
        /// and SmallRiverSelection gives RiverLine. Its 13 inputs match GetSelectionPolyTypes and
        /// its 13 outputs match GetHabitatPolyTypes. GetSelectionTypeForHabitatType is its exact
        /// reverse.
        /// </summary>
        public static PolygonType GetHabitatTypeForSelectionType(PolygonType selectType)
        {
            switch (selectType)
            {
                case PolygonType.SeaSelection:
                    return PolygonType.Sea;
                case PolygonType.LandSelection:
                    return PolygonType.Land;
                case PolygonType.LargeRiverSelection:
                    return PolygonType.RiverPolygons;
                case PolygonType.SmallRiverSelection:
                    return PolygonType.RiverLine;
                case PolygonType.LakeSelection:
                    return PolygonType.Lake;
                case PolygonType.Channels_LinesSelection:
                    return PolygonType.Channels_Lines;
                case PolygonType.Channels_PolygonsSelection:
                    return PolygonType.Channels_Polygons;
                case PolygonType.Ditches_LinesSelection:
                    return PolygonType.Ditches_Lines;
                case PolygonType.Ditches_PolygonsSelection:
                    return PolygonType.Ditches_Polygons;
                case PolygonType.Drains_LinesSelection:
                    return PolygonType.Drains_Lines;
                case PolygonType.Drains_PolygonsSelection:
                    return PolygonType.Drains_Polygons;
                case PolygonType.ReservoirsSelection:
                    return PolygonType.Reservoirs;
                case PolygonType.WetlandsSelection:
                    return PolygonType.Wetlands;
                // A habitat passed in place of its selection, e.g. Lake, throws here. So do
                // IsFreshWaterHabitatSelection and GetHabitatNameForSelectionType, which both call
                // this method.
                default:
                    throw new Exception("PolygonType not recognized as selection type in GetHabitatTypeForSelectionType");
            }
        }
        /// <summary>
        /// True for 11 habitat types: every entry of GetHabitatPolyTypes except Sea and Land.
        /// Anything else returns false without throwing, selection types included, so LakeSelection
        /// gives false here and needs IsFreshWaterHabitatSelection instead.
        /// </summary>
        public static bool IsFreshWaterHabitat(PolygonType PT)
        {
            switch (PT)
            {
                case PolygonType.RiverPolygons:
                    return true;
                case PolygonType.RiverLine:
                    return true;
                case PolygonType.Lake:
                    return true;
                case PolygonType.Reservoirs:
                    return true;
                case PolygonType.Channels_Lines:
                    return true;
                case PolygonType.Channels_Polygons:
                    return true;
                case PolygonType.Ditches_Lines:
                    return true;
                case PolygonType.Ditches_Polygons:
                    return true;
                case PolygonType.Wetlands:
                    return true;
                case PolygonType.Drains_Lines:
                    return true;
                case PolygonType.Drains_Polygons:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Converts the selection to its habitat first and then tests that habitat: LakeSelection
        /// becomes Lake and gives true, while SeaSelection becomes Sea and gives false. It throws
        /// for any non-selection input, Lake included, because the conversion throws before the
        /// test runs. Its true cases are exactly GetFreshWaterSelectionPolyTypes.
        /// </summary>
        public static bool IsFreshWaterHabitatSelection(PolygonType PT)
        {
            return IsFreshWaterHabitat(GetHabitatTypeForSelectionType(PT));
        }
        /// <summary>
        /// Label of the habitat behind a selection, e.g. Ditches_LinesSelection gives
        /// Ditches_Lines, which is labelled "Small ditches". It throws for non-selection types, as
        /// GetHabitatTypeForSelectionType does.
        /// </summary>
        public static string GetHabitatNameForSelectionType(PolygonType selectType)
        {
            return ToHumanReadableString( GetHabitatTypeForSelectionType(selectType));
        }
        /// <summary>
        /// Reverse of GetHabitatTypeForSelectionType. The argument must be one of the 13 habitat
        /// types in GetHabitatPolyTypes, and the result is its selection type, e.g. Reservoirs
        /// gives ReservoirsSelection.
        /// </summary>
        public static PolygonType GetSelectionTypeForHabitatType(PolygonType selectType)
        {
            switch (selectType)
            {
                case PolygonType.Sea:
                    return PolygonType.SeaSelection;
                case PolygonType.Land:
                    return PolygonType.LandSelection;
                case PolygonType.RiverPolygons:
                    return PolygonType.LargeRiverSelection;
                case PolygonType.RiverLine:
                    return PolygonType.SmallRiverSelection;
                case PolygonType.Lake:
                    return PolygonType.LakeSelection;
                case PolygonType.Channels_Lines:
                    return PolygonType.Channels_LinesSelection;
                case PolygonType.Channels_Polygons:
                    return PolygonType.Channels_PolygonsSelection;
                case PolygonType.Ditches_Lines:
                    return PolygonType.Ditches_LinesSelection;
                case PolygonType.Ditches_Polygons:
                    return PolygonType.Ditches_PolygonsSelection;
                case PolygonType.Drains_Lines:
                    return PolygonType.Drains_LinesSelection;
                case PolygonType.Drains_Polygons:
                    return PolygonType.Drains_PolygonsSelection;
                case PolygonType.Reservoirs:
                    return PolygonType.ReservoirsSelection;
                case PolygonType.Wetlands:
                    return PolygonType.WetlandsSelection;
                // CoastBorder, RiverLakeIsland, the unknown types, the annotation types and every
                // selection type throw here.
                default:
                    throw new Exception("PolygonType not recognized as selection type in GetHabitatTypeForSelectionType");
            }
        }
        /// <summary>
        /// New set of the 11 freshwater selection types. This is GetSelectionPolyTypes without
        /// SeaSelection and LandSelection, and so the selection types for which
        /// IsFreshWaterHabitatSelection returns true.
        /// </summary>
        public static HashSet<PolygonType> GetFreshWaterSelectionPolyTypes()
        {
            HashSet<PolygonType> availablePolygonTypes = new HashSet<PolygonType>();
            availablePolygonTypes.Add(PolygonType.LargeRiverSelection);
            availablePolygonTypes.Add(PolygonType.SmallRiverSelection);
            availablePolygonTypes.Add(PolygonType.LakeSelection);
            availablePolygonTypes.Add(PolygonType.Channels_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Channels_PolygonsSelection);
            availablePolygonTypes.Add(PolygonType.Ditches_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Ditches_PolygonsSelection);
            availablePolygonTypes.Add(PolygonType.Drains_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Drains_PolygonsSelection);
            availablePolygonTypes.Add(PolygonType.ReservoirsSelection);
            availablePolygonTypes.Add(PolygonType.WetlandsSelection);
            return availablePolygonTypes;
        }
        /// <summary>
        /// New set of the four selection types that PolygonTypeIsLineType reports as lines. It is a
        /// subset of GetFreshWaterSelectionPolyTypes, and mapping each member through
        /// GetHabitatTypeForSelectionType gives GetSmallFreshWaterPolyTypes.
        /// </summary>
        public static HashSet<PolygonType> GetSmallFreshWaterSelectionPolyTypes()
        {
            HashSet<PolygonType> availablePolygonTypes = new HashSet<PolygonType>();
            availablePolygonTypes.Add(PolygonType.SmallRiverSelection);
            availablePolygonTypes.Add(PolygonType.Channels_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Ditches_LinesSelection);
            availablePolygonTypes.Add(PolygonType.Drains_LinesSelection);
            return availablePolygonTypes;
        }
        /// <summary>
        /// New set of the four line habitat types, the habitat counterparts of
        /// GetSmallFreshWaterSelectionPolyTypes. PolygonTypeIsLineType returns true for each, and
        /// IsFreshWaterHabitat returns true for each.
        /// </summary>
        public static HashSet<PolygonType> GetSmallFreshWaterPolyTypes()
        {
            HashSet<PolygonType> availablePolygonTypes = new HashSet<PolygonType>();
            availablePolygonTypes.Add(PolygonType.RiverLine); 
            availablePolygonTypes.Add(PolygonType.Channels_Lines); 
            availablePolygonTypes.Add(PolygonType.Ditches_Lines); 
            availablePolygonTypes.Add(PolygonType.Drains_Lines); 
            return availablePolygonTypes;
        }
        /// <summary>
        /// New set of the 13 habitat types: the outputs of GetHabitatTypeForSelectionType and the
        /// accepted inputs of GetSelectionTypeForHabitatType. CoastBorder and RiverLakeIsland are
        /// not in it, although StringToPolygonType can produce them.
        /// </summary>
        public static HashSet<PolygonType> GetHabitatPolyTypes()
        {
            HashSet<PolygonType> availablePolygonTypes = new HashSet<PolygonType>();
            availablePolygonTypes.Add(PolygonType.Sea);
            availablePolygonTypes.Add(PolygonType.Land);
            availablePolygonTypes.Add(PolygonType.RiverPolygons);
            availablePolygonTypes.Add(PolygonType.RiverLine);
            availablePolygonTypes.Add(PolygonType.Lake);
            availablePolygonTypes.Add(PolygonType.Channels_Lines);
            availablePolygonTypes.Add(PolygonType.Channels_Polygons);
            availablePolygonTypes.Add(PolygonType.Ditches_Lines);
            availablePolygonTypes.Add(PolygonType.Ditches_Polygons);
            availablePolygonTypes.Add(PolygonType.Drains_Lines);
            availablePolygonTypes.Add(PolygonType.Drains_Polygons);
            availablePolygonTypes.Add(PolygonType.Reservoirs);
            availablePolygonTypes.Add(PolygonType.Wetlands);
            return availablePolygonTypes;
        }
        /// <summary>
        /// Classes each of the 26 habitat and selection types as a line (true) or an area (false).
        /// True comes back for exactly eight: RiverLine, Channels_Lines, Ditches_Lines,
        /// Drains_Lines and their four selection types, which is the union of the two small
        /// freshwater sets. A selection and its habitat always get the same answer, e.g.
        /// Drains_Polygons and Drains_PolygonsSelection are both false.
        /// </summary>
        public static bool PolygonTypeIsLineType(PolygonType f)
        {
            switch (f)
            {
                case PolygonType.Sea:
                    return false;
                case PolygonType.Land:
                    return false;
                case PolygonType.RiverPolygons:
                    return false;
                case PolygonType.Lake:
                    return false;
                case PolygonType.SeaSelection:
                    return false;
                case PolygonType.LandSelection:
                    return false;
                case PolygonType.LargeRiverSelection:
                    return false;
                case PolygonType.LakeSelection:
                    return false;
                
                case PolygonType.RiverLine:
                    return true;
                case PolygonType.SmallRiverSelection:
                    return true;

                case PolygonType.Reservoirs:
                    return false;
                case PolygonType.Channels_Polygons:
                    return false;
                case PolygonType.Ditches_Polygons:
                    return false;
                case PolygonType.Wetlands:
                    return false;
                case PolygonType.Drains_Polygons:
                    return false;
                case PolygonType.Channels_Lines:
                    return true;
                case PolygonType.Ditches_Lines:
                    return true;
                case PolygonType.Drains_Lines:
                    return true;
                case PolygonType.ReservoirsSelection:
                    return false;
                case PolygonType.Channels_LinesSelection:
                    return true;
                case PolygonType.Channels_PolygonsSelection:
                    return false;
                case PolygonType.Ditches_LinesSelection:
                    return true;
                case PolygonType.Ditches_PolygonsSelection:
                    return false;
                case PolygonType.WetlandsSelection:
                    return false;
                case PolygonType.Drains_LinesSelection:
                    return true;
                case PolygonType.Drains_PolygonsSelection:
                    return false;

                // Types outside those 26 throw, unknownLines and CoastBorder included. When the
                // type may be anything else, check it against GetHabitatPolyTypes or with
                // IsSelectionPolyType first.
                default:
                    throw new Exception("PolygonType not recognized as selection type in PolygonTypeIsLineType");
            }
        }
        /// <summary>
        /// Converts a whole set element by element through the single-value overload below, which
        /// the compiler picks because each element is a ModestRCustomControls.PolygonType. The
        /// result is a new set, and because the mapping is one to one its size equals the input's.
        /// One unmapped element makes the whole call throw with no set returned, and a null set
        /// makes Select throw ArgumentNullException.
        /// </summary>
        public static HashSet<PolygonType> FromMRCCPolygonType(HashSet<ModestRCustomControls.PolygonType> pt)
        {
            return new HashSet<PolygonType>(pt.Select(op => FromMRCCPolygonType(op)));
        }

        /// <summary>
        /// Maps each of the 35 library members to the PolygonType member of the same name, and
        /// ToMRCCPolygonType is the exact reverse. The mapping goes by name, not by numeric value,
        /// so it holds even if the two enums number their members differently.
        /// </summary>
        public static PolygonType FromMRCCPolygonType(ModestRCustomControls.PolygonType pt)
        {
            switch (pt)
            {
                case ModestRCustomControls.PolygonType.Arrow:
                    return PolygonType.Arrow;
                case ModestRCustomControls.PolygonType.Channels_Lines:
                    return PolygonType.Channels_Lines;
                case ModestRCustomControls.PolygonType.Channels_LinesSelection:
                    return PolygonType.Channels_LinesSelection;
                case ModestRCustomControls.PolygonType.Channels_Polygons:
                    return PolygonType.Channels_Polygons;
                case ModestRCustomControls.PolygonType.Channels_PolygonsSelection:
                    return PolygonType.Channels_PolygonsSelection;
                case ModestRCustomControls.PolygonType.CoastBorder:
                    return PolygonType.CoastBorder;
                case ModestRCustomControls.PolygonType.Ditches_Lines:
                    return PolygonType.Ditches_Lines;
                case ModestRCustomControls.PolygonType.Ditches_LinesSelection:
                    return PolygonType.Ditches_LinesSelection;
                case ModestRCustomControls.PolygonType.Ditches_Polygons:
                    return PolygonType.Ditches_Polygons;
                case ModestRCustomControls.PolygonType.Ditches_PolygonsSelection:
                    return PolygonType.Ditches_PolygonsSelection;
                case ModestRCustomControls.PolygonType.Drains_Lines:
                    return PolygonType.Drains_Lines;
                case ModestRCustomControls.PolygonType.Drains_LinesSelection:
                    return PolygonType.Drains_LinesSelection;
                case ModestRCustomControls.PolygonType.Drains_Polygons:
                    return PolygonType.Drains_Polygons;
                case ModestRCustomControls.PolygonType.Drains_PolygonsSelection:
                    return PolygonType.Drains_PolygonsSelection;
                case ModestRCustomControls.PolygonType.EditObject:
                    return PolygonType.EditObject;
                case ModestRCustomControls.PolygonType.Lake:
                    return PolygonType.Lake;
                case ModestRCustomControls.PolygonType.LakeSelection:
                    return PolygonType.LakeSelection;
                case ModestRCustomControls.PolygonType.Land:
                    return PolygonType.Land;
                case ModestRCustomControls.PolygonType.LandSelection:
                    return PolygonType.LandSelection;
                case ModestRCustomControls.PolygonType.LargeRiverSelection:
                    return PolygonType.LargeRiverSelection;
                case ModestRCustomControls.PolygonType.Point:
                    return PolygonType.Point;
                case ModestRCustomControls.PolygonType.Reservoirs:
                    return PolygonType.Reservoirs;
                case ModestRCustomControls.PolygonType.ReservoirsSelection:
                    return PolygonType.ReservoirsSelection;
                case ModestRCustomControls.PolygonType.RiverLakeIsland:
                    return PolygonType.RiverLakeIsland;
                case ModestRCustomControls.PolygonType.RiverLine:
                    return PolygonType.RiverLine;
                case ModestRCustomControls.PolygonType.RiverPolygons:
                    return PolygonType.RiverPolygons;
                case ModestRCustomControls.PolygonType.Sea:
                    return PolygonType.Sea;
                case ModestRCustomControls.PolygonType.SeaSelection:
                    return PolygonType.SeaSelection;
                case ModestRCustomControls.PolygonType.SmallRiverSelection:
                    return PolygonType.SmallRiverSelection;
                case ModestRCustomControls.PolygonType.SpecificZoneSelection:
                    return PolygonType.SpecificZoneSelection;
                case ModestRCustomControls.PolygonType.Text:
                    return PolygonType.Text;
                case ModestRCustomControls.PolygonType.unknown:
                    return PolygonType.unknown;
                case ModestRCustomControls.PolygonType.unknownLines:
                    return PolygonType.unknownLines;
                case ModestRCustomControls.PolygonType.Wetlands:
                    return PolygonType.Wetlands;
                case ModestRCustomControls.PolygonType.WetlandsSelection:
                    return PolygonType.WetlandsSelection;
                // Any library member not listed throws. A member added to the library enum needs a
                // case here and its mirror in ToMRCCPolygonType.
                default:
                    throw new Exception("PolygonType not recognized as selection type in FromMRCCPolygonType");
            }
        }

        /// <summary>
        /// Reverse of FromMRCCPolygonType over the same 35 names:
        /// FromMRCCPolygonType(ToMRCCPolygonType(t)) returns t for each of them.
        /// </summary>
        public static ModestRCustomControls.PolygonType ToMRCCPolygonType(PolygonType pt)
        {
            switch(pt)
            {
                case PolygonType.Arrow:
                    return ModestRCustomControls.PolygonType.Arrow;
                case PolygonType.Channels_Lines:
                    return ModestRCustomControls.PolygonType.Channels_Lines;
                case PolygonType.Channels_LinesSelection:
                    return ModestRCustomControls.PolygonType.Channels_LinesSelection;
                case PolygonType.Channels_Polygons:
                    return ModestRCustomControls.PolygonType.Channels_Polygons;
                case PolygonType.Channels_PolygonsSelection:
                    return ModestRCustomControls.PolygonType.Channels_PolygonsSelection;
                case PolygonType.CoastBorder:
                    return ModestRCustomControls.PolygonType.CoastBorder;
                case PolygonType.Ditches_Lines:
                    return ModestRCustomControls.PolygonType.Ditches_Lines;
                case PolygonType.Ditches_LinesSelection:
                    return ModestRCustomControls.PolygonType.Ditches_LinesSelection;
                case PolygonType.Ditches_Polygons:
                    return ModestRCustomControls.PolygonType.Ditches_Polygons;
                case PolygonType.Ditches_PolygonsSelection:
                    return ModestRCustomControls.PolygonType.Ditches_PolygonsSelection;
                case PolygonType.Drains_Lines:
                    return ModestRCustomControls.PolygonType.Drains_Lines;
                case PolygonType.Drains_LinesSelection:
                    return ModestRCustomControls.PolygonType.Drains_LinesSelection;
                case PolygonType.Drains_Polygons:
                    return ModestRCustomControls.PolygonType.Drains_Polygons;
                case PolygonType.Drains_PolygonsSelection:
                    return ModestRCustomControls.PolygonType.Drains_PolygonsSelection;
                case PolygonType.EditObject:
                    return ModestRCustomControls.PolygonType.EditObject;
                case PolygonType.Lake:
                    return ModestRCustomControls.PolygonType.Lake;
                case PolygonType.LakeSelection:
                    return ModestRCustomControls.PolygonType.LakeSelection;
                case PolygonType.Land:
                    return ModestRCustomControls.PolygonType.Land;
                case PolygonType.LandSelection:
                    return ModestRCustomControls.PolygonType.LandSelection;
                case PolygonType.LargeRiverSelection:
                    return ModestRCustomControls.PolygonType.LargeRiverSelection;
                case PolygonType.Point:
                    return ModestRCustomControls.PolygonType.Point;
                case PolygonType.Reservoirs:
                    return ModestRCustomControls.PolygonType.Reservoirs;
                case PolygonType.ReservoirsSelection:
                    return ModestRCustomControls.PolygonType.ReservoirsSelection;
                case PolygonType.RiverLakeIsland:
                    return ModestRCustomControls.PolygonType.RiverLakeIsland;
                case PolygonType.RiverLine:
                    return ModestRCustomControls.PolygonType.RiverLine;
                case PolygonType.RiverPolygons:
                    return ModestRCustomControls.PolygonType.RiverPolygons;
                case PolygonType.Sea:
                    return ModestRCustomControls.PolygonType.Sea;
                case PolygonType.SeaSelection:
                    return ModestRCustomControls.PolygonType.SeaSelection;
                case PolygonType.SmallRiverSelection:
                    return ModestRCustomControls.PolygonType.SmallRiverSelection;
                case PolygonType.SpecificZoneSelection:
                    return ModestRCustomControls.PolygonType.SpecificZoneSelection;
                case PolygonType.Text:
                    return ModestRCustomControls.PolygonType.Text;
                case PolygonType.unknown:
                    return ModestRCustomControls.PolygonType.unknown;
                case PolygonType.unknownLines:
                    return ModestRCustomControls.PolygonType.unknownLines;
                case PolygonType.Wetlands:
                    return ModestRCustomControls.PolygonType.Wetlands;
                case PolygonType.WetlandsSelection:
                    return ModestRCustomControls.PolygonType.WetlandsSelection;
                // Throws for any member without a same-named counterpart listed above.
                default:
                    throw new Exception("PolygonType not recognized as selection type in ToMRCCPolygonType");
            }
        }

        /// <summary>
        /// Set form of ToMRCCPolygonType, following the same rules as the FromMRCCPolygonType set
        /// overload: it returns a new set of the same size, and one unmapped element makes the
        /// whole call throw.
        /// </summary>
        public static HashSet<ModestRCustomControls.PolygonType> ToMRCCPolygonType(HashSet<PolygonType> pt)
        {
            return new HashSet<ModestRCustomControls.PolygonType>(pt.Select(op => ToMRCCPolygonType(op)));
        }
    }
}
