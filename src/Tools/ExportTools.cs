/*
 * Registers three export tools that write the active document to a file through Document.Export:
 * PDF, IFC and DWG. Each handler takes an optional file path and falls back to a fixed file name
 * on the desktop when the path is absent or empty. It then splits the path into a folder and a
 * file name. The PDF and DWG tools use the active view unless a numeric view id names another
 * view. The export runs inside a transaction, and its boolean result becomes ToolResult.Ok or Fail
 * with the path in the message.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools
{
    public static class ExportTools
    {
        public static void Register(ToolRegistry reg)
        {
            // ── export_to_pdf ─────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "export_to_pdf",
                Description = "Export the current view or a named view to PDF.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""file_path"": {""type"": ""string"", ""description"": ""Output PDF path (default: Desktop)""},
                        ""view_id"":   {""type"": ""string"", ""description"": ""View ID to export (default: active view)""}
                    },
                    ""required"": []
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc  = uiApp.ActiveUIDocument.Document;
                    // An absent key and an empty string are treated alike; both lead to the
                    // desktop default.
                    string path = (string)input["file_path"] ?? "";
                    if (string.IsNullOrEmpty(path))
                        path = Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                            "DorteRa_Export.pdf");

                    // Revit PDF export uses folder + name separately
                    var outputDir  = Path.GetDirectoryName(path);
                    // The extension is dropped because only the bare name goes into
                    // PDFExportOptions.FileName; folder\plan.pdf becomes folder and plan.
                    var outputName = Path.GetFileNameWithoutExtension(path);

                    View view = doc.ActiveView;
                    string viewIdStr = (string)input["view_id"] ?? "";
                    // A non-numeric id such as abc fails TryParse, and the id of an element that
                    // is not a view casts to null; both leave the active view in place.
                    if (!string.IsNullOrEmpty(viewIdStr) && int.TryParse(viewIdStr, out int vid))
                    {
                        var v = doc.GetElement(new ElementId(vid)) as View;
                        if (v != null) view = v;
                    }

                    var viewIds = new List<ElementId> { view.Id };

                    using var tx = new Transaction(doc, "DorteRa: Export PDF");
                    tx.Start();
                    // Combine asks for one merged file, though only one view is passed here.
                    var opts = new PDFExportOptions
                    {
                        FileName = outputName,
                        Combine  = true
                    };
                    // The boolean from Export decides which result is returned below; the
                    // transaction is committed either way.
                    bool result = doc.Export(outputDir, viewIds, opts);
                    tx.Commit();

                    return result
                        ? ToolResult.Ok("", $"PDF exported to: {path}")
                        : ToolResult.Fail("PDF export failed — check view and print settings");
                })
            });

            // ── export_to_ifc ─────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "export_to_ifc",
                Description = "Export the project to IFC format.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""file_path"": {""type"": ""string"", ""description"": ""Output IFC path""}
                    },
                    ""required"": []
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    string path = (string)input["file_path"] ?? "";
                    if (string.IsNullOrEmpty(path))
                        path = Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                            "DorteRa_Export.ifc");

                    string dir   = Path.GetDirectoryName(path);
                    // Unlike the PDF and DWG tools, the IFC file name keeps its extension:
                    // model.ifc stays model.ifc.
                    string fname = Path.GetFileName(path);

                    using var tx = new Transaction(doc, "DorteRa: Export IFC");
                    tx.Start();
                    // Default options are used and no view list is passed, so the export covers
                    // the project rather than one view.
                    var opts   = new IFCExportOptions();
                    bool result = doc.Export(dir, fname, opts);
                    tx.Commit();

                    return result
                        ? ToolResult.Ok("", $"IFC exported to: {path}")
                        : ToolResult.Fail("IFC export failed");
                })
            });

            // ── export_to_dwg ─────────────────────────────────────────────
            reg.Register(new ToolDef
            {
                Name        = "export_to_dwg",
                Description = "Export the current view to DWG format.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""file_path"": {""type"": ""string"", ""description"": ""Output DWG path""},
                        ""view_id"":   {""type"": ""string"", ""description"": ""View ID (default: active)""}
                    },
                    ""required"": []
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc  = uiApp.ActiveUIDocument.Document;
                    string path = (string)input["file_path"] ?? "";
                    if (string.IsNullOrEmpty(path))
                        path = Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                            "DorteRa_Export.dwg");

                    string dir   = Path.GetDirectoryName(path);
                    // The DWG name loses its extension, so plan.dwg becomes plan.
                    string fname = Path.GetFileNameWithoutExtension(path);

                    // Uses the same view choice as the PDF tool: the active view unless view_id
                    // parses to the id of a view.
                    View view = doc.ActiveView;
                    string viewIdStr = (string)input["view_id"] ?? "";
                    if (!string.IsNullOrEmpty(viewIdStr) && int.TryParse(viewIdStr, out int vid))
                    {
                        var v = doc.GetElement(new ElementId(vid)) as View;
                        if (v != null) view = v;
                    }

                    using var tx = new Transaction(doc, "DorteRa: Export DWG");
                    tx.Start();
                    var opts    = new DWGExportOptions();
                    var viewIds = new List<ElementId> { view.Id };
                    // Exports with default DWG options and a list holding only the chosen view.
                    bool result = doc.Export(dir, fname, viewIds, opts);
                    tx.Commit();

                    return result
                        ? ToolResult.Ok("", $"DWG exported to: {path}")
                        : ToolResult.Fail("DWG export failed");
                })
            });
        }
    }
}
