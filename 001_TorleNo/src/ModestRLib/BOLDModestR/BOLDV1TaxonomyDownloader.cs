/*
 * Runs a two-step lookup against the BOLD taxonomy API in the background. StartCheckNameAsync
 * searches a species or subspecies name and raises CheckNameAsyncCompleted with the best match.
 * StartFindTaxonomyDataAsync fetches basic data and images for a taxon id and raises
 * DownloadTaxonomyDataAsyncCompleted. Each start cancels the current download, sets
 * status.CurrentStep and starts a Task; DownLoadStringCompleted stores the response and routes by
 * that step to _CheckName or GetResults. A generation counter guarded by downloadLock makes a
 * started Task do nothing if a newer start or a cancel came before it ran.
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
    public class BOLDv1TaxonomyDownloader
    {
        public class BOLDTaxonomyDataResult
        {
            public BOLDTaxonInfoResponse SpeciesTaxonomyInfo;
            public bool NetConnectionError = false;            
        }

        private WebClient webClient;        
        /// <summary>
        /// Guards downloadGeneration and the creation of webClient, so CancelCurrentTask cannot run
        /// between a Task's generation check and the start of its download.
        /// </summary>
        private readonly object downloadLock = new object();
        /// <summary>
        /// Incremented by every CancelCurrentTask; each start Task captures its value and proceeds
        /// only if the value is unchanged.
        /// </summary>
        private int downloadGeneration;
        private string URLGetTaxonInfoBase = BOLDV1ServiceParser.BOLDBaseURL + "index.php/API_Tax/TaxonSearch?taxName=";
        private string URLGetTaxonData = BOLDV1ServiceParser.BOLDBaseURL + "index.php/API_Tax/TaxonData?taxId=[TAXID]&dataTypes=basic,images";

        private LogForm LogData = new LogForm();

        private string _LocalData,CurrentURI;        
        private BOLDTaxonomyDataResult FullResult;
        private bool NetConnectionError;

        private string _ErrorMessage = "";
        /// <summary>
        /// A single status object shared with callers; its CurrentStep decides which handler a
        /// completed download is routed to.
        /// </summary>
        private BOLDDownloadCurrentStatus status;
        public BOLDDownloadCurrentStatus CurrentStatus { get { return status; } }
        
        private string CurrentDownloadSpecies;
        private int CurrentDownloadTaxID;

        public delegate void CheckNameAsyncCompletedEventHandler(object sender, BOLDCheckNameResult result);
        public event CheckNameAsyncCompletedEventHandler CheckNameAsyncCompleted;

        public delegate void DownloadTaxonomyDataAsyncCompletedEventHandler(object sender, BOLDTaxonomyDataResult result);
        public event DownloadTaxonomyDataAsyncCompletedEventHandler DownloadTaxonomyDataAsyncCompleted;

        /// <summary>
        /// CheckName and GetTaxoInfo are the two download steps; Finished means nothing is pending,
        /// and completions are then ignored.
        /// </summary>
        public enum Steps { CheckName, GetTaxoInfo, Finished };

        public class BOLDDownloadCurrentStatus
        {
            private BOLDv1TaxonomyDownloader callbackObject;
            private Steps _currentStep;
            public int CurrentProgress, MaxProgress;
            public string CurrentStepMsg;
            private bool _Canceled = false;

            public BOLDDownloadCurrentStatus(BOLDv1TaxonomyDownloader p)
            {
                callbackObject = p;
            }

            public Steps CurrentStep { get { return _currentStep; } set { _currentStep = value; } }

            /// <summary>
            /// Setting Canceled to true calls CancelCurrentTask, which bumps the generation and
            /// aborts the client, so a caller can stop work through the status object alone.
            /// </summary>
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

        public BOLDv1TaxonomyDownloader(Object Owner)
        {
            status = new BOLDDownloadCurrentStatus(this);
            this.Owner = Owner;
        }

        
        /// <summary>
        /// Validation can throw after the cancel but before the status is reset, which leaves the
        /// step at Finished. The method returns at once; the outcome arrives through
        /// CheckNameAsyncCompleted.
        /// </summary>
        public BOLDDownloadCurrentStatus StartCheckNameAsync(string SpeciesName)
        {
            CancelCurrentTask();
            SpeciesName = Taxonomia.SetFirstUpper(SpeciesName);
            CurrentDownloadSpecies = SpeciesName;
            CheckIsSpeciesName(CurrentDownloadSpecies);            

            status.Canceled = false;
            status.MaxProgress = 100;
            status.CurrentProgress = 1;            
            status.CurrentStep = Steps.CheckName;
            status.CurrentStepMsg = "Getting taxon id for " + SpeciesName;

            LogData.AddLine(status.CurrentStepMsg + " URL:" + CheckNameURL, true);

            // Captured after CancelCurrentTask has incremented the counter: if it reads 4 and
            // another start bumps it to 5 before this Task runs, the Task skips its download. Each
            // start increments first and only then changes CurrentDownloadSpecies, and the URL is
            // read under the lock, so a Task that passes the check reads the name of its own
            // start.
            int generation = downloadGeneration;
            Task t = new Task(() => { lock (downloadLock) { if (generation == downloadGeneration) DownLoadDataFromBOLD(CheckNameURL); } });
            t.Start();
            return status;
        }

        /// <summary>
        /// Unlike StartCheckNameAsync, this does not validate its input, leaves the progress fields
        /// as they were and returns nothing; the result comes through
        /// DownloadTaxonomyDataAsyncCompleted.
        /// </summary>
        public void StartFindTaxonomyDataAsync(int taxonID)
        {
            CancelCurrentTask();
            CurrentDownloadTaxID = taxonID;
            status.Canceled = false;
            status.CurrentStep = Steps.GetTaxoInfo;
            status.CurrentStepMsg = "Getting taxonomy info for " + taxonID.ToString();
            LogData.AddLine(status.CurrentStepMsg + " URL:" + CheckTaxonInfoURL, true);

            int generation = downloadGeneration;
            Task t = new Task(() => { lock (downloadLock) { if (generation == downloadGeneration) DownLoadDataFromBOLD(CheckTaxonInfoURL); } });            
            t.Start();           
        }

        /// <summary>
        /// A missing body or a parse failure gives a NotFound result with NetConnectionError set;
        /// otherwise the constructor keeps the first match, if there is one.
        /// </summary>
        private void _CheckName()
        {
            BOLDCheckNameResult result=null;
            if (NetConnectionError || _LocalData == null)            
            {                
                 result = new BOLDCheckNameResult(CurrentDownloadSpecies);
                 result.NetConnectionError = true;                
            }
            else
            {
                try
                {
                    BOLDSpeciesSearchResponse data = BOLDV1ServiceParser.GetBOLDNameSearchResults(_LocalData);
                    result = new BOLDCheckNameResult(CurrentDownloadSpecies, data);
                }
                catch
                {
                    result = new BOLDCheckNameResult(CurrentDownloadSpecies);
                    result.NetConnectionError = true;
                }               
            }           
            // Marked Finished before the handlers run, so the status shows this step as done while
            // they execute.
            status.CurrentStep = Steps.Finished;            
            if (CheckNameAsyncCompleted != null)
            {
                if (Owner != null && Owner is Control)
                {
                    if ((Owner as Control).InvokeRequired)
                    {
                        (Owner as Control).Invoke(CheckNameAsyncCompleted, this, result);
                    }
                    else CheckNameAsyncCompleted(this, result);
                }
                else CheckNameAsyncCompleted(this, result);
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
            /// NotFound stays true unless the response has a positive total and a non-empty array.
            /// In that case top_matched_names[0] is kept, e.g. total 5 with five names selects the
            /// first.
            /// </summary>
            public BOLDCheckNameResult(string OriginalSpeciesName, BOLDSpeciesSearchResponse data)
            {               
                this.OriginalSpeciesName = OriginalSpeciesName;
                NotFound = true;
                if (data != null && data.total_matched_names > 0 && data.top_matched_names!= null
                        && data.top_matched_names.Length > 0)
                {
                    NotFound = false;
                    MatchedName=data.top_matched_names[0];
                }
            }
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

        /// <summary>
        /// Spaces become '+' for the query string, e.g. "Apis mellifera" gives
        /// ...TaxonSearch?taxName=Apis+mellifera.
        /// </summary>
        private string CheckNameURL
        {
            get
            {
                string SearchName=CurrentDownloadSpecies.Replace(' ', '+');                
                return URLGetTaxonInfoBase + SearchName;
            }
        }

        /// <summary>
        /// Fills the [TAXID] placeholder, e.g. 12345 gives
        /// ...TaxonData?taxId=12345&amp;dataTypes=basic,images.
        /// </summary>
        private string CheckTaxonInfoURL
        {
            get
            {
                return URLGetTaxonData.Replace("[TAXID]", CurrentDownloadTaxID.ToString());
            }
        }

        private String DownLoadedString
        {
            get
            {
                return _LocalData;
            }
        }

        private Object Owner;

        /// <summary>
        /// Runs under downloadLock inside the start Task; the new client is stored in webClient so
        /// CancelCurrentTask can abort it.
        /// </summary>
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
        /// The increment and the abort both happen under the lock. A Task that has not yet started
        /// its download therefore sees the new generation and skips, and one that has started has
        /// its client cancelled.
        /// </summary>
        protected void CancelCurrentTask()
        {
            lock (downloadLock)
            {
                downloadGeneration++;
                if(webClient!=null)
                    webClient.CancelAsync();
            }
            status.CurrentStep = Steps.Finished;
        }

        private void DownLoadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // The client that finished is unhooked and disposed before its result is processed,
            // whether or not it was cancelled.
            Application.ThreadException -= new ThreadExceptionEventHandler(Application_ThreadException);
            ((WebClient)sender).DownloadStringCompleted -= DownLoadStringCompleted;
            ((WebClient)sender).Dispose();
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
                // Routing depends on the step at completion time; after a cancel the step is
                // Finished and nothing is raised.
                switch (status.CurrentStep) {
                    case Steps.CheckName: _CheckName();break;
                    case Steps.GetTaxoInfo: GetResults();break;
                }               
            }
        }

        /// <summary>
        /// Parses taxon data and raises DownloadTaxonomyDataAsyncCompleted. Missing text or a parse
        /// failure is reported as NetConnectionError with SpeciesTaxonomyInfo null. Exceptions from
        /// the handlers are caught and only mark FullResult as failed, and the method returns early
        /// if the status was cancelled.
        /// </summary>
        private void GetResults()
        {

            if (status.Canceled) return;
            FullResult = new BOLDTaxonomyDataResult();            
            status.CurrentStep = Steps.Finished;
            
            if (NetConnectionError || _LocalData == null)
            {
                FullResult.NetConnectionError = true;
            }
            else
            {
                try
                {
                    FullResult.SpeciesTaxonomyInfo = BOLDV1ServiceParser.GetBOLDTaxonInfoResponse(_LocalData);
                }
                catch
                {
                    FullResult.SpeciesTaxonomyInfo = null;
                    FullResult.NetConnectionError = true;
                }
            }
            if (DownloadTaxonomyDataAsyncCompleted != null)
            {
                try
                {
                    if (Owner != null && Owner is Control)
                    {
                        if ((Owner as Control).InvokeRequired)
                        {
                            (Owner as Control).Invoke(DownloadTaxonomyDataAsyncCompleted, this, FullResult);
                        }
                        else DownloadTaxonomyDataAsyncCompleted(this, FullResult);
                    }
                    else DownloadTaxonomyDataAsyncCompleted(this, FullResult);
                }
                catch
                {
                    FullResult.SpeciesTaxonomyInfo = null;
                    FullResult.NetConnectionError = true;
                }
            }            
        }        

    }
}
