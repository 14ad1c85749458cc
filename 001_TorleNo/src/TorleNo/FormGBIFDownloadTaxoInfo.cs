/*
 * Runs a modal progress dialog that looks up taxonomy for each name in a list, one name at a time,
 * and keeps the results and per-name errors for a CSV report. RunDownload resets the shared state
 * and starts the chain. Each name goes StartDownloadNextSpecies, then StartDownloadSpecies, then
 * an optional name check, then the taxonomy lookup, whose completion handler calls
 * StartDownloadNextSpecies again until the list is used up. The flags _corrected, _isSynonym and
 * _confidence and the names CurrentSpecies and InitSpecies carry per-name state from the check
 * step into the result. Batch mode decides without prompts, while interactive mode asks the user
 * and can cancel the whole run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using ModestRLib.GBIFModestR;

namespace TorleNo
{
    public partial class FormGBIFDownloadTaxoInfo : Form
    {
        #region Public properties
        /// <summary>
        /// Input for one run: the names to look up, whether each name is checked for spelling and
        /// synonyms first, and whether choices are made without prompting.
        /// </summary>
        public class DownloadOptions
        {
            public bool BatchMode = false;
            public bool CheckIsSynonym = false;
            public List<string> SpeciesNames;
            public DownloadOptions(string SpeciesName)
            {
                SpeciesNames = new List<string>();
                SpeciesNames.Add(SpeciesName);
            }
            /// <summary>
            /// Distinct uses the default string comparer, which is case-sensitive: {"Aus bus","Aus
            /// bus","aus bus"} becomes two entries, "Aus bus" and "aus bus", in first-seen order.
            /// </summary>
            public DownloadOptions(List<string> SpeciesNames)
            {
                this.SpeciesNames = SpeciesNames.Distinct().ToList();
            }
        }
        #endregion

        #region Internal variables
        /// <summary>
        /// Replaced on each RunDownload call and read by every step of the chain to get the list,
        /// BatchMode and CheckIsSynonym.
        /// </summary>
        private volatile DownloadOptions CurrentDownloadOptions;
        /// <summary>
        /// A new instance is created for each name in StartDownloadNextSpecies, so the completion
        /// handlers subscribed for one name do not stay attached for later names.
        /// </summary>
        private GBIFv1TaxonomyDownloader2 gBIFv1Downloader;
        public List<GBIFv1TaxonomyDownloader2.TaxonomyBestResult> FullResultList;
        /// <summary>
        /// Keyed by the name as it stood when the error was recorded, which can be a corrected or
        /// synonym name rather than the input.
        /// </summary>
        public Dictionary<string, string> _ErrorList;

        volatile bool _Canceled = false;        
        /// <summary>
        /// Index of the next name to process; it is incremented before the current name's lookup
        /// starts, so during a lookup it is one past the current index.
        /// </summary>
        volatile int NumEspecieProcesada = 0;
        string CurrentSpecies;
        /// <summary>
        /// The name written to OriginalSpecies in the report; it starts as the input name and is
        /// replaced only in the interactive accept paths of the name check.
        /// </summary>
        string InitSpecies;
        bool _corrected = false;
        bool _isSynonym = false;
        /// <summary>
        /// Set to 100 at the start of each name and changed only by a batch spelling correction, so
        /// names that were not corrected report 100.
        /// </summary>
        int _confidence = 0;
        #endregion
        public FormGBIFDownloadTaxoInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Blocks in DialogControlerWF.ShowDialogWF until the chain closes the form; afterwards
        /// FullResultList and _ErrorList hold the outcome.
        /// </summary>
        public void RunDownload(Form owner, DownloadOptions CurrentDownloadOptions)
        {
            Canceled = false;
            WaitformThreaded.ShowWaitForm("Connecting to GBIF data portal", "Connecting to GBIF data portal. Please wait", this, false, false);
            this.progressBarMain.Value = 0;

            this.CurrentDownloadOptions = CurrentDownloadOptions;
            NumEspecieProcesada = 0;
            // The bar is set to the index before each lookup, so with three names it shows 0, 1
            // and 2 against a maximum of 4 and never fills.
            this.progressBarMain.Maximum = CurrentDownloadOptions.SpeciesNames.Count + 1;
            FullResultList = new List<GBIFv1TaxonomyDownloader2.TaxonomyBestResult>();
            _ErrorList = new Dictionary<string, string>();

            // The first lookup is started before the dialog is shown; with an empty list this call
            // goes straight to the closing branch.
            StartDownloadNextSpecies();

            WaitformThreaded.Showing = false;

            if (!this.IsDisposed) DialogControlerWF.ShowDialogWF(this, owner);
        }

        #region Set-Get Methods
        public bool Canceled
        {
            get { return _Canceled; }
            // Cancelling also marks the current downloader's status as cancelled and stops the
            // status timer; any exception raised while doing so is swallowed.
            set {
                _Canceled = value; 
                if (_Canceled)
                {
                    try
                    {
                        if (gBIFv1Downloader != null)
                        {
                            gBIFv1Downloader.CurrentStatus.Canceled = true;
                        }
                        if (timerDownloadStatus != null)
                        {
                            this.timerDownloadStatus.Enabled = false;
                        }
                    } catch { }
                }
            }
        }
        #endregion

        /// <summary>
        /// The first message for a name is stored as " : msg1"; a second becomes " : msg1 ;msg2",
        /// so one report row lists every problem for that name.
        /// </summary>
        private void AddErrorToList(string species, string msg)
        {
            if (!_ErrorList.ContainsKey(species)) _ErrorList.Add(species, " : " + msg);
            else _ErrorList[species] = _ErrorList[species] + " ;" + msg;
        }

        #region Control methods
        #region Control downloads of taxo info
        /// <summary>
        /// Entry point for each step of the chain; every completion path, whether it succeeded or
        /// failed, ends by calling it again unless the run was cancelled or closed.
        /// </summary>
        public void StartDownloadNextSpecies()
        {
            if (this.NumEspecieProcesada < this.CurrentDownloadOptions.SpeciesNames.Count)
            {
                gBIFv1Downloader = new GBIFv1TaxonomyDownloader2(this);
                this.labelStatus.Text = "Downloading species data from GBIF (" + this.NumEspecieProcesada + " / " + this.CurrentDownloadOptions.SpeciesNames.Count + ")";
                CurrentSpecies = this.CurrentDownloadOptions.SpeciesNames[this.NumEspecieProcesada];
                InitSpecies = CurrentSpecies;
                this.labelCurrentSpecies.Text = "Downloading data for " + CurrentSpecies;
                this.progressBarMain.Value = this.NumEspecieProcesada;
                this.NumEspecieProcesada++;
                StartDownloadSpecies();
            }
            else
            {
                // All names are done: stops the timer and closes with OK whether or not any lookup
                // succeeded.
                this.timerDownloadStatus.Enabled = false;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        /// <summary>
        /// Rejected names are recorded and skipped at once by calling StartDownloadNextSpecies
        /// directly, so a run of rejected names nests these calls on the same stack.
        /// </summary>
        public void StartDownloadSpecies()
        {
            this.progressBarMap.Maximum = 100;
            this.progressBarMap.Value = 0;
            this.progressBarMap.Style = ProgressBarStyle.Blocks;
            if (!Taxonomia.IsSpeciesName(CurrentSpecies) && !Taxonomia.IsSubSpeciesName(CurrentSpecies))
            {
                AddErrorToList(CurrentSpecies, "Error: only species/subspecies names currently are supported");
                StartDownloadNextSpecies();
            } else
            {
                // Resets per-name state so that flags from the previous name do not leak into this
                // name's result.
                _corrected = false; _confidence = 100; _isSynonym = false;
                if (this.CurrentDownloadOptions.CheckIsSynonym) StartCheckingName();
                else StartGetTaxoInfo();             
            }            
        }
        #endregion

        #region Control name checking 
        private void StartCheckingName()
        {
            this.Cursor = Cursors.WaitCursor;
            this.gBIFv1Downloader.CheckNameOrIsSynonymAsyncCompleted += GBIFv1Downloader_CheckNameOrIsSynonymAsyncCompleted;
            this.gBIFv1Downloader.StartCheckNameOrIsSynonymAsync(CurrentSpecies);
        }

        /// <summary>
        /// Called when the name check finishes; it either moves on to the taxonomy lookup, skips to
        /// the next name, or ends the whole run.
        /// </summary>
        private void GBIFv1Downloader_CheckNameOrIsSynonymAsyncCompleted(object sender, CheckSynonymResult result)
        {
            if (result.NetConnectionError)
            {
                NetError();
                if (!Canceled) StartDownloadNextSpecies();
            }
            else if (result.NotFound)
            {
                // In batch mode a name the check cannot find is still passed to the direct
                // taxonomy lookup instead of being dropped.
                if (!CurrentDownloadOptions.BatchMode)
                {
                    NameNotFoundError();
                    if (!Canceled) StartDownloadNextSpecies();
                } else
                {
                    StartGetTaxoInfo();
                }
            }
            else
            {
                // A false result from the helpers, or a match type of None, closes the whole
                // dialog with OK and does not just skip this name.
                bool cont = true;

                switch (result.MatchType)
                {
                    case GBIFSpeciesSearchResponse.MatchTypes.Exact:
                        cont = AskAcceptSynonym(result);                        
                        break;
                    case GBIFSpeciesSearchResponse.MatchTypes.Fuzzy:
                        cont = AskCorrectionName(result);
                        break;
                    case GBIFSpeciesSearchResponse.MatchTypes.Unknown:
                    default:
                    {
                           this.NameNotFoundError();
                            cont = false;
                            break;
                        }
                }

                if (cont) StartGetTaxoInfo();
                else
                {
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Returns true to continue the lookup. It returns true at once unless synonym checking is
        /// on and a synonym was found, and returns false only when the user picks Cancel.
        /// </summary>
        public bool AskAcceptSynonym(CheckSynonymResult result)
        {
            if (!(this.CurrentDownloadOptions.CheckIsSynonym && result.SynonymFound)) return true;
            else
            {
                // Capitalising the first letter lets a name that differs from the service's
                // accepted name only by case skip the prompt.
                CurrentSpecies = Taxonomia.SetFirstUpper(CurrentSpecies);
                if (!CurrentDownloadOptions.BatchMode)
                {

                    if (result.GBIFSynonymSpeciesName != CurrentSpecies)
                    {
                        DialogResult d = MessageBoxWF.Show(this, "According to GBIF information, species name '" + this.CurrentSpecies + "' is a synonym of species '" + result.GBIFSynonymSpeciesName + "' with a confidence of " + result.UsedSynonymConfidence + "%." + Environment.NewLine +
                                                            "Click on 'Yes' to continue downloading data using the main species name provided by GBIF (" + result.GBIFSynonymSpeciesName + ")" + Environment.NewLine +
                                                            "Click on 'No'  to continue downloading data using the species name you provided (" + this.CurrentSpecies + ")" + Environment.NewLine +
                                                            "Click on 'Cancel' to cancel downloading task.", "Information", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                        if (d == DialogResult.Cancel)
                        {
                            this.Canceled = true;
                            return false;
                        }

                        // Yes switches both the lookup name and the reported original name to the
                        // accepted name; No keeps the user's name and leaves _isSynonym false.
                        if (d == DialogResult.Yes)
                        {
                            _isSynonym = true;
                            CurrentSpecies = result.GBIFSynonymSpeciesName;
                            InitSpecies = CurrentSpecies;
                        }
                    }
                } else
                {
                    // Batch mode always takes the accepted name but leaves InitSpecies alone, so
                    // the report still shows the name as it was given.
                    _isSynonym = true;
                    CurrentSpecies = result.GBIFSynonymSpeciesName;
                }
                    return true;
            }
        }

        /// <summary>
        /// Handles a fuzzy match. Batch mode takes the suggested name silently and records the
        /// correction; interactive mode asks with OK/Cancel and returns false only on Cancel.
        /// </summary>
        public bool AskCorrectionName(CheckSynonymResult result)
        {
            if (CurrentDownloadOptions.BatchMode)
            {
                // A synonym takes priority over a plain spelling fix: for a misspelt synonym the
                // lookup uses the accepted name, not the corrected spelling.
                if (result.SynonymFound)
                {
                    _isSynonym = true;
                    CurrentSpecies = result.GBIFSynonymSpeciesName;
                }
                else
                {
                    CurrentSpecies = result.GBIFCorrectSpellingSpeciesName;
                }
                // Only the batch path sets _corrected and _confidence; in the interactive path
                // they keep their defaults of false and 100.
                _corrected = true;
                _confidence = result.UsedSynonymConfidence;
                return true;
            } else
            {
                CurrentSpecies = Taxonomia.SetFirstUpper(CurrentSpecies);
                // The prompt is compared against the synonym name; when the two are equal no
                // prompt is shown and the name only gets its first letter capitalised.
                if (CurrentSpecies != result.GBIFSynonymSpeciesName)
                {
                    DialogResult d = DialogResult.Cancel;
                    if (result.SynonymFound)
                    {
                        d = MessageBoxWF.Show(this, "According to GBIF information, species name '" + this.CurrentSpecies + "' is an incorrect spelling of species '" + result.GBIFCorrectSpellingSpeciesName + "' which in turn is a synonym of species '" + result.GBIFSynonymSpeciesName + "' with a confidence of " + result.UsedSynonymConfidence + "%." + Environment.NewLine +
                                                        "Click on 'OK' to continue downloading data using the correct species name suggested by GBIF (" + result.GBIFSynonymSpeciesName + ")" + Environment.NewLine +
                                                        "Click on 'Cancel' to cancel downloading task.", "Information", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    } else
                    {
                        d = MessageBoxWF.Show(this, "According to GBIF information, species name '" + this.CurrentSpecies + "' is an incorrect spelling of species '" + result.GBIFSynonymSpeciesName + "' with a confidence of " + result.UsedSynonymConfidence + "%." + Environment.NewLine +
                                                    "Click on 'OK' to continue downloading data using the correct species name suggested by GBIF (" + result.GBIFSynonymSpeciesName + ")" + Environment.NewLine +
                                                    "Click on 'Cancel' to cancel downloading task.", "Information", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    }

                    if (d == DialogResult.Cancel)
                    {
                        this.Canceled = true;
                        return false;
                    }

                    if (d == DialogResult.OK)
                    {
                        if (result.SynonymFound)
                        {
                            CurrentSpecies = result.GBIFSynonymSpeciesName;
                        }
                        else
                        {
                            CurrentSpecies = result.GBIFCorrectSpellingSpeciesName;
                        }
                    }
                    // Runs whether or not a prompt was shown, so in interactive mode the report's
                    // original name becomes the name used for the lookup.
                    InitSpecies = CurrentSpecies;
                }
                return true;
            }
        }
        #endregion

        #region Get taxo info from GBIF services
        /// <summary>
        /// Subscribes to the current downloader before starting the request, so the completion
        /// event has a handler when it fires.
        /// </summary>
        private void StartGetTaxoInfo()
        {
            this.Cursor = Cursors.WaitCursor;
            this.gBIFv1Downloader.DownloadTaxonomyDataAsyncCompleted += new GBIFv1TaxonomyDownloader2.DownloadTaxonomyDataAsyncCompletedEventHandler(this.DownloadTaxonomyDataAsyncCompleted);
            this.gBIFv1Downloader.StartFindTaxonomyAsync(CurrentSpecies);
        }

        /// <summary>
        /// Called when the taxonomy lookup finishes; a success adds the result to FullResultList,
        /// and a failure adds an error entry and moves on.
        /// </summary>
        private void DownloadTaxonomyDataAsyncCompleted(object sender, GBIFv1TaxonomyDownloader2.TaxonomyBestResult result)
        {
            this.progressBarMap.Maximum = 100;
            this.progressBarMap.Value = 10;

            if (result.NetConnectionError)
            {
                NameNetError();
                if (!Canceled) this.StartDownloadNextSpecies();
            }
            else if (result.TaxonomyInfo == null)
            {
                NameNotFoundError();
                if (!Canceled) this.StartDownloadNextSpecies();
            }
            else
            {
                // Stamps the result with the per-name state from the check step; IsSynonym is true
                // if either the check or the lookup reported a synonym.
                result.OriginalSpecies = InitSpecies;
                result.Corrected = _corrected;
                result.Confidence = _confidence;
                result.IsSynonym = _isSynonym || result.IsSynonym;
                // We store the output to the full result list
                this.FullResultList.Add(result);

                // A cancel made while this request was in flight stops the chain here instead of
                // starting the next name.
                if (!Canceled) this.StartDownloadNextSpecies();
            }
        } 
        #endregion

        #region Show non found messages to user
        /// <summary>
        /// In batch mode the error is only recorded; interactively it is also shown and the whole
        /// run is cancelled and closed with Cancel. The caller still calls StartDownloadNextSpecies
        /// afterwards.
        /// </summary>
        private void NetError()
        {
            string msg = "No species name neither synonyms have been found on GBIF database. Probably service is temporarily unavailable or there was a problem with connection. Cannot continue";
            this.AddErrorToList(CurrentSpecies, msg);
            if (!CurrentDownloadOptions.BatchMode)
            {
                MessageBoxWF.Show(this, msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Canceled = true;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            }
        }

        /// <summary>
        /// Same batch and interactive handling as NetError, with a spelling message; it is used
        /// both after the name check and after the lookup.
        /// </summary>
        private void NameNotFoundError()
        {
            string msg = "No species name neither synonyms for this species have been found on GBIF database. Please check species spelling. Cannot continue";
            this.AddErrorToList(CurrentSpecies, msg);
            if (!CurrentDownloadOptions.BatchMode)
            {
                MessageBoxWF.Show(this, msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Canceled = true;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            }
        }

        private void NameNetError()
        {
            string msg = "No species name neither synonyms have been found on GBIF database. Probably service is temporarily unavailable or there was a problem with connection. Cannot continue";
            this.AddErrorToList(CurrentSpecies, msg);
            if (!CurrentDownloadOptions.BatchMode)
            {
                MessageBoxWF.Show(this, msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Canceled = true;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            }
        }
        #endregion

        #region UI handling
        /// <summary>
        /// Advances the per-name bar by one step per tick up to its maximum of 100 and clears the
        /// current-species label; exceptions from the controls are swallowed.
        /// </summary>
        private void timerDownloadStatus_Tick(object sender, EventArgs e)
        {
            if (Canceled)
            {
                this.timerDownloadStatus.Enabled = false;
            }
            else
            {
                try
                {
                    if (this.progressBarMap.Value < this.progressBarMap.Maximum)
                        this.progressBarMap.Value = this.progressBarMap.Value + 1;
                    this.labelCurrentSpecies.Text = "";
                }
                catch { }
            }
        }

        /// <summary>
        /// Asks for confirmation first; only Yes cancels the downloader and closes the form with
        /// Cancel.
        /// </summary>
        private void btCancel2_Click(object sender, EventArgs e)
        {
            if (MessageBoxWF.Show(this, "Are you sure you want to cancel the download?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                this.Canceled = true;
                this.labelStatus.Text = "Canceling task. Please wait...";
                this.Close();
                this.DialogResult = DialogResult.Cancel;
            }
        }

        #endregion
        #endregion

        #region Report
        public List<string> ExportReportToCSV(string FieldDelimiter, string DecimalSeparator)
        {
            return ExportReportToCSV(this.FullResultList, this._ErrorList, FieldDelimiter, DecimalSeparator);
        }
        /// <summary>
        /// Writes the header, then one row per complete result, then a "Not found" row for each
        /// incomplete or failed result, then one row per error entry. With three results, one of
        /// them incomplete, and one error, it returns five lines.
        /// </summary>
        public static List<string> ExportReportToCSV(List<GBIFv1TaxonomyDownloader2.TaxonomyBestResult> FullResultList, Dictionary<string, string> ErrorList, string FieldDelimiter, string DecimalSeparator)
        {
            List<string> output = new List<string>();
            string header = CSVUtils.DataToCSV(new object[] { "Class", "Order", "Family", "Genus", "Species", "Accepted","OriginalName","Corrected","Confidence","IsSynonym","Observations" }, FieldDelimiter, DecimalSeparator, 2);
            output.Add(header);

            List<GBIFv1TaxonomyDownloader2.TaxonomyBestResult> NotFound = new List<GBIFv1TaxonomyDownloader2.TaxonomyBestResult>();
            foreach (GBIFv1TaxonomyDownloader2.TaxonomyBestResult result in FullResultList)
            {
                // A result whose TaxonomyInfo is missing or not complete according to Completa()
                // goes to the "Not found" rows instead of giving a row with partial ranks.
                if (! result.NetConnectionError && result.TaxonomyInfo != null && result.TaxonomyInfo.Completa())
                {
                    string l = CSVUtils.DataToCSV(new object[] { result.TaxonomyInfo.Clase, result.TaxonomyInfo.Orden, result.TaxonomyInfo.Familia, result.TaxonomyInfo.Genero, result.TaxonomyInfo.Especie, result.Accepted ? "1" : "0",result.OriginalSpecies,result.Corrected?"1":"0",result.Confidence, result.IsSynonym ? "1" : "0", result.Issues }, FieldDelimiter, DecimalSeparator, 2);
                    output.Add(l);
                } else
                {
                    NotFound.Add(result);
                }
            }
            foreach (GBIFv1TaxonomyDownloader2.TaxonomyBestResult result in NotFound)
            {        
                // The original name is kept so that rows without taxonomy can still be matched
                // back to the input list.
                string l = CSVUtils.DataToCSV(new object[] { "", "", "", "", "", "0", result.OriginalSpecies, "", "","", "Not found" }, FieldDelimiter, DecimalSeparator, 2);
                output.Add(l);
            }

            foreach (string error in ErrorList.Keys)
            {
                // The error text column holds the joined messages built by AddErrorToList, such as
                // " : msg1 ;msg2".
                string l = CSVUtils.DataToCSV(new object[] { "", "", "", "", "", "0", error, "", "", "", ErrorList[error] }, FieldDelimiter, DecimalSeparator, 2);
                output.Add(l);
            }

            return output;
        }

        #endregion

        #region Components
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, which owns both timers; the other controls are
            // released when the base Form disposes.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormGBIFDownloadTaxoInfo));
            this.labelStatus = new System.Windows.Forms.Label();
            this.progressBarMain = new System.Windows.Forms.ProgressBar();
            this.btCancel2 = new System.Windows.Forms.Button();
            this.pictureBoxLoading = new System.Windows.Forms.PictureBox();
            this.TimerEspera = new System.Windows.Forms.Timer(this.components);
            this.progressBarMap = new System.Windows.Forms.ProgressBar();
            this.labelCurrentSpecies = new System.Windows.Forms.Label();
            this.timerDownloadStatus = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoading)).BeginInit();
            this.SuspendLayout();
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatus.Location = new System.Drawing.Point(12, 9);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(155, 13);
            this.labelStatus.TabIndex = 0;
            this.labelStatus.Text = "Starting data downloading";
            // 
            // progressBarMain
            // 
            this.progressBarMain.Location = new System.Drawing.Point(12, 37);
            this.progressBarMain.Name = "progressBarMain";
            this.progressBarMain.Size = new System.Drawing.Size(458, 23);
            this.progressBarMain.TabIndex = 1;
            // 
            // btCancel2
            // 
            this.btCancel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btCancel2.Image = ((System.Drawing.Image)(resources.GetObject("btCancel2.Image")));
            this.btCancel2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btCancel2.Location = new System.Drawing.Point(401, 119);
            this.btCancel2.Name = "btCancel2";
            this.btCancel2.Size = new System.Drawing.Size(69, 28);
            this.btCancel2.TabIndex = 12;
            this.btCancel2.Text = "Cancel";
            this.btCancel2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btCancel2.UseVisualStyleBackColor = true;
            this.btCancel2.Click += new System.EventHandler(this.btCancel2_Click);
            // 
            // pictureBoxLoading
            // 
            this.pictureBoxLoading.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxLoading.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxLoading.Image")));
            this.pictureBoxLoading.Location = new System.Drawing.Point(190, 111);
            this.pictureBoxLoading.Name = "pictureBoxLoading";
            this.pictureBoxLoading.Size = new System.Drawing.Size(71, 37);
            this.pictureBoxLoading.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxLoading.TabIndex = 13;
            this.pictureBoxLoading.TabStop = false;
            // 
            // TimerEspera
            // 
            this.TimerEspera.Interval = 1;
            // 
            // progressBarMap
            // 
            this.progressBarMap.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(128)))));
            this.progressBarMap.ForeColor = System.Drawing.Color.Aquamarine;
            this.progressBarMap.Location = new System.Drawing.Point(12, 87);
            this.progressBarMap.Name = "progressBarMap";
            this.progressBarMap.Size = new System.Drawing.Size(458, 18);
            this.progressBarMap.TabIndex = 14;
            this.progressBarMap.Value = 10;
            // 
            // labelCurrentSpecies
            // 
            this.labelCurrentSpecies.AutoSize = true;
            this.labelCurrentSpecies.Location = new System.Drawing.Point(12, 71);
            this.labelCurrentSpecies.Name = "labelCurrentSpecies";
            this.labelCurrentSpecies.Size = new System.Drawing.Size(143, 13);
            this.labelCurrentSpecies.TabIndex = 15;
            this.labelCurrentSpecies.Text = "Current species downloading";
            // 
            // timerDownloadStatus
            // 
            this.timerDownloadStatus.Tick += new System.EventHandler(this.timerDownloadStatus_Tick);
            // 
            // FormGBIFDownloadTaxoInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(478, 159);
            this.ControlBox = false;
            this.Controls.Add(this.labelCurrentSpecies);
            this.Controls.Add(this.progressBarMap);
            this.Controls.Add(this.pictureBoxLoading);
            this.Controls.Add(this.btCancel2);
            this.Controls.Add(this.progressBarMain);
            this.Controls.Add(this.labelStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormGBIFDownloadTaxoInfo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Downloading taxonomic information from GBIF";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoading)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.ProgressBar progressBarMain;
        private System.Windows.Forms.Button btCancel2;
        private System.Windows.Forms.PictureBox pictureBoxLoading;
        private System.Windows.Forms.Timer TimerEspera;
        /// <summary>
        /// The per-name progress bar, driven by the status timer and reset by each lookup.
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBarMap;
        private System.Windows.Forms.Label labelCurrentSpecies;
        /// <summary>
        /// Stopped when the run finishes or is cancelled; its tick moves progressBarMap forward.
        /// </summary>
        private System.Windows.Forms.Timer timerDownloadStatus;
        #endregion
    }
}
