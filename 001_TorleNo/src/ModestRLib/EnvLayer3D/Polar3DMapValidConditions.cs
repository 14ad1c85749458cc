using ModestRLib.EnvLayer2D;
using ModestRLib.EnvLayers;
using System;

namespace ModestRLib.EnvLayer3D
{
    /// <summary>
    /// Valid-conditions object for a 3D polar matrix that reuses the 2D base class. It returns the
    /// 3D matrix as the environmental layer, and its 2D matrix getter throws.
    /// </summary>
    public class Polar3DMapValidConditions : Polar2DMapValidConditions, IPolarMapValidConditions
    {
        private EnvironmentalPolarMatrix3D polar3dMatrix;

        public Polar3DMapValidConditions(EnvironmentalPolarMatrix3D polar3dMatrix) : base()
        {
            this.polar3dMatrix = polar3dMatrix;
        }

        public EnvironmentalPolarMatrix3D PolarMatrix3D { get { return polar3dMatrix; } }

        public override IEnvironmentalLayer EnvironmentalLayer
        {
            get
            {
                return polar3dMatrix;
            }
        }

        /// <summary>
        /// Callers holding this type must use PolarMatrix3D or EnvironmentalLayer, because reading
        /// this property always throws.
        /// </summary>
        public override EnvironmentalPolarMatrix2D Polar2DMatrix
        {
            get
            {
                throw new Exception("Polar3DMapValidConditions: cannot return EnvironmentalPolarMatrix");
            }
        }
    }

  

}
