// Stand-in for Revit's API (Autodesk.Revit.DB): not Autodesk's code; only what DorteRa calls and tests read
// back, under Revit's names. Here: ElementId, enums, Transaction (with undo), ElementSet.
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

// Compares by value (also ==, !=); ToString gives the number.
public class ElementId : IEquatable<ElementId>
{
    public ElementId(int id) { Value = id; }
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory category) { Value = (int)category; }
    public ElementId(BuiltInParameter parameterId) { Value = (int)parameterId; }
    public static ElementId InvalidElementId { get; } = new ElementId(-1);
    public long Value { get; }
    public int IntegerValue => (int)Value;
    internal bool IsValid => Value != -1;
    public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

// Like Revit's, it does not override ToString: read TypeId.
public class ForgeTypeId
{
    public ForgeTypeId(string typeId = "") { TypeId = typeId ?? ""; }
    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;
    public override bool Equals(object obj) => obj is ForgeTypeId f && f.TypeId == TypeId;
    public override int GetHashCode() => TypeId.GetHashCode();
}

// The data type of length parameters; other specs are not told apart here.
public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
}

public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -2000011, OST_Windows = -2000014, OST_Doors = -2000023, OST_Floors = -2000032, OST_Roofs = -2000035,
    OST_Ceilings = -2000038, OST_SketchLines = -2000045, OST_Lines = -2000051, OST_Furniture = -2000080,
    OST_IOSModelGroups = -2000095, OST_IOSDetailGroups = -2000096, OST_Stairs = -2000120, OST_GenericModel = -2000151,
    OST_Rooms = -2000160, OST_Levels = -2000240, OST_Dimensions = -2000260, OST_Views = -2000279, OST_TextNotes = -2000300,
    OST_Materials = -2000700, OST_StructuralFraming = -2001320, OST_StructuralColumns = -2001330, OST_Planting = -2001360,
    OST_DetailComponents = -2002000, OST_ProjectInformation = -2003101,
}

public enum BuiltInParameter
{
    INVALID = -1,
    /// <summary>
    /// Only the first member is given a value here, and the rest count up from it one by one, so
    /// their integers are not the values Revit gives the same names.
    /// </summary>
    ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_DESCRIPTION, ELEM_MATERIAL_PARAM, CURVE_ELEM_LENGTH, HOST_AREA_COMPUTED,
    WALL_USER_HEIGHT_PARAM, WALL_BASE_OFFSET, WALL_ATTR_ROOM_BOUNDING, WALL_STRUCTURAL_SIGNIFICANT, WALL_ATTR_WIDTH_PARAM,
    FLOOR_HEIGHTABOVELEVEL_PARAM, FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, ROOF_ATTR_DEFAULT_THICKNESS_PARAM,
    INSTANCE_SILL_HEIGHT_PARAM, INSTANCE_HEAD_HEIGHT_PARAM, FAMILY_WIDTH_PARAM, FAMILY_HEIGHT_PARAM, ROOM_NAME, ROOM_NUMBER,
    ROOM_AREA, LEVEL_ELEV, TEXT_SIZE, TEXT_FONT, PROJECT_NAME, PROJECT_NUMBER, PROJECT_ADDRESS, PROJECT_BUILDING_NAME, CLIENT_NAME,
}

public enum StorageType { None, Integer, Double, String, ElementId }
public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, DraftingView = 10, Section = 117 }
public enum ViewFamily { Invalid, FloorPlan, CeilingPlan, ThreeDimensional, Section, Elevation, Drafting, Sheet, Schedule }
public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
public enum FillPatternTarget { Drafting, Model }
public enum HorizontalTextAlignment { Left, Center, Right }
public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

// One open transaction per document. Each model change made while it is open records how to undo
// itself; RollBack, or Dispose without Commit, undoes them newest first.
public class Transaction : IDisposable
{
    private readonly Document _doc;
    private string _name;
    private TransactionStatus _status;
    internal readonly List<Action> UndoLog = new List<Action>();

    public Transaction(Document document, string name = null) { _doc = document ?? throw new RX.ArgumentNullException("document"); _name = name; }
    public TransactionStatus GetStatus() => _status;
    public TransactionStatus Start(string name) { _name = name; return Start(); }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized) throw new RX.InvalidOperationException("The transaction has already been started.");
        if (string.IsNullOrEmpty(_name)) throw new RX.InvalidOperationException("A transaction needs a non-empty name.");
        if (_doc.OpenTransaction != null) throw new RX.InvalidOperationException("Another transaction is already open in the document.");
        _doc.OpenTransaction = this;
        return _status = TransactionStatus.Started;
    }

    /// <summary>
    /// Commit here only ends the transaction and drops the undo log; unlike Revit's Commit, no
    /// regeneration or failure processing runs.
    /// </summary>
    public TransactionStatus Commit() { End(); UndoLog.Clear(); return _status = TransactionStatus.Committed; }

    public TransactionStatus RollBack()
    {
        End();
        for (int i = UndoLog.Count - 1; i >= 0; i--) UndoLog[i]();
        UndoLog.Clear();
        return _status = TransactionStatus.RolledBack;
    }

    public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }

    private void End()
    {
        if (_status != TransactionStatus.Started) throw new RX.InvalidOperationException("The transaction is not started, or has ended.");
        _doc.OpenTransaction = null;
    }
}

public class ElementSet : IEnumerable<Element>
{
    private readonly List<Element> _items = new List<Element>();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
    public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
