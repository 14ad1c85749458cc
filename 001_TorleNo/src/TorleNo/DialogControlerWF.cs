/*
 * Shows WinForms message boxes and modal dialogs while temporarily hiding the wait indicators
 * driven by WaitformThreaded.Showing and ModestRLib.WaitformDoubleBar.Showing. Each entry point
 * records both flags and clears the ones that are set. It then shows the modal and sets back only
 * the flags it cleared. MessageBoxWF first resolves an owner window, then calls MessageBox.Show,
 * and retries without an owner if that call throws. DialogControlerWF adds ShowDialogWF extension
 * methods for CommonDialog and Form, and both reach ShowDialog through reflection in
 * CallShowDialog. For forms, it also tracks the dialogs open through it on a stack, so other code
 * can ask for the innermost one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using static TorleNo.Utils;
using ModestRLib;
using System.Reflection;

namespace TorleNo
{
    /// <summary>
    /// Every Show overload runs the same sequence and differs only in which MessageBox.Show
    /// overload it forwards to: resolve the owner, remember and clear the wait flags, show the box,
    /// restore the flags.
    /// </summary>
    public class MessageBoxWF
    {

        /// <summary>
        /// A null owner falls back to GlobalVarClass.MainFormApplication, then to the first entry
        /// in Application.OpenForms; it stays null if neither exists, and MessageBox then shows
        /// without an owner.
        /// </summary>
        private static Control getOwner(Control owner)
        {
            if (owner == null)
            {
                if (GlobalVarClass.MainFormApplication != null)
                {
                    owner = GlobalVarClass.MainFormApplication;
                }
                else if (Application.OpenForms != null && Application.OpenForms.Count > 0)
                {
                    owner = Application.OpenForms[0];
                }
            }

            // When the owner belongs to another UI thread, null is returned so the box is shown
            // unowned rather than parented across threads.
            if (owner != null && owner.InvokeRequired == true)
                return null;

            return owner;
        }

        public static DialogResult Show(Control owner, string text, string caption, MessageBoxButtons button, MessageBoxIcon icon, MessageBoxDefaultButton Button2)
        {
            owner = getOwner(owner);

            // The original states are kept so that only indicators that were visible before the
            // box get switched back on afterwards.
            bool Show = WaitformThreaded.Showing;
            bool Show2 = ModestRLib.WaitformDoubleBar.Showing;
            if (Show)
            {
                WaitformThreaded.Showing = false;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = false;
            }
            DialogResult res;
            try
            {
                // If showing with an owner throws, the same box is shown again without an owner.
                res = MessageBox.Show(owner, text, caption, button, icon, Button2);
            }
            catch
            {
                res = MessageBox.Show(text, caption, button, icon, Button2);
            }
            // Restores exactly the flags that were cleared above, so an indicator that was hidden
            // before the call stays hidden.
            if (Show)
            {
                WaitformThreaded.Showing = true;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = true;
            }
            return res;
        }

        public static DialogResult Show(Control owner, string text, string caption, MessageBoxButtons button, MessageBoxIcon icon)
        {
            owner = getOwner(owner);
            bool Show = WaitformThreaded.Showing;
            bool Show2 = ModestRLib.WaitformDoubleBar.Showing;
            if (Show)
            {
                WaitformThreaded.Showing = false;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = false;
            }
            DialogResult res;
            try
            {
                res = MessageBox.Show(owner, text, caption, button, icon);
            }
            catch
            {
                res = MessageBox.Show(text, caption, button, icon);
            }
            if (Show)
            {
                WaitformThreaded.Showing = true;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = true;
            }
            return res;
        }
        public static DialogResult Show(Control owner, string text, string caption, MessageBoxButtons button)
        {
            owner = getOwner(owner);
            bool Show = WaitformThreaded.Showing;
            bool Show2 = ModestRLib.WaitformDoubleBar.Showing;
            if (Show)
            {
                WaitformThreaded.Showing = false;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = false;
            }
            DialogResult res;
            try
            {
                res = MessageBox.Show(owner, text, caption, button);
            }
            catch
            {
                res = MessageBox.Show(text, caption, button);
            }
            if (Show)
            {
                WaitformThreaded.Showing = true;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = true;
            }
            return res;
        }
        public static DialogResult Show(Control owner, string text, string caption)
        {
            owner = getOwner(owner);
            bool Show = WaitformThreaded.Showing;
            bool Show2 = ModestRLib.WaitformDoubleBar.Showing;
            if (Show)
            {
                WaitformThreaded.Showing = false;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = false;
            }
            DialogResult res;
            try
            {
                res = MessageBox.Show(owner, text, caption);
            }
            catch
            {
                res = MessageBox.Show(text, caption);
            }
            if (Show)
            {
                WaitformThreaded.Showing = true;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = true;
            }
            return res;
        }
        public static DialogResult Show(Control owner, string text)
        {
            owner = getOwner(owner);
            bool Show = WaitformThreaded.Showing;
            bool Show2 = ModestRLib.WaitformDoubleBar.Showing;
            if (Show)
            {
                WaitformThreaded.Showing = false;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = false;
            }
            DialogResult res;
            try
            {
                res = MessageBox.Show(owner, text);
            }
            catch
            {
                res = MessageBox.Show(text);
            }
            if (Show)
            {
                WaitformThreaded.Showing = true;
            }
            if (Show2)
            {
                ModestRLib.WaitformDoubleBar.Showing = true;
            }
            return res;
        }
    }

    /// <summary>
    /// Extension methods that show dialogs modally with the same wait-indicator handling as
    /// MessageBoxWF, plus a record of which forms are currently open through ShowDialogWF.
    /// </summary>
    public static class DialogControlerWF
    {
        /// <summary>
        /// Each entry pairs a form with the window handle read when it was pushed;
        /// ShowDialogWF(Form) pushes before showing and pops in its finally block, so nested
        /// dialogs stack and the top is the innermost one still open.
        /// </summary>
        private static Stack<Pair<Form, IntPtr>> DialogStack = new Stack<Pair<Form, IntPtr>>();


        /// <summary>
        /// Returns null when no form is open through ShowDialogWF.
        /// </summary>
        public static Form GetLastOpenedForm()
        {
            if (DialogStack.Count > 0)
                return DialogStack.Peek().First;
            else
                return null;
        }

        /// <summary>
        /// Returns a zero handle when the stack is empty.
        /// </summary>
        public static IntPtr GetLastOpenedFormHandle()
        {
            if (DialogStack.Count > 0)
                return DialogStack.Peek().Second;
            else
                return new IntPtr(0);
        }

        /// <summary>
        /// Common dialogs are not pushed onto DialogStack, and a null owner makes CallShowDialog
        /// pick the parameterless ShowDialog. Flag access is wrapped in empty catch blocks so a
        /// failure reaching the wait forms does not stop the dialog from showing.
        /// </summary>
        public static DialogResult ShowDialogWF(this CommonDialog dialog)
        {
            bool Showing = false;
            bool Showing2 = false;
            try
            {
                Showing = WaitformThreaded.Showing;
                if (Showing)
                {
                    WaitformThreaded.Showing = false;
                }
                Showing2 = ModestRLib.WaitformDoubleBar.Showing;
                if (Showing2)
                {
                    ModestRLib.WaitformDoubleBar.Showing = false;
                }
            }
            catch
            {
            }
            DialogResult result = CallShowDialog(dialog, null);
            try
            {
                if (Showing)
                {
                    WaitformThreaded.Showing = true;
                }
                if (Showing2)
                {
                    ModestRLib.WaitformDoubleBar.Showing = true;
                }
            }
            catch
            {
            }
            return result;
        }

        public static DialogResult ShowDialogWF(this Form form, Form owner = null)
        {
            try
            {
                bool Showing = false;
                bool Showing2 = false;
                try
                {
                    Showing = WaitformThreaded.Showing;
                    if (Showing)
                    {
                        WaitformThreaded.Showing = false;
                    }
                    Showing2 = ModestRLib.WaitformDoubleBar.Showing;
                    if (Showing2)
                    {
                        ModestRLib.WaitformDoubleBar.Showing = false;
                    }
                }
                catch
                {
                    
                }
                // Reading form.Handle creates the window handle if it does not exist yet; pushing
                // before the show means code running inside the dialog already sees this form as
                // the last opened one.
                DialogStack.Push(new Pair<Form, IntPtr>(form, form.Handle));
                DialogResult result = CallShowDialog(form, owner);
                try
                {
                    if (Showing)
                    {
                        WaitformThreaded.Showing = true;
                    }
                    if (Showing2)
                    {
                        ModestRLib.WaitformDoubleBar.Showing = true;
                    }
                }
                catch
                { }
                return result;
            }
            catch (Exception ex)
            {
                // Methods invoked through reflection wrap their exceptions in
                // TargetInvocationException, so the inner exception is rethrown when present and
                // the caller sees the exception thrown by ShowDialog itself.
                if (ex is TargetInvocationException)
                {
                    if (ex.InnerException != null)
                        throw ex.InnerException;
                    throw ex;
                }
                throw ex;
            }
            finally
            {
                // Runs on success and on exception, keeping the stack matched to the dialogs
                // actually open.
                DialogStack.Pop();
            }
        }

        /// <summary>
        /// With an owner, only public one-parameter ShowDialog methods are candidates and the owner
        /// is passed as the argument; without one, parameterless ones are used and prm stays null,
        /// as Invoke accepts for no arguments. Several candidates appear when a derived class hides
        /// ShowDialog with its own declaration, because GetMethods then returns both the derived
        /// and the inherited method.
        /// </summary>
        private static DialogResult CallShowDialog(object form, Form owner)
        {
            DialogResult result = DialogResult.OK;
            Type controlType = form.GetType();
            object[] prm = null;
            List<MethodInfo> methods = null;
            if (owner != null)
            {
                prm = new object[] { owner };
                methods = controlType.GetMethods().Where<MethodInfo>(op => op.Name == "ShowDialog" && op.GetParameters().Length == 1).ToList();
            }
            else
                methods = controlType.GetMethods().Where<MethodInfo>(op => op.Name == "ShowDialog" && op.GetParameters().Length == 0).ToList();
            // A single candidate is invoked directly.
            if (methods.Count == 1)
                result = (DialogResult)methods[0].Invoke(form, prm);
            else
            {
                // Walks up from the runtime type to the nearest type that declares a candidate.
                // Example: for class MyForm : Form that declares a new parameterless ShowDialog,
                // the candidates are MyForm.ShowDialog and Form.ShowDialog, the loop stops at
                // MyForm at once, and MyForm's version runs.
                while (!methods.Exists(op => op.DeclaringType == controlType))
                {
                    controlType = controlType.BaseType;
                }

                MethodInfo method = methods.First<MethodInfo>(op => op.DeclaringType == controlType);
                result = (DialogResult)method.Invoke(form, prm);
            }
            return result;
        }

    }




    /// <summary>
    /// Subclass that declares no members of its own, so it behaves exactly as WaitformThreaded
    /// under another name in this namespace.
    /// </summary>
    public class Waitform : WaitformThreaded
    {
    }
}
