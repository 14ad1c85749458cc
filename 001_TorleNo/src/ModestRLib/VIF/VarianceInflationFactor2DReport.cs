using System.Collections.Generic;
using ModestRLib.Rasters;

namespace ModestRLib.VIF
{
    /// <summary>
    /// Resultado del calculo del VIF de una lista de variables.
    /// </summary>
    public class VarianceInflationFactor2DReport
    {
        public bool ValidVIF = false;
        public bool NoDataError = false;
        public bool NotEnoughCommonPointsError = false;
        public bool CorrelationDetected = false;
        // fraccion de celdas con valor en todas las variables
        public double CommonPointsPercent = 0;
        public Dictionary<IRaster2D, double> VIFIndex = new Dictionary<IRaster2D, double>();
        public CorrelationReporting CorrelationReport = new CorrelationReporting();

        // El par de variables mas correlacionado cuando el VIF no se puede calcular
        public class CorrelationReporting
        {
            public List<IRaster2D> CorrelatedVars = new List<IRaster2D>();
            public double RCuad = 0;
        }
    }

    /// <summary>
    /// Estado y cancelacion del calculo del VIF (los mismos miembros que RasterClipExportingStatus).
    /// </summary>
    public class VIFCalculationStatus : RasterClipExportingStatus
    {
    }

    /// <summary>
    /// Correlacion r entre dos variables (sin orden).
    /// </summary>
    public class EnvVarCorrelationData
    {
        public IRaster2D Var1;
        public IRaster2D Var2;
        public double R;

        public EnvVarCorrelationData(IRaster2D var1, IRaster2D var2, double r)
        {
            Var1 = var1;
            Var2 = var2;
            R = r;
        }

        public bool IsFor(IRaster2D a, IRaster2D b)
        {
            return (Var1 == a && Var2 == b) || (Var1 == b && Var2 == a);
        }
    }
}
