using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RWABuilder.Core.MenuComponents
{
    /// <summary>
    /// A chart menu: a grid of images (MenuComponents) with the image size and the number of columns per row,
    /// shown by RWizard.GraphMenu2. Menus are kept as XML files (XmlSerializer) in the Graphs folder.
    /// </summary>
    [Serializable]
    public class GraphicMenu
    {
        public string Name = "";
        public int MinimumNumberOfColumns = 3;
        public int ImageWidth = 100;
        public int ImageHeight = 100;
        public List<GraphicEntry> MenuComponents = new List<GraphicEntry>();
    }

    /// <summary>
    /// One chart of a menu: its image (relative to the Graphs folder) and the function it opens.
    /// </summary>
    [Serializable]
    public class GraphicEntry
    {
        public string ImagePath = "";
        public Function Function = new Function();
    }

    /// <summary>
    /// The definition of an application function behind a chart: data settings, PDF page, pre-commands,
    /// arguments and arguments whose value is a call of another function.
    /// </summary>
    [Serializable]
    public class Function
    {
        public string Name = "";
        public bool DataHeader = true;
        public bool HasData = false;
        public string ExampleData = "";
        /// <summary>First and last data column, 1-based; -1 = none.</summary>
        public int StartColumn = -1;
        public int EndColumn = -1;
        public string PDFName = "";
        public int PDFPageNumber = 1;
        /// <summary>R commands, one a line, written before the call.</summary>
        public string PreCommand = "";
        /// <summary>R commands run once per session.</summary>
        public List<string> PreProgramOnce = new List<string>();
        public List<Argument> RegularArgumentList = new List<Argument>();
        [XmlArrayItem(typeof(BaseArgument)), XmlArrayItem(typeof(CallArgument))]
        public List<BaseArgument> FunctionCallsArgumentList = new List<BaseArgument>();

        [Serializable]
        public class BaseArgument
        {
            public string Name = "";
        }

        [Serializable]
        public class Argument : BaseArgument
        {
            public enum ViewerType { None, TaxTree, Map, DataColumnsViewer, DataValuesViewer, ValueList, ColorPicker, FontPicker }

            public string Value = "";
            public bool IsDataArgument = false;
            public bool IsRequired = false;
            public bool IsReadOnly = false;
            /// <summary>Name of the argument whose value this one depends on ("" = none).</summary>
            public string DependsFrom = "";
            public bool RemoveQuotationMarks = false;
            public ViewerType Viewer = ViewerType.None;
            public List<string> ValueSet = new List<string>();
            public bool AllowMultiselect = false;
        }

        /// <summary>
        /// An argument whose value is a call of another function (FunctionName with Variant) with preset arguments.
        /// </summary>
        [Serializable]
        public class CallArgument : BaseArgument
        {
            public string FunctionName = "";
            public string Variant = "";
            public List<Arg> ArgumentList = new List<Arg>();

            [Serializable]
            public class Arg
            {
                public string Name = "";
                public string Value = "";
                public bool IsReadOnly = false;
            }
        }
    }
}
