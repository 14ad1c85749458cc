/*
 * Turns a set of environmental values into one 2D point. Each of n variables gets its own axis
 * through the origin, at angles 180/n, 2·180/n and so on up to 180 degrees. A value is drawn along
 * its axis by its distance from the middle of a shared range, pointing the opposite way when it
 * lies below that middle. The static GetValoresEstandarizados overloads first rescale raw raster
 * readings into the shared range, and CalcularResultanteDeValoresEstand then sums the axis
 * vectors. GetMaxXValue and GetMaxYValue give the largest coordinates that can be reached, so a
 * caller can bound the plane.
 */
using TorleNo;
using MathUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Rasters;

namespace ModestRLib.EnvLayer2D
{
    public class CoordenadasPolaresAcotadas
    {
        /// <summary>
        /// Number of axes; it fixes the angle step 180/numVariables and the array length
        /// CalcularResultanteDeValoresEstand requires.
        /// </summary>
        int numVariables;
        /// <summary>
        /// Bounds of the standardized range; input values must lie inside them, and their midpoint
        /// is the zero of every axis.
        /// </summary>
        private double MinVarValue;
        private double MaxVarValue;

        public CoordenadasPolaresAcotadas(int numVariables, double Min, double Max)
        {
            this.numVariables = numVariables;
            this.MinVarValue = Min;
            this.MaxVarValue = Max;
        }

        /// <summary>
        /// Adds the positive cosine times the half-range over both directions of every axis, which
        /// is the X reached when each variable sits at whichever end points right. Example with 2
        /// variables on range 1 to 2: the axes are at 90 and 180 degrees and the half-range is 0.5;
        /// only the 360-degree direction of the second axis has cosine 1, so the result is about
        /// 0.5.
        /// </summary>
        public double GetMaxXValue()
        {
            double result = 0;
            for (int i = 1; i <= numVariables; i++)
            {
                double angulo = (360.0 / ((double)(numVariables * 2))) * i;
                double porcentaje = Math.Cos(angulo * Math.PI / 180);
                if (porcentaje > 0)
                    result += porcentaje * ValorCentrado(MaxVarValue);

                // Opposite direction of the same axis, which is the direction a value below the
                // midpoint takes.
                angulo += 180;
                porcentaje = Math.Cos(angulo * Math.PI / 180);
                if (porcentaje > 0)
                    result += porcentaje * ValorCentrado(MaxVarValue);
            }
            return result;
        }


        /// <summary>
        /// Same sum as GetMaxXValue but with sines. With 2 variables on range 1 to 2, the 90-degree
        /// axis gives sine 1 and the 180-degree one is forced to 0, so the result is 0.5.
        /// </summary>
        public double GetMaxYValue()
        {
            double result = 0;
            for (int i = 1; i <= numVariables; i++)
            {
                double angulo = (360.0 / ((double)(numVariables * 2))) * i;
                double porcentaje;

                // Exactly 0 and 180 degrees are forced to sine 0 because Math.Sin of pi returns a
                // tiny nonzero residue instead of 0.
                if (angulo == 0 || angulo == 180)
                    porcentaje = 0;
                else
                    porcentaje = Math.Sin(angulo * Math.PI / 180);

                if (porcentaje > 0)
                    result += porcentaje * ValorCentrado(MaxVarValue);

                angulo += 180;
                if (angulo == 0 || angulo == 180)
                    porcentaje = 0;
                else
                    porcentaje = Math.Sin(angulo*Math.PI/180);

                if (porcentaje > 0)
                    result += porcentaje * ValorCentrado(MaxVarValue);
            }
            return result;
        }



        /// <summary>
        /// Midpoint of the range, for example 1.5 for 1 to 2; it is recomputed on every read.
        /// </summary>
        private double CentroCoords
        {
            get { 
                double result =  MinVarValue + ((MaxVarValue - MinVarValue)/2.0);
                return result;
            }            
        }

        /// <summary>
        /// Signed distance from the midpoint; for MaxVarValue this is the half-range.
        /// </summary>
        double ValorCentrado(double valor)
        {
            double result = valor - CentroCoords;
            return result;
        }

        /// <summary>
        /// Sums one vector per value: its length is the distance from the midpoint, and its
        /// direction is the variable's axis angle, turned by 180 degrees below the midpoint.
        /// Example with range 1 to 2 and values {2, 1}: the first adds length 0.5 at 90 degrees;
        /// the second is below 1.5, so it adds 0.5 at 360 degrees, giving about (0.5, 0.5).
        /// </summary>
        public PointD CalcularResultanteDeValoresEstand(double[] valores)
        {
            if (valores.Length != numVariables)
            {
                throw new Exception("Error calculating polar coordinates. Number of variables incorrect");
            }
            else if (valores.Max() > MaxVarValue
                    || valores.Min() < MinVarValue)
            {
                throw new Exception("Error calculating polar coordinates. Values are out of range");
            }
            double coordX = 0;
            double coordY = 0;
            // Counts from 1, so the first axis sits at 180/n degrees rather than 0 and the last
            // sits at exactly 180.
            double cont = 1;
            foreach (double valor in valores)
            {
                double angulo = (360.0 / ((double)(numVariables * 2))) * cont;
                if (valor < CentroCoords)
                {
                    // Base angles never exceed 180, so a turned angle stays within 360 for a valid
                    // count.
                    angulo += 180;
                    if (angulo > 360)
                        throw new Exception("Error calculating polar coordinates. Values are out of range");
                }
                // The sign is carried by the angle turn, which is why only the absolute length is
                // used below.
                double longitudCoord = ValorCentrado(valor);

                coordX = coordX + (Math.Abs(longitudCoord) * Math.Cos(angulo * Math.PI / 180));

                double sin;

                // Same forced zero as in GetMaxYValue, so a value on the 180-degree axis adds no
                // Y.
                if (angulo == 0 || angulo == 180)
                    sin = 0;
                else
                    sin = Math.Sin(angulo * Math.PI / 180);


                coordY = coordY + (Math.Abs(longitudCoord) * sin);
                cont = cont + 1;
            }

            if (Double.IsNaN(coordX) || Double.IsNaN(coordY))
                Console.Write("");

            var result = new PointD(coordX, coordY);
            return result;
        }

        /// <summary>
        /// Returns the same axis angles the class uses, one per variable in order; zero variables
        /// give an empty list.
        /// </summary>
        public static List<double> GetAngulos(int numVars)
        {
            var result = new List<double>();
            if (numVars == 0)
                return result;

            for (int i = 1; i <= numVars; i++)
            {
                double angulo = (360.0 / ((double) (numVars*2))) * i;
                result.Add(angulo);
            }
            return result;
        }




        /// <summary>
        /// Samples each raster at the point and standardizes the reading against that raster's own
        /// MinValue and MaxValue; results keep the raster order.
        /// </summary>
        public static double[] GetValoresEstandarizados(List<IRaster2D> variablesAmbientales,
                                                              NumericRangeD rangoEstandarizacion,
                                                              double longitud, double latitud)
        {
            double[] lresult = new double[variablesAmbientales.Count];
            var ranges = new List<NumericRangeD>();

            int count = 0;
            foreach (IRaster2D variable in variablesAmbientales)
            {
                double valorvariable = variable.getValueAtCoords(longitud, latitud);
                lresult[count] = valorvariable;
                ranges.Add(new NumericRangeD(variable.MinValue, variable.MaxValue));
                count++;
            }
            
            var result = GetValoresEstandarizados(lresult, ranges, rangoEstandarizacion);
            return result;
        }


        /// <summary>
        /// Like the previous overload, but with caller-supplied ranges, which must line up index by
        /// index with the rasters.
        /// </summary>
        public static double[] GetValoresEstandarizados(List<IRaster2D> variablesAmbientales, List<NumericRangeD> rangosMinMax,
                                                              NumericRangeD rangoEstandarizacion, double longitud, double latitud)
        {
            double[] lresult = new double[variablesAmbientales.Count];
            int count = 0;
            foreach (IRaster2D variable in variablesAmbientales)
            {
                double valorvariable = variable.getValueAtCoords(longitud, latitud);
                lresult[count] = valorvariable;
                count++;
            }

            var result = GetValoresEstandarizados(lresult, rangosMinMax, rangoEstandarizacion);
            return result;
        }

        /// <summary>
        /// Rescales each value linearly from its own range into rangoEstandarizacion; for example,
        /// 5 in 0 to 10 mapped into 1 to 2 gives 1 + 0.5 * 1 = 1.5. NaN passes through as NaN, a
        /// value outside its range throws, and rangosMinMax needs at least as many entries as
        /// listavalores.
        /// </summary>
        public static double[] GetValoresEstandarizados(double[] listavalores, List<NumericRangeD> rangosMinMax,
                                                       NumericRangeD rangoEstandarizacion)
        {
            double[] lresult = new double[listavalores.Length];
            for (int i = 0; i < listavalores.Length; i++)
            {
                if (!Double.IsNaN(listavalores[i]))
                {
                    if (listavalores[i] > rangosMinMax[i].Max)
                        throw new Exception("Err GetValoresEstandarizados1");
                    if (listavalores[i] < rangosMinMax[i].Min)
                        throw new Exception("Err GetValoresEstandarizados1");

                    double result = 0;

                    // A zero-width range would divide by zero, so such a variable maps to the
                    // middle of the target range.
                    if (rangosMinMax[i].Max == rangosMinMax[i].Min)
                    //Variable with only one discrete value
                    {
                        result = rangoEstandarizacion.Min + (rangoEstandarizacion.Max - rangoEstandarizacion.Min) / 2;
                    }
                    else
                    {
                        result = rangoEstandarizacion.Min + 
                                 ((listavalores[i] - rangosMinMax[i].Min)
                                 / (rangosMinMax[i].Max - rangosMinMax[i].Min)
                                 * (rangoEstandarizacion.Max - rangoEstandarizacion.Min));
                    }

                    // Only the magnitude is checked against the target maximum; the lower bound is
                    // not rechecked here.
                    if (Math.Abs(result) > rangoEstandarizacion.Max)
                        throw new Exception("Err GetValoresEstandarizados2");
                    
                    lresult[i] = result;
                }
                else
                {
                    lresult[i] = Double.NaN; 
                }
            }
            return lresult;
        }


    }
}
