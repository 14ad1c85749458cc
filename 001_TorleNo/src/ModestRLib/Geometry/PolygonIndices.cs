namespace ModestRLib.Geometry
{}
