/*
 * Registers three level tools with the ToolRegistry: listing levels, creating one, and switching
 * the active view to a level's floor plan. Each handler passes its work to
 * RevitDispatcher.RunOnRevitThread, which supplies the UIApplication, and reads the active
 * document from it. Elevations cross the boundary in metres and are converted to and from Revit's
 * internal feet with one shared factor. The level index reported by list_levels is a zero-based
 * position in ascending elevation order.
 */
using Autodesk.Revit.DB;
using DorteRa.Revit.Core;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Tools
{
    public static class LevelTools
    {
        /// <summary>
        /// Feet per metre: multiplying converts metres to feet and dividing converts back, so 3 m
        /// becomes about 9.84252 ft.
        /// </summary>
        private const double MetresToFeet = 3.28084;

        public static void Register(ToolRegistry reg)
        {
            reg.Register(new ToolDef
            {
                Name = "list_levels",
                Description = "List all levels (stories) in the project with name, index, and elevation.",
                InputSchema = JObject.Parse("{\"type\":\"object\",\"properties\":{}}"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // Levels are sorted by elevation before Select numbers them, so index 0 is the
                    // lowest level whatever order the collector returns; each elevation is
                    // converted to metres and rounded to three places, so 9.84252 ft gives 3.0.
                    var levels = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level)).Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .Select((l, i) => new JObject
                        {
                            ["index"] = i,
                            ["id"] = l.Id.ToString(),
                            ["name"] = l.Name,
                            ["elevation_m"] = Math.Round(l.Elevation / MetresToFeet, 3)
                        })
                        .ToList();

                    // Stays empty when the active view is not a plan view, or when the plan has no
                    // associated level.
                    string currentLevel = "";
                    if (doc.ActiveView is ViewPlan plan)
                        currentLevel = plan.GenLevel?.Name ?? "";

                    return ToolResult.OkJson(new JObject
                    {
                        ["count"] = levels.Count,
                        ["current_level"] = currentLevel,
                        ["levels"] = new JArray(levels)
                    });
                })
            });

            reg.Register(new ToolDef
            {
                Name = "create_level",
                Description = "Create a new level at the specified elevation.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""name"":      {""type"": ""string"", ""description"": ""Level name (e.g. 'First Floor')""},
                        ""elevation"": {""type"": ""number"", ""description"": ""Elevation in metres""}
                    },
                    ""required"": [""name"", ""elevation""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // A missing name falls back to "New Level"; the elevation is read in metres
                    // and multiplied into feet before it reaches Level.Create.
                    string name = input.Value<string>("name") ?? "New Level";
                    double elev = input.Value<double>("elevation") * MetresToFeet;

                    // Creating and renaming the level happen inside one transaction, so both take
                    // effect together on Commit.
                    using var t = new Transaction(doc, "DorteRa: Create Level");
                    t.Start();
                    var level = Level.Create(doc, elev);
                    level.Name = name;
                    t.Commit();

                    return ToolResult.Ok(level.Id.ToString(),
                        $"Level '{name}' created at {input.Value<double>("elevation")}m");
                })
            });

            reg.Register(new ToolDef
            {
                Name = "set_active_level",
                Description = "Switch the active view to a floor plan of the specified level.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""level_index"": {""type"": ""integer"", ""description"": ""Level index (0=ground)""},
                        ""level_name"":  {""type"": ""string"", ""description"": ""Level name (alternative)""}
                    },
                    ""required"": []
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    Level? targetLevel = null;

                    // A non-empty level_name takes precedence and is matched case-insensitively
                    // against every level; only when it is absent or empty is level_index used,
                    // defaulting to 0.
                    string levelName = input.Value<string>("level_name") ?? "";
                    if (!string.IsNullOrEmpty(levelName))
                    {
                        targetLevel = new FilteredElementCollector(doc)
                            .OfClass(typeof(Level)).Cast<Level>()
                            .FirstOrDefault(l => l.Name.Equals(levelName, StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        int levelIdx = input.Value<int?>("level_index") ?? 0;
                        targetLevel = ElementTools.GetLevelByIndex(doc, levelIdx);
                    }

                    if (targetLevel == null)
                        return ToolResult.Fail("Level not found");

                    // Takes the first non-template floor plan whose generating level is the
                    // target; if several match, the collector's order decides which one is opened.
                    var plan = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                        .FirstOrDefault(v => v.GenLevel?.Id == targetLevel.Id && v.ViewType == ViewType.FloorPlan && !v.IsTemplate);

                    if (plan == null)
                        return ToolResult.Fail($"No floor plan view found for level: {targetLevel.Name}");

                    uiApp.ActiveUIDocument.ActiveView = plan;
                    return ToolResult.Ok(targetLevel.Id.ToString(), $"Switched to level '{targetLevel.Name}'");
                })
            });
        }
    }
}
