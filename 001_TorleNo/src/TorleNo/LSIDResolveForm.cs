/*
 * Runs an LSID lookup behind a modal wait dialog and reports whether it produced a result. Run
 * clears the previous outcome, rejects identifiers that are neither name nor taxon resources, then
 * shows the form. The timer's first tick creates the query and starts it in a task, and every tick
 * copies its step count and step text into the progress bar and label. The completion handler or a
 * cancelled or faulted task sets the outcome fields and assigns DialogResult, which closes the
 * dialog and hands control back to Run.
 */
using System;
using System.Windows.Forms;

namespace TorleNo
{
    public class LSIDResolveForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Created on the first timer tick, so it is null until the dialog has been shown.
        /// </summary>
        private LSIDStruct LSIDquery;

        /// <summary>
        /// Holds the reason for the last failure; Run fills in a generic text when nothing else set
        /// it.
        /// </summary>
        public string ErrorMessage;

        public bool Resolved;
        public LSIDStruct.LSIDResult Result;

        private string LSID;

        private System.Threading.Tasks.Task InternalTask;

        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Label labelText;
        private System.Windows.Forms.Timer timerResolving;

        public bool Cancelled = false;

        private System.ComponentModel.IContainer components = null;

        public LSIDResolveForm()
        {
            InitializeComponent();
        }

        public void SetLabelText(string text)
        {
            this.labelText.Text = text;
        }

        /// <summary>
        /// Returns true only when the completion handler reported success. It returns false for an
        /// invalid identifier, a user cancel or a failure, and resets all outcome fields first so
        /// the same form can be reused.
        /// </summary>
        public bool Run(string LSID, bool ShowErrorMessage, Form owner)
        {

            this.Cancelled = false;
            this.ErrorMessage = "";
            this.Resolved = false;
            this.Result = null;
            this.LSIDquery =null;
            this.InternalTask = null; ;

            this.LSID = LSID;
            if(!LSIDStruct.IsValidNameResourceLSID(LSID) && !LSIDStruct.IsValidTaxonResourceLSID(LSID))
            {
                ErrorMessage = "The LSID entered is not a name/taxon resource. It cannot be used to obtain a species name.";
                if (ShowErrorMessage) MessageBoxWF.Show(this, ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
  

            // Blocks until DialogResult is set by the cancel button, the completion handler or the
            // timer.
            if (DialogControlerWF.ShowDialogWF(this, owner) == DialogResult.Cancel)
            {
                this.timerResolving.Enabled = false;
                this.Cancelled = true;
                return false;
            }
            else
            {
                this.timerResolving.Enabled = false;

                if (!this.Resolved & ShowErrorMessage)
                {
                    if (String.IsNullOrEmpty(ErrorMessage)) ErrorMessage = "Unexpected error. Cannot resolve LSID.";
                    MessageBoxWF.Show(this, ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return this.Resolved;
            }

        }

        /// <summary>
        /// Assigning DialogResult here closes the modal dialog, so Run resumes with the outcome
        /// stored just before.
        /// </summary>
        private void x_LSIDResolveCompletedEventHandler(Object sender, LSIDResolveCompletedEventArgs e)
        {
            Cancelled = e.Cancelled;
            if (e.Cancelled || e.Error)
            {
                ErrorMessage = e.ErrorMsg;
                Resolved = false;
                DialogResult = DialogResult.Abort;
            }
            else
            {
                Resolved = true;
                Result = e.LSIDAnswer;
                DialogResult = DialogResult.Abort;
            }
        }

        private void btCancel_Click(object sender, EventArgs e)
        {
            this.Cancelled = true;
            try
            {
                // Exceptions are ignored so the dialog still closes as cancelled, including when
                // no query exists yet.
                this.LSIDquery.CancelAsyncResolving();
            }
            catch { }
            DialogResult = DialogResult.Cancel;
        }

        private void LSIDResolveForm_FormClosing(object sender, FormClosingEventArgs e)
        {

            this.timerResolving.Enabled = false;

        }

        private void timerResolving_Tick(object sender, EventArgs e)
        {
            // Only the first tick starts the lookup; the handler is attached inside the task
            // before ResolveLSIDAsync is called.
            if (this.InternalTask == null)
            {
                this.LSIDquery = new LSIDStruct(LSID);
                this.InternalTask= new System.Threading.Tasks.Task(() =>
                    {
                        this.LSIDquery.LSIDResolveCompleted += new LSIDStruct.LSIDResolveCompletedEventHandler(x_LSIDResolveCompletedEventHandler);
                        this.LSIDquery.ResolveLSIDAsync();
                    });
                this.InternalTask.Start();

            }

            
            // Four steps fill the bar; CurrentStepCount must stay within 0 to 4, or setting Value
            // throws.
            progressBar1.Maximum = 4;
            progressBar1.Value = this.LSIDquery.CurrentStepCount;

            this.labelText.Text = this.LSIDquery.CurrentStep;


            // Catches cancellation or failure of the task body itself, which the completion event
            // does not report.
            if (this.InternalTask.IsCanceled)
            {
                this.Resolved = false;
                this.ErrorMessage ="Task cancelled";
                this.DialogResult = DialogResult.Abort;
            }
            else if (this.InternalTask.IsFaulted)
            {
                this.Resolved = false;
                this.ErrorMessage = "An unexpected error has been encountered";
                this.DialogResult = DialogResult.Abort;
            }
            
            


        }

        private void LSIDResolveForm_Shown(object sender, EventArgs e)
        {
            // Starting the timer here means the lookup begins only once the dialog is visible.
            this.timerResolving.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LSIDResolveForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.btCancel = new System.Windows.Forms.Button();
            this.labelText = new System.Windows.Forms.Label();
            this.timerResolving = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 30);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(420, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // btCancel
            // 
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Image = ((System.Drawing.Image)(resources.GetObject("btCancel.Image")));
            this.btCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btCancel.Location = new System.Drawing.Point(361, 58);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(71, 28);
            this.btCancel.TabIndex = 5;
            this.btCancel.Text = "Cancel";
            this.btCancel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btCancel.UseVisualStyleBackColor = true;
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            // 
            // labelText
            // 
            this.labelText.AutoSize = true;
            this.labelText.Location = new System.Drawing.Point(12, 9);
            this.labelText.Name = "labelText";
            this.labelText.Size = new System.Drawing.Size(150, 13);
            this.labelText.TabIndex = 6;
            this.labelText.Text = "Resolving LSID. Please wait...";
            // 
            // timerResolving
            // 
            this.timerResolving.Tick += new System.EventHandler(this.timerResolving_Tick);
            // 
            // LSIDResolveForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(439, 91);
            this.ControlBox = false;
            this.Controls.Add(this.labelText);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LSIDResolveForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Resolving LSID ";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LSIDResolveForm_FormClosing);
            this.Shown += new System.EventHandler(this.LSIDResolveForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

}
