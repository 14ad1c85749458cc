/*
 * A Windows Forms user control that collects the settings for a 3D calculation: what Z means,
 * which occurrences to use, how missing Z values are filled in and which Z range applies. A host
 * first hands it a data source through CurrentEnvLayer3D or Set3DRasterSet, which enables the
 * control and seeds defaults in UpdateDefaultOptions. It then hands over a map's operation list
 * through CurrentOperationList, so ranges can be taken from occurrence Z values. The chosen Z
 * meaning decides which tab page and which controls every other property reads and writes, so
 * those properties must be set after SelectedZMeaning. A shared internalChange flag stops
 * code-driven control updates from re-entering the change handlers, and nearly every change raises
 * SettingsChanged. CheckValidOptionsForMap and CheckValidRangesWithoutMap validate the choices and
 * build the parameter object, while the getters marshal to the UI thread when called from another
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using MathUtils;
using ModestRLib.EnvLayer3D;
using ModestRLib.Rasters;
using TorleNo;

namespace ModestRLib
{
    public partial class NOO3DOptions : UserControl
    {
        /// <summary>
        /// Chooses between the two uses of the panel. In VarContributionAnalysis, CurrentMode shows
        /// the contribution-only options and relabels the range group, and CheckValidOptionsForMap
        /// builds contribution parameters; otherwise it builds kernel parameters.
        /// </summary>
        public enum Mode
        { EnvLayerCreation, VarContributionAnalysis }

        /// <summary>
        /// Raised with this control as sender whenever a setting changes, including changes made by
        /// code such as updateCELRange, so one user action can produce several events.
        /// </summary>
        public event EventHandler SettingsChanged;
        
        /// <summary>
        /// Data source when an environmental polar matrix is loaded, and the Z helpers below prefer
        /// it over the raster set. Its setter clears _current3DRasterSet, and the raster setter
        /// clears it in turn, so at most one of the two is set.
        /// </summary>
        private EnvironmentalPolarMatrix3D _currentEnvLayer3D;
        /// <summary>
        /// Data source when a 3D raster dataset is loaded. Most Z figures come from its first
        /// raster, but the Z level list comes from the set itself.
        /// </summary>
        private Raster3DDataset _current3DRasterSet;
        /// <summary>
        /// Map operations whose occurrences feed the occurrence-based Z range and the sample
        /// checks; null means no map, and then the sample check passes without looking at anything.
        /// </summary>
        private MapMacroOperationList _operationList;
        /// <summary>
        /// Backing value for CurrentMode; the constructor starts it as EnvLayerCreation.
        /// </summary>
        private Mode _currentMode;

        /// <summary>
        /// Set while code changes controls, so that cbSelectZMeaning_SelectedIndexChanged and
        /// UpdateZDepthOptions return early instead of reacting to those updates.
        /// </summary>
        private bool internalChange = false;

        public NOO3DOptions()
        {
            InitializeComponent();

            // Stays disabled until a data source arrives through Set3DRasterSet or
            // CurrentEnvLayer3D, since nearly every Z helper reads from one.
            this.Enabled = false;
            _currentMode = Mode.EnvLayerCreation;

            // With all three 32-bit parts set and scale 0, each decimal has the largest magnitude
            // a decimal can hold, so the custom Z boxes accept any value instead of their narrow
            // layout bounds.
            nudZCustomZCustomValue.Minimum = new decimal(-1, -1, -1, true, (byte)0);
            nudZCustomZCustomValue.Maximum = new decimal(-1, -1, -1, false, (byte)0);
            nudZDZCustomValue.Minimum = new decimal(-1, -1, -1, true, (byte)0);
            nudZDZCustomValue.Maximum = new decimal(-1, -1, -1, false, (byte)0);

            // The date box is moved onto the same parent and position as the numeric custom-value
            // box; SelectedZMeaningChanged shows exactly one of the two, depending on whether Z is
            // a date.
            tbCustomZValueAsDate.Parent = nudZDZCustomValue.Parent;
            tbCustomZValueAsDate.Top = nudZDZCustomValue.Top;
            tbCustomZValueAsDate.Left = nudZDZCustomValue.Left;
            // The mask matches the "yyyy-MM-dd HH:mm" format used wherever ticks are written into
            // these boxes, so formatted text fits the mask.
            tbCustomZValueAsDate.Mask = "0000-00-00 00:00";

            tbZMaxDate.Mask = "0000-00-00 00:00";
            tbZMinDate.Mask = "0000-00-00 00:00";
            // The min and max date boxes likewise sit over nudZDMinZ and nudZDMaxZ; updateCELRange
            // toggles which pair is visible.
            tbZMinDate.Parent = nudZDMinZ.Parent;
            tbZMaxDate.Parent = nudZDMaxZ.Parent;
            tbZMaxDate.Top = nudZDMaxZ.Top;
            tbZMaxDate.Left = nudZDMaxZ.Left;
            tbZMinDate.Top = nudZDMinZ.Top;
            tbZMinDate.Left =  nudZDMinZ.Left;
        }

        /// <summary>
        /// Forwards to SettingsChanged with this control as sender, whatever sender was passed; the
        /// null check skips the call when nobody has subscribed.
        /// </summary>
        protected void Settings_Changed(object sender, EventArgs e)
        {
            if (SettingsChanged != null)
            {
                SettingsChanged(this, e);
            }
        }

        public Mode CurrentMode
        {
            get { return _currentMode; }
            set
            {
                // Only the contribution mode shows panelContribAddOptions, which holds the layer
                // selection and the habitat mask. The gbRangeZOpts title set here is replaced by
                // UpdateLabels on the next change to a non-custom meaning.
                _currentMode = value;

                panelContribAddOptions.Visible = (_currentMode == Mode.VarContributionAnalysis);

                if (_currentMode == Mode.VarContributionAnalysis)
                {
                    gbRangeZOpts.Text = "Depth (Z) range for contribution calculation ";
                    gbZRangeForCustomZ.Text = "Z range for contribution calculation ";
                }
                
            }
        }

        /// <summary>
        /// Hidden from the property grid and IntelliSense because it holds runtime data, not
        /// design-time settings.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public MapMacroOperationList CurrentOperationList
        {
            get { return _operationList; }
            set
            {
                _operationList = value;
                
                if (_operationList != null)
                {
                    // When the range follows occurrences, a new map brings new occurrence Z
                    // values. The range boxes are therefore refilled from them without a message,
                    // and updateCELRange then redoes the box states.
                    if (SelectedCELZRangeMode == NOOContrib3DCalcParams.CELZRangeMode.UseOccurrencesZRange)
                    {
                        CheckSamplesWithZExist(true, CurrentZValueRange, false);
                        
                        updateCELRange();
                    }

                    // The habitat mask defaults to on and is switched off only for a set holding
                    // just sea, or for land without sea. Example: {Sea} gives false, {Land} gives
                    // false, {Land, Sea} gives true and an empty set gives true.
                    var habitats = _operationList.GetValidHabitats(true);
                    
                    if (habitats.Count == 1 && habitats.First() == PolygonType.SeaSelection)
                    {
                        ApplyMaskToContribVars = false;
                    }
                    else if (habitats.Contains(PolygonType.LandSelection) && !habitats.Contains(PolygonType.SeaSelection))
                    {
                        ApplyMaskToContribVars = false;
                    }
                    else
                    {
                        ApplyMaskToContribVars = true;
                    }

                }
                
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ModestRLib.Rasters.Raster3DDataset Current3DRasterSet
        {
            // Reads null in the designer, so design-time property access never touches runtime
            // data.
            get { if (this.DesignMode)  return null ; else return _current3DRasterSet; }
            set {  if (this.DesignMode) return ;  Set3DRasterSet(value, true); }
        }

        /// <summary>
        /// Replacing the raster set always drops any env layer, which keeps the two sources
        /// exclusive. A null or empty dataset is stored but returns before the control is enabled
        /// or defaults are seeded. With updateOptions false, the dataset is stored and the controls
        /// keep their current values.
        /// </summary>
        public void Set3DRasterSet(Raster3DDataset dataset, bool updateOptions)
        {
            _current3DRasterSet = dataset;
            _currentEnvLayer3D = null;

            if (dataset == null || dataset.Count == 0) return;
            
            if (updateOptions)
            {
                this.Enabled = CanBeEnabled;

                UpdateDefaultOptions();
            }
        }
        

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public EnvironmentalPolarMatrix3D CurrentEnvLayer3D
        {
            get { if (this.DesignMode) return null; else  return _currentEnvLayer3D; }
            // Works like Set3DRasterSet with updateOptions true: it clears the raster set and, for
            // a non-null layer, enables the control and reseeds every default.
            set
            {
                _currentEnvLayer3D = value;
                _current3DRasterSet = null;
                if (value == null) return;
                this.Enabled = CanBeEnabled;
                
                UpdateDefaultOptions();
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        NumericRangeD CurrentZValueRange
        {
            get
            {
                if (this.DesignMode) return null;

                if (CurrentEnvLayer3D != null)
                {
                    return CurrentEnvLayer3D.GetZValueRange();
                }
                else
                {
                    return Current3DRasterSet.First().GetZValueRange();
                }
            }
        }

        /// <summary>
        /// True once either source is set; it gates Enabled and the early returns of
        /// UpdateDefaultOptions, SelectedZMeaningChanged and updateCELRange.
        /// </summary>
        bool CanBeEnabled
        {
            get { return ( _current3DRasterSet  != null || _currentEnvLayer3D != null ) ; }
        }

        /// <summary>
        /// Lowest Z of the active source: for an env layer, the minimum of its Z level list; for a
        /// raster set, the first raster's MinZValue. For date Z these are ticks, which callers turn
        /// into DateTime.
        /// </summary>
        double CurrentZMin
        {
            get {
                if (CurrentEnvLayer3D != null)
                {
                    return CurrentEnvLayer3D.ZDimensionList.Min();     
                }
                return Current3DRasterSet.First().MinZValue;
            }
        }

        /// <summary>
        /// Highest-Z counterpart of CurrentZMin, taken the same way.
        /// </summary>
        double CurrentZMax
        {
            get {
                if (CurrentEnvLayer3D != null)
                {
                    return CurrentEnvLayer3D.ZDimensionList.Max(); 
                }
                return Current3DRasterSet.First().MaxZValue;
            }
        }

        /// <summary>
        /// Every Z level the source holds; the validators need at least one of them inside the
        /// adjusted range. For rasters this is the dataset's own list, not the first raster's.
        /// </summary>
        List<double> CurrentZDimensionList
        {
            get
            {
                if (CurrentEnvLayer3D != null)
                    return CurrentEnvLayer3D.ZDimensionList;
                else
                    return Current3DRasterSet.ZDimensionList;
            }
        }

        /// <summary>
        /// Z type the source was built with. UpdateDefaultOptions picks the matching meaning from
        /// it, and SelectedZMeaningChanged warns when the user picks a different one.
        /// </summary>
        ModestRLib.Rasters.RasterZValueMeaning CurrentZMeaning
        {
            get
            {
                if (CurrentEnvLayer3D != null)
                    return CurrentEnvLayer3D.ZValueType;
                else
                    return Current3DRasterSet.First().ZValueType;
            }

        }

        public void CopyOptionsFrom(NOO3DOptions otherNOO3DOptions)
        {
            // SelectedZMeaning is copied first because the other setters write to whichever
            // controls that meaning selects. The range mode comes before the range, because
            // switching to full-layer mode makes updateCELRange refill the boxes and would
            // overwrite a range copied earlier. The adjust mode comes after both, since that
            // refill forces Strict. The samples mode goes last, and its setter ignores the value
            // under the Custom meaning.
            SelectedZMeaning = otherNOO3DOptions.SelectedZMeaning;
            SelectedCELZRangeMode = otherNOO3DOptions.SelectedCELZRangeMode;
            UserSelectedZRange = otherNOO3DOptions.UserSelectedZRange;
            SelectedRangeAdjustMode = otherNOO3DOptions.SelectedRangeAdjustMode;
            SelectedZCustomValue = otherNOO3DOptions.SelectedZCustomValue;
            ContribLayerSelectionMode = otherNOO3DOptions.ContribLayerSelectionMode;
            SelectedSamplesZValueModes = otherNOO3DOptions.SelectedSamplesZValueModes;   
        }


        /// <summary>
        /// Resets the controls for a newly loaded source, then chooses the Z meaning. The
        /// occurrence filter is set with internalChange raised, so UpdateZDepthOptions does not run
        /// here. Both adjust-mode combos go to index 0, which is Strict.
        /// </summary>
        private void UpdateDefaultOptions()
        {
            if (!CanBeEnabled) return;
            internalChange = true;
            rbZDUseOnlyOccurrencesWithZ.Checked = true;
            internalChange = false;
            cbZDRangeAdjustMode.SelectedIndex = 0;
            cbZCustomRangeAdjustMode.SelectedIndex = 0;

            
            // The custom value box gets the widest decimal range again, as in the constructor.
            nudZDZCustomValue.Minimum = new decimal(-1,-1, -1, true, 0);
            nudZDZCustomValue.Maximum = new decimal(-1,-1, -1, false, 0);

            // Bounds are set before values, because a NumericUpDown throws when Value is assigned
            // outside Minimum and Maximum. Each box is bounded to the source's Z extent and then
            // filled with one end of it. Example: a depth layer from 0 to 500 gives From 0 and To
            // 500 on both tabs.
            nudZDMinZ.Minimum = (decimal)CurrentZMin;
            nudZDMinZ.Maximum = (decimal)CurrentZMax;
            nudZCustomMinZ.Minimum = (decimal)CurrentZMin;
            nudZCustomMinZ.Maximum = (decimal)CurrentZMax;

            nudZDMinZ.Value = nudZDMinZ.Minimum;
            nudZCustomMinZ.Value = nudZDMinZ.Minimum;
            nudZDMaxZ.Minimum = nudZDMinZ.Minimum;
            nudZDMaxZ.Maximum = nudZDMinZ.Maximum;
            nudZDMaxZ.Value = nudZDMaxZ.Maximum;
            nudZCustomMaxZ.Minimum = nudZCustomMinZ.Minimum;
            nudZCustomMaxZ.Maximum = nudZCustomMinZ.Maximum;
            nudZCustomMaxZ.Value = nudZCustomMaxZ.Maximum;

            // For date layers the Z values are ticks; for example, 630822816000000000 ticks
            // formats as 2000-01-01 00:00.
            if (CurrentZMeaning == RasterZValueMeaning.DateTime)
            {
                tbZMinDate.Text = new DateTime((long)CurrentZMin).ToString("yyyy-MM-dd HH:mm");
                tbZMaxDate.Text = new DateTime((long)CurrentZMax).ToString("yyyy-MM-dd HH:mm");
            }

            // The Custom tab's range starts in full-layer mode.
            cbZCustomZRangeMode.SelectedIndex = 0;

            // The meaning that matches the layer's Z type is chosen only if the map has
            // occurrences with that kind of Z inside the layer's extent. The check also fills the
            // range boxes with the occurrences' lowest and highest Z, and index 1 then selects the
            // occurrence range. With no operation list the check passes, so a depth layer alone
            // yields the Depth meaning. Otherwise the Custom meaning with the full-layer range is
            // used.
            if (CurrentZMeaning == RasterZValueMeaning.DateTime && CheckSamplesWithZExist(true, NOOContrib3DCalcParams.ZMeaning.Date_Time, CurrentZValueRange, false))
            {
                SelectedZMeaning = NOOContrib3DCalcParams.ZMeaning.Date_Time;
                cbZDZRangeMode.SelectedIndex = 1;
            }
            else if (CurrentZMeaning == RasterZValueMeaning.Year && CheckSamplesWithZExist(true, NOOContrib3DCalcParams.ZMeaning.Year, CurrentZValueRange, false))
            {
                SelectedZMeaning = NOOContrib3DCalcParams.ZMeaning.Year;
                cbZDZRangeMode.SelectedIndex = 1;
            }
            else if (CurrentZMeaning == RasterZValueMeaning.Depth && CheckSamplesWithZExist(true, NOOContrib3DCalcParams.ZMeaning.Depth, CurrentZValueRange, false))
            {
                SelectedZMeaning = NOOContrib3DCalcParams.ZMeaning.Depth;
                cbZDZRangeMode.SelectedIndex = 1;
            }            
            else if (CurrentZMeaning == RasterZValueMeaning.Other && CheckSamplesWithZExist(true, NOOContrib3DCalcParams.ZMeaning.OtherZValue, CurrentZValueRange, false))
            {
                SelectedZMeaning = NOOContrib3DCalcParams.ZMeaning.OtherZValue;
                cbZDZRangeMode.SelectedIndex = 1;
            }
            else
            {
                SelectedZMeaning = NOOContrib3DCalcParams.ZMeaning.Custom;

                cbZCustomZRangeMode.SelectedIndex = 0;
            }

            this.Enabled = CanBeEnabled;
            
        }

        

        /// <summary>
        /// Ignores index changes made by the SelectedZMeaning setter, which calls
        /// SelectedZMeaningChanged itself; without the guard the update would run twice.
        /// </summary>
        private void cbSelectZMeaning_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (internalChange) return;
            SelectedZMeaningChanged();
        }

        /// <summary>
        /// Keeps exactly one of the two tab pages in tabcontrolZStyles: the Custom meaning shows
        /// tabPageZasCustom, and every other meaning shows tabPageZnoCustom. In the designer only
        /// the page swap runs, because the remaining steps need a loaded source.
        /// </summary>
        private void SelectedZMeaningChanged()
        {
            TabPage tp = null;

            if (this.DesignMode)
            {
                if ((SelectedZMeaning != NOOContrib3DCalcParams.ZMeaning.Custom))
                {
                    tp = tabPageZnoCustom;
                    tabcontrolZStyles.TabPages.Remove(tabPageZasCustom);
                }
                else
                {
                    tabcontrolZStyles.TabPages.Remove(tabPageZnoCustom);
                    tp = tabPageZasCustom;
                }
                if (!tabcontrolZStyles.TabPages.Contains(tp))
                {
                    tabcontrolZStyles.TabPages.Add(tp);
                }
            }
            else
            {
                if (!CanBeEnabled) return;

                if ((SelectedZMeaning != NOOContrib3DCalcParams.ZMeaning.Custom))
                {
                    tp = tabPageZnoCustom;

                    // Date meanings take the fill-in custom Z as a date, so the masked box
                    // replaces the numeric one and is reset to the current time.
                    bool isDateType = (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Date_Time);
                    tbCustomZValueAsDate.Visible = isDateType;
                    tbCustomZValueAsDate.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    nudZDZCustomValue.Visible = !isDateType;

                    // Custom maps to Other in SelectedZMeaningAsRasterZMeaning, so the comparison
                    // is made in the raster's own Z types. A mismatch only warns and does not
                    // change the choice.
                    if (SelectedZMeaning != NOOContrib3DCalcParams.ZMeaning.Custom && SelectedZMeaningAsRasterZMeaning != CurrentZMeaning)
                    {
                        MessageBoxWF.Show(this, "Warning! Current CEL (Compounded Env. Layer) is not configured with the Z meaning you currently selected Please check if your settings are correct.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    tabcontrolZStyles.TabPages.Remove(tabPageZasCustom);

                }
                else
                {
                    tabcontrolZStyles.TabPages.Remove(tabPageZnoCustom);
                    tp = tabPageZasCustom;
                }

                // Adding the page only when it is missing keeps it from appearing twice when the
                // meaning moves between two non-custom values.
                if (!tabcontrolZStyles.TabPages.Contains(tp))
                {
                    tabcontrolZStyles.TabPages.Add(tp);
                }


                // Range boxes and captions depend on the meaning, so both are refreshed after the
                // page swap.
                updateCELRange();

                UpdateLabels();
            }
        }

        

        /// <summary>
        /// Shortcut that checks against the currently selected meaning.
        /// </summary>
        private bool CheckSamplesWithZExist(bool setAsZange, MathUtils.NumericRangeD tZRange, bool showError, bool resetOptions = true)
        {
            return CheckSamplesWithZExist(setAsZange, SelectedZMeaning, tZRange, showError, resetOptions);
        }

        /// <summary>
        /// Runs the check against the stored operation list and drops the error text.
        /// </summary>
        private bool CheckSamplesWithZExist(bool setAsZange, NOOContrib3DCalcParams.ZMeaning zMeaning, MathUtils.NumericRangeD tZRange, bool showError, bool resetOptions = true)
        {
            string errmsg;
            return CheckSamplesWithZExist(_operationList, setAsZange, zMeaning, tZRange, showError, out errmsg, resetOptions);
        }

        /// <summary>
        /// Reports whether the map has occurrences whose Z for zMeaning is set and lies within
        /// tZRange; a null list passes because there is nothing to check. On failure it fills
        /// errmsg, shows it when showError is set, and with resetOptions moves the non-custom range
        /// mode back to index 0, the full layer. On success with setAsZange, it writes the
        /// occurrences' lowest and highest Z into the range boxes.
        /// </summary>
        private bool CheckSamplesWithZExist(
            MapMacroOperationList mapOpList, 
            bool setAsZange, 
            NOOContrib3DCalcParams.ZMeaning zMeaning, 
            MathUtils.NumericRangeD tZRange,
            bool showError,
            out string errmsg, 
            bool resetOptions = true)
        {
            errmsg = "";

            {
                if (mapOpList == null) return true;
                
                // Samples are requested as if only occurrences with Z were used, whatever the user
                // chose, because only real Z values can define a range. Those whose Z is still
                // null for this meaning are then removed.
                var usableSamples = NOOContrib3DCalcParams.GetUsableSamples(
                    mapOpList,
                    zMeaning,
                    NOOContrib3DCalcParams.SamplesZValueModes.UseOccurrencesWithZOnly,
                    true,
                    tZRange);

                if (usableSamples != null) usableSamples.RemoveAll(c => NOOContrib3DCalcParams.SampleZIsNull(c, zMeaning));

                if (usableSamples == null || usableSamples.Count == 0)
                {
                    errmsg = "Error: this map doesn't contain occurrences with the selected Z value, or the Z value is out of the selected coumpounded environmental layer.\n Cannot use this option to calculate Z range.";

                    if (showError )
                    {
                        MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    if (resetOptions)
                    {
                        cbZDZRangeMode.SelectedIndex = 0;
                    }

                    return false;
                }

                if (setAsZange)
                {
                    // Example: occurrence depths 12, 40 and 7 give From 7 and To 40. The numeric
                    // boxes accept these only within their bounds, which UpdateDefaultOptions sets
                    // to the layer's Z extent.
                    var mindepth = usableSamples.Min(c => NOOContrib3DCalcParams.SampleZValue(c, zMeaning));
                    var maxdepth = usableSamples.Max(c => NOOContrib3DCalcParams.SampleZValue(c, zMeaning));

                    if (zMeaning != NOOContrib3DCalcParams.ZMeaning.Date_Time)
                    {
                        nudZDMinZ.Value = (decimal)mindepth;
                        nudZDMaxZ.Value = (decimal)maxdepth;
                    }
                    else
                    {
                        // Date Z values are ticks. A value outside the DateTime range throws while
                        // it is formatted, and the empty catch then leaves the date boxes
                        // unchanged.
                        try
                        {
                            tbZMinDate.Text = new DateTime((long)mindepth).ToString("yyyy-MM-dd HH:mm");
                            tbZMaxDate.Text = new DateTime((long)maxdepth).ToString("yyyy-MM-dd HH:mm");
                        }
                        catch { }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// The getter uses Invoke to move to the UI thread when called from another thread, since
        /// WinForms controls are read there. The setter writes directly, so it must run on the UI
        /// thread; CurrentOperationList sets it from the map's habitats.
        /// </summary>
        public bool ApplyMaskToContribVars
        {
            get
            {
                if (this.InvokeRequired)
                {
                    boolPropDelegate del = () => ApplyMaskToContribVars;
                    return (bool)this.Invoke(del);
                }
                return cbMaskVariables.Checked;
            }
            set
            {
                cbMaskVariables.Checked = value;
            }
        }
        /// <summary>
        /// Lower bound of the range, read from the control the meaning uses: nudZDMinZ for depth,
        /// year and other Z; the date box as ticks for date Z; and nudZCustomMinZ for Custom.
        /// DateTime.Parse throws on text the mask leaves incomplete, and the validators catch that.
        /// Example: "2000-01-01 00:00" reads as 630822816000000000.
        /// </summary>
        public double ActiveCELRangeZMin
        {
            get
            {
                if (this.InvokeRequired)
                {
                    doublePropDelegate del = () => ActiveCELRangeZMin;
                    return (double)this.Invoke(del);
                }
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        return (double)nudZDMinZ.Value;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        return DateTime.Parse(tbZMinDate.Text, System.Globalization.CultureInfo.InvariantCulture).Ticks ;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        return (double)nudZCustomMinZ.Value;
                }
                return 0;
            }
            set
            {
                // Writes back in the same units. A numeric box throws if the value lies outside
                // its bounds, and ticks are formatted into the masked date text.
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        nudZDMinZ.Value = (decimal)value;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        tbZMinDate.Text = new DateTime((long)value).ToString("yyyy-MM-dd HH:mm");
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        nudZCustomMinZ.Value = (decimal)value;
                        break;
                }
            }
        }
        /// <summary>
        /// Upper-bound counterpart of ActiveCELRangeZMin, read and written the same way through
        /// nudZDMaxZ, tbZMaxDate or nudZCustomMaxZ.
        /// </summary>
        public double ActiveCELRangeZMax
        {
            get
            {
                if (this.InvokeRequired)
                {
                    doublePropDelegate del = () => ActiveCELRangeZMax;
                    return (double)this.Invoke(del);
                }
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:                    
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        return (double)nudZDMaxZ.Value;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        return DateTime.Parse(tbZMaxDate.Text, System.Globalization.CultureInfo.InvariantCulture).Ticks ;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        return (double)nudZCustomMaxZ.Value;
                }
                return 0;
            }
            set
            {
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        nudZDMaxZ.Value = (decimal)value;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        tbZMaxDate.Text = new DateTime((long)value).ToString("yyyy-MM-dd HH:mm");
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        nudZCustomMaxZ.Value = (decimal)value;
                        break;
                }
            }
        }


        /// <summary>
        /// Typed delegate so Invoke can run the getter on the UI thread and return its value as an
        /// object.
        /// </summary>
        private delegate NOOContrib3DCalcParams.ContribLayerSelection ContribLayerSelectionModeDel();
        /// <summary>
        /// Read from the all-layers radio alone: checked gives UseAllLayers, and any other state
        /// gives UseOnlyWithOccurrences. The setter only checks or unchecks that radio, which the
        /// getter reads back the same way.
        /// </summary>
        public NOOContrib3DCalcParams.ContribLayerSelection ContribLayerSelectionMode
        {
            get
            {
                if (this.InvokeRequired)
                {
                    ContribLayerSelectionModeDel del = () => ContribLayerSelectionMode;
                    return (NOOContrib3DCalcParams.ContribLayerSelection)this.Invoke(del);
                }
                else
                {
                    if (rbContribUseAllLayers.Checked)
                        return NOOContrib3DCalcParams.ContribLayerSelection.UseAllLayers;
                    else
                        return NOOContrib3DCalcParams.ContribLayerSelection.UseOnlyWithOccurrences;
                }
            }
            set
            {
                if (value == NOOContrib3DCalcParams.ContribLayerSelection.UseAllLayers) rbContribUseAllLayers.Checked = true; else rbContribUseAllLayers.Checked = false; 
            }
        }


        /// <summary>
        /// Numeric box that holds the range minimum for the current meaning. Date_Time also returns
        /// nudZDMinZ, which updateCELRange hides behind tbZMinDate; null comes back only for a
        /// meaning the switch does not list.
        /// </summary>
        private NumericUpDown ActiveNudZMin
        {
            get
            {
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        return nudZDMinZ;                        
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        return nudZCustomMinZ;
                }
                return null;
            }
        }

        /// <summary>
        /// Maximum counterpart of ActiveNudZMin.
        /// </summary>
        private NumericUpDown ActiveNudZMax
        {
            get
            {
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        return nudZDMaxZ;                        
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        return nudZCustomMaxZ;
                }
                return null;
            }
        }
       


        /// <summary>
        /// Converts the chosen meaning to the raster Z type so it can be compared with
        /// CurrentZMeaning. Custom has no raster type of its own and maps to Other; an unknown
        /// meaning throws.
        /// </summary>
        public RasterZValueMeaning SelectedZMeaningAsRasterZMeaning
        {
            get
            {
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                        return RasterZValueMeaning.Depth;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        return RasterZValueMeaning.DateTime;
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                        return RasterZValueMeaning.Year;
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        return RasterZValueMeaning.Other;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        return RasterZValueMeaning.Other;
                    default:
                        throw new Exception("Error SelectedZMeaningAsRasterZMeaning");
                }
            }
        }

        /// <summary>
        /// Typed delegate so Invoke can run the getter on the UI thread and return its value as an
        /// object.
        /// </summary>
        private delegate NOOContrib3DCalcParams.ZMeaning SelectedZMeaningDel();
        public NOOContrib3DCalcParams.ZMeaning SelectedZMeaning
        {
            get
            {
                if (this.InvokeRequired)
                {
                    SelectedZMeaningDel del = () => SelectedZMeaning;
                    return (NOOContrib3DCalcParams.ZMeaning)this.Invoke(del);
                }
                else
                {
                    // The index order must match the combo's item list: Depth, Date&Time, Year,
                    // Other Z value, Custom. No selection, index -1, reads as Custom.
                    switch (cbSelectZMeaning.SelectedIndex)
                    {
                        case 0: return NOOContrib3DCalcParams.ZMeaning.Depth;
                        case 1: return NOOContrib3DCalcParams.ZMeaning.Date_Time;
                        case 2: return NOOContrib3DCalcParams.ZMeaning.Year;
                        case 3: return NOOContrib3DCalcParams.ZMeaning.OtherZValue;
                        case 4: return NOOContrib3DCalcParams.ZMeaning.Custom;
                    }
                    return NOOContrib3DCalcParams.ZMeaning.Custom;
                }
            }
            set
            {
                // The previous internalChange value is restored instead of false, so a caller that
                // already suppresses events stays suppressed. SelectedZMeaningChanged is then
                // called directly, even when the index did not change, so the tab pages and range
                // are always refreshed.
                var oldi = internalChange;
                internalChange = true;

                switch (value)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                        cbSelectZMeaning.SelectedIndex = 0;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        cbSelectZMeaning.SelectedIndex = 1;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                        cbSelectZMeaning.SelectedIndex = 2;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        cbSelectZMeaning.SelectedIndex = 3;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        cbSelectZMeaning.SelectedIndex = 4;
                        break;
                }

                internalChange = oldi;

                SelectedZMeaningChanged();
            }
        }

        /// <summary>
        /// Custom Z value from the control that matches the meaning: the numeric box on the
        /// non-custom tab, the date box as ticks for date Z, or the Custom tab's box. An unknown
        /// meaning throws.
        /// </summary>
        public double SelectedZCustomValue
        {
            get
            {
                if (this.InvokeRequired)
                {
                    doublePropDelegate del = () => SelectedZCustomValue;
                    return (double)this.Invoke(del);
                }
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        return (double)nudZDZCustomValue.Value;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        return DateTime.Parse(tbCustomZValueAsDate.Text, System.Globalization.CultureInfo.InvariantCulture).Ticks;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        return (double)nudZCustomZCustomValue.Value;                        
                    default:
                        throw new Exception("");
                }
            }
            set
            {
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        nudZDZCustomValue.Value = (decimal)value;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        tbCustomZValueAsDate.Text = new DateTime((long)value).ToString("yyyy-MM-dd HH:mm");
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        nudZCustomZCustomValue.Value = (decimal)value;
                        break;
                }
            }
        }
        
        private delegate NOOContrib3DCalcParams.CELZRangeMode SelectedCELZRangeModeDel();
        public NOOContrib3DCalcParams.CELZRangeMode SelectedCELZRangeMode
        {
            get
            {
                if (this.InvokeRequired)
                {
                    SelectedCELZRangeModeDel del = () => SelectedCELZRangeMode;
                    return (NOOContrib3DCalcParams.CELZRangeMode)this.Invoke(del);
                }
                else
                {
                    // For non-custom meanings the combo index is cast straight to CELZRangeMode,
                    // so the item order of cbZDZRangeMode must match the enum's numeric values.
                    // The Custom tab has only two items, full layer and custom, and maps them
                    // explicitly.
                    switch (SelectedZMeaning)
                    {
                        case NOOContrib3DCalcParams.ZMeaning.Depth:
                        case NOOContrib3DCalcParams.ZMeaning.Year:
                        case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                            return (NOOContrib3DCalcParams.CELZRangeMode)(cbZDZRangeMode.SelectedIndex);                            
                        case NOOContrib3DCalcParams.ZMeaning.Custom:
                            if (cbZCustomZRangeMode.SelectedIndex == 0)
                                return NOOContrib3DCalcParams.CELZRangeMode.UseFullLayer;
                            else
                                return NOOContrib3DCalcParams.CELZRangeMode.UseCustom;
                        default:
                            throw new Exception("");
                    }
                }
            }
            // Under Custom, any value other than UseFullLayer, including UseOccurrencesZRange,
            // selects the custom item, since that tab has no occurrence option. Changing an index
            // raises cbZRangeMode_SelectedIndexChanged and so runs updateCELRange.
            set
            {
                switch (SelectedZMeaning)
                {
                    case NOOContrib3DCalcParams.ZMeaning.Depth:
                    case NOOContrib3DCalcParams.ZMeaning.Year:
                    case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                    case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                        cbZDZRangeMode.SelectedIndex = (int)value;
                        break;
                    case NOOContrib3DCalcParams.ZMeaning.Custom:
                        if (value == NOOContrib3DCalcParams.CELZRangeMode.UseFullLayer)
                            cbZCustomZRangeMode.SelectedIndex = 0;
                        else
                            cbZCustomZRangeMode.SelectedIndex = 1;
                        break;
                }
            }
        }

        public NumericRangeD UserSelectedZRange
        {
            // The range always comes back ordered, whichever box holds the larger value. Example:
            // From 200 and To 50 give the range 50 to 200. The getter reads each bound twice,
            // which parses the dates twice.
            get
            {
                
                double minZ = Math.Min(ActiveCELRangeZMin, ActiveCELRangeZMax);
                double maxZ = Math.Max(ActiveCELRangeZMin, ActiveCELRangeZMax);

                return new NumericRangeD(minZ, maxZ);
            }
            // Writes Min and then Max into the controls of the current meaning.
            set
            {
                ActiveCELRangeZMin = value.Min;
                ActiveCELRangeZMax = value.Max;
            }
        }

        private delegate NOOContrib3DCalcParams.RangeAdjustMode SelectedRangeAdjustModeDel();
        /// <summary>
        /// Index 0 of either combo is Strict, and anything else, including no selection, reads as
        /// Nearest. Which combo is read depends on whether the meaning is Custom.
        /// </summary>
        public NOOContrib3DCalcParams.RangeAdjustMode SelectedRangeAdjustMode
        {
            get
            {
                if (this.InvokeRequired)
                {
                    SelectedRangeAdjustModeDel del = () => SelectedRangeAdjustMode;
                    return (NOOContrib3DCalcParams.RangeAdjustMode)this.Invoke(del);
                }
                else
                {

                    switch (SelectedZMeaning)
                    {
                        case NOOContrib3DCalcParams.ZMeaning.Depth:
                        case NOOContrib3DCalcParams.ZMeaning.Year:
                        case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                        case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                            if (cbZDRangeAdjustMode.SelectedIndex == 0)
                                return NOOContrib3DCalcParams.RangeAdjustMode.Strict;
                            return NOOContrib3DCalcParams.RangeAdjustMode.Nearest;
                        case NOOContrib3DCalcParams.ZMeaning.Custom:
                            if (cbZCustomRangeAdjustMode.SelectedIndex == 0)
                                return NOOContrib3DCalcParams.RangeAdjustMode.Strict;
                            return NOOContrib3DCalcParams.RangeAdjustMode.Nearest;
                        default:
                            throw new Exception("");
                    }
                }
            }
            set
            {
                // Any value other than Strict selects index 1, Nearest.
                int index = 0;
                if (value != NOOContrib3DCalcParams.RangeAdjustMode.Strict)
                    index = 1;
                if (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Custom)
                {
                    cbZCustomRangeAdjustMode.SelectedIndex = index;
                }
                else
                {
                    cbZDRangeAdjustMode.SelectedIndex = index;
                }
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public NumericRangeD AdjustedSelectedZRange
        {
            get
            {
                if (this.DesignMode) return null;
                if (CurrentEnvLayer3D != null)
                    return CurrentEnvLayer3D.getAdjustedZRange(UserSelectedZRange, SelectedRangeAdjustMode);
                else
                    return Current3DRasterSet.First().getAdjustedZRange(UserSelectedZRange, SelectedRangeAdjustMode);
            }
        }


        private delegate NOOContrib3DCalcParams.SamplesZValueModes SelectedSamplesZValueModesDel();
        /// <summary>
        /// Maps three choices to one mode: the occurrence filter (only with Z, or all), the real-Z
        /// checkbox and the checked fill-in radio. Only-with-Z plus real Z gives
        /// UseOccurrencesWithZOnly whatever the radios say. Every other combination picks the mode
        /// for the checked radio, with custom as the fallback when neither mean radio is checked.
        /// The Custom meaning always gives UseCustomForAll.
        /// </summary>
        public NOOContrib3DCalcParams.SamplesZValueModes SelectedSamplesZValueModes
        {
            get
            {
                if (this.InvokeRequired)
                {
                    SelectedSamplesZValueModesDel del = () => SelectedSamplesZValueModes;
                    return (NOOContrib3DCalcParams.SamplesZValueModes)this.Invoke(del);
                }
                else
                {
                    if (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Custom)
                    {
                        return NOOContrib3DCalcParams.SamplesZValueModes.UseCustomForAll;
                    }
                    else
                    {
                        if (rbZDUseOnlyOccurrencesWithZ.Checked)
                        {
                            if (cbZDUseZIfExists.Checked)
                            {
                                return NOOContrib3DCalcParams.SamplesZValueModes.UseOccurrencesWithZOnly;
                            }
                            else if (rbZDUseMeanZ.Checked)
                            {
                                return NOOContrib3DCalcParams.SamplesZValueModes.UseMeanZForOccurrencesWithZOnly;
                            }
                            else if (rbZDUseMeanEnvValues.Checked)
                            {
                                return NOOContrib3DCalcParams.SamplesZValueModes.UseMeanEnvVarForOccurrencesWithZOnly;
                            }
                            else
                            {
                                return NOOContrib3DCalcParams.SamplesZValueModes.UseCustomForOccurrencesWithZOnly;
                            }
                        }
                        else
                        {
                            if (cbZDUseZIfExists.Checked)
                            {
                                if (rbZDUseMeanZ.Checked)
                                {
                                    return NOOContrib3DCalcParams.SamplesZValueModes.UseMeanZForOccurrencesWithMissingZ;
                                }
                                else if (rbZDUseMeanEnvValues.Checked)
                                {
                                    return NOOContrib3DCalcParams.SamplesZValueModes.UseMeanEnvVarForOccurrencesWithMissingZ;
                                }
                                else
                                {
                                    return NOOContrib3DCalcParams.SamplesZValueModes.UseCustomForOccurrencesWithMissingZ;
                                }
                            }
                            else
                            {
                                if (rbZDUseMeanZ.Checked)
                                {
                                    return NOOContrib3DCalcParams.SamplesZValueModes.UseMeanForAll;
                                }
                                else if (rbZDUseMeanEnvValues.Checked)
                                {
                                    return NOOContrib3DCalcParams.SamplesZValueModes.UseMeanEnvVarForAll;
                                }
                                else
                                {
                                    return NOOContrib3DCalcParams.SamplesZValueModes.UseCustomForAll;
                                }
                            }
                        }
                    }
                }
            }
            set
            {
                // Under the Custom meaning the getter fixes the mode to UseCustomForAll, so
                // nothing is written.
                if (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Custom)
                {

                }
                else
                {
                    // Each case sets the three choices the getter reads. Setting the filter radio
                    // and the checkbox fires handlers that run UpdateZDepthOptions in between, and
                    // the final call brings captions and enabled states in line with the complete
                    // set.
                    switch (value)
                    {
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseOccurrencesWithZOnly:
                            rbZDUseOnlyOccurrencesWithZ.Checked = true;
                            cbZDUseZIfExists.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseMeanZForOccurrencesWithZOnly:
                            rbZDUseOnlyOccurrencesWithZ.Checked = true;
                            cbZDUseZIfExists.Checked = false;
                            rbZDUseMeanZ.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseMeanEnvVarForOccurrencesWithZOnly:
                            rbZDUseOnlyOccurrencesWithZ.Checked = true;
                            cbZDUseZIfExists.Checked = false;
                            rbZDUseMeanEnvValues.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseCustomForOccurrencesWithZOnly:
                            rbZDUseOnlyOccurrencesWithZ.Checked = true;
                            cbZDUseZIfExists.Checked = false;
                            rbZDUseCustomZ.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseMeanZForOccurrencesWithMissingZ:
                            rbZDUseAll.Checked = true;
                            cbZDUseZIfExists.Checked = true;
                            rbZDUseMeanZ.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseMeanEnvVarForOccurrencesWithMissingZ:
                            rbZDUseAll.Checked = true;
                            cbZDUseZIfExists.Checked = true;
                            rbZDUseMeanEnvValues.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseCustomForOccurrencesWithMissingZ:
                            rbZDUseAll.Checked = true;
                            cbZDUseZIfExists.Checked = true;
                            rbZDUseCustomZ.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseMeanForAll:
                            rbZDUseAll.Checked = true;
                            cbZDUseZIfExists.Checked = false;
                            rbZDUseMeanZ.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseMeanEnvVarForAll:
                            rbZDUseAll.Checked = true;
                            cbZDUseZIfExists.Checked = false;
                            rbZDUseMeanEnvValues.Checked = true;
                            break;
                        case  NOOContrib3DCalcParams.SamplesZValueModes.UseCustomForAll:
                            rbZDUseAll.Checked = true;
                            cbZDUseZIfExists.Checked = false;
                            rbZDUseCustomZ.Checked = true;
                            break;
                    }
                    UpdateZDepthOptions();          
                }
            }
        }

        /// <summary>
        /// The filter radios and the real-Z checkbox all lead to UpdateZDepthOptions, which raises
        /// SettingsChanged itself.
        /// </summary>
        private void rbZDUseOnlyOccurrencesWithDepth_CheckedChanged(object sender, EventArgs e)
        {
            UpdateZDepthOptions();
        }

        private void rbZDUseAll_CheckedChanged(object sender, EventArgs e)
        {
            UpdateZDepthOptions();
        }

        private void cbZDUseDepthIfExists_CheckedChanged(object sender, EventArgs e)
        {
            UpdateZDepthOptions();            
        }

        private void rbZDUseMeanDepth_CheckedChanged(object sender, EventArgs e)
        {            
            Settings_Changed(this, new EventArgs());
        }

        /// <summary>
        /// The custom value boxes are editable only while the custom radio is checked and enabled.
        /// A control's Enabled also reads false while its group box is disabled, so a disabled
        /// fill-in group keeps them off.
        /// </summary>
        private void rbZDUseCustomZ_CheckedChanged(object sender, EventArgs e)
        {
            nudZDZCustomValue.Enabled = rbZDUseCustomZ.Checked && rbZDUseCustomZ.Enabled;
            tbCustomZValueAsDate.Enabled = rbZDUseCustomZ.Checked && rbZDUseCustomZ.Enabled;
            
            Settings_Changed(this, new EventArgs());
        }

        /// <summary>
        /// Brings the fill-in group in line with the occurrence filter and the real-Z checkbox.
        /// internalChange guards against re-entry, because checking radios here raises events that
        /// lead back to this method; SettingsChanged is raised once at the end.
        /// </summary>
        private void UpdateZDepthOptions()
        {
            if (internalChange) return;

            internalChange = true;

            if (rbZDUseOnlyOccurrencesWithZ.Checked)
            {
                cbZDUseZIfExists.Text = "Use occurrences real Z values";
                gbZDOcurrencesDefaultValues.Text = "Take as occurrence Z value...";

                // Only-with-Z plus real Z needs no fill-in, so the group is disabled and the mean
                // and custom radios are cleared. Clearing the custom radio also disables the
                // custom value boxes through its handler.
                if (cbZDUseZIfExists.Checked)
                {
                    gbZDOcurrencesDefaultValues.Enabled = false;

                    if (rbZDUseOnlyOccurrencesWithZ.Checked)
                    {
                        rbZDUseMeanZ.Checked = false;
                        rbZDUseCustomZ.Checked = false;
                    }

                }
                else
                {
                    gbZDOcurrencesDefaultValues.Enabled = true;
                    // Falls back to mean Z when no fill-in radio is checked, so the group
                    // has a choice once enabled.
                    if (!rbZDUseMeanZ.Checked && !rbZDUseCustomZ.Checked && !rbZDUseMeanEnvValues.Checked)
                    {
                        rbZDUseMeanZ.Checked = true;
                        rbZDUseCustomZ.Checked = false;
                    }
                }
            }
            else
            {
                // With all occurrences used, a fill-in is always needed, so the group stays
                // enabled; the checkbox only changes the caption between occurrences missing Z and
                // all occurrences.
                cbZDUseZIfExists.Text = "Use occurrences Z value if exists";
                gbZDOcurrencesDefaultValues.Enabled = true;
                if (!rbZDUseMeanZ.Checked && !rbZDUseCustomZ.Checked && !rbZDUseMeanEnvValues.Checked)
                {
                    rbZDUseMeanZ.Checked = true;
                    rbZDUseCustomZ.Checked = false;
                }

                if (cbZDUseZIfExists.Checked)
                {
                    gbZDOcurrencesDefaultValues.Text = "For occurrences without Z value...";
                }
                else
                {
                    gbZDOcurrencesDefaultValues.Text = "Use as occurrence Z value...";
                }
                
            }

            internalChange = false;
            Settings_Changed(this, new EventArgs());
        }

        /// <summary>
        /// Wired to both range-mode combos and to the Custom tab's adjust-mode combo.
        /// </summary>
        private void cbZRangeMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            updateCELRange();
        }

        /// <summary>
        /// Applies the range mode to the range boxes. Only UseCustom leaves them editable;
        /// otherwise they are read-only with Increment 0, so the spin arrows cannot move them, and
        /// Khaki marks them as computed. Date meanings show the masked date boxes in place of the
        /// numeric ones.
        /// </summary>
        private void updateCELRange()
        {
            if (!CanBeEnabled) return;

            panelCELRange.Visible = true;
            bool isReadOnly = true;
            
            Color bkColor = Color.Khaki;
            

            bool isDateType = (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Date_Time);
            
            if (SelectedCELZRangeMode == NOOContrib3DCalcParams.CELZRangeMode.UseCustom)
            {
                isReadOnly = false;
                bkColor = SystemColors.Control;
            }

            ActiveNudZMin.ReadOnly = isReadOnly;
            ActiveNudZMin.Increment = (isReadOnly ? 0 : 1);
            ActiveNudZMax.ReadOnly = isReadOnly;
            ActiveNudZMax.Increment = (isReadOnly ? 0 : 1);
            ActiveNudZMax.BackColor = bkColor;
            ActiveNudZMin.BackColor = bkColor;
            tbZMinDate.ReadOnly = isReadOnly;
            tbZMaxDate.ReadOnly = isReadOnly;
            tbZMinDate.Visible = isDateType;
            tbZMaxDate.Visible = isDateType;
            ActiveNudZMin.Visible = !isDateType;
            ActiveNudZMax.Visible = !isDateType;

            // Full-layer mode fills the boxes with the source's whole Z extent, forces Strict and
            // disables both adjust combos.
            if (SelectedCELZRangeMode == NOOContrib3DCalcParams.CELZRangeMode.UseFullLayer)
            {
                internalChange = true;
                ActiveNudZMax.Value = (decimal) CurrentZMax;
                ActiveNudZMin.Value = (decimal)CurrentZMin;

                if (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Date_Time)
                {
                    tbZMinDate.Text = new DateTime((long)CurrentZMin).ToString("yyyy-MM-dd HH:mm");
                    tbZMaxDate.Text = new DateTime((long)CurrentZMax).ToString("yyyy-MM-dd HH:mm");
                }

                SelectedRangeAdjustMode = NOOContrib3DCalcParams.RangeAdjustMode.Strict;
                cbZDRangeAdjustMode.Enabled = false;
                cbZCustomRangeAdjustMode.Enabled = false;
                internalChange = false;
            }
            else
            {
                // In the other modes the adjust mode can be changed. For a non-custom meaning that
                // follows occurrences, the boxes are refilled from the occurrences, and an error
                // is shown if there are none, which also sets the mode back to full layer. With no
                // map loaded, the range panel is hidden because there are no occurrences to take a
                // range from.
                cbZCustomRangeAdjustMode.Enabled = true;
                cbZDRangeAdjustMode.Enabled = true;
                
                if (SelectedZMeaning != NOOContrib3DCalcParams.ZMeaning.Custom )
                {
                    if (SelectedCELZRangeMode == NOOContrib3DCalcParams.CELZRangeMode.UseOccurrencesZRange)
                    {
                        if (CurrentOperationList != null)
                        {
                                CheckSamplesWithZExist(true, CurrentZValueRange, true);
                        }
                        else
                        {
                            panelCELRange.Visible = false;
                        }
                    }
                }
            }
            Settings_Changed(this, new EventArgs());
        }

        /// <summary>
        /// Rewrites the non-custom tab's captions with the meaning's name; for example, Year gives
        /// "Z as year" and "Use mean year". The range title depends on CurrentMode, and Custom
        /// returns at once because its tab keeps fixed captions.
        /// </summary>
        private void UpdateLabels()
        {
            if (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Custom)
                return;
            string zmeaning = "";

            switch (SelectedZMeaning)
            {
                case NOOContrib3DCalcParams.ZMeaning.Depth:
                    zmeaning = "depth";
                    break;
                case NOOContrib3DCalcParams.ZMeaning.Date_Time:
                    zmeaning = "date&time";
                    break;
                case NOOContrib3DCalcParams.ZMeaning.Year:
                    zmeaning = "year";
                    break;
                case NOOContrib3DCalcParams.ZMeaning.OtherZValue:
                    zmeaning = "other-Z";
                    break;
            }

            tabPageZnoCustom.Text = "Z as " + zmeaning;
            rbZDUseOnlyOccurrencesWithZ.Text = "Use only occurrences with " + zmeaning + " value";
            cbZDUseZIfExists.Text = "Use occurrences real " + zmeaning + " value";
            gbZDOcurrencesDefaultValues.Text = "For occurrences without " + zmeaning + " value...";
            rbZDUseMeanZ.Text = "Use mean " + zmeaning;
            if (_currentMode == Mode.VarContributionAnalysis)
                gbRangeZOpts.Text = "Z (" + zmeaning + ") range for contribution calculation ";
            else
                gbRangeZOpts.Text = "Z (" + zmeaning + ") range for NOO calculation ";
        }

        /// <summary>
        /// Validates without returning the built parameters or the message text.
        /// </summary>
        public bool CheckValidOptionsForMap(MapMacroOperationList operationList, bool showErrorMessages = true)
        {
            NOOContrib3DCalcParams p;
            string errmsg;
            return CheckValidOptionsForMap(operationList, out p, out errmsg, showErrorMessages);
        }

        /// <summary>
        /// Validates and returns the built parameters, dropping the message text.
        /// </summary>
        public bool CheckValidOptionsForMap(MapMacroOperationList operationList, out NOOContrib3DCalcParams params3d, bool showErrorMessages = true)
        {
            string errmsg;
            return CheckValidOptionsForMap(operationList, out params3d, out errmsg, showErrorMessages);
        }

        /// <summary>
        /// Full validation against operationList, in this order: occurrence Z values exist when the
        /// range follows them; the range can be read and is put in order; the custom fill-in value
        /// lies in the adjusted range; the source has a Z level inside it; and the built parameters
        /// hold samples. Each failure returns false with errmsg set, and params3d stays null unless
        /// every check passes.
        /// </summary>
        public bool CheckValidOptionsForMap(MapMacroOperationList operationList, out NOOContrib3DCalcParams params3d, out string errmsg, bool showErrorMessages = true)
        {
            params3d = null;
            errmsg = "";
            
            try
            {

                // Uses the passed list rather than the stored one and refills the range boxes.
                // This check never shows a message box or resets the range mode, and it leaves
                // errmsg for the caller.
                if (SelectedCELZRangeMode == NOOContrib3DCalcParams.CELZRangeMode.UseOccurrencesZRange)
                {
                    if (!CheckSamplesWithZExist(operationList, true, SelectedZMeaning, CurrentZValueRange, false, out errmsg, false))
                        return false;
                }

                // A reversed range is swapped in the controls themselves, so the user sees the
                // corrected order. Any exception here or above, such as from a date box the mask
                // leaves incomplete, lands in the catch.
                if (ActiveCELRangeZMin > ActiveCELRangeZMax)
                {
                    var tmove = ActiveCELRangeZMin;
                    ActiveCELRangeZMin = ActiveCELRangeZMax;
                    ActiveCELRangeZMax = tmove;
                }                
            }
            catch
            {
                if (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Date_Time)
                {
                    errmsg = "Error: selected Z range is not valid. Please check range values and date&time format";
                }
                else
                {
                    errmsg = "Error: selected range is not valid.  Please check range values.";
                }

                if (showErrorMessages)
                {
                    MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }

            // Only modes that use a custom Z need the value inside the range, and it is tested
            // against the adjusted range the calculation will use.
            if (!CheckCustomZValue(ref errmsg, showErrorMessages))
                return false;

            // At least one Z level of the source must fall inside the adjusted range. Example:
            // with levels 0, 10, 50 and 100 and an adjusted range of 20 to 40, none qualifies and
            // validation fails.
            if (!CurrentZDimensionList.Exists(v => this.AdjustedSelectedZRange.Contains(v)))
            {
                errmsg = "Error: The currently selected environmental data does not contains data within the selected Z range.";
                if (showErrorMessages)
                {
                    MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
            // Contribution mode also passes the layer-selection mode, the raster set and the
            // habitat mask; the kernel parameters take only the Z settings.
            if (CurrentMode == Mode.VarContributionAnalysis)
            {
                params3d = NOOContrib3DCalcParams.GetContrib3DCalcParams(
                                                    operationList,
                                                    SelectedZMeaning,
                                                    SelectedSamplesZValueModes,
                                                    AdjustedSelectedZRange,
                                                    SelectedZCustomValue,
                                                    ContribLayerSelectionMode,
                                                    Current3DRasterSet,
                                                    ApplyMaskToContribVars);
            }
            else
            {
                params3d = NOOContrib3DCalcParams.GetKernel3DCalcParams(
                                                        operationList,
                                                        SelectedZMeaning,
                                                        SelectedSamplesZValueModes,
                                                        AdjustedSelectedZRange,
                                                        SelectedZCustomValue);
            }

            // An empty sample list still fails, for example when every occurrence with Z lies
            // outside the range.
            if (params3d.FullSamplesList == null || params3d.FullSamplesList.Count == 0)
            {
                params3d = null;
                errmsg = "Error: this map doesn't contain occurrences with Z value, or no occurrences have Z values into the selected Z range.";
                if (showErrorMessages)
                {
                    MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// With a mode that uses a custom Z, the value must read (a date and time when Z is one) and lie
        /// inside the adjusted Z range; otherwise errmsg tells why, shown too when showErrorMessages.
        /// </summary>
        private bool CheckCustomZValue(ref string errmsg, bool showErrorMessages)
        {
            if (!NOOContrib3DCalcParams.UseCustomValue(SelectedSamplesZValueModes))
                return true;
            double customZ;
            try
            {
                customZ = SelectedZCustomValue;
            }
            catch
            {
                errmsg = "Error: selected custom Z value is not valid. Please check the date&time format";
                if (showErrorMessages)
                {
                    MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
            if (!this.AdjustedSelectedZRange.Contains(customZ))
            {
                errmsg = "Error: Selected custom Z value is out of the selected Z range for NOO calculation.";
                if (showErrorMessages)
                {
                    MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same range, custom-value and Z-level checks as CheckValidOptionsForMap, for use
        /// without a map: no occurrence check runs and no parameters are built.
        /// </summary>
        public bool CheckValidRangesWithoutMap(out string errmsg, bool showErrorMessages = true)
        {
            errmsg = "";

            try
            {
                if (ActiveCELRangeZMin > ActiveCELRangeZMax)
                {
                    var tmove = ActiveCELRangeZMin;
                    ActiveCELRangeZMin = ActiveCELRangeZMax;
                    ActiveCELRangeZMax = tmove;
                }
            }
            catch
            {
                if (SelectedZMeaning == NOOContrib3DCalcParams.ZMeaning.Date_Time)
                {
                    errmsg = "Error: selected Z range is not valid. Please check range values and date&time format";
                }
                else
                {
                    errmsg = "Error: selected range is not valid.  Please check range values.";
                }

                if (showErrorMessages)
                {
                    MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }

            if (!CheckCustomZValue(ref errmsg, showErrorMessages))
                return false;

            if (!CurrentZDimensionList.Exists(v => this.AdjustedSelectedZRange.Contains(v)))
            {
                errmsg = "Error: The currently selected environmental data does not contains data within the selected Z range.";
                if (showErrorMessages)
                {
                    MessageBoxWF.Show(this, errmsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds contribution parameters from the current settings with the caller's dataset
        /// instead of the stored one. It runs none of the checks in CheckValidOptionsForMap.
        /// </summary>
        public NOOContrib3DCalcParams GetContribCalcParams(
                MapMacroOperationList operationList,
                Raster3DDataset raster3DDataset)
        {
            NOOContrib3DCalcParams p3D = NOOContrib3DCalcParams.GetContrib3DCalcParams(
                                                            operationList,
                                                            SelectedZMeaning,
                                                            SelectedSamplesZValueModes,
                                                            AdjustedSelectedZRange,
                                                            SelectedZCustomValue,
                                                            ContribLayerSelectionMode,
                                                            raster3DDataset,
                                                            ApplyMaskToContribVars);
            return p3D;
        }

        private void cbZDUseMeanEnvValues_CheckedChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        /// <summary>
        /// The remaining value handlers only report the change to listeners.
        /// </summary>
        private void nudZDZCustomValue_ValueChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void nudZDMinZ_ValueChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void nudZDMaxZ_ValueChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void cbZDRangeAdjustMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void rbContribUseOnlyLayersWithOccurrences_CheckedChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void rbContribUseAllLayers_CheckedChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void tbZMaxDate_MaskInputRejected(object sender, MaskInputRejectedEventArgs e)
        {

        }

        private void tbZMinDate_TextChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void tbZMaxDate_TextChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void nudZCustomZCustomValue_ValueChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void nudZCustomMinZ_ValueChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void nudZCustomMaxZ_ValueChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        private void cbMaskVariables_CheckedChanged(object sender, EventArgs e)
        {
            Settings_Changed(this, new EventArgs());
        }

        /// <summary>
        /// The layer selection group is disabled only while mean environmental values fill in Z and
        /// real Z values are off. It is re-evaluated only when this radio changes.
        /// </summary>
        private void rbZDUseMeanEnvValues_CheckedChanged(object sender, EventArgs e)
        {
            if (rbZDUseMeanEnvValues.Checked && !cbZDUseZIfExists.Checked)
            {
                gbLayerSelection.Enabled = false;
            }
            else
            {
                gbLayerSelection.Enabled = true;
            }
            Settings_Changed(this, new EventArgs());
        }

        /// <summary>
        /// Typed delegates for the Invoke calls in the bool and double getters.
        /// </summary>
        private delegate bool boolPropDelegate();
        private delegate double doublePropDelegate();       
    }
}
