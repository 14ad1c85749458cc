/*
 * Shared progress and cancel state for a clip run, written by the worker thread and read by the
 * progress task. That is why its fields are volatile.
 */
using TorleNo;

namespace ModestRLib.Rasters
{
    public class RasterClipExportingStatus
    {
        public volatile string Status = "";
        public volatile int MaxSteps = 0;
        public volatile int Step = 0;

        /// <summary>
        /// Passed by ref to GDIRasterizer so a cancel can reach the rasterizer while it runs.
        /// </summary>
        public TorleNo.TaskUtils.ExternCancelation Cancelraster = new TaskUtils.ExternCancelation();

        private volatile bool _Canceled = false;
        /// <summary>
        /// Sets both flags, so the clip loops and the rasterizer can each see the cancel. Once
        /// cancelled, the status cannot be reset.
        /// </summary>
        public void CancelTask()
        {
            Cancelraster.Cancel = true;
            _Canceled = true;
            
        }
        public bool Canceled { get { return _Canceled; } }
    }
}
