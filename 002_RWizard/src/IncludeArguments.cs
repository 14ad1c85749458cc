using System;
using System.Collections.Generic;

namespace RWizard
{
    /// <summary>
    /// Arguments borrowed from another function (Package, Function, Variant): either all of them or the
    /// names listed. Package "&lt;AdditionalArguments&gt;" means the names are additional arguments kept in
    /// RCommandReference.SingleArgumentsHT under "pkg-fn-var.arg".
    /// </summary>
    [Serializable]
    public class IncludeArguments
    {
        public string Package = "";
        public string Function = "";
        public string Variant = "";
        public List<string> Arguments = new List<string>();
        public bool IncludeAllArguments = false;
    }
}
