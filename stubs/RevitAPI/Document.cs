// Stand-in for Revit's API (Autodesk.Revit.DB): not Autodesk's code. The in-memory Document (elements by
// id, deletion with dependents, family loading, worksharing), FilteredElementCollector, worksets and
// ElementTransformUtils.
using static Autodesk.Revit.DB.BuiltInParameter;
using static Autodesk.Revit.DB.BuiltInCategory;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public partial class Document
{
    private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
    private long _nextId = 1000;
    private View _activeView;
    internal Transaction OpenTransaction;
    internal List<Workset> Worksets;

    internal Document(string title) { Title = title; Create = new Autodesk.Revit.Creation.Document(this); }

    public string Title { get; }
    /// <summary>
    /// This is always empty here, as for a Revit document that has never been saved, and
    /// IsFamilyDocument is always false.
    /// </summary>
    public string PathName => "";
    public bool IsFamilyDocument => false;
    public bool IsModifiable => OpenTransaction != null;
    public bool IsWorkshared => Worksets != null;
    public Settings Settings { get; } = new Settings();
    public BindingMap ParameterBindings { get; } = new BindingMap();
    public Autodesk.Revit.Creation.Document Create { get; }
    public ProjectInfo ProjectInformation => _elements.Values.OfType<ProjectInfo>().FirstOrDefault();

    // Settable here (read-only in Revit) so the stand-in's UIDocument.ActiveView can switch views.
    public View ActiveView
    {
        get => _activeView;
        set => _activeView = value == null || value.Document == this && value.IsValidObject ? value : throw new RX.ArgumentException("The view is not in this document.");
    }

    public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

    // Also deletes what depends on the elements (see Element.DependsOn); returns every deleted id.
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        if (OpenTransaction == null) throw new RX.ModificationOutsideTransactionException();
        var doomed = new SortedDictionary<long, Element>();
        var queue = new Queue<Element>(elementIds.Select(id => GetElement(id) ?? throw new RX.ArgumentException($"The element {id} does not exist in the document.")));
        while (queue.Count > 0)
        {
            var e = queue.Dequeue();
            if (doomed.ContainsKey(e.Id.Value)) continue;
            doomed[e.Id.Value] = e;
            foreach (var d in _elements.Values) if (!doomed.ContainsKey(d.Id.Value) && d.DependsOn(e)) queue.Enqueue(d);
        }
        if (_activeView != null && doomed.ContainsKey(_activeView.Id.Value)) throw new RX.ArgumentException("The active view cannot be deleted.");
        var removed = doomed.Values.ToList();
        Changing(() => removed.ForEach(e => { _elements[e.Id.Value] = e; e.IsValidObject = true; }));
        removed.ForEach(e => { _elements.Remove(e.Id.Value); e.IsValidObject = false; });
        return removed.Select(e => e.Id).ToList();
    }

    // Loads a family named after the file (no extension) with one inactive type of that name, category
    // Generic Models. False with family null when the file is missing, is not a compound file (as a
    // family file is) or the family is already loaded.
    public bool LoadFamily(string filename, out Family family)
    {
        family = null;
        var name = Path.GetFileNameWithoutExtension(filename);
        if (!File.Exists(filename) || !File.ReadAllBytes(filename).Take(8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })
            || _elements.Values.OfType<Family>().Any(f => f.Name == name)) return false;
        family = AddFamily(name, OST_GenericModel);
        // The type always gets a 1-foot width and height, and only the file's first eight bytes
        // are read; Revit takes types, category and parameters from the family file itself.
        AddSymbol(family, name, 1, 1, false);
        return true;
    }

    // Makes the document workshared, with user worksets worksetName (the default) and worksetNameGridLevel.
    public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
    {
        if (IsWorkshared || OpenTransaction != null) throw new RX.InvalidOperationException("The document is already workshared, or a transaction is open.");
        if (string.IsNullOrWhiteSpace(worksetNameGridLevel) || string.IsNullOrWhiteSpace(worksetName) || worksetName == worksetNameGridLevel)
            throw new RX.ArgumentException("The workset names must be non-empty and different.");
        Worksets = new List<Workset> { new Workset(0, worksetName, WorksetKind.UserWorkset) { IsDefaultWorkset = true }, new Workset(1, worksetNameGridLevel, WorksetKind.UserWorkset), new Workset(100, "Project Standards", WorksetKind.StandardWorkset) };
        // Worksets are made only in this call, so loaded families get no family worksets and views
        // added later get no view workset; Revit keeps both kinds in step with the model.
        Worksets.AddRange(All.OfType<View>().Where(v => !v.IsTemplate).Select((v, i) => new Workset(200 + i, $"View \"{v.ViewType}: {v.Name}\"", WorksetKind.ViewWorkset)));
    }

    internal IEnumerable<Element> All => _elements.Values;
    internal long NewId() => _nextId++;
    internal Category Cat(BuiltInCategory c) => Settings.Categories.get_Item(c);

    // Every model change comes here first: throws outside a transaction, else records its undo.
    internal void Changing(Action undo)
    {
        if (OpenTransaction == null) throw new RX.ModificationOutsideTransactionException();
        OpenTransaction.UndoLog.Add(undo);
    }

    internal T Add<T>(T e) where T : Element
    {
        Changing(() => { _elements.Remove(e.Id.Value); e.IsValidObject = false; });
        (e.Document, e.Id, e.IsValidObject) = (this, new ElementId(NewId()), true);
        foreach (var kv in ParameterBindings.Items)
            if (kv.Value is ElementBinding b && kv.Key is ExternalDefinition d && !(e is ElementType) && b.Categories.Contains(e.Category) && e.LookupParameter(d.Name) == null)
                e.Params.Add(new Parameter { Owner = e, Definition = d, StorageType = d.StorageType });
        return (T)(_elements[e.Id.Value] = e);
    }

    internal Family AddFamily(string name, BuiltInCategory category) => Add(new Family { NameValue = name, FamilyCategory = Cat(category) });

    internal void AddSymbol(Family family, string typeName, double widthFt, double heightFt, bool active)
    {
        var s = new FamilySymbol { NameValue = typeName, FamilyId = family.Id, Category = family.FamilyCategory, ActiveValue = active };
        s.AddLength("Width", FAMILY_WIDTH_PARAM, widthFt);
        s.AddLength("Height", FAMILY_HEIGHT_PARAM, heightFt);
        s.AddParam("Description", ALL_MODEL_DESCRIPTION, StorageType.String, $"{family.Name} {typeName}");
        family.SymbolIds.Add(Add(s).Id);
    }
}

// Filters are ANDed, results come in id order; as in Revit, iterating with no filter throws.
// OfClass includes subclasses.
public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _doc;
    private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();
    public FilteredElementCollector(Document document) { _doc = document; }

    // What the view shows: its own annotations, and model elements of categories not hidden in it.
    public FilteredElementCollector(Document document, ElementId viewId) : this(document)
    {
        var view = document.GetElement(viewId) as View;
        if (view == null || view.IsTemplate) throw new RX.ArgumentException($"{viewId} is not the id of a non-template view.");
        // Here, what a view shows depends only on category hiding and the owner view; unlike
        // Revit's view collector, crop region, view range, phases, view filters and hidden
        // elements play no part.
        With(e => !(e is ElementType) && (e.ViewSpecific ? e.OwnerViewId == viewId : e.Category?.CategoryType == CategoryType.Model && !view.GetCategoryHidden(e.Category.Id)));
    }

    private FilteredElementCollector With(Func<Element, bool> filter) { _filters.Add(filter); return this; }
    public FilteredElementCollector OfClass(Type type) => With(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => With(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector WhereElementIsElementType() => With(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => With(e => !(e is ElementType));
    // Drops view-specific elements (detail lines, text notes, filled regions, dimensions).
    public FilteredElementCollector WhereElementIsViewIndependent() => With(e => !e.ViewSpecific);
    public int GetElementCount() => ToElements().Count;
    public Element FirstElement() => ToElements().FirstOrDefault();

    public IList<Element> ToElements() => _filters.Count > 0 ? _doc.All.Where(e => _filters.All(f => f(e))).ToList()
        : throw new RX.InvalidOperationException("The collector does not have a filter applied. Extraction or iteration of elements is not permitted without a filter.");

    public IEnumerator<Element> GetEnumerator() => ToElements().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum WorksetKind { OtherWorksets, UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset }

public class WorksetId
{
    public WorksetId(int id) { IntegerValue = id; }
    public int IntegerValue { get; }
    public override bool Equals(object obj) => obj is WorksetId w && w.IntegerValue == IntegerValue;
    public override int GetHashCode() => IntegerValue;
    public override string ToString() => IntegerValue.ToString();
}

public class Workset
{
    internal Workset(int id, string name, WorksetKind kind) { Id = new WorksetId(id); Name = name; Kind = kind; }
    public WorksetId Id { get; }
    public string Name { get; }
    public WorksetKind Kind { get; }
    /// <summary>
    /// These are always true here; in Revit they depend on whether the workset is open locally and
    /// on who owns it.
    /// </summary>
    public bool IsOpen => true;
    public bool IsEditable => true;
    public bool IsDefaultWorkset { get; internal set; }
}

public class FilteredWorksetCollector : IEnumerable<Workset>
{
    private readonly Document _doc;
    private WorksetKind? _kind;
    public FilteredWorksetCollector(Document document) { _doc = document; }
    public FilteredWorksetCollector OfKind(WorksetKind worksetKind) { _kind = worksetKind; return this; }
    public IList<Workset> ToWorksets() => (_doc.Worksets ?? new List<Workset>()).Where(w => _kind == null || w.Kind == _kind).ToList();
    public IEnumerator<Workset> GetEnumerator() => ToWorksets().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// Moves, copies, rotates and mirrors locations (points, curves, sketch loops, levels' elevations).
// Hosted doors and windows, group members and a roof's sketch lines go along with their element.
public static class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
        Apply(Gather(document, new[] { elementToMove }), Transform.CreateTranslation(translation));

    // Returns the new ids, the copy of the given element first.
    public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
    {
        var copies = Copy(document, Gather(document, new[] { elementToCopy }));
        Apply(copies, Transform.CreateTranslation(translation));
        return copies.Select(c => c.Id).ToList();
    }

    // The axis must be vertical (rotation in plan).
    public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
    {
        if (!axis.Direction.CrossProduct(XYZ.BasisZ).IsZeroLength()) throw new RX.ArgumentException("The rotation axis must be a vertical line.");
        Apply(Gather(document, new[] { elementToRotate }), Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
    }

    // mirrorCopies false mirrors the originals; returns the ids of the mirrored elements.
    public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
    {
        var els = Gather(document, elementsToMirror);
        if (mirrorCopies) els = Copy(document, els);
        Apply(els, Transform.CreateReflection(plane));
        return els.Select(e => e.Id).ToList();
    }

    private static List<Element> Gather(Document doc, ICollection<ElementId> ids)
    {
        var list = new List<Element>();
        foreach (var id in ids)
        {
            var e = doc.GetElement(id) ?? throw new RX.ArgumentException($"The element {id} does not exist in the document.");
            if (!e.Movable) throw new RX.ArgumentException($"The element {id} cannot be moved, copied, rotated or mirrored.");
            if (!list.Contains(e)) list.Add(e);
        }
        for (int i = 0; i < list.Count; i++)
            list.AddRange(doc.All.Where(d => !list.Contains(d) && (d.HostId == list[i].Id || d.GroupId == list[i].Id || d.OwnerId == list[i].Id)).ToList());
        return list;
    }

    /// <summary>
    /// The undo recorded here does nothing, so a rollback leaves moved, rotated or mirrored
    /// elements where they ended up; in Revit a rollback puts them back.
    /// </summary>
    private static void Apply(List<Element> elements, Transform t) => elements.ForEach(e => { e.Document.Changing(() => { }); e.ApplyTransform(t); });

    private static List<Element> Copy(Document doc, List<Element> originals)
    {
        var map = new Dictionary<long, Element>();
        var copies = originals.Select(o => map[o.Id.Value] = doc.Add(o.Duplicate())).ToList();
        ElementId M(ElementId id) => map.TryGetValue(id.Value, out var c) ? c.Id : null;
        foreach (var c in copies)
        {
            (c.HostId, c.OwnerId, c.GroupId) = (M(c.HostId) ?? c.HostId, M(c.OwnerId) ?? c.OwnerId, M(c.GroupId) ?? ElementId.InvalidElementId);
            c.Remap(id => M(id) ?? id);
        }
        return copies;
    }
}
