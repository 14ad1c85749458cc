using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RWizard
{
    /// <summary>
    /// One open top-level window, by its title. Instances are compared by reference.
    /// </summary>
    public class OpenWindowInfo
    {
        public string WindowsText = "";

        public OpenWindowInfo(string WindowsText)
        {
            this.WindowsText = WindowsText;
        }
    }

    /// <summary>
    /// Lists the titles of the open top-level windows of the desktop, among them R's on-screen graphics
    /// devices ("R Graphics: Device N (ACTIVE)"). Without Win32 calls: on the X display it reads the
    /// window tree with xwininfo (x11-utils); where that fails, the list is empty.
    /// </summary>
    public static class EnumerateOpenedWindows
    {
        private static readonly Regex NamedWindow = new Regex("^\\s*0x[0-9a-fA-F]+ \"((?:[^\"\\\\]|\\\\.)*)\"");

        public static List<OpenWindowInfo> GetDesktopWindowsTitles()
        {
            List<OpenWindowInfo> Windows = new List<OpenWindowInfo>();
            if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return Windows;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("xwininfo", "-root -tree");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    string Output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    foreach (string Line in Output.Split('\n'))
                    {
                        Match m = NamedWindow.Match(Line);
                        if (!m.Success) continue;
                        string Title = m.Groups[1].Value.Replace("\\\"", "\"");
                        if (Title == "") continue;
                        Windows.Add(new OpenWindowInfo(Title));
                    }
                }
            }
            catch (Exception) { }
            return Windows;
        }
    }
}
