/*
 * Creates an RPackages helper, hands it the engine, output console, script editor and command
 * reference, and fills the Packages menu with items that each call one RPackages method.
 * AddPackageMenu reads Engine and the panels, so the constructor runs it only after those exist.
 */
using System;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// The package menu of the main window, handing on to RPackages.
    /// </summary>
    public partial class RWizardMainForm
    {
        public RPackages RPackages = null;

        partial void AddPackageMenu()
        {
            // The menu lambdas read the RPackages field when clicked, not when added, so they call
            // whatever object the field holds at that moment.
            RPackages = new RPackages();
            RPackages.Engine = Engine;
            RPackages.ROut = rOutput1;
            RPackages.RScripts = rScripts1;
            RPackages.RCommandRef = rCommandReference1;

            packagesToolStripMenuItem.DropDownItems.Add("Install package(s)...", null, (s, e) => RPackages.installToolStripMenuItem_Click());
            // The required-package list is worked out again on every click, and a new empty
            // Hashtable is passed each time.
            packagesToolStripMenuItem.DropDownItems.Add("Install packages required by RWizard...", null, (s, e) => RPackages.ShowInstallPackagesDialog(this, RPackages.GetPackagesRequiredByRWizard(), new System.Collections.Hashtable()));
            packagesToolStripMenuItem.DropDownItems.Add("Install packages used by the script", null, (s, e) => RPackages.InstallAllScriptPackages(this));
            packagesToolStripMenuItem.DropDownItems.Add("Load package...", null, (s, e) => RPackages.LoadToolStripMenuItem_Click());
            packagesToolStripMenuItem.DropDownItems.Add("Update packages", null, (s, e) => RPackages.updateToolStripMenuItem_Click());
            packagesToolStripMenuItem.DropDownItems.Add("Unload package...", null, (s, e) => RPackages.UnloadLibrary());
            packagesToolStripMenuItem.DropDownItems.Add("Unload and uninstall package...", null, (s, e) => RPackages.UnloadAndUninstallLibrary());
        }
    }
}
