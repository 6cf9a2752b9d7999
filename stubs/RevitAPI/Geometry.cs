// Stand-in for Revit's API (Autodesk.Revit.DB geometry): not Autodesk's code. Feet and radians, as in
// Revit. XYZ, UV, Transform, Plane, Line/Arc/HermiteSpline, CurveLoop, array types, Reference, locations.
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ(double x = 0, double y = 0, double z = 0) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero => new XYZ();
    public static XYZ BasisX => new XYZ(1, 0, 0);
    public static XYZ BasisY => new XYZ(0, 1, 0);
    public static XYZ BasisZ => new XYZ(0, 0, 1);
    public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
    public static XYZ operator *(double s, XYZ a) => a * s;
    public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsZeroLength() => GetLength() < 1e-9;
    public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : this / l; } // zero stays zero
    public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
    public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public double DistanceTo(XYZ source) => (this - source).GetLength();
    public bool IsAlmostEqualTo(XYZ source, double tolerance = 1e-9) => DistanceTo(source) <= tolerance;
    public override string ToString() => FormattableString.Invariant($"({X:F9}, {Y:F9}, {Z:F9})");
}

public class UV
{
    public UV(double u = 0, double v = 0) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
}

public class Transform
{
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public static Transform Identity => new Transform();
    public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        var k = axis.Normalize();
        double c = Math.Cos(angle), s = Math.Sin(angle);
        XYZ R(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
        var t = new Transform { BasisX = R(XYZ.BasisX), BasisY = R(XYZ.BasisY), BasisZ = R(XYZ.BasisZ) };
        t.Origin = origin - t.OfVector(origin);
        return t;
    }

    public static Transform CreateReflection(Plane plane)
    {
        var n = plane.Normal;
        XYZ F(XYZ v) => v - n * (2 * v.DotProduct(n));
        return new Transform { BasisX = F(XYZ.BasisX), BasisY = F(XYZ.BasisY), BasisZ = F(XYZ.BasisZ), Origin = n * (2 * plane.Origin.DotProduct(n)) };
    }
}

public class Plane
{
    public XYZ Origin { get; private set; }
    public XYZ Normal { get; private set; }

    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
    {
        if (normal.IsZeroLength()) throw new RX.ArgumentException("The normal has zero length.");
        return new Plane { Origin = origin, Normal = normal.Normalize() };
    }
}

public abstract class Curve
{
    internal const double ShortCurveTolerance = 0.00256026455729167, VertexTolerance = 0.0005233; // feet, as Revit's
    internal ElementId RefId;
    public abstract double Length { get; }
    internal abstract XYZ At(double t); // t: 0 = start, 1 = end
    public abstract Curve CreateTransformed(Transform transform);

    public XYZ GetEndPoint(int index) => index == 0 || index == 1 ? At(index) : throw new RX.ArgumentOutOfRangeException("index must be 0 or 1");
    // Null unless the curve came from an element (e.g. DetailCurve.GeometryCurve), as in Revit.
    public Reference GetEndPointReference(int index) => RefId == null ? null : new Reference(RefId, GetEndPoint(index));

    public IList<XYZ> Tessellate()
    {
        // Every curve but a Line gives a fixed 33 points (32 equal steps of t), whatever its size
        // or curvature; Revit picks how many points arcs and splines get from a tessellation
        // tolerance, so its point counts differ.
        int n = this is Line ? 1 : 32;
        return Enumerable.Range(0, n + 1).Select(i => At((double)i / n)).ToList();
    }

    internal Curve WithRef(ElementId id) { var c = (Curve)MemberwiseClone(); c.RefId = id; return c; }
    internal static Exception TooShort() => new RX.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
}

public class Line : Curve
{
    private readonly XYZ _p0, _p1;
    private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

    // Throws ArgumentsInconsistentException below Revit's short-curve tolerance, as Revit does.
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) =>
        endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance ? throw TooShort() : new Line(endpoint1, endpoint2);

    public XYZ Origin => _p0;
    public XYZ Direction => (_p1 - _p0).Normalize();
    public override double Length => _p0.DistanceTo(_p1);
    internal override XYZ At(double t) => _p0 + (_p1 - _p0) * t;
    public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_p0), t.OfPoint(_p1));
}

public class Arc : Curve
{
    private readonly double _a0, _a1;
    private Arc(XYZ c, double r, double a0, double a1, XYZ x, XYZ y) { Center = c; Radius = r; _a0 = a0; _a1 = a1; XDirection = x; YDirection = y; }
    public XYZ Center { get; }
    public double Radius { get; }
    public XYZ XDirection { get; }
    public XYZ YDirection { get; }
    public XYZ Normal => XDirection.CrossProduct(YDirection);
    public override double Length => Radius * (_a1 - _a0);

    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        if (!(radius > 0) || !(endAngle > startAngle) || endAngle - startAngle > 2 * Math.PI + 1e-9)
            throw new RX.ArgumentException("The radius must be positive and 0 < endAngle - startAngle <= 2*PI.");
        if (Math.Abs(xAxis.GetLength() - 1) > 1e-9 || Math.Abs(yAxis.GetLength() - 1) > 1e-9 || Math.Abs(xAxis.DotProduct(yAxis)) > 1e-9)
            throw new RX.ArgumentException("xAxis and yAxis must be normalized and orthogonal.");
        return radius * (endAngle - startAngle) < ShortCurveTolerance ? throw TooShort() : new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
    }

    internal override XYZ At(double t)
    {
        var a = _a0 + (_a1 - _a0) * t;
        return Center + XDirection * (Radius * Math.Cos(a)) + YDirection * (Radius * Math.Sin(a));
    }

    public override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(Center), Radius, _a0, _a1, t.OfVector(XDirection), t.OfVector(YDirection));
}

// Stand-in: evaluated as the polyline through its control points.
public class HermiteSpline : Curve
{
    private readonly List<XYZ> _pts;
    private HermiteSpline(List<XYZ> pts, bool periodic) { _pts = periodic ? pts.Concat(new[] { pts[0] }).ToList() : pts; IsPeriodic = periodic; }
    public IList<XYZ> ControlPoints => (IsPeriodic ? _pts.Take(_pts.Count - 1) : _pts).ToList();
    public bool IsPeriodic { get; }

    public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
    {
        if (controlPoints == null || controlPoints.Count < 2) throw new RX.ArgumentException("At least two control points are required.");
        for (int i = 1; i < controlPoints.Count; i++)
            if (controlPoints[i].DistanceTo(controlPoints[i - 1]) < ShortCurveTolerance) throw new RX.ArgumentException("Consecutive control points coincide.");
        return new HermiteSpline(controlPoints.ToList(), periodic);
    }

    public override double Length => Enumerable.Range(1, _pts.Count - 1).Sum(i => _pts[i].DistanceTo(_pts[i - 1]));

    internal override XYZ At(double t)
    {
        double f = t * (_pts.Count - 1);
        int i = Math.Min((int)f, _pts.Count - 2);
        return _pts[i] + (_pts[i + 1] - _pts[i]) * (f - i);
    }

    public override Curve CreateTransformed(Transform t) => new HermiteSpline(ControlPoints.Select(t.OfPoint).ToList(), IsPeriodic);
}

// Each appended curve must start where the loop ends, as in Revit.
public class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> _curves = new List<Curve>();
    public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
    {
        var l = new CurveLoop();
        foreach (var c in loop) l.Append(c.CreateTransformed(transform));
        return l;
    }

    public void Append(Curve curve)
    {
        if (_curves.Count > 0 && !End.IsAlmostEqualTo(curve.GetEndPoint(0), Curve.VertexTolerance))
            throw new RX.ArgumentException("The curve does not start where the loop ends (discontinuous loop).");
        _curves.Add(curve);
    }

    private XYZ End => _curves[_curves.Count - 1].GetEndPoint(1);
    public bool IsOpen() => _curves.Count == 0 || !End.IsAlmostEqualTo(_curves[0].GetEndPoint(0), Curve.VertexTolerance);
    public int NumberOfCurves() => _curves.Count;
    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    internal List<XYZ> Points() => Outline(_curves);
    internal static List<XYZ> Outline(IEnumerable<Curve> curves) => curves.SelectMany(c => c.Tessellate().Skip(1)).ToList();

    // Unsigned plan (XY) area inside a closed outline.
    internal static double PlanArea(IList<XYZ> p) =>
        Math.Abs(Enumerable.Range(0, p.Count).Sum(i => p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y)) / 2;

    // Throws as Revit's creation methods do when loops are missing, open or enclose nothing.
    internal static void CheckBoundary(IList<CurveLoop> loops)
    {
        if (loops == null || loops.Count == 0 || loops.Any(l => l == null || l.IsOpen() || PlanArea(l.Points()) < 1e-9))
            throw new RX.ArgumentException("The curve loops cannot compose a valid boundary (each must be closed and enclose an area).");
    }
}

public class RevitArray<T> : IEnumerable<T> // stand-in base of Revit's CurveArray, ReferenceArray...
{
    internal readonly List<T> Items = new List<T>();
    public int Size => Items.Count;
    public bool IsEmpty => Items.Count == 0;
    public void Append(T item) => Items.Add(item);
    public T get_Item(int index) => Items[index];
    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArray : RevitArray<Curve> { }
public class ModelCurveArray : RevitArray<ModelCurve> { }
public class ModelCurveArrArray : RevitArray<ModelCurveArray> { }
public class ReferenceArray : RevitArray<Reference> { }

public class Reference
{
    public Reference(Element element) : this(element.Id, null) { }
    internal Reference(ElementId id, XYZ point) { ElementId = id; GlobalPoint = point; }
    public ElementId ElementId { get; }
    public XYZ GlobalPoint { get; } // for end-point references: the end point
}

public class Location { internal Element Owner; }

public class LocationPoint : Location
{
    private XYZ _point;
    private double _rotation;
    public LocationPoint(XYZ point, double rotation = 0) { _point = point; _rotation = rotation; }
    public XYZ Point { get => _point; set { var old = _point; Owner?.Changing(() => _point = old); _point = value; } }
    // Radians about the vertical axis, 0 to 2*PI.
    public double Rotation { get => _rotation; internal set { var old = _rotation; Owner?.Changing(() => _rotation = old); _rotation = value; } }
}

public class LocationCurve : Location
{
    private Curve _curve;
    public LocationCurve(Curve curve) { _curve = curve; }
    public Curve Curve { get => _curve; set { var old = _curve; Owner?.Changing(() => _curve = old); _curve = value; } }
}
