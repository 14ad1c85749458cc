using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// The command reference panel (left of the main window): the R packages with their manual pages.
    /// The static tables hold the current manual extension (ProgramProperties.SetUsedManualExtension
    /// fills them, SaveCurrentManualExtension writes them back); keys read "pkg-fn-variant-arg".
    /// The command browser (package lists, manuals, SearchCommand2 ...) is in RCommandReference.Browser.cs.
    /// </summary>
    public partial class RCommandReference : UserControl
    {
        public static Hashtable SingleArgumentsHT { get; set; } = new Hashtable();
        public static Hashtable ColorDialogArguments { get; set; } = new Hashtable();
        public static Hashtable FontDialogArguments { get; set; } = new Hashtable();
        public static Hashtable DataArguments { get; set; } = new Hashtable();
        public static Hashtable DataColumnArguments { get; set; } = new Hashtable();
        public static Hashtable DataColumnValueArgs { get; set; } = new Hashtable();
        public static Hashtable ArgumentOrders { get; set; } = new Hashtable();
        public static Hashtable ArgumentDescriptions { get; set; } = new Hashtable();
        public static Hashtable ArgumentValues { get; set; } = new Hashtable();
        public static Hashtable IncludedArguments { get; set; } = new Hashtable();

        public RWizardEngine RWizardEngine { get; set; }

        public RCommandReference()
        {
            Name = "RCommandReference";
            BackColor = Color.White;
            Size = new Size(250, 400);
        }
    }
}
