/*
 * Shows a splash window, then runs the main form with that splash passed in. Any exception that
 * escapes startup or the message loop shows its message and stack trace in an error box.
 */
using System;
using System.Windows.Forms;
namespace RWizard
{
    static class Program
    { 
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                SplashWindow mySplash = new SplashWindow();
                mySplash.Show();
                // Processes pending messages so the splash paints before the main form is built.
                Application.DoEvents();
                Application.Run(new RWizardMainForm(mySplash));
            }
            catch(Exception Ex)
            {
                SplashWindow mySplash = new SplashWindow();
                // This splash is only a backdrop for the error box, so its timer is stopped.
                mySplash.Temporizador.Stop();
                mySplash.Show();
                MessageBox.Show(Ex.Message + " " + Ex.StackTrace, "UNRECOVERABLE ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        

    }
}
