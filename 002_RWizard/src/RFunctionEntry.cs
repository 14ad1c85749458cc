using System;

namespace RWizard
{
    /// <summary>
    /// Key of one argument of one function variant of a package (keys read "pkg-fn-variant-arg").
    /// </summary>
    [Serializable]
    public class RFunctionEntry
    {
        public string Package = "";
        public string Function = "";
        public string FunctionVariant = "";
        public string Argument = "";

        public RFunctionEntry()
        {
        }
    }
}
