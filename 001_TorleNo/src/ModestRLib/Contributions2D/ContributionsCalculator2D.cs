using TorleNo;
using ModestRLib.EnvLayers;
using System.Windows.Forms;
using ModestRLib.EnvLayer2D;
using ModestRLib.Geometry;
using ModestRLib.Clustering;
using MathUtils;

namespace ModestRLib.Contributions2D
{
}
