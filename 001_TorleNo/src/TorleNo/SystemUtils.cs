using System;
using System.Runtime.InteropServices; // Permitir la declaración DllImport
using System.IO;
using Ionic.Zip;



/* Otros namespaces deben añadirse a las referencias:
 * - System.Windows.Forms
 * - System.Drawing
 * - System.Diagnostics
 */

namespace TorleNo
{
    /// <summary>
    /// Funciones de utilidad para el sistema operativo (Windows) y para lanzar procesos DOS.
    /// </summary>
    public class SystemUtils
    {
        // INFORMACIÓN Y CONFIGURACIÓN:
        // Uso:
        // Manera de añadir assemblies externos que no están en el GAC: http://blog.teamsphere.se/2007/10/how-to-add-an-external-assembly-as-a-reference-in-visual-studio/
        // Uso: declarar de forma local y propietaria
        // Inclusión del recurso FilePlak.cur a través del archivo Resources.resx
        // Pasos: 1. Añadir el archivo. 2. Incluir el archivo en la colección a través de Resources.resx, añadiendo el tipo MemoryStream
        [DllImport("User32.dll", EntryPoint = "LoadCursorFromFile")]
        public static extern IntPtr LoadCursorFromFile(string str);

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        private const int WS_EX_APPWINDOW = 0x00040000;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("User32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("User32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex); 


        // ------------------------------------------

        ///<summary>
        /// Gets a value indicating whether or not the current user is an adminstrator.
        ///</summary>
        public static bool IsUserAdministrator()
        {
            bool isAdmin = false;
            System.Security.Principal.WindowsIdentity user = null;
            try
            {
                user = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal =
                  new System.Security.Principal.WindowsPrincipal(user);
                isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            { isAdmin = false; }
            catch (Exception) { isAdmin = false; }
            finally
            {
                if (user != null) user.Dispose();
            }

            return isAdmin;
        }

        /// Retun true if must be canceled
        public static bool WarningIfRemoteDesktop(System.Windows.Forms.Form owner)
        {
            if (System.Windows.Forms.SystemInformation.TerminalServerSession)
            {
                MessageBoxWF.Show(owner,
                   "Problem detected: It seems that this process is running through a remote desktop. ModestR cannot work correctly on a remote desktop. Some graphics and calculations will NOT work correctly on a remote desktop.",
                   "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Tries to delete a file and returns true if sucess, throws not exception otherwise.
        /// </summary>
        public static bool TryDelete(string file)
        {
            try
            {
                File.Delete(file);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Gets the number of available (free) physical RAM memory in MB
        /// </summary>
        public static float PhysicalMbRAMFree()
        {
            try
            {
                System.Diagnostics.PerformanceCounter perfCounter =
                    new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes");
                float mb = perfCounter.NextValue();
                if (mb > 0) return mb;
                throw new Exception("Available MBytes gave 0");
            }
            catch
            {
                // Linux: no such counter, or Mono's gives 0; MemAvailable of /proc/meminfo is in kB
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    if (line.StartsWith("MemAvailable:"))
                        return float.Parse(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], System.Globalization.CultureInfo.InvariantCulture) / 1024f;
                }
                throw;
            }
        }

        /// <summary>
        /// Gets the current amount of RAM memory used by this process.
        /// </summary>
        public static double ProcessMemoryUsageGB()
        {
            double usedRAM = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024.0 / 1024 / 1024;
            return usedRAM;
        }

        /// <summary>
        /// Coloca en posición centrada la ventana en la pantalla (sólo en la principal).
        /// </summary>
        public static void CenterForm(System.Windows.Forms.Form theForm)
        {
            theForm.Location = new System.Drawing.Point(
                System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / 2 - theForm.Width / 2,
                System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / 2 - theForm.Height / 2);
        }

        /// <summary>
        /// Crea un recurso de cursor a partir de un fichero.CUR contariado en el propio proyecto
        /// Precauciones: permisos de lectura y escritura en la carpeta temporal del sistema.
        /// Toma más tiempo que cargar los recursos del sistema, pero puede usarse con recursos externos al sistema.
        /// </summary>
        /// <param name="cursorStream"></param>
        /// <returns></returns>
        public static System.Windows.Forms.Cursor LoadCursorFromResource(System.IO.Stream cursorStream) // Acceder al fichero
        {
            string curFile = Path.GetTempFileName();
            FileStream fs = File.OpenWrite(curFile);
            byte[] cursorData = new byte[8192];
            int lengthCount;
            while ((lengthCount = cursorStream.Read(cursorData, 0, cursorData.Length)) > 0)
            {
                fs.Write(cursorData, 0, lengthCount);
            }
            fs.Close();
            System.Windows.Forms.Cursor generatedCursor = new System.Windows.Forms.Cursor(LoadCursorFromFile(curFile));

            TryDelete(curFile);

            return generatedCursor;
        }

        /// <summary>
        /// Recupera la dirección IP del computador
        /// </summary>
        public static string GetHostIP()
        {
            System.Net.IPHostEntry myHost; // Clase para guardar info del host en Internet
            string myIP = "?"; // Guarda el dato en un string                
            myHost = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()); // Guarda la info del host en el objeto               
            foreach (System.Net.IPAddress ip in myHost.AddressList) // Recorre la lista de direcciones IP obtenidas del host
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // Si la dir es tipo IP versión 4...
                {
                    myIP = ip.ToString(); // Guarda la dirección IP interna como string                    
                }
            }
            return myIP;
        }

        /// <summary>
        /// Recupera el identificador único de CPU
        /// </summary>
        public static string GetCPUID()
        {
            string UniqueID = string.Empty;
            try
            {
                System.Management.ManagementClass mc = new System.Management.ManagementClass("win32_processor");
                System.Management.ManagementObjectCollection moc = mc.GetInstances();
                foreach (System.Management.ManagementObject mo in moc)
                {
                    if (UniqueID == "")
                    {
                        //Get only the first CPU's ID
                        UniqueID = mo.Properties["processorID"].Value.ToString();
                        break;
                    }
                }
            }
            catch
            {
                // no WMI (Linux)
            }
            return UniqueID;
        }

        public static int GetVRAMKB()
        {

            try
            {
                System.Management.ManagementObjectSearcher mos = new System.Management.ManagementObjectSearcher(
                     "select AdapterRAM from Win32_VideoController");
                int vidMemory = 0;
                foreach (System.Management.ManagementObject mo1 in mos.Get())
                {
                    uint? memoryTemp = mo1.Properties["AdapterRAM"].Value as uint?;
                    if (memoryTemp != null)
                    {
                        vidMemory = (int)((uint)memoryTemp / 1024 / 1024); // See: https://forums.geforce.com/default/topic/552190/total-video-memory-in-kb/
                    }
                }
                return vidMemory;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Obtains the current clock speed of the CPU "CPU0". Returns a negative number if the
        /// clock speed could not be obtained (e.g. there is no CPU0).
        /// Information from http://stackoverflow.com/questions/6175437/c-sharp-clockspeed
        /// </summary>
        public static long GetCPUClockSpeed()
        {
            try
            {
                uint clockSpeed; // in MHz
                using (System.Management.ManagementObject CPU =
                    new System.Management.ManagementObject("Win32_Processor.DeviceID='CPU0'"))
                {
                    clockSpeed = (uint)CPU["CurrentClockSpeed"]; // Lento, usar con cuidado
                }
                return clockSpeed;
            }
            catch { return -1; }
        }

        // lecturas de stdout y stderr de cada proceso de RunAsyncDOSProcess, para que un hijo que escribe mucho no se bloquee con la tubería llena
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Diagnostics.Process, System.Threading.Tasks.Task<string>[]> PipeReads =
            new System.Runtime.CompilerServices.ConditionalWeakTable<System.Diagnostics.Process, System.Threading.Tasks.Task<string>[]>();

        /// <summary>
        /// Lanza un programa DOS al sistema de forma asíncrona.
        /// Se debe guardar una copia del proceso devuelto para comprobar el progreso de la ejecución del proceso:
        /// otherwise, each click will run a new job!!
        /// </summary>
        /// <param name="ApplicationPath"></param>
        /// <param name="ApplicationArguments"></param>
        /// <returns></returns>
        public static System.Diagnostics.Process RunAsyncDOSProcess(string ApplicationPath, string ApplicationArguments)
        {
            System.Diagnostics.Process myProcess = new System.Diagnostics.Process();

            myProcess.StartInfo.FileName = ApplicationPath;
            myProcess.StartInfo.Arguments = ApplicationArguments;
            myProcess.StartInfo.UseShellExecute = false;
            myProcess.StartInfo.CreateNoWindow = true;
            myProcess.StartInfo.RedirectStandardOutput = true;
            myProcess.StartInfo.RedirectStandardError = true;

            myProcess.Start(); 
            PipeReads.Add(myProcess, new[] { myProcess.StandardOutput.ReadToEndAsync(), myProcess.StandardError.ReadToEndAsync() });
            // Does not wait; use: bool WaitForDOSProcess(...)

            return myProcess;
        }

        /// <summary>
        /// Espera mientras se ejecuta un infinito. Se le llama para esperar mientras se acaba de ejecutar el proceso externo.
        /// Algunas referencias: http://www.ondotnet.com/pub/a/dotnet/2002/12/11/rediron.html
        /// </summary>
        /// <param name="ProcessObj">Proceso a comparar</param>
        /// <returns>true: proceso finalizado. false: cancelado por TimeOut.</returns>
        public static bool WaitForDOSProcess(System.Diagnostics.Process ProcessObj, int timeOut, bool CancelIfTimeOut, out string returnedOutput, out string returnedError, out int ExitCode)
        {
            ExitCode = 0;
            returnedOutput = "";
            returnedError = "";

            // Do not use optiomized code: It is waiting...
            if (timeOut >= 0) { ProcessObj.WaitForExit(timeOut); } // milisegundos!!!
            else ProcessObj.WaitForExit();

            if (!ProcessObj.HasExited) // Esto es sólo se cumple cuando acabe el timeout o la cancelación del proceso
                if (CancelIfTimeOut) // Cuando se cancela a la fuerza
                {
                    if (ProcessObj.Responding)
                    {
                        if (!ProcessObj.CloseMainWindow()) ProcessObj.Kill();
                        return false;
                    }
                    else
                    {
                        ProcessObj.Kill();
                        return false;
                    }
                }
                else // Cuando se acaba el tiempo
                {
                    return false;
                }
            else
            {
                System.Threading.Tasks.Task<string>[] reads;
                PipeReads.TryGetValue(ProcessObj, out reads);
                returnedOutput = reads[0].Result;
                returnedError = reads[1].Result;
                ExitCode = ProcessObj.ExitCode;

                return true;
            }
        }

        public static void CancelDOSProcess(System.Diagnostics.Process ProcessObj)
        {
            ProcessObj.Kill();
        }

        /// Safe: run and wait
        public static bool RunDOSProcessAndWait(string processPath, string args, int timeOut, bool runWithoutAskingGrant = true)
        {
            // Start the child process.
            System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo();
            
            processStartInfo.FileName = processPath;
            processStartInfo.Arguments = args;
         
            if (runWithoutAskingGrant)
            {
                processStartInfo.UseShellExecute = false;                
                processStartInfo.CreateNoWindow = true;
            }
            processStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            System.Diagnostics.Process process = System.Diagnostics.Process.Start(processStartInfo);
            
            process.WaitForExit(timeOut);
           
            // Wait for process to end: a good reference: http://www.ondotnet.com/pub/a/dotnet/2002/12/11/rediron.html
            if (!process.HasExited) // Esto es sólo se cumple cuando acabe el timeout o la cancelación del proceso
                if (process.Responding)
                {                
                    if (!process.CloseMainWindow()) process.Kill();
                        return false;
                }
                else
                {
                    process.Kill();
                    return false;
                }
            else
            {
                return true;
            }

        }
        public static bool RunDOSProcessAndWait(string ApplicationPath, string ApplicationArguments, int timeOut,
            out string returnedOutput, out string returnedError, out int ExitCode, bool runWithoutAskingGrant = true)
        {
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            cancel.CancelOnWaitFormCancelButton = false; // There is no form closed, so the result would be false.
            return RunDOSProcessAndWait(ApplicationPath, ApplicationArguments, timeOut, out returnedOutput, out returnedError,
                out ExitCode,ref cancel, runWithoutAskingGrant);
        }

        public static bool RunDOSProcessAndWait(string ApplicationPath, string ApplicationArguments, int timeOutmiliSeconds,
            out string returnedOutput, out string returnedError, out int ExitCode, 
            ref TaskUtils.ExternCancelation externCancel, bool runWithoutAskingGrant = true)
        {
            ExitCode = 0;
            System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
            returnedOutput = "";
            returnedError = "";

            myProcess.StartInfo.FileName = ApplicationPath;
            myProcess.StartInfo.Arguments = ApplicationArguments;
            myProcess.StartInfo.UseShellExecute = false;
            myProcess.StartInfo.CreateNoWindow = true;
            myProcess.StartInfo.RedirectStandardOutput = true;
            myProcess.StartInfo.RedirectStandardError = true;

            myProcess.Start(); // Async running!
            // read while it runs, so that a child writing much does not block on a full pipe
            var outputTask = myProcess.StandardOutput.ReadToEndAsync();
            var errorTask = myProcess.StandardError.ReadToEndAsync();

            int interval = 0;
            while (!myProcess.WaitForExit(100)) // ms
            {
                if (timeOutmiliSeconds >= 0)
                {
                    if (interval > timeOutmiliSeconds)
                    {
                        myProcess.Kill();
                        return false;
                    }
                }

                // Only support if is is the main thread (if the owner is the white Form) is a different thread not working.
                // Use instead a extern reference opf the cancelation by parameter by using WinForm classes lik Progress...
                if (externCancel.Cancel ||
                    (externCancel.CancelOnWaitFormCancelButton && ModestRLib.ActiveWaitForm.Cancel)) 
                {
                    externCancel.Cancel = true;
                    myProcess.Kill();
                    return false;
                }
                               
                interval += 100;                
            }

            // Read result
            // Wait for process to end: a good reference: http://www.ondotnet.com/pub/a/dotnet/2002/12/11/rediron.html
            if (!myProcess.HasExited) // Esto es sólo se cumple cuando acabe el timeout o la cancelación del proceso
                if (myProcess.Responding)
                {                
                    if (!myProcess.CloseMainWindow()) myProcess.Kill();
                        return false;
                }
                else
                {
                    myProcess.Kill();
                    return false;
                }
            else
            {
                returnedOutput = outputTask.Result;
                returnedError = errorTask.Result;
                ExitCode = myProcess.ExitCode;

                return true;
            }
        }

        /**
         * Gestión de directorios temporales globales
         * */

        /// <summary>
        /// Crea un directorio en el directorio temporal del sistema y devuelve el nombre del directorio creado.
        /// Devuelve null en caso de error (suele ser por falta de espacio: En caso de error: borrar cahé y los directorios sobrantes)
        /// </summary>
        public static DirectoryInfo GetTmpDir()
        {
            string tmpDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
            return Directory.CreateDirectory(tmpDir);
        }

        /// Fails if calle back to back.
        public static bool DeleteTmpFolder(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// throws exception if the process file was not found or something did not work...
        /// returns false if some file is not found and showErrorMessage = false
        /// </summary>
        public static bool RunDosProcess(System.Windows.Forms.Form owner, string processFile, bool showErrorMessage)
        {
            try
            {
                System.Diagnostics.Process.Start(processFile);
                return true;
            }
            catch
            {
                if (showErrorMessage)
                {
                    string extra = "Error: " + processFile + " not found or error executing process. ";
                    if (Path.GetExtension(processFile).ToUpper() != ".EXE")
                    {
                        extra += " Maybe this file type has no associated application in Windows to be automatically opened.";
                    }
                    MessageBoxWF.Show(owner,extra, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }

                return false;
            }
        }

        public static void HideAppinTaskBar(IntPtr Handle)
        {
            SetWindowLong(Handle, GWL_EXSTYLE, GetWindowLong(Handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW);
        }

        public static bool RunExcelApp(string fileParam, bool throwOnFail)
        {
            if (!string.IsNullOrWhiteSpace(fileParam))
            {
                if (!fileParam.StartsWith("\"")) fileParam = "\"" + fileParam;
                if (!fileParam.EndsWith("\"")) fileParam = fileParam + "\"";
            }
            try
            {
                var process = new System.Diagnostics.ProcessStartInfo();
                process.FileName = "Excel.EXE";
                process.Arguments = fileParam;
                System.Diagnostics.Process.Start(process);
                return true;
            }
            catch
            {
                if (throwOnFail) throw;
                return false;
            }

        }

        public static double GetInstalleddotNetVersionFromRegistry()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey ndpKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    int releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));
                    if (releaseKey >= 461308)
                    {
                        return 4.7;
                    }
                    if (releaseKey >= 394254)
                    {
                        return 4.61;
                    }
                    if (releaseKey >= 393295)
                    {
                        return 4.6;
                    }
                    if (releaseKey >= 379893)
                    {
                        return 4.52;
                    }
                    if (releaseKey >= 378675)
                    {
                        return 4.51;
                    }
                    if (releaseKey >= 378389)
                    {
                        return 4.5;
                    }
                    return 4;
                }
            }
            catch
            {
                return 4;
            }
        }


    }
}
