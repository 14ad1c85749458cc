/*
 * Drives the network clients against a local HTTP server started on a free loopback port. These
 * cover taxonomy checks, occurrence search, barcode-of-life records, reverse geocoding, LSID
 * resolution and the update check. The constructor points every client's static base URL at the
 * server and creates a temp folder, and Dispose stops the server and deletes that folder. Because
 * the URLs are static, each new test instance overwrites them before use. Failure-path tests stop
 * the server before calling, and tests that open dialogs use WaitFor to pump this thread's message
 * loop while they find and close them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using LocalServices;
using ModestRLib;
using ModestRLib.BOLDModestR;
using ModestRLib.Comunes_y_Otros;
using ModestRLib.GBIFModestR;
using TorleNo;
using Xunit;

namespace Tests.Network
{
    /// <summary>
    /// The network jobs of part 001 against the local replacement server (stubs/LocalServices), started on a
    /// free port of 127.0.0.1 with every base-URL setting pointing at it; the "stopped" tests stop it first.
    /// </summary>
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// Started in the constructor; its URL properties give each client's base address.
        /// </summary>
        private readonly LocalServicesServer server;
        private readonly string dir;

        public NetworkTests()
        {
            // FreePort supplies an unused port, so test runs do not clash over a fixed one.
            server = new LocalServicesServer(LocalServicesServer.FreePort());
            server.Start();
            // The base URLs are static, so these settings redirect every later call in the
            // process, including calls made from inside forms.
            GBIFv1TaxonomyDownloader2.GBIFAPIBaseURL = server.GBIFBaseURL;
            BOLDV1ServiceParser.BOLDBaseURL = server.BOLDBaseURL;
            GoogleGeoCoding.BaseURL = server.GeocodingBaseURL;
            // Both LSID authority settings take the same format, so either lookup path reaches the
            // local server.
            LSIDStruct.LSIDAuthorityServer1 = server.LSIDAuthorityServerFormat;
            LSIDStruct.LSIDAuthorityServer2 = server.LSIDAuthorityServerFormat;
            VersionCheck.UpdateCheckURL = server.UpdateCheckURL;
            dir = Path.Combine(Path.GetTempPath(), "networktests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            server.Stop();
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>Pumps the UI thread until cond holds or the time is up.</summary>
        private static bool WaitFor(Func<bool> cond, int ms = 20000)
        {
            // The deadline is wall-clock time, checked once per polling round.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.Now > end) return false;
                // DoEvents handles pending window messages so forms and WinForms timers on this
                // thread keep running while the test waits.
                Application.DoEvents();
                // The short sleep between polls avoids spinning a core at full speed.
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>A form opened by the code on any thread (e.g. a message box raised by a completion handler).</summary>
        private static Form WaitForOpenForm(Func<Form, bool> match, int ms = 20000)
        {
            Form found = null;
            // OpenForms is copied with ToList before searching, since forms can open or close
            // meanwhile, and only visible forms match. The assignment inside the lambda keeps the
            // match; found stays null if none appears in time.
            WaitFor(() => (found = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Visible && match(f))) != null, ms);
            return found;
        }

        private static void CloseForm(Form f)
        {
            // A form must be closed on the thread that owns it, so Close is marshalled through
            // Invoke when called from elsewhere.
            if (f.InvokeRequired) f.Invoke((MethodInvoker)f.Close);
            else f.Close();
        }

        private static string[] Fields(string csvLine)
        {
            // Splits one report line on ';' and strips the surrounding quotes from each field.
            return csvLine.Split(';').Select(op => op.Trim('"')).ToArray();
        }

        /// <summary>
        /// Runs the taxonomy dialog in batch mode over the names, with the synonym check on. It
        /// then exports the report with the given separators, writes it to a file and reads the
        /// lines back.
        /// </summary>
        private List<string> RunGBIFTaxonomy(params string[] names)
        {
            FormGBIFDownloadTaxoInfo form = new FormGBIFDownloadTaxoInfo();
            FormGBIFDownloadTaxoInfo.DownloadOptions options = new FormGBIFDownloadTaxoInfo.DownloadOptions(names.ToList());
            options.BatchMode = true;
            options.CheckIsSynonym = true;
            // safety net: the chain closes the dialog itself when the list is done
            System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 60000 };
            watchdog.Tick += (s, e) => { watchdog.Stop(); form.Close(); };
            watchdog.Start();
            form.RunDownload(null, options);
            // Stopped once RunDownload returns, so the timer cannot close anything afterwards.
            watchdog.Stop();
            string csv = Path.Combine(dir, "taxonomy.csv");
            File.WriteAllLines(csv, form.ExportReportToCSV(";", ","));
            return File.ReadAllLines(csv).ToList();
        }

        [Fact]
        public void GBIFTaxonomy_ListWithMisspeltAndSynonym_WritesTheCSVReport()
        {
            List<string> lines = RunGBIFTaxonomy("Parus major", "Salmo truta", "Parus caeruleus");

            // A header plus one row per name: 4 lines for 3 names.
            Assert.Equal(4, lines.Count);
            Assert.Equal(new[] { "Class", "Order", "Family", "Genus", "Species", "Accepted", "OriginalName", "Corrected", "Confidence", "IsSynonym", "Observations" }, Fields(lines[0]));
            // Rows are keyed by OriginalName, field 6, the name as submitted.
            Dictionary<string, string[]> rows = lines.Skip(1).Select(Fields).ToDictionary(f => f[6]);
            // An exact match: accepted, Corrected 0, confidence 100, not a synonym, no observation
            // text.
            Assert.Equal(new[] { "Aves", "Passeriformes", "Paridae", "Parus", "Parus major", "1", "Parus major", "0", "100", "0", "" }, rows["Parus major"]);
            // misspelt: corrected to the fuzzy match, with its confidence (100 - 8 per edit, one edit)
            Assert.Equal(new[] { "Actinopterygii", "Salmoniformes", "Salmonidae", "Salmo", "Salmo trutta", "1", "Salmo truta", "1", "92", "0", "" }, rows["Salmo truta"]);
            // synonym: the accepted name's classification, flagged as synonym
            Assert.Equal(new[] { "Aves", "Passeriformes", "Paridae", "Cyanistes", "Cyanistes caeruleus", "1", "Parus caeruleus", "0", "100", "1", "" }, rows["Parus caeruleus"]);
        }

        [Fact]
        public void GBIFTaxonomy_UnknownNameAndGenusOnly_GoToTheErrorRows()
        {
            List<string> lines = RunGBIFTaxonomy("Foo barbarus", "Parus");

            // A header plus one row for each refused name.
            Assert.Equal(3, lines.Count);
            string[] unknown = Fields(lines.Single(l => l.Contains("Foo barbarus")));
            // The unknown name is not accepted (field 5 is 0), and the reason is in Observations.
            Assert.Equal("0", unknown[5]);
            Assert.Contains("Please check species spelling", unknown[10]);
            // Matching the quoted field "Parus" finds the row for the bare genus and not a row
            // whose name only contains Parus.
            string[] genus = Fields(lines.Single(l => l.Contains("\"Parus\"")));
            Assert.Contains("only species/subspecies names", genus[10]);
            // a list holding only the refused name ends at once with its row
            Assert.Equal(2, RunGBIFTaxonomy("Parus").Count);
        }

        [Fact]
        public void GBIFTaxonomy_ServerStopped_ReportsNetErrorForEachName()
        {
            // With the server stopped every request fails, yet each name still gets its own row.
            server.Stop();
            List<string> lines = RunGBIFTaxonomy("Parus major", "Salmo trutta");

            // A header plus the two names.
            Assert.Equal(3, lines.Count);
            foreach (string l in lines.Skip(1))
                Assert.Contains("service is temporarily unavailable", Fields(l)[10]);
        }

        [Fact]
        public void GBIFOccurrenceSearch_KeysAboveIntAndFiltersFromTheOptions()
        {
            ImportFromCSVGBIFHelper.GBIFv1DownloadOptions options = new ImportFromCSVGBIFHelper.GBIFv1DownloadOptions();
            options.StartDate = new DateTime(2015, 1, 1);
            // The filters cover lon -10..4 and lat 36..44, written as left, right, top, bottom.
            // Both the date and the area filters become query strings appended to the search URL.
            options.SearchAreas = new CoordsRectangle(-10, 4, 44, 36);
            string url = GBIFv1TaxonomyDownloader2.GBIFAPIBaseURL + "occurrence/search?scientificName=Parus+major" + options.StartEndDate + options.SearchAreaParam;
            // A plain GET against the local server; the result is the raw JSON text.
            string json = new WebClient().DownloadString(url);

            List<GBIFOccurrenceSearchResultItemResponse> records = GBIFV1OccurrenceServiceParser.GetOccurrenceData(json);

            // Madrid 2019 and Valencia 2021; the Lisbon record of 2012 is before the start date
            Assert.Equal(new[] { 4011676543L, 4011676544L }, records.Select(op => op.key).OrderBy(k => k).ToArray());
            // Keys above int.MaxValue (2147483647) must be read as long, and ocurrenceID keeps the
            // same digits as text.
            GBIFOccurrenceSearchResultItemResponse madrid = records.Single(op => op.key == 4011676543L);
            Assert.Equal("4011676543", madrid.ocurrenceID);
            Assert.Equal("HUMAN_OBSERVATION", madrid.basisOfRecord);
            Assert.Equal("WGS84", madrid.geodeticDatum);
            Assert.Equal(-3.7038, madrid.Point.x, 6);
            Assert.Equal(40.4168, madrid.Point.y, 6);
            // A missing depth becomes NaN while the elevation is read as 657.
            Assert.True(double.IsNaN(madrid.depth));
            Assert.Equal(657, madrid.elevation);
        }

        [Fact]
        public void GBIFOccurrences_ImportedIntoAMap_SkipTheRepeatedPoint()
        {
            // family Paridae (5 records) and genus Salmo (2); one trout and one tit share the Santiago coordinates
            string url = GBIFv1TaxonomyDownloader2.GBIFAPIBaseURL + "occurrence/search?taxonKey=9327&taxonKey=2350936&limit=300";
            // Two taxonKey parameters ask for both taxa in one query; limit 300 is enough for all
            // 7 records.
            List<GBIFOccurrenceSearchResultItemResponse> records = GBIFV1OccurrenceServiceParser.GetOccurrenceData(new WebClient().DownloadString(url));
            MapMacroOperationList ops = new MapMacroOperationList();
            ImportFromCSVGBIFHelper.ImportPointsResult result = null;

            // The result starts as null and comes back filled through ref; the returned list holds
            // only the records that were added as samples.
            List<GBIFOccurrenceSearchResultItemResponse> imported = ImportFromCSVGBIFHelper.AddSamplesToOperationList(ops, records,
                new HashSet<PolygonType> { PolygonType.Land }, true, 3, false, true, true, 1, ref result);

            Assert.Equal(7, records.Count);
            // Of 7 records, 6 are imported, and the one whose coordinates repeat an earlier
            // record's is counted as a duplicate.
            Assert.Equal(6, result.Importados);
            Assert.Equal(1, result.Duplicados);
            Assert.Equal(6, imported.Count);
            Assert.Equal(6, ops.GetAllSamples(false).Count);
            // The shared point is kept once; floats are compared with a 1e-4 tolerance.
            Assert.Contains(ops.GetAllSamples(false), p => Math.Abs(p.X - (-5.8443f)) < 1e-4 && Math.Abs(p.Y - 43.3614f) < 1e-4);
        }

        [Fact]
        public void GBIFDownloadOptions_ModifiedSinceDoesNotAddAnEventDateFilter()
        {
            ImportFromCSVGBIFHelper.GBIFv1DownloadOptions options = new ImportFromCSVGBIFHelper.GBIFv1DownloadOptions();
            options.ModifiedSince = new DateTime(2022, 1, 1);

            // ModifiedSince only produces a lastInterpreted range with a fixed far upper end, so
            // StartEndDate stays empty.
            Assert.Equal("&lastInterpreted=2022-01-01,3000-01-01", options.ModifiedSinceDate);
            Assert.Equal("", options.StartEndDate);
        }

        [Fact]
        public void BOLD_TaxonIdThenTaxonDataAndSpecimens()
        {
            BOLDv1TaxonomyDownloader d = new BOLDv1TaxonomyDownloader(null);
            BOLDv1TaxonomyDownloader.BOLDCheckNameResult check = null;
            BOLDv1TaxonomyDownloader.BOLDTaxonomyDataResult data = null;
            // One AutoResetEvent serves every call: each completion handler stores its result and
            // sets the event, and each WaitOne consumes one signal. The calls therefore have to be
            // awaited one at a time.
            AutoResetEvent done = new AutoResetEvent(false);
            d.CheckNameAsyncCompleted += (s, r) => { check = r; done.Set(); };
            d.DownloadTaxonomyDataAsyncCompleted += (s, r) => { data = r; done.Set(); };

            // Given in lower case; the matched taxon comes back capitalised, with its parent name
            // and specimen count.
            d.StartCheckNameAsync("cyanistes caeruleus");
            Assert.True(done.WaitOne(20000));
            Assert.False(check.NetConnectionError);
            Assert.False(check.NotFound);
            Assert.Equal("Cyanistes caeruleus", check.MatchedName.taxon);
            Assert.Equal("Cyanistes", check.MatchedName.parentname);
            Assert.Equal(2, check.MatchedName.specimenrecords);

            // Uses the taxid found by the name check, so it can only run after that call has
            // completed.
            d.StartFindTaxonomyDataAsync(check.MatchedName.taxid);
            Assert.True(done.WaitOne(20000));
            Assert.False(data.NetConnectionError);
            Assert.Equal(check.MatchedName.taxid, data.SpeciesTaxonomyInfo.taxid);
            Assert.Equal("species", data.SpeciesTaxonomyInfo.tax_rank);
            Assert.Equal(new[] { "BIBS/CYACA007.jpg", "BIBS/CYACA011.jpg" }, data.SpeciesTaxonomyInfo.images.Select(op => op.image).ToArray());
            // The image URL joins the base URL, "pics/" and the image path, with the double slash
            // kept exactly as built.
            Assert.Equal(server.BOLDBaseURL + "pics//BIBS/CYACA007.jpg", data.SpeciesTaxonomyInfo.images[0].ImageURL);

            BOLDv1SpeciesDataDownloader sd = new BOLDv1SpeciesDataDownloader(null);
            BOLDv1SpeciesDataDownloader.BOLDSpeciesDataResult specimens = null;
            sd.DownloadSpeciesDataAsyncCompleted += (s, r) => { specimens = r; done.Set(); };
            sd.StartSpeciesDownloadAsync("Salmo trutta");
            Assert.True(done.WaitOne(20000));
            Assert.False(specimens.NetConnectionError);
            Assert.NotNull(specimens.SpeciesData);
            // Specimen records are keyed by their record id; the collection longitude must match
            // to 4 decimals.
            Assert.Equal(-8.5448, specimens.SpeciesData.bold_records.records["USC01122"].collection_event.coordinates.lon, 4);
        }

        [Fact]
        public void BOLD_UnknownNameIsNotFound_StoppedServerIsANetError()
        {
            BOLDv1TaxonomyDownloader d = new BOLDv1TaxonomyDownloader(null);
            BOLDv1TaxonomyDownloader.BOLDCheckNameResult check = null;
            AutoResetEvent done = new AutoResetEvent(false);
            d.CheckNameAsyncCompleted += (s, r) => { check = r; done.Set(); };

            d.StartCheckNameAsync("Foo barbarus");
            Assert.True(done.WaitOne(20000));
            // An unknown name comes back as NotFound, not as a network error.
            Assert.True(check.NotFound);
            Assert.False(check.NetConnectionError);

            // The same downloader and event are reused; the new completion overwrites check.
            server.Stop();
            d.StartCheckNameAsync("Parus major");
            Assert.True(done.WaitOne(20000));
            Assert.True(check.NetConnectionError);
        }

        [Fact]
        public void BOLD_TaxonDataAfterACancel_StillRaisesTheCompletion()
        {
            BOLDv1TaxonomyDownloader d = new BOLDv1TaxonomyDownloader(null);
            BOLDv1TaxonomyDownloader.BOLDTaxonomyDataResult data = null;
            AutoResetEvent done = new AutoResetEvent(false);
            d.DownloadTaxonomyDataAsyncCompleted += (s, r) => { data = r; done.Set(); };
            // Marking the status as cancelled before starting must neither suppress the completion
            // event nor drop the data.
            d.CurrentStatus.Canceled = true;

            d.StartFindTaxonomyDataAsync(1224);
            Assert.True(done.WaitOne(20000));
            Assert.Equal("Salmo trutta", data.SpeciesTaxonomyInfo.taxon);
        }

        [Fact]
        public void GeoCoding_CoordsGiveTheNearestPlace()
        {
            // X = longitude, Y = latitude; a point ~2 km from the centre of Madrid
            string address = new GoogleGeoCoding().GetAddressFromCoords(new PointF(-3.69f, 40.43f));
            // The nearest place in reach is returned as "city, country".
            Assert.Equal("Madrid, Spain", address);
            // open sea: no place within reach
            Assert.Equal("", new GoogleGeoCoding().GetAddressFromCoords(new PointF(-30f, 30f)));
        }

        [Fact]
        public void GeoCoding_ServerStopped_Throws()
        {
            server.Stop();
            // With no server the WebException reaches the caller instead of being turned into an
            // empty answer.
            Assert.Throws<WebException>(() => new GoogleGeoCoding().GetAddressFromCoords(new PointF(-3.69f, 40.43f)));
        }

        [Fact]
        public void LSIDResolveForm_ResolvesANameLSID()
        {
            LSIDResolveForm form = new LSIDResolveForm();
            // Run returns whether the LSID resolved; on failure ErrorMessage is filled and is used
            // as the assertion message.
            bool ok = form.Run("urn:lsid:ipni.org:names:295763-1", false, null);

            Assert.True(ok, form.ErrorMessage);
            Assert.Equal("Quercus robur", form.Result.NameComplete);
            Assert.Equal(TaxonomyLevel.Species, form.Result.TaxonomicLevel);
        }

        [Fact]
        public void LSIDResolveForm_ServerStopped_ReportsTheError()
        {
            server.Stop();
            LSIDResolveForm form = new LSIDResolveForm();
            bool ok = form.Run("urn:lsid:ipni.org:names:295763-1", false, null);

            Assert.False(ok);
            // A failed network call is reported as an error, not as a cancel.
            Assert.False(form.Cancelled);
            Assert.False(string.IsNullOrEmpty(form.ErrorMessage));
        }

        /// <summary>
        /// Each row gives an LSID, the full name and the rank string as that source writes it
        /// ("spec." for one, "species" for the others). The mixed-case "Names" segment must still
        /// resolve.
        /// </summary>
        [Theory]
        [InlineData("urn:lsid:catalogueoflife.org:taxon:ed2f3a6c-29c1-102b-9a4a-00304854f820", "Salmo trutta", "species")]
        [InlineData("urn:lsid:itis.gov:itis_tsn:178926", "Parus major", "species")]
        [InlineData("urn:lsid:ipni.org:Names:295763-1", "Quercus robur", "spec.")]
        public void LSIDStruct_ResolvesEachNamespace(string lsid, string name, string rank)
        {
            LSIDStruct s = new LSIDStruct(lsid);
            LSIDResolveCompletedEventArgs args = null;
            // A ManualResetEvent stays set once the single completion arrives.
            ManualResetEvent done = new ManualResetEvent(false);
            s.LSIDResolveCompleted += (o, e) => { args = e; done.Set(); };
            // Resolution runs asynchronously; the test blocks on the event for up to 20 s.
            s.ResolveLSIDAsync();

            Assert.True(done.WaitOne(20000));
            Assert.True(args.Resolved, args.ErrorMsg);
            Assert.Equal(name, args.LSIDAnswer.NameComplete);
            Assert.Equal(rank, args.LSIDAnswer.RankString);
        }

        [Fact]
        public void LSIDStruct_UnknownLSID_IsAnError()
        {
            LSIDStruct s = new LSIDStruct("urn:lsid:ipni.org:names:999-9");
            LSIDResolveCompletedEventArgs args = null;
            ManualResetEvent done = new ManualResetEvent(false);
            s.LSIDResolveCompleted += (o, e) => { args = e; done.Set(); };
            s.ResolveLSIDAsync();

            Assert.True(done.WaitOne(20000));
            // An unknown id sets Error, and the message begins with the server-error text.
            Assert.True(args.Error);
            Assert.StartsWith("An error has been returned from server. The LSID is probably incorrect.", args.ErrorMsg);
        }

        /// <summary>
        /// Creates the version-check subfolder of the test folder with one empty file per tag name;
        /// the version check tells what is installed from these files.
        /// </summary>
        private MapProperties VersionFolder(params string[] tags)
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            Directory.CreateDirectory(mp.DataFolderVersionCheck);
            foreach (string t in tags)
                File.WriteAllText(Path.Combine(mp.DataFolderVersionCheck, t), "");
            return mp;
        }

        [Fact]
        public void UpdateCheck_ListsTheMissingItems()
        {
            // ModestR 5 installed (tag file), its update 5.1 missing; fresh-water data not installed, so the
            // fresh-water item is skipped; the x86-only item is skipped by a 64-bit process
            MapProperties mp = VersionFolder("ModestR5.tag");
            // The outcome is shown in a form opened by the code, which the test then finds and
            // reads.
            VersionCheck.CheckVersions(mp, true);

            Form vc = WaitForOpenForm(f => f is VersionCheck);
            Assert.NotNull(vc);
            string text = null;
            // The text box belongs to the form's thread, so its text is read through Invoke.
            vc.Invoke((MethodInvoker)(() => text = vc.Controls.Find("textBox1", true).Single().Text));
            CloseForm(vc);
            // A 32-bit process also lists the 32-bit build item; a 64-bit process skips it.
            Assert.Equal(Environment.Is64BitProcess ? "ModestR 5.1 update" : "ModestR 5.1 update" + Environment.NewLine + "MRGrapher 32-bit build", text);
        }

        [Fact]
        public void UpdateCheck_UpToDate_ConfirmsIt()
        {
            // With every item present, the check opens an "Information" box instead of the list.
            MapProperties mp = VersionFolder("ModestR5", "ModestR5_1.txt", "MRGrapher1.tag");
            VersionCheck.CheckVersions(mp, true);

            Form box = WaitForOpenForm(f => f.Text == "Information");
            Assert.NotNull(box);
            CloseForm(box);
        }

        [Fact]
        public void UpdateCheck_ServerStopped_ShowsTheNetError()
        {
            server.Stop();
            // With no server the check ends in an "Error" box, found by its title.
            VersionCheck.CheckVersions(VersionFolder(), true);

            Form box = WaitForOpenForm(f => f.Text == "Error");
            Assert.NotNull(box);
            CloseForm(box);
        }
    }
}
