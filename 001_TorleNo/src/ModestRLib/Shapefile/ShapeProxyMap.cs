using System;
using System.Collections.Generic;
using TorleNo;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using System.Data;
using ModestRLib.Geometry;

namespace ModestRLib.Shapefile {
    /// <summary>
    /// Translate some ModestR classes to ProxyObjects
    /// </summary>
    public class ShapeProxyMap {

        private IFeatureSet sampleFeatures;
        private IFeatureSet polygonFeatures;
        private List<string> dataColumns; 

        public ShapeProxyMap(string dataColumn) : this (new string[]{ dataColumn}) {
        }

        public ShapeProxyMap(IEnumerable<string> dataColumns) {

            // Keep column names
            this.dataColumns = new List<string>(dataColumns);

            // Create columns for shapefile
            sampleFeatures = new FeatureSet(FeatureType.Point);
            sampleFeatures.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
            DataColumn col = new DataColumn("PointID");
            sampleFeatures.DataTable.Columns.Add(col);
            
            polygonFeatures = new FeatureSet(FeatureType.Polygon);
            polygonFeatures.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
            col = new DataColumn("PolygonID");
            polygonFeatures.DataTable.Columns.Add(col);

            int dataColumnCounter = 0;
            foreach (string sColumn in dataColumns) {
                string sColumn_ = sColumn;
                if (string.IsNullOrWhiteSpace(sColumn)) {
                    sColumn_ = "Value" + dataColumnCounter.ToString();
                    this.dataColumns[dataColumnCounter] = sColumn_;
                }
                col = new DataColumn(sColumn_);
                sampleFeatures.DataTable.Columns.Add(col);
                col = new DataColumn(sColumn_);
                polygonFeatures.DataTable.Columns.Add(col);
                dataColumnCounter++;
            }
        }
        
        /// <summary>
        /// Asigns values for attribute table columns. For example asigning the name of birth to samples or polygon areas
        /// </summary>
        private void AssignValuesToFeature(IFeature f, IEnumerable<string> fieldValues) {

            int attributeCount = 0;
            foreach (string vs in fieldValues) {
                if (!string.IsNullOrWhiteSpace(vs)) {
                    f.DataRow[dataColumns[attributeCount]] = vs;
                }
                attributeCount++;
            }
        }

        /// <summary>
        /// Adds point samples to shape. The "fieldValues" lisf of strings are the distribution name, the date, etc.
        /// </summary>
        public void AddPoints(List<Point3D> points, string value) {
            AddPoints(points, new string[] { value });
        }
        
        public void AddPoints(List<Point3D> points, IEnumerable<string> fieldValues) {
            int ID = sampleFeatures.Features.Count;
            foreach (Point3D p in points) {
                IFeature f = sampleFeatures.AddFeature(new DotSpatial.Topology.Point(p.X, p.Y, p.Z));
                f.DataRow["PointID"] = ID.ToString();
                ID++;
                AssignValuesToFeature(f, fieldValues);
            }
        }
        
        /// <summary>
        /// Add samples to shape. The speciesName is the distribution name
        /// </summary>
        public void AddSamples(List<MapFillSampleOperation> samples, string speciesName) {
            if (string.IsNullOrWhiteSpace(speciesName)) speciesName = "undefined_name";
            AddSamples(samples, new string[] { speciesName });
        }

        public void AddSamples(List<MapFillSampleOperation> samples, IEnumerable<string> fieldValues) {
            foreach (MapFillSampleOperation mapFillSample in samples) {
                IFeature f = sampleFeatures.AddFeature(new DotSpatial.Topology.Point(mapFillSample.PointSampleD.X, mapFillSample.PointSampleD.Y,mapFillSample.Depth));
                f.DataRow["PointID"] = mapFillSample.occurrenceID;
                AssignValuesToFeature(f, fieldValues);
            }
        }

        /// <summary>
        /// Add polygon areas to shape. The valueName is the distribution name
        /// </summary>
        public void AddExPolygonFList(List<ExPolygonF> polyList, string valueName) {
            AddExPolygonFList(polyList, new string[] { valueName });
        }

        public void AddExPolygonFList(List<ExPolygonF> polyList, IEnumerable<string> fieldValues) {

            int ID = polygonFeatures.Features.Count;
            foreach (ExPolygonF poly in polyList) {
                IFeature f = poly.ToShapeFeature();
                if (f != null) {
                    f = polygonFeatures.AddFeature(f);
                    f.DataRow["PolygonID"] = ID.ToString();
                    ID++;
                    AssignValuesToFeature(f, fieldValues);
                }
            }
        }

        /// <summary>
        /// Adds direct the data contained in map macro opertion list. Distribution name will be taken form speciesname property in map file or alternateName if not null
        /// </summary>
        /// <param name="mapa"></param>
        /// <param name="onlyValidSamples">true if only valid samples are going to be added, false if all samples are added</param>
        /// <param name="alternativeName">If this string is not null or empty, it is used the for examples in shapefile as species name, if null the speciesname attribute from mapas is used</param>
        public void AddMapMacroOpList(MapMacroOperationList mapa, bool onlyValidSamples, string alternativeName = null) {
            string distribName = string.IsNullOrWhiteSpace(alternativeName) ? mapa.SpeciesName : alternativeName;
            if (string.IsNullOrWhiteSpace(distribName)) distribName = "undefined_name";
            
            if (mapa.ContainsSamples(onlyValidSamples)) {
                AddSamples(mapa.GetSampleOps(onlyValidSamples), distribName);
            }
            if (mapa.ContainsSelectionData()) {
                AddExPolygonFList(mapa.GetAllExPolygons(), distribName);
            }
        }

        /// <summary>
        /// Adds direct the data contained in all MapMacroOpList contained in a MapCollection
        /// </summary>
        /// <param name="onlyValidSamples">true if only valid samples are going to be added, false if all samples are added</param>
        public void AddMapCollection(CustomizableMapMacroOpCollection mapas, bool onlyValidSamples) {
            foreach (CustomizableMapMacroOpList mapa in mapas) {

                //species name or name
                string distributionName = mapa.SpeciesName;
                if (string.IsNullOrWhiteSpace(distributionName)) {
                    distributionName = mapa.Name;
                }

                AddMapMacroOpList(mapa,
                                  onlyValidSamples,
                                  distributionName);
            }
        }

        /// <summary>
        /// Saves data to a single shapefile
        /// </summary>
        public void SaveToFile(string filename) {
            filename = Utils.AddExtensionToFileIfNeeded(filename, "shp");

            string distributionFilename = filename;
            if (polygonFeatures != null && polygonFeatures.Features.Count > 0) distributionFilename = Utils.AddSuffixToFileName(filename, "_occurrences");

            string sampleFilename = filename;
            if (sampleFeatures != null && sampleFeatures.Features.Count > 0) sampleFilename = Utils.AddSuffixToFileName(filename, "_shapes");

            distributionFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(distributionFilename), System.IO.Path.GetFileName(distributionFilename).ToLower());
            sampleFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sampleFilename), System.IO.Path.GetFileName(sampleFilename).ToLower());

            if (sampleFeatures != null && sampleFeatures.Features.Count > 0) sampleFeatures.SaveAs(distributionFilename, true);
            if (polygonFeatures != null && polygonFeatures.Features.Count > 0) polygonFeatures.SaveAs(sampleFilename, true);
        }
    }
}
