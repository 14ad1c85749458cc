// Stands for: Microsoft.Research.Science.Data (Scientific DataSet library, netCDF provider), only the members
// the code calls: open a .nc file, its dimensions, its variables with their dimensions, metadata (attributes)
// and data as System.Array. The reading is handed on to Debian's native libnetcdf (libnetcdf.so.19) by P/Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Research.Science.Data
{
    /// <summary>The file could not be opened as a netCDF data set (or the netCDF library is missing).</summary>
    public class DataSetCreateException : Exception
    {
        public DataSetCreateException(string message, Exception inner) : base(message, inner) { }
    }

    public class Dimension
    {
        public string Name { get; }
        public int Length { get; }

        internal Dimension(string name, int length)
        {
            Name = name;
            Length = length;
        }
    }

    public class ReadOnlyDimensionList : IEnumerable<Dimension>
    {
        private readonly List<Dimension> dims;

        internal ReadOnlyDimensionList(IEnumerable<Dimension> dims) { this.dims = dims.ToList(); }

        public Dimension this[int index] { get { return dims[index]; } }

        public int Count { get { return dims.Count; } }

        public bool Contains(string name) { return dims.Any(d => d.Name == name); }

        /// <summary>Index of the dimension with that name, -1 if none.</summary>
        public int FindIndex(string name) { return dims.FindIndex(d => d.Name == name); }

        public IEnumerator<Dimension> GetEnumerator() { return dims.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Attributes (name -> value; text as string, one number as a scalar, several as an array).</summary>
    public class MetadataDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>();

        /// <summary>Name of the attribute that holds the missing (fill) value.</summary>
        public string KeyForMissingValue { get { return "_FillValue"; } }

        internal void Add(string key, object value) { items.Add(new KeyValuePair<string, object>(key, value)); }

        public object this[string key]
        {
            get
            {
                foreach (var kv in items) if (kv.Key == key) return kv.Value;
                throw new KeyNotFoundException(key);
            }
        }

        public bool ContainsKey(string key) { return items.Any(kv => kv.Key == key); }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Variable
    {
        private readonly int[] dimIds;
        private readonly int xtype;

        public string Name { get; }
        public int ID { get; }
        public ReadOnlyDimensionList Dimensions { get; }
        public MetadataDictionary Metadata { get; }
        public DataSet DataSet { get; }
        public Type TypeOfData { get { return NetCDF.ClrType(xtype); } }

        internal Variable(DataSet ds, int id, string name, int xtype, int[] dimIds, ReadOnlyDimensionList dims, MetadataDictionary metadata)
        {
            DataSet = ds;
            ID = id;
            Name = name;
            this.xtype = xtype;
            this.dimIds = dimIds;
            Dimensions = dims;
            Metadata = metadata;
        }

        /// <summary>All the values, as an array with one rank per dimension (rank 1, length 1 for a scalar).</summary>
        public Array GetData()
        {
            return NetCDF.ReadVariable(DataSet.FileName, ID, xtype, Dimensions.Select(d => d.Length).ToArray());
        }
    }

    public class VariableCollection : IEnumerable<Variable>
    {
        private readonly List<Variable> vars;

        internal VariableCollection(IEnumerable<Variable> vars) { this.vars = vars.ToList(); }

        public Variable this[string name]
        {
            get
            {
                Variable v = vars.FirstOrDefault(x => x.Name == name);
                if (v == null) throw new KeyNotFoundException("Variable " + name + " not found");
                return v;
            }
        }

        public int Count { get { return vars.Count; } }

        public bool Contains(string name) { return vars.Any(v => v.Name == name); }

        public IEnumerator<Variable> GetEnumerator() { return vars.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// Unlike the library's DataSet, which implements IDisposable and is meant to be disposed, this
    /// stub has no Dispose and keeps no file open between calls: ReadStructure and ReadVariable
    /// each open the file and close it again. It also offers no writing, where the library's
    /// Variable has PutData.
    /// </summary>
    public class DataSet
    {
        internal string FileName { get; }
        public ReadOnlyDimensionList Dimensions { get; private set; }
        public VariableCollection Variables { get; private set; }
        public MetadataDictionary Metadata { get; private set; }

        private DataSet(string fileName) { FileName = fileName; }

        /// <summary>Opens a netCDF file (read only); its structure and attributes are read at once, the data on demand.</summary>
        public static DataSet Open(string path)
        {
            try
            {
                // The path goes straight to nc_open, so the msds URIs that the library's
                // DataSet.Open accepts (such as "msds:nc?file=...") are not understood here and
                // end in a DataSetCreateException.
                DataSet ds = new DataSet(path);
                NetCDF.ReadStructure(ds, out var dims, out var vars, out var meta);
                ds.Dimensions = dims;
                ds.Variables = vars;
                ds.Metadata = meta;
                return ds;
            }
            catch (Exception e)
            {
                throw new DataSetCreateException("Cannot open " + path + " as a netCDF data set: " + e.Message, e);
            }
        }

        internal Variable NewVariable(int id, string name, int xtype, int[] dimIds, ReadOnlyDimensionList dims, MetadataDictionary meta)
        {
            return new Variable(this, id, name, xtype, dimIds, dims, meta);
        }
    }

    /// <summary>P/Invoke to the netCDF C library. The library is not thread safe: every call is made under one lock.</summary>
    internal static class NetCDF
    {
        private const string Lib = "libnetcdf.so.19";
        private const int NC_NOWRITE = 0;
        private const int NC_GLOBAL = -1;
        private const int NC_MAX_NAME = 256;
        private static readonly object libLock = new object();

        [DllImport(Lib)] private static extern int nc_open(string path, int mode, out int ncid);
        [DllImport(Lib)] private static extern int nc_close(int ncid);
        [DllImport(Lib)] private static extern IntPtr nc_strerror(int status);
        [DllImport(Lib)] private static extern int nc_inq(int ncid, out int ndims, out int nvars, out int ngatts, out int unlimdimid);
        [DllImport(Lib)] private static extern int nc_inq_dimids(int ncid, out int ndims, int[] dimids, int include_parents);
        [DllImport(Lib)] private static extern int nc_inq_dim(int ncid, int dimid, StringBuilder name, out UIntPtr len);
        [DllImport(Lib)] private static extern int nc_inq_varids(int ncid, out int nvars, int[] varids);
        [DllImport(Lib)] private static extern int nc_inq_var(int ncid, int varid, StringBuilder name, out int xtype, out int ndims, int[] dimids, out int natts);
        [DllImport(Lib)] private static extern int nc_inq_varnatts(int ncid, int varid, out int natts);
        [DllImport(Lib)] private static extern int nc_inq_attname(int ncid, int varid, int attnum, StringBuilder name);
        [DllImport(Lib)] private static extern int nc_inq_att(int ncid, int varid, string name, out int xtype, out UIntPtr len);
        [DllImport(Lib)] private static extern int nc_get_att_text(int ncid, int varid, string name, byte[] value);
        [DllImport(Lib)] private static extern int nc_get_att_schar(int ncid, int varid, string name, sbyte[] value);
        [DllImport(Lib)] private static extern int nc_get_att_uchar(int ncid, int varid, string name, byte[] value);
        [DllImport(Lib)] private static extern int nc_get_att_short(int ncid, int varid, string name, short[] value);
        [DllImport(Lib)] private static extern int nc_get_att_ushort(int ncid, int varid, string name, ushort[] value);
        [DllImport(Lib)] private static extern int nc_get_att_int(int ncid, int varid, string name, int[] value);
        [DllImport(Lib)] private static extern int nc_get_att_uint(int ncid, int varid, string name, uint[] value);
        [DllImport(Lib)] private static extern int nc_get_att_longlong(int ncid, int varid, string name, long[] value);
        [DllImport(Lib)] private static extern int nc_get_att_ulonglong(int ncid, int varid, string name, ulong[] value);
        [DllImport(Lib)] private static extern int nc_get_att_float(int ncid, int varid, string name, float[] value);
        [DllImport(Lib)] private static extern int nc_get_att_double(int ncid, int varid, string name, double[] value);
        [DllImport(Lib)] private static extern int nc_get_att_string(int ncid, int varid, string name, IntPtr[] value);
        [DllImport(Lib)] private static extern int nc_free_string(UIntPtr len, IntPtr[] data);
        [DllImport(Lib)] private static extern int nc_get_var_text(int ncid, int varid, byte[] value);
        [DllImport(Lib)] private static extern int nc_get_var_schar(int ncid, int varid, sbyte[] value);
        [DllImport(Lib)] private static extern int nc_get_var_uchar(int ncid, int varid, byte[] value);
        [DllImport(Lib)] private static extern int nc_get_var_short(int ncid, int varid, short[] value);
        [DllImport(Lib)] private static extern int nc_get_var_ushort(int ncid, int varid, ushort[] value);
        [DllImport(Lib)] private static extern int nc_get_var_int(int ncid, int varid, int[] value);
        [DllImport(Lib)] private static extern int nc_get_var_uint(int ncid, int varid, uint[] value);
        [DllImport(Lib)] private static extern int nc_get_var_longlong(int ncid, int varid, long[] value);
        [DllImport(Lib)] private static extern int nc_get_var_ulonglong(int ncid, int varid, ulong[] value);
        [DllImport(Lib)] private static extern int nc_get_var_float(int ncid, int varid, float[] value);
        [DllImport(Lib)] private static extern int nc_get_var_double(int ncid, int varid, double[] value);
        [DllImport(Lib)] private static extern int nc_get_var_string(int ncid, int varid, IntPtr[] value);

        private static void Check(int status)
        {
            if (status != 0) throw new InvalidOperationException("netCDF error " + status + ": " + Marshal.PtrToStringAnsi(nc_strerror(status)));
        }

        internal static Type ClrType(int xtype)
        {
            switch (xtype)
            {
                case 1: return typeof(sbyte);
                case 2: return typeof(char);
                case 3: return typeof(short);
                case 4: return typeof(int);
                case 5: return typeof(float);
                case 6: return typeof(double);
                case 7: return typeof(byte);
                case 8: return typeof(ushort);
                case 9: return typeof(uint);
                case 10: return typeof(long);
                case 11: return typeof(ulong);
                case 12: return typeof(string);
                default: throw new NotSupportedException("netCDF type " + xtype + " is not supported");
            }
        }

        internal static void ReadStructure(DataSet ds, out ReadOnlyDimensionList dims, out VariableCollection vars, out MetadataDictionary meta)
        {
            lock (libLock)
            {
                Check(nc_open(ds.FileName, NC_NOWRITE, out int ncid));
                try
                {
                    Check(nc_inq_dimids(ncid, out int ndims, null, 0));
                    int[] dimids = new int[ndims];
                    Check(nc_inq_dimids(ncid, out ndims, dimids, 0));
                    Dictionary<int, Dimension> dimById = new Dictionary<int, Dimension>();
                    foreach (int id in dimids)
                    {
                        StringBuilder name = new StringBuilder(NC_MAX_NAME + 1);
                        Check(nc_inq_dim(ncid, id, name, out UIntPtr len));
                        dimById[id] = new Dimension(name.ToString(), (int)len.ToUInt64());
                    }
                    dims = new ReadOnlyDimensionList(dimids.Select(i => dimById[i]));
                    meta = ReadAttributes(ncid, NC_GLOBAL);

                    Check(nc_inq_varids(ncid, out int nvars, null));
                    int[] varids = new int[nvars];
                    Check(nc_inq_varids(ncid, out nvars, varids));
                    List<Variable> list = new List<Variable>();
                    foreach (int vid in varids)
                    {
                        StringBuilder name = new StringBuilder(NC_MAX_NAME + 1);
                        int[] vdims = new int[1024];
                        Check(nc_inq_var(ncid, vid, name, out int xtype, out int nvd, vdims, out int natts));
                        int[] vd = vdims.Take(nvd).ToArray();
                        list.Add(ds.NewVariable(vid, name.ToString(), xtype, vd,
                            new ReadOnlyDimensionList(vd.Select(i => dimById[i])), ReadAttributes(ncid, vid)));
                    }
                    vars = new VariableCollection(list);
                }
                finally
                {
                    nc_close(ncid);
                }
            }
        }

        private static MetadataDictionary ReadAttributes(int ncid, int varid)
        {
            MetadataDictionary md = new MetadataDictionary();
            int natts;
            if (varid == NC_GLOBAL)
                Check(nc_inq(ncid, out int nd, out int nv, out natts, out int unlim));
            else
                Check(nc_inq_varnatts(ncid, varid, out natts));
            for (int a = 0; a < natts; a++)
            {
                StringBuilder sb = new StringBuilder(NC_MAX_NAME + 1);
                Check(nc_inq_attname(ncid, varid, a, sb));
                string name = sb.ToString();
                Check(nc_inq_att(ncid, varid, name, out int xtype, out UIntPtr ulen));
                int len = (int)ulen.ToUInt64();
                Array values;
                switch (xtype)
                {
                    case 2:
                        byte[] text = new byte[len];
                        Check(nc_get_att_text(ncid, varid, name, text));
                        md.Add(name, Encoding.UTF8.GetString(text).TrimEnd('\0'));
                        continue;
                    case 12:
                        IntPtr[] ptrs = new IntPtr[len];
                        Check(nc_get_att_string(ncid, varid, name, ptrs));
                        string[] strs = ptrs.Select(p => PtrToUtf8(p)).ToArray();
                        nc_free_string(ulen, ptrs);
                        md.Add(name, strs.Length == 1 ? (object)strs[0] : strs);
                        continue;
                    case 1: { var v = new sbyte[len]; Check(nc_get_att_schar(ncid, varid, name, v)); values = v; break; }
                    case 3: { var v = new short[len]; Check(nc_get_att_short(ncid, varid, name, v)); values = v; break; }
                    case 4: { var v = new int[len]; Check(nc_get_att_int(ncid, varid, name, v)); values = v; break; }
                    case 5: { var v = new float[len]; Check(nc_get_att_float(ncid, varid, name, v)); values = v; break; }
                    case 6: { var v = new double[len]; Check(nc_get_att_double(ncid, varid, name, v)); values = v; break; }
                    case 7: { var v = new byte[len]; Check(nc_get_att_uchar(ncid, varid, name, v)); values = v; break; }
                    case 8: { var v = new ushort[len]; Check(nc_get_att_ushort(ncid, varid, name, v)); values = v; break; }
                    case 9: { var v = new uint[len]; Check(nc_get_att_uint(ncid, varid, name, v)); values = v; break; }
                    case 10: { var v = new long[len]; Check(nc_get_att_longlong(ncid, varid, name, v)); values = v; break; }
                    case 11: { var v = new ulong[len]; Check(nc_get_att_ulonglong(ncid, varid, name, v)); values = v; break; }
                    default: continue; // user-defined types: not representable
                }
                md.Add(name, values.Length == 1 ? values.GetValue(0) : values);
            }
            return md;
        }

        private static string PtrToUtf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        internal static Array ReadVariable(string file, int varid, int xtype, int[] lengths)
        {
            if (lengths.Length == 0) lengths = new[] { 1 };
            int total = lengths.Aggregate(1, (a, b) => a * b);
            Type t = ClrType(xtype);
            Array result = Array.CreateInstance(t, lengths);
            if (total == 0) return result;
            lock (libLock)
            {
                Check(nc_open(file, NC_NOWRITE, out int ncid));
                try
                {
                    Array flat;
                    switch (xtype)
                    {
                        case 2:
                            {
                                var v = new byte[total]; Check(nc_get_var_text(ncid, varid, v));
                                flat = v.Select(b => (char)b).ToArray(); break;
                            }
                        case 12:
                            {
                                var p = new IntPtr[total]; Check(nc_get_var_string(ncid, varid, p));
                                flat = p.Select(PtrToUtf8).ToArray();
                                nc_free_string(new UIntPtr((uint)total), p);
                                break;
                            }
                        case 1: { var v = new sbyte[total]; Check(nc_get_var_schar(ncid, varid, v)); flat = v; break; }
                        case 3: { var v = new short[total]; Check(nc_get_var_short(ncid, varid, v)); flat = v; break; }
                        case 4: { var v = new int[total]; Check(nc_get_var_int(ncid, varid, v)); flat = v; break; }
                        case 5: { var v = new float[total]; Check(nc_get_var_float(ncid, varid, v)); flat = v; break; }
                        case 6: { var v = new double[total]; Check(nc_get_var_double(ncid, varid, v)); flat = v; break; }
                        case 7: { var v = new byte[total]; Check(nc_get_var_uchar(ncid, varid, v)); flat = v; break; }
                        case 8: { var v = new ushort[total]; Check(nc_get_var_ushort(ncid, varid, v)); flat = v; break; }
                        case 9: { var v = new uint[total]; Check(nc_get_var_uint(ncid, varid, v)); flat = v; break; }
                        case 10: { var v = new long[total]; Check(nc_get_var_longlong(ncid, varid, v)); flat = v; break; }
                        case 11: { var v = new ulong[total]; Check(nc_get_var_ulonglong(ncid, varid, v)); flat = v; break; }
                        default: throw new NotSupportedException("netCDF type " + xtype + " is not supported");
                    }
                    if (lengths.Length == 1)
                        Array.Copy(flat, result, total);
                    else if (t == typeof(string))
                    {
                        // row-major (C order) copy into the multi-dimensional array
                        int[] idx = new int[lengths.Length];
                        for (int i = 0; i < total; i++)
                        {
                            result.SetValue(flat.GetValue(i), idx);
                            for (int d = lengths.Length - 1; d >= 0 && ++idx[d] == lengths[d]; d--) idx[d] = 0;
                        }
                    }
                    else
                        Buffer.BlockCopy(flat, 0, result, 0, Buffer.ByteLength(flat));
                }
                finally
                {
                    nc_close(ncid);
                }
            }
            return result;
        }
    }
}
