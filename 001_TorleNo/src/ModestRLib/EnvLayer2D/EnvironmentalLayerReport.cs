/*
 * Wraps one 2D polar environmental layer in a regions report that holds only that layer,
 * registered under the layer's name, and forwards CSV export calls to that report.
 */
using TorleNo;
using ModestRLib.EnvLayers;

namespace ModestRLib.EnvLayer2D {
    public class EnvironmentalLayerReport {
        EnvironmentalLayerRegionsReport internalReport;
        EnvironmentalPolarMatrix2D capaAmbiental;
        public EnvironmentalLayerReport(EnvironmentalPolarMatrix2D capaAmbiental) {
            this.capaAmbiental = capaAmbiental;                        
            this.internalReport = new EnvironmentalLayerRegionsReport(capaAmbiental, 0.0, 0);
            // The layer's name is the key that SaveLayerXYData looks up later, so this
            // registration in the constructor is what lets that export find the data.
            internalReport.AddRegionDataMatrix(capaAmbiental.Name, capaAmbiental.GetVectorMatrix(), 0.0);
        }

        

        /// <summary>
        /// Semicolon field delimiter and comma decimal separator are the defaults.
        /// </summary>
        public void SaveSummary(string file, string CSVFieldDelim = ";", string DecimalSeparator = ",") {
            internalReport.SaveSummary(file, CSVFieldDelim, DecimalSeparator);
        }

        public void SaveLayerXYData(string filename, string CSVFieldDelim = ";", string DecimalSeparator = ",") {
            internalReport.SaveRegionXYData(this.capaAmbiental.Name, filename, CSVFieldDelim, DecimalSeparator);
        }
    }
}
