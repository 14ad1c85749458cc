/*
 * Holds the settings for a niche or data-cleaning run: a list of per-variable accepted ranges plus
 * a grid of checked cells, display labels for each validation mode, and a record that bundles the
 * run mode, contribution and VIF results, hulling options and a map-modified flag. The range list
 * resets its per-variable value lists and ranges together with the cell grid, and can be copied
 * along with its cleaning settings. The record listens to its hulling options, so any change they
 * report marks the map as modified.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using ModestRLib.Contributions2D;
using ModestRLib.VIF;
using ModestRLib.Geometry;

namespace TorleNo
{
    public class EnvironmentalVarRangeList : List<EnvironmentalVarRange>
    {        

        public void ClearTmpListOfValues()
        {
            // Assigns new list instances rather than emptying the existing ones, so any other
            // holder of the old lists keeps its contents.
            this.ForEach(op => op.ListOfValuesByCell = new List<double>());
            this.ForEach(op => op.ListOfFullValues = new List<double>());            
        }     

        public void ResetRanges()
        {
            // The checked-cell grid is replaced at the same time as every range is reset, so no
            // cell stays marked from an earlier pass.
            MinuteCellsChecked = new World1x1MinBitMatrix();
            this.ForEach(op => op.ResetRangeValues());            
        }

        public static EnvironmentalVarRangeList CopyFrom(EnvironmentalVarRangeList orig)
        {
            // Settings are shallow-copied, and the original grid is combined into the new empty
            // grid via DoOrWith. The range entries are added as they stand, not rebuilt.
            var res = new EnvironmentalVarRangeList();
            res.CleanSettings = orig.CleanSettings.ShallowCopy();
            res.MinuteCellsChecked = res.MinuteCellsChecked.DoOrWith(orig.MinuteCellsChecked);
            res.AddRange(orig);
            return res;
        }

        public EnvironmentVarsCheckingOptions CleanSettings = new EnvironmentVarsCheckingOptions();        
        public World1x1MinBitMatrix MinuteCellsChecked = new World1x1MinBitMatrix();

        /// <summary>
        /// Returns true as soon as any variable's original min or max falls outside its effective
        /// accepted range. For example, an original max of 40 with an accepted max of 35 returns
        /// true. An empty list returns false.
        /// </summary>
        public bool HasOutlierValues()
        {
            foreach (var o in this)
            {
                double max;
                double min;

                o.GetEffectiveAcceptedRange(out min, out max);
                if ((o.OriginalMaxValue > max) || (o.OriginalMinValue < min))
                    return true;
            }
            return false;
        }
    }  
    
    public class VarValModeObj
    {
        private EnvironmentalVarRange.ValidationMode mode;

        public VarValModeObj(EnvironmentalVarRange.ValidationMode m)
        {
            mode = m;
        }

        public EnvironmentalVarRange.ValidationMode Mode
        {
            get { return mode; }
        }

        public override string ToString()
        {
            return ToString(mode);
        }

        /// <summary>
        /// Modes not matched below give an empty string.
        /// </summary>
        public static string ToString(EnvironmentalVarRange.ValidationMode m)
        {
            switch (m)
            {
                case EnvironmentalVarRange.ValidationMode.Custom:
                    return "Custom";
                case EnvironmentalVarRange.ValidationMode.QuartileOutliers:
                    return "Quartile outliers";                    
                case EnvironmentalVarRange.ValidationMode.Tolerance:
                    return "% Tolerance";
                case EnvironmentalVarRange.ValidationMode.JackKnifeOutliers:
                    return "JackKnife outliers";
                case EnvironmentalVarRange.ValidationMode.Automatic:
                    return "Autoselect best (larger nº of accepted values)";
                case EnvironmentalVarRange.ValidationMode.None:
                    return "None (Empty variable values)";
            }
            return "";
        }

        /// <summary>
        /// Builds the mode label, adds one detail line for quartile or JackKnife modes, then always
        /// appends the effective min and max. For example, QuartileOutliers with
        /// IntercuartilOutlier 1.5 yields "Quartile outliers", the mild-and-extreme line, and then
        /// the two range lines.
        /// </summary>
        public static string Description(EnvironmentalVarRange envRange)
        {
            var desc = ToString(envRange.EffectiveValidationStyle);
            // Initial zeros are overwritten by the out parameters below.
            double min = 0;
            double max = 0;

            envRange.GetEffectiveAcceptedRange(out min, out max);
            switch (envRange.EffectiveValidationStyle)
            {
                case EnvironmentalVarRange.ValidationMode.Custom:                    
                    break;
                case EnvironmentalVarRange.ValidationMode.QuartileOutliers:
                    // Exact double comparisons: only 1.5 and 3 get a named wording, and any other
                    // multiplier gets the generic formula line.
                    if (envRange.IntercuartilOutlier == 1.5)
                    {
                        desc += Environment.NewLine + "Consider mild and extreme outliers as invalid";
                    }
                    else
                    {                            
                        if (envRange.IntercuartilOutlier == 3d)
                        {
                            desc += Environment.NewLine + "Consider extreme outliers as invalid";
                        }
                        else
                            desc += Environment.NewLine + "Consider invalid outlier the values out of the range of [Q1 - X(Q3 - Q1) , Q3 + X(Q3 - Q1)]";
                    }
                    break;
                case EnvironmentalVarRange.ValidationMode.JackKnifeOutliers:
                    // A JackKnife mode other than CRIA or DIVA adds no style line.
                    if (envRange.JackKnifeOutlierMode == MathUtils.JackKnife_Outliers.OutliersJKMode.CRIA)
                        desc += Environment.NewLine + "CRIA style";
                    if (envRange.JackKnifeOutlierMode == MathUtils.JackKnife_Outliers.OutliersJKMode.DIVA)
                        desc += Environment.NewLine + "DIVA style";                    
                    break;
            }            
            desc += Environment.NewLine + "Min accepted value: " + min.ToString();
            desc += Environment.NewLine + "Max accepted value: " + max.ToString();

            return desc;

        }
    }    

    public class NicheOrCleaningOptionsRecord
    {       

        /// <summary>
        /// Starts true, so a new record counts as modified until something clears the flag.
        /// </summary>
        private bool _MapModified = true;

        private HullingOptions _hullingOptions = new HullingOptions();

        public enum Mode
        {
            DataCleaning,            
            NicheOfOccurrence,
            PotencialNiche
        }

        public enum ContribMode
        {
            None,
            FullExtent,
            EOO
        }

        public delegate void ModifiedEventHandler(object sender, bool modified);

        public bool Completed = false;        
   
        public EnvironmentalVarRangeList environmentalVarRangeList;        
                
        public ContribMode ContributionMode = ContribMode.EOO;

        public VisualUserSelectionList VisualTemplate;

        public MapMacroOperationList MapMacro;

        public List<ExPolygonF> PotencialNiche;

        public Mode ProcessMode;

        public bool SelectBestContributorsChecked = false;

        public ContributionsRecord ContribucionVariable;

        public VarianceInflationFactor2DReport VIFVariable;

        public double SelectBestContributorsPercent;

        public bool ShowWarningMessage = true;

        public NicheOrCleaningOptionsRecord () {
            // Subscribes to the instance created by the field initializer, so hulling changes mark
            // the map modified from construction on.
            _hullingOptions.HullParamsModified += HullingOpsModifiedEventHandler;
        }

        public bool MapModified
        {
            get
            {
                return _MapModified;
            }
            set
            {
                _MapModified = value;
            }
        }

        public HullingOptions hullingOptions
        {
            get
            {
                if (_hullingOptions == null)
                    _hullingOptions = new HullingOptions();
                return _hullingOptions;
            }
            set
            {
                // Assigning the same instance does nothing. A different instance detaches the
                // handler from the old options, marks the map modified and attaches to the new
                // one, so the old options can no longer set the flag.
                if (!ReferenceEquals(_hullingOptions, value)) {
                    _hullingOptions.HullParamsModified -= HullingOpsModifiedEventHandler;
                    MapModified = true;
                    _hullingOptions = value;              
                    _hullingOptions.HullParamsModified += HullingOpsModifiedEventHandler;
                }
            }
        }

        protected void HullingOpsModifiedEventHandler (object sender, bool modified)
        {
            // Only true notifications set the flag, and a false notification never clears it.
            if (modified) MapModified = true;
        }

    }
}
