/*
 * Writes values into a growing byte list and reads them back from an array, with a cursor passed
 * by ref that each reader moves past what it consumed. A record must be read with the same
 * sequence of calls that wrote it, because the data carries no type tags and one mismatched call
 * shifts every later read. Byte vectors, strings, string lists, object lists, double matrices and
 * PointF arrays use a count prefix. PointD uses a leading bool flag instead, and bitmaps travel as
 * PNG bytes inside a byte vector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using TorleNo;

namespace ModestRLib
{
    /// <summary>
    /// Static byte-list serializer. Every AddXXXToPack appends a value to a List of bytes and the
    /// matching ReadXXX takes it back from a byte array starting at index, leaving index just
    /// after the value. Numbers are little endian (BitConverter on x86/x64). Strings, vectors and
    /// lists start with an int count; -1 stands for null.
    /// </summary>
    public static class PackHelper
    {
        #region Add
        public static void AddIntToPack(List<byte> pack, int value)
        {
            pack.AddRange(BitConverter.GetBytes(value));
        }
        public static void AddInt16ToPack(List<byte> pack, short value)
        {
            pack.AddRange(BitConverter.GetBytes(value));
        }
        public static void AddLongToPack(List<byte> pack, long value)
        {
            pack.AddRange(BitConverter.GetBytes(value));
        }
        public static void AddDoubleToPack(List<byte> pack, double value)
        {
            pack.AddRange(BitConverter.GetBytes(value));
        }
        public static void AddBoolToPack(List<byte> pack, bool value)
        {
            pack.Add(value ? (byte)1 : (byte)0);
        }
        public static void AddByteToPack(List<byte> pack, byte value)
        {
            pack.Add(value);
        }
        public static void AddByteVectorToPack(List<byte> pack, byte[] value)
        {
            // A null array is written as the count -1 alone, so a reader can tell it from an empty
            // array, which is written as count 0 with no bytes after it.
            if (value == null)
            {
                AddIntToPack(pack, -1);
                return;
            }
            AddIntToPack(pack, value.Length);
            pack.AddRange(value);
        }
        public static void AddStringToPack(List<byte> pack, string value)
        {
            // The count written is the UTF-8 byte length, not the character length, so a character
            // outside ASCII adds more than one byte.
            AddByteVectorToPack(pack, value == null ? null : Encoding.UTF8.GetBytes(value));
        }
        public static void AddStringListToPack(List<byte> pack, List<string> value)
        {
            if (value == null)
            {
                AddIntToPack(pack, -1);
                return;
            }
            AddIntToPack(pack, value.Count);
            // Each element carries its own count, so null entries inside the list come back as
            // null.
            foreach (string s in value)
                AddStringToPack(pack, s);
        }
        public static void AddDoubleArrayToPack(List<byte> pack, double[,] value)
        {
            if (value == null)
            {
                AddIntToPack(pack, -1);
                return;
            }
            int rows = value.GetLength(0);
            int cols = value.GetLength(1);
            AddIntToPack(pack, rows);
            AddIntToPack(pack, cols);
            // Buffer.BlockCopy copies the rectangular array in row-major order. A 2 x 3 matrix
            // writes 8 header bytes and then 48 data bytes.
            byte[] raw = new byte[rows * cols * sizeof(double)];
            Buffer.BlockCopy(value, 0, raw, 0, raw.Length);
            pack.AddRange(raw);
        }
        public static void AddPointFArrayToPack(List<byte> pack, PointF[] value)
        {
            if (value == null)
            {
                AddIntToPack(pack, -1);
                return;
            }
            AddIntToPack(pack, value.Length);
            foreach (PointF p in value)
            {
                // PointF coordinates are floats, so each point takes 8 bytes, which
                // ReadPointFArray reads back as two singles.
                pack.AddRange(BitConverter.GetBytes(p.X));
                pack.AddRange(BitConverter.GetBytes(p.Y));
            }
        }
        public static void AddPointDToPack(List<byte> pack, PointD value)
        {
            // Null is marked with a bool byte instead of a count, so a null point takes 1 byte and
            // any other point takes 17.
            AddBoolToPack(pack, value != null);
            if (value == null)
                return;
            AddDoubleToPack(pack, value.X);
            AddDoubleToPack(pack, value.Y);
        }
        public static void AddObjectListToPack(List<byte> pack, byte[][] value)
        {
            if (value == null)
            {
                AddIntToPack(pack, -1);
                return;
            }
            AddIntToPack(pack, value.Length);
            foreach (byte[] b in value)
                AddByteVectorToPack(pack, b);
        }
        public static void AddBitMapToPack(List<byte> pack, Bitmap value)
        {
            if (value == null)
            {
                AddByteVectorToPack(pack, null);
                return;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                // The bitmap is stored as PNG bytes, so ReadBitMap decodes a new image from them
                // instead of getting the same object back.
                value.Save(ms, ImageFormat.Png);
                AddByteVectorToPack(pack, ms.ToArray());
            }
        }
        #endregion Add

        #region Read
        public static int ReadInt(byte[] data, ref int index)
        {
            // BitConverter uses the machine's byte order, and it throws if fewer than four bytes
            // remain after index.
            int v = BitConverter.ToInt32(data, index);
            index += sizeof(int);
            return v;
        }
        public static short ReadInt16(byte[] data, ref int index)
        {
            short v = BitConverter.ToInt16(data, index);
            index += sizeof(short);
            return v;
        }
        public static long ReadLong(byte[] data, ref int index)
        {
            long v = BitConverter.ToInt64(data, index);
            index += sizeof(long);
            return v;
        }
        public static double ReadDouble(byte[] data, ref int index)
        {
            double v = BitConverter.ToDouble(data, index);
            index += sizeof(double);
            return v;
        }
        public static bool ReadBool(byte[] data, ref int index)
        {
            // Any non-zero byte reads as true, while the writer only produces 0 or 1.
            return data[index++] != 0;
        }
        public static byte ReadByte(byte[] data, ref int index)
        {
            return data[index++];
        }
        public static byte[] ReadByteVector(byte[] data, ref int index)
        {
            int len = ReadInt(data, ref index);
            // For null, the index has already moved past the 4-byte count, which keeps the
            // following reads aligned.
            if (len < 0)
                return null;
            byte[] v = new byte[len];
            // BlockCopy throws if fewer than len bytes remain. The index has then already moved
            // past the count.
            Buffer.BlockCopy(data, index, v, 0, len);
            index += len;
            return v;
        }
        public static string ReadString(byte[] data, ref int index)
        {
            byte[] raw = ReadByteVector(data, ref index);
            return raw == null ? null : Encoding.UTF8.GetString(raw);
        }
        public static List<string> ReadStringList(byte[] data, ref int index)
        {
            int count = ReadInt(data, ref index);
            if (count < 0)
                return null;
            List<string> v = new List<string>(count);
            for (int i = 0; i < count; i++)
                v.Add(ReadString(data, ref index));
            return v;
        }
        public static double[,] ReadDoubleArray(byte[] data, ref int index)
        {
            int rows = ReadInt(data, ref index);
            if (rows < 0)
                return null;
            // The column count is read only after a non-negative row count, which matches the
            // writer, since it writes no columns for null.
            int cols = ReadInt(data, ref index);
            double[,] v = new double[rows, cols];
            int len = rows * cols * sizeof(double);
            Buffer.BlockCopy(data, index, v, 0, len);
            index += len;
            return v;
        }
        public static PointF[] ReadPointFArray(byte[] data, ref int index)
        {
            int count = ReadInt(data, ref index);
            if (count < 0)
                return null;
            PointF[] v = new PointF[count];
            for (int i = 0; i < count; i++)
            {
                // The second coordinate is read at index + 4 before the cursor moves, so the pair
                // is consumed as one 8-byte step.
                float x = BitConverter.ToSingle(data, index);
                float y = BitConverter.ToSingle(data, index + sizeof(float));
                index += 2 * sizeof(float);
                v[i] = new PointF(x, y);
            }
            return v;
        }
        public static PointD ReadPointD(byte[] data, ref int index)
        {
            // The flag byte comes first; false means the writer stored nothing else for this
            // point.
            if (!ReadBool(data, ref index))
                return null;
            double x = ReadDouble(data, ref index);
            double y = ReadDouble(data, ref index);
            return new PointD(x, y);
        }
        /// <summary>
        /// Returns each packed object as a byte[] (the caller unpacks it).
        /// </summary>
        public static IEnumerable<object> ReadObjectList(byte[] data, ref int index)
        {
            int count = ReadInt(data, ref index);
            List<object> v = new List<object>();
            // Elements keep the write order, and a null entry comes back as a null element.
            for (int i = 0; i < count; i++)
                v.Add(ReadByteVector(data, ref index));
            return v;
        }
        public static Bitmap ReadBitMap(byte[] data, ref int index)
        {
            byte[] raw = ReadByteVector(data, ref index);
            if (raw == null)
                return null;
            using (MemoryStream ms = new MemoryStream(raw))
            using (Image img = Image.FromStream(ms))
            {
                // A copy, so that the bitmap does not depend on the stream once it is closed
                return new Bitmap(img);
            }
        }
        #endregion Read
    }
}
