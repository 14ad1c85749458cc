using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RDotNet;

namespace RWizard
{
    /// <summary>
    /// Represents a form to edit R functions, generates the code and saves it on a variable.
    /// </summary>
    public partial class RWFunctionEditor : Form
    {

        #region Events
        /// <summary>
        /// Event trigered when the command is accepted.
        /// </summary>
        public event CommandCreatedEventHandler CommandCreated;
        /// <summary>
        /// Called if the help is requested in the form
        /// </summary>
        public event HelpRequestedEventHandler HelpRequested;
        /// <summary>
        /// Called if the manual need to be updated
        /// </summary>
        public event ManualUpdatRequestEventHandler ManualUpdatRequest;

        protected void onManualUpdatRequest(object sender, object o)
        {
            if (ManualUpdatRequest != null)
                ManualUpdatRequest(sender, o);
        }

        /// <summary>
        /// Called in the method to invoke the help. Sends the command.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="Command">Command.</param>
        protected void onHelpRequested(object sender, String[] Command)
        {
            if (HelpRequested != null)
                HelpRequested(sender, Command);
        }

        /// <summary>
        /// Called in the method to accept the function. Sends the command.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="Command">Command.</param>
        protected void onCommandCreated(object sender, String[] Command)
        {
            if (CommandCreated != null)
                CommandCreated(sender, Command);
        }
        #endregion

        #region Enclosing RWizard code
        /// <summary>
        /// The RWizard object
        /// </summary>
        public RWizardEngine RWizard = null;
        private RCommandReference rCommandReference1;
        private RDataUserControl rData1;
        private RFunctionMan Rfunction;
        public bool ShowData
        {
            get { return _ShowData; }
            set { _ShowData = value;
            if (!value)
            {
                this.Size = new System.Drawing.Size(980, 507);
                splitContainer5.Panel1Collapsed = false;
                splitContainer4.Panel2Collapsed = true;
            }
            else
            {
                this.Size = new System.Drawing.Size(1200, 507);
                splitContainer5.Panel1Collapsed = true;
                splitContainer4.Panel2Collapsed = false;
            }
            }
        }
        #endregion
        #region Form variables
        /// <summary>
        /// The name of the function primary
        /// </summary>
        private RFunctionVariant CurrentFn;

        private List<Button> ResetButtons;

        private ToolTip toolTip1;
        private Panel panel1;
        private Label label1;
        private RichTextBox richTextBoxCurrentCommand;
        private SplitContainer splitContainer1;
        private Panel panel2;
        private TreeView treeViewFunction;
        private Panel panel4;
        private Label label2;
        private Button btcancel;
        private Button btAccept;
        private Panel panel3;
        private Label labelFunction;
        private Panel panelMultiFns;
        private Panel panelSingleFn;
        private Label labelFN2;
        private TabControl tabControl1;
        private Panel panelParameters;
        private Button buttonHtmlHelp;
        private SplitContainer splitContainer2;
        private Panel panel5;
        private TextBox textBoxDataFile;
        private Button buttonLoadData;
        private Label label3;
        private Panel panelFnDocInfoPanel;
        private Panel panelDData;
        private Panel panelWait;
        private Label labelWaitInfo;
        private PictureBox pictureBox1;
        private Label label4;
        private ProgressBar progressBar1;
        private ToolStrip toolStrip1;
        private ToolStripButton toolStripButtonOpen;
        private ToolStripButton toolStripButtonSave;
        private ToolStripButton toolStripButtonSaveAs;
        private ToolStripLabel toolStripLabel1;
        private ToolStripButton toolStripButtonFilter;
        private ToolStripButton toolStripButtonDefaultData;
        private ToolStripButton toolStripButtonFetchData;
        private Button buttonPDFHelp;
        private Label labelSelManExt;
        private Label labelDataIncomplete;
        private DataGridView dataGridView111;
        private SplitContainer splitContainer3;
        private SplitContainer splitContainer4;
        private SplitContainer splitContainer5;
        private Button buttonHideFunctionDocumentation;
        private Button buttonShowFunctionDocumentation;
        private Button buttonHideDataV2;
        private SplitContainer splitContainer6;
        #endregion

        #region Argument lookup
        /// <summary>
        /// Returns the value stored for the given key in the data arguments, or an empty string.
        /// </summary>
        /// <param name="Val">The key to look for.</param>
        /// <param name="DataArguments2">The data arguments.</param>
        public string IsInDataArgs2(string Val, List<KeyValuePair<string, string>> DataArguments2)
        {
            foreach (KeyValuePair<string, string> b in DataArguments2)
            {
                if (b.Key == Val)
                    return b.Value;
            }
            return "";
        }

        /// <summary>
        /// Returns the application argument with the given name, or null.
        /// </summary>
        /// <param name="Val">The argument name.</param>
        public RWizardApplicationGenericArgument IsInArguments(string Val)
        {
            if (AppFn == null)
                return null;
            else
            {
                foreach (RWizardApplicationGenericArgument e in AppFn.Arguments)
                {
                    if (e.Name == Val)
                    {
                        return e;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the function bound to the function argument with the given name, or null.
        /// </summary>
        /// <param name="Name">The function argument name.</param>
        public RWizardApplicationsFunction IsInFunctionArguments(string Name)
        {
            if (AppFn == null)
                return null;
            else
            {
                foreach (RWizardApplicationsFunctionFunctionArgument e in AppFn.FunctionArguments)
                {
                    if (e.Name == Name)
                        return e.Function;
                }
                return null;
            }
        }

        private static int CompareKVP(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
        {
            return a.Value.CompareTo(b.Value);
        }
        #endregion
    }
}
