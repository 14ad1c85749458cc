namespace ModestRLib.EnvLayers
{
    /// <summary>
    /// Class for defining the report options for an <c>EnvLayer.</c> <br></br>
    /// Best way to do this is through its UI <c>ControlEnvLayerReportOptions,</c>
    /// but a lot of defaults are defined here.<br></br><br></br>
    /// 
    /// Initial values, automatic defaults :<br></br>
    /// XYRasters = true, // Generate the tables with the .ASC rasters for the envlayer (XYZ values, X and Y coordinates and values, and Z values) <br></br>
    /// XYValuesAndSummary = true, // Generate the tables with the .CSV Summaries and PoViKsMapper files for the envlayer: x,y coords and values, median, vertical and horizontal spread<br></br>
    /// ColorMap = true, // Draw a color mapped chart (TIF) with the colormapped range of the envlayer (overall) and its corresponding colorscale<br></br>
    /// DensityASC = true, // Generate the ASC rasters tables with CSD (number of points in each Class, number of points in each sector)<br></br>
    /// PolarAxes = false, // Draw a chart with the polar axes of the envlayer (overall) <br></br>
    /// DataScale = true, // Draw continuous scales of data (linear or log), one for each sector, y for the overall chart<br></br>
    /// DensityScale = true, // Draw continuous scales of densities (points by class) , one for each sector, y for the overall chart<br></br>
    /// ColorScale = true, // Draw continuous colorscales ,one for each sector, y for the overall chart<br></br>
    /// MapWithRaster = false, //Draw a points in X Y chart with colormapped background<br></br>
    /// DecimalSeparator = ",", (Comma, actually) //<br></br>
    /// FieldDelimiter = ";", //(semicolon) in CSVs values reports (Values and Summary) //<br></br>
    /// PolarLabelsFontSize = 10 //Font size for the polar axes and labels in the charts<br></br>
    /// </summary>
    public class EnvLayerReportOptions
    {
        /// <summary>
        /// Generate the tables (ASCII, .asc extension ) with the XYZ rasters for the <c>EnvLayer.Data</c> (X and Y coordinates in the first two columns + Z value in the third) <br></br><br></br>
        /// Default, automatic, initial, is true
        /// </summary>
        public bool XYRasters = true;

        /// <summary>
        /// Generate the tables (CSV, .csv extension ) with the X and Y coordinates and their values, and with their Summaries (median, horizontal and vertical spreads, etc. )  <br></br><br></br>
        /// Default, automatic, initial, is true
        /// </summary>

        public bool XYValuesAndSummary = true; // Generate the tables with the X and Y coordinates,values, medians, etc..

        /// <summary>
        /// Generate .ASC rasters (tables like the ones in the XYRasters )  with the densities (number of points in each class. number of points in each sector) <br></br>
        /// For the whole <c>EnvLayer</c> and for each of its Sectors. Each sectors generates a different raster file.  <br></br><br></br>
        /// Default, automatic, initial, is true
        /// </summary>
        public bool DensityASC = true;


        public bool ColorMap = true; // Draw a color-mapped chart (and a colorscale) for the envlayer

        public bool PolarAxes = false; // Draw the polar axes upon which the colormaps is drawn
        public bool DataScale = true; // Draw continuous scales of data (linear or log, as raw or normalized data) 
        public bool DensityScale = true; // Draw continuous scales of densities (points by class) 
        public bool ColorScale = true; // Draw continuous colorscales
        public bool MapWithRaster = false;// Draw a counts-per-quadrant raster map for the envlayer (filled circles, lines, circles, etc.)  with a colormapped background
        public string DecimalSeparator = ",";
        public string FieldDelimiter = ";";
        public int PolarLabelsFontSize = 10;
        public EnvLayerReportOptions() { }

        public void SetAllTo(bool value)
        {
            this.XYRasters = value;
            this.ColorMap = value;
            this.DensityASC = value;
            this.PolarAxes = value;
            this.DataScale = value;
            this.DensityScale = value;
            this.ColorScale = value;
            this.MapWithRaster = value;
            this.XYValuesAndSummary = value;
        }

    }

}
