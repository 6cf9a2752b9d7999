/*
 * Registers five tools with a ToolRegistry, each made of a name, a description, a JSON input
 * schema and a handler that returns a ToolResult. select_typology scores entries from an index
 * fetched over HTTP, or from the built-in FallbackIndex, and returns the highest scorer.
 * apply_typology_skeleton downloads a family file into the temp folder, then loads it and places
 * one instance at the origin. get_design_snapshot counts elements and lists room areas.
 * adapt_typology only echoes the requested operations back as queued, and polish_plan rounds
 * straight wall endpoints to a plan grid. Handlers that read or change the model run inside
 * RevitDispatcher.RunOnRevitThread, while HTTP calls block on .Result before any dispatch.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;
using DorteRa.Revit.Http;

namespace DorteRa.Revit.Tools
{
    /// <summary>
    /// Typology tools — best-match typology, download from Supabase +
    /// apply skeleton, snapshot, adapt, polish.
    /// </summary>
    public static class TypologyTools
    {
        // ── Supabase endpoint ────────────────────────────────────
        private static string SupabaseUrl => LocalStorage.LoadSettings().StorageUrl + "/typologies/";
        /// <summary>
        /// Converts metres into Revit's internal feet; polish_plan is the only user, so its default
        /// 0.05 m grid becomes 0.164042 ft.
        /// </summary>
        private const double MetresToFeet = 3.28084;

        /// <summary>
        /// Adds the tools to the given registry one after another and returns nothing; each handler
        /// later receives the caller's JSON input object.
        /// </summary>
        public static void Register(ToolRegistry reg)
        {
            // ══════════════════════════════════════════════════════
            // Typology selection
            // ══════════════════════════════════════════════════════
            reg.Register(new ToolDef
            {
                Name = "select_typology",
                Description = "Find the best matching typology for a user brief.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""bedrooms"":  {""type"": ""integer""},
                        ""bathrooms"": {""type"": ""integer""},
                        ""stories"":   {""type"": ""integer""},
                        ""style"":     {""type"": ""string""},
                        ""area_sqm"":  {""type"": ""number""},
                        ""has_garage"": {""type"": ""boolean""}
                    },
                    ""required"": [""bedrooms""]
                }"),
                Handler = input =>
                {
                    // Fetch index with fallback
                    JArray index;
                    // Any exception from the request or from parsing, including a body that is not
                    // a JSON array, falls through to the built-in index, so scoring always has
                    // candidates.
                    try
                    {
                        // Blocks this thread until the response arrives; a failure surfaces as an
                        // exception that the bare catch below absorbs.
                        var resp = DorteRaHttp.GetAsync(SupabaseUrl + "index.json").Result;
                        // A non-success status also selects the fallback instead of failing the
                        // tool.
                        index = resp.Ok ? JArray.Parse(resp.Body) : FallbackIndex;
                    }
                    catch
                    {
                        index = FallbackIndex;
                    }

                    // Missing values default to 2 bedrooms, 1 bathroom and 1 storey, even though
                    // the schema marks bedrooms as required.
                    int bedrooms = input.Value<int?>("bedrooms") ?? 2;
                    int bathrooms = input.Value<int?>("bathrooms") ?? 1;
                    int stories = input.Value<int?>("stories") ?? 1;
                    // Lower-cased here and at the entry side so the style substring test ignores
                    // case.
                    string style = (input.Value<string>("style") ?? "").ToLower();
                    // An area of 0, the default, switches the area criterion off entirely.
                    double area = input.Value<double?>("area_sqm") ?? 0;

                    JToken best = null;
                    // Starts below any reachable score (minimum 0), so the first entry always
                    // becomes the provisional best.
                    int bestScore = -1;

                    foreach (var entry in index)
                    {
                        // Points per entry: exact bedrooms 3 or off-by-one 1, bathrooms 2, stories
                        // 2, style 1, area in range 2, for a maximum of 10.
                        int score = 0;
                        if (entry.Value<int>("bedrooms") == bedrooms)
                            score += 3;
                        else if (Math.Abs(entry.Value<int>("bedrooms") - bedrooms) == 1)
                            score += 1;

                        if (entry.Value<int>("bathrooms") == bathrooms) score += 2;
                        if (entry.Value<int>("stories") == stories) score += 2;
                        if (!string.IsNullOrEmpty(style))
                        {
                            string entryStyle = (entry.Value<string>("style") ?? "").ToLower();
                            // Matches when the entry's style contains the brief's text, so "mod"
                            // matches "modern".
                            if (entryStyle.Contains(style)) score += 1;
                        }
                        if (area > 0)
                        {
                            // The range is read as a two-element [min, max] array and both bounds
                            // are inclusive; an entry without an array range gets no area points.
                            var range = entry["sqm_range"] as JArray;
                            if (range != null && area >= range[0].Value<double>()
                                              && area <= range[1].Value<double>())
                                score += 2;
                        }

                        // Strictly greater, so on a tie the entry appearing earlier in the index
                        // wins.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = entry;
                        }
                    }

                    // A best score under 2 counts as no match; with the fallback, a brief of 6
                    // bedrooms, 4 bathrooms and 3 stories scores only 1 (villa_5bed, off by one
                    // bedroom). best is null only for an empty index.
                    if (best == null || bestScore < 2)
                        return ToolResult.OkJson(new JObject
                        {
                            ["match"] = false,
                            ["message"] = "No suitable typology found. Use manual element creation."
                        });

                    // Returns the whole index entry, so the caller can pass its name on to
                    // apply_typology_skeleton. Worked case: 3 bedrooms, 2 bathrooms, 1 storey, 100
                    // sqm scores family_3bed 3+2+2+2=9, against 3 for compact_2bed and large_4bed.
                    return ToolResult.OkJson(new JObject
                    {
                        ["match"] = true,
                        ["typology"] = best,
                        ["score"] = bestScore,
                    });
                },
            });

            // ══════════════════════════════════════════════════════
            // Apply typology skeleton
            // ══════════════════════════════════════════════════════
            reg.Register(new ToolDef
            {
                Name = "apply_typology_skeleton",
                Description = "Download and place a typology skeleton model into the project.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""typology_name"": {""type"": ""string""}
                    },
                    ""required"": [""typology_name""]
                }"),
                Handler = input =>
                {
                    // The name becomes both a URL path segment and part of the temp file name.
                    string name = input.Value<string>("typology_name") ?? "";
                    if (string.IsNullOrEmpty(name))
                        return ToolResult.Fail("Typology name required");

                    // The name is inserted into the path exactly as given.
                    string rfaUrl = SupabaseUrl + name + "/model.rfa";

                    // Download to temp file
                    string tempDir = Path.GetFullPath(Path.GetTempPath());
                    // The trailing separator keeps the prefix test below from accepting a sibling
                    // folder whose name merely starts with the temp folder's name.
                    if (!tempDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        tempDir += Path.DirectorySeparatorChar;
                    // GetFullPath resolves any ".." segments inside the name, so a path climbing
                    // out of the temp folder ends up outside it.
                    string tempPath = Path.GetFullPath(Path.Combine(tempDir, "typology_" + name + ".rfa"));
                    // Compared case-insensitively; any resolved path outside the temp folder is
                    // refused before anything is downloaded or written.
                    if (!tempPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                        return ToolResult.Fail("Invalid typology name: " + name);
                    try
                    {
                        // The download runs on the calling thread, before any work is handed to
                        // Revit.
                        var resp = DorteRaHttp.GetAsync(rfaUrl).Result;
                        // A non-success status fails the tool without creating the file.
                        if (!resp.Ok)
                            return ToolResult.Fail("Typology skeleton not found: " + name);
                        // Overwrites an earlier download for the same name, so the newest model is
                        // the one loaded.
                        File.WriteAllBytes(tempPath, resp.Bytes);
                    }
                    catch (Exception ex)
                    {
                        // Network and file-write exceptions alike become a failed result carrying
                        // only the exception message.
                        return ToolResult.Fail("Download failed: " + ex.Message);
                    }

                    // Model changes are marshalled onto Revit's thread; the lambda captures
                    // tempPath and name.
                    return RevitDispatcher.RunOnRevitThread(uiApp =>
                    {
                        var doc = uiApp.ActiveUIDocument.Document;
                        // The using declaration disposes the transaction on every return path,
                        // including the rollback branches.
                        using var txn = new Transaction(doc, "DorteRa: Apply Typology");
                        txn.Start();

                        bool loaded = doc.LoadFamily(tempPath, out var family);
                        // Fails only when LoadFamily reports false and also returns no family
                        // object; if either a success flag or a family came back, the code
                        // continues.
                        if (!loaded && family == null)
                        {
                            txn.RollBack();
                            return ToolResult.Fail("Failed to load typology skeleton");
                        }

                        var symIds = family.GetFamilySymbolIds();
                        // FirstOrDefault yields null for an empty symbol set, which is why null is
                        // checked alongside the invalid id.
                        var symId = symIds.FirstOrDefault();
                        if (symId == null || symId == ElementId.InvalidElementId)
                        {
                            txn.RollBack();
                            return ToolResult.Fail("No symbols in typology skeleton");
                        }

                        var sym = doc.GetElement(symId) as FamilySymbol;
                        // Revit requires a family symbol to be active before instances of it can
                        // be created.
                        if (!sym.IsActive) sym.Activate();

                        // The skeleton is placed at the project origin as a non-structural
                        // instance.
                        var instance = doc.Create.NewFamilyInstance(
                            XYZ.Zero, sym,
                            StructuralType.NonStructural);
                        txn.Commit();

                        // The returned data is the new instance's element id.
                        return ToolResult.Ok(instance.Id.ToString(),
                            "Typology skeleton placed: " + name);
                    });
                },
            });

            // ══════════════════════════════════════════════════════
            // Design snapshot
            // ══════════════════════════════════════════════════════
            reg.Register(new ToolDef
            {
                Name = "get_design_snapshot",
                Description = "Get a snapshot of the current design: element counts, rooms, bounding box, area.",
                InputSchema = JObject.Parse(@"{""type"":""object"",""properties"":{}}"),
                Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    // Only reads the model, so no transaction is opened.
                    var doc = uiApp.ActiveUIDocument.Document;

                    // Each count uses a fresh collector restricted to placed elements (no types);
                    // GetElementCount counts without building an element list.
                    int wallCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    int floorCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    int doorCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Doors)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    int windowCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Windows)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    int roomCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    var rooms = new JArray();
                    // A separate query over the same category supplies the per-room list, with
                    // each element cast to Room.
                    foreach (Room room in new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType())
                    {
                        rooms.Add(new JObject
                        {
                            ["name"] = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                            ["area_sqm"] = Math.Round(room.Area / 10.7639111056, 1),
                        });
                    }

                    return ToolResult.OkJson(new JObject
                    {
                        ["counts"] = new JObject
                        {
                            ["walls"] = wallCount,
                            ["floors"] = floorCount,
                            ["doors"] = doorCount,
                            ["windows"] = windowCount,
                            ["rooms"] = roomCount,
                        },
                        ["rooms"] = rooms,
                    });
                }),
            });

            // ══════════════════════════════════════════════════════
            // Adapt typology
            // ══════════════════════════════════════════════════════
            reg.Register(new ToolDef
            {
                Name = "adapt_typology",
                Description = "Adapt the current design with operations: scale_to_sqm, mirror, add_room, resize_room.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""operations"": {""type"": ""array"", ""items"": {""type"": ""object"",
                            ""properties"": {
                                ""op"": {""type"": ""string"", ""description"": ""Operation: scale_to_sqm, mirror, add_room, add_garage, resize_room""},
                                ""params"": {""type"": ""object""}
                            }}}
                    },
                    ""required"": [""operations""]
                }"),
                Handler = input =>
                {
                    // The operations value must be a non-empty array; anything else fails
                    // immediately.
                    var ops = input["operations"] as JArray;
                    if (ops == null || ops.Count == 0)
                        return ToolResult.Fail("No operations specified");

                    var results = new JArray();
                    // Nothing in the model changes: each operation is echoed with status "queued",
                    // its params are ignored, and a missing op name becomes an empty string.
                    foreach (var op in ops)
                    {
                        var opType = op.Value<string>("op") ?? "";
                        results.Add(new JObject { ["op"] = opType, ["status"] = "queued" });
                    }

                    // The queued count always equals the number of operations received.
                    return ToolResult.OkJson(new JObject
                    {
                        ["operations_queued"] = results.Count,
                        ["operations"] = results,
                        ["message"] = "Adaptation operations queued. Execute them with element creation/modification tools.",
                    });
                },
            });

            // ══════════════════════════════════════════════════════
            // Polish plan (snap walls to grid)
            // ══════════════════════════════════════════════════════
            reg.Register(new ToolDef
            {
                Name = "polish_plan",
                Description = "Snap all wall endpoints to a grid for clean geometry.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""grid_size_m"": {""type"": ""number"", ""description"": ""Grid size in metres (default 0.05)""}
                    },
                    ""required"": []
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // Missing grid_size_m means 0.05 m, converted to feet for comparison with
                    // Revit coordinates.
                    double gridSize = (input.Value<double?>("grid_size_m") ?? 0.05) * MetresToFeet;
                    int snapped = 0;

                    // All wall edits share one transaction and are committed together.
                    using (var txn = new Transaction(doc, "DorteRa: Polish Plan"))
                    {
                        txn.Start();

                        // ToList materialises the walls before any location is edited, so changing
                        // geometry cannot disturb the enumeration.
                        var walls = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Walls)
                            .WhereElementIsNotElementType()
                            .Cast<Wall>()
                            .ToList();

                        foreach (var wall in walls)
                        {
                            // Walls without a curve location, or whose curve is not a straight
                            // line (arcs, for example), are skipped.
                            if (!(wall.Location is LocationCurve lc)) continue;
                            if (!(lc.Curve is Line line)) continue;

                            var pt1 = line.GetEndPoint(0);
                            var pt2 = line.GetEndPoint(1);
                            var snapPt1 = SnapToGrid(pt1, gridSize);
                            var snapPt2 = SnapToGrid(pt2, gridSize);

                            // Rewrites a wall only when at least one endpoint actually moves
                            // beyond Revit's default tolerance, so snapped counts only changed
                            // walls.
                            if (!snapPt1.IsAlmostEqualTo(pt1) || !snapPt2.IsAlmostEqualTo(pt2))
                            {
                                try
                                {
                                    // Replacing the location curve moves the wall; any exception,
                                    // such as both ends snapping to the same point, leaves that
                                    // wall unchanged and uncounted.
                                    lc.Curve = Line.CreateBound(snapPt1, snapPt2);
                                    snapped++;
                                }
                                catch { }
                            }
                        }

                        // Committed even when nothing snapped.
                        txn.Commit();
                    }

                    // The message repeats the grid size in metres, re-read from the input rather
                    // than taken from the converted value.
                    return ToolResult.Ok("", snapped + " walls snapped to grid (" + (input.Value<double?>("grid_size_m") ?? 0.05) + "m)");
                }),
            });
        }

        // ── Helpers ──────────────────────────────────────────────
        private static readonly JArray FallbackIndex = JArray.Parse(@"[
            {""name"":""compact_2bed"",""bedrooms"":2,""bathrooms"":1,""stories"":1,""style"":""modern"",""sqm_range"":[60,90],""has_garage"":false},
            {""name"":""family_3bed"",""bedrooms"":3,""bathrooms"":2,""stories"":1,""style"":""traditional"",""sqm_range"":[90,130],""has_garage"":true},
            {""name"":""large_4bed"",""bedrooms"":4,""bathrooms"":2,""stories"":2,""style"":""modern"",""sqm_range"":[130,200],""has_garage"":true},
            {""name"":""studio_1bed"",""bedrooms"":1,""bathrooms"":1,""stories"":1,""style"":""minimal"",""sqm_range"":[30,55],""has_garage"":false},
            {""name"":""villa_5bed"",""bedrooms"":5,""bathrooms"":3,""stories"":2,""style"":""luxury"",""sqm_range"":[200,350],""has_garage"":true}
        ]");

        /// <summary>
        /// Snaps only X and Y to the nearest grid multiple and keeps Z, so walls stay on their
        /// level.
        /// </summary>
        private static XYZ SnapToGrid(XYZ pt, double gridSize)
        {
            // Example with a 0.164042 ft grid: X = 1.0 gives 1.0/0.164042 = 6.096, rounded to 6,
            // then 0.984252 ft. Math.Round's default rounds midpoints to even, so 2.5 grid steps
            // becomes 2.
            return new XYZ(
                Math.Round(pt.X / gridSize) * gridSize,
                Math.Round(pt.Y / gridSize) * gridSize,
                pt.Z);
        }
    }
}
