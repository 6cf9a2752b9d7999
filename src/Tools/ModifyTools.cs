/*
 * Registers six element-editing tools: setting a parameter, moving, copying, rotating, mirroring
 * and grouping. Each handler runs through RevitDispatcher.RunOnRevitThread, resolves elements from
 * string ids with GetElement or int.TryParse, and converts metre inputs to Revit's internal feet.
 * Each document change is wrapped in its own named transaction, started before the edit and
 * committed after it. Failures found before a transaction opens, such as an unknown element,
 * return ToolResult.Fail without touching the document.
 */
using Autodesk.Revit.DB;
using DorteRa.Revit.Core;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Tools
{
    public static class ModifyTools
    {
        /// <summary>
        /// Feet per metre, applied to every length input; for example, a 2 m offset becomes 6.56168
        /// ft.
        /// </summary>
        private const double MetresToFeet = 3.28084;

        public static void Register(ToolRegistry reg)
        {
            reg.Register(new ToolDef
            {
                Name = "modify_element",
                Description = "Modify an element's parameters (height, width, name, etc.).",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""},
                        ""parameter_name"": {""type"": ""string"", ""description"": ""Parameter name to modify""},
                        ""value"": {""description"": ""New value (string, number, or boolean)""}
                    },
                    ""required"": [""element_id"", ""parameter_name"", ""value""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // GetElement returns null for missing, non-numeric or unknown ids, and all
                    // three cases report "Element not found".
                    var el = GetElement(doc, input.Value<string>("element_id"));
                    if (el == null) return ToolResult.Fail("Element not found");

                    string pname = input.Value<string>("parameter_name") ?? "";
                    // LookupParameter matches by the parameter's name as given; a missing or
                    // read-only parameter is rejected before any transaction is opened.
                    var param = el.LookupParameter(pname);
                    if (param == null || param.IsReadOnly)
                        return ToolResult.Fail("Parameter not found or read-only: " + pname);

                    using var t = new Transaction(doc, "DorteRa: Modify Element");
                    t.Start();
                    // The value token is required by the schema, and its JSON value is converted
                    // to match the parameter's storage type below rather than taken as given.
                    var val = input["value"]!;
                    switch (param.StorageType)
                    {
                        case StorageType.Double:
                            // Lengths are given in metres and go in as feet; other double values go
                            // in as raw internal units.
                            param.Set(val.Value<double>() * (param.Definition.GetDataType() == SpecTypeId.Length ? MetresToFeet : 1));
                            break;
                        // Yes/No parameters use integer storage in Revit, so values such as 1 and
                        // 0 set them through this branch.
                        case StorageType.Integer:
                            param.Set(val.Value<int>());
                            break;
                        // A null string value is written as an empty string.
                        case StorageType.String:
                            param.Set(val.Value<string>() ?? "");
                            break;
                        // Storage types other than double, integer and string, such as element
                        // ids, are not handled and end the call with a failure.
                        default:
                            return ToolResult.Fail("Unsupported parameter type");
                    }
                    t.Commit();

                    return ToolResult.Ok(el.Id.ToString(), $"Parameter '{pname}' updated");
                })
            });

            reg.Register(new ToolDef
            {
                Name = "move_element",
                Description = "Move an element by a delta offset in metres.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""},
                        ""dx"": {""type"": ""number"", ""description"": ""X offset (metres)""},
                        ""dy"": {""type"": ""number"", ""description"": ""Y offset (metres)""},
                        ""dz"": {""type"": ""number"", ""description"": ""Z offset (metres, default 0)""}
                    },
                    ""required"": [""element_id"", ""dx"", ""dy""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    var el = GetElement(doc, input.Value<string>("element_id"));
                    if (el == null) return ToolResult.Fail("Element not found");

                    // Offsets are converted from metres to feet per axis; dz is optional and a
                    // missing one becomes 0, so the move stays in plan unless a vertical offset is
                    // given.
                    var vector = new XYZ(
                        input.Value<double>("dx") * MetresToFeet,
                        input.Value<double>("dy") * MetresToFeet,
                        (input.Value<double?>("dz") ?? 0) * MetresToFeet);

                    using var t = new Transaction(doc, "DorteRa: Move Element");
                    t.Start();
                    ElementTransformUtils.MoveElement(doc, el.Id, vector);
                    t.Commit();

                    return ToolResult.Ok(el.Id.ToString(), "Element moved");
                })
            });

            reg.Register(new ToolDef
            {
                Name = "copy_element",
                Description = "Copy an element with a delta offset in metres.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""},
                        ""dx"": {""type"": ""number""},
                        ""dy"": {""type"": ""number""},
                        ""dz"": {""type"": ""number"", ""description"": ""Z offset (metres, default 0)""}
                    },
                    ""required"": [""element_id"", ""dx"", ""dy""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    var el = GetElement(doc, input.Value<string>("element_id"));
                    if (el == null) return ToolResult.Fail("Element not found");

                    var vector = new XYZ(
                        input.Value<double>("dx") * MetresToFeet,
                        input.Value<double>("dy") * MetresToFeet,
                        (input.Value<double?>("dz") ?? 0) * MetresToFeet);

                    using var t = new Transaction(doc, "DorteRa: Copy Element");
                    t.Start();
                    // CopyElement returns the ids of the new elements; only the first is reported,
                    // or an empty string if none was created.
                    var copiedIds = ElementTransformUtils.CopyElement(doc, el.Id, vector);
                    t.Commit();

                    return ToolResult.Ok(copiedIds.FirstOrDefault()?.ToString() ?? "", "Element copied");
                })
            });

            reg.Register(new ToolDef
            {
                Name = "rotate_element",
                Description = "Rotate an element around a point by an angle in degrees.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""},
                        ""center_x"": {""type"": ""number"", ""description"": ""Rotation centre X (metres)""},
                        ""center_y"": {""type"": ""number"", ""description"": ""Rotation centre Y (metres)""},
                        ""angle"":    {""type"": ""number"", ""description"": ""Rotation angle (degrees)""}
                    },
                    ""required"": [""element_id"", ""center_x"", ""center_y"", ""angle""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    var el = GetElement(doc, input.Value<string>("element_id"));
                    if (el == null) return ToolResult.Fail("Element not found");

                    // The centre is given in metres and the angle in degrees; 90 degrees becomes
                    // π/2, about 1.5708 radians.
                    double cx = input.Value<double>("center_x") * MetresToFeet;
                    double cy = input.Value<double>("center_y") * MetresToFeet;
                    double angleRad = input.Value<double>("angle") * Math.PI / 180.0;
                    // A vertical axis through the centre point, one foot long, so the element
                    // turns in plan about (cx, cy) regardless of its own height.
                    var axis = Line.CreateBound(new XYZ(cx, cy, 0), new XYZ(cx, cy, 1));

                    using var t = new Transaction(doc, "DorteRa: Rotate Element");
                    t.Start();
                    // RotateElement takes the angle in radians, which is why the degree input was
                    // converted above.
                    ElementTransformUtils.RotateElement(doc, el.Id, axis, angleRad);
                    t.Commit();

                    return ToolResult.Ok(el.Id.ToString(), "Element rotated");
                })
            });

            reg.Register(new ToolDef
            {
                Name = "mirror_element",
                Description = "Mirror an element across a line defined by two points.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_id"": {""type"": ""string""},
                        ""axis_start_x"": {""type"": ""number""}, ""axis_start_y"": {""type"": ""number""},
                        ""axis_end_x"":   {""type"": ""number""}, ""axis_end_y"":   {""type"": ""number""}
                    },
                    ""required"": [""element_id"", ""axis_start_x"", ""axis_start_y"", ""axis_end_x"", ""axis_end_y""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    var el = GetElement(doc, input.Value<string>("element_id"));
                    if (el == null) return ToolResult.Fail("Element not found");

                    // Both axis points lie at z = 0; only their x and y, converted to feet, define
                    // the mirror line.
                    var axisStart = new XYZ(input.Value<double>("axis_start_x") * MetresToFeet,
                                              input.Value<double>("axis_start_y") * MetresToFeet, 0);
                    var axisEnd = new XYZ(input.Value<double>("axis_end_x") * MetresToFeet,
                                            input.Value<double>("axis_end_y") * MetresToFeet, 0);
                    // The plane's normal is the line direction crossed with the Z axis, which
                    // gives a vertical plane containing the line; for an axis from (0,0) to (1,0),
                    // the direction (1,0,0) gives the normal (0,-1,0), so the element is reflected
                    // across the X axis.
                    var mirrorPlane = Plane.CreateByNormalAndOrigin(
                        (axisEnd - axisStart).Normalize().CrossProduct(XYZ.BasisZ), axisStart);

                    using var t = new Transaction(doc, "DorteRa: Mirror Element");
                    t.Start();
                    // Passing false mirrors the element in place rather than creating a mirrored
                    // copy, so the returned id is the original one.
                    ElementTransformUtils.MirrorElements(doc, new List<ElementId> { el.Id }, mirrorPlane, false);
                    t.Commit();

                    return ToolResult.Ok(el.Id.ToString(), "Element mirrored");
                })
            });

            reg.Register(new ToolDef
            {
                Name = "group_elements",
                Description = "Group multiple elements together.",
                InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""element_ids"": {""type"": ""array"", ""items"": {""type"": ""string""},
                            ""description"": ""Array of element IDs to group""}
                    },
                    ""required"": [""element_ids""]
                }"),
                Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
                {
                    var doc = uiApp.ActiveUIDocument.Document;
                    // A value that is not an array, or an array with fewer than two ids, fails
                    // before any parsing.
                    if (input["element_ids"] is not JArray idsArray || idsArray.Count < 2)
                        return ToolResult.Fail("Need at least 2 element IDs");

                    var ids = new List<ElementId>();
                    // Ids that do not parse as integers are skipped without error, so the group
                    // can end up with fewer elements than were sent; the success message counts
                    // only the parsed ones.
                    foreach (var idToken in idsArray)
                    {
                        if (int.TryParse(idToken.Value<string>(), out int val))
                            ids.Add(new ElementId(val));
                    }

                    using var t = new Transaction(doc, "DorteRa: Group Elements");
                    t.Start();
                    // NewGroup builds one group from the collected ids, and the tool returns the
                    // group's id.
                    var group = doc.Create.NewGroup(ids);
                    t.Commit();

                    return ToolResult.Ok(group.Id.ToString(), $"Group created with {ids.Count} elements");
                })
            });
        }

        /// <summary>
        /// Turns a string id into an element using the integer ElementId constructor; returns null
        /// for a null or empty string, for text that is not an integer, and when the document has
        /// no element with that id.
        /// </summary>
        private static Element? GetElement(Document doc, string? idStr)
        {
            if (string.IsNullOrEmpty(idStr)) return null;
            if (!int.TryParse(idStr, out int val)) return null;
            return doc.GetElement(new ElementId(val));
        }
    }
}
