using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using TorleNo;
using Xunit;

namespace Tests.Siblings
{
    // The sibling programs are looked for beside Application.ExecutablePath. Under `dotnet test` that is the test host's
    // folder, not the test output where the build puts the stand-ins (stubs/Siblings): the class places them there for
    // its run and removes what it placed.
    public class SiblingsTests : IDisposable
    {
        readonly List<string> placed = new List<string>();

        public SiblingsTests()
        {
            string built = Path.GetDirectoryName(new Uri(typeof(SiblingsTests).Assembly.CodeBase).LocalPath);
            string lookedIn = Path.GetDirectoryName(Application.ExecutablePath);
            foreach (string name in new[] { "MRIMapProcessor.exe", "MREnvLayer3DViewer.exe" })
            {
                string target = Path.Combine(lookedIn, name);
                if (File.Exists(target)) continue;
                File.Copy(Path.Combine(built, name), target);
                placed.Add(target);
            }
        }

        public void Dispose()
        {
            foreach (string f in placed) File.Delete(f);
        }

        // T64: the per-species processor gets the args file; the stand-in leaves it untouched, so the caller reads its exit code
        [Fact]
        public void ExternalProcessingEndsAsNotDone()
        {
            MapProcessingArgs args = new MapProcessingArgs { MapsDatabase = "maps.db", mapProperties = new MapProperties(), SpeciesID = 42, RecheckSamples = true };
            RunProcessing run = new RunProcessing();
            run.StartExternProcessing(args, true);

            Process p = run.GetExternMapProcessing();
            string file = p.StartInfo.Arguments.Trim('"');
            MapProcessingArgs handed = (MapProcessingArgs)Utils.FileUnSerializeObject(file);
            Assert.Equal(42, handed.SpeciesID);
            Assert.Equal(FormWindowState.Minimized, handed.WindowState);

            MapProcessingResults results;
            Assert.True(run.ExternMapProcessingEnded(60000, out results));
            Assert.Equal(MapProcessingResults.ExitCodes.NotDone, results.ResultCode);
            Assert.Equal("Unexpected error", results.ResultMessage);   // what the caller says for any code but MapEmpty/MapProcessed
            Assert.False(File.Exists(file));   // the args file is removed once the results are read
        }

        // the 3D viewer gets "-KS <data file> <name>" with the name's quotes and trailing slashes dropped
        [Fact]
        public void KernelViewerGetsTheDataFileAndName()
        {
            Process p = Utils.RunMREnvKenel3DViewer(null, "Kernel \"A\"/", new byte[] { 1, 2, 3 });
            Assert.NotNull(p);
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);

            string[] parts = p.StartInfo.Arguments.Split('"');
            Assert.Equal("-KS ", parts[0]);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(parts[1]));
            Assert.Equal("Kernel A", parts[3]);
            File.Delete(parts[1]);
        }
    }
}
