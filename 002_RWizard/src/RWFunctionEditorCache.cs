using System.Collections;

namespace RWizard
{
    public partial class RWFunctionEditor
    {
        /// <summary>
        /// Cache of the data sets loaded in the data panel (VariableNamesAndValues), by file name
        /// and filter. Static, so that it outlives one editor dialog.
        /// </summary>
        static Hashtable NamesAndValuesHT = new Hashtable();
    }
}
