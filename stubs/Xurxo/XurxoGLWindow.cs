// Stands for: Xurxo OpenGL scene engine — the window, cameras, render passes and render states.
// Plain stand-in that draws nothing: it keeps the scene the code builds (objects, passes, cameras,
// projection planes), but Render() and GetFramebufferAsBitmap() report that they cannot render
// (XurxoRenderException), which is the failure the callers check for before using their GDI+ path.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Xurxo
{
    /// <summary>Thrown by the stand-in wherever a picture would have to be rendered.</summary>
    public class XurxoRenderException : NotSupportedException
    {
        public XurxoRenderException()
            : base("No OpenGL renderer: the Xurxo stand-in cannot render a picture") { }
    }

    public enum XuWorldObjectType { WO_Default, TransformableStatic }

    /// <summary>The control that hosts the GL window (a plain UserControl here).</summary>
    public class XuUserControl : UserControl
    {
        public XuUserControl() { }
    }

    /// <summary>Camera list; Add returns the index of the new camera.</summary>
    public class CameraList : List<ZoomCam>
    {
        public new int Add(ZoomCam cam)
        {
            base.Add(cam);
            return Count - 1;
        }
    }

    public class XurxoGLWindow : IDisposable
    {
        private readonly Dictionary<long, GeoObject3D> objects = new Dictionary<long, GeoObject3D>();
        private readonly Dictionary<long, XuWorldObjectType> objectTypes = new Dictionary<long, XuWorldObjectType>();
        private long nextId = 0;
        private float left = -1, right = 1, down = -1, up = 1;

        public float g_FarClippintPlane;
        public float g_NearClippintPlane;
        public JColor ClearColor;
        public List<RenderPass> RenderPasses = new List<RenderPass>();
        public CameraList g_Cameras = new CameraList();
        public int g_CamCur;

        public XurxoGLWindow(UserControl renderControl, UserControl inputControl, bool doubleBuffer, bool stereo) { }

        public long AddGeoObject3D(GeoObject3D gob, XuWorldObjectType type)
        {
            lock (objects)
            {
                long id = nextId++;
                objects[id] = gob;
                objectTypes[id] = type;
                return id;
            }
        }

        public void ReplaceGeoObject3D(long id, GeoObject3D gob, XuWorldObjectType type)
        {
            lock (objects)
            {
                objects[id] = gob;
                objectTypes[id] = type;
            }
        }

        /// <summary>Sets the orthogonal projection; the four planes are kept for screen/map conversions.</summary>
        public void EnableOrthogonalProjection(float left, float right, float down, float up)
        {
            this.left = left;
            this.right = right;
            this.down = down;
            this.up = up;
        }

        public float OrthogonalLeftClippingPlane { get { return left; } }
        public float OrthogonalRightClippingPlane { get { return right; } }
        public float OrthogonalUpClippingPlane { get { return up; } }
        public float OrthogonalDownClippingPlane { get { return down; } }

        public void ResizeGL(int width, int height) { }

        public void Render()
        {
            throw new XurxoRenderException();
        }

        public Bitmap GetFramebufferAsBitmap()
        {
            throw new XurxoRenderException();
        }

        public void Dispose()
        {
            lock (objects) { objects.Clear(); objectTypes.Clear(); }
            RenderPasses.Clear();
        }
    }

    public class ZoomCam
    {
        private readonly JPoint Position;
        private readonly float Distance, Angle1, Angle2;
        private readonly XurxoGLWindow Window;

        public ZoomCam(JPoint position, float distance, float angle1, float angle2, XurxoGLWindow window)
        {
            Position = position;
            Distance = distance;
            Angle1 = angle1;
            Angle2 = angle2;
            Window = window;
        }
    }

    public enum OpenGLStencilFunction { Always, Equal }
    public enum OpenGLStencilOP { Keep }

    public class RenderStates
    {
        public bool ClearStencilBuffer, WriteToColorBuffer, WriteToDepthBuffer, WriteToScencilBuffer;
        public bool Blending, DepthTest, StencilTest, UseLightning;
        public int StencilRef, StencilMask;
        public OpenGLStencilFunction StencilFunction;
        public OpenGLStencilOP StencilOPFail, StencilOPZFail, StencilOPZPass;
    }

    public class RenderPass
    {
        public List<GeoObject3D> ObjectList = new List<GeoObject3D>();
        public RenderStates RenderStates;
    }

    /// <summary>Engine log switches.</summary>
    public static class J
    {
        public static bool WriteToFile;
        public static bool WriteToConsole;
    }
}
