using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RWizard;
using Xunit;

namespace Tests.RScripts
{
    /// <summary>
    /// Starts the program's main window (with R) once, on its own UI thread, for ALL part-002 tests that
    /// need R or the main window (R runs once per process, and R's console text goes to the ROutput of the
    /// first engine: Main.rOutput1). Tests run their steps on that thread through Ui(...). Modal windows
    /// (message boxes, the VIF dialog ...) are closed with OK by a timer, unless a test answers them
    /// itself (AutoCloseDialogs = false); their texts are kept in DialogTexts.
    /// </summary>
    public sealed class RScriptsFixture : IDisposable
    {
        public RWizardMainForm Main;
        public RWizard.RScripts Scripts;
        public readonly List<string> DialogTexts = new List<string>();
        public volatile bool AutoCloseDialogs = true;
        private readonly Thread UiThread;

        public RScriptsFixture()
        {
            // icons the program reads from its start-up folder (blank where the build did not copy them)
            foreach (string Icon in new[] { "CloseOne24.png", "CloseAll24.png", "Tree.png", "map3.png", "funct.png", "ArrowLeft.png", "FontIcon.png", "color_picker.png", "Var.png" })
            {
                string F = Path.Combine(Application.StartupPath, Icon);
                if (!File.Exists(F)) using (Bitmap B = new Bitmap(24, 24)) B.Save(F, System.Drawing.Imaging.ImageFormat.Png);
            }
            ProgramProperties.CheckNewVersions = false;
            // the user's folder for dropped scripts (R12), watched only where it exists
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Scripts"));
            ManualResetEvent Ready = new ManualResetEvent(false);
            Exception Error = null;
            UiThread = new Thread(() =>
            {
                try
                {
                    Main = new RWizardMainForm(new SplashWindow());
                    Scripts = Main.rScripts1;
                    System.Windows.Forms.Timer Closer = new System.Windows.Forms.Timer();
                    Closer.Interval = 150;
                    Closer.Tick += (s, e) => CloseDialogs();
                    Closer.Start();
                    Main.Shown += (s, e) => Ready.Set();
                    Application.Run(Main);
                }
                catch (Exception ex)
                {
                    Error = ex;
                    Ready.Set();
                }
            });
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.IsBackground = true;
            UiThread.Start();
            Ready.WaitOne(TimeSpan.FromMinutes(3));
            if (Error != null) throw new Exception("The main window could not start", Error);
        }

        private void CloseDialogs()
        {
            if (!AutoCloseDialogs) return;
            List<Form> Open = new List<Form>();
            foreach (Form F in Application.OpenForms) Open.Add(F);
            foreach (Form F in Open)
            {
                if (F == Main || !F.Modal) continue;
                lock (DialogTexts) DialogTexts.Add(F.Text + ": " + AllTexts(F));
                F.DialogResult = DialogResult.OK;
            }
        }

        private static string AllTexts(Control C)
        {
            string S = "";
            foreach (Control Child in C.Controls) S += Child.Text + " " + AllTexts(Child);
            // Mono's message box draws its message; the text is in a private field.
            FieldInfo Msg = C.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (Msg != null) S += Msg.GetValue(C);
            return S;
        }

        public T Ui<T>(Func<T> F)
        {
            return (T)Main.Invoke(F);
        }

        public void Ui(Action A)
        {
            Main.Invoke(A);
        }

        /// <summary>The first open window of type T, waited for up to Seconds; null if none opens.</summary>
        public T OpenedForm<T>(int Seconds) where T : Form
        {
            T F = null;
            DateTime Until = DateTime.Now.AddSeconds(Seconds);
            while (F == null && DateTime.Now < Until)
            {
                Thread.Sleep(200);
                F = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault());
            }
            return F;
        }

        /// <summary>Value of an R expression as text (first element), read through the program's engine.</summary>
        public string R(string Expression)
        {
            return Ui(() =>
            {
                List<string> L = Scripts.Engine.EvaluateIntern(Expression);
                return L.Count > 0 ? L[0] : null;
            });
        }

        public static T Field<T>(object O, string Name)
        {
            return (T)O.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(O);
        }

        public void Dispose()
        {
            // the UI thread must end, or its message loop takes the X events that later tests' windows wait for
            try { Ui(() => { try { Main.Close(); } finally { Application.ExitThread(); } }); } catch (Exception) { }
            if (!UiThread.Join(TimeSpan.FromSeconds(30))) UiThread.Abort();
            UiThread.Join(TimeSpan.FromSeconds(10));
        }
    }

    // The one collection of all part-002 tests that need R or windows (RMain, RScripts, RPackages, FunctionWizard).
    // Not run in parallel with other areas: these tests change static settings (UseRParser, ApplicationStartupPath).
    [CollectionDefinition("RScripts", DisableParallelization = true)]
    public class RScriptsCollection : ICollectionFixture<RScriptsFixture> { }
}
