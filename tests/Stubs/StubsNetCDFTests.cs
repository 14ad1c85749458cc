/*
 * Builds small netCDF files from CDL text with ncgen and checks what netCDFFile reads from them:
 * coordinate labels, dimensions, raster variables, data values and geographic bounds. Each
 * instance works in its own temporary folder, which the constructor creates and Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ModestRLib.netCDF;
using Xunit;

namespace Tests.Stubs
{
    /// <summary>netCDFFile over the Microsoft.Research.Science.Data replacement (Debian's libnetcdf); the
    /// files are made by the test with ncgen (netcdf-bin).</summary>
    public class StubsNetCDFTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "stubsnc" + Guid.NewGuid().ToString("N"));

        public StubsNetCDFTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        private string MakeNc(string cdl)
        {
            string cdlFile = Path.Combine(dir, "t.cdl"), nc = Path.Combine(dir, "t.nc");
            File.WriteAllText(cdlFile, cdl);
            // A nonzero ncgen exit fails the test here, before netCDFFile opens a missing or
            // partial file.
            var p = Process.Start(new ProcessStartInfo("ncgen", "-o \"" + nc + "\" \"" + cdlFile + "\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return nc;
        }

        /// <summary>
        /// sst holds 2 x 2 x 3 = 12 values in time, lat, lon order, and the last one equals the
        /// declared _FillValue.
        /// </summary>
        private const string Cdl = @"netcdf t {
dimensions:
  time = 2 ;
  lat = 2 ;
  lon = 3 ;
variables:
  double time(time) ;
  float lat(lat) ;
  float lon(lon) ;
  float sst(time, lat, lon) ;
    sst:_FillValue = -999.f ;
data:
  time = 0, 1 ;
  lat = 40.5, 41.5 ;
  lon = -3.5, -2.5, -1.5 ;
  sst = 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, -999 ;
}";

        [Fact]
        public void OpensFileListsDimensionsVariablesAndBoundsFromCoordinates()
        {
            var f = new netCDFFile(MakeNc(Cdl));
            Assert.Equal("lat", f.CurrentLatitudeLabel);
            Assert.Equal("lon", f.CurrentLongitudeLabel);
            Assert.Equal(new[] { "time" }, f.AllDimensionList().Keys.ToArray());
            Assert.Equal(2, f.AllDimensionList()["time"]);
            Assert.Equal(new[] { "sst" }, f.RasterVariablesNameList().ToArray());
            var data = f.Dataset.Variables["sst"].GetData();
            Assert.Equal(3, data.Rank);
            // Index (0,1,2) is time 0, lat 1, lon 2, which is flat position 0*6 + 1*3 + 2 = 5,
            // whose value is 6.
            Assert.Equal(6f, data.GetValue(0, 1, 2));
            // coordinates are cell centres (1 degree apart): the bounds are the outer cell edges
            var b = netCDFFile.GetGeoBounds(f.Dataset);
            // The longitude centres -3.5 and -1.5, each widened by half a degree, give -4 and -1;
            // the latitude centres 40.5 and 41.5 give 40 and 42.
            Assert.Equal(-4, b.Left, 6);
            Assert.Equal(-1, b.Right, 6);
            Assert.Equal(40, b.Down, 6);
            Assert.Equal(42, b.Up, 6);
        }

        [Fact]
        public void BoundsComeFromGlobalAttributesWhenPresent()
        {
            // The attributes are inserted before the data section, and their bounds differ from
            // the ones derived from coordinates, so a pass shows the attributes are preferred.
            var f = new netCDFFile(MakeNc(Cdl.Replace("data:", "  :geospatial_lon_min = -10. ;\n  :geospatial_lon_max = 10. ;\n  :geospatial_lat_min = 30. ;\n  :geospatial_lat_max = 50. ;\ndata:")));
            var b = netCDFFile.GetGeoBounds(f.Dataset);
            Assert.Equal(-10, b.Left, 6);
            Assert.Equal(10, b.Right, 6);
            Assert.Equal(30, b.Down, 6);
            Assert.Equal(50, b.Up, 6);
        }
    }
}
