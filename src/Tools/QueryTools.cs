/*
 * Registers three read-only query tools whose handlers each run on the Revit thread through
 * RevitDispatcher.RunOnRevitThread and read the active document. Each handler builds a Newtonsoft
 * JObject and returns it through ToolResult.OkJson; the element-info tool returns ToolResult.Fail
 * when the id can't be parsed or resolved. Lengths come from Revit in feet and are converted to
 * metres, rounded to three decimals. None of the handlers opens a transaction, so the model is
 * only read.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools
{
    /// <summary>Read-only tools: query elements, get info</summary>
    public static class QueryTools
    {
        /// <summary>
        /// Revit reports lengths in internal feet, so dividing by this gives metres; for example, a
        /// level at 10 ft gives 10 / 3.28084 = 3.048 m.
        /// </summary>
        private const double MetresToFeet = 3.28084;

        /// <summary>
        /// Only the tool definitions are registered here, and each schema string is parsed at this
        /// point. The handler lambdas run only when the registry later calls them with the tool's
        /// input object.
        /// </summary>
        public static void Register(ToolRegistry reg)
        {
            // ── get_project_info ──────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "get_project_info",
                Description = "Get information about the current Revit project: name, levels, active view.",
                InputSchema = JObject.Parse(@"{""type"":""object"",""properties"":{}}"),
                Handler     = (input) => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc  = uiApp.ActiveUIDocument.Document;
                    var proj = doc.ProjectInformation;

                    // Levels are sorted by elevation before Select assigns "index", so index 0 is
                    // the lowest level. Levels at -3 m, 0 m and 4 m get indices 0, 1 and 2.
                    var levels = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .Select((l, i) => new JObject
                        {
                            ["index"]     = i,
                            ["name"]      = l.Name,
                            ["elevation_m"] = Math.Round(l.Elevation / MetresToFeet, 3),
                        })
                        .ToList();

                    // If ProjectInformation or the active view is null, the fields fall back to
                    // "Untitled" or an empty string instead of failing the whole call.
                    return ToolResult.OkJson(new JObject
                    {
                        ["project_name"]  = proj?.Name ?? "Untitled",
                        ["building_name"] = proj?.BuildingName ?? "",
                        ["address"]       = proj?.Address ?? "",
                        ["active_view"]   = doc.ActiveView?.Name ?? "",
                        ["levels"]        = new JArray(levels),
                        ["level_count"]   = levels.Count,
                    });
                }),
            });

            // ── get_elements ──────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "get_elements",
                Description = "Get list of element IDs, optionally filtered by category.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""category"": {""type"": ""string"", ""description"": ""Filter: wall, floor, column, beam, roof, door, window, room, furniture, generic""},
                        ""max_results"": {""type"": ""integer"", ""description"": ""Max results (default 100)""}
                    },
                    ""required"": []
                }"),
                Handler     = (input) => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc      = uiApp.ActiveUIDocument.Document;
                    // Lower-casing lets "Wall" or "WALL" match the map keys. A missing category
                    // becomes an empty string, which matches no key.
                    var category = (input.Value<string>("category") ?? "").ToLower();
                    // If "max_results" is absent the limit is 100; a value of 0 or below makes
                    // Take return no elements.
                    int max      = input.Value<int?>("max_results") ?? 100;

                    var catMap = new Dictionary<string, BuiltInCategory>
                    {
                        ["wall"]      = BuiltInCategory.OST_Walls,
                        ["floor"]     = BuiltInCategory.OST_Floors,
                        ["column"]    = BuiltInCategory.OST_StructuralColumns,
                        ["beam"]      = BuiltInCategory.OST_StructuralFraming,
                        ["roof"]      = BuiltInCategory.OST_Roofs,
                        ["door"]      = BuiltInCategory.OST_Doors,
                        ["window"]    = BuiltInCategory.OST_Windows,
                        ["room"]      = BuiltInCategory.OST_Rooms,
                        ["furniture"] = BuiltInCategory.OST_Furniture,
                    };

                    FilteredElementCollector collector;
                    // Any category not in the map, including an empty one, falls back to every
                    // non-type element that is view-independent. This leaves out view-specific
                    // items such as annotations.
                    if (catMap.TryGetValue(category, out var builtIn))
                    {
                        collector = new FilteredElementCollector(doc)
                            .OfCategory(builtIn)
                            .WhereElementIsNotElementType();
                    }
                    else
                    {
                        collector = new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .WhereElementIsViewIndependent();
                    }

                    // Take stops the collector after max elements, so the list keeps whatever
                    // order the collector yields and is not sorted. An element with no category is
                    // reported as "Unknown".
                    var ids = collector.Take(max).Select(e => new JObject
                    {
                        ["id"]       = e.Id.ToString(),
                        ["category"] = e.Category?.Name ?? "Unknown",
                        ["name"]     = e.Name ?? "",
                    }).ToList();

                    return ToolResult.OkJson(new JObject
                    {
                        ["count"]    = ids.Count,
                        ["elements"] = new JArray(ids),
                    });
                }),
            });

            // ── get_element_info ──────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "get_element_info",
                Description = "Get detailed info about an element by ID: type, parameters, location.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string"", ""description"": ""Element ID""}
                    },
                    ""required"": [""element_id""]
                }"),
                Handler     = (input) => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc  = uiApp.ActiveUIDocument.Document;
                    var idStr = input.Value<string>("element_id") ?? "";

                    // The id must be an integer string, so "12345" is accepted while "abc" or an
                    // empty value fails before any lookup.
                    if (!int.TryParse(idStr, out int intId))
                        return ToolResult.Fail("Invalid element_id");

                    var elem = doc.GetElement(new ElementId(intId));
                    if (elem == null) return ToolResult.Fail("Element not found: " + idStr);

                    // The type name is looked up through the element's type id; when no type
                    // element comes back, "type_name" is an empty string.
                    var info = new JObject
                    {
                        ["id"]       = elem.Id.ToString(),
                        ["category"] = elem.Category?.Name ?? "Unknown",
                        ["name"]     = elem.Name ?? "",
                        ["type_name"] = doc.GetElement(elem.GetTypeId())?.Name ?? "",
                    };

                    // Location
                    if (elem.Location is LocationPoint lp)
                    {
                        // Point-based elements report all three coordinates in metres.
                        info["location"] = new JObject
                        {
                            ["type"]    = "point",
                            ["x_m"]    = Math.Round(lp.Point.X / MetresToFeet, 3),
                            ["y_m"]    = Math.Round(lp.Point.Y / MetresToFeet, 3),
                            ["z_m"]    = Math.Round(lp.Point.Z / MetresToFeet, 3),
                        };
                    }
                    else if (elem.Location is LocationCurve lc)
                    {
                        // For curve-based elements such as walls, only the X and Y of the two
                        // endpoints (indices 0 and 1) are reported; Z is dropped.
                        var s = lc.Curve.GetEndPoint(0);
                        var e = lc.Curve.GetEndPoint(1);
                        info["location"] = new JObject
                        {
                            ["type"]    = "curve",
                            ["start_x_m"] = Math.Round(s.X / MetresToFeet, 3),
                            ["start_y_m"] = Math.Round(s.Y / MetresToFeet, 3),
                            ["end_x_m"]   = Math.Round(e.X / MetresToFeet, 3),
                            ["end_y_m"]   = Math.Round(e.Y / MetresToFeet, 3),
                        };
                    }

                    // Parameters
                    var paramObj = new JObject();
                    // Only parameters that have a value and are writable are kept. The
                    // unit-formatted string is preferred, with the raw string as a fallback. If
                    // two parameters share a definition name, the later one overwrites the earlier
                    // key.
                    foreach (Parameter p in elem.GetOrderedParameters())
                    {
                        if (p.HasValue && !p.IsReadOnly)
                        {
                            var val = p.AsValueString() ?? p.AsString();
                            if (val != null) paramObj[p.Definition.Name] = val;
                        }
                    }
                    info["parameters"] = paramObj;

                    return ToolResult.OkJson(info);
                }),
            });
        }
    }
}
