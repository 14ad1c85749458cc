using System;
using System.Collections;
using System.Collections.Generic;

namespace RWizard
{
    /// <summary>
    /// Content of one manual-extension file (BinaryFormatter): the tables of RCommandReference
    /// (SingleArguments is the file copy of RCommandReference.SingleArgumentsHT) and, in old files,
    /// the entries of the former format.
    /// </summary>
    [Serializable]
    public class ManualExtensionClass2
    {
        public Hashtable SingleArguments = new Hashtable();
        public Hashtable ColorDialogArguments = new Hashtable();
        public Hashtable FontDialogArguments = new Hashtable();
        public Hashtable DataArguments = new Hashtable();
        public Hashtable DataColumnArguments = new Hashtable();
        public Hashtable DataColumnValueArgs = new Hashtable();
        public Hashtable ArgumentOrders = new Hashtable();
        public Hashtable ArgumentDescriptions = new Hashtable();
        public Hashtable ArgumentValues = new Hashtable();
        public Hashtable IncludedArguments = new Hashtable();
        public List<ManualExtensionEntry> ManualExtensionEntries = null;
    }

    /// <summary>Kind of an old-format manual-extension entry.</summary>
    public enum ManualExtensionType
    {
        ArgumentDescription,
        ArgumentValues,
        IncludedArgument
    }

    /// <summary>One old-format manual-extension entry for one argument of one function variant.</summary>
    [Serializable]
    public class ManualExtensionEntry
    {
        public ManualExtensionType Type = ManualExtensionType.ArgumentDescription;
        public RFunctionEntry RFunction = new RFunctionEntry();
        public string ArgumentDescription = "";
        public bool AllowMultiSelection = false;
        public ArrayList ArgumentValues = new ArrayList();
        public List<IncludeArguments> IncludedArguments = new List<IncludeArguments>();
    }
}
