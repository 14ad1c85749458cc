/*
 * Holds the per-variable results of the environmental-variable contribution calculation, each
 * dictionary keyed by variable name, so one record covers every variable of a run. The constructor
 * sets only MinutesPrecision; every dictionary starts empty and the remaining fields keep their
 * default values until the code running the calculation fills them in.
 */
using System.Collections.Generic;
using MathUtils;

namespace ModestRLib.Contributions2D
{
    /// <summary>
    /// Resultado del calculo de contribuciones de las variables ambientales (indice de estabilidad por frecuencias),
    /// por nombre de variable.
    /// </summary>
    public class ContributionsRecord
    {
        public double MinutesPrecision;
        public CalculoIndiceEstabilidadReturn ReturnCode;
        public int NumRangosFrec;

        /// <summary>
        /// Created empty rather than null, so entries can be added for each variable without a null
        /// check.
        /// </summary>
        public Dictionary<string, StatsSummaryRecord> PresenciaStatsSummaries = new Dictionary<string, StatsSummaryRecord>();
        public Dictionary<string, StatsSummaryRecord> AusenciaStatsSummaries = new Dictionary<string, StatsSummaryRecord>();
        public Dictionary<string, double[]> DistribFrecExtent = new Dictionary<string, double[]>();
        public Dictionary<string, double[]> DistribFrecPresencias = new Dictionary<string, double[]>();
        public Dictionary<string, double[]> DistribFrecExtentProp = new Dictionary<string, double[]>();
        public Dictionary<string, double[]> DistribFrecPresenciasProp = new Dictionary<string, double[]>();
        public Dictionary<string, double[]> Intervalos = new Dictionary<string, double[]>();

        public Dictionary<string, double> Contributions = new Dictionary<string, double>();
        public Dictionary<string, double[]> IndiceEstabilidadFrec = new Dictionary<string, double[]>();
        public Dictionary<string, double> IndiceEstabilidadFrecVarNormalizada = new Dictionary<string, double>();

        /// <summary>
        /// ReturnCode starts at its enum's zero value and NumRangosFrec at 0 until they are
        /// assigned.
        /// </summary>
        public ContributionsRecord(double minutesPrecision)
        {
            MinutesPrecision = minutesPrecision;
        }
    }
}
