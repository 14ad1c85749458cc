/*
 * Wraps a XurxoGLWindow bound to a WinForms control, used to draw selection polygons in an
 * orthographic longitude/latitude view and read them back as a bitmap. The constructor builds a
 * white rectangle over -180..180 by -90..90, an empty land object and a camera, then projects the
 * whole globe. SelectRegion sizes the control from pixels per degree, narrows the projection and
 * rebuilds the render passes through UpdateView. Polygons go into a down, an up or an intersect
 * selection layer, each at its own Z value. RenderPicture renders the scene and returns the
 * framebuffer; ClearSelectionObjects empties the layers and the passes.
 */
using System.Windows.Forms;
using Xurxo;
using System.Drawing;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Geometry;
using System.Threading;

namespace TorleNo
{
    public class GLRasterWindow
    {
        /// <summary>
        /// The down layer uses Z 1; the up and intersect layers share Z 5; the background rectangle
        /// sits at -1.
        /// </summary>
        private const int DownZVal = 1;
        private const int UpZVal = 5;
        private const int IntersectZVal = 5;
        XurxoGLWindow m_XuGL;
        UserControl xuUserControl1;
        ZoomCam ZoomCam1;
        int ZoomCamID;
        public GeoObject3D ObjLand = new GeoObject3D("ObjLand");
        public long ObjLandID;
        PolygonSelection SelectionsLayerDown = new SeaPolygonSelection();
        PolygonSelection SelectionsLayerUp = new SeaPolygonSelection();
        PolygonSelection SelectionsLayerIntersect = new RiverLakePolygonSelection();
        JColor PresenceColor = new JColor(Color.Red);
        string OGR2OGRPath;

        /// <summary>
        /// Renders into an existing control; OGR2OGRPath is passed on to the fallback polygon
        /// conversion.
        /// </summary>
        public GLRasterWindow(UserControl xuUserControl1, string OGR2OGRPath)
        {
            this.OGR2OGRPath = OGR2OGRPath;
            J.WriteToFile = false;
            J.WriteToConsole = false;
            this.xuUserControl1 = xuUserControl1;
            m_XuGL = new XurxoGLWindow(xuUserControl1, xuUserControl1, true, false);
            // The creating thread is kept and exposed through OwnerThread.
            OwnerThread = Thread.CurrentThread;
            m_XuGL.g_FarClippintPlane = 300;
            m_XuGL.g_NearClippintPlane = 0.01f;
            m_XuGL.ClearColor = new JColor(SystemColors.Control);
            InitMapWorld();
        }
        /// <summary>
        /// Same setup as the other constructor, but it creates its own XuUserControl to render
        /// into.
        /// </summary>
        public GLRasterWindow(string OGR2OGRPath)
        {
            this.OGR2OGRPath = OGR2OGRPath;
            J.WriteToFile = false;
            J.WriteToConsole = false;
            xuUserControl1 = new XuUserControl();
            m_XuGL = new XurxoGLWindow(xuUserControl1, xuUserControl1, true, false);
            OwnerThread = Thread.CurrentThread;
            m_XuGL.g_FarClippintPlane = 300;
            m_XuGL.g_NearClippintPlane = 0.01f;
            m_XuGL.ClearColor = new JColor(SystemColors.Control);
            InitMapWorld();
        }

        public Thread OwnerThread { get; }
        /// <summary>
        /// Disposes the GL window when finalized; any exception from that is swallowed.
        /// </summary>
        ~GLRasterWindow()
        {
            try
            {
                if (m_XuGL == null) return;
                m_XuGL.Dispose();
            }
            catch { }
        }

        private void InitMapWorld()
        {
            JColor Blanco = new JColor(Color.White);

            #region Sea
            float Depth = -1;
            JPoint A = new JPoint(-180, -90, Depth), B = new JPoint(-180, 90, Depth), C = new JPoint(180, 90, Depth), D = new JPoint(180, -90, Depth);
            GeoObject3D Sea = GeoObject3DFactory.Rect("Sea", A, B, C, D, Blanco, Blanco, Blanco, Blanco, null);
            Sea.Color = Blanco;
            Sea.ObjectTransform();
            Sea.WorldTransform();
            XuGL.AddGeoObject3D(Sea, XuWorldObjectType.TransformableStatic);
            #endregion

            ObjLandID = m_XuGL.AddGeoObject3D(ObjLand, XuWorldObjectType.TransformableStatic);

            #region ZoomCam
            // Camera at (0, 0, 61), made current so that rendering uses it.
            ZoomCam1 = new ZoomCam(new JPoint(0, 0, 61), 180, 0, 0, m_XuGL);
            ZoomCamID = m_XuGL.g_Cameras.Add(ZoomCam1);
            m_XuGL.g_CamCur = ZoomCamID;
            #endregion
            // Starts with the whole globe in view; SelectRegion narrows it later.
            m_XuGL.EnableOrthogonalProjection(-180, 180, -90, 90);
        }
        /// <summary>
        /// Control size in pixels is the degree span times PixelsPerDegree, rounded. For example,
        /// Left -10, Right 20, Up 50, Down 40 at 10 px per degree gives 300×100. Down is passed as
        /// the bottom plane and Up as the top.
        /// </summary>
        public void SelectRegion(float Left, float Right, float Up, float Down, int PixelsPerDegree)
        {
            xuUserControl1.Width = (int)Math.Round(Math.Abs((Right - Left) * PixelsPerDegree));
            xuUserControl1.Height = (int)Math.Round(Math.Abs((Down - Up) * PixelsPerDegree));
            XuGL.EnableOrthogonalProjection(Left, Right, Down, Up);
            XuGL.ResizeGL(xuUserControl1.Width, xuUserControl1.Height);
            UpdateView(new PointF(XuGL.OrthogonalLeftClippingPlane, XuGL.OrthogonalDownClippingPlane), new PointF(XuGL.OrthogonalRightClippingPlane, XuGL.OrthogonalUpClippingPlane));
        }

        /// <summary>
        /// LD and RU are not read; the method only rebuilds the render passes and then runs
        /// Application.DoEvents.
        /// </summary>
        public void UpdateView(PointF LD, PointF RU)
        {
            PrepareRender();

            Application.DoEvents();
        }

        public void PrepareRender()
        {
            // Passes are cleared first, so each call builds them again from the three layers.
            m_XuGL.RenderPasses.Clear();
            SelectionsLayerDown.Prepare(m_XuGL, null);

            SelectionsLayerUp.Prepare(m_XuGL, null);
            // The intersect layer is prepared with the down layer's selection object as its
            // argument.
            SelectionsLayerIntersect.Prepare(m_XuGL, new GeoObject3D[] { SelectionsLayerDown.SelectionObject });
        }

        public void ClearSelectionObjects()
        {
            SelectionsLayerDown.RemoveFullSelection(m_XuGL);
            SelectionsLayerUp.RemoveFullSelection(m_XuGL);
            SelectionsLayerIntersect.RemoveFullSelection(m_XuGL);
            m_XuGL.RenderPasses.Clear();
        }
        /// <summary>
        /// Returns null for a null list, otherwise the ids of the added objects. Polygons with
        /// fewer than three distinct outer points, or too small after Clean, are skipped. If
        /// anything in the first conversion throws, even while adding its objects, the second
        /// conversion runs; objects already added stay in the layer.
        /// </summary>
        IEnumerable<long> AddSelectionPolygons(IEnumerable<ExPolygonF> ExPolygonList, Color PresenceColor, PolygonSelection SelectionsLayer, float ZVal)
        {
            if (ExPolygonList != null)
            {
                List<long> pols = new List<long>();
                foreach (var ExPoly in ExPolygonList.Where(op => op.outer.Distinct().Count() > 2))
                {
                    ExPoly.Clean();
                    if (GeometryUtils.CheckAreaIsTooSmall(ExPoly))
                        continue;

                    JPolygon OurPoly = ExPoly.ToJPolygon(ZVal);
                    GPolygon OurGPoly = new GPolygon("Selection", OurPoly, PresenceColor);

                    try
                    {
                        var plys = MapPaint.ConvertPolyToGeo3dTry1(ExPoly, OurGPoly, ZVal, PresenceColor);
                        foreach (var poly in plys)
                        {
                            long PolID = SelectionsLayer.AddSelectionObject(poly);
                            pols.Add(PolID);
                        }
                    }
                    catch
                    {
                        var poly = MapPaint.ConvertPolyToGeo3dTry2(ExPoly, OurGPoly, ZVal, PresenceColor, OGR2OGRPath);
                        if (poly != null)
                        {
                            long PolID = SelectionsLayer.AddSelectionObject(poly);
                            pols.Add(PolID);
                        }
                    }
                }
                return pols;
            }
            return null;
        }
        public IEnumerable<long> FillSelectionPolygons(IEnumerable<ExPolygonF> ExPolygonList, Color PresenceColor)
        {
            return AddSelectionPolygons(ExPolygonList, PresenceColor, SelectionsLayerDown, DownZVal);
        }
        /// <summary>
        /// The work runs on a task while this thread waits in 100 ms steps and runs
        /// Application.DoEvents between them. With a timeout of 1000 the loop ends after about ten
        /// waits, and one more 100 ms wait is allowed. If the task has still not finished, it is
        /// stopped and the method returns false with result null.
        /// </summary>
        public bool FillSelectionPolygons(IEnumerable<ExPolygonF> ExPolygonList, Color PresenceColor, int timeoutMiliSeconds, out IEnumerable<long> result)
        {
            Thread currentThread = null;
            result = null;
            IEnumerable<long> resultl = null;
            bool cancelled = false;
            Task FillTask = new Task(() =>
            {
                // Kept so that the timeout path can abort the thread running the task.
                currentThread = Thread.CurrentThread;
                // TakeWhile checks cancelled before each polygon, so setting it stops the list
                // from yielding more polygons.
                resultl = AddSelectionPolygons(ExPolygonList?.TakeWhile(p => !cancelled), PresenceColor, SelectionsLayerDown, DownZVal);
            });

            FillTask.Start();
            int tout = 0;
            while(!FillTask.Wait(100)&&tout< timeoutMiliSeconds)
            {
                Application.DoEvents();
                tout += 100;
            }
            if (!FillTask.Wait(100))
            {
                // Stops further polygons first, then aborts the thread; exceptions from the abort
                // and from the final wait are swallowed.
                cancelled = true;
                try
                {
                    currentThread?.Abort();
                }
                catch { }
                try
                {
                    FillTask.Wait();
                }
                catch { }
                return false;
            }
            result = resultl;
            return true;
        }
        /// <summary>
        /// The down and up lists go to their own layers. When both lists are given, the up list is
        /// also added to the intersect layer in IntersectColor. The returned ids are discarded.
        /// </summary>
        public void FillIntersectSelectionPolygons(IEnumerable<ExPolygonF> ExPolygonListDown, Color PresenceColor1,
            IEnumerable<ExPolygonF> ExPolygonListUp, Color PresenceColor2, Color IntersectColor)
        {
            if (ExPolygonListDown != null)
            {
                AddSelectionPolygons(ExPolygonListDown, PresenceColor1, SelectionsLayerDown, DownZVal);
            }
            if (ExPolygonListUp != null)
            {
                AddSelectionPolygons(ExPolygonListUp, PresenceColor2, SelectionsLayerUp, UpZVal);
            }
            if (ExPolygonListDown != null && ExPolygonListUp != null)
            {
                AddSelectionPolygons(ExPolygonListUp, IntersectColor, SelectionsLayerIntersect, IntersectZVal);
            }
        }


        public XurxoGLWindow XuGL
        {
            get
            {
                return m_XuGL;
            }
        }

        private void Render()
        {

            m_XuGL.Render();
        }

        /// <summary>
        /// Renders the current scene, then copies the framebuffer into a new Bitmap.
        /// </summary>
        public Bitmap RenderPicture()
        {
            Render();
            return XuGL.GetFramebufferAsBitmap();
        }
    }
}
