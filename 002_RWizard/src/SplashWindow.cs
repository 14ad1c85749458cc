using System;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Start-up screen. Its timer (Temporizador) closes it after a few seconds; the main window closes it
    /// as soon as it is ready. After a fatal error Program.Main stops the timer so that it stays up.
    /// </summary>
    public class SplashWindow : Form
    {
        public System.Windows.Forms.Timer Temporizador;
        private Label labelTitle;
        private Label labelInfo;

        public SplashWindow()
        {
            Temporizador = new System.Windows.Forms.Timer();
            labelTitle = new Label();
            labelInfo = new Label();
            SuspendLayout();

            labelTitle.Text = "RWizard";
            labelTitle.Font = new Font("Arial", 28F, FontStyle.Bold);
            labelTitle.ForeColor = Color.SteelBlue;
            labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            labelTitle.Dock = DockStyle.Fill;

            labelInfo.Text = "Starting R ...";
            labelInfo.Font = new Font("Arial", 9F, FontStyle.Regular);
            labelInfo.TextAlign = ContentAlignment.MiddleCenter;
            labelInfo.Dock = DockStyle.Bottom;
            labelInfo.Height = 30;

            Controls.Add(labelTitle);
            Controls.Add(labelInfo);
            ClientSize = new Size(420, 220);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            Name = "SplashWindow";
            Text = "RWizard";
            ResumeLayout(false);

            Temporizador.Interval = 8000;
            Temporizador.Tick += new EventHandler(Temporizador_Tick);
            Temporizador.Start();
        }

        private void Temporizador_Tick(object sender, EventArgs e)
        {
            Temporizador.Stop();
            Close();
        }
    }
}
