// Stands for: DotSpatial.Projections (ProjectionInfo, KnownCoordinateSystems.Geographic.World.WGS1984),
// only the members the code calls. Coordinate systems are parsed and compared with ProjNET.
using System;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        internal readonly string Wkt;
        internal readonly CoordinateSystem CoordinateSystem;

        internal ProjectionInfo(string wkt)
        {
            Wkt = wkt;
            CoordinateSystem = (CoordinateSystem)new CoordinateSystemFactory().CreateFromWkt(wkt);
        }

        /// <summary>Same coordinate system: for geographic systems the same ellipsoid, prime meridian and
        /// angular unit (names may differ between ESRI and EPSG spellings); otherwise ProjNET's comparison.</summary>
        public override bool Equals(object obj)
        {
            ProjectionInfo other = obj as ProjectionInfo;
            if (other == null) return false;
            GeographicCoordinateSystem a = CoordinateSystem as GeographicCoordinateSystem;
            GeographicCoordinateSystem b = other.CoordinateSystem as GeographicCoordinateSystem;
            if (a != null && b != null)
            {
                Ellipsoid ea = a.HorizontalDatum.Ellipsoid, eb = b.HorizontalDatum.Ellipsoid;
                return Math.Abs(ea.SemiMajorAxis * ea.AxisUnit.MetersPerUnit - eb.SemiMajorAxis * eb.AxisUnit.MetersPerUnit) < 1e-3
                    && Math.Abs(ea.InverseFlattening - eb.InverseFlattening) < 1e-6
                    && Math.Abs(a.PrimeMeridian.Longitude * a.PrimeMeridian.AngularUnit.RadiansPerUnit
                              - b.PrimeMeridian.Longitude * b.PrimeMeridian.AngularUnit.RadiansPerUnit) < 1e-12
                    && Math.Abs(a.AngularUnit.RadiansPerUnit - b.AngularUnit.RadiansPerUnit) < 1e-12;
            }
            if (a != null || b != null) return false;
            return CoordinateSystem.EqualParams(other.CoordinateSystem);
        }

        public override int GetHashCode() { return CoordinateSystem is GeographicCoordinateSystem ? 1 : 2; }
    }

    public static class KnownCoordinateSystems
    {
        public static class Geographic
        {
            public static class World
            {
                /// <summary>Geographic WGS 84 (longitude/latitude in degrees), in the ESRI .prj spelling.</summary>
                public static ProjectionInfo WGS1984
                {
                    get
                    {
                        return new ProjectionInfo(
                            "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]]," +
                            "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]");
                    }
                }
            }
        }
    }
}
