using ModestRLib.Geometry;
using TorleNo;
using ModestRLib.ColorUtils;
using Basics;
using MathUtils;
using ModestRLib.MathUtils;
using ModestRLib.MRGrapherJSON;
using Xurxo;
using MatrixUtils;
using Accord.MachineLearning;

namespace ModestRLib.VIF
{}
