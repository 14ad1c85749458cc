/*
 * Keeps one wait window alive on its own background thread, and lets other threads change it only
 * through static fields. ShowWaitForm starts a task that creates and shows the window, and blocks
 * until it is visible. After that, the Set* and Refresh* methods write the title, messages, bar
 * values and cancel settings under lockRefreshObject. The task's loop copies those values onto the
 * controls about every 50 ms and moves the window topmost, just above the application's windows,
 * or to the bottom, depending on which window has the foreground. CloseWaitForm raises
 * CloseWaitFormFlag and waits for the loop to close the window and clear the shared state.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ModestRLib
{
    public class WaitformDoubleBar : System.Windows.Forms.Form
    {
        /// <summary>
        /// Z-order state the loop last applied; the loop compares it with a newly computed state
        /// and calls SetWindowPos only when they differ, and None forces the next pass to reapply.
        /// </summary>
        private enum CurrentWFStatus
        {
            None,
            ShowOnTop,
            ShowUnactive,
            HiddenFlag
        }

        /// <summary>
        /// Flags for GetWindow; GW_HWNDPREV returns the window directly above the given one in
        /// Z-order, which ShowUnactive relies on.
        /// </summary>
        internal const int GW_HWNDPREV = 3;
        internal const int GW_CHILD = 5;
        internal const int GW_ENABLEDPOPUP = 6;

        /// <summary>
        /// Special hWndInsertAfter values for SetWindowPos, passed wrapped in an IntPtr.
        /// </summary>
        internal const int HWND_BOTTOM = 1;
        internal const int HWND_NOTOPMOST = -2;
        internal const int HWND_TOP = 0;
        internal const int HWND_TOPMOST = -1;

        [DllImport("user32.dll")]
        internal static extern bool SetWindowPos(IntPtr hWnd,
        IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, out UInt32 ProcessId);

        [DllImport("user32", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr GetWindow(IntPtr hwnd, int wFlag);

        /// <summary>
        /// Set true only by the cancel button and meant to be read by the running work;
        /// ShowWaitForm and the end of CloseWaitForm reset it, so it must be checked before the
        /// window is closed.
        /// </summary>
        public static volatile bool Cancel = false;
        private static volatile bool AskIfCancel = false;

        /// <summary>
        /// Cycling positions for the working-bar methods; each call shows the current count and
        /// advances it through 0..10, wrapping to 0.
        /// </summary>
        private static volatile int CurrentWorkingValue = 0;
        private static volatile int CurrentSecondWorkingValue = 0;

        /// <summary>
        /// The only window instance; it is created on the wait thread and set back to null when
        /// that thread's loop ends.
        /// </summary>
        private static volatile WaitformDoubleBar _WaitformDoubleBar;
        private static Task currentWaitformTask = null;

        /// <summary>
        /// Non-null while a window is alive, which makes ShowWaitForm update the existing window
        /// instead of starting another; the thread object is also the monitor shared by the loop's
        /// exit and CloseWaitForm.
        /// </summary>
        private static Thread currentDPWaitformThread = null;

        /// <summary>
        /// CloseWaitFormFlag ends the loop; HideWaitFormFlag only sends the window to the bottom of
        /// the Z-order.
        /// </summary>
        private static volatile bool CloseWaitFormFlag = false;
        private static volatile bool HideWaitFormFlag = false;
        /// <summary>
        /// Handle of the form that opened the window; while it has the foreground, IsActiveWindow
        /// keeps the wait window topmost.
        /// </summary>
        private static IntPtr currentFormTrigger = new IntPtr();

        private static DateTime lastInvoke = DateTime.Now;
        /// <summary>
        /// lockObject keeps ShowWaitForm and CloseWaitForm from overlapping; lockRefreshObject
        /// keeps RefreshForm from reading half-written display values.
        /// </summary>
        private static Object lockObject = new Object();
        private static Object lockRefreshObject = new Object();

        private static CurrentWFStatus currentWFStatus = CurrentWFStatus.None;

        /// <summary>
        /// Pending display values written by callers and applied by RefreshForm; a value above its
        /// maximum is clamped there, so value 150 with max 100 shows a full bar.
        /// </summary>
        private static volatile int maxMainProgressBarValue = 100;
        private static volatile int currentMainProgressBarValue = 0;

        private static volatile int maxSecondProgressBarValue = 100;
        private static volatile int currentSecondProgressBarValue = 0;

        private static volatile string mainMessageLabel = "";
        private static volatile string secondMessageLabel = "";

        private static volatile string titleLabel = "";

        private static volatile bool btCancelVisible = false;

        private static volatile ProgressBarStyle MainProgressBarStyle = ProgressBarStyle.Continuous;
        private static volatile ProgressBarStyle SecondProgressBarStyle = ProgressBarStyle.Continuous;

        /// <summary>
        /// Protected, so instances come only from internalShowWaitForm on the wait thread.
        /// </summary>
        protected WaitformDoubleBar()
        {
            InitializeComponent();
            pictureBoxLoading.BackColor = Color.Transparent;
        }

        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// True only while neither the hide nor the close flag is set; assigning false moves the
        /// window to the bottom rather than closing it, and assigning true clears only the hide
        /// flag.
        /// </summary>
        public static bool Showing
        {
            get
            {
                if (!HideWaitFormFlag && !CloseWaitFormFlag)
                    return true;
                else
                    return false;
            }
            set
            {
                if (value == true)
                    HideWaitFormFlag = false;
                else
                    HideWaitFormFlag = true;
            }
        }

        /// <summary>
        /// If the wait thread already exists, only the title, message and cancel settings change
        /// and the bars keep their values. A calling form with a public EnableDisable(bool) method
        /// is disabled through reflection; passing the same form to CloseWaitForm enables it again.
        /// </summary>
        public static void ShowWaitForm(string title, string labelText, Form CallingForm, bool showCancel = false, bool askIfCancel = false)
        {
            TorleNo.WaitformThreaded.CloseWaitForm(null);
            lock (lockObject)
            {
                // Reset first, so a call without a form does not keep the previous form's handle
                // as the trigger.
                currentFormTrigger = new IntPtr(0);
                if (CallingForm != null && CallingForm != null)
                    currentFormTrigger = CallingForm.Handle;

                if (CallingForm != null)
                {
                    Type formType = CallingForm.GetType();
                    MethodInfo methodInfo = formType.GetMethod("EnableDisable");
                    if (methodInfo != null)
                    {
                        methodInfo.Invoke(CallingForm, new object[] { false });
                    }
                }

                // Flags are reset before the thread check so a hidden or closing state does not
                // carry over, and status None makes the loop reapply the Z-order on its next pass.
                CloseWaitFormFlag = false;
                HideWaitFormFlag = false;
                Cancel = false;
                AskIfCancel = askIfCancel;
                currentWFStatus = CurrentWFStatus.None;

                if (currentDPWaitformThread == null)
                {
                    RunWaitFormTask(title, labelText, CallingForm, showCancel, askIfCancel);
                    Application.DoEvents();
                }
                else
                {
                    RefreshWaitForm2(title, labelText, showCancel, askIfCancel);
                }
            }
        }

        /// <summary>
        /// Starts the task that owns the window for its whole life and returns only after the
        /// window is shown. The caller holds the task's monitor while starting it, so the task's
        /// lock-and-PulseAll cannot run until Monitor.Wait has released that monitor, and the pulse
        /// cannot be missed.
        /// </summary>
        private static void RunWaitFormTask(string title, string labelText, Form CallingForm, bool showCancel = false, bool askIfCancel = false)
        {
            currentWaitformTask = new Task(() =>
            {
                // Recorded before the window exists; the window belongs to this thread and is
                // pumped only by the Application.DoEvents call in the loop below.
                currentDPWaitformThread = Thread.CurrentThread;
                try
                {
                    internalShowWaitForm(title, labelText, CallingForm, showCancel, askIfCancel);
                }
                catch
                {
                    // The window could not be built: wake the caller (it would wait for ever)
                    // and end the task without a window.
                    _WaitformDoubleBar = null;
                    currentDPWaitformThread = null;
                    lock (currentWaitformTask)
                    {
                        Monitor.PulseAll(currentWaitformTask);
                    }
                    return;
                }
                lock (currentWaitformTask)
                {
                    Monitor.PulseAll(currentWaitformTask);
                }

                while (!CloseWaitFormFlag)
                {
                    try
                    {
                        // An interrupt only shortens the sleep; the loop carries on.
                        Thread.Sleep(50);
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                    }

                    CurrentWFStatus newCurrentPosition;
                    // The hide flag wins; otherwise the window goes on top when the foreground
                    // window belongs to this process, is a window of the process, or is the
                    // trigger form.
                    if (!HideWaitFormFlag)
                    {
                        bool active;
                        // Without user32 (Mono on Linux) the foreground window is unknown: the
                        // application counts as active.
                        try { active = IsActiveProcess() || IsActiveWindow(); }
                        catch { active = true; }
                        if (active)
                        {
                            newCurrentPosition = CurrentWFStatus.ShowOnTop;
                        }
                        else
                        {
                            newCurrentPosition = CurrentWFStatus.ShowUnactive;
                        }
                    }
                    else
                    {
                        newCurrentPosition = CurrentWFStatus.HiddenFlag;
                    }

                    // Runs on every pass; RefreshForm replaces a label's font and text only when
                    // its text differs from the pending value.
                    RefreshForm();
                    Application.DoEvents();

                    // Positioning happens only on a state change, so the window is not raised
                    // again every 50 ms.
                    if (currentWFStatus != newCurrentPosition)
                    {
                        currentWFStatus = newCurrentPosition;

                        // Positioning errors are swallowed so the loop keeps running.
                        try
                        {
                            switch (currentWFStatus)
                            {
                                case CurrentWFStatus.ShowOnTop:
                                    SetWindowPos(_WaitformDoubleBar.Handle, new System.IntPtr(HWND_TOPMOST), _WaitformDoubleBar.Location.X, _WaitformDoubleBar.Location.Y, _WaitformDoubleBar.Size.Width, _WaitformDoubleBar.Size.Height, 0x0040);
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
                                _WaitformDoubleBar.TopMost = currentWFStatus == CurrentWFStatus.ShowOnTop;
                                if (currentWFStatus == CurrentWFStatus.HiddenFlag)
                                    _WaitformDoubleBar.SendToBack();
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                currentWFStatus = CurrentWFStatus.None;

                // Same monitor that CloseWaitForm waits on. Its Monitor.Wait cannot return until
                // this block releases the lock, so CloseWaitForm finishes only after the window is
                // closed and the fields are cleared.
                lock (currentDPWaitformThread)
                {
                    Monitor.PulseAll(currentDPWaitformThread);
                    _WaitformDoubleBar.Close();
                    _WaitformDoubleBar = null;
                    currentFormTrigger = new IntPtr(0);
                    currentDPWaitformThread = null;
                }
            });

            lock (currentWaitformTask)
            {
                currentWaitformTask.Start();
                Monitor.Wait(currentWaitformTask);
            }
        }

        /// <summary>
        /// Moves the window to the bottom of the Z-order; it stays shown.
        /// </summary>
        private static void HideWF()
        {
            SetWindowPos(_WaitformDoubleBar.Handle, new System.IntPtr(HWND_BOTTOM), _WaitformDoubleBar.Location.X, _WaitformDoubleBar.Location.Y, _WaitformDoubleBar.Size.Width, _WaitformDoubleBar.Size.Height, 0x0080);
        }

        /// <summary>
        /// Puts the wait window directly above the application's reference window, which is the
        /// last opened dialog or else the main form. Any window of another application that sits
        /// above it stays above. If there is no reference handle, no window above it, or an
        /// exception, the wait window goes to the bottom instead.
        /// </summary>
        private static void ShowUnactive()
        {
            try
            {
                bool setToBottom = true;

                {
                    IntPtr trigger = new IntPtr(0);
                    // Uses the handle of the last opened form from DialogControlerWF when there is
                    // one; otherwise it uses the main form handle from GlobalVarClass.
                    if (TorleNo.DialogControlerWF.GetLastOpenedForm() != null)
                    {
                        trigger = TorleNo.DialogControlerWF.GetLastOpenedFormHandle();
                    }
                    else
                    {
                        IntPtr st = TorleNo.GlobalVarClass.MainFormApplicationHandle;
                        trigger = TorleNo.GlobalVarClass.MainFormApplicationHandle;
                    }

                    // IntPtr.ToInt32 throws OverflowException in a 64-bit process for a handle
                    // that does not fit 32 bits; the catch below then sends the window to the
                    // bottom.
                    if (trigger.ToInt32() != 0)
                    {
                        // Inserting after the window directly above the reference places the wait
                        // window between the two.
                        IntPtr newTrigger = GetWindow(trigger, GW_HWNDPREV);

                        if (newTrigger.ToInt32() != 0)
                        {
                            SetWindowPos(_WaitformDoubleBar.Handle, newTrigger, _WaitformDoubleBar.Location.X, _WaitformDoubleBar.Location.Y, _WaitformDoubleBar.Size.Width, _WaitformDoubleBar.Size.Height, (int)0x0050);

                            setToBottom = false;
                        }
                    }
                }

                if (setToBottom)
                {
                    SetWindowPos(_WaitformDoubleBar.Handle, new System.IntPtr(HWND_BOTTOM), _WaitformDoubleBar.Location.X, _WaitformDoubleBar.Location.Y, _WaitformDoubleBar.Size.Width, _WaitformDoubleBar.Size.Height, 0x0080);
                }
            }
            catch
            {
                SetWindowPos(_WaitformDoubleBar.Handle, new System.IntPtr(HWND_BOTTOM), _WaitformDoubleBar.Location.X, _WaitformDoubleBar.Location.Y, _WaitformDoubleBar.Size.Width, _WaitformDoubleBar.Size.Height, 0x0080);
            }
        }

        /// <summary>
        /// True when the foreground window is the wait window, the main form or the trigger form.
        /// </summary>
        private static bool IsActiveWindow()
        {
            IntPtr activatedWindow = GetForegroundWindow();

            if (activatedWindow == _WaitformDoubleBar.Handle ||
                activatedWindow == TorleNo.GlobalVarClass.MainFormApplicationHandle ||
                currentFormTrigger == activatedWindow)
                return true;
            else
                return false;
        }

        /// <summary>
        /// A zero foreground handle counts as active, so the window stays on top rather than
        /// dropping while the foreground is changing.
        /// </summary>
        private static bool IsActiveProcess()
        {
            IntPtr activeWindowHandle = GetForegroundWindow();

            if (activeWindowHandle.ToInt64() == 0)
                return true;

            uint procID;
            GetWindowThreadProcessId(activeWindowHandle, out procID);
            // Compares the owning process ID of the foreground window with
            // GlobalVarClass.MainProcessID.
            if (procID == TorleNo.GlobalVarClass.MainProcessID)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Runs on the wait thread so the window belongs to that thread. The bar values and second
        /// message are not reset, so the first RefreshForm shows whatever an earlier session left.
        /// </summary>
        private static void internalShowWaitForm(string title, string labelText, Form callingForm, bool showCancel = false, bool askIfCancel = false)
        {
            _WaitformDoubleBar = new WaitformDoubleBar();

            Cancel = false;
            AskIfCancel = askIfCancel;
            btCancelVisible = showCancel;

            _WaitformDoubleBar.btCancel.Visible = showCancel;
            _WaitformDoubleBar.Show();
            _WaitformDoubleBar.BringToFront();
            _WaitformDoubleBar.TopLevel = true;

            titleLabel = title;
            _WaitformDoubleBar.Text = title;

            // Texts over 110 characters get a smaller regular font. Because mainMessageLabel is
            // then set to the same text, RefreshForm keeps this font until the message changes,
            // when it switches to 7 or 8.25 pt bold.
            if (labelText.Length > 110)
                _WaitformDoubleBar.LabelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            else
                _WaitformDoubleBar.LabelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            mainMessageLabel = labelText;
            _WaitformDoubleBar.LabelText.Text = labelText;
        }

        /// <summary>
        /// Called only from the wait thread's loop. Values are copied under the lock, and Refresh
        /// runs after the lock is released so callers are not blocked while the window paints.
        /// </summary>
        private static void RefreshForm()
        {
            lock (lockRefreshObject)
            {
                if (_WaitformDoubleBar.MainProgressBar.Style != MainProgressBarStyle)
                {
                    _WaitformDoubleBar.MainProgressBar.Style = MainProgressBarStyle;
                }
                if (_WaitformDoubleBar.SecondProgressBar.Style != SecondProgressBarStyle)
                {
                    _WaitformDoubleBar.SecondProgressBar.Style = SecondProgressBarStyle;
                }

                // Clamped before Value is assigned, and Maximum is set before Value, because
                // ProgressBar throws when Value exceeds Maximum; only the upper bound is checked.
                if (currentMainProgressBarValue > maxMainProgressBarValue)
                    currentMainProgressBarValue = maxMainProgressBarValue;

                _WaitformDoubleBar.MainProgressBar.Maximum = maxMainProgressBarValue;
                _WaitformDoubleBar.MainProgressBar.Value = currentMainProgressBarValue;

                if (currentSecondProgressBarValue > maxSecondProgressBarValue)
                    currentSecondProgressBarValue = maxSecondProgressBarValue;

                _WaitformDoubleBar.SecondProgressBar.Maximum = maxSecondProgressBarValue;
                _WaitformDoubleBar.SecondProgressBar.Value = currentSecondProgressBarValue;

                if (_WaitformDoubleBar.LabelText.Text != mainMessageLabel)
                {
                    if (mainMessageLabel.Length > 110)
                        _WaitformDoubleBar.LabelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Bold);
                    else
                        _WaitformDoubleBar.LabelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);

                    _WaitformDoubleBar.LabelText.Text = mainMessageLabel;
                }

                if (_WaitformDoubleBar.labelSubStatus.Text != secondMessageLabel)
                {
                    if (secondMessageLabel.Length > 110)
                        _WaitformDoubleBar.labelSubStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
                    else
                        _WaitformDoubleBar.labelSubStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);

                    _WaitformDoubleBar.labelSubStatus.Text = secondMessageLabel;
                }

                if (_WaitformDoubleBar.Text != titleLabel)
                    _WaitformDoubleBar.Text = titleLabel;

                // Applied on every pass, so the latest Set* call decides whether the button is
                // visible.
                _WaitformDoubleBar.btCancel.Visible = btCancelVisible;
            }

            _WaitformDoubleBar.Refresh();
        }

        /// <summary>
        /// Determinate mode: max 200 with value 50 shows a quarter-full bar. Every call also
        /// replaces the cancel settings with its own arguments, so leaving them out hides the
        /// button.
        /// </summary>
        public static void SetMainProgressBar(string message, int max, int value, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {
                maxMainProgressBarValue = max;
                currentMainProgressBarValue = value;
                mainMessageLabel = message;
                AskIfCancel = askIfCancel;
                btCancelVisible = showCancel;
                MainProgressBarStyle = ProgressBarStyle.Continuous;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Same as SetSecondProgressBar.
        /// </summary>
        public static void SetPanelProgressBar(string message, int max, int value, bool showCancel = false, bool askIfCancel = false)
        {
            SetSecondProgressBar(message, max, value, showCancel, askIfCancel);
        }

        /// <summary>
        /// Fills the lower bar and message in the same way; it also replaces the cancel settings.
        /// </summary>
        public static void SetSecondProgressBar(string message, int max, int value, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {
                maxSecondProgressBarValue = max;
                currentSecondProgressBarValue = value;
                secondMessageLabel = message;
                AskIfCancel = askIfCancel;
                btCancelVisible = showCancel;
                SecondProgressBarStyle = ProgressBarStyle.Continuous;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Marquee mode with a maximum of 10. Each call shows the counter and advances it: calls
        /// show 0, 1, ... 10; the counter then reaches 11, which is greater than 10, so the next
        /// call shows 0 again.
        /// </summary>
        public static void SetMainPanelWorkingBar(string message, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {
                MainProgressBarStyle = ProgressBarStyle.Marquee;

                AskIfCancel = askIfCancel;
                mainMessageLabel = message;
                maxMainProgressBarValue = 10;
                currentMainProgressBarValue = CurrentWorkingValue;
                CurrentWorkingValue++;
                CurrentWorkingValue = CurrentWorkingValue > maxMainProgressBarValue ? 0 : CurrentWorkingValue;
                btCancelVisible = showCancel;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Same cycling scheme for the lower bar and message, using its own counter.
        /// </summary>
        public static void SetSecondPanelWorkingBar(string message, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {
                SecondProgressBarStyle = ProgressBarStyle.Marquee;

                AskIfCancel = askIfCancel;
                secondMessageLabel = message;
                maxSecondProgressBarValue = 10;
                currentSecondProgressBarValue = CurrentSecondWorkingValue;
                CurrentSecondWorkingValue++;
                CurrentSecondWorkingValue = CurrentSecondWorkingValue > maxSecondProgressBarValue ? 0 : CurrentSecondWorkingValue;
                btCancelVisible = showCancel;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// The title reaches the window's caption on the loop's next pass.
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
        /// Used by ShowWaitForm when a window is already running; it leaves both bars and the
        /// second message untouched.
        /// </summary>
        public static void RefreshWaitForm2(string title, string labelText, bool showCancel = false, bool askIfCancel = false)
        {
            lock (lockRefreshObject)
            {
                titleLabel = title;
                mainMessageLabel = labelText;
                btCancelVisible = showCancel;
                AskIfCancel = askIfCancel;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Changes only the main message; RefreshForm picks the font by its length.
        /// </summary>
        public static void RefreshWaitForm(string labelText)
        {
            lock (lockRefreshObject)
            {
                mainMessageLabel = labelText;
            }

            Application.DoEvents();
        }

        /// <summary>
        /// Raises the close flag and waits up to 2 seconds for the loop to finish. If it times out,
        /// it aborts the thread and clears the field itself. It then re-enables the calling form;
        /// Cancel is reset at the very end.
        /// </summary>
        public static void CloseWaitForm(Form callingForm)
        {
            lock (lockObject)
            {
                try
                {
                    try
                    {
                        if (currentDPWaitformThread != null)
                        {
                            currentWFStatus = CurrentWFStatus.None;
                            lock (currentDPWaitformThread)
                            {
                                CloseWaitFormFlag = true;
                                // Monitor.Wait releases the thread monitor so the loop's final
                                // block can take it, and returns true once that block has pulsed
                                // and released it.
                                if (!Monitor.Wait(currentDPWaitformThread, 2000))
                                {
                                    currentDPWaitformThread.Abort();
                                    currentDPWaitformThread = null;
                                }
                            }
                            currentWFStatus = CurrentWFStatus.None;
                        }
                    }
                    catch
                    {
                    }

                    // Mirrors ShowWaitForm: EnableDisable(true) by reflection, then enables,
                    // selects and focuses the form and restores its cursor.
                    if (callingForm != null)
                    {
                        Type formType = callingForm.GetType();
                        MethodInfo methodInfo = formType.GetMethod("EnableDisable");
                        if (methodInfo != null)
                        {
                            methodInfo.Invoke(callingForm, new object[] { true });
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
        /// Runs on the wait thread. With AskIfCancel set, any answer other than Yes leaves the task
        /// running. The pending message is set along with the label so the next RefreshForm does
        /// not restore the old text.
        /// </summary>
        private void btCancel_Click(object sender, EventArgs e)
        {
            try
            {
                if (AskIfCancel)
                {
                    if (MessageBox.Show(this, "Are you sure you want to cancel current task?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                    {
                        return;
                    }
                }

                Cancel = true;
                mainMessageLabel = "Canceling task. Please wait...";
                LabelText.Text = "Canceling task. Please wait...";
            }
            catch
            {
            }
        }

        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// Designer-created controls; the static methods reach them through _WaitformDoubleBar.
        /// </summary>
        private System.Windows.Forms.Label labelSubStatus;
        private System.Windows.Forms.ProgressBar SecondProgressBar;
        private System.Windows.Forms.PictureBox pictureBoxLoading;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.ProgressBar MainProgressBar;
        private System.Windows.Forms.Label LabelText;

        /// <summary>
        /// Fixed 508x155 tool window with no control box, centred on screen, kept out of the
        /// taskbar, with a wait cursor and double buffering; images come from resources. The
        /// designer texts are placeholders: the first RefreshForm overwrites the sub-status label
        /// with secondMessageLabel, even if that is empty.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaitformDoubleBar));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.labelSubStatus = new System.Windows.Forms.Label();
            this.SecondProgressBar = new System.Windows.Forms.ProgressBar();
            this.pictureBoxLoading = new System.Windows.Forms.PictureBox();
            this.btCancel = new System.Windows.Forms.Button();
            this.MainProgressBar = new System.Windows.Forms.ProgressBar();
            this.LabelText = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoading)).BeginInit();
            this.SuspendLayout();
            // 
            // labelSubStatus
            // 
            this.labelSubStatus.AutoSize = true;
            this.labelSubStatus.Location = new System.Drawing.Point(12, 71);
            this.labelSubStatus.Name = "labelSubStatus";
            this.labelSubStatus.Size = new System.Drawing.Size(119, 13);
            this.labelSubStatus.TabIndex = 21;
            this.labelSubStatus.Text = "Current area processing";
            // 
            // SecondProgressBar
            // 
            this.SecondProgressBar.ForeColor = System.Drawing.Color.Aqua;
            this.SecondProgressBar.Location = new System.Drawing.Point(12, 87);
            this.SecondProgressBar.Name = "SecondProgressBar";
            this.SecondProgressBar.Size = new System.Drawing.Size(489, 18);
            this.SecondProgressBar.TabIndex = 20;
            this.SecondProgressBar.Value = 10;
            // 
            // pictureBoxLoading
            // 
            this.pictureBoxLoading.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxLoading.Image")));
            this.pictureBoxLoading.Location = new System.Drawing.Point(205, 110);
            this.pictureBoxLoading.Name = "pictureBoxLoading";
            this.pictureBoxLoading.Size = new System.Drawing.Size(38, 37);
            this.pictureBoxLoading.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxLoading.TabIndex = 19;
            this.pictureBoxLoading.TabStop = false;
            // 
            // btCancel
            // 
            this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btCancel.Image = ((System.Drawing.Image)(resources.GetObject("btCancel.Image")));
            this.btCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btCancel.Location = new System.Drawing.Point(427, 115);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(69, 28);
            this.btCancel.TabIndex = 18;
            this.btCancel.Text = "Cancel";
            this.btCancel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btCancel.UseVisualStyleBackColor = true;
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            // 
            // MainProgressBar
            // 
            this.MainProgressBar.Location = new System.Drawing.Point(12, 37);
            this.MainProgressBar.Name = "MainProgressBar";
            this.MainProgressBar.Size = new System.Drawing.Size(489, 23);
            this.MainProgressBar.TabIndex = 17;
            // 
            // LabelText
            // 
            this.LabelText.AutoSize = true;
            this.LabelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LabelText.Location = new System.Drawing.Point(12, 9);
            this.LabelText.Name = "LabelText";
            this.LabelText.Size = new System.Drawing.Size(167, 13);
            this.LabelText.TabIndex = 16;
            this.LabelText.Text = "Starting areas processing....";
            // 
            // WaitformDoubleBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(508, 155);
            this.ControlBox = false;
            this.Controls.Add(this.labelSubStatus);
            this.Controls.Add(this.SecondProgressBar);
            this.Controls.Add(this.pictureBoxLoading);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.MainProgressBar);
            this.Controls.Add(this.LabelText);
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WaitformDoubleBar";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Please wait..";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoading)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
}
