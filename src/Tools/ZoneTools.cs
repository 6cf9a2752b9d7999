/*
 * Registers a create_room tool that places a room on a level at a point given in metres. The
 * handler runs on the Revit thread, resolves the level by index and converts the coordinates to
 * feet. It then creates the room, names it and optionally numbers it, all inside one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DorteRa.Revit.Core;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Tools
{
    /// <summary>
    /// Room / zone detection and creation tools
    /// </summary>
    public static class ZoneTools
    {
        /// <summary>
        /// Feet per metre, because Revit's internal length unit is the foot; an input of 5 m
        /// becomes about 16.40 ft.
        /// </summary>
        private const double MetresToFeet = 3.28084;

        public static void Register(ToolRegistry reg)
        {
            // ---------------------------------------
            // create_room
            // ---------------------------------------
            reg.Register(new ToolDef
            {
                Name = "create_room",
                Description = "Create a room (zone) at a given point. The point must be inside enclosed walls.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""x"":     {""type"": ""number"", ""description"": ""X position inside room bounds (metres)""},
                        ""y"":     {""type"": ""number"", ""description"": ""Y position inside room bounds (metres)""},
                        ""name"":  {""type"": ""string"", ""description"": ""Room name (e.g. 'Living Room')""},
                        ""number"":{""type"": ""string"", ""description"": ""Room number (e.g. '101')""},
                        ""level_index"":{""type"": ""integer"", ""description"": ""Level index (default 0)""}
                    },
                    ""required"": [""x"", ""y"", ""name""]
                }"),
                Handler = (input) => RevitDispatcher.RunOnRevitThread((uiApp) =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;

                    // The level index defaults to 0, and an index that cannot be resolved fails
                    // before the transaction opens.
                    int levelIdx = input.Value<int?>("level_index") ?? 0;
                    Level level = ElementTools.GetLevelByIndex(doc, levelIdx);
                    if (level == null)
                        return ToolResult.Fail("Level not found");

                    double x = input.Value<double>("x") * MetresToFeet;
                    double y = input.Value<double>("y") * MetresToFeet;
                    string name = input.Value<string>("name") ?? "Room";
                    string number = input.Value<string>("number") ?? "";

                    using var tx = new Transaction(doc, "DorteRa: Create Room");
                    tx.Start();

                    var uv = new UV(x, y);
                    // NewRoom places the room at this plan point on the given level. A null result
                    // returns failure while the transaction is still open, and disposing the
                    // uncommitted transaction rolls it back.
                    Room room = doc.Create.NewRoom(level, uv);
                    if (room == null)
                        return ToolResult.Fail("Could not create room — point may not be inside enclosed walls");

                    room.Name = name;
                    // The number is changed only when one is provided; otherwise the room keeps
                    // the number Revit assigned when it was created.
                    if (!string.IsNullOrEmpty(number))
                        room.Number = number;

                    tx.Commit();

                    return ToolResult.Ok(room.Id.ToString(), "Room '" + name + "' created");
                })
            });
        }
    }
}
