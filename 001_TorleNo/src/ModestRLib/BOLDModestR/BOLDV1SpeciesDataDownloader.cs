/*
 * Downloads BOLD specimen data for one species or subspecies name in the background and reports it
 * through DownloadSpeciesDataAsyncCompleted. StartSpeciesDownloadAsync validates the name, resets
 * the shared status object and starts a Task that opens a WebClient download.
 * DownLoadStringCompleted stores the text and an error flag, then routes by status.CurrentStep to
 * GetResults. GetResults parses the JSON and raises the event, marshalled onto the Owner control's
 * thread when needed. A new start or setting status.Canceled aborts the WebClient and sets the
 * step to Finished, so a late completion is ignored.
 */
using System;
using System.Net;
using TorleNo;
using System.Windows.Forms;
using ModestRLib.Dialogs;
using System.Threading;
using System.Threading.Tasks;

namespace ModestRLib.BOLDModestR
{    
    public class BOLDv1SpeciesDataDownloader
    {
        /// <summary>
        /// Payload of the completion event; SpeciesData is null whenever NetConnectionError is
        /// true, whether the download failed or the text did not parse.
        /// </summary>
        public class BOLDSpeciesDataResult
        {
            public BOLDSpeciesDataResponse SpeciesData;
            public bool NetConnectionError = false;            
        }

        private WebClient webClient;
        /// <summary>
        /// SpeciesDataURL replaces [SPECIESNAME] with the normalized name, e.g. "Apis mellifera"
        /// gives ...specimen?taxon=Apis mellifera&amp;format=json.
        /// </summary>
        private string URLGetSpeciesData = BOLDV1ServiceParser.BOLDBaseURL + "index.php/API_Public/specimen?taxon=[SPECIESNAME]&format=json";

        private LogForm LogData = new LogForm();

        private string _LocalData,CurrentURI;
        private BOLDSpeciesDataResult FullResult;
        private bool NetConnectionError;
        private string _ErrorMessage = "";
        /// <summary>
        /// A single status object shared with callers: StartSpeciesDownloadAsync returns it and
        /// CurrentStatus exposes it, so callers can read the step and progress or cancel through
        /// it.
        /// </summary>
        private BOLDDownloadCurrentStatus status;
        public BOLDDownloadCurrentStatus CurrentStatus { get { return status; } }
        private string CurrentDownloadSpecies;        
        public delegate void DownloadSpeciesDataAsyncCompletedEventHandler(object sender, BOLDSpeciesDataResult result);
        public event DownloadSpeciesDataAsyncCompletedEventHandler DownloadSpeciesDataAsyncCompleted;

        public enum Steps { GetSpeciesData, Finished }; 

        /// <summary>
        /// Setting Canceled to true calls CancelCurrentTask on the owning downloader, so a caller
        /// can stop the download through the object it was handed. Setting it to false has no side
        /// effect.
        /// </summary>
        public class BOLDDownloadCurrentStatus
        {
            private BOLDv1SpeciesDataDownloader callbackObject;
            private Steps _currentStep;
            public int CurrentProgress, MaxProgress;
            public string CurrentStepMsg;
            private bool _Canceled = false;

            public BOLDDownloadCurrentStatus(BOLDv1SpeciesDataDownloader p)
            {
                callbackObject=p;
            }

            public Steps CurrentStep { get { return _currentStep; } set { _currentStep = value; } }

            public bool Canceled
            {
                get { return _Canceled; }
                set { _Canceled = value; 
                    if (_Canceled) {
                        callbackObject.CancelCurrentTask();
                    }
                }
            }
        }

        public class BOLDCheckNameResult
        {
            public string OriginalSpeciesName;
            public bool NotFound;
            public bool NetConnectionError;
            public BOLDSpeciesMatchedName MatchedName;
            public BOLDCheckNameResult(string OriginalSpeciesName)
            {
                this.OriginalSpeciesName = OriginalSpeciesName;
                NotFound = true;
            }

            /// <summary>
            /// NotFound stays true unless the response reports a positive total and a non-empty
            /// array. In that case the first entry is kept, e.g. total 3 with three names selects
            /// top_matched_names[0].
            /// </summary>
            public BOLDCheckNameResult(string OriginalSpeciesName, BOLDSpeciesSearchResponse data)
            {
                this.OriginalSpeciesName = OriginalSpeciesName;
                NotFound = true;
                if (data != null && data.total_matched_names > 0 && data.top_matched_names != null
                        && data.top_matched_names.Length > 0)
                {
                    NotFound = false;
                    MatchedName = data.top_matched_names[0];
                }
            }
        }

        public BOLDv1SpeciesDataDownloader(Object Owner)
        {
            status = new BOLDDownloadCurrentStatus(this);
            this.Owner = Owner;
        }

        
        /// <summary>
        /// Order matters: the previous download is cancelled first, and validation may throw before
        /// any status field is reset, which leaves the step at Finished. The method returns at
        /// once; the result arrives through DownloadSpeciesDataAsyncCompleted.
        /// </summary>
        public BOLDDownloadCurrentStatus StartSpeciesDownloadAsync(string SpeciesName)
        {
            CancelCurrentTask();
            SpeciesName = Taxonomia.SetFirstUpper(SpeciesName);
            CurrentDownloadSpecies = SpeciesName;
            CheckIsSpeciesName(CurrentDownloadSpecies);            

            status.Canceled = false;
            status.MaxProgress = 100;
            status.CurrentProgress = 1;            
            status.CurrentStep = Steps.GetSpeciesData;
            status.CurrentStepMsg = "Getting species data for " + SpeciesName;

            LogData.AddLine(status.CurrentStepMsg + " URL:" + SpeciesDataURL, true);

            // The download starts from a thread-pool Task, so the completion handler may run off
            // the UI thread, which is why GetResults checks InvokeRequired.
            Task t = new Task(() => DownLoadDataFromBOLD(SpeciesDataURL));
            t.Start();
            return status;
        }

        private void CheckIsSpeciesName(string SpeciesName)
        {
            if(!Taxonomia.IsSpeciesName(SpeciesName)
                 && !Taxonomia.IsSubSpeciesName(SpeciesName))
                 {
                     throw new Exception("Error: only species/subspecies names currently are supported");
                 }
        }

        public string ErrorMessage
        {
            get
            {
                return _ErrorMessage;
            }
        }

        private string SpeciesDataURL
        {
            get
            {
                return URLGetSpeciesData.Replace("[SPECIESNAME]", CurrentDownloadSpecies);
            }
        }
                

        private Object Owner;

        private void DownLoadDataFromBOLD(string URIFile)
        {
            CurrentURI = URIFile;
            webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(DownLoadStringCompleted);
            webClient.DownloadStringAsync(new Uri(URIFile));
        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            MessageBoxWF.Show(null, e.Exception.Message, "Net connection error. Cannot continue downloading.");
        }

        /// <summary>
        /// Cancelling an in-flight client makes its completion arrive with e.Cancelled set. The
        /// Finished step keeps any other completion from being routed to GetResults.
        /// </summary>
        protected void CancelCurrentTask()
        {
            if (webClient != null)
                webClient.CancelAsync();
            status.CurrentStep = Steps.Finished;
        }

        private void DownLoadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            Application.ThreadException -= new ThreadExceptionEventHandler(Application_ThreadException);
            // A cancelled download is dropped without raising the completion event.
            if (!e.Cancelled)
            {
                _LocalData = null;
                try
                {
                    // Error is checked first because reading e.Result after a failed download
                    // throws; an empty body also counts as a connection error.
                    NetConnectionError = (e.Error != null) || String.IsNullOrEmpty(e.Result);
                }
                catch
                {
                    NetConnectionError = true;
                }
                if (!NetConnectionError)
                {
                    try
                    {
                        _LocalData = e.Result;
                    }
                    catch { }
                }                
                // Only GetSpeciesData routes to GetResults; after a cancel the step is Finished
                // and nothing is reported.
                switch (status.CurrentStep)
                {
                    case Steps.GetSpeciesData: GetResults();break;
                }                
            }
        }

        /// <summary>
        /// Missing or unparsable text still produces a result, reported as NetConnectionError, so a
        /// subscriber gets a callback rather than an exception. Returns early if the status was
        /// cancelled.
        /// </summary>
        private void GetResults()
        {
            if (status.Canceled) return;
            FullResult = new BOLDSpeciesDataResult();            
            status.CurrentStep = Steps.Finished;
            
            if (NetConnectionError || _LocalData == null)
            {
                FullResult.NetConnectionError = true;
            }
            else
            {
                try
                {
                    FullResult.SpeciesData = BOLDV1ServiceParser.GetBOLDSpeciesDataResponse(_LocalData);
                }
                catch
                {
                    FullResult.SpeciesData = null;
                    FullResult.NetConnectionError = true;
                }
            }
            // When Owner is a Control on another thread, Invoke runs the handlers on that
            // control's thread and blocks until they finish; otherwise they run on the current
            // thread. Exceptions from the handlers are caught here and only mark FullResult as
            // failed.
            if (DownloadSpeciesDataAsyncCompleted != null)
            {
                try
                {
                    if (Owner != null && Owner is Control)
                    {
                        if ((Owner as Control).InvokeRequired)
                        {
                            (Owner as Control).Invoke(DownloadSpeciesDataAsyncCompleted, this, FullResult);
                        }
                        else DownloadSpeciesDataAsyncCompleted(this, FullResult);
                    }
                    else DownloadSpeciesDataAsyncCompleted(this, FullResult);
                }
                catch
                {
                    FullResult.SpeciesData = null;
                    FullResult.NetConnectionError = true;
                }
            }            
        }        

        
        
    }
}
