/*
 * Keeps tools by name, each with a description, a JSON input schema and a handler. The constructor
 * registers every category at once. GetToolDefinitions exports the tools as
 * name/description/input_schema objects. ExecuteTool looks up a handler and calls it with the
 * input. An unknown name or a thrown exception becomes a failed ToolResult, whose ToJson output
 * carries an error field instead of element_id or message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Tools;
using System;
using System.Collections.Generic;

namespace DorteRa.Revit.Core
{
    public class ToolResult
    {
        public bool Success { get; set; }
        public string ElementId { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }

        public string ToJson()
        {
            // "success" is always written; the other fields depend on which branch runs, so a
            // successful result never serializes Error and a failed one never serializes ElementId
            // or Message.
            var j = new JObject { ["success"] = Success };
            if (Success)
            {
                // Empty values are omitted, e.g. Ok("", "done") serializes as
                // {"success":true,"message":"done"} with no element_id key.
                if (!string.IsNullOrEmpty(ElementId)) j["element_id"] = ElementId;
                if (!string.IsNullOrEmpty(Message)) j["message"] = Message;
            }
            else
            {
                // Fail(null) or Fail("") still yields a non-empty error:
                // {"success":false,"error":"Unknown error"}.
                j["error"] = string.IsNullOrEmpty(Error) ? "Unknown error" : Error;
            }
            return j.ToString(Formatting.None);
        }

        public static ToolResult Ok(string elementId, string message) =>
            new ToolResult { Success = true, ElementId = elementId, Message = message };

        /// <summary>
        /// The object is stored as compact text in Message, so ToJson emits it as a string under
        /// "message", not as a nested JSON object.
        /// </summary>
        public static ToolResult OkJson(JObject j) =>
            new ToolResult { Success = true, Message = j.ToString(Formatting.None) };

        public static ToolResult Fail(string error) =>
            new ToolResult { Success = false, Error = error };
    }

    public class ToolDef
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public JObject InputSchema { get; set; }  // JSON Schema object
        public Func<JObject, ToolResult> Handler { get; set; }
    }

    /// <summary>
    /// Central registry of all Revit tools. Tools are implemented as C# methods
    /// grouped by category. All Revit API calls go through RevitDispatcher.
    /// </summary>
    public class ToolRegistry
    {
        private readonly Dictionary<string, ToolDef> _tools = new();

        public ToolRegistry()
        {
            RegisterAll();
        }

        /// <summary>
        /// The indexer overwrites, so registering a second tool with an existing Name silently
        /// replaces the first; a null Name throws from the dictionary.
        /// </summary>
        public void Register(ToolDef def) => _tools[def.Name] = def;

        /// <summary>Returns Claude-format tool definitions array.</summary>
        public JArray GetToolDefinitions()
        {
            var arr = new JArray();
            foreach (var kvp in _tools)
            {
                arr.Add(new JObject
                {
                    ["name"] = kvp.Value.Name,
                    ["description"] = kvp.Value.Description,
                    ["input_schema"] = kvp.Value.InputSchema
                });
            }
            return arr;
        }

        /// <summary>Execute a named tool with JSON input on the Revit main thread.</summary>
        public ToolResult ExecuteTool(string name, JObject input)
        {
            // A missing tool becomes a failed result rather than an exception; a null name still
            // throws here, outside the try.
            if (!_tools.TryGetValue(name, out var tool))
                return ToolResult.Fail($"Unknown tool: {name}");

            try
            {
                return tool.Handler(input);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, so handler failures reach the caller as a
                // Fail result instead of propagating.
                return ToolResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Runs from the constructor; if a later category registers a name already used, its
        /// definition wins.
        /// </summary>
        private void RegisterAll()
        {
            // Register all tool categories
            ElementTools.Register(this);
            OpeningTools.Register(this);
            Drawing2DTools.Register(this);
            ObjectTools.Register(this);
            ZoneTools.Register(this);
            QueryTools.Register(this);
            ModifyTools.Register(this);
            DeleteTools.Register(this);
            AttributeTools.Register(this);
            LevelTools.Register(this);
            ViewTools.Register(this);
            SelectionTools.Register(this);
            PropertyTools.Register(this);
            ExportTools.Register(this);
            TemplateTools.Register(this);
            TypologyTools.Register(this);
            RenderTools.Register(this);
        }
    }
}
