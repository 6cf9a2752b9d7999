/*
 * Registers four parameter tools over the active Revit document: reading an element's parameters,
 * writing one of them, reading the parameters of its type, and listing parameter bindings.
 * Elements are addressed by numeric ID strings parsed with int.TryParse, and each handler fails
 * early with a message on a bad ID or a missing element. Reads build a JObject keyed by parameter
 * name, where a repeated name keeps the last value. Only set_element_property opens a Transaction,
 * and it converts metre input to feet for lengths.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools;

public static class PropertyTools
{
    /// <summary>
    /// Used only when writing Length parameters: 3 m is stored as 9.84252 ft.
    /// </summary>
    private const double MetresToFeet = 3.28084;

    public static void Register(ToolRegistry reg)
    {
        reg.Register(new ToolDef
        {
            Name        = "get_element_properties",
            Description = "Get all readable parameters of an element.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""}
                    },
                    ""required"": [""element_id""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var idStr = input.Value<string>("element_id") ?? "";
                if (!int.TryParse(idStr, out var id))
                    return ToolResult.Fail("Invalid element_id");

                var element = doc.GetElement(new ElementId(id));
                if (element is null) return ToolResult.Fail("Element not found");

                var props = new JObject();
                // Values are formatted by storage type: strings raw, integers as plain numbers,
                // doubles as Revit's unit-formatted string when one exists and otherwise the raw
                // internal value, and ElementId parameters as the referenced ID. Parameters whose
                // storage type matches no case, or whose string is null, are left out.
                foreach (Parameter p in element.GetOrderedParameters())
                {
                    if (!p.HasValue) continue;
                    string? val = null;
                    switch (p.StorageType)
                    {
                        case StorageType.String:  val = p.AsString(); break;
                        case StorageType.Integer: val = p.AsInteger().ToString(); break;
                        case StorageType.Double:  val = p.AsValueString() ?? p.AsDouble().ToString(); break;
                        case StorageType.ElementId: val = p.AsElementId().ToString(); break;
                    }
                    if (val is not null) props[p.Definition.Name] = val;
                }

                // element_id echoes the parsed int, not the input text, so "0042" comes back as
                // "42".
                return ToolResult.OkJson(new JObject
                {
                    ["element_id"] = id.ToString(),
                    ["category"]   = element.Category?.Name ?? "",
                    ["parameters"] = props
                });
            })
        });

        reg.Register(new ToolDef
        {
            Name        = "set_element_property",
            Description = "Set a specific parameter value on an element.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""},
                        ""parameter_name"": {""type"": ""string""},
                        ""value"": {""description"": ""New value""}
                    },
                    ""required"": [""element_id"", ""parameter_name"", ""value""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var idStr = input.Value<string>("element_id") ?? "";
                if (!int.TryParse(idStr, out var id))
                    return ToolResult.Fail("Invalid element_id");

                var element = doc.GetElement(new ElementId(id));
                if (element is null) return ToolResult.Fail("Element not found");

                var paramName = input.Value<string>("parameter_name") ?? "";
                // The lookup goes by the parameter's display name; a missing or read-only
                // parameter fails before the transaction starts, so nothing is opened.
                var param = element.LookupParameter(paramName);
                if (param is null) return ToolResult.Fail($"Parameter not found: {paramName}");
                if (param.IsReadOnly) return ToolResult.Fail($"Parameter is read-only: {paramName}");

                using var tx = new Transaction(doc, "DorteRa: Set Property");
                tx.Start();

                // The value token is converted to match the parameter's storage type; a length is
                // given in metres and written in feet, any other double as given, in internal units.
                var valToken = input["value"];
                switch (param.StorageType)
                {
                    case StorageType.String:  param.Set(valToken.Value<string>() ?? ""); break;
                    case StorageType.Integer: param.Set(valToken.Value<int>()); break;
                    // For a Length parameter, 2.5 is written as 8.2021 ft; any other data type
                    // skips the scaling.
                    case StorageType.Double:  param.Set(valToken.Value<double>() * (param.Definition.GetDataType() == SpecTypeId.Length ? MetresToFeet : 1)); break;
                    // This return comes after tx.Start; with no Commit, disposal through using
                    // rolls the transaction back, so the document is left as it was.
                    default: return ToolResult.Fail($"Unsupported storage type for parameter: {paramName}");
                }

                tx.Commit();
                return ToolResult.Ok(id.ToString(), $"Property '{paramName}' set");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "get_type_properties",
            Description = "Get type parameters of an element's type.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""}
                    },
                    ""required"": [""element_id""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var idStr = input.Value<string>("element_id") ?? "";
                if (!int.TryParse(idStr, out var id))
                    return ToolResult.Fail("Invalid element_id");

                var element = doc.GetElement(new ElementId(id));
                if (element is null) return ToolResult.Fail("Element not found");

                // The type is a separate element; InvalidElementId marks an element that has none,
                // which is reported as a failure.
                var typeId = element.GetTypeId();
                if (typeId == ElementId.InvalidElementId)
                    return ToolResult.Fail("Element has no type");

                var typeEl = doc.GetElement(typeId);
                var props  = new JObject();
                foreach (Parameter p in typeEl.GetOrderedParameters())
                {
                    if (!p.HasValue) continue;
                    // Only the formatted value or the raw string is kept; unlike
                    // get_family_properties there is no raw-double fallback, so a parameter with
                    // neither is left out.
                    var val = p.AsValueString() ?? p.AsString();
                    if (val is not null) props[p.Definition.Name] = val;
                }

                return ToolResult.OkJson(new JObject
                {
                    ["type_name"]  = typeEl.Name,
                    ["type_id"]    = typeId.ToString(),
                    ["parameters"] = props
                });
            })
        });

        reg.Register(new ToolDef
        {
            Name        = "list_shared_parameters",
            Description = "List shared parameter definitions in the project.",
            InputSchema = JObject.Parse(@"{""type"":""object"",""properties"":{}}"),
            Handler = _ => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc  = uiApp.ActiveUIDocument.Document;
                // ParameterBindings maps each bound Definition to its binding; the iterator's Key
                // is the definition, so every definition bound in the document is listed.
                var defs = doc.ParameterBindings.ForwardIterator();
                var arr  = new JArray();
                while (defs.MoveNext())
                {
                    var def = defs.Key;
                    var entry = new JObject { ["name"] = def.Name };
                    try
                    {
                        // Reflection lets one build read the group through GetGroupTypeId where
                        // that method exists and fall back to the ParameterGroup property where it
                        // does not. A type identifier object shows its TypeId.
                        var groupMethod = def.GetType().GetMethod("GetGroupTypeId");
                        if (groupMethod != null)
                        {
                            var grpId = groupMethod.Invoke(def, null);
                            entry["group"] = (grpId as ForgeTypeId)?.TypeId ?? grpId?.ToString() ?? "Unknown";
                        }
                        else
                        {
                            var groupProperty = def.GetType().GetProperty("ParameterGroup");
                            entry["group"] = groupProperty?.GetValue(def)?.ToString() ?? "Unknown";
                        }
                    }
                    catch { entry["group"] = "Unknown"; }

                    try
                    {
                        // The data type uses the same pattern: the TypeId of GetDataType's
                        // ForgeTypeId when that method exists, otherwise the text of the
                        // ParameterType property.
                        var typeMethod = def.GetType().GetMethod("GetDataType");
                        if (typeMethod != null)
                        {
                            var dtId = typeMethod.Invoke(def, null);
                            entry["type"] = (dtId as ForgeTypeId)?.TypeId ?? dtId?.ToString() ?? "Unknown";
                        }
                        else
                        {
                            var typeProperty = def.GetType().GetProperty("ParameterType");
                            entry["type"] = typeProperty?.GetValue(def)?.ToString() ?? "Unknown";
                        }
                    }
                    catch { entry["type"] = "Unknown"; }
                    // The entry is added even if both lookups fell back to "Unknown", so count
                    // equals the number of bindings iterated.
                    arr.Add(entry);
                }
                return ToolResult.OkJson(new JObject { ["count"] = arr.Count, ["parameters"] = arr });
            })
        });
    }
}
