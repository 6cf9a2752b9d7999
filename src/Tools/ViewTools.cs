/*
 * Registers six view-related tools with the tool registry; each handler is marshalled to the Revit
 * thread through RevitDispatcher.RunOnRevitThread and works on the active UI document's document.
 * Handlers that change the model wrap their edits in a single named Transaction, while listing and
 * view switching run without one. The two build-phase tools form a pair. prepare_build_phases dims
 * every element of the mapped categories in the active view through element overrides, and
 * reveal_build_phase clears those overrides cumulatively. Both rely on the same category-to-phase
 * table and on the same view staying active between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools
{
    public static class ViewTools
    {
        /// <summary>
        /// Adds each tool's name, description, JSON input schema and handler to reg; a handler's
        /// body runs only when that handler is invoked, not while the tools are being registered.
        /// </summary>
        public static void Register(ToolRegistry reg)
        {
            // ----- list_views -----
            reg.Register(new ToolDef
            {
                Name = "list_views",
                Description = "List all views in the project (floor plans, sections, 3D, etc.).",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""type_filter"": {""type"": ""string"", ""description"": ""Optional: floorplan, section, elevation, 3d, sheet, schedule""}
                    },
                    ""required"": []
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // A missing filter becomes an empty string, which the check further down
                    // treats as no filter at all.
                    // ViewType.ThreeD's name reads "threed", so the schema's "3d" is spelled that way.
                    string typeFilter = (input.Value<string>("type_filter") ?? "").ToLower().Replace("3d", "threed");

                    // Gathers every View element, drops view templates, and turns each into a JSON
                    // record. The type field holds the ViewType enum name, and is_active compares
                    // the view's id with the active view's id.
                    var views = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.View))
                        .Cast<Autodesk.Revit.DB.View>()
                        .Where(v => !v.IsTemplate)
                        .Select(v => new JObject
                        {
                            ["id"] = v.Id.ToString(),
                            ["name"] = v.Name,
                            ["type"] = v.ViewType.ToString(),
                            ["is_active"] = v.Id == doc.ActiveView.Id
                        })
                        .ToList();

                    // The filter is a case-insensitive substring test on the ViewType name, not an
                    // exact match, so "sheet" matches DrawingSheet and "plan" would match both
                    // FloorPlan and CeilingPlan. It runs after the records are built, so the count
                    // below covers only the views that pass it.
                    if (!string.IsNullOrEmpty(typeFilter))
                        views = views.Where(v => v.Value<string>("type").ToLower().Contains(typeFilter)).ToList();

                    return ToolResult.OkJson(new JObject
                    {
                        ["count"] = views.Count,
                        ["active_view"] = doc.ActiveView.Name,
                        ["views"] = new JArray(views)
                    });
                })
            });

            // ----- create_view (plan view) -----
            reg.Register(new ToolDef
            {
                Name = "create_view",
                Description = "Create a new floor plan view for a level.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""name"": {""type"": ""string"", ""description"": ""View name""},
                        ""level_index"": {""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""name""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // Both inputs fall back to defaults, so a call without a name still produces a
                    // view named "New View" on level index 0.
                    string viewName = input.Value<string>("name") ?? "New View";
                    int levelIndex = input.Value<int?>("level_index") ?? 0;

                    // A level index that ElementTools.GetLevelByIndex cannot resolve ends the call
                    // here, before any transaction starts.
                    var level = ElementTools.GetLevelByIndex(doc, levelIndex);
                    if (level == null) return ToolResult.Fail("Level not found");

                    // Takes the first view family type in the FloorPlan family; when a project has
                    // several floor plan types, which one is used depends on the collector's
                    // order.
                    var vft = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
                    if (vft == null) return ToolResult.Fail("No floor plan view family type found");

                    // ViewPlan.Create and the rename must happen inside an open transaction. If
                    // either throws, for example because another view already has that name,
                    // Commit is never reached, and disposing the started transaction rolls both
                    // steps back.
                    using var tx = new Transaction(doc, "DorteRa: Create View");
                    tx.Start();
                    var view = ViewPlan.Create(doc, vft.Id, level.Id);
                    view.Name = viewName;
                    tx.Commit();

                    return ToolResult.Ok(view.Id.ToString(), "View '" + viewName + "' created");
                })
            });

            // ----- activate_view -----
            reg.Register(new ToolDef
            {
                Name = "activate_view",
                Description = "Switch to a view by its ID or name.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""view_id"": {""type"": ""string"", ""description"": ""View element ID""},
                        ""view_name"": {""type"": ""string"", ""description"": ""View name (alternative)""}
                    },
                    ""required"": []
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    View view = null;

                    // The id path is tried first and needs a string that parses as an int. An id
                    // that resolves to a non-view element yields null through the as cast, and the
                    // lookup then falls through to the view name.
                    string viewId = input.Value<string>("view_id") ?? "";
                    if (!string.IsNullOrEmpty(viewId) && int.TryParse(viewId, out int id))
                        view = doc.GetElement(new ElementId(id)) as View;

                    if (view == null)
                    {
                        string viewName = input.Value<string>("view_name") ?? "";
                        // Name matching ignores case and returns the first match the collector
                        // yields.
                        if (!string.IsNullOrEmpty(viewName))
                            view = new FilteredElementCollector(doc)
                                .OfClass(typeof(Autodesk.Revit.DB.View))
                                .Cast<Autodesk.Revit.DB.View>()
                                .FirstOrDefault(v => v.Name.Equals(viewName, StringComparison.OrdinalIgnoreCase));
                    }

                    if (view == null) return ToolResult.Fail("View not found");

                    // This is a UI change of the open view, so it runs outside any transaction.
                    uiApp.ActiveUIDocument.ActiveView = view;
                    return ToolResult.Ok(view.Id.ToString(), "Switched to view: " + view.Name);
                })
            });

            // ----- set_graphic_override -----
            reg.Register(new ToolDef
            {
                Name = "set_graphic_override",
                Description = "Set graphic overrides for an element in the active view (color, transparency).",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""},
                        ""color_r"": {""type"": ""integer"", ""description"": ""Red (0-255)""},
                        ""color_g"": {""type"": ""integer"", ""description"": ""Green (0-255)""},
                        ""color_b"": {""type"": ""integer"", ""description"": ""Blue (0-255)""},
                        ""transparency"": {""type"": ""integer"", ""description"": ""Transparency (0-100)""},
                        ""halftone"": {""type"": ""boolean"", ""description"": ""Apply halftone""}
                    },
                    ""required"": [""element_id""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    var view = doc.ActiveView;

                    int eid;
                    // element_id arrives as a string, and anything that is not a plain integer is
                    // rejected before a transaction opens.
                    if (!int.TryParse(input.Value<string>("element_id"), out eid))
                        return ToolResult.Fail("Invalid element_id");

                    // Starts from an empty settings object, so only the properties set below are
                    // overridden. SetElementOverrides replaces the element's whole override, so
                    // any earlier override on that element in this view that is not repeated here
                    // is dropped.
                    var ogs = new OverrideGraphicSettings();

                    int? r = input.Value<int?>("color_r");
                    int? g = input.Value<int?>("color_g");
                    int? b = input.Value<int?>("color_b");
                    // Colour is applied only when all three channels are given. The byte casts are
                    // unchecked, so out-of-range values wrap rather than clamp: 300 becomes 44 and
                    // -1 becomes 255. The same colour goes to projection lines and to the surface
                    // foreground pattern.
                    if (r.HasValue && g.HasValue && b.HasValue)
                    {
                        var color = new Color((byte)r.Value, (byte)g.Value, (byte)b.Value);
                        ogs.SetProjectionLineColor(color);
                        ogs.SetSurfaceForegroundPatternColor(color);
                    }

                    int? transparency = input.Value<int?>("transparency");
                    // Transparency is passed straight through; the schema's 0-100 range is not
                    // enforced here.
                    if (transparency.HasValue) ogs.SetSurfaceTransparency(transparency.Value);

                    bool? halftone = input.Value<bool?>("halftone");
                    if (halftone.HasValue) ogs.SetHalftone(halftone.Value);

                    using var tx = new Transaction(doc, "DorteRa: Set Graphic Override");
                    tx.Start();
                    // The override targets the view that was active when the handler started, so
                    // switching views between calls changes which view receives it.
                    view.SetElementOverrides(new ElementId(eid), ogs);
                    tx.Commit();

                    return ToolResult.Ok(eid.ToString(), "Graphic override applied");
                })
            });

            // ----- prepare_build_phases -----
            reg.Register(new ToolDef
            {
                Name = "prepare_build_phases",
                Description = "Classify all elements into 8 build phase groups and hide them for staged reveal.",
                InputSchema = JObject.Parse(@"{""type"":""object"",""properties"":{}}"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // All overrides go to whichever view is active when the tool runs, and
                    // reveal_build_phase must later run with that same view active to undo them.
                    var view = doc.ActiveView;

                    // Phase groupings
                    var phaseCategories = new Dictionary<BuiltInCategory, int>
                    {
                        [BuiltInCategory.OST_Walls] = 1,
                        [BuiltInCategory.OST_Floors] = 2,
                        [BuiltInCategory.OST_Roofs] = 3,
                        [BuiltInCategory.OST_StructuralColumns] = 1,     // Shell
                        [BuiltInCategory.OST_StructuralFraming] = 1,     // Shell
                        [BuiltInCategory.OST_Doors] = 4,                 // Openings
                        [BuiltInCategory.OST_Windows] = 4,               // Openings
                        [BuiltInCategory.OST_Stairs] = 5,
                        [BuiltInCategory.OST_Rooms] = 6,
                        [BuiltInCategory.OST_Furniture] = 8,
                        [BuiltInCategory.OST_Planting] = 7,
                    };

                    // Sized 9 so a phase number indexes it directly; slot 0 is never used.
                    var counts = new int[9];

                    using var tx = new Transaction(doc, "DorteRa: Prepare Build Phases");
                    tx.Start();

                    foreach (var kvp in phaseCategories)
                    {
                        // The collector searches the whole document, not just the active view, so
                        // instances outside this view are still given an override and counted.
                        var elements = new FilteredElementCollector(doc)
                            .OfCategory(kvp.Key).WhereElementIsNotElementType().ToList();

                        // Elements are dimmed with halftone plus full surface transparency. This
                        // is an element override rather than a hide, which lets reveal_build_phase
                        // undo it by writing an empty override.
                        var hideSettings = new OverrideGraphicSettings();
                        hideSettings.SetHalftone(true);
                        hideSettings.SetSurfaceTransparency(100);

                        foreach (var el in elements)
                        {
                            view.SetElementOverrides(el.Id, hideSettings);
                            // Counts from different categories add into the shared phase slot, so
                            // 10 walls and 4 structural columns give phase_1 a count of 14.
                            counts[kvp.Value]++;
                        }
                    }

                    tx.Commit();

                    var result = new JObject();
                    // Reports every phase from 1 to 8, even those whose count is zero.
                    for (int i = 1; i <= 8; i++)
                        result["phase_" + i] = counts[i];

                    return ToolResult.OkJson(new JObject
                    {
                        ["message"] = "Build phases prepared — all elements hidden",
                        ["phase_counts"] = result
                    });
                })
            });

            // ----- reveal_build_phase -----
            reg.Register(new ToolDef
            {
                Name = "reveal_build_phase",
                Description = "Reveal one build phase (1-8) or all (0). Must call prepare_build_phases first.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""phase"": {""type"": ""integer"", ""description"": ""Phase to reveal (1-8), or 0 to show all""}
                    },
                    ""required"": [""phase""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    var view = doc.ActiveView;
                    // A missing phase defaults to 0, which reveals everything.
                    int phase = input.Value<int?>("phase") ?? 0;

                    // Must match the table in prepare_build_phases so that each phase number
                    // clears the same categories that were dimmed.
                    var phaseCategories = new Dictionary<BuiltInCategory, int>
                    {
                        [BuiltInCategory.OST_Walls] = 1,
                        [BuiltInCategory.OST_Floors] = 2,
                        [BuiltInCategory.OST_Roofs] = 3,
                        [BuiltInCategory.OST_StructuralColumns] = 1,
                        [BuiltInCategory.OST_StructuralFraming] = 1,
                        [BuiltInCategory.OST_Doors] = 4,
                        [BuiltInCategory.OST_Windows] = 4,
                        [BuiltInCategory.OST_Stairs] = 5,
                        [BuiltInCategory.OST_Rooms] = 6,
                        [BuiltInCategory.OST_Furniture] = 8,
                        [BuiltInCategory.OST_Planting] = 7,
                    };

                    int revealed = 0;

                    using var tx = new Transaction(doc, "DorteRa: Reveal Phase " + phase);
                    tx.Start();

                    // An empty OverrideGraphicSettings clears the element's overrides in this view
                    // entirely. It therefore also removes any colour, transparency or halftone set
                    // earlier through set_graphic_override.
                    var clearSettings = new OverrideGraphicSettings();

                    foreach (var kvp in phaseCategories)
                    {
                        // Reveal is cumulative: phase 3 clears phases 1, 2 and 3, which covers
                        // walls, structural columns and framing, floors and roofs. A phase above
                        // 8, such as 9, clears every category, and a negative phase clears none.
                        if (phase == 0 || kvp.Value <= phase)
                        {
                            var elements = new FilteredElementCollector(doc)
                                .OfCategory(kvp.Key).WhereElementIsNotElementType().ToList();
                            foreach (var el in elements)
                            {
                                view.SetElementOverrides(el.Id, clearSettings);
                                // revealed counts every element cleared in this call, including
                                // elements from earlier phases that may already have been shown.
                                revealed++;
                            }
                        }
                    }

                    tx.Commit();

                    // Slot 0 is a placeholder so that phase numbers index the names directly; any
                    // phase outside 1-8 is labelled "All".
                    string[] phaseNames = { "", "Shell", "Floors", "Roof", "Openings", "Circulation", "Zones", "Exterior", "Furniture" };
                    string phaseName = phase >= 1 && phase <= 8 ? phaseNames[phase] : "All";

                    return ToolResult.Ok("", "Revealed phase " + phase + " (" + phaseName + ") — " + revealed + " elements shown");
                })
            });
        }
    }
}
