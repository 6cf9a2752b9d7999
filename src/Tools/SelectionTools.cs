/*
 * Registers a tool that reads the active document's current selection on the Revit thread. It
 * returns the id, category and name of each selected element, together with the count; an empty
 * selection gives a count of 0.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools
{
    public static class SelectionTools
    {
        public static void Register(ToolRegistry reg)
        {
            reg.Register(new ToolDef
            {
                Name        = "get_selection",
                Description = "Get the IDs and categories of all currently selected elements.",
                InputSchema = JObject.Parse(@"{""type"":""object"",""properties"":{}}"),
                Handler     = (input) => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var uiDoc    = uiApp.ActiveUIDocument;
                    var doc      = uiDoc.Document;
                    var selIds   = uiDoc.Selection.GetElementIds();

                    var arr = selIds.Select(id =>
                    {
                        // An id whose element can't be found is still listed under its own id,
                        // with "Unknown" as the category and an empty name.
                        var e = doc.GetElement(id);
                        return new JObject
                        {
                            ["id"]       = id.ToString(),
                            ["category"] = e?.Category?.Name ?? "Unknown",
                            ["name"]     = e?.Name ?? "",
                        };
                    }).ToList();

                    return ToolResult.OkJson(new JObject
                    {
                        ["count"]    = arr.Count,
                        ["elements"] = new JArray(arr),
                    });
                }),
            });
        }
    }
}
