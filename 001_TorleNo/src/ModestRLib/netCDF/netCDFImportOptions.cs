/*
 * Describes how netCDF data is to be imported: which variables to read, how dimensions group them,
 * and which dimension supplies raster Z values. netCDFDimId pairs a dimension's real name with a
 * display label, can mark a dimension as a fixed constant, and derives the Z-value meaning from
 * these settings. netCDFImportOptions only holds those choices together with bounds and reuse
 * flags.
 */
using System;
using System.Collections.Generic;
using ModestRLib.Rasters;
using TorleNo;

namespace ModestRLib.netCDF {
    public class netCDFDimId{
        string realName;
        string label;
        double constValue;

        bool useOnlyYear = false;
        bool isConstvalue = false;
        

        /// <summary>
        /// Builds a constant-value dimension; UseOnlyYear stays false, and because IsConstValue is
        /// true, ZValueType skips the time check.
        /// </summary>
        public netCDFDimId(string realName, string label, double constValue)
        {
            this.RealName = realName;
            this.Label = label;
            this.IsConstValue = true;
            this.ConstValue = constValue;
        }

        /// <summary>
        /// The label defaults to the real name, so ToString shows the raw dimension name.
        /// </summary>
        public netCDFDimId(string realName, bool useOnlyYear = false)
        {
            this.RealName = realName;
            this.Label = realName;
            this.UseOnlyYear = useOnlyYear;
            this.IsConstValue = false;
        }


        /// <summary>
        /// IsConstValue is false here, so ConstValue stays 0 and ZValueType may test for a time
        /// dimension.
        /// </summary>
        public netCDFDimId(string realName, string label, bool useOnlyYear)
        {
            this.RealName = realName;
            this.Label = label;
            this.UseOnlyYear = useOnlyYear;
            this.IsConstValue = false;
        }
        public string RealName
        {
            get
            {
                return realName;
            }

            set
            {
                realName = value;
            }
        }

        public string Label
        {
            get
            {
                return label;
            }

            set
            {
                label = value;
            }
        }

        public bool UseOnlyYear
        {
            get
            {
                return useOnlyYear;
            }

            set
            {
                useOnlyYear = value;
            }
        }

        public bool IsConstValue
        {
            get
            {
                return isConstvalue;
            }

            set
            {
                isConstvalue = value;
            }
        }

        public double ConstValue
        {
            get
            {
                return constValue;
            }

            set
            {
                constValue = value;
            }
        }

        public override string ToString()
        {
            return Label;
        }



        /// <summary>
        /// Only a non-constant dimension can be reported as time. Any other dimension falls to a
        /// case-insensitive prefix check: for example "Depth_m" gives Depth, while "lat", or a
        /// constant dimension named "time", gives Other.
        /// </summary>
        public RasterZValueMeaning ZValueType
        {
            get
            {
                if ((!this.IsConstValue) && (netCDFFile.IsTimeDim(this.RealName))) {
                    if (this.UseOnlyYear)
                    {
                        return RasterZValueMeaning.Year;
                    }
                    else
                    {
                        return RasterZValueMeaning.DateTime;
                    }
                } else
                {
                    if (this.RealName.ToLower().StartsWith("depth")) return RasterZValueMeaning.Depth;
                    return RasterZValueMeaning.Other;
                }
            }
        }
    }




    public class netCDFImportOptions
    {
        public List<string> SelectedVars;
        public List<netCDFDimId> GroupBy;
        public netCDFDimId ZDimension;
        public bool CreateTypeByVar;
        public CoordsRectangle ManualBounds;
        public bool UseSettingsForNextFiles;
        public bool AllVarsSelected;

        /// <summary>
        /// Sets nothing, so both lists and ZDimension stay null until the caller assigns them.
        /// </summary>
        public netCDFImportOptions()
        {
            
        }
    }

}
