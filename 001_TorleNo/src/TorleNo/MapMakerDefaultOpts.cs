/*
 * Holds the map-maker settings as typed properties over the keyed option store inherited from
 * DefaultOptsObject, and supplies static factories that create a store for a given defaults file
 * and fill it. Every getter except EnvironmentalVariables writes its default when its key is
 * missing and rewrites that default when the stored value cannot be cast, so reading a setting can
 * change the store. SetMapMakerDefaults is the shared filling step: it forces several
 * MapProperties display flags, runs the base global defaults, then adds only the keys still
 * absent. MRFinderDefaultOpts and MRMappingDefaultOpts reuse it with their own defaults file and
 * each adjust one transparency value.
 */
using System.Collections.Generic;

using System.Drawing;

namespace TorleNo
{
    public class MapMakerDefaultOpts : DefaultOptsObject
    {
        /// <summary>
        /// Protected so the two subclasses below can pass their own defaults file name to the base
        /// store.
        /// </summary>
        protected MapMakerDefaultOpts(string appName) : base(appName) { }

        /// <summary>
        /// Only constructs the object over the map-maker defaults file. Unlike NewMapMakerDefaults
        /// it applies no defaults, so missing keys are filled lazily by the getters.
        /// </summary>
        public static MapMakerDefaultOpts LoadDefaults()
        {

            MapMakerDefaultOpts retVal = new MapMakerDefaultOpts(GlobalVarClass.MapMakerDefaultsFile);
            return retVal;
        }


                public bool FillAreaWhenSelecting
                {
                    get
                    {
                        try
                        {
                            // A missing key is stored with the default first so the cast below
                            // succeeds. If the stored value is not a bool, the cast throws and the
                            // catch overwrites it with true.
                            if (!this.AppDefaultOptions.ContainsKey("FillAreaWhenSelecting")) { this.SetValueApp("FillAreaWhenSelecting", true); }
                            return (bool)this.AppDefaultOptions["FillAreaWhenSelecting"];
                        }
                        catch
                        {
                            this.SetValueApp("FillAreaWhenSelecting", true);
                            return true;

                        }
                    }
                    set
                    {
                        this.SetValueApp("FillAreaWhenSelecting", value);
                    }
                }



                public bool ScrollBarVisibles
                {
                    get
                    {
                        try
                        {
                            // This getter falls back to false, while SetMapMakerDefaults stores
                            // true when the key is absent, so the value a new store ends up with
                            // depends on which runs first.
                            if (!this.AppDefaultOptions.ContainsKey("ScrollBarVisibles")) { this.SetValueApp("ScrollBarVisibles", false); }
                            return (bool)this.AppDefaultOptions["ScrollBarVisibles"];
                        }
                        catch
                        {
                            this.SetValueApp("ScrollBarVisibles", false);
                            return false;

                        }
                    }
                    set
                    {
                        this.SetValueApp("ScrollBarVisibles", value);
                    }
                }



                public bool RescalePoints
                {
                    get
                    {
                        try
                        {
                            if (!this.AppDefaultOptions.ContainsKey("RescalePoints")) { this.SetValueApp("RescalePoints", true); }
                            return (bool)this.AppDefaultOptions["RescalePoints"];
                        }
                        catch
                        {
                            this.SetValueApp("RescalePoints", true);
                            return true;

                        }
                    }
                    set
                    {
                        this.SetValueApp("RescalePoints", value);
                    }
                }




                public bool ShowCoordsAtMousePosition
                {
                    get
                    {
                        try
                        {
                            if (!this.AppDefaultOptions.ContainsKey("ShowCoordsAtMousePosition")) { this.SetValueApp("ShowCoordsAtMousePosition", true); }
                            return (bool)this.AppDefaultOptions["ShowCoordsAtMousePosition"];
                        }
                        catch
                        {
                            this.SetValueApp("ShowCoordsAtMousePosition", true);
                            return true;

                        }
                    }
                    set
                    {
                        this.SetValueApp("ShowCoordsAtMousePosition", value);
                    }
                }




                public bool ShowVisualTemplatesAtMousePosition
                {
                    get
                    {
                        try
                        {
                            if (!this.AppDefaultOptions.ContainsKey("ShowVisualTemplatesAtMousePosition")) { this.SetValueApp("ShowVisualTemplatesAtMousePosition", true); }
                            return (bool)this.AppDefaultOptions["ShowVisualTemplatesAtMousePosition"];
                        }
                        catch
                        {
                            this.SetValueApp("ShowVisualTemplatesAtMousePosition", true);
                            return true;

                        }
                    }
                    set
                    {
                        this.SetValueApp("ShowVisualTemplatesAtMousePosition", value);
                    }
                }



                public bool WarningScreenSizeMessageShown
                {
                    get
                    {
                        try
                        {
                            // Starts as false on a new store and stays so until a caller sets it.
                            if (!this.AppDefaultOptions.ContainsKey("WarningScreenSizeMessageShown")) { this.SetValueApp("WarningScreenSizeMessageShown", false); }
                            return (bool)this.AppDefaultOptions["WarningScreenSizeMessageShown"];
                        }
                        catch
                        {
                            this.SetValueApp("WarningScreenSizeMessageShown", false);
                            return false;

                        }
                    }
                    set
                    {
                        this.SetValueApp("WarningScreenSizeMessageShown", value);
                    }
                }




                public Color ColorZonasRodeadas
                {
                    get
                    {
                        try
                        {
                            if (!this.AppDefaultOptions.ContainsKey("ColorZonasRodeadas")) { this.SetValueApp("ColorZonasRodeadas", Color.IndianRed); }
                            // The stored value must be a System.Drawing.Color; any other type
                            // falls to the catch, which resets it to IndianRed.
                            return (Color)this.AppDefaultOptions["ColorZonasRodeadas"];
                        }
                        catch
                        {



                            this.SetValueApp("ColorZonasRodeadas", Color.IndianRed);
                            return Color.IndianRed;

                        }
                    }
                    set
                    {
                        this.SetValueApp("ColorZonasRodeadas", value);
                    }
                }


                public Color VisualSelectionColor
                {
                    get
                    {
                        try
                        {
                            if (!this.AppDefaultOptions.ContainsKey("VisualSelectionColor")) { this.SetValueApp("VisualSelectionColor", Color.Yellow); }
                            return (Color)this.AppDefaultOptions["VisualSelectionColor"];
                        }
                        catch
                        {



                            this.SetValueApp("VisualSelectionColor", Color.Yellow);
                            return Color.Yellow;

                        }
                    }
                    set
                    {
                        this.SetValueApp("VisualSelectionColor", value);
                    }
                }


                
                public int TransparencySelection
                {
                    get
                    {
                        try
                        {
                            // Transparency values are stored as plain ints with no range check.
                            // The default is 60 here and in SetMapMakerDefaults, while
                            // MRFinderDefaultOpts uses 40 for a new store.
                            if (!this.AppDefaultOptions.ContainsKey("TransparencySelection")) { this.SetValueApp("TransparencySelection", 60); }
                            return (int)this.AppDefaultOptions["TransparencySelection"];
                        }
                        catch
                        {
                            this.SetValueApp("TransparencySelection", 60);
                            return 60;

                        }
                    }
                    set
                    {
                        this.SetValueApp("TransparencySelection", value);
                    }
                }

                public int TransparencyVisualSelection
                {
                    get
                    {
                        try
                        {
                            if (!this.AppDefaultOptions.ContainsKey("TransparencyVisualSelection")) { this.SetValueApp("TransparencyVisualSelection", 60); }
                            return (int)this.AppDefaultOptions["TransparencyVisualSelection"];
                        }
                        catch
                        {
                            this.SetValueApp("TransparencyVisualSelection", 60);
                            return 60;

                        }
                    }
                    set
                    {
                        this.SetValueApp("TransparencyVisualSelection", value);
                    }
                }

                public List<string> EnvironmentalVariables
                {
                    get
                    {
                        try
                        {
                            // Null is the default, so a missing key stores null and the cast
                            // returns null. A value of another type returns null from the catch
                            // without being overwritten, unlike the other getters.
                            if (!this.AppDefaultOptions.ContainsKey("EnvironmentalVariables")) { this.SetValueApp("EnvironmentalVariables", null); }
                            return (List<string>)this.AppDefaultOptions["EnvironmentalVariables"];
                        }
                        catch
                        {
                            return null;

                        }
                    }
                    set
                    {
                        this.SetValueApp("EnvironmentalVariables", value);
                    }
                }






                /// <summary>
                /// Constructs over the map-maker defaults file and runs SetMapMakerDefaults, so all
                /// keys and map display flags are in place before the object is returned.
                /// </summary>
                public static MapMakerDefaultOpts NewMapMakerDefaults()
                {
                    MapMakerDefaultOpts MMKDefaultOptions = new MapMakerDefaultOpts(GlobalVarClass.MapMakerDefaultsFile);
                    SetMapMakerDefaults(MMKDefaultOptions);
                    return MMKDefaultOptions;

                }

                /// <summary>
                /// SetMapMakerDefaults works on whatever MapProperties the new object already has,
                /// or on a fresh one. The given worldMapProperties replaces it afterwards and is
                /// not itself passed through those defaults.
                /// </summary>
                public static MapMakerDefaultOpts NewMapMakerDefaults(MapProperties worldMapProperties)
                {
                    MapMakerDefaultOpts MMKDefaultOptions = new MapMakerDefaultOpts(GlobalVarClass.MapMakerDefaultsFile);
                    SetMapMakerDefaults(MMKDefaultOptions);
                    MMKDefaultOptions.MapProperties = worldMapProperties;
                    return MMKDefaultOptions;

                }

                /// <summary>
                /// The order matters: map properties are obtained first, display flags are forced,
                /// global defaults are applied, each app key is then set only if still absent, and
                /// colors are made distinct last.
                /// </summary>
                public static void SetMapMakerDefaults(MapMakerDefaultOpts MMKDefaultOptions)
                {

                    MapProperties mapProperties;

                    // If reading MapProperties throws, a new MapProperties is created and
                    // attached, so the rest of the method always has an object to change.
                    try
                    {
                        mapProperties = MMKDefaultOptions.MapProperties;
                    }
                    catch
                    {

                        mapProperties = new MapProperties();
                        MMKDefaultOptions.MapProperties = mapProperties;


                    }
                    // These flags are overwritten on every call, unlike the app keys below, which
                    // keep their stored values.
                    mapProperties.UseOpenGLToPaintPresence = false;
                    mapProperties.ShowPolygonTypeArray[PolygonType.Arrow] = true;
                    mapProperties.ShowPolygonTypeArray[PolygonType.Text] = true;
                    mapProperties.ShowPolygonTypeArray[PolygonType.Point] = true;
                    mapProperties.ShowValidSamples = true;
                    mapProperties.ShowInvalidSamples = false;
                    // Only an unset size of 0 is replaced by 100; any other stored value is kept.
                    if (mapProperties.SampleSize == 0) mapProperties.SampleSize = 100;



                    var hcf = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;







                    MMKDefaultOptions.SetGlobalDefaults();
                    // Each app key is written only when ContainsKeyApp reports it missing, so
                    // stored values survive repeated calls. ShowVisualTemplatesAtMousePosition is
                    // not in this list; its getter stores true the first time it is read.
                    if (!MMKDefaultOptions.ContainsKeyApp("FillAreaWhenSelecting")) MMKDefaultOptions.FillAreaWhenSelecting = true;
                    if (!MMKDefaultOptions.ContainsKeyApp("ScrollBarVisibles")) MMKDefaultOptions.ScrollBarVisibles = true;
                    if (!MMKDefaultOptions.ContainsKeyApp("RescalePoints")) MMKDefaultOptions.RescalePoints = true;
                    if (!MMKDefaultOptions.ContainsKeyApp("ShowCoordsAtMousePosition")) MMKDefaultOptions.ShowCoordsAtMousePosition = true;
                    if (!MMKDefaultOptions.ContainsKeyApp("WarningScreenSizeMessageShown")) MMKDefaultOptions.WarningScreenSizeMessageShown = false;
                    if (!MMKDefaultOptions.ContainsKeyApp("ColorZonasRodeadas")) MMKDefaultOptions.ColorZonasRodeadas = Color.IndianRed;
                    if (!MMKDefaultOptions.ContainsKeyApp("TransparencySelection")) MMKDefaultOptions.TransparencySelection = 60;
                    if (!MMKDefaultOptions.ContainsKeyApp("TransparencyVisualSelection")) MMKDefaultOptions.TransparencyVisualSelection = 60;
                    if (!MMKDefaultOptions.ContainsKeyApp("EnvironmentalVariables")) MMKDefaultOptions.EnvironmentalVariables = null;
                    if (!MMKDefaultOptions.ContainsKeyApp("VisualSelectionColor")) MMKDefaultOptions.VisualSelectionColor = Color.Yellow;

                    // GetHue returns 0 for pure reds and for every color with equal R, G and B,
                    // such as black, white, grays or Color.Empty. Any of these in the
                    // zone-selection slot is therefore replaced by yellow; for example,
                    // Color.Black becomes Yellow.
                    if (mapProperties.ColorArrayPolygonType[PolygonType.SpecificZoneSelection].GetHue() == 0)
                    {
                        mapProperties.ColorArrayPolygonType[PolygonType.SpecificZoneSelection] = Color.Yellow;

                    }

                    // The two unknown polygon types are hidden on every call, and Point visibility
                    // is set again after the color step.
                    mapProperties.ShowPolygonTypeArray[PolygonType.unknown] = false;
                    mapProperties.ShowPolygonTypeArray[PolygonType.unknownLines] = false;
                    mapProperties.ShowPolygonTypeArray[PolygonType.Point] = true;

                    // Runs last so it sees the color just assigned to the zone-selection slot.
                    mapProperties.AssureDifferentColors();
                }


            }



            /// <summary>
            /// The same settings stored under the MR finder defaults file. The private constructor
            /// means instances come only from the static methods.
            /// </summary>
            public class MRFinderDefaultOpts : MapMakerDefaultOpts
{

    private MRFinderDefaultOpts() : base(GlobalVarClass.MRFinderDefaultsFile) { }


    /// <summary>
    /// Constructs without applying any defaults, in the same way as
    /// MapMakerDefaultOpts.LoadDefaults.
    /// </summary>
    public static MRFinderDefaultOpts LoadDefaults()
    {

        MRFinderDefaultOpts retVal = new MRFinderDefaultOpts();
        return retVal;
    }

    public static void SetMRFinderDefaultOpts(MRFinderDefaultOpts DefaultOptions)
    {

        // This is checked before SetMapMakerDefaults because that call stores 60 when the key is
        // missing, so reading it afterwards would always find the key. A new store therefore ends
        // with 40, while an existing stored value is left alone.
        bool hasTransparencySelection = DefaultOptions.ContainsKeyApp("TransparencySelection");
        MapMakerDefaultOpts.SetMapMakerDefaults(DefaultOptions);

        if (!hasTransparencySelection) DefaultOptions.TransparencySelection  = 40;


    }

    /// <summary>
    /// Builds a finder store and runs the finder defaults, which include the shared map-maker
    /// defaults.
    /// </summary>
    public static MRFinderDefaultOpts GetMRFinderDefaultOpts()
    {
        MRFinderDefaultOpts MRFDefaultOptions = new MRFinderDefaultOpts();
        SetMRFinderDefaultOpts(MRFDefaultOptions);
        return MRFDefaultOptions;

    }
}




/// <summary>
/// Mapping variant with its own defaults file and one extra setting, TransparencyPresence.
/// </summary>
public class MRMappingDefaultOpts : MapMakerDefaultOpts
{

    private MRMappingDefaultOpts() : base(GlobalVarClass.MRMapperDefaultsFile) { }

    public static MRMappingDefaultOpts LoadDefaults()
    {

        MRMappingDefaultOpts retVal = new MRMappingDefaultOpts();
        return retVal;
    }

    public static MRMappingDefaultOpts GetMRMAppingDefaultOpts()
    {
        MRMappingDefaultOpts MRPDefaultOptions = new MRMappingDefaultOpts();
        SetMRMapperDefaults(MRPDefaultOptions);
        return MRPDefaultOptions;

    }

    public static void SetMRMapperDefaults(MRMappingDefaultOpts DefaultOptions)
    {

        MapMakerDefaultOpts.SetMapMakerDefaults(DefaultOptions);

        // Added only when absent, after the shared defaults, so a stored presence transparency is
        // kept.
        if (!DefaultOptions.ContainsKeyApp("TransparencyPresence")) DefaultOptions.TransparencyPresence = 60;


    }




    /// <summary>
    /// Same read pattern as the inherited getters: a missing key or a non-int value both end up
    /// stored as 60.
    /// </summary>
    public int TransparencyPresence
    {
        get
        {
            try
            {
                if (!this.AppDefaultOptions.ContainsKey("TransparencyPresence")) { this.SetValueApp("TransparencyPresence", 60); }
                return (int)this.AppDefaultOptions["TransparencyPresence"];
            }
            catch
            {
                this.SetValueApp("TransparencyPresence", 60);
                return 60;

            }
        }
        set
        {
            this.SetValueApp("TransparencyPresence", value);
        }
    }


}



}
