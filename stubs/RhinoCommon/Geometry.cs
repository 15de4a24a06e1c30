// Stand-in for RhinoCommon's geometry types (no registry serves RhinoCommon): points and lines only.
namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public override string ToString() => $"{X},{Y},{Z}";
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
    }

    public Point3d Min { get; }
    public Point3d Max { get; }
    /// <summary>
    /// IsValid here only compares Min with Max per axis; RhinoCommon's also rejects empty boxes and
    /// unset coordinates.
    /// </summary>
    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
}

public abstract class GeometryBase
{
    /// <summary>The box is exact for points and lines, so accurate changes nothing.</summary>
    public abstract BoundingBox GetBoundingBox(bool accurate);
    public abstract GeometryBase Duplicate();
}

public class Point : GeometryBase
{
    readonly Point3d _location;

    public Point(Point3d location) => _location = location;

    public override BoundingBox GetBoundingBox(bool accurate) => new(_location, _location);
    public override GeometryBase Duplicate() => new Point(_location);
}

public class LineCurve : GeometryBase
{
    readonly Point3d _from;
    readonly Point3d _to;

    public LineCurve(Point3d from, Point3d to)
    {
        _from = from;
        _to = to;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new(
        new Point3d(Math.Min(_from.X, _to.X), Math.Min(_from.Y, _to.Y), Math.Min(_from.Z, _to.Z)),
        new Point3d(Math.Max(_from.X, _to.X), Math.Max(_from.Y, _to.Y), Math.Max(_from.Z, _to.Z)));
    public override GeometryBase Duplicate() => new LineCurve(_from, _to);
}
