using TorleNo;
using ModestRLib.Geometry;
using ModestRLib.MRGrapherJSON;
using Xurxo;

namespace ModestRLib.Geometry.GraphAlgsStats
{
}
