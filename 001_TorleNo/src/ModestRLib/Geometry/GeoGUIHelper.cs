/*
 * Links screen, map and geometry representations for a map view. It merges one 3D object's vertex
 * and index data into another, and scales float points into integer Clipper points with their
 * bounding box. It also converts between control pixel coordinates and map coordinates given by
 * the GL window's orthogonal clipping planes. Map coordinates are checked against longitude and
 * latitude limits of -180..180 and -90..90. The control-based conversion overloads only read the
 * clipping planes and the control size, then pass them to the size-and-rectangle overloads that
 * hold the arithmetic.
 */
using ClipperLib;
using TorleNo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xurxo;

namespace ModestRLib.Geometry
{
    public class GeoGUIHelper
    {
        /// <summary>
        /// Appends ObNew's positions and index buffers to ObExisting in place and writes the
        /// combined vertex count to nVerticesNew. Each copied index is shifted by the old vertex
        /// count so it still addresses ObNew's vertices: with 4 existing and 3 new vertices, new
        /// index 2 becomes 6 of 7. An index above the combined count shows a message box and
        /// returns false, while the positions, vertex count and grown index array already changed
        /// stay as they are. On success ObExisting also takes ObNew's color.
        /// </summary>
        public static bool AddGeoObject3DToExisting(GeoObject3D ObExisting, GeoObject3D ObNew, ref int nVerticesNew)
        {
            // Verticies
            int nLeftVertices = ObExisting.m_VertexBuffer.m_nVertics;
            VertexBuffer VBuffLeft = ObExisting.m_VertexBuffer;
            VertexBuffer VBuffRight = ObNew.m_VertexBuffer;

            nVerticesNew = VBuffLeft.m_nVertics + VBuffRight.m_nVertics;

            // sz marks where ObNew's positions start after the resize, since Array.Resize keeps
            // the existing values at the front.
            int sz = VBuffLeft.m_Positions.Length;
            Array.Resize<float>(ref VBuffLeft.m_Positions, VBuffLeft.m_Positions.Length + VBuffRight.m_Positions.Length);
            for (int i = 0; i < VBuffRight.m_Positions.Length; i++)
            {
                VBuffLeft.m_Positions[i + sz] = VBuffRight.m_Positions[i];
            }

            VBuffLeft.m_nVertics = nVerticesNew;
            ObExisting.m_VertexBuffer = VBuffLeft;

            // IndexBuffers
            sz = ObExisting.m_IndexBuffer.Length;
            // The array grows first, and the new buffers then fill its tail starting at the old
            // length held in sz.
            Array.Resize<Xurxo.IndexBuffer>(ref ObExisting.m_IndexBuffer, ObExisting.m_IndexBuffer.Length + ObNew.m_IndexBuffer.Length);

            for (int i = 0; i < ObNew.m_IndexBuffer.Length; i++)
            {
                Xurxo.IndexBuffer ib = ObNew.m_IndexBuffer[i];
                // Indices are copied into a fresh array, so the offsetting below never touches
                // ObNew's own index arrays.
                int[] ibInd = new int[ib.m_Indices.Length];
                for (int j = 0; j < ib.m_Indices.Length; j++) ibInd[j] = ib.m_Indices[j];
                Xurxo.PrimitiveTypes PrimitiveType = ib.PrimitiveType;
                Xurxo.IndexBuffer ibNew = new Xurxo.IndexBuffer(ibInd, PrimitiveType);
                for (int iInd = 0; iInd < ibNew.m_Indices.Length; iInd++)
                {
                    ibNew.m_Indices[iInd] = ibNew.m_Indices[iInd] + nLeftVertices;
                    if (ibNew.m_Indices[iInd] > nVerticesNew)
                    {
                        System.Windows.Forms.MessageBox.Show("Error");
                        return false;
                    }
                }
                ObExisting.m_IndexBuffer[sz + i] = ibNew;
            }

            ObExisting.Color = ObNew.Color;

            return true;
        }

        /// <summary>
        /// Performs the same merge for the J object type, appending colors, normals, positions and
        /// texture coordinates as separate arrays. Unlike the other overload, it neither reports
        /// the combined count nor copies the color. The index buffers are assembled into a new
        /// array that replaces ObExisting's only after every index passes the range check. A false
        /// return therefore leaves the old index buffers in place, although the vertex arrays have
        /// already grown.
        /// </summary>
        public static bool AddGeoObject3DToExisting(JdGeoObject3D ObExisting, JdGeoObject3D ObNew)
        {
            // Verticies
            int nLeftVertices = ObExisting.m_VertexBuffer.m_nVertics;
            JdVertexBuffer VBuffLeft = ObExisting.m_VertexBuffer;
            JdVertexBuffer VBuffRight = ObNew.m_VertexBuffer;

            int nVerticesNew = VBuffLeft.m_nVertics + VBuffRight.m_nVertics;

            int sz = VBuffLeft.m_Colors.Length;
            Array.Resize<float>(ref VBuffLeft.m_Colors, VBuffLeft.m_Colors.Length + VBuffRight.m_Colors.Length);
            for (int i = 0; i < VBuffRight.m_Colors.Length; i++)
            {
                VBuffLeft.m_Colors[i + sz] = VBuffRight.m_Colors[i];
            }

            sz = VBuffLeft.m_Normals.Length;
            Array.Resize<double>(ref VBuffLeft.m_Normals, VBuffLeft.m_Normals.Length + VBuffRight.m_Normals.Length);
            for (int i = 0; i < VBuffRight.m_Normals.Length; i++) VBuffLeft.m_Normals[i + sz] = VBuffRight.m_Normals[i];

            sz = VBuffLeft.m_Positions.Length;
            Array.Resize<double>(ref VBuffLeft.m_Positions, VBuffLeft.m_Positions.Length + VBuffRight.m_Positions.Length);
            for (int i = 0; i < VBuffRight.m_Positions.Length; i++)
            {
                VBuffLeft.m_Positions[i + sz] = VBuffRight.m_Positions[i];
            }

            sz = VBuffLeft.m_TexturCoords.Length;
            Array.Resize<double>(ref VBuffLeft.m_TexturCoords, VBuffLeft.m_TexturCoords.Length + VBuffRight.m_TexturCoords.Length);
            for (int i = 0; i < VBuffRight.m_TexturCoords.Length; i++) VBuffLeft.m_TexturCoords[i + sz] = VBuffRight.m_TexturCoords[i];

            VBuffLeft.m_nVertics = nVerticesNew;
            ObExisting.m_VertexBuffer = VBuffLeft;

            // IndexBuffers
            IndexBuffer[] iBuf = new IndexBuffer[ObExisting.m_IndexBuffer.Length + ObNew.m_IndexBuffer.Length];

            // Existing index buffers are kept by reference, because their indices already address
            // the front of the merged vertex arrays.
            for (int i = 0; i < ObExisting.m_IndexBuffer.Length; i++)
            {
                IndexBuffer iBufElem = ObExisting.m_IndexBuffer[i];
                iBuf[i] = iBufElem;
            }

            for (int i = 0; i < ObNew.m_IndexBuffer.Length; i++)
            {
                IndexBuffer ib = ObNew.m_IndexBuffer[i];
                int[] ibInd = new int[ib.m_Indices.Length];
                for (int j = 0; j < ib.m_Indices.Length; j++) ibInd[j] = ib.m_Indices[j];
                PrimitiveTypes PrimitiveType = ib.PrimitiveType;
                IndexBuffer ibNew = new IndexBuffer(ibInd, PrimitiveType);

                // nLeftVertices was read before the vertex count changed, so adding it points each
                // index into the appended block.
                for (int iInd = 0; iInd < ibNew.m_Indices.Length; iInd++)
                {
                    ibNew.m_Indices[iInd] = ibNew.m_Indices[iInd] + nLeftVertices;
                    if (ibNew.m_Indices[iInd] > nVerticesNew)
                    {
                        System.Windows.Forms.MessageBox.Show("Error");
                        return false;
                    }
                }
                iBuf[ObExisting.m_IndexBuffer.Length + i] = ibNew;
            }

            ObExisting.m_IndexBuffer = iBuf;

            return true;
        }

        /// <summary>
        /// Scales by IFactor2 and casts to long, which truncates toward zero: (1.237, -1.237) with
        /// factor 100 gives (123, -123). Clipper works on integers, so the factor decides how many
        /// fractional digits survive.
        /// </summary>
        public static IntPoint PointFToIntPoint(PointF IP, long IFactor2)
        {
            return new IntPoint((long)(IP.X * IFactor2), (long)(IP.Y * IFactor2));
        }

        /// <summary>
        /// IFactor2 is converted to float before multiplying, so a factor above 2^24 can lose its
        /// low digits. Truncation works as in PointFToIntPoint.
        /// </summary>
        public static IntPoint PointDToIntPoint(PointD IP, long IFactor2)
        {
            return new IntPoint((long)(IP.x * (float)IFactor2), (long)(IP.y * (float)IFactor2));
        }

        /// <summary>
        /// Scales each JPoint's x and y as PointFToIntPoint does, ignores z, and keeps the input
        /// order. Min and Max are the per-axis extremes of the scaled integer values, collected by
        /// the check objects, so together they form the bounding box of the result.
        /// </summary>
        public static List<IntPoint> JPointArrayToI64Pg(JPoint[] Pg, out IntPoint Min, out IntPoint Max, long IFactor2)
        {
            MinCheck CheckXMin = new MinCheck(), CheckYMin = new MinCheck();
            MaxCheck CheckXMax = new MaxCheck(), CheckYMax = new MaxCheck();
            List<IntPoint> erg = new List<IntPoint>();
            for (int i = 0; i < Pg.Length; i++)
            {
                long x = (long)(Pg[i].x * IFactor2);
                long y = (long)(Pg[i].y * IFactor2);
                CheckXMin.Check(x); CheckYMin.Check(y); CheckXMax.Check(x); CheckYMax.Check(y);
                erg.Add(new IntPoint(x, y));
            }
            Min = new IntPoint((long)CheckXMin.GetMinVal(), (long)CheckYMin.GetMinVal());
            Max = new IntPoint((long)CheckXMax.GetMaxVal(), (long)CheckYMax.GetMaxVal());
            return erg;
        }

        /// <summary>
        /// Performs the same conversion and bounding box for any sequence of PointF, enumerating it
        /// once.
        /// </summary>
        public static List<IntPoint> PointFArrayToI64Pg(IEnumerable<PointF> Pg, out IntPoint Min, out IntPoint Max, long IFactor2)
        {
            MinCheck CheckXMin = new MinCheck(), CheckYMin = new MinCheck();
            MaxCheck CheckXMax = new MaxCheck(), CheckYMax = new MaxCheck();
            List<IntPoint> erg = new List<IntPoint>();
            foreach (PointF pxLoc in Pg)
            {
                long x = (long)(pxLoc.X * IFactor2);
                long y = (long)(pxLoc.Y * IFactor2);
                CheckXMin.Check(x); CheckYMin.Check(y); CheckXMax.Check(x); CheckYMax.Check(y);
                erg.Add(new IntPoint(x, y));
            }
            Min = new IntPoint((long)CheckXMin.GetMinVal(), (long)CheckYMin.GetMinVal());
            Max = new IntPoint((long)CheckXMax.GetMaxVal(), (long)CheckYMax.GetMaxVal());
            return erg;
        }

        /// <summary>
        /// Tells whether a pixel of the control lies on the visible map and within valid longitude
        /// and latitude. The pixel test lets X equal Width and Y equal Height through. The pixel is
        /// mapped linearly onto the clipping-plane rectangle, with Y flipped because screen rows
        /// grow downward. A point that leaves that rectangle or the -180..180, -90..90 range is
        /// rejected, not clamped.
        /// </summary>
        public static bool ScreenCoordsIntoMapCoords(Point Coords, Control xuUserControl1, XurxoGLWindow XuGL, CoordForPixelPositionFormat ShowCoordsForPixelMode)
        {
            if (Coords.X < 0 ||
                Coords.Y < 0 ||
                Coords.X > xuUserControl1.Width ||
                Coords.Y > xuUserControl1.Height)
                return false;

            float left = XuGL.OrthogonalLeftClippingPlane;
            float right = XuGL.OrthogonalRightClippingPlane;
            float up = XuGL.OrthogonalUpClippingPlane;
            float down = XuGL.OrthogonalDownClippingPlane;
            float width = right - left;
            float height = up - down;
            float w = xuUserControl1.Size.Width;
            float h = xuUserControl1.Size.Height;

            // fModifier picks which spot within the pixel is measured: 0 is its top-left corner,
            // 0.5 its centre and 1 its far corner. An unlisted mode behaves like the start.
            float fModifier = 0;
            switch (ShowCoordsForPixelMode)
            {
                case CoordForPixelPositionFormat.ShowCoordOfPixelStart:
                    {
                        fModifier = 0;
                        break;
                    }
                case CoordForPixelPositionFormat.ShowCoordOfPixelMiddle:
                    {
                        fModifier = 0.5f;
                        break;
                    }
                case CoordForPixelPositionFormat.ShowCoordOfPixelEnd:
                    {
                        fModifier = 1;
                        break;
                    }
                default:
                    break;
            }
            // With left -180, right 180 and a 360 pixel wide control, each pixel spans one unit,
            // so X 10 in middle mode gives -180 + 10.5 = -169.5. With down -90, up 90 and height
            // 180, Y 0 gives -90 + (180 - 0.5) = 89.5.
            float x = left + width / w * (Coords.X + fModifier);
            float y = down + height / h * (h - (Coords.Y + fModifier));
            if (x < XuGL.OrthogonalLeftClippingPlane) return false;
            if (x > XuGL.OrthogonalRightClippingPlane) return false;
            if (y > XuGL.OrthogonalUpClippingPlane) return false;
            if (y < XuGL.OrthogonalDownClippingPlane) return false;
            if (x < -180) return false;
            if (x > 180) return false;
            if (y < -90) return false;
            if (y > 90) return false;
            return true;
        }

        /// <summary>
        /// Reads the current view from the GL window's clipping planes and the control's size, then
        /// delegates the arithmetic.
        /// </summary>
        public static PointF ConvertScreenCoords2MapCoords(Control xuUserControl1, XurxoGLWindow XuGL, PointF ScreenCoords, CoordForPixelPositionFormat ShowCoordsForPixelMode)
        {
            CoordsRectangle CurrentMapBounds = new CoordsRectangle(0, 0, 0, 0);
            CurrentMapBounds.Left = XuGL.OrthogonalLeftClippingPlane;
            CurrentMapBounds.Right = XuGL.OrthogonalRightClippingPlane;
            CurrentMapBounds.Up = XuGL.OrthogonalUpClippingPlane;
            CurrentMapBounds.Down = XuGL.OrthogonalDownClippingPlane;
            var screenSize = xuUserControl1.Size;
            return ConvertScreenCoords2MapCoords(screenSize, CurrentMapBounds, ScreenCoords, ShowCoordsForPixelMode);
        }

        /// <summary>
        /// Uses the same linear mapping as ScreenCoordsIntoMapCoords, but in double and with
        /// fractional screen input. Results beyond the longitude and latitude limits are clamped,
        /// not rejected. Points outside the given bounds but inside those limits are returned as
        /// they fall. A zero screen width or height makes the scale non-finite.
        /// </summary>
        public static PointF ConvertScreenCoords2MapCoords(Size screenSize, CoordsRectangle CurrentMapBounds, PointF ScreenCoords, CoordForPixelPositionFormat ShowCoordsForPixelMode)
        {
            double left = CurrentMapBounds.Left;
            double right = CurrentMapBounds.Right;
            double up = CurrentMapBounds.Up;
            double down = CurrentMapBounds.Down;
            double width = right - left;
            double height = up - down;
            double w = screenSize.Width;
            double h = screenSize.Height;

            float fModifier = 0;
            switch (ShowCoordsForPixelMode)
            {
                case CoordForPixelPositionFormat.ShowCoordOfPixelStart:
                    {
                        fModifier = 0;
                        break;
                    }
                case CoordForPixelPositionFormat.ShowCoordOfPixelMiddle:
                    {
                        fModifier = 0.5f;
                        break;
                    }
                case CoordForPixelPositionFormat.ShowCoordOfPixelEnd:
                    {
                        fModifier = 1;
                        break;
                    }
                default:
                    break;
            }
            double x = left + width / w * (ScreenCoords.X + fModifier);
            double y = down + height / h * (h - (ScreenCoords.Y + fModifier));
            if (x < -180) x = -180;
            if (x > 180) x = 180;
            if (y < -90) y = -90;
            if (y > 90) y = 90;
            return new PointF((float)x, (float)y);
        }

        /// <summary>
        /// Reads the view the same way as the screen-to-map wrapper and delegates the arithmetic.
        /// </summary>
        public static Point ConvertMapCoords2ScreenCoords(Control xuUserControl1, XurxoGLWindow XuGL, PointF MapCoords, CoordForPixelPositionFormat ShowCoordsForPixelMode)
        {
            CoordsRectangle CurrentMapBounds = new CoordsRectangle(0, 0, 0, 0);
            CurrentMapBounds.Left = XuGL.OrthogonalLeftClippingPlane;
            CurrentMapBounds.Right = XuGL.OrthogonalRightClippingPlane;
            CurrentMapBounds.Up = XuGL.OrthogonalUpClippingPlane;
            CurrentMapBounds.Down = XuGL.OrthogonalDownClippingPlane;
            return ConvertMapCoords2ScreenCoords(xuUserControl1.Size, CurrentMapBounds, MapCoords, ShowCoordsForPixelMode);
        }

        /// <summary>
        /// Inverts ConvertScreenCoords2MapCoords by subtracting the left or lower bound and
        /// dividing by map units per pixel. It then flips Y and removes the same pixel offset
        /// before rounding. Continuing the earlier example, -169.5 maps back to 10.5 - 0.5 = 10,
        /// and 89.5 to 180 - 179.5 - 0.5 = 0. Results are not clamped, so map points outside the
        /// view give pixels outside the control.
        /// </summary>
        public static Point ConvertMapCoords2ScreenCoords(Size screenSize, CoordsRectangle CurrentMapBounds, PointF MapCoords, CoordForPixelPositionFormat ShowCoordsForPixelMode)
        {
            double left = CurrentMapBounds.Left;
            double right = CurrentMapBounds.Right;
            double up = CurrentMapBounds.Up;
            double down = CurrentMapBounds.Down;
            double width = right - left;
            double height = up - down;
            double w = screenSize.Width;
            double h = screenSize.Height;

            float fModifier = 0;
            switch (ShowCoordsForPixelMode)
            {
                case CoordForPixelPositionFormat.ShowCoordOfPixelStart:
                    {
                        fModifier = 0;
                        break;
                    }
                case CoordForPixelPositionFormat.ShowCoordOfPixelMiddle:
                    {
                        fModifier = 0.5f;
                        break;
                    }
                case CoordForPixelPositionFormat.ShowCoordOfPixelEnd:
                    {
                        fModifier = 1;
                        break;
                    }
                default:
                    break;
            }
            // Math.Round rounds half to even by default, so a value exactly halfway, such as 2.5,
            // becomes 2.
            int x = (int)Math.Round((MapCoords.X - left) / (width / w) - fModifier);
            int y = (int)Math.Round(h - (MapCoords.Y - down) / (height / h) - fModifier);
            return new Point() { X = x, Y = y };
        }

        /// <summary>
        /// Builds a 3D polygon from a 2D selection by giving every point the same Z value and
        /// keeping the point order. An empty list yields a polygon over an empty array.
        /// </summary>
        public static Xurxo.JPolygon SelectionToJPolygon(List<System.Drawing.PointF> Selection, float ZVal)
        {
            JPoint[] Pg = new JPoint[Selection.Count];
            for (int i = 0; i < Selection.Count; i++)
            {
                Pg[i] = new JPoint(Selection[i].X, Selection[i].Y, ZVal);
            }
            JPolygon erg = new JPolygon(Pg);
            return erg;
        }
    }
}
