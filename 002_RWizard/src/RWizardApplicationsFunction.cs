using System;
using System.Collections.Generic;

namespace RWizard
{
    /// <summary>
    /// A wrapped R function ("application"): preset and read-only arguments, commands run once,
    /// example data and a PDF page (GraphMenu2 builds it, RWizardMainForm.AppFunctions keeps it by Name).
    /// </summary>
    [Serializable]
    public class RWizardApplicationsFunction
    {
        public string Name = "";
        public string Variant = "";
        public bool DataHeader = true;
        public bool HasData = false;
        public string ExampleData = "";
        /// <summary>"file.pdf" or "file.pdf$page".</summary>
        public string PDF = "";
        public bool RemoveQutoationMarks = false;
        /// <summary>First and last data column, 1-based; -1 = none.</summary>
        public int StartColumn = -1;
        public int EndColumn = -1;
        public List<string> PreCommands;
        public List<string> ExecuteCommandOnce;
        public List<string> DataArguments;
        public List<string> RequiredArguments;
        public List<string> ReadOnlyArguments;
        public List<KeyValuePair<string, string>> ArgumentsToSet;
        public List<RWizardApplicationGenericArgument> Arguments;
        public List<RWizardApplicationsFunctionFunctionArgument> FunctionArguments;

        public RWizardApplicationsFunction()
        {
            PreCommands = new List<string>();
            ExecuteCommandOnce = new List<string>();
            DataArguments = new List<string>();
            RequiredArguments = new List<string>();
            ReadOnlyArguments = new List<string>();
            ArgumentsToSet = new List<KeyValuePair<string, string>>();
            Arguments = new List<RWizardApplicationGenericArgument>();
            FunctionArguments = new List<RWizardApplicationsFunctionFunctionArgument>();
        }
    }

    /// <summary>
    /// Viewer settings of one argument of an application function.
    /// </summary>
    [Serializable]
    public class RWizardApplicationGenericArgument
    {
        public string Name = "";
        /// <summary>TaxTree, Map, DataColumnsViewer, DataValuesViewer, FontPicker, ColorPicker, ValueSet, VIF or "".</summary>
        public string Viewer = "";
        public bool AllowMultiSelect = false;
        public bool RemoveQutos = false;
        public ArgumentPossibleValues PosibleValues = null;
        /// <summary>Name of the argument whose value this one depends on ("" or "-" = none).</summary>
        public string SecondValueField = "";
        /// <summary>Value of the argument that switches its viewer on (e.g. VIF); "" = none.</summary>
        public string Condition = "";
    }

    /// <summary>
    /// An argument of an application function whose value is a nested call of another function.
    /// </summary>
    [Serializable]
    public class RWizardApplicationsFunctionFunctionArgument
    {
        public string Name = "";
        public RWizardApplicationsFunction Function = null;
    }
}
