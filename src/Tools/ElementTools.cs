/*
 * Registers five model-building tools with a ToolRegistry: wall, floor, column, beam and roof.
 * Each tool has a name, a description and a JSON input schema, and its handler runs through
 * RevitDispatcher.RunOnRevitThread against the active document. Every handler reads metre values
 * from the JSON input and multiplies them by the metre-to-feet factor. It resolves a level through
 * GetLevelByIndex and returns a Fail message early when the level or a needed type is missing. The
 * element is then created inside its own transaction, committed, and its element id is returned as
 * text through ToolResult.Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools
{
    /// <summary>
    /// Besides the conversion constant the class keeps no fields, so each handler call queries the
    /// document afresh for levels and types.
    /// </summary>
    public static class ElementTools
    {
        // ── Helpers ───────────────────────────────────────────────────────
        private const double MetresToFeet = 3.28084;

        public static void Register(ToolRegistry reg)
        {
            // ── create_wall ───────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "create_wall",
                Description = "Create a straight wall between two points. Coordinates in metres.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""start_x"": {""type"": ""number"", ""description"": ""Start X (metres)""},
                        ""start_y"": {""type"": ""number"", ""description"": ""Start Y (metres)""},
                        ""end_x"":   {""type"": ""number"", ""description"": ""End X (metres)""},
                        ""end_y"":   {""type"": ""number"", ""description"": ""End Y (metres)""},
                        ""height"":  {""type"": ""number"", ""description"": ""Wall height (metres, default 3.0)""},
                        ""thickness"":{""type"": ""number"", ""description"": ""Wall thickness (metres, default 0.3)""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (0=ground, default 0)""}
                    },
                    ""required"": [""start_x"", ""start_y"", ""end_x"", ""end_y""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc   = uiApp.ActiveUIDocument.Document;
                    // Revit stores lengths in feet, so every metre input is scaled by 3.28084
                    // before use; a start_x of 5 becomes about 16.404 ft.
                    double sx = input.Value<double>("start_x") * MetresToFeet;
                    double sy = input.Value<double>("start_y") * MetresToFeet;
                    double ex = input.Value<double>("end_x")   * MetresToFeet;
                    double ey = input.Value<double>("end_y")   * MetresToFeet;
                    // A missing height falls back to 3.0 m, which becomes about 9.843 ft.
                    double h  = (input.Value<double?>("height") ?? 3.0) * MetresToFeet;
                    // Multiplying a nullable keeps null when thickness is absent, so the type
                    // change below is skipped and the wall keeps the type Wall.Create gives it.
                    double? th = input.Value<double?>("thickness") * MetresToFeet;
                    // Index 0 is the lowest level by elevation, whatever its name.
                    int lvl   = input.Value<int?>("level_index") ?? 0;

                    var level = GetLevelByIndex(doc, lvl);
                    if (level == null) return ToolResult.Fail($"Level not found at index {lvl}");

                    // The location line lies at z 0 whatever the level's elevation; the level id
                    // passed to Wall.Create sets the wall's base level.
                    var line = Line.CreateBound(new XYZ(sx, sy, 0), new XYZ(ex, ey, 0));

                    using var tx = new Transaction(doc, "DorteRa: Create Wall");
                    tx.Start();
                    // The last argument false makes a non-structural wall, and this overload takes
                    // no height, so height is set afterwards; the null-conditional skips the set
                    // if the wall has no user height parameter.
                    var wall = Wall.Create(doc, line, level.Id, false);
                    wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(h);
                    // A thickness takes the basic wall type of that width, else a one-layer copy
                    // of the wall's type at that width.
                    if (th != null && Math.Abs(wall.Width - th.Value) > 1e-6)
                    {
                        // Looks for an existing basic wall type whose width matches the wanted
                        // thickness within 1e-6 ft; the Kind test skips stacked and curtain types.
                        var wallType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                            .FirstOrDefault(t => t.Kind == WallKind.Basic && Math.Abs(t.Width - th.Value) < 1e-6);
                        if (wallType == null)
                        {
                            // The copy is named after the thickness in millimetres: 0.2 m is
                            // 0.656168 ft, and dividing by 3.28084 and multiplying by 1000 gives
                            // the name DorteRa 200mm.
                            wallType = (WallType)wall.WallType.Duplicate($"DorteRa {th / MetresToFeet * 1000:0.#}mm");
                            // The copied type's layers are replaced by one structural layer as
                            // thick as requested, with no material assigned.
                            wallType.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(
                                MaterialFunctionAssignment.Structure, th.Value, ElementId.InvalidElementId));
                        }
                        // Swapping the type is what changes the wall's width, and doing it before
                        // Commit keeps it in the same transaction as the creation.
                        wall.WallType = wallType;
                    }
                    tx.Commit();
                    return ToolResult.Ok($"{wall.Id}", "Wall created");
                })
            });

            // ── create_floor ──────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "create_floor",
                Description = "Create a rectangular floor slab. Coordinates in metres.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""x"": {""type"": ""number"", ""description"": ""Origin X (metres)""},
                        ""y"": {""type"": ""number"", ""description"": ""Origin Y (metres)""},
                        ""width"":  {""type"": ""number"", ""description"": ""Width in X (metres)""},
                        ""height"": {""type"": ""number"", ""description"": ""Depth in Y (metres)""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""x"", ""y"", ""width"", ""height""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    double x = input.Value<double>("x")      * MetresToFeet;
                    double y = input.Value<double>("y")      * MetresToFeet;
                    // Width runs along X and height along Y, so height here is a plan depth, not a
                    // vertical size.
                    double w = input.Value<double>("width")  * MetresToFeet;
                    double h = input.Value<double>("height") * MetresToFeet;
                    int lvl  = input.Value<int?>("level_index") ?? 0;

                    var level = GetLevelByIndex(doc, lvl);
                    if (level == null) return ToolResult.Fail("Level not found");

                    // The four edges join head to tail; for x 1, y 2, width 4 and height 3 metres
                    // the corners are (1,2), (5,2), (5,5) and (1,5) in metres, each converted to
                    // feet.
                    var curveLoop = new CurveLoop();
                    curveLoop.Append(Line.CreateBound(new XYZ(x,     y,     0), new XYZ(x + w, y,     0)));
                    curveLoop.Append(Line.CreateBound(new XYZ(x + w, y,     0), new XYZ(x + w, y + h, 0)));
                    curveLoop.Append(Line.CreateBound(new XYZ(x + w, y + h, 0), new XYZ(x,     y + h, 0)));
                    curveLoop.Append(Line.CreateBound(new XYZ(x,     y + h, 0), new XYZ(x,     y,     0)));

                    // Takes whichever floor type the collector yields first; no thickness or name
                    // is chosen.
                    var floorType = new FilteredElementCollector(doc)
                        .OfClass(typeof(FloorType))
                        .FirstOrDefault() as FloorType;
                    if (floorType == null) return ToolResult.Fail("No floor type found");

                    using var tx = new Transaction(doc, "DorteRa: Create Floor");
                    tx.Start();
                    // The outline goes in as a single loop with no openings, and the level id sets
                    // the level the slab belongs to.
                    var floor = Floor.Create(doc,
                        new List<CurveLoop> { curveLoop },
                        floorType.Id,
                        level.Id);
                    tx.Commit();
                    return ToolResult.Ok($"{floor.Id}", "Floor created");
                })
            });

            // ── create_column ─────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "create_column",
                Description = "Create a structural column at a point. Coordinates in metres.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""x"": {""type"": ""number""},
                        ""y"": {""type"": ""number""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""x"", ""y""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    double x = input.Value<double>("x") * MetresToFeet;
                    double y = input.Value<double>("y") * MetresToFeet;
                    int lvl  = input.Value<int?>("level_index") ?? 0;

                    var level = GetLevelByIndex(doc, lvl);
                    if (level == null) return ToolResult.Fail("Level not found");

                    // Takes the first family symbol in the structural columns category, whatever
                    // family it belongs to.
                    var colSymbol = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .FirstOrDefault() as FamilySymbol;
                    if (colSymbol == null) return ToolResult.Fail("No column family found");

                    using var tx = new Transaction(doc, "DorteRa: Create Column");
                    tx.Start();
                    // A symbol must be active before an instance can be made from it, and
                    // activating it changes the document, so it runs inside the transaction.
                    if (!colSymbol.IsActive) colSymbol.Activate();
                    // The point is set at the level's elevation so the column base sits on that
                    // level.
                    var col = doc.Create.NewFamilyInstance(
                        new XYZ(x, y, level.Elevation),
                        colSymbol, level, StructuralType.Column);
                    tx.Commit();
                    return ToolResult.Ok($"{col.Id}", "Column created");
                })
            });

            // ── create_beam ───────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "create_beam",
                Description = "Create a structural beam between two points. Coordinates in metres.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""start_x"": {""type"": ""number""}, ""start_y"": {""type"": ""number""},
                        ""end_x"":   {""type"": ""number""}, ""end_y"":   {""type"": ""number""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""start_x"", ""start_y"", ""end_x"", ""end_y""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    double sx = input.Value<double>("start_x") * MetresToFeet;
                    double sy = input.Value<double>("start_y") * MetresToFeet;
                    double ex = input.Value<double>("end_x")   * MetresToFeet;
                    double ey = input.Value<double>("end_y")   * MetresToFeet;
                    int lvl   = input.Value<int?>("level_index") ?? 0;

                    var level = GetLevelByIndex(doc, lvl);
                    if (level == null) return ToolResult.Fail("Level not found");

                    // Uses the same first-found rule as columns, but for structural framing
                    // symbols.
                    var beamSymbol = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .FirstOrDefault() as FamilySymbol;
                    if (beamSymbol == null) return ToolResult.Fail("No beam family found");

                    // Both beam ends are raised to the level's elevation so the beam lies flat at
                    // that level.
                    double lvlElev = level.Elevation;
                    var line = Line.CreateBound(new XYZ(sx, sy, lvlElev), new XYZ(ex, ey, lvlElev));

                    using var tx = new Transaction(doc, "DorteRa: Create Beam");
                    tx.Start();
                    if (!beamSymbol.IsActive) beamSymbol.Activate();
                    var beam = doc.Create.NewFamilyInstance(line, beamSymbol, level, StructuralType.Beam);
                    tx.Commit();
                    return ToolResult.Ok($"{beam.Id}", "Beam created");
                })
            });

            // ── create_roof ───────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "create_roof",
                Description = "Create a roof from a footprint polygon. Points as array of {x,y} in metres.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""points"": {""type"": ""array"", ""items"": {""type"": ""object"",
                            ""properties"": {""x"":{""type"":""number""}, ""y"":{""type"":""number""}},
                            ""required"": [""x"",""y""]}},
                        ""slope"": {""type"": ""number"", ""description"": ""Slope in degrees (default 30)""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""points""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    int lvl = input.Value<int?>("level_index") ?? 0;

                    var level = GetLevelByIndex(doc, lvl);
                    if (level == null) return ToolResult.Fail("Level not found");

                    // The cast yields null when points is absent or not an array; fewer than three
                    // points cannot enclose a footprint. The level is checked before this, so a
                    // bad level index is reported first.
                    var pointsArr = input["points"] as JArray;
                    if (pointsArr == null || pointsArr.Count < 3)
                        return ToolResult.Fail("Need at least 3 points");

                    var roofType = new FilteredElementCollector(doc)
                        .OfClass(typeof(RoofType))
                        .FirstOrDefault() as RoofType;
                    if (roofType == null) return ToolResult.Fail("No roof type found");

                    var profileArr = new CurveArray();
                    // Each point links to the next, and the modulo closes the polygon: with three
                    // points the edges are 0→1, 1→2 and 2→0, so the caller need not repeat the
                    // first point.
                    for (int i = 0; i < pointsArr.Count; i++)
                    {
                        var cur  = pointsArr[i];
                        var next = pointsArr[(i + 1) % pointsArr.Count];
                        profileArr.Append(Line.CreateBound(
                            new XYZ(cur.Value<double>("x") * MetresToFeet,
                                    cur.Value<double>("y") * MetresToFeet,
                                    level.Elevation),
                            new XYZ(next.Value<double>("x") * MetresToFeet,
                                    next.Value<double>("y") * MetresToFeet,
                                    level.Elevation)));
                    }

                    using var tx = new Transaction(doc, "DorteRa: Create Roof");
                    tx.Start();
                    // The out parameter returns the model curves made for the footprint edges, and
                    // slopes are set on those curves, not on the input lines.
                    var roof   = doc.Create.NewFootPrintRoof(profileArr, level, roofType, out var curves);
                    // A missing slope falls back to 30 degrees.
                    double slopeDeg = input.Value<double?>("slope") ?? 30.0;
                    // Every edge is marked as slope-defining, so the roof rises from all sides at
                    // one angle; 30 degrees goes in as tan 30° ≈ 0.577, a rise of 0.577 ft per
                    // foot of run.
                    foreach (ModelCurve mc in curves)
                    {
                        roof.set_DefinesSlope(mc, true);
                        // Revit takes the slope as rise over run, so degrees go in as a tangent.
                        roof.set_SlopeAngle(mc, Math.Tan(slopeDeg * Math.PI / 180.0));
                    }
                    tx.Commit();
                    return ToolResult.Ok($"{roof.Id}", "Roof created");
                })
            });
        }

        // Helper — get level by index (sorted by elevation, ascending)
        internal static Level GetLevelByIndex(Document doc, int index)
        {
            // Levels are sorted by elevation ascending, so the index counts from the lowest level:
            // with levels at -3, 0 and 10 ft, index 0 is the one at -3 ft and index 1 the one at
            // 0. A negative or too-large index returns null, which every handler turns into a
            // Fail.
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
            return (index >= 0 && index < levels.Count) ? levels[index] : null;
        }
    }
}
