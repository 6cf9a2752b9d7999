/*
 * Registers two tools that delete elements from the active Revit document by numeric id. Each
 * handler runs through RevitDispatcher.RunOnRevitThread, checks its ids against the document, then
 * deletes inside a single named Transaction and commits. The single-element tool fails on an
 * unknown id, while the batch tool silently skips bad ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools;

public static class DeleteTools
{
    public static void Register(ToolRegistry reg)
    {
        reg.Register(new ToolDef
        {
            Name        = "delete_element",
            Description = "Delete a single element by ID.",
            InputSchema = JObject.Parse("""
                {
                    "type": "object",
                    "properties": {
                        "element_id": {"type": "string"}
                    },
                    "required": ["element_id"]
                }
                """),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc    = uiApp.ActiveUIDocument.Document;
                // A missing id becomes an empty string, which TryParse rejects, so the tool fails
                // with "Invalid element_id".
                var idStr  = input.Value<string>("element_id") ?? "";
                if (!int.TryParse(idStr, out int idInt))
                    return ToolResult.Fail("Invalid element_id");

                // The id is checked for an element before the transaction opens, so an unknown id
                // fails without starting a transaction.
                if (doc.GetElement(new ElementId(idInt)) == null)
                    return ToolResult.Fail("Element not found: " + idStr);

                using var t = new Transaction(doc, "DorteRa: Delete Element");
                t.Start();
                doc.Delete(new ElementId(idInt));
                t.Commit();
                // The reply names only the requested id, even if Revit deletes dependent elements
                // along with it.
                return ToolResult.Ok(idStr, "Element deleted");
            })
        });

        reg.Register(new ToolDef
        {
            Name        = "delete_elements_batch",
            Description = "Delete multiple elements by their IDs.",
            InputSchema = JObject.Parse("""
                {
                    "type": "object",
                    "properties": {
                        "element_ids": {"type": "array", "items": {"type": "string"}}
                    },
                    "required": ["element_ids"]
                }
                """),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc  = uiApp.ActiveUIDocument.Document;
                // A missing key, or a value that is not an array, becomes null through the as cast
                // and fails the same way as an empty array.
                var arr  = input["element_ids"] as JArray;
                if (arr == null || arr.Count == 0)
                    return ToolResult.Fail("No element IDs provided");

                var ids = new List<ElementId>();
                // Entries that do not parse as ints or name no element are dropped without an
                // error, so the batch can delete fewer ids than were sent.
                foreach (var x in arr)
                    if (int.TryParse(x.Value<string>(), out int i) && doc.GetElement(new ElementId(i)) != null)
                        ids.Add(new ElementId(i));

                using var t = new Transaction(doc, "DorteRa: Delete Elements");
                t.Start();
                // If every entry was dropped, Delete receives an empty list and the reply says "0
                // elements deleted". The reported count is the number of ids passed in, not the
                // number Delete removed.
                doc.Delete(ids);
                t.Commit();
                return ToolResult.Ok("", $"{ids.Count} elements deleted");
            })
        });
    }
}
