/*
 * Runs one GBIF name lookup at a time for a species or subspecies name and reports the outcome
 * through an event. StartCheckNameOrIsSynonymAsync queries the species match endpoint and ends in
 * CheckNameOrIsSynonymAsyncCompleted with a CheckSynonymResult. StartFindTaxonomyAsync queries the
 * species search endpoint and ends in DownloadTaxonomyDataAsyncCompleted, passing the best-scored
 * record as a TaxonomyBestResult. Both cancel any running lookup, set status.CurrentStep and queue
 * a task that starts a WebClient download; the completion handler stores the text and uses
 * CurrentStep to pick the parser. A shared status object, a generation counter and a lock tie
 * cancellation to these downloads, and events go through Control.Invoke when the owner control
 * needs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleNo;
using ModestRLib.Dialogs;
using System.Net;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace ModestRLib.GBIFModestR
{
    public class GBIFv1TaxonomyDownloader2
    {
        #region constructors and "public" things
        /// <summary>
        /// CurrentStep picks the parser when a download completes. Finished makes the completion
        /// handler do nothing.
        /// </summary>
        public enum Steps { CheckNameAndSynonym, GetTaxoInfo, Finished };

        /// <summary>
        /// Client of the latest download. CancelCurrentTask cancels it, and the completion handler
        /// disposes whichever client raised the event.
        /// </summary>
        private WebClient webClient;
        private readonly object downloadLock = new object();
        /// <summary>
        /// Incremented on each cancel. A queued task downloads only if the value it captured at
        /// start is still current.
        /// </summary>
        private int downloadGeneration;
        private ModestRLib.Dialogs.LogForm LogData = new ModestRLib.Dialogs.LogForm();

        /// <summary>
        /// Base URL of the GBIF API (setting; the local replacement server in stubs/LocalServices answers it too)
        /// </summary>
        public static string GBIFAPIBaseURL = "http://api.gbif.org/v1/";

        /// <summary>
        /// Built from GBIFAPIBaseURL when the instance is created, so changing that static value
        /// later affects only downloaders created afterwards.
        /// </summary>
        private string URLGetTaxonInfoBase = GBIFAPIBaseURL + "species/match?";
        private string URLGetTaxonDataBase = GBIFAPIBaseURL + "species?";

        /// <summary>
        /// Raw JSON of the last successful download. Each non-cancelled completion first resets it
        /// to null and leaves it null on failure, and the parsers treat null as a connection error.
        /// </summary>
        private string _LocalData;
        private string CurrentURI;

        public class TaxonomyDataResult
        {
            /// <summary>
            /// Parsed search reply. It is left null when the download or the parse fails.
            /// </summary>
            public GBIFTaxonomySearchResponse SpeciesTaxonomyInfo;
            public bool NetConnectionError = false;
        }

        /// <summary>
        /// Payload of DownloadTaxonomyDataAsyncCompleted. On a connection error or an empty reply,
        /// only NetConnectionError is set.
        /// </summary>
        public class TaxonomyBestResult
        {
            public bool Accepted;
            public bool Corrected;
            public double Confidence;
            public bool IsSynonym;
            public bool HasIssues;
            public string OriginalSpecies;
            public string Issues;
            public Taxonomia TaxonomyInfo;
            public GBIFTaxonomySearchResultItemResponse GBIFResult;
            public bool NetConnectionError = false;
        }
        /// <summary>
        /// Rebuilt by each GetResults call and read by GetBestResult.
        /// </summary>
        private TaxonomyDataResult FullResult;
        private bool NetConnectionError;

        private string _ErrorMessage="";

        /// <summary>
        /// Shared with the caller, who can watch the step and message or cancel through Canceled.
        /// </summary>
        public class GBIFDownloadCurrentStatus
        {
            private GBIFv1TaxonomyDownloader2 callbackObject;

            public GBIFDownloadCurrentStatus(GBIFv1TaxonomyDownloader2 p)
            {
                callbackObject = p;
            }
          
            private Steps _currentStep;
            public Steps CurrentStep
            {
                get { return _currentStep; }
                set { this._currentStep = value; }
            }

            private bool _Canceled=false;
            public bool Canceled
            {
                get { return _Canceled; }
                // Setting this to true cancels the owning downloader's task. Setting it to false
                // only clears the flag, which is how each Start method resets it.
                set
                {
                    _Canceled = value;
                    if (_Canceled)
                    {
                        callbackObject.CancelCurrentTask();
                    }
                }
            }
            /// <summary>
            /// Only the name-check start sets these, to 1 of 100, and nothing here advances them.
            /// </summary>
            public int CurrentProgress;
            public int MaxProgress;
            public string CurrentStepMsg;

            
        }
        private GBIFDownloadCurrentStatus status;
        public GBIFDownloadCurrentStatus CurrentStatus
        {
            get { return status; }
        }

        public delegate void CheckNameOrIsSynonymAsyncCompletedEventHandler(object sender, CheckSynonymResult result);
        public event CheckNameOrIsSynonymAsyncCompletedEventHandler CheckNameOrIsSynonymAsyncCompleted;

        public delegate void DownloadTaxonomyDataAsyncCompletedEventHandler(object sender, TaxonomyBestResult result);
        public event DownloadTaxonomyDataAsyncCompletedEventHandler DownloadTaxonomyDataAsyncCompleted;

        private string CurrentDownloadSpecies;
        private Object Owner;
    
        /// <summary>
        /// Owner is optional; when it is a Control, completion events are raised on that control's
        /// thread.
        /// </summary>
        public GBIFv1TaxonomyDownloader2(Object Owner)
        {
            status = new GBIFDownloadCurrentStatus(this);           
            this.Owner = Owner;
        }

        /// <summary>
        /// Order matters here. The previous lookup is cancelled first, then the name is validated,
        /// which throws for anything other than a species or subspecies name. Only then are status
        /// reset and CurrentStep set, so the completion handler routes to _CheckNameOrIsSynonym.
        /// The same status object is returned on every call.
        /// </summary>
        public GBIFDownloadCurrentStatus StartCheckNameOrIsSynonymAsync(string SpeciesName)
        {
            CancelCurrentTask();
            CurrentDownloadSpecies = SpeciesName;
            CheckIsSpeciesName(CurrentDownloadSpecies);
            status.Canceled = false;
            status.MaxProgress = 100;
            status.CurrentProgress = 1;
            status.CurrentStep = Steps.CheckNameAndSynonym;
            status.CurrentStepMsg = "Getting synonyms and inclusions for " + SpeciesName;
            LogData.AddLine(status.CurrentStepMsg + " URL:" + CheckNameAndSynonymsURL, true);
           
            // Captured after CancelCurrentTask. If another start or cancel increments the counter
            // before this task takes the lock, the task skips its download and no event fires for
            // this lookup.
            int generation = downloadGeneration;
            var t = new Task(() => { lock (downloadLock) { if (generation == downloadGeneration) DownLoadDataFromGBIF(CheckNameAndSynonymsURL); } });
            t.Start();

            return status;
        }

        /// <summary>
        /// Follows the same sequence as the name check, but GetTaxoInfo sends the reply to
        /// GetResults, and the progress fields keep their previous values.
        /// </summary>
        public void StartFindTaxonomyAsync(string SpeciesName)
        {
            CancelCurrentTask();
            CurrentDownloadSpecies = SpeciesName;
            CheckIsSpeciesName(CurrentDownloadSpecies);          
            status.Canceled = false;
            status.CurrentStep = Steps.GetTaxoInfo;
            status.CurrentStepMsg = "Getting taxonomy info for " + SpeciesName;
            LogData.AddLine(status.CurrentStepMsg + " URL:" + CheckTaxonInfoForNameURL, true);
            
            int generation = downloadGeneration;
            var t = new Task(() => { lock (downloadLock) { if (generation == downloadGeneration) DownLoadDataFromGBIF(CheckTaxonInfoForNameURL); } });
            t.Start();
        }

        /// <summary>
        /// Runs on the WebClient completion callback. A failed download, a null reply or a parse
        /// exception each yield a result flagged NetConnectionError; otherwise the match type picks
        /// the builder.
        /// </summary>
        private void _CheckNameOrIsSynonym()
        {
            CheckSynonymResult result=null;
            if ((NetConnectionError) || (_LocalData==null))
            {                
                result = new CheckSynonymResult();
                result.NetConnectionError = true;
            }
            else
            {
                try
                {
                    GBIFSpeciesSearchResponse resultOfSearch = GBIFV1OccurrenceServiceParser.GetGBIFNameSearchResults(_LocalData);

                    // Exact goes to the synonym check and Fuzzy to the spelling-correction result.
                    // Any other match type is reported as not found.
                    switch (resultOfSearch.MatchType)
                    {
                        case GBIFSpeciesSearchResponse.MatchTypes.Exact:
                            result = CheckIsSynonym(resultOfSearch);
                            break;
                        case GBIFSpeciesSearchResponse.MatchTypes.Fuzzy:
                            result = AskCorrectionName(resultOfSearch);
                            break;
                        default:
                            result = IsUnknownSpecies();
                            break;
                    }

                }
                catch
                {
                    result = new CheckSynonymResult();
                    result.NetConnectionError = true;
                }
            }

            // Set before the event is raised, so a handler that starts a new lookup sees this one
            // as finished.
            status.CurrentStep = Steps.Finished;
            if (CheckNameOrIsSynonymAsyncCompleted != null)
            {
                // Invoke blocks until the handler finishes on the control's thread. Without a
                // control owner, the handler runs on the callback thread.
                if (Owner != null && Owner is Control)
                {
                    if ((Owner as Control).InvokeRequired)
                    {
                        (Owner as Control).Invoke(CheckNameOrIsSynonymAsyncCompleted, this, result);
                    }
                    else
                        CheckNameOrIsSynonymAsyncCompleted(this, result);
                }
                else
                    CheckNameOrIsSynonymAsyncCompleted(this, result);
            }
        }

        /// <summary>
        /// Runs before any download, so an unsupported name fails synchronously inside the Start
        /// call.
        /// </summary>
        private void CheckIsSpeciesName(string SpeciesName)
        {
            if(!Taxonomia.IsSpeciesName(SpeciesName) && !Taxonomia.IsSubSpeciesName(SpeciesName))
            {
                throw new Exception("Error: only species/subspecies names currently are supported");
            }
        }

      
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
        }
        /// <summary>
        /// Builds a scientificname query part; for example, "Puma concolor" gives
        /// "scientificname=Puma+concolor".
        /// </summary>
        private string getCompleteSpeciesListToURL()
        {
            string ret = "";
         
            string Species = CurrentDownloadSpecies.Replace(' ', '+');
            ret = "scientificname=" + Species;

            return ret;
        }

        /// <summary>
        /// Spaces become '+', so "Puma concolor" gives a match URL ending in "name=Puma+concolor".
        /// No other characters are escaped.
        /// </summary>
        private string CheckNameAndSynonymsURL
        {
            get
            {
                string Species = CurrentDownloadSpecies.Replace(' ', '+');
                return URLGetTaxonInfoBase + "name=" + Species;               
            }
        }

        /// <summary>
        /// Uses the same name encoding and adds filters for scientific names with accepted status.
        /// </summary>
        private string CheckTaxonInfoForNameURL
        {
            get
            {
                string Species = CurrentDownloadSpecies.Replace(' ', '+');
                return URLGetTaxonDataBase + "name=" + Species + "&nameType=SCIENTIFIC&status=ACCEPTED";
            }
        }

        #region local storedata
        private string DownLoadedString
        {
            get { return _LocalData; }           
        }
        #endregion
        #endregion

        #region private methods
        /// <summary>
        /// A species name returns speciesName as it currently stands on nameInfo, and a subspecies
        /// name returns the capitalized canonicalName. Any other name returns an empty string. The
        /// result therefore depends on whether the caller has already rewritten speciesName.
        /// </summary>
        private string ExtractSynonym(string speciesname, GBIFSpeciesSearchResponse nameInfo)
        {
            if (Taxonomia.IsSpeciesName(speciesname))
            {
                return nameInfo.speciesName;
            }
            else if (Taxonomia.IsSubSpeciesName(speciesname))
            {
                string ret = Taxonomia.SetFirstUpper(nameInfo.canonicalName ?? "");
                return ret;
            }
            else
                return "";
        }

        /// <summary>
        /// Builds the exact-match result. OriginalSpeciesName is recorded before
        /// CurrentDownloadSpecies is capitalized, so it keeps the caller's spelling.
        /// </summary>
        private CheckSynonymResult CheckIsSynonym(GBIFSpeciesSearchResponse nameInfo)
        {
            CheckSynonymResult result = new CheckSynonymResult();
            

            result.OriginalSpeciesName = CurrentDownloadSpecies;

            LogData.AddLine("Found is synonym " + nameInfo.synonym.ToString() + "  " + nameInfo.speciesName + " for " + CurrentDownloadSpecies, true);
            
            result.UsedSynonymConfidence = nameInfo.confidence;
            // speciesName is normalized before ExtractSynonym reads it, falling back to
            // canonicalName when blank. A species lookup therefore reports the capitalized value.
            if (string.IsNullOrWhiteSpace(nameInfo.speciesName))
                nameInfo.speciesName = Taxonomia.SetFirstUpper(nameInfo.canonicalName ?? "");
            else
                nameInfo.speciesName = Taxonomia.SetFirstUpper(nameInfo.speciesName);

            result.GBIFSynonymSpeciesName = ExtractSynonym(CurrentDownloadSpecies, nameInfo);

            result.MatchType = GBIFSpeciesSearchResponse.MatchTypes.Exact;            
            CurrentDownloadSpecies = Taxonomia.SetFirstUpper(CurrentDownloadSpecies);
               
            status.CurrentStepMsg = "Valid species according to GBIF: " + nameInfo.speciesName;
            result.NotFound = false;

            result.SynonymFound = nameInfo.synonym;
            
            return result;          
        }

        /// <summary>
        /// Builds the fuzzy-match result. Here ExtractSynonym runs before speciesName is
        /// capitalized, so a species lookup reports GBIF's speciesName unchanged. The suggested
        /// spelling comes from canonicalName.
        /// </summary>
        private CheckSynonymResult AskCorrectionName(GBIFSpeciesSearchResponse nameInfo)
        {
            CheckSynonymResult result = new CheckSynonymResult();
            LogData.AddLine("Found correction " + nameInfo.synonym.ToString() + "  " + nameInfo.speciesName + " for " + CurrentDownloadSpecies, true);
            string realSynonym = ExtractSynonym(CurrentDownloadSpecies, nameInfo);
            result = new CheckSynonymResult();

            result.OriginalSpeciesName = CurrentDownloadSpecies;
            result.UsedSynonymConfidence = nameInfo.confidence;
            nameInfo.speciesName = Taxonomia.SetFirstUpper(nameInfo.speciesName ?? "");
            result.SynonymFound = nameInfo.synonym;
            
            result.GBIFSynonymSpeciesName = realSynonym;
            result.MatchType = GBIFSpeciesSearchResponse.MatchTypes.Fuzzy;
            result.GBIFCorrectSpellingSpeciesName = nameInfo.canonicalName;
            result.NotFound = false;

            return result;
        }

        /// <summary>
        /// Copies the downloader's NetConnectionError flag. On this path the flag is false, because
        /// the reply was downloaded and parsed.
        /// </summary>
        private CheckSynonymResult IsUnknownSpecies()
        {
            CheckSynonymResult result = new CheckSynonymResult();           
            result = new CheckSynonymResult();
            result.SynonymFound = false;

            result.NotFound = true;
            result.NetConnectionError = this.NetConnectionError;

            LogData.AddLine(_ErrorMessage, true);
            
            return result;
        }


        private void FillSynonymsList()
        {             
            status.CurrentStep = Steps.Finished;
        }


        /// <summary>
        /// Records the URI and starts a new WebClient; the call returns at once, and
        /// DownLoadStringCompleted finishes the work. It is called inside the task's lock, so a
        /// cancel cannot slip between the generation check and the assignment of webClient.
        /// </summary>
        private void DownLoadDataFromGBIF(string URIFile)
        {
            CurrentURI = URIFile;
            webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(DownLoadStringCompleted);
            webClient.DownloadStringAsync(new Uri(URIFile));
        }        
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            MessageBoxWF.Show(null, e.Exception.Message, "Net connection error. Cannot continue downloading.");
        }

        /// <summary>
        /// Uses the same lock as the queued tasks. Incrementing the generation stops tasks that
        /// have not yet started, and CancelAsync stops a running download. Finished makes any
        /// completion that still arrives do nothing.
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

        /// <summary>
        /// Detaches and disposes the client first, and a cancelled download stops there. Otherwise
        /// the reply is stored only when there is no error and the text is non-empty. Reading
        /// Result can throw, and that also counts as a connection error.
        /// </summary>
        private void DownLoadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            Application.ThreadException -= new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            ((WebClient)sender).DownloadStringCompleted -= DownLoadStringCompleted;
            ((WebClient)sender).Dispose();
            if (e.Cancelled == false)
            {
                _LocalData = null;
                try
                {
                    NetConnectionError = e.Error != null || string.IsNullOrEmpty(e.Result);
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
                    catch
                    {                            
                    }
                }
               
                // Routes by the step set in the Start method. Finished, for example after a
                // cancel, matches no case and does nothing.
                switch (this.status.CurrentStep)
                {
                    case Steps.CheckNameAndSynonym:
                        _CheckNameOrIsSynonym();
                        break;
                    case Steps.GetTaxoInfo:
                        GetResults();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns without raising an event when the caller cancelled through status. Parse
        /// failures are folded into NetConnectionError, so the handler sees one flag for both kinds
        /// of failure.
        /// </summary>
        private void GetResults()
        {
            if (status.Canceled)
                return;

            FullResult = new TaxonomyDataResult();
            status.CurrentStep = Steps.Finished;
            if ((NetConnectionError) || (_LocalData == null))
            {
                FullResult.NetConnectionError = true;
            }
            else
            {
                try
                {
                    FullResult.SpeciesTaxonomyInfo = GBIFV1TaxonomyServiceParser.GetGBIFTaxonomySearchResults(_LocalData);
                }
                catch
                {
                    FullResult.SpeciesTaxonomyInfo = null;
                    FullResult.NetConnectionError = true;
                }
            }
          
            if (DownloadTaxonomyDataAsyncCompleted != null)
            {
                // GetBestResult and the handler both run inside this try. An exception from either
                // marks FullResult as failed, but no second event is raised.
                try
                {
                    if (Owner != null && Owner is Control)
                    {
                        if ((Owner as Control).InvokeRequired)
                        {
                            (Owner as Control).Invoke(DownloadTaxonomyDataAsyncCompleted, this, GetBestResult());
                        }
                        else
                            DownloadTaxonomyDataAsyncCompleted(this, GetBestResult());
                    }
                    else
                        DownloadTaxonomyDataAsyncCompleted(this, GetBestResult());
                }
                catch
                {
                    FullResult.SpeciesTaxonomyInfo = null;
                    FullResult.NetConnectionError = true;
                }
            }
        }

        /// <summary>
        /// Scores each record: 10 for ACCEPTED, 5 for SYNONYM and 0 otherwise. It adds 1 for each
        /// of class, order, family, genus and canonical name that is present, and subtracts 1 if
        /// the record has issues. A score of 15 is the highest possible and returns at once. For
        /// example, an accepted record with all five names and one issue scores 14, so the loop
        /// continues. If no record reaches 15, ranked.First returns an entry with the highest
        /// score.
        /// </summary>
        private GBIFTaxonomySearchResultItemResponse SearchBestResult(GBIFTaxonomySearchResponse resultList)
        {

            Dictionary<GBIFTaxonomySearchResultItemResponse, int> ranked = new Dictionary<GBIFTaxonomySearchResultItemResponse, int>();
            int max = 0;
            foreach (GBIFTaxonomySearchResultItemResponse item in resultList.Results)
            {
                int N = 0;
                if (item.taxonomicStatus == "ACCEPTED")
                {
                    N = 10;
                }
                else if (item.taxonomicStatus == "SYNONYM")
                {
                    N = 5;
                }

                if (!string.IsNullOrWhiteSpace(item.classname)) N++;
                if (!string.IsNullOrWhiteSpace(item.order)) N++;
                if (!string.IsNullOrWhiteSpace(item.family)) N++;
                if (!string.IsNullOrWhiteSpace(item.genus)) N++;
                if (!string.IsNullOrWhiteSpace(item.canonicalName)) N++;
                if (item.issues != null && item.issues.Length > 0) N--;

                if (N == 15)
                {
                    return item;
                }
                ranked.Add(item, N);

                max = Math.Max(max, N);
            }
            return ranked.First(k => k.Value == max).Key;
        }
        /// <summary>
        /// Returns null when cancelled. On a connection error or an empty list it returns a result
        /// carrying only the error flag; otherwise it maps the best record into Taxonomia with
        /// capitalized names.
        /// </summary>
        private TaxonomyBestResult GetBestResult()
        {
            if (status.Canceled)
                return null;


            TaxonomyBestResult result = new TaxonomyBestResult();

            result.NetConnectionError = this.FullResult.NetConnectionError;
            if (FullResult.NetConnectionError)
                return result;
            if(FullResult.SpeciesTaxonomyInfo.Results==null || FullResult.SpeciesTaxonomyInfo.Results.Length==0)
                return result;
            GBIFTaxonomySearchResultItemResponse bestResult = SearchBestResult(FullResult.SpeciesTaxonomyInfo);
          
            result.OriginalSpecies = CurrentDownloadSpecies;
            result.GBIFResult = bestResult;
            result.IsSynonym = bestResult.synonym;
            result.TaxonomyInfo = new Taxonomia();
            var issueslocal = bestResult.issues != null ? bestResult.issues.ToList() : new List<string>();


            // When class is blank, phylum fills Clase and a note is added to the local issue list.
            if (string.IsNullOrWhiteSpace(bestResult.classname))
            {
                if (!string.IsNullOrWhiteSpace(bestResult.phylum))
                {
                    result.TaxonomyInfo.Clase = Taxonomia.SetFirstUpper(bestResult.phylum);
                    issueslocal.Add("Class not found; using phylum");
                }
            }
            else
            {
                result.TaxonomyInfo.Clase = Taxonomia.SetFirstUpper(bestResult.classname);
            }

            if (!string.IsNullOrWhiteSpace(bestResult.order))
            {
                result.TaxonomyInfo.Orden = Taxonomia.SetFirstUpper(bestResult.order);
            }
            if (!string.IsNullOrWhiteSpace(bestResult.family))
            {
                result.TaxonomyInfo.Familia = Taxonomia.SetFirstUpper(bestResult.family);
            }

            if (!string.IsNullOrWhiteSpace(bestResult.genus))
            {
                result.TaxonomyInfo.Genero = Taxonomia.SetFirstUpper(bestResult.genus);
            }
            else
            {
                // Genus falls back to the first word of the canonical name; for example, "Puma
                // concolor" gives "Puma".
                if (!string.IsNullOrWhiteSpace(bestResult.canonicalName))
                {
                    var name = bestResult.canonicalName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    result.TaxonomyInfo.Genero = Taxonomia.SetFirstUpper(name[0]);
                }
            }
            if (!string.IsNullOrWhiteSpace(bestResult.canonicalName))
            {
                result.TaxonomyInfo.Especie = Taxonomia.SetFirstUpper(bestResult.canonicalName);
            }
            result.Accepted = bestResult.taxonomicStatus == "ACCEPTED";

            // HasIssues reflects only GBIF's own issues. The phylum note appears in Issues but
            // does not set HasIssues.
            result.HasIssues = bestResult.issues != null && bestResult.issues.Length > 0;

            result.Issues = StringUtils.ConvertToStrSet<string>(issueslocal);
            
            return result;
        }

        #endregion
        /// <summary>
        /// Pairs an occurrence's taxon key with a name joined from its generic name and epithets
        /// and capitalized by Taxonomia.SetFirstUpper.
        /// </summary>
        private class SynonymGBIFResult
        {
            public long TaxonKey;
            public string Name;

            public SynonymGBIFResult(GBIFOccurrenceSearchResultItemResponse item)
            {
                this.TaxonKey = item.taxonKey;
                this.Name = Taxonomia.SetFirstUpper(item.genericName + " " + item.specificEpithet + " " + item.infraspecificEpithet);

            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Two entries match only when both the taxon key and the name are equal. The hash XORs the
        /// hashes of those two parts, so it agrees with Equals.
        /// </summary>
        private class SynonymGBIFResultComparer : IEqualityComparer<SynonymGBIFResult>
        {
            public bool Equals(SynonymGBIFResult x, SynonymGBIFResult y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return x.TaxonKey == y.TaxonKey && x.Name == y.Name;
            }

            public int GetHashCode(SynonymGBIFResult product)
            {
                if (product == null) return 0;
                int hashProductName = product.Name == null ? 0 : product.Name.GetHashCode();
                int hashProductCode = product.TaxonKey.GetHashCode();
                return hashProductName ^ hashProductCode;
            }

            public static int Compare(SynonymGBIFResult x, SynonymGBIFResult y)
            {
                if (x == null)
                    return 1;
                else
                    if (y == null)
                        return 0;
                    else
                        return string.Compare(x.Name, y.Name);
            }
        }
    }

    /// <summary>
    /// Outcome of a name check. MatchType and the name fields separate exact hits from fuzzy ones,
    /// NotFound marks unknown names, and NetConnectionError covers both download and parse
    /// failures.
    /// </summary>
    public class CheckSynonymResult
    {
        public string OriginalSpeciesName;
        public string GBIFSynonymSpeciesName;
        public string GBIFCorrectSpellingSpeciesName;
        /// <summary>
        /// Copied from the confidence value of the match reply.
        /// </summary>
        public int UsedSynonymConfidence;
        public GBIFSpeciesSearchResponse.MatchTypes MatchType;
        public bool SynonymFound;
        public bool NotFound;
        public bool NetConnectionError;
    }
}
