using System;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Entering an application function (a wrapped R function, e.g. from the chart menu GraphMenu2).
    /// </summary>
    public partial class RWizardMainForm
    {
        /// <summary>
        /// Registers the application function in AppFunctions, writes its call (by its complete name) at the
        /// cursor of the current script and opens the function editor on it, as "Edit function" does; the
        /// editor takes the application's settings from AppFunctions.
        /// </summary>
        public void EnterInAppFunction(RWizardApplicationsFunction Function, string Mode)
        {
            if (Function == null || String.IsNullOrEmpty(Function.Name)) return;
            AppFunctions[Function.Name] = Function;
            RichTextBox Box = rScripts1.CurrentScriptTextBox;
            int Start = Box.SelectionStart;
            Box.SelectedText = Function.Name + "()" + Environment.NewLine;
            Box.SelectionStart = Start;
            Box.SelectionLength = Function.Name.Length;
            rScripts1.EditFunction_Click(this, EventArgs.Empty);
        }
    }
}
