/*
 * Runs one shared wait window on its own background task. The caller's thread writes the title,
 * message, progress settings and cancel-button settings into static volatile fields under
 * lockRefreshObject. The window's loop copies those fields onto the controls every 50 ms. On each
 * tick the loop also puts the window topmost, just above the application's top window, or at the
 * bottom of the Z order, depending on who owns the foreground window. ShowWaitForm must come
 * first: it either starts the loop or only updates the text of a running one. CloseWaitForm sets a
 * flag the loop watches, waits up to two seconds for the loop to signal, and then re-enables the
 * calling form.
 */
using ModestRLib;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;



namespace TorleNo
{
    public class WaitformThreaded : Form
    {


        /// <summary>
        /// Set to true only by the cancel button and reset to false by ShowWaitForm,
        /// internalShowWaitForm and CloseWaitForm, so worker code must poll it between showing and
        /// closing.
        /// </summary>
        public volatile static bool Cancel = false;
        /// <summary>
        /// When true, the cancel button asks the user for confirmation before it sets Cancel.
        /// </summary>
        volatile private static bool AskIfCancel = false;
        /// <summary>
        /// Feeds a changing value to the marquee bar; SetPanelWorkingBar cycles it from 0 to 10 and
        /// back to 0.
        /// </summary>
        volatile private static int CurrentWorkingValue = 0;


        /// <summary>
        /// The single window instance; it is created on the background thread and set to null there
        /// when the loop ends.
        /// </summary>
        volatile private static WaitformThreaded _WaitForm = null;
        private static Task currentWaitformTask = null;
        /// <summary>
        /// Non-null means a window loop is running; ShowWaitForm uses this to choose between
        /// starting the loop and refreshing it.
        /// </summary>
        private static Thread currentWaitformThread = null;
        /// <summary>
        /// When set, the loop ends and the window closes.
        /// </summary>
        volatile private static bool CloseWaitFormFlag = false;
        /// <summary>
        /// When set, the loop sends the window to the bottom of the Z order without closing it.
        /// </summary>
        volatile private static bool HideWaitFormFlag = false;
        /// <summary>
        /// Handle of the form passed to ShowWaitForm; if this window is in the foreground, the
        /// application counts as active.
        /// </summary>
        private static IntPtr currentFormTrigger = new IntPtr();
        private static DateTime lastInvoke = DateTime.Now;

        /// <summary>
        /// lockObject serializes ShowWaitForm against CloseWaitForm; lockRefreshObject guards the
        /// display fields shared by the setters and RefreshForm.
        /// </summary>
        private static Object lockObject = new object();
        private static Object lockRefreshObject = new object();

        /// <summary>
        /// The Z-order state last applied by the loop; setting it back to None forces the next tick
        /// to apply a state again.
        /// </summary>
        private static CurrentWFStatus currentWFStatus = CurrentWFStatus.None;
        private enum CurrentWFStatus
        {
            None,
            ShowOnTop,
            ShowUnactive,
            HiddenFlag
        }

        /// <summary>
        /// These display fields are written by the public setters on any thread and copied onto the
        /// controls only by RefreshForm, on the window thread.
        /// </summary>
        volatile private static bool progressBarVisible = false;
        volatile private static int maxProgressBarValue = 100;
        volatile private static int currentProgressBarValue = 0;
        volatile private static string messageLabel = "";
        volatile private static string titleLabel = "";
        volatile private static bool btCancelVisible = false;
        volatile private static ProgressBarStyle progressBarStyle = ProgressBarStyle.Continuous;




        // forma de mover o reservar el Zorder de la ventana
        private const int GW_HWNDPREV = 3;
        private const int GW_CHILD = 5;
        private const int GW_ENABLEDPOPUP = 6; // The ventana is enabled popup window.

        /// <summary>
        /// These values are passed as the hWndInsertAfter argument of SetWindowPos.
        /// </summary>
        private const int HWND_BOTTOM = 1;
        private const int HWND_NOTOPMOST = -2;
        private const int HWND_TOP = 0;
        private const int HWND_TOPMOST = -1;

        [DllImport("user32.dll")]
        static internal extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        static internal extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static internal extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, out uint ProcessId);

        [DllImport("user32", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        static internal extern IntPtr GetWindow(IntPtr hwnd, int wFlag);



        /// <summary>
        /// Protected, so instances come only from internalShowWaitForm.
        /// </summary>
        protected WaitformThreaded()
        {
            InitializeComponent();
            pictureBoxLoading.BackColor = Color.Transparent;
        }

        

        /// <summary>
        /// Reads false once a hide or a close has been requested; setting it to false sends the
        /// window to the bottom on the next tick without closing it, and setting it to true brings
        /// it back.
        /// </summary>
        public static bool Showing
        {
            get
            {
                if (HideWaitFormFlag == true || CloseWaitFormFlag == true)
                {
                    return false;
                }

                return true;
            }
            set
            {
                HideWaitFormFlag = !value;

            }

        }

        public static void ShowWaitForm(string title, string labelText, Form CallingForm, bool showCancel = false, bool askIfCancel=false)
        {

            WaitformDoubleBar.CloseWaitForm(null);

            lock (lockObject)
            {
                currentFormTrigger = new IntPtr(0);
                // Zero stays the handle when no calling form is given, so IsActiveWindow then
                // matches only the wait window or the main form.
                if (CallingForm != null)
                    if (CallingForm != null)
                        currentFormTrigger = CallingForm.Handle;
                
                // If the calling form's type has a public EnableDisable method, it is called with
                // false here; CloseWaitForm calls it with true, so the same form should be passed
                // to both.
                if (CallingForm != null)
                {
                    Type t = CallingForm.GetType();
                    MethodInfo m = t.GetMethod("EnableDisable");
                    if (m != null)
                    {
                        m.Invoke(CallingForm, new object[] { false });
                    }
                }
                CloseWaitFormFlag = false;
                HideWaitFormFlag = false;
                Cancel = false;
                AskIfCancel = askIfCancel;

                // Resetting to None makes the loop re-apply the Z order on its next tick even if
                // the computed state has not changed.
                currentWFStatus = CurrentWFStatus.None;
                // A running loop only receives new text and cancel settings; a progress bar shown
                // earlier stays visible, because only internalShowWaitForm hides it.
                if (currentWaitformThread == null)
                {
                    RunWaitFormTask(title, labelText,CallingForm, showCancel,askIfCancel);
                    Application.DoEvents();
                }
                else {
                    RefreshWaitForm2(title, labelText,showCancel,askIfCancel);
                }

            }
        }





        /// <summary>
        /// Creates the task that builds and shows the window on its own thread. It blocks the
        /// caller until the task signals that construction finished or threw, so the setters that
        /// follow see _WaitForm already assigned.
        /// </summary>
        private static void RunWaitFormTask(string title, string labelText,Form CallingForm,bool showCancel=false, bool askIfCancel = false)
        {

            currentWaitformTask = new Task(() =>
            {
                // Recording the thread here is what makes ShowWaitForm and CloseWaitForm treat the
                // window as running.
                currentWaitformThread = Thread.CurrentThread;
                try
                {
                    internalShowWaitForm(title, labelText, CallingForm,showCancel,askIfCancel);
                    lock (currentWaitformTask) { Monitor.PulseAll(currentWaitformTask); }
                }
                catch
                {
                    // The window could not be built: the pulse must be sent holding the lock, or
                    // the caller waits for ever. The task then ends without a window.
                    _WaitForm = null;
                    currentWaitformThread = null;
                    lock (currentWaitformTask) { Monitor.PulseAll(currentWaitformTask); }
                    return;
                }


                // The loop runs on the thread that created the form, so its controls are touched
                // only from their owner thread, and the Application.DoEvents call below is the
                // window's message pump.
                while (!CloseWaitFormFlag)
                {
                    // One tick is 50 ms; an interrupt only ends the sleep early.
                    try { Thread.Sleep(50); }
                    catch (ThreadInterruptedException) { }

                    CurrentWFStatus newStatus;
                    // The hide flag wins. Otherwise a foreground window owned by this process, or
                    // the wait form, the main form or the calling form, gives ShowOnTop. A window
                    // of another program gives ShowUnactive.
                    if (HideWaitFormFlag == false)
                    {
                        bool active;
                        // Without user32 (Mono on Linux) the foreground window is unknown: the
                        // application counts as active.
                        try { active = IsActiveProcess() || IsActiveWindow(); }
                        catch { active = true; }
                        if (active)
                        {
                            newStatus = CurrentWFStatus.ShowOnTop;
                        }
                        else
                        {
                            newStatus = CurrentWFStatus.ShowUnactive;
                        }
                    }
                    else
                    {
                        newStatus = CurrentWFStatus.HiddenFlag;
                    }


                    RefreshForm();
                    Application.DoEvents();

                    // SetWindowPos is called only when the state changes, so a steady state costs
                    // no window-positioning call per tick.
                    if (currentWFStatus != newStatus)
                    {
                        currentWFStatus = newStatus;

                        try
                        {
                            switch (currentWFStatus)
                            {
                                case CurrentWFStatus.ShowOnTop:
                                    SetWindowPos(_WaitForm.Handle, new IntPtr(HWND_TOPMOST),
                                                _WaitForm.Location.X,
                                                _WaitForm.Location.Y,
                                                _WaitForm.Size.Width,
                                                _WaitForm.Size.Height, 0x0040);
                                    break;
                                case CurrentWFStatus.ShowUnactive:
                                    ShowUnactive();
                                    break;
                                case CurrentWFStatus.HiddenFlag:
                                    HideWF();
                                    break;
                            }
                        }
                        catch
                        {
                            // No SetWindowPos (Mono on Linux): TopMost gives the same on-top / hidden states.
                            try
                            {
                                _WaitForm.TopMost = currentWFStatus == CurrentWFStatus.ShowOnTop;
                                if (currentWFStatus == CurrentWFStatus.HiddenFlag)
                                    _WaitForm.SendToBack();
                            }
                            catch { }
                        }

                    }

                }

                // Reached after CloseWaitForm sets the flag. CloseWaitForm's Monitor.Wait has
                // released its lock on the thread object, so this lock can be taken; the pulse
                // wakes it, and the cleared fields let the next ShowWaitForm start a new task.
                currentWFStatus = CurrentWFStatus.None;
                lock (currentWaitformThread)
                {
                    Monitor.PulseAll(currentWaitformThread);
                    _WaitForm.Close();
                    _WaitForm = null;

                    currentFormTrigger = new System.IntPtr(0);
                    currentWaitformThread = null;


                }

            });

            // The lock is taken before Start, so the task's lock-and-pulse can enter only after
            // Monitor.Wait has released the lock, and the pulse cannot arrive before the wait
            // begins.
            lock (currentWaitformTask)
            {
                currentWaitformTask.Start();
                Monitor.Wait(currentWaitformTask);
            }
        }


        /// <summary>
        /// Sends the window to the bottom of the Z order and keeps its current location and size.
        /// </summary>
        private static void HideWF()
        {
            SetWindowPos(_WaitForm.Handle, new IntPtr(HWND_BOTTOM),
                                                _WaitForm.Location.X,
                                                _WaitForm.Location.Y,
                                                _WaitForm.Size.Width,
                                                _WaitForm.Size.Height, 0x0080);
        }


        /// <summary>
        /// Finds the window directly above the application's anchor window, which is the last
        /// opened dialog or else the main form, and inserts the wait form just below it. This
        /// leaves the wait form just above the anchor and under other programs. When there is no
        /// anchor, no window above it, or an exception, the wait form goes to the bottom instead.
        /// </summary>
        private static void ShowUnactive()
        {
            try
            {
                bool notSetWindowPos = true;
                IntPtr lastHWND = new IntPtr(0);
                if (DialogControlerWF.GetLastOpenedForm() != null)
                {
                    lastHWND = DialogControlerWF.GetLastOpenedFormHandle();
                }
                else
                {
                    IntPtr forNull = GlobalVarClass.MainFormApplicationHandle;
                    lastHWND = GlobalVarClass.MainFormApplicationHandle;
                }

                // A zero handle means there is no anchor window.
                if (lastHWND.ToInt32() != 0)
                {

                    lastHWND = GetWindow(lastHWND, GW_HWNDPREV);
                    if (lastHWND.ToInt32() != 0)
                    {
                        SetWindowPos(_WaitForm.Handle, lastHWND, _WaitForm.Location.X,
                                                _WaitForm.Location.Y,
                                                _WaitForm.Size.Width,
                                                _WaitForm.Size.Height, 0x0050);
                        notSetWindowPos = false;

                    }

                }
                if (notSetWindowPos)
                {
                    SetWindowPos(_WaitForm.Handle, new IntPtr(HWND_BOTTOM),
                                                _WaitForm.Location.X,
                                                _WaitForm.Location.Y,
                                                _WaitForm.Size.Width,
                                                _WaitForm.Size.Height, 0x0080);
                }
            }
            catch
            {
                SetWindowPos(_WaitForm.Handle, new IntPtr(HWND_BOTTOM),
                                                _WaitForm.Location.X,
                                                _WaitForm.Location.Y,
                                                _WaitForm.Size.Width,
                                                _WaitForm.Size.Height, 0x0080);
            }
        }


        /// <summary>
        /// True when the foreground window is the wait form, the application's main form or the
        /// form that opened the wait window.
        /// </summary>
        private static bool IsActiveWindow()
        {
            IntPtr forwindow = GetForegroundWindow();
            if (forwindow == _WaitForm.Handle || forwindow == GlobalVarClass.MainFormApplicationHandle || currentFormTrigger == forwindow)
                return true;
            return false;
        }

        /// <summary>
        /// A zero foreground handle counts as active. Otherwise the process ID that owns the
        /// foreground window is compared with GlobalVarClass.MainProcessID.
        /// </summary>
        private static bool IsActiveProcess()
        {
            IntPtr forwindow = GetForegroundWindow();
            if (forwindow.ToInt64() == 0)
                return true;
            uint prid;
            GetWindowThreadProcessId(forwindow, out prid);
            if ((long)prid == GlobalVarClass.MainProcessID)
                return true;
            return false;
        }


        /// <summary>
        /// Lets Show be marshalled through Invoke when InvokeRequired is true.
        /// </summary>
        private delegate void SetShowCallback();
        private static void ShowCallback()
        {

            _WaitForm.Show();
        }

        /// <summary>
        /// Runs on the window thread. It creates the form, resets Cancel and the progress state,
        /// shows the window, and sets the first title and message directly on the controls and in
        /// the shared fields, so the first RefreshForm finds nothing to change.
        /// </summary>
        private static void internalShowWaitForm(string title, string labelText, Form callingForm,bool showCancel=false, bool askIfCancel=false)
        {
            _WaitForm = new WaitformThreaded();
            Cancel = false;
            AskIfCancel = askIfCancel;


            progressBarVisible = false;
            btCancelVisible = showCancel;

            _WaitForm.btCancel.Visible = showCancel;

            // The bar starts at x 12. With width 307 it ends at 319, clear of the cancel button at
            // 326; with width 379 it ends at 391.
            if (showCancel)
                _WaitForm.PanelProgressBar.Width = 307;
            else
                _WaitForm.PanelProgressBar.Width = 379;


            if (_WaitForm.InvokeRequired) {
                SetShowCallback del = new SetShowCallback(ShowCallback);
                _WaitForm.Invoke(del);
            }
            else
            {
                _WaitForm.Show();

            }

            _WaitForm.BringToFront();
            _WaitForm.TopLevel = true;

            // The bar starts hidden, so the loading image is shown in its place.
            _WaitForm.pictureBoxLoading.Visible = !_WaitForm.PanelProgressBar.Visible;


            titleLabel = title;
            _WaitForm.Text = title;

            // Messages longer than 110 characters get a 9-point font instead of 10 to fit the
            // 379×46 label; a 120-character message gets 9 points.
            if (labelText.Length > 110)
                _WaitForm.LabelText.Font = new Font("Microsoft Sans Serif", 9f);
            else
                _WaitForm.LabelText.Font = new Font("Microsoft Sans Serif", 10f);

           messageLabel = labelText;
            _WaitForm.LabelText.Text = labelText;


        }

        /// <summary>
        /// Called on every tick on the window thread. It copies the shared fields onto the controls
        /// under lockRefreshObject. The message font and text, the title and the bar style are
        /// assigned only when they differ from what is shown.
        /// </summary>
        private static void RefreshForm()
        {

            lock (lockRefreshObject)
            {
                if (progressBarVisible != _WaitForm.PanelProgressBar.Visible)
                {
                    _WaitForm.PanelProgressBar.Visible = progressBarVisible;
                    _WaitForm.pictureBoxLoading.Visible = !progressBarVisible;

                }

                if (progressBarVisible)
                {
                    if (_WaitForm.PanelProgressBar.Style != progressBarStyle)
                    {
                        _WaitForm.PanelProgressBar.Style = progressBarStyle;
                    }

                    // The value is clamped to the maximum and written back into the shared field;
                    // with a maximum of 10 and a value of 12, both the field and the bar get 10.
                    if (currentProgressBarValue > maxProgressBarValue)
                        currentProgressBarValue = maxProgressBarValue;

                    _WaitForm.PanelProgressBar.Maximum = maxProgressBarValue;
                    _WaitForm.PanelProgressBar.Value = currentProgressBarValue;

                }

                if (_WaitForm.LabelText.Text != messageLabel)
                {
                    if (messageLabel.Length > 110)
                        _WaitForm.LabelText.Font = new Font("Microsoft Sans Serif", 9f);
                    else
                        _WaitForm.LabelText.Font = new Font("Microsoft Sans Serif", 10f);
                    _WaitForm.LabelText.Text = messageLabel;
                }

                if (_WaitForm.Text != titleLabel)
                    _WaitForm.Text = titleLabel;


                _WaitForm.btCancel.Visible = btCancelVisible;

                // The bar width is matched to the cancel button's visibility on every tick: 307
                // with the button, 379 without.
                int force = 379;
                if (btCancelVisible)
                {
                    force = 307;
                }
                if (_WaitForm.PanelProgressBar.Width != force)
                    _WaitForm.PanelProgressBar.Width = force;
            }

            // Repaints after the lock is released, so setters on other threads are not blocked
            // during painting.
            _WaitForm.Refresh();



        }



        /// <summary>
        /// Switches from the loading image to a continuous bar; a maximum of 200 and a value of 50
        /// fill a quarter of it. showCancel defaults to false, so each call must pass it again to
        /// keep the cancel button.
        /// </summary>
        public static void SetPanelProgressBar(string message, int max, int value, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {

                progressBarVisible = true;
                maxProgressBarValue = max;
                currentProgressBarValue = value;
                messageLabel = message;
                AskIfCancel = askIfCancel;
                btCancelVisible = showCancel;
                progressBarStyle = ProgressBarStyle.Continuous;
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Shows a marquee bar with a maximum of 10 and gives it the current working value, then
        /// advances that value for the next call.
        /// </summary>
        public static void SetPanelWorkingBar(string message, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {
                progressBarStyle = ProgressBarStyle.Marquee;

                AskIfCancel = askIfCancel;
                messageLabel = message;
                progressBarVisible = true;
                maxProgressBarValue = 10;
                currentProgressBarValue = CurrentWorkingValue;
                CurrentWorkingValue++;
                // The value is used first and incremented after: calls give 0, 1, … 10, and then 0
                // again once the counter passes 10.
                CurrentWorkingValue = CurrentWorkingValue > maxProgressBarValue ? 0 : CurrentWorkingValue;
                btCancelVisible = showCancel;
            }
            Application.DoEvents();
        }



        /// <summary>
        /// Only the title changes; the next tick copies it to the window caption.
        /// </summary>
        public static void SetTitle(string title)
        {
            lock (lockRefreshObject)
            {

                titleLabel = title;
            }
            Application.DoEvents();
        }


        /// <summary>
        /// Replaces the title, message and cancel settings without touching the progress bar state.
        /// </summary>
        public static void RefreshWaitForm2(string title, string labelText, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {
                titleLabel = title;
                messageLabel = labelText;
                btCancelVisible = showCancel;
                AskIfCancel = askIfCancel;

            }
            Application.DoEvents();
        }

        /// <summary>
        /// Replaces only the message; the font is chosen again when the next tick applies it.
        /// </summary>
        public static void RefreshWaitForm(string labelText)
        {
            lock (lockRefreshObject)
            {
                messageLabel = labelText;
            }
                Application.DoEvents();
        }


        /// <summary>
        /// Sets the close flag while holding the thread object. Monitor.Wait releases that lock and
        /// waits up to 2000 ms for the loop's pulse; without the pulse, the thread is aborted and
        /// cleared. Errors are swallowed, and the calling form is re-enabled either way. Cancel is
        /// reset at the end, so workers must read it before calling this method.
        /// </summary>
        public static void CloseWaitForm(Form callingForm)
        {
            lock (lockObject)
            {

                try
                {

                    try
                    {
                        // With no running loop, only the calling form is restored.
                        if (currentWaitformThread != null)
                        {
                            currentWFStatus = CurrentWFStatus.None;
                            lock (currentWaitformThread)
                            {
                                CloseWaitFormFlag = true;
                                if (!Monitor.Wait(currentWaitformThread, 2000))
                                {

                                    currentWaitformThread.Abort();
                                    currentWaitformThread = null;

                                }
                            }
                            currentWFStatus = CurrentWFStatus.None;
                        }

                    }
                    catch
                    {
                    }

                    // Undoes ShowWaitForm's EnableDisable(false), then enables and focuses the
                    // form and restores its default cursor.
                    if (callingForm != null)
                    {

                        Type t = callingForm.GetType();
                        MethodInfo m = t.GetMethod("EnableDisable");
                        if (m != null)
                        {
                            m.Invoke(callingForm, new object[] { true });
                        }

                        callingForm.Enabled = true;
                        callingForm.Select();
                        callingForm.Focus();
                        callingForm.Cursor = Cursors.Default;
                        callingForm = null;
                    }

                }
                catch
                {
                }


            }
            Cancel = false;
        }

        /// <summary>
        /// Runs on the window thread. The optional confirmation box is owned by the wait form. The
        /// message is written to both the shared field and the label, so the next RefreshForm does
        /// not put back the older message.
        /// </summary>
        private void btCancel_Click(object sender, EventArgs e)
        {
            try
            {
                if (AskIfCancel)
                {
                    if (!(MessageBox.Show(this,"Are you sure you want to cancel current task?","Warning",MessageBoxButtons.YesNo, MessageBoxIcon.Warning)== DialogResult.Yes))
                        return ;
                }
                Cancel = true;
                messageLabel = "Canceling task. Please wait...";
                LabelText.Text =  "Canceling task. Please wait...";
                return;

            }
            catch { }
        }



        /// <summary>
        /// Disposes the container that owns the timer along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Timer timer1;
        public System.Windows.Forms.Label LabelText;
        private System.Windows.Forms.ProgressBar PanelProgressBar;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.PictureBox pictureBox1;
        private PictureBox pictureBoxLoading;

        /// <summary>
        /// Lays out a 403×88 window without a control box or taskbar entry, centred on screen, with
        /// a wait cursor. The label sits at (12,7), the hidden bar at (12,62), the hidden cancel
        /// button at (326,54) and the loading image at (183,48).
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaitformThreaded));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.LabelText = new System.Windows.Forms.Label();
            this.PanelProgressBar = new System.Windows.Forms.ProgressBar();
            this.btCancel = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBoxLoading = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoading)).BeginInit();
            this.SuspendLayout();
            // 
            // LabelText
            // 
            this.LabelText.BackColor = System.Drawing.Color.Transparent;
            this.LabelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LabelText.ForeColor = System.Drawing.Color.Navy;
            this.LabelText.Location = new System.Drawing.Point(12, 7);
            this.LabelText.Name = "LabelText";
            this.LabelText.Size = new System.Drawing.Size(379, 46);
            this.LabelText.TabIndex = 0;
            this.LabelText.Text = "Starting task. Please wait...";
            this.LabelText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // PanelProgressBar
            // 
            this.PanelProgressBar.Location = new System.Drawing.Point(12, 62);
            this.PanelProgressBar.Name = "PanelProgressBar";
            this.PanelProgressBar.Size = new System.Drawing.Size(388, 23);
            this.PanelProgressBar.TabIndex = 1;
            this.PanelProgressBar.Visible = false;
            // 
            // btCancel
            // 
            this.btCancel.Cursor = System.Windows.Forms.Cursors.Default;
            this.btCancel.Image = ((System.Drawing.Image)(resources.GetObject("btCancel.Image")));
            this.btCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btCancel.Location = new System.Drawing.Point(326, 54);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 33);
            this.btCancel.TabIndex = 2;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            this.btCancel.Visible = false;
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(383, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(18, 23);
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            // 
            // pictureBoxLoading
            // 
            this.pictureBoxLoading.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxLoading.Image")));
            this.pictureBoxLoading.Location = new System.Drawing.Point(183, 48);
            this.pictureBoxLoading.Name = "pictureBoxLoading";
            this.pictureBoxLoading.Size = new System.Drawing.Size(38, 37);
            this.pictureBoxLoading.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxLoading.TabIndex = 4;
            this.pictureBoxLoading.TabStop = false;
            // 
            // WaitformThreaded
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(403, 88);
            this.ControlBox = false;
            this.Controls.Add(this.pictureBoxLoading);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.PanelProgressBar);
            this.Controls.Add(this.LabelText);
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WaitformThreaded";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Please wait..";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoading)).EndInit();
            this.ResumeLayout(false);

        }


    }




}
