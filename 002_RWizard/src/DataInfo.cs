/*
 * Pairs a variable name and its RDataTypes value with a form control.
 */
using System.Windows.Forms;
namespace RWizard
{
    public class DataInfo
    {
        public string VarName = "";
        public RDataTypes DataType = RDataTypes.Unknown;
        public Control Control = null;
    }
}
