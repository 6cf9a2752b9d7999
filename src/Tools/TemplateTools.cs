/*
 * Registers three template tools. The first builds a metadata snapshot of the active project:
 * wall, floor and room counts plus per-room name, number and area. It returns the snapshot without
 * storing it. The second downloads a family file for a named template from the configured storage
 * URL into the temp directory, then loads it and places its first type on the Revit thread. The
 * third fetches and returns a stored template's JSON metadata. Both downloads block the calling
 * thread and finish before any Revit work begins.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using DorteRa.Revit.Core;
using DorteRa.Revit.Http;

namespace DorteRa.Revit.Tools
{
    public static class TemplateTools
    {
        private const double MetresToFeet = 3.28084;

        // Template storage base URL, from Settings.StorageUrl
        private static string SupabaseStorageUrl => LocalStorage.LoadSettings().StorageUrl + "/templates/";

        public static void Register(ToolRegistry reg)
        {
            // ── capture_project_template ──────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "capture_project_template",
                Description = "Capture the current project state as a template with metadata.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""name"":        {""type"": ""string"", ""description"": ""Template name""},
                        ""description"": {""type"": ""string"", ""description"": ""Template description""}
                    },
                    ""required"": [""name""]
                }"),
                Handler = (input) => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc     = uiApp.ActiveUIDocument.Document;
                    var name    = input.Value<string>("name") ?? "unnamed";
                    var desc    = input.Value<string>("description") ?? "";

                    // Collect project metadata
                    var walls   = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    var floors  = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    var rooms   = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    // Room.Area is in square feet; dividing by 10.7639111056 gives square metres,
                    // so 107.64 sq ft becomes 10.0 m², rounded to one decimal.
                    var roomList = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .Cast<Room>()
                        .Select(r => new JObject
                        {
                            ["name"]     = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                            ["number"]   = r.Number ?? "",
                            ["area_sqm"] = Math.Round(r.Area / 10.7639111056, 1),
                        }).ToList();

                    // The version string is fixed, and the capture time is written in UTC in
                    // round-trip ("o") format.
                    var meta = new JObject
                    {
                        ["version"]       = "2.0",
                        ["name"]          = name,
                        ["description"]   = desc,
                        ["counts"]        = new JObject
                        {
                            ["walls"]  = walls,
                            ["floors"] = floors,
                            ["rooms"]  = rooms,
                        },
                        ["rooms"]         = new JArray(roomList),
                        ["captured_at"]   = DateTime.UtcNow.ToString("o"),
                    };

                    // The metadata goes back to the caller inside the result.
                    return ToolResult.OkJson(new JObject
                    {
                        ["template_name"] = name,
                        ["metadata"]      = meta,
                        ["message"]       = "Template metadata captured",
                    });
                }),
            });

            // ── apply_template ────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "apply_template",
                Description = "Apply a template by loading a family or group from storage.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""template_name"": {""type"": ""string"", ""description"": ""Template name to apply""},
                        ""x"": {""type"": ""number"", ""description"": ""Placement X (metres, default 0)""},
                        ""y"": {""type"": ""number"", ""description"": ""Placement Y (metres, default 0)""}
                    },
                    ""required"": [""template_name""]
                }"),
                Handler = (input) =>
                {
                    var templateName = input.Value<string>("template_name") ?? "";
                    if (string.IsNullOrEmpty(templateName))
                        return ToolResult.Fail("Template name required");

                    // Download the RFA from Supabase storage
                    var rfaUrl  = SupabaseStorageUrl + templateName + "/model.rfa";
                    var tempDir  = Path.GetFullPath(Path.GetTempPath());
                    // For the name "lobby", the download goes to
                    // <storage>/templates/lobby/model.rfa and is saved as <temp>/lobby.rfa. Both
                    // paths are made absolute so the prefix check below compares like with like.
                    var tempPath = Path.GetFullPath(Path.Combine(tempDir, templateName + ".rfa"));
                    // A name containing segments like "..\\x" resolves to a path outside the temp
                    // directory, fails this prefix check and is rejected before any download.
                    if (!tempPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                        return ToolResult.Fail("Invalid template name: " + templateName);

                    try
                    {
                        // Blocking on Result means the file is fully written before the
                        // Revit-thread step runs. Any exception from the request or the file write
                        // is reported as a download failure.
                        var downloadResult = DorteRaHttp.GetAsync(rfaUrl, null).Result;
                        if (!downloadResult.Ok)
                            return ToolResult.Fail("Template not found: " + templateName);

                        File.WriteAllBytes(tempPath, downloadResult.Bytes);
                    }
                    catch (Exception ex)
                    {
                        return ToolResult.Fail("Download failed: " + ex.Message);
                    }

                    return RevitDispatcher.RunOnRevitThread(uiApp =>
                    {
                        var doc = uiApp.ActiveUIDocument.Document;

                        using (var tx = new Transaction(doc, "DorteRa: Apply Template"))
                        {
                            tx.Start();
                            // The call fails here only when LoadFamily returns false and also
                            // returns no family. A false return that still yields a family carries
                            // on to placement.
                            if (!doc.LoadFamily(tempPath, out Family loaded) && loaded == null)
                            {
                                tx.RollBack();
                                return ToolResult.Fail("Failed to load template family");
                            }

                            // Only the first type in the loaded family is placed; a family with no
                            // types rolls back the transaction.
                            var symId = loaded.GetFamilySymbolIds().FirstOrDefault();
                            if (symId == null || symId == ElementId.InvalidElementId)
                            {
                                tx.RollBack();
                                return ToolResult.Fail("No family symbols in template");
                            }

                            var sym = doc.GetElement(symId) as FamilySymbol;
                            // A family type must be active before an instance of it can be
                            // created.
                            if (!sym.IsActive) sym.Activate();

                            // Inputs are in metres and converted to feet, so x = 2 becomes 6.56168
                            // ft. The instance is always placed at Z = 0.
                            double x = (input.Value<double?>("x") ?? 0.0) * MetresToFeet;
                            double y = (input.Value<double?>("y") ?? 0.0) * MetresToFeet;
                            var pt   = new XYZ(x, y, 0);

                            var inst = doc.Create.NewFamilyInstance(pt, sym,
                                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            tx.Commit();

                            // On success the result carries the id of the new family instance.
                            return ToolResult.Ok(inst.Id.ToString(), "Template applied: " + templateName);
                        }
                    });
                },
            });

            // ── get_template_layout ───────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "get_template_layout",
                Description = "Get metadata/layout info for a stored template.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""template_name"": {""type"": ""string""}
                    },
                    ""required"": [""template_name""]
                }"),
                Handler = (input) =>
                {
                    var templateName = input.Value<string>("template_name") ?? "";
                    // The same storage URL as apply_template is used, but this one reads
                    // <name>/meta.json instead of the family file.
                    var metaUrl      = SupabaseStorageUrl + templateName + "/meta.json";

                    try
                    {
                        var result = DorteRaHttp.GetAsync(metaUrl, null).Result;
                        if (!result.Ok)
                            return ToolResult.Fail("Template metadata not found: " + templateName);

                        // The response body is parsed as JSON. A body that fails to parse throws
                        // and is caught below, where it is reported as a fetch failure.
                        return ToolResult.OkJson(JObject.Parse(result.Body));
                    }
                    catch (Exception ex)
                    {
                        return ToolResult.Fail("Failed to fetch metadata: " + ex.Message);
                    }
                },
            });
        }
    }
}
