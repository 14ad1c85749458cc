using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib;
using TorleNo;
using Xunit;

namespace Tests.Jobs.Auditt1
{
    /// <summary>
    /// Jobs T24 and T25 of jobs/torleno.md, opened under Xvfb from their static entry points.
    /// </summary>
    public class Auditt1DialogsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "auditt1_dlg_" + Guid.NewGuid().ToString("N"));
        private Exception idleError;

        public Auditt1DialogsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch { }
            if (idleError != null) throw new Exception("step on the open window failed", idleError);
        }

        /// <summary>Runs action on the first idle moment after a visible window of type T that matches opens.</summary>
        private void WhenShown<T>(Action<T> action, Func<T, bool> match = null) where T : Form
        {
            EventHandler handler = null;
            handler = (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(op => op.Visible && (match == null || match(op)));
                if (f == null) return;
                Application.Idle -= handler;
                try { action(f); }
                catch (Exception ex) { idleError = ex; f.Close(); }
            };
            Application.Idle += handler;
        }

        // T24
        [Fact]
        public void InputBox_ReturnsTheTypedText()
        {
            WhenShown<Form>(f =>
            {
                f.Controls.OfType<TextBox>().Single().Text = "Lynx pardinus";
                f.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }, f => f.Text == "Species name");
            string value = "old";
            Assert.Equal(DialogResult.OK, FormInputpruebas.InputBox("Species name", "Name:", ref value));
            Assert.Equal("Lynx pardinus", value);
        }

        // T25: the Prefilter passed in comes back checked (gaps 6.8)
        [Fact]
        public void SelectTaxonomyList_PrefilterFamilyIsCheckedAndGivesItsSpecies()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            ModestRDB db = ModestRDB.CreateModestRDB(mp.TaxoDBFile);
            using (System.Data.SQLite.SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                new System.Data.SQLite.SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) VALUES " +
                    "(1, 'Lynx pardinus', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia'), " +
                    "(2, 'Felis silvestris', 12, 'Felis', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia'), " +
                    "(3, 'Ursus arctos', 13, 'Ursus', 22, 'Ursidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
            }
            var prefilter = new FormListadoEspeciesMultiselect.ListSelectionResult();
            prefilter.HigherSelectedNodes = new List<Taxonomia> { new Taxonomia { ClaseID = 40, OrdenID = 30, FamiliaID = 20 } };
            prefilter.SelectedSpecies = new HashSet<long> { 1, 2 };

            WhenShown<FormListadoEspeciesMultiselect>(f => ((Button)f.Controls.Find("buttonOK", true).Single()).PerformClick());
            var result = FormListadoEspeciesMultiselect.SelectTaxonomyListFromDB(null, mp, ArbolModestRMapsDB.ShowTreeMode.ShowAll, prefilter);

            Assert.NotSame(prefilter, result);
            Assert.Equal(new long[] { 1, 2 }, result.SelectedSpecies.OrderBy(x => x).ToArray());
        }
    }
}
