/*
 * Configures kernel-density smoothing options and builds OpenGL render passes that draw a
 * selection geometry onto a XurxoGLWindow. KernelSmoothOptions keeps its settings in backing
 * fields, and setters of settings that change the computed result set Recalculate, which in turn
 * fires HullParamsModified. Each of the four selection classes holds a lazily created root
 * GeoObject3D whose sub-objects are added and removed by id. On Prepare they append passes to the
 * window's RenderPasses list and record them, so RemoveFullSelection can take them out again.
 * River and land selections gate the final colored pass with a stencil test for the value 1
 * written by earlier stencil-only passes, while sea and object selections draw directly with depth
 * testing.
 */
using System;
using System.Collections.Generic;
using Xurxo;

namespace TorleNo
{
    /// <summary>
    /// Plain data holder: DensityMatrix is a two-dimensional grid and the other fields are scalars
    /// stored alongside it. SmoothCorrectionFactor starts at 1 unless assigned.
    /// </summary>
    public class KernelSmoothingResult
    {
        public int AnchoCeldaMinutos;
        public double[,] DensityMatrix;
        public double MinimalDensityAtPresenceThreshold;
        public double Bandwidth;
        public double SmoothCorrectionFactor = 1;
    }

    /// <summary>
    /// Most setters compare the new value with the stored one and set Recalculate only when they
    /// differ, so assigning the same value again raises no event. Operation, VisualStenciling and
    /// the public fields never touch Recalculate.
    /// </summary>
    public class KernelSmoothOptions
    {
        public enum MapsToInclude { OnlySampleMaps, AllMaps }
        public MapsToInclude mapsToInclude;

        /// <summary>
        /// Both defaults are 5, so the constructor gives CellSizeMinutes a value of 5 in 32-bit and
        /// 64-bit processes alike.
        /// </summary>
        public const int DefaultCellSizeMinutes64B = 5;
        public const int DefaultCellSizeMinutes32B = 5;

        /// <summary>
        /// Runs the CellSizeMinutes setter, moving it from the field's initial 1 to 5. That sets
        /// Recalculate, but no handler can be attached during construction, so nobody sees the
        /// event.
        /// </summary>
        public KernelSmoothOptions()
        {
            if (Environment.Is64BitProcess)
            {
                this.CellSizeMinutes = DefaultCellSizeMinutes64B;
            }
            else
            {
                this.CellSizeMinutes = DefaultCellSizeMinutes32B;
            }
        }

        /// <summary>
        /// Raised by RaiseOptionsModifiedEvent on every assignment to Recalculate, with the current
        /// Recalculate value as the bool argument.
        /// </summary>
        public event ModifiedEventHandler HullParamsModified;
        public delegate void ModifiedEventHandler(object sender, bool modified);

        /// <summary>
        /// Explicit numbers fix each member's integer value, so casts to and from int map 0 to 3 in
        /// the listed order.
        /// </summary>
        public enum OperationType { DensityMap = 0, DensityHullSimulation = 1, AddDensityHull =2, ReplaceByDensityHull =3 }
        public enum VisualStencil { None = 0, Habitat = 1, Presence = 2 }


        /// <summary>
        /// Defaults: hull simulation mode, a recalculation pending, presence cutting and duplicate
        /// avoidance on, and Habitat stenciling.
        /// </summary>
        private OperationType _Operation = OperationType.DensityHullSimulation;
        protected bool _Recalculate = true;
        private bool _CutOnMinimalPresence = true;
        private bool _AvoidDuplicatedSamples = true;
        private VisualStencil _VisualStenciling = VisualStencil.Habitat;

        /// <summary>
        /// Starts at 1, but the constructor always replaces it with one of the default cell sizes.
        /// </summary>
        private int _CellSizeMinutes = 1;
        private double _SmoothCorrectionFactor = 1;

        private double _ManualBandWith = 0;
        private bool _ForceManualBandwith = false;

        public bool ForceManualBandwith
        {
            get { return _ForceManualBandwith; }
            set {
                // Recalculate is set before the field is stored, so a HullParamsModified handler
                // that reads ForceManualBandwith during this call still sees the previous value.
                // The other flagging setters use the same order.
                if (_ForceManualBandwith!=value) Recalculate = true;
                _ForceManualBandwith = value;
            }
        }

        public double ManualBandWith
        {
            get { return _ManualBandWith; }
            set {
                // The check is exact double inequality, so even a change in the last bit flags a
                // recalculation. Because NaN never equals itself, assigning NaN flags one every
                // time, even if the field already holds NaN.
                if (_ManualBandWith != value) Recalculate = true;
                _ManualBandWith = value;
            }
        }


        public double SmoothCorrectionFactor
        {
            get { return _SmoothCorrectionFactor; }
            set {
                // Same exact comparison as ManualBandWith: 1.0 to 1.0 does nothing, and 1.0 to 1.5
                // sets Recalculate before storing 1.5.
                if (_SmoothCorrectionFactor != value) Recalculate = true;
                _SmoothCorrectionFactor = value;
            }
        }

        public bool AvoidDuplicatedSamples
        {
            get
            {
                return _AvoidDuplicatedSamples;
            }
            set
            {
                // Toggling true to false, or false to true, flags a recalculation. Assigning the
                // current value does not.
                if (_AvoidDuplicatedSamples != value) Recalculate = true;
                _AvoidDuplicatedSamples = value;
            }
        }

        public int CellSizeMinutes
        {
            get { return _CellSizeMinutes; }
            set {
                // With the value at 5, assigning 5 does nothing. Assigning 10 sets Recalculate to
                // true, which fires HullParamsModified(this, true), and only then stores 10.
                if (_CellSizeMinutes != value) Recalculate = true;
                _CellSizeMinutes = value;
            }
        }

        /// <summary>
        /// There is no change check here, unlike the other setters. Every assignment fires the
        /// event, including setting false or repeating the current value, so a consumer that clears
        /// the flag after recomputing also gets a notification carrying false.
        /// </summary>
        public bool Recalculate
        {
            get { return _Recalculate; }
            set
            {
                _Recalculate = value;
                RaiseOptionsModifiedEvent();
            }
        }

        /// <summary>
        /// Protected and virtual, so a subclass can override it. It passes the stored flag rather
        /// than a parameter, so the argument always matches Recalculate at the moment of the call.
        /// </summary>
        protected virtual void RaiseOptionsModifiedEvent()
        {
            if (HullParamsModified != null) HullParamsModified(this, _Recalculate);
        }

        /// <summary>
        /// Returns true for DensityMap and DensityHullSimulation, and false for AddDensityHull and
        /// ReplaceByDensityHull.
        /// </summary>
        public bool IsSimulation()
        {
            return (Operation == OperationType.DensityHullSimulation || Operation == OperationType.DensityMap);
        }

        /// <summary>
        /// Changing Operation neither sets Recalculate nor raises HullParamsModified.
        /// </summary>
        public OperationType Operation
        {
            get { return this._Operation; }
            set { this._Operation = value; }
        }

        public bool CutOnMinimalPresence
        {
            get { return _CutOnMinimalPresence; }
            // Follows the same change-then-flag pattern as the other flagging setters, written on
            // one line.
            set { if (_CutOnMinimalPresence != value) Recalculate = true; _CutOnMinimalPresence = value; }
        }

        /// <summary>
        /// Like Operation, changing this raises no event and leaves Recalculate alone.
        /// </summary>
        public VisualStencil VisualStenciling
        {
            get { return this._VisualStenciling; }
            set { this._VisualStenciling = value; }
        }

        /// <summary>
        /// Public fields with no setter logic, so changing them raises no event.
        /// </summary>
        public int VisualRasterTransparency = 255;

        public bool ShowColorScale = true;
        public int ScaleFontSize = 15;

    }

    /// <summary>
    /// Stencil-masked selection made of an eraser pass, a grounds pass, an optional exclude pass
    /// and the colored selection pass. Island data is rejected.
    /// </summary>
    public class RiverLakePolygonSelection : PolygonSelection
    {
        /// <summary>
        /// Root container for all selected sub-objects. It is null until AddSelectionObject or the
        /// SelectionObject setter supplies one, and RemoveFullSelection resets it to null.
        /// </summary>
        private GeoObject3D _SelectionObject;

        /// <summary>
        /// Passes this instance has added to the window, kept so RemoveFullSelection removes
        /// exactly these from m_XuGL.RenderPasses.
        /// </summary>
        List<RenderPass> RenderPassList;

        public RiverLakePolygonSelection()
        {
            RenderPassList = new List<RenderPass>();
            this._SelectionObject = null;
        }

        public GeoObject3D SelectionObject
        {
            get { return _SelectionObject; }
            set { _SelectionObject = value; }
        }

        public long AddSelectionObject(GeoObject3D selection)
        {
            // Creates the root on first use, named "Root" plus this instance's hash code, then
            // returns the id from addSubObject. RemoveSelection takes that id later.
            if (_SelectionObject == null) _SelectionObject = new GeoObject3D("Root" + this.GetHashCode().ToString());
            return _SelectionObject.addSubObject(selection);
        }

        public void RemoveSelection(IEnumerable<long> data)
        {
            // Precondition: a root must exist. Before any AddSelectionObject, or after
            // RemoveFullSelection, _SelectionObject is null and the first id throws
            // NullReferenceException. An empty sequence does nothing.
            foreach (long id in data) _SelectionObject.RemoveSubObject(id);
        }

        /// <summary>
        /// Removes only the passes recorded in RenderPassList, then forgets them and drops the
        /// root. A later Prepare therefore returns early until a new object is added.
        /// </summary>
        public void RemoveFullSelection(XurxoGLWindow m_XuGL)
        {
            foreach (RenderPass rp in RenderPassList) m_XuGL.RenderPasses.Remove(rp);
            RenderPassList.Clear();
            _SelectionObject = null;
        }

        /// <summary>
        /// Shortcut for the three-argument form with no exclusion data.
        /// </summary>
        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData)
        {
            Prepare(m_XuGL, BaseData, null);
        }

        public void EraserPass(XurxoGLWindow m_XuGL)
        {
            // Rectangle spanning x from -180 to 180 and y from -90 to 90. The pass draws it into
            // the stencil only, with reference 0 and mask 1, while color and depth writes are off.
            JPoint[] pointsEraser = new JPoint[4]{new JPoint(-180,-90,0),new JPoint(-180,90,0),new JPoint(180,90,0),new JPoint(180,-90,0)};

            JPolygon poly = new JPolygon(pointsEraser);
            GPolygon ErasePolygon = new GPolygon("Eraser", poly, new JColor(System.Drawing.Color.White));

            GeoObject3D ErasePolygon3D = ErasePolygon.ToGeoObject3D();

            RenderPass EraserPass = new RenderPass();
            EraserPass.ObjectList.Add(ErasePolygon3D);
            EraserPass.RenderStates = new RenderStates();
            EraserPass.RenderStates.ClearStencilBuffer = true;
            EraserPass.RenderStates.StencilFunction = OpenGLStencilFunction.Always;
            EraserPass.RenderStates.StencilRef = 0;
            EraserPass.RenderStates.StencilMask = 1;
            EraserPass.RenderStates.WriteToColorBuffer = false;
            EraserPass.RenderStates.WriteToDepthBuffer = false;
            EraserPass.RenderStates.WriteToScencilBuffer = true;
            EraserPass.RenderStates.Blending = false;
            EraserPass.RenderStates.DepthTest = false;
            EraserPass.RenderStates.StencilTest = true;
            EraserPass.RenderStates.UseLightning = false;

            // The pass goes both into the window and into RenderPassList, so RemoveFullSelection
            // takes it out as well.
            m_XuGL.RenderPasses.Add(EraserPass);
            RenderPassList.Add(EraserPass);
        }


        /// <summary>
        /// Adds eraser, grounds, optional exclude and selection passes to the window in that order.
        /// The selection pass is last, so its stencil test sees what the stencil-writing passes
        /// before it left.
        /// </summary>
        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData)
        {
            // Without a selection root nothing is added, and RenderPassList keeps its previous
            // entries.
            if (this._SelectionObject == null) return;

            // Clearing the list does not take earlier passes out of m_XuGL.RenderPasses. After
            // this, RemoveFullSelection can only remove the passes created from here on.
            RenderPassList.Clear();
            EraserPass(m_XuGL);   
           
            //MAKE GROUNDS MASK
            RenderPass GroundsPass = new RenderPass();
            // BaseData must not be null, or the foreach throws NullReferenceException. An empty
            // array still yields a grounds pass, with no objects.
            foreach (GeoObject3D go in BaseData)
            {
                GroundsPass.ObjectList.Add(go);
            }

            // Stencil only, with function Always, reference 1 and mask 1, the same reference and
            // mask the selection pass compares with. ClearStencilBuffer is set on this pass.
            GroundsPass.RenderStates = new RenderStates();
            GroundsPass.RenderStates.ClearStencilBuffer = true;
            GroundsPass.RenderStates.StencilFunction = OpenGLStencilFunction.Always;
            GroundsPass.RenderStates.StencilRef = 1;
            GroundsPass.RenderStates.StencilMask = 1;
            GroundsPass.RenderStates.WriteToColorBuffer = false;
            GroundsPass.RenderStates.WriteToDepthBuffer = false;
            GroundsPass.RenderStates.WriteToScencilBuffer = true;
            GroundsPass.RenderStates.Blending = false;
            GroundsPass.RenderStates.DepthTest = false;
            GroundsPass.RenderStates.StencilTest = true;
            GroundsPass.RenderStates.UseLightning = false;

            m_XuGL.RenderPasses.Add(GroundsPass);

            //MAKE EXCLUDE MASK
            RenderPass ExcludePass = null;
            // Exclusion is optional. When given, its shapes draw after the grounds and before the
            // selection, stencil only, with reference 0 and mask 0.
            if (ExcludeData != null)
            {
                ExcludePass = new RenderPass();
                foreach (GeoObject3D go in ExcludeData)
                {
                    ExcludePass.ObjectList.Add(go);
                }

                ExcludePass.RenderStates = new RenderStates();
                ExcludePass.RenderStates.ClearStencilBuffer = false;
                ExcludePass.RenderStates.StencilFunction = OpenGLStencilFunction.Always;
                ExcludePass.RenderStates.StencilRef = 0;
                ExcludePass.RenderStates.StencilMask = 0;
                ExcludePass.RenderStates.WriteToColorBuffer = false;
                ExcludePass.RenderStates.WriteToDepthBuffer = false;
                ExcludePass.RenderStates.WriteToScencilBuffer = true;
                ExcludePass.RenderStates.Blending = false;
                ExcludePass.RenderStates.DepthTest = false;
                ExcludePass.RenderStates.StencilTest = true;
                ExcludePass.RenderStates.UseLightning = false;

                m_XuGL.RenderPasses.Add(ExcludePass);
            }

            //MAKE SELECTION
            RenderPass selectionPass = new RenderPass();
            // The pass takes the root object, so every sub-object added through AddSelectionObject
            // is drawn together.
            selectionPass.ObjectList.Add(SelectionObject);

            // Draws in color only where the stencil test Equal, reference 1, mask 1 passes. All
            // three stencil operations are Keep and stencil writes are off, so the mask is read
            // and left unchanged. Depth testing is off.
            selectionPass.RenderStates = new RenderStates();
            selectionPass.RenderStates.ClearStencilBuffer = false;
            selectionPass.RenderStates.StencilFunction = OpenGLStencilFunction.Equal;
            selectionPass.RenderStates.StencilRef = 1;
            selectionPass.RenderStates.StencilMask = 1;
            selectionPass.RenderStates.StencilOPFail = OpenGLStencilOP.Keep;
            selectionPass.RenderStates.StencilOPZFail = OpenGLStencilOP.Keep;
            selectionPass.RenderStates.StencilOPZPass = OpenGLStencilOP.Keep;
            selectionPass.RenderStates.WriteToColorBuffer = true;
            selectionPass.RenderStates.Blending = false;
            selectionPass.RenderStates.DepthTest = false;
            selectionPass.RenderStates.StencilTest = true;
            selectionPass.RenderStates.UseLightning = false;
            selectionPass.RenderStates.WriteToScencilBuffer = false;
            
            m_XuGL.RenderPasses.Add(selectionPass);  

            // Passes are recorded in the same order they were added to the window.
            if (GroundsPass!=null) RenderPassList.Add(GroundsPass);
            RenderPassList.Add(ExcludePass);
            RenderPassList.Add(selectionPass);
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData, GeoObject3D[] InlandData)
        {
            // Always throws whatever the arguments, so callers of this class must use the two- or
            // three-argument Prepare.
            throw new Exception("Error in RiverLakePolygonSelection. InlandData data is not supported");
        }
    }

    /// <summary>
    /// Stencil-masked selection like the river one, but with no eraser pass and with an extra
    /// islands pass between exclusion and selection.
    /// </summary>
    public class LandPolygonSelection : PolygonSelection
    {
        private GeoObject3D _SelectionObject;

        List<RenderPass> RenderPassList;

        public LandPolygonSelection()
        {
            RenderPassList = new List<RenderPass>();
            this._SelectionObject = null;
        }

        public GeoObject3D SelectionObject
        {
            get { return _SelectionObject; }
            set { _SelectionObject = value; }
        }

        public long AddSelectionObject(GeoObject3D selection)
        {
            if (_SelectionObject == null) _SelectionObject = new GeoObject3D("Root" + this.GetHashCode().ToString());
            return _SelectionObject.addSubObject(selection);
        }

        public void RemoveSelection(IEnumerable<long> data)
        {
            foreach (long id in data) _SelectionObject.RemoveSubObject(id);
        }

        public void RemoveFullSelection(XurxoGLWindow m_XuGL)
        {
            foreach (RenderPass rp in RenderPassList) m_XuGL.RenderPasses.Remove(rp);
            RenderPassList.Clear();
            _SelectionObject = null;
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData)
        {
            // Chains down to the four-argument form with null for the missing arrays.
            Prepare(m_XuGL, BaseData, null);
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData)
        {
            // Passes null for IslandsData, which still produces an empty islands pass.
            Prepare(m_XuGL, BaseData, ExcludeData, null);
        }

        /// <summary>
        /// Adds grounds, optional exclude, islands and selection passes in that order, and returns
        /// early with nothing added when no root exists.
        /// </summary>
        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData, GeoObject3D[] IslandsData)
        {
            if (this._SelectionObject == null) return;

            // Clearing only the local record does not remove earlier passes from the window.
            RenderPassList.Clear();
            
            //MAKE GROUNDS MASK
            RenderPass groundsPass = new RenderPass();
            // BaseData must not be null, or the foreach throws NullReferenceException.
            foreach (GeoObject3D go in BaseData)
            {
                groundsPass.ObjectList.Add(go);
            }

            // Stencil only, with function Always, reference 1, mask 1, and the stencil buffer
            // cleared for this pass. This is the reference the selection test compares with.
            groundsPass.RenderStates = new RenderStates();
            groundsPass.RenderStates.ClearStencilBuffer = true;
            groundsPass.RenderStates.StencilFunction = OpenGLStencilFunction.Always;
            groundsPass.RenderStates.StencilRef = 1;
            groundsPass.RenderStates.StencilMask = 1;
            groundsPass.RenderStates.WriteToColorBuffer = false;
            groundsPass.RenderStates.WriteToDepthBuffer = false;
            groundsPass.RenderStates.WriteToScencilBuffer = true;
            groundsPass.RenderStates.Blending = false;
            groundsPass.RenderStates.DepthTest = false;
            groundsPass.RenderStates.StencilTest = true;
            groundsPass.RenderStates.UseLightning = false;

            m_XuGL.RenderPasses.Add(groundsPass);

            //MAKE EXCLUDE MASK
            RenderPass excludePass = null;
            // Optional, and skipped entirely when ExcludeData is null. Otherwise it draws stencil
            // only with reference 0 and mask 0.
            if (ExcludeData != null)
            {
                excludePass = new RenderPass();
                foreach (GeoObject3D go in ExcludeData)
                {
                    excludePass.ObjectList.Add(go);
                }

                excludePass.RenderStates = new RenderStates();
                excludePass.RenderStates.ClearStencilBuffer = false;
                excludePass.RenderStates.StencilFunction = OpenGLStencilFunction.Always;
                excludePass.RenderStates.StencilRef = 0;
                excludePass.RenderStates.StencilMask = 0;
                excludePass.RenderStates.WriteToColorBuffer = false;
                excludePass.RenderStates.WriteToDepthBuffer = false;
                excludePass.RenderStates.WriteToScencilBuffer = true;
                excludePass.RenderStates.Blending = false;
                excludePass.RenderStates.DepthTest = false;
                excludePass.RenderStates.StencilTest = true;
                excludePass.RenderStates.UseLightning = false;

                m_XuGL.RenderPasses.Add(excludePass);
            }

            //MAKE ISLANDS MASK
            RenderPass islandsPass = new RenderPass();
            // Unlike ExcludeData, a null IslandsData still produces a pass, just with no objects,
            // so the islands pass is always added to the window.
            if (IslandsData != null)
            {
                foreach (GeoObject3D go in IslandsData)
                {
                    islandsPass.ObjectList.Add(go);
                }
            }

            // Same reference 1 and mask 1 as the grounds pass but without clearing the stencil. It
            // comes after the exclusion pass in the list.
            islandsPass.RenderStates = new RenderStates();
            islandsPass.RenderStates.ClearStencilBuffer = false;
            islandsPass.RenderStates.StencilFunction = OpenGLStencilFunction.Always;
            islandsPass.RenderStates.StencilRef = 1;
            islandsPass.RenderStates.StencilMask = 1;
            islandsPass.RenderStates.WriteToColorBuffer = false;
            islandsPass.RenderStates.WriteToDepthBuffer = false;
            islandsPass.RenderStates.WriteToScencilBuffer = true;
            islandsPass.RenderStates.Blending = false;
            islandsPass.RenderStates.DepthTest = false;
            islandsPass.RenderStates.StencilTest = true;
            islandsPass.RenderStates.UseLightning = false;

            m_XuGL.RenderPasses.Add(islandsPass);

            //MAKE SELECTION
            RenderPass selectionPass = new RenderPass();
            selectionPass.ObjectList.Add(SelectionObject);

            // Colors only where the stencil test Equal, reference 1, mask 1 passes. It keeps the
            // stencil unchanged and has depth testing off.
            selectionPass.RenderStates = new RenderStates();
            selectionPass.RenderStates.ClearStencilBuffer = false;
            selectionPass.RenderStates.StencilFunction = OpenGLStencilFunction.Equal;
            selectionPass.RenderStates.StencilRef = 1;
            selectionPass.RenderStates.StencilMask = 1;
            selectionPass.RenderStates.StencilOPFail = OpenGLStencilOP.Keep;
            selectionPass.RenderStates.StencilOPZFail = OpenGLStencilOP.Keep;
            selectionPass.RenderStates.StencilOPZPass = OpenGLStencilOP.Keep;
            selectionPass.RenderStates.WriteToColorBuffer = true;
            selectionPass.RenderStates.Blending = false;
            selectionPass.RenderStates.DepthTest = false;
            selectionPass.RenderStates.StencilTest = true;
            selectionPass.RenderStates.UseLightning = false;
            selectionPass.RenderStates.WriteToScencilBuffer = false;
                        
            m_XuGL.RenderPasses.Add(selectionPass);  

            // groundsPass is always non-null here, so it is always recorded, followed by the
            // others in window order.
            if (groundsPass!=null) RenderPassList.Add(groundsPass);
            RenderPassList.Add(excludePass);
            RenderPassList.Add(islandsPass);
            RenderPassList.Add(selectionPass);
        }
    }

    /// <summary>
    /// Draws the selection directly with depth testing and no stencil mask. Any exclusion or inland
    /// data is rejected.
    /// </summary>
    public class SeaPolygonSelection : PolygonSelection
    {
        private GeoObject3D _SelectionObject;

        List<RenderPass> RenderPassList;

        public SeaPolygonSelection()
        {
            RenderPassList = new List<RenderPass>();
            this._SelectionObject = null;
        }

        public GeoObject3D SelectionObject
        {
            get { return _SelectionObject; }
            set { _SelectionObject = value; }
        }

        public long AddSelectionObject(GeoObject3D selection)
        {
            // Same lazy root creation as the other selections. The returned id is what
            // RemoveSelection expects.
            if (_SelectionObject == null) _SelectionObject = new GeoObject3D("Root" + this.GetHashCode().ToString());
            return _SelectionObject.addSubObject(selection);
        }

        public void RemoveFullSelection(XurxoGLWindow m_XuGL)
        {
            foreach (RenderPass rp in RenderPassList) m_XuGL.RenderPasses.Remove(rp);
            RenderPassList.Clear();
            _SelectionObject = null;
        }

        public void RemoveSelection(IEnumerable<long> data)
        {
            // Needs an existing root, or it throws NullReferenceException on the first id.
            foreach (long id in data) _SelectionObject.RemoveSubObject(id);
        }

        /// <summary>
        /// BaseData is ignored. A pass is added even when no root exists, and then it holds no
        /// objects.
        /// </summary>
        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData)
        {
            RenderPassList.Clear();
            
            RenderPass SelectionPass = new RenderPass();
            if (this._SelectionObject != null) SelectionPass.ObjectList.Add(SelectionObject);

            // Depth testing on, stencil testing and stencil writes off, so the selection is drawn
            // against the depth buffer instead of a mask.
            SelectionPass.RenderStates = new RenderStates();
            SelectionPass.RenderStates.WriteToColorBuffer = true;
            SelectionPass.RenderStates.Blending = false;
            SelectionPass.RenderStates.DepthTest = true;
            SelectionPass.RenderStates.StencilTest = false;
            SelectionPass.RenderStates.UseLightning = false;
            SelectionPass.RenderStates.WriteToScencilBuffer = false;

            m_XuGL.RenderPasses.Add(SelectionPass);
            RenderPassList.Add(SelectionPass);
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData)
        {
            // Always throws, even when ExcludeData is null.
            throw new Exception("Error in SeaPolygonSelection. ExcludeData data is not supported");
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData, GeoObject3D[] InlandData)
        {
            // Always throws, even when both extra arrays are null.
            throw new Exception("Error in SeaPolygonSelection. InlandData data is not supported");
        }
    }

    /// <summary>
    /// Draws the same unmasked, depth-tested pass as the sea selection, and adds RemoveObject to
    /// remove a single id.
    /// </summary>
    public class ObjectsSelection : PolygonSelection
    {
        private GeoObject3D _SelectionObject;

        List<RenderPass> RenderPassList;

        public ObjectsSelection()
        {
            RenderPassList = new List<RenderPass>();
            _SelectionObject = null;
        }

        public GeoObject3D SelectionObject
        {
            get { return _SelectionObject; }
            set { _SelectionObject = value; }
        }

        public long AddSelectionObject(GeoObject3D selection)
        {
            if (_SelectionObject == null) _SelectionObject = new GeoObject3D("Root" + this.GetHashCode().ToString());
            return _SelectionObject.addSubObject(selection);
        }

        public void RemoveFullSelection(XurxoGLWindow m_XuGL)
        {
            foreach (RenderPass rp in RenderPassList) m_XuGL.RenderPasses.Remove(rp);
            RenderPassList.Clear();
            _SelectionObject = null;
        }

        public void RemoveSelection(IEnumerable<long> data)
        {
            // Needs an existing root, or it throws NullReferenceException. An empty sequence does
            // nothing.
            foreach (long id in data) _SelectionObject.RemoveSubObject(id);
        }

        public void RemoveObject(long idx)
        {
            // Removes the one sub-object whose id AddSelectionObject returned, and throws
            // NullReferenceException when no root exists.
            _SelectionObject.RemoveSubObject(idx);
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData)
        {
            // Only the local record is cleared, and passes already in the window stay there.
            RenderPassList.Clear();

            RenderPass SelectionPass = new RenderPass();
            // With no root, the pass is still created and added, holding no objects.
            if (this._SelectionObject != null) SelectionPass.ObjectList.Add(SelectionObject);

            // Depth testing on, stencil testing and stencil writes off: drawn against depth,
            // unmasked.
            SelectionPass.RenderStates = new RenderStates();
            SelectionPass.RenderStates.WriteToColorBuffer = true;
            SelectionPass.RenderStates.Blending = false;
            SelectionPass.RenderStates.DepthTest = true;
            SelectionPass.RenderStates.StencilTest = false;
            SelectionPass.RenderStates.UseLightning = false;
            SelectionPass.RenderStates.WriteToScencilBuffer = false;

            m_XuGL.RenderPasses.Add(SelectionPass);
            RenderPassList.Add(SelectionPass);
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData)
        {
            // Always throws, even when ExcludeData is null.
            throw new Exception("Error in ObjectsSelection. Exclude data is not supported");
        }

        public void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData, GeoObject3D[] InlandData)
        {
            // Always throws, whatever the arguments. Its message names exclude data, as in the
            // three-argument form.
            throw new Exception("Error in ObjectsSelection. Exclude data is not supported");
        }


    }
}
