/*
 * Routes the text console of an embedded R engine into the application's window. R output goes to
 * an ROutput view in one colour. Prompts become a modal text dialog, and messages and
 * yes/no/cancel questions become message boxes. WriteConsole is the only method with state: the
 * static ConsoleOutputEnabled switch gates all output, while MessagesTemporalOff and WaitTwo hide
 * a block that opens with a "$value" line and closes at a FALSE result, plus a few chunks after
 * it. The history, file-choice and lifecycle callbacks do nothing or return null.
 */
using RDotNet;
using RDotNet.Devices;
using RDotNet.Internals;
using System.Windows.Forms;

namespace RWizard
{
    public class RConsole : RDotNet.Devices.ICharacterDevice
    {
        private ROutput ROutput = null;

        /// <summary>
        /// Static, so one switch covers every RConsole instance; while it is false, WriteConsole
        /// drops text without touching the suppression state.
        /// </summary>
        public static bool ConsoleOutputEnabled = false;
        private bool MessagesTemporalOff = false;
        /// <summary>
        /// Counts written chunks. A negative value holds back that many of the next chunks, because
        /// each call adds one before the value is checked against zero.
        /// </summary>
        private int WaitTwo = 0;

        public RConsole(ROutput ROutput)
        {
            this.ROutput = ROutput;
        }

        #region ICharacterDevice Members

        /// <summary>
        /// Blocks until the dialog closes and returns whatever is in its text box, however the
        /// dialog was dismissed.
        /// </summary>
        string ICharacterDevice.ReadConsole(string prompt, int capacity, bool history)
        {
            using (StringDialog stringDialog1 = new StringDialog())
            {
                stringDialog1.button2.Hide();
                stringDialog1.Text = prompt;
                stringDialog1.ShowDialog();
                return stringDialog1.richTextBox1.Text;
            }
        }

        void ICharacterDevice.WriteConsole(string output, int length, RDotNet.Internals.ConsoleOutputType outputType)
        {

            if (!ConsoleOutputEnabled) return;

            // An exact "$value\n" chunk starts suppression, and that chunk itself is then dropped
            // by the else branch.
            if(output == "$value\n")
            {
                MessagesTemporalOff = true;
            }

            if(!MessagesTemporalOff)
            {
                WaitTwo++;
                if(!(WaitTwo < 0))
                {
                    this.ROutput.AppendText(output, System.Drawing.Color.CadetBlue, false);                   
                }                
            }
            else
            {
                if (output == " FALSE")
                {
                    MessagesTemporalOff = false;
                    // Starting from -3, the next two calls leave -2 and -1, both hidden, so the
                    // third chunk after " FALSE" is the first one shown again.
                    WaitTwo = -3;
                }
                else if (output.EndsWith(" FALSE\n"))
                {
                    // R's console text comes as whole lines ("[1] FALSE\n"): skip the blank line after it
                    MessagesTemporalOff = false;
                    // From -2 only one further chunk is hidden.
                    WaitTwo = -2;
                }
            }

            
        }

        void ICharacterDevice.ShowMessage(string message)
        {
            
            MessageBox.Show(message);

        }

        void ICharacterDevice.Busy(RDotNet.Internals.BusyType which)
        {
        }

        void ICharacterDevice.Callback()
        {
        }

        RDotNet.Internals.YesNoCancel ICharacterDevice.Ask(string question)
        {

            // Any result other than Yes or No, such as closing the box, is reported to R as
            // Cancel.
            DialogResult dialogResult = MessageBox.Show(question, "Yes/No question", MessageBoxButtons.YesNoCancel);
            if (dialogResult == DialogResult.Yes)          
            {
                return YesNoCancel.Yes;
            }
            else if (dialogResult == DialogResult.No)
            {
                return YesNoCancel.No;
            }
            else
                return YesNoCancel.Cancel;

        }

        void ICharacterDevice.Suicide(string message)
        {
        }

        void ICharacterDevice.ResetConsole()
        {
        }

        void ICharacterDevice.FlushConsole()
        {
        }

        void ICharacterDevice.ClearErrorConsole()
        {
        }

        void ICharacterDevice.CleanUp(RDotNet.Internals.StartupSaveAction saveAction, int status, bool runLast)
        {
        }

        bool ICharacterDevice.ShowFiles(string[] files, string[] headers, string title, bool delete, string pager)
        {
            // Files are appended whole and in order; File.ReadAllText throws on a missing file,
            // which leaves any later files unshown.
            foreach (string f in files) this.ROutput.AppendText(System.IO.File.ReadAllText(f), System.Drawing.Color.CadetBlue, false);
            return true;
        }

        string ICharacterDevice.ChooseFile(bool create)
        {
            return "";
        }

        void ICharacterDevice.EditFile(string file)
        {
        }

        RDotNet.SymbolicExpression ICharacterDevice.LoadHistory(RDotNet.Language call, RDotNet.SymbolicExpression operation, RDotNet.Pairlist args, RDotNet.REnvironment environment)
        {
            return null;
        }

        RDotNet.SymbolicExpression ICharacterDevice.SaveHistory(RDotNet.Language call, RDotNet.SymbolicExpression operation, RDotNet.Pairlist args, RDotNet.REnvironment environment)
        {
            return null;
        }

        RDotNet.SymbolicExpression ICharacterDevice.AddHistory(RDotNet.Language call, RDotNet.SymbolicExpression operation, RDotNet.Pairlist args, RDotNet.REnvironment environment)
        {
            return null;
        }
      
        #endregion
    }


}
