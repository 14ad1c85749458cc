using MathUtils;

namespace ModestRLib.MRGrapherJSON
{}
