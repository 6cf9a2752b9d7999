/*
 * Registers eight Revit tools with the shared ToolRegistry: six that read the active document and
 * two that change it. Each handler passes its body to RevitDispatcher.RunOnRevitThread, which
 * hands it the UIApplication; the body then reads ActiveUIDocument.Document and returns a
 * ToolResult. The read tools gather elements, categories or worksets into JObjects and return them
 * as JSON, usually with a count field. The material and visibility setters validate their input
 * first and change the document only inside their own named Transaction. Lengths are converted
 * from Revit's internal feet to metres with a shared constant.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools;

public static class AttributeTools
{
    /// <summary>
    /// Feet per metre, so dividing a Revit length in feet by it gives metres; for example 1.0 ft /
    /// 3.28084 is 0.3048 m.
    /// </summary>
    private const double MetresToFeet = 3.28084;

    public static void Register(ToolRegistry reg)
    {
        // Every read-only tool declares an empty object schema, and its handler ignores the input
        // argument.
        reg.Register(new ToolDef
        {
            Name = "list_materials",
            Description = "List all materials in the project.",
            InputSchema = JObject.Parse("""{"type":"object","properties":{}}"""),
            Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc  = uiApp.ActiveUIDocument.Document;
                // The color is written as #RRGGBB with two uppercase hex digits per channel: red
                // 255, green 128, blue 0 gives "#FF8000". A material whose Color is not valid gets
                // an empty string.
                var mats = new FilteredElementCollector(doc).OfClass(typeof(Material))
                    .Cast<Material>()
                    .Select(m => new JObject
                    {
                        ["id"]    = m.Id.ToString(),
                        ["name"]  = m.Name,
                        ["color"] = m.Color.IsValid ? $"#{m.Color.Red:X2}{m.Color.Green:X2}{m.Color.Blue:X2}" : "",
                    }).ToList();
                return ToolResult.OkJson(new JObject { ["count"] = mats.Count, ["materials"] = new JArray(mats) });
            })
        });

        reg.Register(new ToolDef
        {
            Name = "list_line_styles",
            Description = "List available line styles / graphic styles.",
            InputSchema = JObject.Parse("""{"type":"object","properties":{}}"""),
            Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc  = uiApp.ActiveUIDocument.Document;
                // Line styles are taken to be the subcategories of the built-in Lines category. If
                // that category is not found, the result is an empty list with count 0 rather than
                // a failure.
                var cat  = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                var list = new JArray();
                if (cat != null)
                    foreach (Category sub in cat.SubCategories)
                        list.Add(new JObject { ["id"] = sub.Id.ToString(), ["name"] = sub.Name });
                return ToolResult.OkJson(new JObject { ["count"] = list.Count, ["line_styles"] = list });
            })
        });

        reg.Register(new ToolDef
        {
            Name = "list_fill_patterns",
            Description = "List available fill patterns.",
            InputSchema = JObject.Parse("""{"type":"object","properties":{}}"""),
            Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                // Target is the fill pattern's target enum written as text, as returned by
                // GetFillPattern.
                var fps = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .Select(fp => new JObject
                    {
                        ["id"]     = fp.Id.ToString(),
                        ["name"]   = fp.Name,
                        ["target"] = fp.GetFillPattern().Target.ToString(),
                    }).ToList();
                return ToolResult.OkJson(new JObject { ["count"] = fps.Count, ["fill_patterns"] = new JArray(fps) });
            })
        });

        reg.Register(new ToolDef
        {
            Name = "list_worksets",
            Description = "List worksets in a workshared project.",
            InputSchema = JObject.Parse("""{"type":"object","properties":{}}"""),
            Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                // A project that is not workshared gets workshared false and an empty array, with
                // no count field, so callers must not expect count in this case.
                if (!doc.IsWorkshared)
                    return ToolResult.OkJson(new JObject { ["workshared"] = false, ["worksets"] = new JArray() });

                // Only user worksets are listed, so other workset kinds do not appear in the
                // output.
                var wsets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                    .Select(ws => new JObject { ["id"] = ws.Id.ToString(), ["name"] = ws.Name, ["is_open"] = ws.IsOpen })
                    .ToList();
                return ToolResult.OkJson(new JObject { ["workshared"] = true, ["count"] = wsets.Count, ["worksets"] = new JArray(wsets) });
            })
        });

        reg.Register(new ToolDef
        {
            Name        = "set_element_material",
            Description = "Set the material of an element by parameter.",
            InputSchema = JObject.Parse("""
                {
                    "type": "object",
                    "properties": {
                        "element_id": {"type": "string"},
                        "material_id": {"type": "string", "description": "Material element ID"}
                    },
                    "required": ["element_id", "material_id"]
                }
                """),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                // A missing or non-numeric id yields a null or unparsable string, so TryParse
                // fails before the document is touched.
                if (!int.TryParse(input.Value<string>("element_id"), out int elemId))
                    return ToolResult.Fail("Invalid element_id");
                if (!int.TryParse(input.Value<string>("material_id"), out int matId))
                    return ToolResult.Fail("Invalid material_id");

                var elem = doc.GetElement(new ElementId(elemId));
                if (elem == null) return ToolResult.Fail("Element not found");

                // Only the element's ELEM_MATERIAL_PARAM is used, so elements that carry material
                // some other way, or hold it read-only, are refused here before any transaction
                // starts.
                var param = elem.get_Parameter(BuiltInParameter.ELEM_MATERIAL_PARAM);
                if (param == null || param.IsReadOnly)
                    return ToolResult.Fail("Element does not support material assignment via parameter");

                // The using declaration disposes the transaction when the lambda returns, whether
                // it returns after Commit or on the early failure return.
                using var t = new Transaction(doc, "DorteRa: Set Material");
                t.Start();
                // The material id is not checked against existing materials before Set is called;
                // a refused Set returns here, which rolls the transaction back.
                if (!param.Set(new ElementId(matId)))
                    return ToolResult.Fail("Material not applied: " + matId);
                t.Commit();
                // On success the element id goes back as the result id.
                return ToolResult.Ok(elemId.ToString(), "Material applied");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "list_categories",
            Description = "List all model categories and their visibility status in the active view.",
            InputSchema = JObject.Parse("""{"type":"object","properties":{}}"""),
            Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc  = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;
                var list = new JArray();

                // Categories of every type are walked, and the CategoryType check below keeps only
                // model categories.
                foreach (Category? cat in doc.Settings.Categories)
                {
                    if (cat.CategoryType != CategoryType.Model) continue;
                    // Visibility is read against the document's active view, so the same call can
                    // give different results in different views.
                    bool visible = cat.get_Visible(view);
                    list.Add(new JObject
                    {
                        ["id"]      = cat.Id.ToString(),
                        ["name"]    = cat.Name,
                        ["visible"] = visible,
                    });
                }

                return ToolResult.OkJson(new JObject { ["count"] = list.Count, ["categories"] = list });
            })
        });

        reg.Register(new ToolDef
        {
            Name        = "set_category_visibility",
            Description = "Show or hide a model category in the active view.",
            InputSchema = JObject.Parse("""
                {
                    "type": "object",
                    "properties": {
                        "category_name": {"type": "string", "description": "Category name (e.g. 'Walls', 'Furniture')"},
                        "visible": {"type": "boolean", "description": "true to show, false to hide"}
                    },
                    "required": ["category_name", "visible"]
                }
                """),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc  = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;
                // A missing visible flag, or a null one, defaults to true, so the category is
                // shown.
                string catName  = input.Value<string>("category_name") ?? "";
                bool   visible  = input.Value<bool?>("visible") ?? true;

                Category? targetCat = null;
                // The name match ignores case and the first match wins. Categories of all types
                // are searched here, not only model ones.
                foreach (Category? cat in doc.Settings.Categories)
                    if (cat.Name.Equals(catName, StringComparison.OrdinalIgnoreCase))
                    { targetCat = cat; break; }

                if (targetCat == null)
                    return ToolResult.Fail($"Category not found: {catName}");

                using var t = new Transaction(doc, "DorteRa: Set Category Visibility");
                t.Start();
                // The change applies to the active view only, inside its own committed
                // transaction.
                targetCat.set_Visible(view, visible);
                t.Commit();
                // No element id applies to a category change, so the result id is an empty string.
                return ToolResult.Ok("", $"Category '{catName}' {(visible ? "shown" : "hidden")}");
            })
        });

        reg.Register(new ToolDef
        {
            Name        = "list_wall_types",
            Description = "List all wall types with their structure (compound layers).",
            InputSchema = JObject.Parse("""{"type":"object","properties":{}}"""),
            Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var types = new FilteredElementCollector(doc).OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .Select(wt =>
                    {
                        var info = new JObject
                        {
                            ["id"]       = wt.Id.ToString(),
                            ["name"]     = wt.Name,
                            ["kind"]     = wt.Kind.ToString(),
                            ["width_m"]  = Math.Round(wt.Width / MetresToFeet, 3),
                        };

                        // A wall type with no compound structure gets no layers key at all, rather
                        // than an empty array.
                        var cs = wt.GetCompoundStructure();
                        if (cs != null)
                        {
                            var layers = new JArray();
                            // Layers are written in the order GetLayers returns them, and each
                            // layer width is rounded to 4 decimals, one more than the overall
                            // width.
                            foreach (var layer in cs.GetLayers())
                            {
                                layers.Add(new JObject
                                {
                                    ["function"]    = layer.Function.ToString(),
                                    ["width_m"]     = Math.Round(layer.Width / MetresToFeet, 4),
                                    ["material_id"] = layer.MaterialId.ToString(),
                                });
                            }
                            info["layers"] = layers;
                        }

                        return info;
                    }).ToList();

                return ToolResult.OkJson(new JObject { ["count"] = types.Count, ["wall_types"] = new JArray(types) });
            })
        });
    }
}
