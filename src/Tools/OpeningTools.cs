/*
 * Registers create_door and create_window, which differ only in the built-in category and the
 * label they hand to the shared CreateOpening helper. CreateOpening checks the wall ID and level,
 * picks a family type of that category, and then, inside one Transaction, places an instance
 * hosted by the wall at the given point. Windows also get their sill height set before the commit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools;

public static class OpeningTools
{
    private const double MetresToFeet = 3.28084;

    public static void Register(ToolRegistry reg)
    {
        reg.Register(new ToolDef
        {
            Name        = "create_door",
            Description = "Create a door in an existing wall. Position in metres along the wall.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""wall_id"": {""type"": ""string"", ""description"": ""Wall element ID""},
                        ""x"": {""type"": ""number"", ""description"": ""X position (metres)""},
                        ""y"": {""type"": ""number"", ""description"": ""Y position (metres)""},
                        ""width""  : {""type"": ""number"", ""description"": ""Door width (metres, default 0.9)""},
                        ""height"" : {""type"": ""number"", ""description"": ""Door height (metres, default 2.1)""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""wall_id"", ""x"", ""y""]
                }"),
            Handler = input => CreateOpening(input, BuiltInCategory.OST_Doors, "Door")
        });

        reg.Register(new ToolDef
        {
            Name        = "create_window",
            Description = "Create a window in an existing wall. Position in metres.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""wall_id"": {""type"": ""string"", ""description"": ""Wall element ID""},
                        ""x"": {""type"": ""number"", ""description"": ""X position (metres)""},
                        ""y"": {""type"": ""number"", ""description"": ""Y position (metres)""},
                        ""width""  : {""type"": ""number"", ""description"": ""Window width (metres, default 1.2)""},
                        ""height"" : {""type"": ""number"", ""description"": ""Window height (metres, default 1.2)""},
                        ""sill""   : {""type"": ""number"", ""description"": ""Sill height (metres, default 0.9)""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""wall_id"", ""x"", ""y""]
                }"),
            Handler = input => CreateOpening(input, BuiltInCategory.OST_Windows, "Window")
        });
    }

    /// <summary>
    /// typeName names the transaction and appears in the messages, lowercased in the not-found
    /// error, for example "No window family found".
    /// </summary>
    private static ToolResult CreateOpening(JObject input, BuiltInCategory category, string typeName)
    {
        return RevitDispatcher.RunOnRevitThread(uiApp =>
        {
            var doc = uiApp.ActiveUIDocument.Document;
            var wallId = input.Value<string>("wall_id") ?? "";

            // The wall ID must parse as an int and resolve to a Wall; either failure returns
            // before any transaction starts, so the document stays untouched.
            if (!int.TryParse(wallId, out var wid))
                return ToolResult.Fail($"Invalid wall_id: {wallId}");

            var wall = doc.GetElement(new ElementId(wid)) as Wall;
            if (wall is null) return ToolResult.Fail($"Wall not found: {wallId}");

            var x = input.Value<double>("x") * MetresToFeet;
            var y = input.Value<double>("y") * MetresToFeet;
            var levelIdx = input.Value<int?>("level_index") ?? 0;
            var level = ElementTools.GetLevelByIndex(doc, levelIdx);

            // Unlike place_family_instance, a missing level is an error here, because the level is
            // passed to NewFamilyInstance along with the host wall.
            if (level is null) return ToolResult.Fail("Level not found");

            // Find a door/window family type
            var sym = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(category)
                .FirstOrDefault() as FamilySymbol;

            // The first symbol of the category in collector order is taken, so which door or
            // window type appears depends on what is loaded, not on the input.
            if (sym is null)
                return ToolResult.Fail($"No {typeName.ToLower()} family found");

            using var tx = new Transaction(doc, $"DorteRa: Create {typeName}");
            tx.Start();

            // Activation edits the document, so it must come after tx.Start.
            if (!sym.IsActive) sym.Activate();

            var pt = new XYZ(x, y, level.Elevation);
            // X and Y are in feet and Z is the level's elevation; this overload hosts the instance
            // in the given wall on the given level.
            var instance = doc.Create.NewFamilyInstance(pt, sym, wall, level, StructuralType.NonStructural);

            // Set sill height for windows
            if (category == BuiltInCategory.OST_Windows)
            {
                // A missing sill defaults to 0.9 m, written as 2.952756 ft; if the instance has no
                // sill-height parameter, the ?. skips the write and no error is reported.
                var sillM = input.Value<double?>("sill") ?? 0.9;
                var param = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                param?.Set(sillM * MetresToFeet);
            }

            // Disposing the transaction after Commit leaves the changes in place; an exception
            // before this point rolls back the placement.
            tx.Commit();
            return ToolResult.Ok(instance.Id.ToString(), $"{typeName} created");
        });
    }
}
