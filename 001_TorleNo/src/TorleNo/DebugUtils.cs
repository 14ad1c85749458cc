using System;
using System.Linq;
using System.Management;
using System.Collections.Generic;
using System.Windows.Forms;
using ModestRLib;



/* Otros namespaces deben añadirse a las referencias:
 * - System.Windows.Forms
 * - System.Drawing
 * - System.Diagnostics
 */

namespace TorleNo
{
    /// <summary>
    /// Funciones de utilidad para el desarrollo del programa.
    /// </summary>
    public class DebugUtils
    {
        /*
         * Soporte de errores
         * */

        /// <summary>
        /// Manages an exception when is not expected, showing an error dialog,
        /// or a plain message box if the dialog cannot be shown.
        /// </summary>
        public static void UnexpectedErrorMessage(System.Windows.Forms.Form owner, Exception err)
        {
            // Show the error
            ModestRLib.Dialogs.UnknownErrorDialog dlg;
            try
            {
                dlg = new ModestRLib.Dialogs.UnknownErrorDialog(err);
                DialogControlerWF.ShowDialogWF(dlg, owner);
            }
            catch
            {
                MessageBoxWF.Show(owner,
                                "Oops...An unexpected error has been detected and the operation may have not been completed." + Environment.NewLine +
                                "Error: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
               
            }
              
        }
        
        public static void SaveDataToCSV(List<double> data, String file)
        {
            System.Globalization.NumberFormatInfo formato = new System.Globalization.NumberFormatInfo();
            formato.NumberDecimalSeparator = ",";
            List<string> lines = data.Select(n => CSVUtils.DataToCSV(n, ";", formato, 6)).ToList();
            Utils.WriteToTextFile(file, lines);
        }
    }
}
