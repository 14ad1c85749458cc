/*
 * Declares what a polygon selection over a XurxoGLWindow must offer: a current selection object,
 * adding and removing selections, and Prepare overloads taking base, excluded and inland geometry
 * arrays.
 */
using System;
using System.Collections.Generic;
using Xurxo;

namespace TorleNo
{
	public interface PolygonSelection
	{
		GeoObject3D SelectionObject { get; set; }
		Int64 AddSelectionObject(GeoObject3D selection);
		void RemoveSelection(IEnumerable<Int64> data);
		void RemoveFullSelection(XurxoGLWindow m_XuGL);
		void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData);
		void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData);
		void Prepare(XurxoGLWindow m_XuGL, GeoObject3D[] BaseData, GeoObject3D[] ExcludeData, GeoObject3D[] InLandData);
	}
}
