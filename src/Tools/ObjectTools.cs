/*
 * Registers three tools that work on family types in the active Revit document: a name search,
 * placement of one instance, and a dump of one type's parameters. Each tool pairs a JSON input
 * schema with a handler that passes a lambda to RevitDispatcher.RunOnRevitThread, reads its
 * arguments from the input JObject and builds a ToolResult. The search returns element IDs as
 * strings, and the other two tools parse those strings back, so search_families is the usual first
 * call. Only placement opens a Transaction; the other two only read.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools;

public static class ObjectTools
{
    /// <summary>
    /// Revit stores lengths internally in feet, so metre inputs are multiplied by this: 2 m becomes
    /// 6.56168 ft.
    /// </summary>
    private const double MetresToFeet = 3.28084;

    public static void Register(ToolRegistry reg)
    {
        reg.Register(new ToolDef
        {
            Name = "search_families",
            Description = "Search loaded families/types by name substring. Returns matching family symbols.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""query"": {""type"": ""string"", ""description"": ""Search term (case-insensitive)""},
                        ""category"": {""type"": ""string"", ""description"": ""Optional category filter: furniture, doors, windows, columns, generic""},
                        ""max_results"": {""type"": ""integer"", ""description"": ""Max results (default 20)""}
                    },
                    ""required"": [""query""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                // Lowercased so the match below ignores case; an absent query becomes empty, and
                // because every string contains the empty string, every type then matches up to
                // the limit.
                var query = (input.Value<string>("query") ?? "").ToLower();
                // Defaults to 20; a value of 0 or less makes Take return no results.
                var max = input.Value<int?>("max_results") ?? 20;
                // A missing or unknown category leaves the search unfiltered.
                var catMap = new Dictionary<string, BuiltInCategory>
                {
                    ["furniture"] = BuiltInCategory.OST_Furniture,
                    ["doors"]     = BuiltInCategory.OST_Doors,
                    ["windows"]   = BuiltInCategory.OST_Windows,
                    ["columns"]   = BuiltInCategory.OST_StructuralColumns,
                    ["generic"]   = BuiltInCategory.OST_GenericModel,
                };
                // The category is lowercased before lookup, so "Doors" and "doors" both select
                // OST_Doors; a false hasCategory turns off the category filter below.
                var hasCategory = catMap.TryGetValue((input.Value<string>("category") ?? "").ToLower(), out var category);

                // Both filters run before Take, so the limit counts matches rather than scanned
                // types. When a category is given, a type with no Category is dropped, because
                // null never equals the built ElementId. The query is tested against both names,
                // so "desk" finds type "Desk 1500" and also any type of family "Office Desk".
                var symbols = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(fs => !hasCategory || fs.Category?.Id == new ElementId(category))
                    .Where(fs => fs.Family.Name.ToLower().Contains(query)
                              || fs.Name.ToLower().Contains(query))
                    .Take(max)
                    .ToList();

                var arr = new JArray();
                foreach (var s in symbols)
                {
                    // The ID goes out as a string, the form the other tools parse back; a type
                    // without a category reports "Unknown".
                    arr.Add(new JObject
                    {
                        ["id"]          = s.Id.ToString(),
                        ["family_name"] = s.Family.Name,
                        ["type_name"]   = s.Name,
                        ["category"]    = s.Category?.Name ?? "Unknown"
                    });
                }
                return ToolResult.OkJson(new JObject { ["count"] = arr.Count, ["results"] = arr });
            })
        });

        reg.Register(new ToolDef
        {
            Name = "place_family_instance",
            Description = "Place a family instance at a point. Use search_families first to get the ID.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""family_type_id"": {""type"": ""string"", ""description"": ""FamilySymbol element ID from search_families""},
                        ""name"": {""type"": ""string"", ""description"": ""Family name (alternative to ID — searches and uses first match)""},
                        ""x"": {""type"": ""number"", ""description"": ""X position (metres)""},
                        ""y"": {""type"": ""number"", ""description"": ""Y position (metres)""},
                        ""rotation"": {""type"": ""number"", ""description"": ""Rotation in degrees (default 0)""},
                        ""level_index"": {""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""x"", ""y""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                // Coordinates arrive in metres and become feet; rotation arrives in degrees and
                // becomes radians, so 90 gives π/2 ≈ 1.5708.
                var x = input.Value<double>("x") * MetresToFeet;
                var y = input.Value<double>("y") * MetresToFeet;
                var rot = (input.Value<double?>("rotation") ?? 0) * Math.PI / 180.0;
                var levelIdx = input.Value<int?>("level_index") ?? 0;

                var level = ElementTools.GetLevelByIndex(doc, levelIdx);

                // Find family symbol
                FamilySymbol? symbol = null;
                var idStr = input.Value<string>("family_type_id") ?? "";
                // The numeric ID is tried first; if it does not parse, or names an element that is
                // not a FamilySymbol, symbol stays null and the name lookup runs instead.
                if (!string.IsNullOrEmpty(idStr) && int.TryParse(idStr, out var fid))
                {
                    symbol = doc.GetElement(new ElementId(fid)) as FamilySymbol;
                }
                if (symbol is null)
                {
                    var name = (input.Value<string>("name") ?? "").ToLower();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Case-insensitive substring match on family or type name; the first
                        // symbol the collector yields is used.
                        symbol = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .Cast<FamilySymbol>()
                            .FirstOrDefault(fs => fs.Family.Name.ToLower().Contains(name)
                                               || fs.Name.ToLower().Contains(name));
                    }
                }
                if (symbol is null)
                    return ToolResult.Fail("Family type not found. Use search_families to find available types.");

                using var tx = new Transaction(doc, "DorteRa: Place Family");
                tx.Start();
                // Revit requires an active symbol before placing an instance of it, and activation
                // edits the document, so it must follow tx.Start.
                if (!symbol.IsActive) symbol.Activate();

                // Z is the level's elevation, or 0 when no level is found for the index, so
                // placement goes ahead without a level.
                var pt = new XYZ(x, y, level?.Elevation ?? 0);
                var instance = doc.Create.NewFamilyInstance(pt, symbol, StructuralType.NonStructural);

                // Angles under 0.001 rad (about 0.057°) count as no rotation and skip the extra
                // edit; otherwise the instance turns about a vertical line through its placement
                // point, counterclockwise seen from above for positive values.
                if (Math.Abs(rot) > 0.001)
                {
                    var axis = Line.CreateBound(pt, pt + XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(doc, instance.Id, axis, rot);
                }

                // If any step above throws, Commit is never reached and disposing the transaction
                // through using rolls back both activation and placement.
                tx.Commit();
                return ToolResult.Ok(instance.Id.ToString(),
                    $"Placed {symbol.Family.Name} : {symbol.Name}");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "get_family_properties",
            Description = "Get type parameters and properties of a family symbol.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""family_type_id"": {""type"": ""string"", ""description"": ""FamilySymbol element ID""}
                    },
                    ""required"": [""family_type_id""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var idStr = input.Value<string>("family_type_id") ?? "";
                if (!int.TryParse(idStr, out var id))
                    return ToolResult.Fail("Invalid family_type_id");

                var symbol = doc.GetElement(new ElementId(id)) as FamilySymbol;
                if (symbol is null) return ToolResult.Fail("Family type not found");

                var props = new JObject();
                // Parameters without a value are skipped. Each value is Revit's display string
                // with units if there is one, else the raw string, else the raw double as text. A
                // later parameter with the same name overwrites an earlier one in the JObject.
                foreach (Parameter p in symbol.GetOrderedParameters())
                {
                    if (!p.HasValue) continue;
                    props[p.Definition.Name] = p.AsValueString() ?? p.AsString() ?? p.AsDouble().ToString();
                }

                return ToolResult.OkJson(new JObject
                {
                    ["family_name"] = symbol.Family.Name,
                    ["type_name"]   = symbol.Name,
                    ["category"]    = symbol.Category?.Name ?? "",
                    ["parameters"]  = props
                });
            })
        });
    }
}
