/*
 * Holds kernel smoothing settings for polar environmental maps, plus AUC results with an optional
 * optimal density threshold. PolarKernelSmoothOptions extends KernelSmoothOptions. Changing the
 * extent mode, tolerance, valid conditions or current layer raises a recalculation flag, and
 * raising it through Recalculate also sets ReRasterEOO. The current layer follows ValidConditions
 * whenever they carry one. Export3DNOOMapByZToMRMapping writes one colored map layer per Z value
 * of a 3D kernel density result.
 */
using TorleNo;
using ModestRLib.EnvLayer2D;
using ModestRLib.EnvLayer3D;
using ModestRLib.VIF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ModestRLib.ColorUtils;

namespace ModestRLib.EnvLayers
{
	public class AUCPoint
	{
		public double FractionalPartArea;
		public double PercentRealPresencesDetected;
		public double DensityThreshold;

		//Constructors
		public AUCPoint(double fractionalPartArea, double percentRealPresencesDetected, double densityThreshold)
		{
			this.FractionalPartArea = fractionalPartArea;
			this.PercentRealPresencesDetected = percentRealPresencesDetected;
			this.DensityThreshold = densityThreshold;
		}
	}

	public class AUCInformation
	{
		public double AUC;
		public List<AUCPoint> AUCPoints;
		/// <summary>
		/// Null until SetOptimalAUCThresholdPoint runs; until then the getters below return 0.0 and
		/// null.
		/// </summary>
		private AUCPoint _optimalAUCThresholdPoint;
		public void SetOptimalAUCThresholdPoint(AUCPoint p)
		{
			this._optimalAUCThresholdPoint = p;
		}
		public double OptimalAUCThreshold
		{
			get
			{
				if (_optimalAUCThresholdPoint == null) return 0.0;
				else return this._optimalAUCThresholdPoint.DensityThreshold;
			}
		}
		/// <summary>
		/// A fresh PointD built from (FractionalPartArea, PercentRealPresencesDetected) on each
		/// read.
		/// </summary>
		public PointD OptimalAUCThresholdCoords
		{
			get
			{
				if (_optimalAUCThresholdPoint == null) return null;
				else return new PointD(this._optimalAUCThresholdPoint.FractionalPartArea, this._optimalAUCThresholdPoint.PercentRealPresencesDetected);
			}
		}
	}

	public class PolarKernelSmoothOptions : KernelSmoothOptions
	{
		IPolarMapValidConditions _ValidConditions;
		public HullingOptions EOOHullOptions;
		IEnvironmentalLayer _CurrentEnvironmentalLayer = null;
		RangeMode _ExtentMode = RangeMode.Full;

		public RasteredMapSparseMatrix CurrentRasterTemplate = null;

		public bool ReRasterTemplate = true;
		public bool ReRasterEOO = true;
		double _MaxMinTolerancePercent = 1.0;
		public int PolarDensityMatrixSize = 1000;
		public int AutoSelectBasinsLevel = 0;

		public ThresholdMode SelectedThresholdMode = ThresholdMode.MinimalDensityAtPresence;

		/// <summary>
		/// For Areas
		/// </summary>
		public enum RangeMode
		{
			Full,
			VisualTemplate,
			EOO,
			AutoSelectBasins,
			MinimumBasins,
		}
		

		public enum ThresholdMode
		{
			MinimalDensityAtPresence,
			OptimalAUCThreshold
		}

		//Constructor
		public PolarKernelSmoothOptions() : base()
		{
			this.EOOHullOptions = new HullingOptions();
			this.EOOHullOptions.HullMode = EOOCalculationMode.ConvexHull;
		}

		public RangeMode ExtentMode
		{
			get
			{
				return this._ExtentMode;
			}
			set
			{
				// Only a real change raises Recalculate; assigning the same mode again forces
				// nothing.
				if (this._ExtentMode != value) this.Recalculate = true;
				this._ExtentMode = value;
			}
		}

		/// <summary>
		/// in percentage: 1.0% means +- 0.5% from max and min value
		/// </summary>
		public double MaxMinTolerancePercent
		{
			get
			{
				return this._MaxMinTolerancePercent;
			}
			set
			{
				if (this._MaxMinTolerancePercent != value) this.Recalculate = true;
				this._MaxMinTolerancePercent = value;
			}
		}

		public IPolarMapValidConditions ValidConditions
		{
			get
			{
				return this._ValidConditions;
			}
			set
			{
				// Sets the inherited _Recalculate field directly, not through Recalculate, so
				// base.Recalculate and ReRasterEOO stay untouched here.
				if (this._ValidConditions != value) this._Recalculate = true;
				this._ValidConditions = value;
			}
		}

		public EnvironmentalPolarMatrix2D CurrentEnvironmental2DLayer
		{
			get
			{
				if (this.CurrentEnvironmentalLayer == null) return null;
				return ((EnvironmentalPolarMatrix2D)this.CurrentEnvironmentalLayer.As2DLayer());
			}
		}

		public EnvironmentalPolarMatrix3D CurrentEnvironmental3DLayer
		{
			get
			{
				if (this.CurrentEnvironmentalLayer == null) return null;
				return ((EnvironmentalPolarMatrix3D)this.CurrentEnvironmentalLayer.As3DLayer());
			}
		}

		public IEnvironmentalLayer CurrentEnvironmentalLayer
		{
			get
			{
				// A layer carried by ValidConditions wins and is cached, so it is still returned
				// after ValidConditions are cleared.
				if (this.ValidConditions != null)
				{
					if (this.ValidConditions.EnvironmentalLayer != null) this._CurrentEnvironmentalLayer = this.ValidConditions.EnvironmentalLayer;
				}
				return this._CurrentEnvironmentalLayer;
			}
			set
			{

				this._CurrentEnvironmentalLayer = value;
				// ValidConditions bound to no layer or to another one, compared by reference, are
				// dropped, which forces Recalculate and so ReRasterEOO. If there were no
				// ValidConditions beforehand, nothing is recalculated.
				if (this.ValidConditions != null)
				{
					if (this.ValidConditions.EnvironmentalLayer != null)
					{
						if (this.ValidConditions.EnvironmentalLayer != this._CurrentEnvironmentalLayer) this.ValidConditions = null;
					}
					else
					{
						this.ValidConditions = null;
					}
					if (this.ValidConditions == null) this.Recalculate = true;
				}
			}
		}

		public new bool Recalculate
		{
			get
			{
				return this._Recalculate;
			}
			set
			{
				// Hides the base property: updates both the base and the local flag, and true also
				// sets ReRasterEOO while false leaves it.
				base.Recalculate = value;
				this._Recalculate = value;
				if (value == true) this.ReRasterEOO = true;
			}
		}

		public bool Export3DNOOMapByZToMRMapping(KernelDensity3Ddata kernelDensity3Ddata, string filename, MapProperties mapProperties, MapMacroOperationList operationList)
		{
			
			CustomizableMapMacroOpCollection collection = new CustomizableMapMacroOpCollection(mapProperties);
			// Null data or no layer ids returns false before anything is saved.
			if (kernelDensity3Ddata == null || kernelDensity3Ddata.Layerids.Count == 0) return false;
			// Keys sorted by Z value: Layerids {7: 2.5, 3: 0.5} gives [3, 7], so key 3 gets color
			// index 0 and key 7 index 1 on a 0 to 2 scale.
			var layerNumbers = kernelDensity3Ddata.Layerids.OrderBy(k => k.Value).Select(k => k.Key).ToList();
			var colorscale = new ColorScale(0.0f, (float) layerNumbers.Count, ColorScale.Style.HeatScale);
			string speciesname = string.IsNullOrWhiteSpace(operationList.SpeciesName) ? "Species " : operationList.SpeciesName;
			int i = 0;
			foreach (var item in layerNumbers)
			{
				double zValue = kernelDensity3Ddata.Layerids[item];
				// Each layer is its own clone of operationList with this key's Hull2DDict hull ops
				// appended.
				MapMacroOperationList ops = KernelSmooth.CreateHullMapOps(operationList, kernelDensity3Ddata.Hull2DDict[item]);
				MapMacroOperationList operationsClone = operationList.Clone(mapProperties);
				operationsClone.AddOpList(ops);
				operationsClone.Description = "ZValue: " + zValue;

				CustomizableMapMacroOpList newlayer = collection.Add(operationsClone, mapProperties);
				newlayer.Name = speciesname + " ZValue: " + zValue;
				newlayer.CustomProperties.SetMainColor(colorscale.GetColorScale(i));
				i++;
			}
			collection.SaveToFile(filename, CustomizableMapMacroOpCollection.SaveFormat.Binary, null);
			return true;
		}
	}
}
