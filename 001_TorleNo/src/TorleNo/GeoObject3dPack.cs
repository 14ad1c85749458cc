/*
 * Turns a GeoObject3D into a flat byte array and back. Pack writes fields in a fixed order, and
 * UnPack reads them with a running offset in exactly that order, so a field added to one must be
 * added at the same place in the other. Integers and floats take four bytes each, the two flags
 * one byte each, and the name one byte per character. TestEquals compares two objects field by
 * field and throws on the first mismatch, which suits checking a round trip through Pack and
 * UnPack.
 */
using Xurxo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleNo
{
  public class GeoObject3dPack
  {
    /// <summary>
    /// Layout: front and back fill modes, the two transform flags, the name length and its bytes,
    /// the vertex count, the position count and each position, then the index-buffer count and, per
    /// buffer, its primitive type, primitive count, index count and indices. For a name "ab" the
    /// part before the vertex count is 4+4+1+1+4+2 = 16 bytes.
    /// </summary>
    public static byte[] Pack(GeoObject3D geoObject)
    {
      List<byte> datos = new List<byte>();
      // BitConverter uses the machine's byte order on both the writing and the reading side.
      datos.AddRange(BitConverter.GetBytes((int)geoObject.FillMode_Front));
      datos.AddRange(BitConverter.GetBytes((int)geoObject.FillMode_Back));

      datos.AddRange(BitConverter.GetBytes(geoObject.TransformedObject));
      datos.AddRange(BitConverter.GetBytes(geoObject.TransformedWorld));

      datos.AddRange(BitConverter.GetBytes(geoObject.m_Name.Length));
      // Convert.ToByte throws OverflowException for any character above 255, so names must stay
      // within that range; UnPack rebuilds each character from a single byte.
      datos.AddRange(geoObject.m_Name.ToCharArray().Select(op => Convert.ToByte(op)));

      datos.AddRange(BitConverter.GetBytes(geoObject.m_VertexBuffer.m_nVertics));
      datos.AddRange(BitConverter.GetBytes(geoObject.m_VertexBuffer.m_Positions.Length));
      for (int i = 0; i < geoObject.m_VertexBuffer.m_Positions.Length; i++)
      {
        datos.AddRange(BitConverter.GetBytes(geoObject.m_VertexBuffer.m_Positions[i]));
      }

      datos.AddRange(BitConverter.GetBytes(geoObject.m_IndexBuffer.Length));
      for (int i = 0; i < geoObject.m_IndexBuffer.Length; i++)
      {
        datos.AddRange(BitConverter.GetBytes((int)geoObject.m_IndexBuffer[i].PrimitiveType));
        datos.AddRange(BitConverter.GetBytes(geoObject.m_IndexBuffer[i].PrimitivesCount));
        datos.AddRange(BitConverter.GetBytes(geoObject.m_IndexBuffer[i].m_Indices.Length));
        for (int j = 0; j < geoObject.m_IndexBuffer[i].m_Indices.Length; j++)
        {
          datos.AddRange(BitConverter.GetBytes(geoObject.m_IndexBuffer[i].m_Indices[j]));
        }
      }
      return datos.ToArray();
    }
    /// <summary>
    /// Reads fields back in Pack's order, advancing position by each field's size. Data shorter
    /// than the lengths it declares makes BitConverter or the array indexing throw.
    /// </summary>
    public static GeoObject3D UnPack(byte[] datos)
    {
      GeoObject3D geoObject = new GeoObject3D("");
      int position = 0;
      geoObject.FillMode_Front = (GOB3DFillMode)BitConverter.ToInt32(datos, position);
      position += 4;
      geoObject.FillMode_Back = (GOB3DFillMode)BitConverter.ToInt32(datos, position);
      position += 4;
      geoObject.TransformedObject = BitConverter.ToBoolean(datos, position);
      position++;
      geoObject.TransformedWorld = BitConverter.ToBoolean(datos, position);
      position++;
      int nameLength = BitConverter.ToInt32(datos, position);
      position += 4;
      string nombre = "";
      for (int i = position; i < position + nameLength; i++)
      {
        nombre += Convert.ToChar(datos[i]);
      }
      geoObject.m_Name = nombre;
      position += nameLength;
      int nvertics = BitConverter.ToInt32(datos, position);
      position += 4;
      int nPosi = BitConverter.ToInt32(datos, position);
      position += 4;

      float[] posic = new float[nPosi];

      int j = 0;
      // Each float takes four bytes, so with nPosi = 3 starting at offset 20 the loop reads
      // offsets 20, 24 and 28, and the next field begins at 32.
      for (int i = position; i < nPosi * 4 + position; i += 4)
      {
        posic[j] = BitConverter.ToSingle(datos, i);
        j++;
      }
      geoObject.m_VertexBuffer.m_Positions = posic;
      geoObject.m_VertexBuffer.m_nVertics = nvertics;
      position = nPosi * 4 + position;
      int nbufferindex = BitConverter.ToInt32(datos, position);
      // With zero buffers the offset is not advanced, and m_IndexBuffer keeps whatever the
      // constructor gave it.
      if (nbufferindex > 0)
      {
        IndexBuffer[] buffers = new IndexBuffer[nbufferindex];
        position += 4;
        for (int i = 0; i < nbufferindex; i++)
        {
          PrimitiveTypes tipo = (PrimitiveTypes)BitConverter.ToInt32(datos, position);
          position += 4;
          int nprimitivecount = BitConverter.ToInt32(datos, position);
          position += 4;
          int nindices = BitConverter.ToInt32(datos, position);
          int[] indices = new int[nindices];
          position += 4;
          j = 0;
          for (int k = position; k < nindices * 4 + position; k += 4)
          {
            indices[j] = BitConverter.ToInt32(datos, k);
            j++;
          }
          position += nindices * 4;
          // Type and primitive count are set after construction, because the constructor call here
          // is given only the indices.
          buffers[i] = new IndexBuffer(indices);
          buffers[i].PrimitiveType = tipo;
          buffers[i].PrimitivesCount = nprimitivecount;
        }
        geoObject.m_IndexBuffer = buffers;
      }

      return geoObject;
    }
    /// <summary>
    /// Returns true when every checked field matches; a mismatch throws instead of returning false.
    /// Index buffers are walked by geo's count for types and counts and by geoOld's count for
    /// indices, so both objects are expected to hold the same number of buffers.
    /// </summary>
    public static bool TestEquals(GeoObject3D geoOld, GeoObject3D geo)
    {
      if (geoOld.m_Name != geo.m_Name)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      if (geoOld.FillMode_Front != geo.FillMode_Front)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      if (geoOld.FillMode_Back != geo.FillMode_Back)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      if (geoOld.m_Name != geo.m_Name)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      if (geoOld.TransformedObject != geo.TransformedObject)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      if (geoOld.TransformedWorld != geo.TransformedWorld)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      if (geoOld.m_VertexBuffer.m_nVertics != geo.m_VertexBuffer.m_nVertics)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      for (int i = 0; i < geo.m_IndexBuffer.Length; i++)
      {
        if (geoOld.m_IndexBuffer[i].PrimitiveType != geo.m_IndexBuffer[i].PrimitiveType)
          throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
        if (geoOld.m_IndexBuffer[i].PrimitivesCount != geo.m_IndexBuffer[i].PrimitivesCount)
          throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      }
      //Posiciones
      if (geo.m_VertexBuffer.m_Positions.Length != geoOld.m_VertexBuffer.m_Positions.Length)
        throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      // Positions are compared with exact float equality, which holds after a round trip because
      // the four bytes of each float are carried over unchanged.
      for (int i = 0; i < geo.m_VertexBuffer.m_Positions.Length; i++)
        if (geo.m_VertexBuffer.m_Positions[i] != geoOld.m_VertexBuffer.m_Positions[i])
          throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
      //índices
      for (int i = 0; i < geoOld.m_IndexBuffer.Length; i++)
      {
        if (geo.m_IndexBuffer[i].m_Indices.Length != geoOld.m_IndexBuffer[i].m_Indices.Length)
          throw new Exception("Error en GeoObject3dPack: pack no coincide con original");
        for (int j = 0; j < geo.m_IndexBuffer[i].m_Indices.Length; j++)
          if (geo.m_IndexBuffer[i].m_Indices[j] != geoOld.m_IndexBuffer[i].m_Indices[j])
            throw new Exception("Error en GeoObject3dPack: pack no coincide con original");

      }
      return true;
    }
  }
}
