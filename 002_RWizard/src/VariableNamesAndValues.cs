using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Cache entry of the data panel of RWFunctionEditor: one loaded data set (file and filter) with its
    /// grid, column names, distinct values per column, numeric flags, the way it was read and the
    /// file's write time when it was read.
    /// </summary>
    public class VariableNamesAndValues
    {
        public string FileName;
        public ArrayList DataColumNames;
        public List<HashSet<string>> ColumnValues;
        public List<bool> IsNumeric;
        public DataGridView DGV;
        public string DataField;
        public string DataValue;
        public string FilterDataFile;
        public char FilterSeparator;
        public bool FilterDataHeader;
        public bool FilterDataFill;
        public bool FilterLatin;
        public bool FilterDataTxtIsTab;
        public string PreCommand;
        public DateTime LastModified;
        public string DATAName;
        public bool IsCSVData;

        /// <summary>The entry holds a filtered data set.</summary>
        public bool ApplyFilter { get; set; } = false;
        /// <summary>The data set was cut to the row or column limits.</summary>
        public bool TooLarge { get; set; } = false;

        public VariableNamesAndValues(string FileName, ArrayList DataColumNames, List<HashSet<string>> ColumnValues, List<bool> IsNumeric, DataGridView DGV, string DataField, string DataValue, string FilterDataFile, char FilterSeparator, bool FilterDataHeader, bool FilterDataFill, bool FilterLatin, bool FilterDataTxtIsTab, string PreCommand, DateTime LastModified, string DATAName, bool IsCSVData)
        {
            this.FileName = FileName;
            this.DataColumNames = DataColumNames;
            this.ColumnValues = ColumnValues;
            this.IsNumeric = IsNumeric;
            this.DGV = DGV;
            this.DataField = DataField;
            this.DataValue = DataValue;
            this.FilterDataFile = FilterDataFile;
            this.FilterSeparator = FilterSeparator;
            this.FilterDataHeader = FilterDataHeader;
            this.FilterDataFill = FilterDataFill;
            this.FilterLatin = FilterLatin;
            this.FilterDataTxtIsTab = FilterDataTxtIsTab;
            this.PreCommand = PreCommand;
            this.LastModified = LastModified;
            this.DATAName = DATAName;
            this.IsCSVData = IsCSVData;
        }
    }
}
