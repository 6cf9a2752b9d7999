// Stand-in for Revit's API (Autodesk.Revit.Creation.Document, reached as Document.Create): not Autodesk's
// code. Creates family instances, footprint roofs, rooms, detail curves, dimensions and groups.
using static Autodesk.Revit.DB.BuiltInParameter;
using static Autodesk.Revit.DB.BuiltInCategory;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.Creation;

public class Document
{
    private readonly DB.Document _doc;
    internal Document(DB.Document document) { _doc = document; }

    // Level-based (columns...); curve-based (beams: a LocationCurve).
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
        Place(symbol, new LocationPoint(location), level, null, structuralType);

    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
        Place(symbol, new LocationCurve(curve), level, null, structuralType);

    // Hosted (doors, windows): the point is projected onto the wall's location line and must fall within it.
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
    {
        double rotation = 0;
        if (host is Wall w && ((LocationCurve)w.Location).Curve is Line line)
        {
            var p0 = line.GetEndPoint(0);
            var dir = new XYZ(line.Direction.X, line.Direction.Y, 0).Normalize();
            double s = (location - p0).DotProduct(dir);
            if (s < -Curve.VertexTolerance || s > (line.GetEndPoint(1) - p0).DotProduct(dir) + Curve.VertexTolerance) throw new RX.ArgumentException("The point does not lie along the host wall.");
            location = new XYZ(p0.X + dir.X * s, p0.Y + dir.Y * s, location.Z);
            rotation = (Math.Atan2(dir.Y, dir.X) + 2 * Math.PI) % (2 * Math.PI);
        }
        return Place(symbol, new LocationPoint(location, rotation), level, host, structuralType);
    }

    // Free: the instance goes on the highest level at or below the point (else the lowest).
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
    {
        var levels = _doc.All.OfType<Level>().OrderBy(l => l.Elevation).ToList();
        var level = levels.LastOrDefault(l => l.Elevation <= location.Z + 1e-6) ?? levels.FirstOrDefault();
        return Place(symbol, new LocationPoint(location), level, null, structuralType);
    }

    private FamilyInstance Place(FamilySymbol symbol, Location location, Level level, Element host, StructuralType structuralType)
    {
        if (symbol?.Document != _doc || !symbol.IsValidObject) throw new RX.ArgumentException("The symbol is not a type of this document.");
        if (!symbol.IsActive) throw new RX.ArgumentException("The symbol is not active.\nParameter name: symbol");
        var bic = symbol.Category?.BuiltInCategory;
        bool window = bic == OST_Windows;
        if ((window || bic == OST_Doors) && !(host is Wall)) throw new RX.ArgumentException("Doors and windows need a wall as their host.");
        var fi = new FamilyInstance
        {
            TypeId = symbol.Id, Category = symbol.Category, LevelId = level?.Id ?? ElementId.InvalidElementId,
            HostId = host?.Id ?? ElementId.InvalidElementId, StructuralType = structuralType, Renamable = false, Location = location,
        };
        if (window)
        {
            // Every window starts with a fixed 0.9 m sill height (0.9 / 0.3048 ≈ 2.95 ft), and
            // head height is the sill plus the type's height; in Revit both come from the loaded
            // family's own definitions.
            fi.AddLength("Sill Height", INSTANCE_SILL_HEIGHT_PARAM, 0.9 / 0.3048);
            fi.AddComputed("Head Height", INSTANCE_HEAD_HEIGHT_PARAM, Spec.Length,
                e => e.get_Parameter(INSTANCE_SILL_HEIGHT_PARAM).AsDouble() + symbol.get_Parameter(FAMILY_HEIGHT_PARAM).AsDouble());
        }
        if (!(window || bic == OST_Doors))
            fi.AddParam("Material", ELEM_MATERIAL_PARAM, StorageType.ElementId, ElementId.InvalidElementId).Check =
                v => (ElementId)v == ElementId.InvalidElementId || _doc.GetElement((ElementId)v) is Material ? null : $"{v} is not the id of a material.";
        fi.AddComments();
        return _doc.Add(fi);
    }

    // The footprint must be a closed loop; out: one ModelCurve per footprint edge, in order.
    public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
    {
        var curves = footPrint.ToList();
        if (curves.Count < 3 || Enumerable.Range(0, curves.Count).Any(i => !curves[i].GetEndPoint(1).IsAlmostEqualTo(curves[(i + 1) % curves.Count].GetEndPoint(0), Curve.VertexTolerance)))
            throw new RX.ArgumentException("The footprint is not a closed loop of at least three curves.");
        var roof = _doc.Add(new FootPrintRoof { TypeId = roofType.Id, LevelId = level.Id, Category = _doc.Cat(OST_Roofs), Renamable = false });
        var mapping = new ModelCurveArray();
        foreach (var c in curves)
        {
            var mc = _doc.Add(new ModelCurve { Category = _doc.Cat(OST_SketchLines), OwnerId = roof.Id, Location = new LocationCurve(c) });
            roof.Edges.Add(mc.Id);
            mapping.Append(mc);
        }
        roof.AddComputed("Area", HOST_AREA_COMPUTED, Spec.Area,
            e => CurveLoop.PlanArea(CurveLoop.Outline(((FootPrintRoof)e).Edges.Select(e.Document.GetElement).OfType<ModelCurve>().Select(m => ((LocationCurve)m.Location).Curve))));
        roof.AddComments();
        footPrintToModelCurvesMapping = mapping;
        return roof;
    }

    // Null when walls of the level do not enclose the point on all four sides (see Room.Area).
    public Room NewRoom(Level level, UV point)
    {
        // Enclosure here counts every wall on the level and nothing else, and the boundary is the
        // rectangle between the nearest walls along X and Y; unlike Revit, the walls'
        // room-bounding setting and room separation lines play no part.
        if (Room.Enclosure(_doc, level.Id, point.U, point.V) == null) return null;
        var room = new Room { Category = _doc.Cat(OST_Rooms), LevelId = level.Id, Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation)) };
        room.AddParam("Name", ROOM_NAME, StorageType.String, "Room");
        room.AddParam("Number", ROOM_NUMBER, StorageType.String, Room.NextNumber(_doc));
        room.AddComputed("Area", ROOM_AREA, Spec.Area, e => ((Room)e).Area);
        room.AddComments();
        return _doc.Add(room);
    }

    // Category Lines; not in 3D views or templates.
    public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
    {
        View.CheckDetailView(_doc, view.Id);
        var dc = new DetailCurve { Category = _doc.Cat(OST_Lines), OwnerViewId = view.Id, Location = new LocationCurve(geometryCurve) };
        dc.AddComputed("Length", CURVE_ELEM_LENGTH, Spec.Length, e => ((LocationCurve)e.Location).Curve.Length);
        return _doc.Add(dc);
    }

    // Needs at least two references to existing elements.
    public Dimension NewDimension(View view, Line line, ReferenceArray references)
    {
        View.CheckDetailView(_doc, view.Id);
        // Only the number of references and whether their elements exist are checked here; Revit
        // also rejects references it cannot measure along the dimension line.
        if (references.Size < 2 || references.Any(r => r == null || _doc.GetElement(r.ElementId) == null))
            throw new RX.ArgumentException("A dimension needs at least two valid references.");
        return _doc.Add(new Dimension { Category = _doc.Cat(OST_Dimensions), OwnerViewId = view.Id, DimLine = line, Refs = references.ToList() });
    }

    // Model elements make a model group, view-specific ones a detail group; its type is named "Group N".
    public Group NewGroup(ICollection<ElementId> elementIds)
    {
        var els = elementIds.Distinct().Select(id => _doc.GetElement(id) ?? throw new RX.ArgumentException($"The element {id} does not exist in the document.")).ToList();
        bool detail = els.Count > 0 && els.All(e => e.ViewSpecific);
        if (els.Count == 0 || els.Any(e => !e.Movable || e.GroupId.IsValid || e.OwnerId.IsValid || e.ViewSpecific != detail))
            throw new RX.ArgumentException("These elements cannot be grouped (none, types, levels, views, already grouped, or model and view-specific mixed).");
        var cat = _doc.Cat(detail ? OST_IOSDetailGroups : OST_IOSModelGroups);
        string typeName = "Group 1";
        for (int i = 2; _doc.All.OfType<GroupType>().Any(t => t.Name == typeName); i++) typeName = "Group " + i;
        var type = _doc.Add(new GroupType { NameValue = typeName, Category = cat, FamilyNameValue = detail ? "Detail Group" : "Model Group" });
        var pts = els.SelectMany(e => e.Polylines()).SelectMany(p => p).ToList();
        var origin = pts.Count == 0 ? XYZ.Zero : new XYZ((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2, pts.Min(p => p.Z));
        var group = _doc.Add(new Group
        {
            Category = cat, TypeId = type.Id, Renamable = false, Members = els.Select(e => e.Id).ToList(),
            OwnerViewId = detail ? els[0].OwnerViewId : ElementId.InvalidElementId, Location = new LocationPoint(origin),
        });
        foreach (var e in els) { var m = e; _doc.Changing(() => m.GroupId = ElementId.InvalidElementId); m.GroupId = group.Id; }
        return group;
    }
}
