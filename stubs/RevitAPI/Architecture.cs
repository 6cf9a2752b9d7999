// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): not Autodesk's code. Room, with its area
// computed from the walls around it.
using static Autodesk.Revit.DB.BuiltInParameter;
namespace Autodesk.Revit.DB.Architecture;

public class Room : Element
{
    internal Room() { }

    // As in Revit, Name is the name followed by the number ("Kitchen 3"); ROOM_NAME holds the name alone.
    public override string Name { get => (get_Parameter(ROOM_NAME).AsString() + " " + Number).Trim(); set => get_Parameter(ROOM_NAME).Set(value ?? ""); }
    public string Number { get => get_Parameter(ROOM_NUMBER).AsString() ?? ""; set => get_Parameter(ROOM_NUMBER).Set(value ?? ""); }
    public Level Level => Document?.GetElement(LevelId) as Level;

    // Square feet, computed from the walls now on the room's level: the nearest wall centre line on each
    // side of the room's point along X and along Y. 0 once the room is no longer enclosed.
    public double Area => Location is LocationPoint lp && Document != null ? Enclosure(Document, LevelId, lp.Point.X, lp.Point.Y) ?? 0 : 0;

    internal static double? Enclosure(Document doc, ElementId levelId, double x, double y)
    {
        var segs = doc.All.OfType<Wall>().Where(w => w.LevelId == levelId).Select(w => ((LocationCurve)w.Location).Curve.Tessellate())
            .SelectMany(p => Enumerable.Range(1, p.Count - 1).Select(i => (a: p[i - 1], b: p[i]))).ToList();
        double Ray(double dx, double dy)
        {
            double best = double.PositiveInfinity;
            foreach (var (a, b) in segs)
            {
                double ex = b.X - a.X, ey = b.Y - a.Y, den = dx * ey - dy * ex, wx = a.X - x, wy = a.Y - y;
                if (Math.Abs(den) < 1e-12) continue;
                double t = (wx * ey - wy * ex) / den, s = (wx * dy - wy * dx) / den;
                if (t > 1e-9 && s >= -1e-9 && s <= 1 + 1e-9) best = Math.Min(best, t);
            }
            return best;
        }
        double w2 = Ray(1, 0) + Ray(-1, 0), h2 = Ray(0, 1) + Ray(0, -1);
        return double.IsInfinity(w2) || double.IsInfinity(h2) ? (double?)null : w2 * h2;
    }

    internal static string NextNumber(Document doc) => (doc.All.OfType<Room>().Select(r => int.TryParse(r.Number, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();
    internal override Element Duplicate() { var c = base.Duplicate(); c.get_Parameter(ROOM_NUMBER).Val = NextNumber(Document); return c; }
}
