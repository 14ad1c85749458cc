using System;
using System.Threading;
using System.Threading.Tasks;
using ModestRLib;
using System.Windows.Forms;
using System.Linq;

namespace TorleNo
{
    //Implementa Task para tratar cálculos de forma asíncrona y poder cancelarlos desde la interface
    public class TaskUtils
    {
        public class ExternCancelation
        {
            public volatile bool ShowProgress = false;
            public volatile bool Cancel = false;
            public volatile bool CancelOnWaitFormCancelButton = true;
            public volatile bool ForceInterrupt = false;
            public long MiliSecondsWaitToForceCancel = 0;
            public volatile bool ShowCancellingMessage = true;

            public int ProgressPercent = 0;

            public int TotalMainSteps = 0;
            public int CurrentMainStep = 0;

            public int TotalSecondSteps = 0;
            public int CurrentSecondStep = 0;
        }

        public static void RunTaskWithWorkingBar(Task task, string message)
        {
            task.Start();
            while (!task.Wait(200))
            {
                ActiveWaitForm.SetPanelWorkingBar(message);
                Application.DoEvents();
            }
        }

        public static bool RunTaskWithWorkingBar(Form callingForm,  Action taskAction, string message, ref ExternCancelation CancelToken)
        {
            bool ExternalCancel = false;

            //Objetivo: permitir cancelar la tarea usando el botón Cancel del formulario de espera, abortando la ejecución del thread
            //Abortar un thread es una práctica criticada, porque puede dejar los objetos en un estado incoherente
            // Pero se suele usar, porque el Thread.Interrupt sí puede permitir al thread que gestione el mensaje antes de cerrar
            /// https://stackoverflow.com/questions/354144/what-is-the-proper-method-for-aborting-a-c-sharp-thread
            /// https://stackoverflow.com/questions/8041563/can-i-capture-instance-of-a-thread-from-inside-of-a-task-running-on-a-threadpool
            /// https://docs.microsoft.com/es-es/dotnet/api/system.threading.thread.interrupt?view=netframework-4.7.1

            Thread taskThread = null;
            Task task = new Task( () => {
                taskThread  = Thread.CurrentThread;
                taskAction();
            });
            task.Start();
            long msPassed = 0; 
            int TimeToCheckCancelQuestion = 200; //We don't need to ask too fast
            while (!task.Wait(TimeToCheckCancelQuestion))
            {
                Application.DoEvents();
                if ((ActiveWaitForm.Cancel && CancelToken.CancelOnWaitFormCancelButton)  || CancelToken.Cancel)    //NOTA: WaitForm1 puede tardar en cerrarse WaitForm.CancelToolTipTime ms
                {
                    CancelToken.Cancel = true;
                    msPassed += TimeToCheckCancelQuestion;
                    ExternalCancel = true;
                    if (CancelToken.ShowCancellingMessage)
                    {
                        WaitformThreaded.ShowWaitForm("Canceling task", "Canceling task. Please wait...", callingForm, false, false);
                        Application.DoEvents();
                    }

                    if (CancelToken.ForceInterrupt && msPassed > CancelToken.MiliSecondsWaitToForceCancel)
                    {
                        try
                        {
                            taskThread.Abort();
                        }
                        catch { continue; }    //Retry until interrupted, .Net can't interrupt a piece of code, it's marshalled to manage exceptions at those points
                        break;
                    }
                }
                else
                {
                    ActiveWaitForm.SetPanelWorkingBar(message, CancelToken.CancelOnWaitFormCancelButton, CancelToken.CancelOnWaitFormCancelButton);
                    Application.DoEvents();
                }
            }
            return !ExternalCancel;
        }

        public static bool RunTaskWithProgressBar(Form callingForm, Action taskAction, string message, ref ExternCancelation CancelToken)
        {
            bool ExternalCancel = false;

            //Objetivo: permitir cancelar  la tarea usando el botón Cancel del formulario de espera, abortando la ejecución del thread
            //Abortar un thread es una práctica criticada, porque puede dejar los objetos en un estado incoherente
            // Pero se suele usar, porque el Thread.Interrupt sí puede permitir al thread que gestione el mensaje antes de cerrar
            /// https://stackoverflow.com/questions/354144/what-is-the-proper-method-for-aborting-a-c-sharp-thread
            /// https://stackoverflow.com/questions/8041563/can-i-capture-instance-of-a-thread-from-inside-of-a-task-running-on-a-threadpool
            /// https://docs.microsoft.com/es-es/dotnet/api/system.threading.thread.interrupt?view=netframework-4.7.1

            Thread taskThread = null;
            Task task = new Task(() => {
                taskThread = Thread.CurrentThread;
                taskAction();
            });
            task.Start();
            long msPassed = 0;
            int TimeToCheckCancelQuestion = 200; //We don't need to ask too fast
            while (!task.Wait(TimeToCheckCancelQuestion))
            {
                Application.DoEvents();
                if ((ActiveWaitForm.Cancel && CancelToken.CancelOnWaitFormCancelButton) || CancelToken.Cancel)    //NOTA: WaitForm1 puede tardar en cerrarse WaitForm.CancelToolTipTime ms
                {
                    CancelToken.Cancel = true;
                    msPassed += TimeToCheckCancelQuestion;
                    ExternalCancel = true;
                    if (CancelToken.ShowCancellingMessage)
                    {
                        WaitformThreaded.ShowWaitForm("Canceling task", "Canceling task. Please wait...", callingForm, false, false);
                        Application.DoEvents();
                    }

                    if (CancelToken.ForceInterrupt && msPassed > CancelToken.MiliSecondsWaitToForceCancel)
                    {
                        try
                        {
                            taskThread.Abort();
                        }
                        catch { continue; }    //Retry until interrupted, .Net can't interrupt a piece of code, it's marshalled to manage exceptions at those points
                        break;
                    }
                }
                else
                {
                    ActiveWaitForm.SetPanelProgressBar(message, 100, CancelToken.ProgressPercent, CancelToken.CancelOnWaitFormCancelButton, CancelToken.CancelOnWaitFormCancelButton);
                    Application.DoEvents();
                }
            }
            return !ExternalCancel;
        }

        public static bool RunCancelableTaskWithWaitForm(Form callingForm, Action taskAction, string waitMessage, bool Cancelable)
        {

            //Objetivo: permitir cancelar  la tarea usando el botón Cancel del formulario de espera, abortando la ejecución del thread
            //Abortar un thread es una práctica criticada, porque puede dejar los objetos en un estado incoherente
            // Pero se suele usar, porque el Thread.Interrupt sí puede permitir al thread que gestione el mensaje antes de cerrar
            /// https://stackoverflow.com/questions/354144/what-is-the-proper-method-for-aborting-a-c-sharp-thread
            /// https://stackoverflow.com/questions/8041563/can-i-capture-instance-of-a-thread-from-inside-of-a-task-running-on-a-threadpool
            /// https://docs.microsoft.com/es-es/dotnet/api/system.threading.thread.interrupt?view=netframework-4.7.1

            Thread taskThread = null;
            Task task = new Task(() => {
                taskThread = Thread.CurrentThread;
                taskAction();
            });
            return TaskUtils.RunCancelableTaskWithWaitForm(callingForm, task, ref taskThread, waitMessage, Cancelable);
        }

        //Más versátil que la versión anterior, donde no se lanza aquí el Task
        public static bool RunCancelableTaskWithWaitForm(Form callingForm, Task task, ref Thread taskThread, string waitMessage, bool Cancelable)
        {
            bool Canceled = false;
            task.Start();
            while (!task.Wait(200))
            {
                Application.DoEvents();
                if (!ActiveWaitForm.Cancel || taskThread==null)
                {
                    WaitformThreaded.ShowWaitForm(waitMessage, waitMessage + ". Please wait...", callingForm, Cancelable, Cancelable);
                }
                else
                {   //WaitForm1 puede tardar en cerrarse WaitForm.CancelToolTipTime ms
                    WaitformThreaded.ShowWaitForm("Canceling task", "Canceling task. Please wait...", callingForm, false, false);
                    try
                    {
                        taskThread.Abort();
                    }
                    catch { continue; }    //Retry until interrupted, .Net can't interrupt a piece of code, it's marshalled to manage exceptions at those points
                    Canceled = true;
                    break;
                }
            }

            return !Canceled;
        }

        public static bool RunTaskWithRefresh(Form callingForm, Action taskAction, ref ExternCancelation CancelToken)
        {
            bool ExternalCancel = false;

            //Objetivo: permitir cancelar la tarea usando el botón Cancel del formulario de espera, abortando la ejecución del thread
            //Abortar un thread es una práctica criticada, porque puede dejar los objetos en un estado incoherente
            // Pero se suele usar, porque el Thread.Interrupt sí puede permitir al thread que gestione el mensaje antes de cerrar
            /// https://stackoverflow.com/questions/354144/what-is-the-proper-method-for-aborting-a-c-sharp-thread
            /// https://stackoverflow.com/questions/8041563/can-i-capture-instance-of-a-thread-from-inside-of-a-task-running-on-a-threadpool
            /// https://docs.microsoft.com/es-es/dotnet/api/system.threading.thread.interrupt?view=netframework-4.7.1

            Thread taskThread = null;
            Task task = new Task(() => {
                taskThread = Thread.CurrentThread;
                taskAction();
            });
            task.Start();
            long msPassed = 0;
            int TimeToCheckCancelQuestion = 200; //We don't need to ask too fast
            while (!task.Wait(TimeToCheckCancelQuestion))
            {
                Application.DoEvents();
                if ( (ActiveWaitForm.Cancel && CancelToken.CancelOnWaitFormCancelButton) || CancelToken.Cancel)    //NOTA: WaitForm1 puede tardar en cerrarse WaitForm.CancelToolTipTime ms
                {
                    CancelToken.Cancel = true;
                    msPassed += TimeToCheckCancelQuestion;
                    ExternalCancel = true;
                    if (CancelToken.ShowCancellingMessage)
                    {
                        WaitformThreaded.ShowWaitForm("Canceling task", "Canceling task. Please wait...", callingForm, false, false);
                    }

                    if (CancelToken.ForceInterrupt && msPassed > CancelToken.MiliSecondsWaitToForceCancel)
                    {
                        try
                        {
                            taskThread.Abort();
                        }
                        catch { continue; }    //Retry until interrupted, .Net can't interrupt a piece of code, it's marshalled to manage exceptions at those points
                        break;
                    }
                }
            }
            return !ExternalCancel;
        }

        public static bool RunTaskWithWaitForm(Form callingForm, Action taskAction, string message, ref ExternCancelation CancelToken)
        {
            bool ExternalCancel = false;

            //Objetivo: permitir cancelar la tarea usando el botón Cancel del formulario de espera, abortando la ejecución del thread
            //Abortar un thread es una práctica criticada, porque puede dejar los objetos en un estado incoherente
            // Pero se suele usar, porque el Thread.Interrupt sí puede permitir al thread que gestione el mensaje antes de cerrar
            /// https://stackoverflow.com/questions/354144/what-is-the-proper-method-for-aborting-a-c-sharp-thread
            /// https://stackoverflow.com/questions/8041563/can-i-capture-instance-of-a-thread-from-inside-of-a-task-running-on-a-threadpool
            /// https://docs.microsoft.com/es-es/dotnet/api/system.threading.thread.interrupt?view=netframework-4.7.1

            Thread taskThread = null;
            Task task = new Task(() => {
                taskThread = Thread.CurrentThread;
                taskAction();
            });
            task.Start();
            long msPassed = 0;
            int TimeToCheckCancelQuestion = 200; //We don't need to ask too fast
            while (!task.Wait(TimeToCheckCancelQuestion))
            {
                Application.DoEvents();
                if ( (ActiveWaitForm.Cancel && CancelToken.CancelOnWaitFormCancelButton) || CancelToken.Cancel)    //NOTA: WaitForm1 puede tardar en cerrarse WaitForm.CancelToolTipTime ms
                {
                    CancelToken.Cancel = true;
                    msPassed += TimeToCheckCancelQuestion;
                    ExternalCancel = true;
                    if (CancelToken.ShowCancellingMessage)
                    {
                        WaitformThreaded.ShowWaitForm("Canceling task", "Canceling task. Please wait...", callingForm, false, false);
                    }

                    if (CancelToken.ForceInterrupt && msPassed > CancelToken.MiliSecondsWaitToForceCancel)
                    {
                        try
                        {
                            taskThread.Abort();
                        }
                        catch { continue; }    //Retry until interrupted, .Net can't interrupt a piece of code, it's marshalled to manage exceptions at those points
                        break;
                    }
                }
                else
                {
                    ActiveWaitForm.RefreshWaitForm(message); 
                    Application.DoEvents();
                }
            }
            return !ExternalCancel;
        }

        public static bool RunCancelableTaskWithWaitFormRefresh(Form callingForm, Action taskAction, bool Cancelable, ref bool Canceled)
        {

            //Objetivo: permitir cancelar  la tarea usando el botón Cancel del formulario de espera, abortando la ejecución del thread
            //Abortar un thread es una práctica criticada, porque puede dejar los objetos en un estado incoherente
            // Pero se suele usar, porque el Thread.Interrupt sí puede permitir al thread que gestione el mensaje antes de cerrar
            /// https://stackoverflow.com/questions/354144/what-is-the-proper-method-for-aborting-a-c-sharp-thread
            /// https://stackoverflow.com/questions/8041563/can-i-capture-instance-of-a-thread-from-inside-of-a-task-running-on-a-threadpool
            /// https://docs.microsoft.com/es-es/dotnet/api/system.threading.thread.interrupt?view=netframework-4.7.1

            Thread taskThread = null;
            Task task = new Task(() => {
                taskThread = Thread.CurrentThread;
                taskAction();
            });
            return TaskUtils.RunCancelableTaskWithWaitFormRefresh(callingForm, task, ref taskThread, Cancelable, ref Canceled);
        }
        public static bool RunCancelableTaskWithWaitFormRefresh(Form callingForm, Task task, ref Thread taskThread, bool Cancelable, ref bool Canceled)
        {
            //Más versátil que la versión anterior, donde no se lanza aquí el Task
            bool Aborted = false;
            task.Start();
            while (!task.Wait(200))
            {
                Application.DoEvents();
                if ((ActiveWaitForm.Cancel && Cancelable))
                {   //WaitForm1 puede tardar en cerrarse WaitForm.CancelToolTipTime ms
                    Canceled = true;
                    WaitformThreaded.ShowWaitForm("Canceling task", "Canceling task. Please wait...", callingForm, false, false);
                    try
                    {
                        taskThread.Abort();
                    }
                    catch { continue; }    //Retry until interrupted, .Net can't interrupt a piece of code, it's marshalled to manage exceptions at those points
                    Aborted = true;
                    break;
                }
            }

            return !Aborted;
        }

        //Más sencilla que la versión 1, porque el waitform está visible durante toda la ejecución del proceso
        public static bool RunCancelableTask(Action taskAction, ref ExternCancelation CancelStatus)
        {
            //Objetivo: permitir cancelar la tarea usando el botón Cancel del formulario de espera, abortando la ejecución del thread
            //Abortar un thread es una práctica criticada, porque puede dejar los objetos en un estado incoherente
            // Pero se suele usar, porque el Thread.Interrupt sí puede permitir al thread que gestione el mensaje antes de cerrar
            /// https://stackoverflow.com/questions/354144/what-is-the-proper-method-for-aborting-a-c-sharp-thread
            /// https://stackoverflow.com/questions/8041563/can-i-capture-instance-of-a-thread-from-inside-of-a-task-running-on-a-threadpool
            /// https://docs.microsoft.com/es-es/dotnet/api/system.threading.thread.interrupt?view=netframework-4.7.1

            Thread taskThread = null;
            Task task = new Task(() => {
                taskThread = Thread.CurrentThread;
                taskAction();
            });
            return RunCancelableTask(task, ref taskThread, ref CancelStatus);
        }


        public static bool RunCancelableTask(Task task, ref Thread taskThread, ref ExternCancelation CancelStatus)
        {
            task.Start();
            while (!task.Wait(200))
            {
                Application.DoEvents();
                if (CancelStatus.Cancel)
                {
                    try
                    {
                        taskThread.Abort();
                    }
                    catch { continue; }    //Retry until interrupted, .Net can't interrupt a piece of code, it's marshalled to manage exceptions at those points
                    break;
                }
            }
            return !CancelStatus.Cancel;
        }
    }
}
