// Stand-in for Revit's API (Autodesk.Revit.DB elements): not Autodesk's code. Element and parameters,
// categories, views and overrides, types, and the elements the tools create. Every change to an element
// in a document goes through Document.Changing: it throws outside a transaction and records its undo.
using static Autodesk.Revit.DB.BuiltInParameter;
using static Autodesk.Revit.DB.BuiltInCategory;
using System.Globalization;
using Autodesk.Revit.DB.Structure;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public class Element
{
    internal Element() { }
    private Location _location;
    internal string NameValue;
    internal bool Renamable = true;
    internal List<Parameter> Params = new List<Parameter>();
    internal ElementId TypeId = ElementId.InvalidElementId, HostId = ElementId.InvalidElementId, OwnerId = ElementId.InvalidElementId;
    internal List<CurveLoop> Loops; // boundary of sketch-based elements (floors, filled regions)

    public Document Document { get; internal set; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public bool IsValidObject { get; internal set; } = true;
    public Category Category { get; internal set; }
    public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId.IsValid;
    public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
    public Location Location { get => _location; internal set { _location = value; if (value != null) value.Owner = this; } }
    public virtual ElementId GetTypeId() => TypeId;

    // Instances (walls, floors, family instances...) show their type's name and cannot be renamed.
    public virtual string Name
    {
        get => NameValue ?? Document?.GetElement(GetTypeId())?.Name ?? "";
        set
        {
            if (!Renamable) throw new RX.InvalidOperationException("The name of this element cannot be changed.");
            if (string.IsNullOrWhiteSpace(value)) throw new RX.ArgumentException("The name must not be empty.");
            if (Document != null && IsNameTaken(value)) throw new RX.ArgumentException("The name entered is already in use. Enter a unique name.");
            var old = NameValue; Changing(() => NameValue = old); NameValue = value;
        }
    }

    internal virtual bool IsNameTaken(string name) => false;
    public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);
    public Parameter get_Parameter(BuiltInParameter parameterId) => Params.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);
    /// <summary>
    /// Gives every parameter in the order it was added. Revit's GetOrderedParameters instead gives
    /// the visible parameters in the order its user interface shows them.
    /// </summary>
    public IList<Parameter> GetOrderedParameters() => Params.ToList();
    internal void Changing(Action undo) => Document?.Changing(undo);

    internal Parameter AddParam(string name, BuiltInParameter bip, StorageType type, object value, bool readOnly = false,
        Spec spec = Spec.None, Func<Element, object> get = null, Action<Element, object> set = null)
    {
        Params.Add(new Parameter { Owner = this, Definition = new InternalDefinition(name, bip) { DataType = spec == Spec.Length ? SpecTypeId.Length : new ForgeTypeId() }, StorageType = type, Val = value, IsReadOnly = readOnly, Spec = spec, Getter = get, Setter = set });
        return Params[Params.Count - 1];
    }
    internal Parameter AddLength(string name, BuiltInParameter bip, double feet) => AddParam(name, bip, StorageType.Double, feet, spec: Spec.Length);
    internal Parameter AddComputed(string name, BuiltInParameter bip, Spec spec, Func<Element, double> get) => AddParam(name, bip, StorageType.Double, null, true, spec, e => get(e));
    internal void AddComments() => AddParam("Comments", ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null);

    // Deleting e deletes this too (hosted inserts, group members, sketch lines, a view's annotations,
    // a level's elements and plans, a type's instances, a family's types).
    internal bool DependsOn(Element e) =>
        HostId == e.Id || OwnerId == e.Id || GroupId == e.Id || OwnerViewId == e.Id || LevelId == e.Id
        || (!(this is ElementType) && GetTypeId() == e.Id) || (this is View v && v.GenLevelId == e.Id) || (this is FamilySymbol s && s.FamilyId == e.Id);

    internal virtual bool Movable => Location is LocationPoint || Location is LocationCurve || Loops != null;

    internal virtual void ApplyTransform(Transform t)
    {
        if (Location is LocationPoint lp)
        {
            lp.Point = t.OfPoint(lp.Point);
            var d = t.OfVector(new XYZ(Math.Cos(lp.Rotation), Math.Sin(lp.Rotation), 0));
            var a = Math.Atan2(d.Y, d.X);
            lp.Rotation = a < -1e-12 ? a + 2 * Math.PI : Math.Max(0, a);
        }
        else if (Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(t);
        if (Loops != null) { var old = Loops; Changing(() => Loops = old); Loops = old.Select(l => CurveLoop.CreateViaTransform(l, t)).ToList(); }
    }

    internal virtual Element Duplicate()
    {
        var c = (Element)MemberwiseClone();
        (c.Id, c.Document, c.Loops) = (ElementId.InvalidElementId, null, Loops?.ToList());
        c.Params = Params.Select(p => p.CopyFor(c)).ToList();
        c.Location = Location is LocationPoint lp ? new LocationPoint(lp.Point, lp.Rotation) : Location is LocationCurve lc ? new LocationCurve(lc.Curve) : (Location)null;
        return c;
    }

    internal virtual void Remap(Func<ElementId, ElementId> map) { } // after a copy: point at copied elements

    // The plan linework the image export draws.
    internal virtual IEnumerable<IList<XYZ>> Polylines()
    {
        var lines = new List<IList<XYZ>>();
        if (Location is LocationCurve lc) lines.Add(lc.Curve.Tessellate());
        if (Location is LocationPoint lp) lines.AddRange(Cross(lp.Point, 0.5));
        foreach (var loop in Loops ?? new List<CurveLoop>()) { var p = loop.Points(); p.Insert(0, p[p.Count - 1]); lines.Add(p); }
        return lines;
    }

    internal static IList<XYZ>[] Cross(XYZ p, double s) => new IList<XYZ>[]
        { new[] { new XYZ(p.X - s, p.Y, p.Z), new XYZ(p.X + s, p.Y, p.Z) }, new[] { new XYZ(p.X, p.Y - s, p.Z), new XYZ(p.X, p.Y + s, p.Z) } };

    internal static double LoopsArea(IList<CurveLoop> loops) => CurveLoop.PlanArea(loops[0].Points()) - loops.Skip(1).Sum(l => CurveLoop.PlanArea(l.Points()));
}

internal enum Spec { None, Length, Area, Angle, YesNo }

public class Parameter
{
    internal Element Owner;
    internal object Val;
    internal Spec Spec;
    internal Func<Element, object> Getter;
    internal Action<Element, object> Setter;
    internal Func<object, string> Check; // returns an error message for a bad value
    internal Parameter() { }

    public Definition Definition { get; internal set; }
    public StorageType StorageType { get; internal set; }
    public bool IsReadOnly { get; internal set; }
    public ElementId Id => Definition is InternalDefinition d ? new ElementId(d.BuiltInParameter) : ElementId.InvalidElementId;
    private object Value => Getter != null ? Getter(Owner) : Val;
    public bool HasValue => Value != null;
    public double AsDouble() => Value is double d ? d : 0;
    public int AsInteger() => Value is int i ? i : 0;
    public string AsString() => StorageType == StorageType.String ? Value as string : null;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

    // Lengths in metres ("0.900 m"), areas in m², angles in degrees, Yes/No, ids as the element's name.
    public string AsValueString()
    {
        // Units and decimals are fixed here, and the invariant culture is always used. Revit's
        // AsValueString formats by the document's unit settings instead.
        var ci = CultureInfo.InvariantCulture;
        switch (Value)
        {
            case null: return null;
            case double d:
                return Spec == Spec.Length ? (d * 0.3048).ToString("0.000", ci) + " m" : Spec == Spec.Area ? (d * 0.09290304).ToString("0.00", ci) + " m²"
                    : Spec == Spec.Angle ? (d * 180 / Math.PI).ToString("0.00", ci) + "°" : d.ToString("0.###", ci);
            case int i: return Spec == Spec.YesNo ? (i != 0 ? "Yes" : "No") : i.ToString(ci);
            case ElementId id: return Owner?.Document?.GetElement(id)?.Name ?? (Id.Value == (int)ELEM_MATERIAL_PARAM ? "<By Category>" : "<None>");
            default: return Value.ToString();
        }
    }

    // False when the value's type is not the parameter's storage type.
    public bool Set(double value) => Put(StorageType.Double, value);
    public bool Set(int value) => Put(StorageType.Integer, value);
    public bool Set(string value) => Put(StorageType.String, value);
    public bool Set(ElementId value) => Put(StorageType.ElementId, value);

    private bool Put(StorageType type, object value)
    {
        if (IsReadOnly) throw new RX.InvalidOperationException($"The parameter '{Definition.Name}' is read-only.");
        if (type != StorageType) return false;
        if (value is double d && (double.IsNaN(d) || double.IsInfinity(d))) throw new RX.ArgumentException("The value is not a finite number.");
        var error = Spec == Spec.YesNo && (int)value != 0 && (int)value != 1 ? "A Yes/No parameter takes 0 or 1." : Check?.Invoke(value);
        if (error != null) throw new RX.ArgumentException(error);
        if (Setter != null) Setter(Owner, value);
        else { var old = Val; Owner?.Changing(() => Val = old); Val = value; }
        return true;
    }

    internal Parameter CopyFor(Element owner) { var p = (Parameter)MemberwiseClone(); p.Owner = owner; return p; }
}

public abstract class Definition
{
    internal ForgeTypeId DataType = new ForgeTypeId(), GroupType = new ForgeTypeId();
    public string Name { get; internal set; }
    public ForgeTypeId GetDataType() => DataType;
    public ForgeTypeId GetGroupTypeId() => GroupType;
}

public class InternalDefinition : Definition
{
    internal InternalDefinition(string name, BuiltInParameter bip) { Name = name; BuiltInParameter = bip; }
    public BuiltInParameter BuiltInParameter { get; }
}

public class ExternalDefinition : Definition
{
    internal StorageType StorageType;
    internal ExternalDefinition(string name, Guid guid, StorageType storage, string dataType, string group)
    { Name = name; GUID = guid; StorageType = storage; DataType = new ForgeTypeId(dataType); GroupType = new ForgeTypeId(group); }
    public Guid GUID { get; }
}

public abstract class Binding { }
public abstract class ElementBinding : Binding { public CategorySet Categories { get; set; } = new CategorySet(); }
public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) { Categories = categories; } }

public class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _items = new List<Category>();
    public int Size => _items.Count;
    public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
    public bool Contains(Category category) => _items.Any(c => c.Id == category?.Id);
    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// Project parameters; elements of the bound categories get the parameter when they are created.
public class BindingMap
{
    internal readonly List<KeyValuePair<Definition, Binding>> Items = new List<KeyValuePair<Definition, Binding>>();
    internal BindingMap() { }
    public int Size => Items.Count;
    public bool Contains(Definition key) => Items.Any(i => i.Key == key);
    public Binding get_Item(Definition key) => Items.FirstOrDefault(i => i.Key == key).Value;
    public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items.ToList());
}

public class DefinitionBindingMapIterator
{
    private readonly List<KeyValuePair<Definition, Binding>> _items;
    private int _index = -1;
    internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }
    public bool MoveNext() => ++_index < _items.Count;
    public Definition Key => _items[_index].Key;
    public object Current => _items[_index].Value;
}

public class Category
{
    internal Category(ElementId id, string name, CategoryType type, BuiltInCategory bic, Category parent) { Id = id; Name = name; CategoryType = type; BuiltInCategory = bic; Parent = parent; }
    public ElementId Id { get; }
    public string Name { get; }
    public CategoryType CategoryType { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public Category Parent { get; }
    public CategoryNameMap SubCategories { get; } = new CategoryNameMap(); // for Lines: the line styles
    public bool get_Visible(View view) => !view.GetCategoryHidden(Id);
    public void set_Visible(View view, bool visible) => view.SetCategoryHidden(Id, !visible);
}

public class CategoryNameMap : IEnumerable<Category>
{
    internal readonly List<Category> Items = new List<Category>();
    public int Size => Items.Count;
    public Category get_Item(string name) => Items.FirstOrDefault(c => c.Name == name);
    public IEnumerator<Category> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// Enumerates the top-level categories; get_Item(BuiltInCategory) also finds subcategories (<Sketch>).
public class Categories : CategoryNameMap
{
    public Category get_Item(BuiltInCategory categoryId) => Items.Concat(Items.SelectMany(c => c.SubCategories.Items)).FirstOrDefault(c => c.BuiltInCategory == categoryId);
}

public class Settings
{
    internal Settings() { }
    public Categories Categories { get; } = new Categories();
}

public class Color
{
    private readonly byte _r, _g, _b;
    private Color() { }
    public Color(byte red, byte green, byte blue) { _r = red; _g = green; _b = blue; IsValid = true; }
    public static Color InvalidColorValue => new Color();
    public bool IsValid { get; }
    public byte Red => Check(_r);
    public byte Green => Check(_g);
    public byte Blue => Check(_b);
    private byte Check(byte b) => IsValid ? b : throw new RX.InvalidOperationException("The color is not valid.");
}

/// <summary>
/// Holds only halftone, surface transparency, projection line colour and surface foreground pattern
/// colour, and the copy constructor copies only these four. Revit's class carries many more
/// settings, such as line weights, line patterns and cut settings.
/// </summary>
public class OverrideGraphicSettings
{
    public OverrideGraphicSettings() { }
    public OverrideGraphicSettings(OverrideGraphicSettings other) => (Halftone, Transparency, ProjectionLineColor, SurfaceForegroundPatternColor) =
        (other.Halftone, other.Transparency, other.ProjectionLineColor, other.SurfaceForegroundPatternColor);
    public bool Halftone { get; private set; }
    public int Transparency { get; private set; }
    public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
    public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
    public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
    public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
    {
        Transparency = transparency >= 0 && transparency <= 100 ? transparency : throw new RX.ArgumentOutOfRangeException("The transparency must be between 0 and 100.");
        return this;
    }
}

public class View : Element
{
    internal ElementId GenLevelId = ElementId.InvalidElementId;
    internal Dictionary<long, OverrideGraphicSettings> Overrides = new Dictionary<long, OverrideGraphicSettings>();
    internal HashSet<long> HiddenCategories = new HashSet<long>();
    public ViewType ViewType { get; internal set; }
    public bool IsTemplate { get; internal set; }
    public Level GenLevel => Document?.GetElement(GenLevelId) as Level;
    // Unique among views of one type (templates apart).
    internal override bool IsNameTaken(string name) => Document.All.OfType<View>().Any(v => v != this && v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == name);
    internal override bool Movable => false;

    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
    {
        if (Document?.GetElement(elementId) == null) throw new RX.ArgumentException($"The element {elementId} does not exist in the document.");
        var key = elementId.Value;
        Overrides.TryGetValue(key, out var old);
        Changing(() => { if (old == null) Overrides.Remove(key); else Overrides[key] = old; });
        Overrides[key] = new OverrideGraphicSettings(overrideGraphicSettings);
    }

    public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => new OverrideGraphicSettings(Overrides.TryGetValue(elementId.Value, out var o) ? o : new OverrideGraphicSettings());
    public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId.Value);

    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        bool was = HiddenCategories.Contains(categoryId.Value);
        Changing(() => { if (was) HiddenCategories.Add(categoryId.Value); else HiddenCategories.Remove(categoryId.Value); });
        if (hide) HiddenCategories.Add(categoryId.Value); else HiddenCategories.Remove(categoryId.Value);
    }

    // Detail lines, text, fills and dimensions need a non-template view that is not 3D.
    internal static void CheckDetailView(Document doc, ElementId viewId)
    {
        var view = doc.GetElement(viewId) as View ?? throw new RX.ArgumentException($"{viewId} is not the id of a view.");
        if (view is View3D || view.IsTemplate) throw new RX.ArgumentException($"The view '{view.Name}' cannot hold view-specific elements (3D view or template).");
    }
}

public class ViewPlan : View
{
    // Named after the level, made unique with " (1)", " (2)"...
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        var vft = document?.GetElement(viewFamilyTypeId) as ViewFamilyType;
        if (vft == null || (vft.ViewFamily != ViewFamily.FloorPlan && vft.ViewFamily != ViewFamily.CeilingPlan)) throw new RX.ArgumentException("viewFamilyTypeId is not a plan view family type.");
        var level = document.GetElement(levelId) as Level ?? throw new RX.ArgumentException("levelId is not the id of a level.");
        return document.Add(Make(document, level, vft, false, null));
    }

    internal static ViewPlan Make(Document doc, Level level, ViewFamilyType vft, bool template, string name)
    {
        var type = vft.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan;
        for (int i = 0; name == null || (!template && doc.All.OfType<View>().Any(v => v.ViewType == type && !v.IsTemplate && v.Name == name));) name = name == null ? level.Name : $"{level.Name} ({++i})";
        return new ViewPlan { NameValue = name, ViewType = type, IsTemplate = template, TypeId = vft.Id, GenLevelId = template ? ElementId.InvalidElementId : level.Id, Category = doc.Cat(OST_Views) };
    }
}

/// <summary>
/// Has none of Revit's View3D members, such as CreateIsometric or the section box methods. In this
/// stub it only marks a view as 3D for CheckDetailView.
/// </summary>
public class View3D : View { }

public class ElementType : Element
{
    internal string FamilyNameValue;
    public virtual string FamilyName => FamilyNameValue ?? "";
    internal override bool Movable => false;

    // A copy of this type under a name that no other type of its class has.
    public ElementType Duplicate(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Document.All.Any(e => e.GetType() == GetType() && e.Name == name))
            throw new RX.ArgumentException("The name must not be empty or already in use.");
        var copy = (ElementType)Duplicate();
        copy.NameValue = name;
        return Document.Add(copy);
    }
}

public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; internal set; } }
public class TextNoteType : ElementType { }
public class GroupType : ElementType { }
public class FilledRegionType : ElementType { public ElementId ForegroundPatternId { get; internal set; } = ElementId.InvalidElementId; }

public class HostObjAttributes : ElementType
{
    internal CompoundStructure Structure;
    public CompoundStructure GetCompoundStructure() => Structure; // null without layers (curtain walls)
    public void SetCompoundStructure(CompoundStructure structure) { var old = Structure; Changing(() => Structure = old); Structure = structure; }
}

public class WallType : HostObjAttributes
{
    public WallKind Kind { get; internal set; }
    public double Width => Structure?.GetWidth() ?? 0;
}

public class FloorType : HostObjAttributes { }
public class RoofType : HostObjAttributes { }

public class CompoundStructure
{
    private List<CompoundStructureLayer> _layers;
    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure { _layers = layers.ToList() };
    public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId) =>
        CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer(width, layerFunction, materialId) });
    public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
    public int LayerCount => _layers.Count;
    public double GetWidth() => _layers.Sum(l => l.Width);
}

public class CompoundStructureLayer
{
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }
    public double Width { get; set; }
    public MaterialFunctionAssignment Function { get; set; }
    public ElementId MaterialId { get; set; }
}

public class Family : Element
{
    internal readonly List<ElementId> SymbolIds = new List<ElementId>();
    public Category FamilyCategory { get; internal set; }
    public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds.Where(id => Document?.GetElement(id) != null));
}

public class FamilySymbol : ElementType
{
    internal ElementId FamilyId = ElementId.InvalidElementId;
    internal bool ActiveValue;
    public Family Family => Document?.GetElement(FamilyId) as Family;
    public override string FamilyName => Family?.Name ?? "";
    public bool IsActive => ActiveValue;
    public void Activate() { if (!ActiveValue) { Changing(() => ActiveValue = false); ActiveValue = true; } } // a model change
}

public class FamilyInstance : Element
{
    public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;
    public Element Host => Document?.GetElement(HostId);
    public StructuralType StructuralType { get; internal set; }
    public bool Mirrored { get; private set; }

    internal override void ApplyTransform(Transform t)
    {
        base.ApplyTransform(t);
        if (t.HasReflection) { var old = Mirrored; Changing(() => Mirrored = old); Mirrored = !old; }
    }
}

public class HostObject : Element { }

public class Wall : HostObject
{
    public WallType WallType
    {
        get => Document?.GetElement(TypeId) as WallType;
        set { var old = TypeId; Changing(() => TypeId = old); TypeId = value.Id; }
    }
    public double Width => WallType?.Width ?? 0;

    // The document's first wall type; "Unconnected Height" starts at 3 m.
    public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
    {
        if (!(curve is Line || curve is Arc)) throw new RX.ArgumentException("A wall's curve must be a bound line or arc.");
        if (!(document.GetElement(levelId) is Level)) throw new RX.ArgumentException("levelId is not the id of a level.");
        // Takes whichever wall type the document lists first. Revit's Wall.Create with this
        // signature uses the document's default wall type.
        var type = document.All.OfType<WallType>().FirstOrDefault() ?? throw new RX.InvalidOperationException("The document has no wall type.");
        var w = new Wall { TypeId = type.Id, LevelId = levelId, Category = document.Cat(OST_Walls), Renamable = false, Location = new LocationCurve(curve) };
        w.AddLength("Unconnected Height", WALL_USER_HEIGHT_PARAM, 3 / 0.3048).Check = v => (double)v > 0 ? null : "The height must be positive.";
        w.AddLength("Base Offset", WALL_BASE_OFFSET, 0);
        w.AddParam("Room Bounding", WALL_ATTR_ROOM_BOUNDING, StorageType.Integer, 1, spec: Spec.YesNo);
        w.AddParam("Structural", WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, structural ? 1 : 0, spec: Spec.YesNo);
        w.AddComputed("Length", CURVE_ELEM_LENGTH, Spec.Length, e => ((LocationCurve)e.Location).Curve.Length);
        w.AddComputed("Area", HOST_AREA_COMPUTED, Spec.Area, e => ((LocationCurve)e.Location).Curve.Length * e.get_Parameter(WALL_USER_HEIGHT_PARAM).AsDouble());
        w.AddComments();
        return document.Add(w);
    }
}

public class Floor : HostObject
{
    public FloorType FloorType => Document?.GetElement(TypeId) as FloorType;

    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        CurveLoop.CheckBoundary(profile);
        if (!(document?.GetElement(floorTypeId) is FloorType) || !(document.GetElement(levelId) is Level)) throw new RX.ArgumentException("floorTypeId or levelId is not valid.");
        var f = new Floor { TypeId = floorTypeId, LevelId = levelId, Category = document.Cat(OST_Floors), Renamable = false, Loops = profile.ToList() };
        f.AddLength("Height Offset From Level", FLOOR_HEIGHTABOVELEVEL_PARAM, 0);
        f.AddComputed("Area", HOST_AREA_COMPUTED, Spec.Area, e => LoopsArea(e.Loops));
        f.AddComments();
        return document.Add(f);
    }
}

public class RoofBase : HostObject { public RoofType RoofType => Document?.GetElement(TypeId) as RoofType; }

// Each footprint edge is a ModelCurve element (category <Sketch>) that moves and is deleted with the roof.
public class FootPrintRoof : RoofBase
{
    internal List<ElementId> Edges = new List<ElementId>();
    internal Dictionary<long, double> Slopes = new Dictionary<long, double>(), Defines = new Dictionary<long, double>();

    public bool get_DefinesSlope(ModelCurve footprintCurve) => Defines.TryGetValue(Edge(footprintCurve), out var v) && v != 0;
    public void set_DefinesSlope(ModelCurve footprintCurve, bool value) => Put(Defines, Edge(footprintCurve), value ? 1 : 0);
    // As in Revit, a slope (rise over run: 0.5 is about 26.57 degrees), not an angle in radians.
    public double get_SlopeAngle(ModelCurve footprintCurve) => Slopes.TryGetValue(Edge(footprintCurve), out var v) ? v : 0;
    public void set_SlopeAngle(ModelCurve footprintCurve, double value) => Put(Slopes, Edge(footprintCurve), value);

    public ModelCurveArrArray GetProfiles()
    {
        var loop = new ModelCurveArray();
        foreach (var mc in Edges.Select(Document.GetElement).OfType<ModelCurve>()) loop.Append(mc);
        var r = new ModelCurveArrArray();
        r.Append(loop);
        return r;
    }

    private long Edge(ModelCurve c) =>
        c != null && Edges.Contains(c.Id) ? c.Id.Value : throw new RX.ArgumentException("The curve is not an edge of this roof's footprint.");

    private void Put(Dictionary<long, double> d, long key, double value)
    {
        bool had = d.TryGetValue(key, out var old);
        Changing(() => { if (had) d[key] = old; else d.Remove(key); });
        d[key] = value;
    }

    internal override bool Movable => true; // its sketch lines move with it
    internal override void Remap(Func<ElementId, ElementId> map)
    {
        Dictionary<long, double> M(Dictionary<long, double> d) => d.ToDictionary(kv => map(new ElementId(kv.Key)).Value, kv => kv.Value);
        (Edges, Slopes, Defines) = (Edges.Select(map).ToList(), M(Slopes), M(Defines));
    }
}

public class CurveElement : Element
{
    // The curve, carrying references to this element (so GetEndPointReference works).
    public Curve GeometryCurve { get => ((LocationCurve)Location).Curve.WithRef(Id); set => ((LocationCurve)Location).Curve = value; }
}

public class DetailCurve : CurveElement { }
public class ModelCurve : CurveElement { }

public class TextNoteOptions
{
    public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
    public ElementId TypeId { get; set; }
    public HorizontalTextAlignment HorizontalAlignment { get; set; }
}

public class TextNote : Element
{
    private string _text;
    private XYZ _coord;
    /// <summary>
    /// Read-only here, so a note's text is fixed once Create sets it. In Revit, TextElement.Text
    /// can also be set on an existing note.
    /// </summary>
    public string Text => _text;
    public XYZ Coord { get => _coord; set { var old = _coord; Changing(() => _coord = old); _coord = value; } }
    public HorizontalTextAlignment HorizontalAlignment { get; internal set; }
    public TextNoteType TextNoteType => Document?.GetElement(TypeId) as TextNoteType;

    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
    {
        View.CheckDetailView(document, viewId);
        if (string.IsNullOrEmpty(text)) throw new RX.ArgumentException("The text must not be empty.");
        if (!(document.GetElement(options.TypeId) is TextNoteType)) throw new RX.ArgumentException("The TypeId is not the id of a text note type.");
        return document.Add(new TextNote { Category = document.Cat(OST_TextNotes), OwnerViewId = viewId, TypeId = options.TypeId, Renamable = false, _text = text, _coord = position, HorizontalAlignment = options.HorizontalAlignment });
    }

    internal override bool Movable => true;
    internal override void ApplyTransform(Transform t) => Coord = t.OfPoint(_coord);
    internal override IEnumerable<IList<XYZ>> Polylines() => Cross(_coord, 0.3);
}

public class FilledRegion : Element
{
    public IList<CurveLoop> GetBoundaries() => Loops.ToList();

    public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
    {
        View.CheckDetailView(document, viewId);
        CurveLoop.CheckBoundary(boundaries);
        if (!(document.GetElement(typeId) is FilledRegionType)) throw new RX.ArgumentException("typeId is not the id of a filled region type.");
        var fr = new FilledRegion { Category = document.Cat(OST_DetailComponents), OwnerViewId = viewId, TypeId = typeId, Renamable = false, Loops = boundaries.ToList() };
        fr.AddComputed("Area", HOST_AREA_COMPUTED, Spec.Area, e => LoopsArea(e.Loops));
        fr.AddComments();
        return document.Add(fr);
    }
}

public class Dimension : Element
{
    internal Line DimLine;
    internal List<Reference> Refs;
    public Curve Curve => DimLine;
    public View View => Document?.GetElement(OwnerViewId) as View;
    /// <summary>
    /// The Value property below gives a number only for two references that both carry a
    /// GlobalPoint, and null otherwise. Revit reports a value for any single-segment dimension,
    /// whatever kind of reference it measures.
    /// </summary>
    public int NumberOfSegments => Refs.Count - 1;
    // For two end-point references: their distance along the dimension line, in feet.
    public double? Value => Refs.Count == 2 && Refs.All(r => r.GlobalPoint != null) ? Math.Abs((Refs[1].GlobalPoint - Refs[0].GlobalPoint).DotProduct(DimLine.Direction)) : (double?)null;
    internal override IEnumerable<IList<XYZ>> Polylines() => new[] { DimLine.Tessellate() };
}

public class Group : Element
{
    internal List<ElementId> Members = new List<ElementId>();
    public GroupType GroupType => Document?.GetElement(TypeId) as GroupType;
    public IList<ElementId> GetMemberIds() => Members.Where(id => Document?.GetElement(id) != null).ToList();
    internal override void Remap(Func<ElementId, ElementId> map) => Members = Members.Select(map).ToList();
    internal override IEnumerable<IList<XYZ>> Polylines() => new IList<XYZ>[0];
}

public class Level : Element
{
    private double _elevation;
    public double Elevation { get => _elevation; set { var old = _elevation; Changing(() => _elevation = old); _elevation = value; } }
    /// <summary>
    /// Always equals Elevation in this stub. In Revit, Elevation is measured from the level type's
    /// elevation base, while ProjectElevation is measured from the project origin, so the two can
    /// differ.
    /// </summary>
    public double ProjectElevation => _elevation;

    // Named "Level N" with the first unused N, as Revit does.
    public static Level Create(Document document, double elevation) => document.Add(Make(document, elevation, NextName(document)));

    internal static Level Make(Document doc, double elevation, string name)
    {
        var l = new Level { _elevation = elevation, NameValue = name, Category = doc.Cat(OST_Levels) };
        l.AddParam("Elevation", LEVEL_ELEV, StorageType.Double, null, false, Spec.Length, e => ((Level)e).Elevation, (e, v) => ((Level)e).Elevation = (double)v);
        return l;
    }

    internal static string NextName(Document doc) => Enumerable.Range(1, int.MaxValue - 1).Select(i => "Level " + i).First(n => !doc.All.OfType<Level>().Any(l => l.Name == n));
    internal override bool IsNameTaken(string name) => Document.All.OfType<Level>().Any(l => l != this && l.Name == name);

}

public class Material : Element
{
    /// <summary>
    /// Can be set only inside this stub. Revit's Material.Color can also be set through the API.
    /// </summary>
    public Color Color { get; internal set; }
    internal static Material Make(Document doc, string name, Color color) => new Material { NameValue = name, Color = color, Category = doc.Cat(OST_Materials) };
    internal override bool IsNameTaken(string name) => Document.All.OfType<Material>().Any(m => m != this && m.Name == name);
}

public class FillPattern
{
    internal FillPattern(string name, FillPatternTarget target, bool solid) { Name = name; Target = target; IsSolidFill = solid; }
    public string Name { get; }
    public FillPatternTarget Target { get; }
    public bool IsSolidFill { get; }
}

public class FillPatternElement : Element
{
    internal FillPattern Pattern;
    public FillPattern GetFillPattern() => Pattern;
}

public class ProjectInfo : Element
{
    private string Get(BuiltInParameter b) => get_Parameter(b)?.AsString() ?? "";
    private void Put(BuiltInParameter b, string v) => get_Parameter(b).Set(v ?? "");
    public override string Name { get => Get(PROJECT_NAME); set => Put(PROJECT_NAME, value); } // the project name
    public string Number { get => Get(PROJECT_NUMBER); set => Put(PROJECT_NUMBER, value); }
    public string BuildingName { get => Get(PROJECT_BUILDING_NAME); set => Put(PROJECT_BUILDING_NAME, value); }
    public string Address { get => Get(PROJECT_ADDRESS); set => Put(PROJECT_ADDRESS, value); }
    public string ClientName { get => Get(CLIENT_NAME); set => Put(CLIENT_NAME, value); }
}
