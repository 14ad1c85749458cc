/*
 * Holds the settings for a hull calculation and reports edits through the HullParamsModified
 * event. Setters that count as a change raise ParamsModified only when the new value differs.
 * ParamsModified keeps the flag and fires the event on every set. Changes reported by the nested
 * KernelSmoothOptions are forwarded as changes here.
 */
namespace TorleNo
{
    //*********************************************************
    // Hulling options
    //*********************************************************
    public class HullingOptions
    {   

        /// <summary>
        /// The handler receives the sender and the current flag value.
        /// </summary>
        public delegate void ModifiedEventHandler(object sender, bool modified);
        public event ModifiedEventHandler HullParamsModified;
        /// <summary>
        /// Once set, the flag stays true until a caller sets ParamsModified to false.
        /// </summary>
        protected bool _modified = false;


        //HullMode
        private EOOCalculationMode _HullMode = EOOCalculationMode.ConcaveHull;
        private bool _IncludeAreas = false;
        private bool _IncludeSamples = true;
        private double _AlphaValue = 6;
        private ConvexConcaveHull.DistanceStyle _DistanceStyle = ConvexConcaveHull.DistanceStyle.Euclidean;
        private bool _Simulation = true;
        KernelSmoothOptions densityHullOptions = new KernelSmoothOptions();

        private bool _AddHullAsArea = false;
        private bool _SubstituteByHull = false;
        private bool _KeepOrphanSamples = true;
        /// <summary>
        /// Subscribes to the default density options so that their edits mark these options as
        /// modified.
        /// </summary>
        public HullingOptions()
        {
            densityHullOptions.HullParamsModified += new KernelSmoothOptions.ModifiedEventHandler(DensityOpsModifiedEventHandler);
        }
        public KernelSmoothOptions DensityHullOptions
        {
            get
            {
                if (densityHullOptions == null) densityHullOptions = new KernelSmoothOptions();
                return densityHullOptions;
            }
            set
            {
                // The handler is detached from the old object before the swap and attached to the
                // new one. A new delegate instance still removes the old handler, because delegate
                // equality compares target and method. Events are raised both before and after the
                // swap.
                if (densityHullOptions != value)
                {
                    densityHullOptions.HullParamsModified -= new KernelSmoothOptions.ModifiedEventHandler(DensityOpsModifiedEventHandler);
                    this.ParamsModified = true;
                    this.ParamsModified = true;
                    this.densityHullOptions = value;
                    densityHullOptions.HullParamsModified += new KernelSmoothOptions.ModifiedEventHandler(DensityOpsModifiedEventHandler);
                    this.ParamsModified = true;
                }

            }
        }
        public ConvexConcaveHull.DistanceStyle DistanceStyle
        {
            get { return _DistanceStyle;  }
            set
            {
                // The event fires before the new value is stored, so a handler that reads
                // DistanceStyle during it sees the old value. The other flagged setters follow the
                // same order.
                if (_DistanceStyle != value)
                    this.ParamsModified = true;

                this._DistanceStyle = value;

            }
        }
        /// <summary>
        /// SubstituteByHull, AddHullAsArea and Simulation store their value without setting
        /// ParamsModified, so editing them raises no event.
        /// </summary>
        public bool SubstituteByHull
        {
            get { return _SubstituteByHull; }
            set
            {
                _SubstituteByHull = value;

            }
        }
        public bool AddHullAsArea
        {
            get { return _AddHullAsArea; }
            set
            {
                _AddHullAsArea = value;
            }
        }
        public bool Simulation
        {
            get { return _Simulation; }
            set
            {
                _Simulation = value;
            }
        }
        public bool KeepOrphanSamples
        {
            get { return _KeepOrphanSamples; }
            set
            {
                if(_KeepOrphanSamples != value)
                    this.ParamsModified = true;

                _KeepOrphanSamples = value;
            }
        }
        public bool IncludeSamples
        {
            get { return _IncludeSamples; }
            set
            {
                if (_IncludeSamples != value)
                    this.ParamsModified = true;
                _IncludeSamples = value;
            }
        }
        public bool IncludeAreas
        {
            get { return _IncludeAreas; }
            set
            {
                if (_IncludeAreas != value)
                    this.ParamsModified = true;
                _IncludeAreas = value;
            }
        }
        public EOOCalculationMode HullMode
        {
            get { return this._HullMode; }
            set
            {
                if (_HullMode != value)
                    this.ParamsModified = true;
                this._HullMode = value;
            }
        }
        public double AlphaValue
        {
            get { return _AlphaValue; }
            set
            {

                if (_AlphaValue != value)
                    this.ParamsModified = true;

                this._AlphaValue = value;
            }
        }
        /// <summary>
        /// Setting false also raises the event, with modified false, which lets listeners see a
        /// reset.
        /// </summary>
        public bool ParamsModified
        {
            get { return _modified; }
            set
            {
                _modified = value;  
                RaiseOptionsModifiedEvent();
            }
        }
        /// <summary>
        /// Reads the event once and invokes it only when someone is subscribed, passing the current
        /// flag.
        /// </summary>
        protected virtual void RaiseOptionsModifiedEvent()
        {
            if (HullParamsModified != null)
                    HullParamsModified(this, _modified);
        }
        /// <summary>
        /// Only reports of a change are forwarded; a reset of the nested options leaves this flag
        /// as it is.
        /// </summary>
        protected void DensityOpsModifiedEventHandler(object sender, bool modified)
        {
            if (modified)
                this.ParamsModified = true;
        }
    }
}
