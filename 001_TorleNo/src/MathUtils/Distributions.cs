using System;
using System.Numerics;
using System.Threading.Tasks;

namespace MathUtils
{
    public class Distributions
    {
        #region "DistribuciónHypergeométrica"

        /// <summary>
        /// Calcula de distribución hypergeométrica.
        /// </summary>
        /// <param name="bolasBlancasExtraidas"></param>
        /// <param name="BolasBlancasTotales"></param>
        /// <param name="BolasNegrasTotales"></param>
        /// <param name="TotalBolasExtraidas"></param>
        /// <returns>Devuelve la probabilidad asociada al número de «bolas blancas extraidas»</returns>
        public static double DistribHypergeometricaI(long bolasBlancasExtraidas, long BolasBlancasTotales, long BolasNegrasTotales, long TotalBolasExtraidas)
        {
            /*
             La distribución hipergeométrica.
             * http://es.wikipedia.org/wiki/Distribuci%C3%B3n_hipergeom%C3%A9trica
             * Supongamos que una bolsa contiene «M» bolas, «n» de las cuales son blancas y «M − n» son negras. Se sacan al azar «N» bolas de la bolsa y se define «m» como el número de bolas blancas en la muestra.
             *
             * Pues llamamos bolasBlancasExtraidas=M=m,BolasBlancasTotales=K=n, TotalBolasExtraidas=N=n, BolasBlancasTotales+BolasNegrasTotales=N=M
             *
             * Función de distribución de una distribución hipergeométrica
             * P{X=x} = Binom(K,x)Binom(N-K,M)/Binom(N,n)
            */

            BigInteger num1 = 0;
            BigInteger num2 = 0;
            BigInteger dem = 0;
            Parallel.Invoke(
                //Producto paralelo
                () => { num1 = Others.BCoeficienteBinomial(BolasBlancasTotales, bolasBlancasExtraidas); },
                () => { num2 = Others.BCoeficienteBinomial(BolasNegrasTotales, TotalBolasExtraidas - bolasBlancasExtraidas); },
                () => { dem = Others.BCoeficienteBinomial(BolasBlancasTotales + BolasNegrasTotales, TotalBolasExtraidas); }
            );

            long num_mult = 10000000;
            double division = (double)(double)BigInteger.Divide((num1 * num2) * num_mult, dem);
            return division / num_mult;
        }

        public static double DistribHypergeometricaI(long bolasBlancasExtraidas, long BolasBlancasTotales, long BolasNegrasTotales, long TotalBolasExtraidas, BigInteger CoefBinomialCociente)
        {
            BigInteger num1 = 0;
            BigInteger num2 = 0;
            BigInteger dem = CoefBinomialCociente;
            Parallel.Invoke(
                //Producto paralelo
                () => { num1 = Others.BCoeficienteBinomial(BolasBlancasTotales, bolasBlancasExtraidas); },
                () => { num2 = Others.BCoeficienteBinomial(BolasNegrasTotales, TotalBolasExtraidas - bolasBlancasExtraidas); }
            );

            long num_mult = 10000000;
            double division = (double)(double)BigInteger.Divide((num1 * num2) * num_mult, dem);
            return division / num_mult;
        }

        /// <summary>
        /// Función de distribución acumulada de una distribución hipergeométrica
        /// P{X\leqx} =\sum_{i=0}^{x} Binom(K,x)Binom(N-K,M)/Binom(N,n) 
        /// </summary>
        /// <param name="bolasBlancasExtraidas"></param>
        /// <param name="BolasBlancasTotales"></param>
        /// <param name="BolasNegrasTotales"></param>
        /// <param name="TotalBolasExtraidas"></param>
        /// <returns></returns>
        public static double DistribHypergeometricaAcumI(long bolasBlancasExtraidas, long BolasBlancasTotales, long BolasNegrasTotales, long TotalBolasExtraidas)
        {
            double sum = 0;
            object locker = new object();
            Parallel.For(0, bolasBlancasExtraidas + 1, i =>
            {
                double fact = DistribHypergeometricaI(i, BolasBlancasTotales, BolasNegrasTotales, TotalBolasExtraidas);
                lock (locker)
                {
                    sum += fact;
                }
            }
                );
            return sum;
        }

        #endregion

        #region "DistribuciónChiCuadrado"

        /// <summary>
        /// Obtiene la probalibidad de que exista una asociación entre los mapas dada la significación de la chi cuadrado obtenida.
        /// </summary>
        /// <param name="GradosLibertad"></param>
        /// <param name="ValorChi"></param>
        /// <returns></returns>
        public static double DistribChiCuadrado(int GradosLibertad, double ValorChi)
        {
            if (ValorChi < 0 || GradosLibertad < 1)
            {
                return 0;
            }
            else
            {
                double S = ((double)GradosLibertad) * 0.5;
                double Z = ValorChi * 0.5;
                if (GradosLibertad == 2)
                {
                    return Math.Exp(-1.0 * Z);
                }
                else
                {
                    double x = igf(S, Z);
                    if (double.IsNaN(x) || double.IsInfinity(x))
                    {
                        return 0.0;
                    }
                    x = x / Others.FunctGamma(S);
                    return 1.0 - x;
                }
            }
        }

        private static double igf(double S, double Z)
        {
            if (Z < 0.0)
            {
                return 0.0;
            }
            double Sc = (1.0 / S);
            Sc *= Math.Pow(Z, S);
            Sc *= Math.Exp(-Z);

            double Sum = 1.0;
            double Nom = 1.0;
            double Denom = 1.0;

            for (int I = 0; I < 200; I++)
            {
                Nom *= Z;
                S++;
                Denom *= S;
                Sum += (Nom / Denom);
            }

            return Sum * Sc;
        }

        #endregion "DistribuciónChiCuadrado"
    }
}
