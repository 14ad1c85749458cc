using TorleNo;
using Xurxo;

namespace ModestRLib.Geometry
{}
