/*
 * Forwards each wait-form call to two static wait forms, TorleNo.WaitformThreaded and
 * WaitformDoubleBar, so callers drive both through one API. Cancel and Showing combine the two
 * forms' flags with OR.
 */
using System.Windows.Forms;
using ModestRLib;

namespace ModestRLib
{
    public class ActiveWaitForm
    {

        /// <summary>
        /// Reads true if either form has been cancelled; setting writes the same value to both, so
        /// assigning false clears a cancel raised by either one.
        /// </summary>
        public static bool Cancel {
            get {
                return TorleNo.WaitformThreaded.Cancel || WaitformDoubleBar.Cancel;
            }
            set {
                TorleNo.WaitformThreaded.Cancel = value;
                WaitformDoubleBar.Cancel = value;
            }
        }

        /// <summary>
        /// The threaded form receives this as its panel progress bar, while the double-bar form
        /// receives it as its main bar.
        /// </summary>
        public static void SetMainProgressBar(string message, int max, int value, bool showCancel = false, bool askIfCancel = false)
        {
            TorleNo.WaitformThreaded.SetPanelProgressBar(message, max, value, showCancel, askIfCancel);

            WaitformDoubleBar.SetMainProgressBar(message, max, value, showCancel, askIfCancel);
        }

        public static void SetPanelProgressBar(string message, int max, int value, bool showCancel = false, bool askIfCancel = false)
        {
            TorleNo.WaitformThreaded.SetPanelProgressBar(message, max, value, showCancel, askIfCancel);

            WaitformDoubleBar.SetPanelProgressBar(message, max, value, showCancel, askIfCancel);
        }

        public static void RefreshWaitForm(string message)
        {
            TorleNo.WaitformThreaded.RefreshWaitForm(message);

            WaitformDoubleBar.RefreshWaitForm(message);
            
        }

        public static void RefreshWaitForm2(string title, string labelText, bool showCancel = false, bool askIfCancel = false)
        {
            TorleNo.WaitformThreaded.RefreshWaitForm2(title, labelText, showCancel, askIfCancel);

            WaitformDoubleBar.RefreshWaitForm2(title, labelText, showCancel, askIfCancel);
        }

        /// <summary>
        /// The same callingForm is passed to both close calls.
        /// </summary>
        public static void CloseWaitForm(Form callingForm)
        {
            TorleNo.WaitformThreaded.CloseWaitForm(callingForm);

            WaitformDoubleBar.CloseWaitForm(callingForm);
        }

        public static void SetTitle(string title)
        {
            TorleNo.WaitformThreaded.SetTitle(title);

            WaitformDoubleBar.SetTitle(title);
        }

        /// <summary>
        /// A call with only a message binds to this overload rather than the one with optional
        /// parameters, and both forms get false for showCancel and askIfCancel.
        /// </summary>
        public static void SetPanelWorkingBar(string title)
        {
            TorleNo.WaitformThreaded.SetPanelWorkingBar(title, false, false);
            WaitformDoubleBar.SetSecondPanelWorkingBar(title, false, false);
        }

        public static void SetPanelWorkingBar(string message, bool showCancel = false, bool askIfCancel = false)
        {
            TorleNo.WaitformThreaded.SetPanelWorkingBar(message, showCancel, askIfCancel);
            // The double-bar form shows this on its second panel's working bar.
            WaitformDoubleBar.SetSecondPanelWorkingBar(message, showCancel, askIfCancel);
        }

        public static bool Showing
        {
            get
            {
                // True while either form is showing.
                return TorleNo.WaitformThreaded.Showing || WaitformDoubleBar.Showing;
            }
        }
        
    }
}
