/*
 * Registers tools that draw 2D annotation in the active Revit view from JSON input: detail lines,
 * arcs, polylines, splines, a cross-shaped marker, text notes, filled regions and linear
 * dimensions. Each handler reads metre coordinates from the input object and scales them by
 * MetresToFeet into Revit's internal feet. It then builds the geometry and creates the elements
 * inside a named Transaction, all within a callback passed to RevitDispatcher.RunOnRevitThread.
 * Every point is placed at Z = 0. Each handler returns a ToolResult carrying one created element's
 * id, or a failure result when its input or the document lacks what it needs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Core;

namespace DorteRa.Revit.Tools;

/// <summary>
/// Holds no state besides the conversion constant; none of these tools exists in a registry until
/// Register has been called on it.
/// </summary>
public static class Drawing2DTools
{
    /// <summary>
    /// Multiplier from metres to feet, the unit Revit uses internally for lengths; for example 2.5
    /// m becomes 8.2021 ft.
    /// </summary>
    private const double MetresToFeet = 3.28084;

    /// <summary>
    /// Adds eight tool definitions to reg; each pairs a JSON schema for the expected input with a
    /// handler that receives the parsed input object.
    /// </summary>
    public static void Register(ToolRegistry reg)
    {
        reg.Register(new ToolDef
        {
            Name = "create_line",
            Description = "Create a 2D detail line in the active view. Coordinates in metres.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""start_x"":{""type"":""number""}, ""start_y"":{""type"":""number""},
                        ""end_x"":{""type"":""number""}, ""end_y"":{""type"":""number""}
                    },
                    ""required"": [""start_x"",""start_y"",""end_x"",""end_y""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                // The document and view come from the currently active UI document, so the line
                // lands in whichever view is active when the handler runs.
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;
                // Start (1, 2) m becomes (3.28084, 6.56168) ft; a start equal to the end gives a
                // zero-length line, which Line.CreateBound rejects with an exception.
                var line = Line.CreateBound(
                    new XYZ(input.Value<double>("start_x") * MetresToFeet, input.Value<double>("start_y") * MetresToFeet, 0),
                    new XYZ(input.Value<double>("end_x") * MetresToFeet, input.Value<double>("end_y") * MetresToFeet, 0));
                // Revit only allows document changes inside a started transaction; the using
                // declaration disposes it when the handler returns, including when NewDetailCurve
                // throws before Commit.
                using var t = new Transaction(doc, "DorteRa: Create Line");
                t.Start();
                // A detail curve belongs to one view, so it appears only in the active view; its
                // id becomes the tool's result text.
                var dc = doc.Create.NewDetailCurve(view, line);
                t.Commit();
                return ToolResult.Ok(dc.Id.ToString(), "Line created");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "create_arc",
            Description = "Create a 2D detail arc. Centre + radius + start/end angles in degrees.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""center_x"":{""type"":""number""}, ""center_y"":{""type"":""number""},
                        ""radius"":{""type"":""number"", ""description"":""Radius in metres""},
                        ""start_angle"":{""type"":""number"", ""description"":""Start angle (degrees)""},
                        ""end_angle"":{""type"":""number"", ""description"":""End angle (degrees)""}
                    },
                    ""required"": [""center_x"",""center_y"",""radius"",""start_angle"",""end_angle""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;
                // Centre and radius are scaled to feet, while the angles are converted from
                // degrees to radians, e.g. 90 becomes about 1.5708.
                double cx = input.Value<double>("center_x") * MetresToFeet;
                double cy = input.Value<double>("center_y") * MetresToFeet;
                double r = input.Value<double>("radius") * MetresToFeet;
                double startA = input.Value<double>("start_angle") * Math.PI / 180;
                double endA = input.Value<double>("end_angle") * Math.PI / 180;
                // An end angle below the start runs on through zero, e.g. 270 to 90 degrees.
                if (endA < startA) endA += 2 * Math.PI;
                // With BasisX and BasisY as the axes, angles run counter-clockwise from +X in the
                // XY plane; start 350 and end 10 degrees end up as 350 to 370, a 20-degree sweep
                // across the X axis.
                var arc = Arc.Create(new XYZ(cx, cy, 0), r, startA, endA, XYZ.BasisX, XYZ.BasisY);
                using var t = new Transaction(doc, "DorteRa: Create Arc");
                t.Start();
                var dc = doc.Create.NewDetailCurve(view, arc);
                t.Commit();
                return ToolResult.Ok(dc.Id.ToString(), "Arc created");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "create_text",
            Description = "Place a text note in the active view.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""x"":{""type"":""number""}, ""y"":{""type"":""number""},
                        ""text"":{""type"":""string""},
                        ""size"":{""type"":""number"", ""description"":""Text size in mm (default 3)""}
                    },
                    ""required"": [""x"",""y"",""text""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                // Takes whichever text note type the collector yields first, so the caller cannot
                // choose one; a document with none ends the tool with a failure before any
                // transaction starts.
                var typeId = new FilteredElementCollector(doc)
                    .OfClass(typeof(TextNoteType))
                    .FirstOrDefault()?.Id;
                if (typeId == null) return ToolResult.Fail("No text note type found");

                var pos = new XYZ(input.Value<double>("x") * MetresToFeet, input.Value<double>("y") * MetresToFeet, 0);
                using var t = new Transaction(doc, "DorteRa: Create Text");
                t.Start();
                // Left alignment places the note's text starting at pos rather than centred on it.
                var opts = new TextNoteOptions(typeId) { HorizontalAlignment = HorizontalTextAlignment.Left };
                // A missing or null text value is replaced by an empty string before it reaches
                // TextNote.Create.
                var note = TextNote.Create(doc, view.Id, pos, input.Value<string>("text") ?? "", opts);
                t.Commit();
                return ToolResult.Ok(note.Id.ToString(), "Text note created");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "create_polyline",
            Description = "Create a polyline (series of connected detail lines).",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""points"": {""type"":""array"", ""items"":{""type"":""object"",
                            ""properties"":{""x"":{""type"":""number""},""y"":{""type"":""number""}},
                            ""required"":[""x"",""y""]}}
                    },
                    ""required"": [""points""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                // The cast yields null when points is absent or not an array, which the check
                // below turns into a failure result.
                var pts = input["points"] as JArray;
                if (pts == null || pts.Count < 2) return ToolResult.Fail("Need at least 2 points");

                // All segments share one transaction, so they are committed together.
                using var t = new Transaction(doc, "DorteRa: Create Polyline");
                t.Start();
                ElementId? lastId = null;
                // Consecutive points are joined pairwise, so n points give n - 1 separate detail
                // lines, e.g. 5 points make 4 segments, and the last point is not joined back to
                // the first; two equal neighbouring points make a zero-length line that
                // Line.CreateBound rejects.
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var p0 = pts[i];
                    var p1 = pts[i + 1];
                    var line = Line.CreateBound(
                        new XYZ(p0.Value<double>("x") * MetresToFeet, p0.Value<double>("y") * MetresToFeet, 0),
                        new XYZ(p1.Value<double>("x") * MetresToFeet, p1.Value<double>("y") * MetresToFeet, 0));
                    var dc = doc.Create.NewDetailCurve(view, line);
                    // Each pass overwrites lastId, so only the final segment's id is returned; the
                    // earlier segments' ids are not reported.
                    lastId = dc.Id;
                }
                t.Commit();
                return ToolResult.Ok(lastId?.ToString() ?? "", $"Polyline created ({pts.Count - 1} segments)");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "create_hotspot",
            Description = "Place a reference point / annotation at a location.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""x"":{""type"":""number""}, ""y"":{""type"":""number""}
                    },
                    ""required"": [""x"",""y""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;
                var pos = new XYZ(input.Value<double>("x") * MetresToFeet, input.Value<double>("y") * MetresToFeet, 0);

                using var t = new Transaction(doc, "DorteRa: Create Hotspot");
                t.Start();
                // Draw a small cross at the point as a visual marker
                double size = 0.1 * MetresToFeet;
                // size, 0.1 m or 0.328084 ft, is half an arm, so each arm spans 0.2 m centred on
                // pos; l1 is horizontal and l2 vertical.
                var l1 = Line.CreateBound(new XYZ(pos.X - size, pos.Y, 0), new XYZ(pos.X + size, pos.Y, 0));
                var l2 = Line.CreateBound(new XYZ(pos.X, pos.Y - size, 0), new XYZ(pos.X, pos.Y + size, 0));
                doc.Create.NewDetailCurve(view, l1);
                // Both lines are created, but only the vertical line's id is returned as the
                // result.
                var dc = doc.Create.NewDetailCurve(view, l2);
                t.Commit();
                return ToolResult.Ok(dc.Id.ToString(), "Hotspot created");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "create_spline",
            Description = "Create a spline curve through a list of points.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""points"": {""type"":""array"", ""items"":{""type"":""object"",
                            ""properties"":{""x"":{""type"":""number""},""y"":{""type"":""number""}},
                            ""required"":[""x"",""y""]}}
                    },
                    ""required"": [""points""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                var ptsArr = input["points"] as JArray;
                if (ptsArr == null || ptsArr.Count < 2) return ToolResult.Fail("Need at least 2 points");

                // Points are converted in input order, so the spline passes through them in the
                // order given.
                var points = new List<XYZ>();
                foreach (var p in ptsArr)
                    points.Add(new XYZ(p.Value<double>("x") * MetresToFeet, p.Value<double>("y") * MetresToFeet, 0));

                // Passing false makes the Hermite spline open, so its two ends are not joined.
                var spline = HermiteSpline.Create(points, false);
                using var t = new Transaction(doc, "DorteRa: Create Spline");
                t.Start();
                var dc = doc.Create.NewDetailCurve(view, spline);
                t.Commit();
                return ToolResult.Ok(dc.Id.ToString(), "Spline created");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "create_fill",
            Description = "Create a filled region from a polygon.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""points"": {""type"":""array"", ""items"":{""type"":""object"",
                            ""properties"":{""x"":{""type"":""number""},""y"":{""type"":""number""}},
                            ""required"":[""x"",""y""]}}
                    },
                    ""required"": [""points""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                var pts = input["points"] as JArray;
                // A closed region needs at least three corners; two points would only give an edge
                // and its reverse.
                if (pts == null || pts.Count < 3) return ToolResult.Fail("Need at least 3 points");

                // As with text notes, the first filled region type the collector returns is used,
                // and a document with none fails before any transaction starts.
                var frtype = new FilteredElementCollector(doc)
                    .OfClass(typeof(FilledRegionType))
                    .FirstOrDefault()?.Id;
                if (frtype == null) return ToolResult.Fail("No filled region type found");

                var loop = new CurveLoop();
                for (int i = 0; i < pts.Count; i++)
                {
                    var p0 = pts[i];
                    // The modulo wraps the last index back to zero, so the final edge closes the
                    // polygon: with 4 points, i = 3 joins pts[3] to pts[0]. CurveLoop.Append needs
                    // each line to start where the previous one ended, which this ordering gives.
                    var p1 = pts[(i + 1) % pts.Count];
                    loop.Append(Line.CreateBound(
                        new XYZ(p0.Value<double>("x") * MetresToFeet, p0.Value<double>("y") * MetresToFeet, 0),
                        new XYZ(p1.Value<double>("x") * MetresToFeet, p1.Value<double>("y") * MetresToFeet, 0)));
                }

                using var t = new Transaction(doc, "DorteRa: Create Fill");
                t.Start();
                // The region is created in the active view from a single outer loop using the type
                // found above.
                var fr = FilledRegion.Create(doc, frtype, view.Id, new List<CurveLoop> { loop });
                t.Commit();
                return ToolResult.Ok(fr.Id.ToString(), "Filled region created");
            })
        });

        reg.Register(new ToolDef
        {
            Name = "create_dimension",
            Description = "Create a linear dimension between two reference points.",
            InputSchema = JObject.Parse(@"{
                    ""type"": ""object"",
                    ""properties"": {
                        ""start_x"":{""type"":""number""}, ""start_y"":{""type"":""number""},
                        ""end_x"":{""type"":""number""}, ""end_y"":{""type"":""number""},
                        ""offset"":{""type"":""number"", ""description"":""Dimension line offset (metres, default 0.5)""}
                    },
                    ""required"": [""start_x"",""start_y"",""end_x"",""end_y""]
                }"),
            Handler = input => RevitDispatcher.RunOnRevitThread(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                double x1 = input.Value<double>("start_x") * MetresToFeet;
                double y1 = input.Value<double>("start_y") * MetresToFeet;
                double x2 = input.Value<double>("end_x") * MetresToFeet;
                double y2 = input.Value<double>("end_y") * MetresToFeet;
                // Value<double?> gives null when offset is missing, so the default 0.5 m applies,
                // which is 1.64042 ft.
                double offset = (input.Value<double?>("offset") ?? 0.5) * MetresToFeet;

                // Revit's linear dimension needs a ReferenceArray with 2 refs.
                // Use endpoints of short detail lines drawn at the two points.
                using var t = new Transaction(doc, "DorteRa: Create Dimension");
                t.Start();

                // Each helper line rises 0.01 in Y from its point, in feet and not scaled by
                // MetresToFeet, so that its start sits exactly on the requested point.
                var l1 = Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x1, y1 + 0.01, 0));
                var l2 = Line.CreateBound(new XYZ(x2, y2, 0), new XYZ(x2, y2 + 0.01, 0));
                var dc1 = doc.Create.NewDetailCurve(view, l1);
                var dc2 = doc.Create.NewDetailCurve(view, l2);

                var refs = new ReferenceArray();
                // GetEndPointReference(0) refers to the start of each helper line, which is the
                // requested point itself.
                refs.Append(dc1.GeometryCurve.GetEndPointReference(0));
                refs.Append(dc2.GeometryCurve.GetEndPointReference(0));

                // The dimension line is the two points shifted up by offset in Y; for (0, 0) and
                // (3, 0) m with the default offset it runs from (0, 1.64) to (9.84, 1.64) ft.
                var dimLine = Line.CreateBound(
                    new XYZ(x1, y1 + offset, 0),
                    new XYZ(x2, y2 + offset, 0));
                // The two helper detail lines stay in the view after the dimension is created,
                // since the dimension's references point to them.
                var dim = doc.Create.NewDimension(view, dimLine, refs);

                t.Commit();
                return ToolResult.Ok(dim.Id.ToString(), "Dimension created");
            })
        });
    }
}
