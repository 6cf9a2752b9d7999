/*
 * Calls each building, drafting, family and query tool through a fresh RevitSession's registry and
 * checks the resulting elements, their geometry, and the error text and element count after
 * failures. Tools take metres and degrees, while the document holds feet and radians, so expected
 * values are converted with the Model helpers. Every test class creates its own session, which
 * replaces the active document with a new sample project that has Level 1 at elevation 0 and Level
 * 2 at 3 m. Failure cases compare Count before and after to show that a failed tool leaves no
 * element behind.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using Xunit;
using static Autodesk.Revit.DB.BuiltInParameter;

namespace DorteRa.Tests
{
    /// <summary>
    /// Shared helpers: unit conversion, element lookup by class and name, location access, and
    /// short ways to create walls and place families.
    /// </summary>
    internal static class Model
    {
        /// <summary>
        /// Feet per metre and square feet per square metre; area parameters are divided by SqFt to
        /// compare in square metres.
        /// </summary>
        public const double Ft = 3.28084, SqFt = 10.7639111056;
        /// <summary>
        /// Converts metre coordinates to a point in feet, e.g. P(1, 2) gives (3.28084, 6.56168, 0).
        /// </summary>
        public static XYZ P(double x, double y, double z = 0) => new XYZ(x * Ft, y * Ft, z * Ft);
        public static void Near(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual, 1e-6), $"{expected} != {actual}");
        public static string Sid(this Element e) => e.Id.ToString();
        /// <summary>
        /// Collects by class, so it includes both instances and types of T.
        /// </summary>
        public static List<T> All<T>(this RevitSession r) where T : Element => new FilteredElementCollector(r.Doc).OfClass(typeof(T)).Cast<T>().ToList();
        /// <summary>
        /// Single throws unless exactly one element of T has the name.
        /// </summary>
        public static T Get<T>(this RevitSession r, string name) where T : Element => r.All<T>().Single(e => e.Name == name);
        /// <summary>
        /// Counts all elements, so any leftover from a failed tool changes the result.
        /// </summary>
        public static int Count(this RevitSession r) => new FilteredElementCollector(r.Doc).OfClass(typeof(Element)).GetElementCount();
        /// <summary>
        /// The casts throw if the element has the other kind of location.
        /// </summary>
        public static XYZ Pt(this Element e) => ((LocationPoint)e.Location).Point;
        public static Curve Crv(this Element e) => ((LocationCurve)e.Location).Curve;
        public static string[] Ids(this JToken list) => list.Select(e => (string)e["id"]).ToArray();
        public static string[] Names(this JToken list) => list.Select(e => (string)e["name"]).ToArray();

        public static Wall Wall(this RevitSession r, double x0, double y0, double x1, double y1) =>
            (Wall)r.Created("create_wall", new { start_x = x0, start_y = y0, end_x = x1, end_y = y1 });

        /// <summary>
        /// Four walls around the rectangle, each ending where the next starts, so they form a
        /// closed loop.
        /// </summary>
        public static void Box(this RevitSession r, double x0, double y0, double x1, double y1)
        {
            r.Wall(x0, y0, x1, y0); r.Wall(x1, y0, x1, y1); r.Wall(x1, y1, x0, y1); r.Wall(x0, y1, x0, y0);
        }

        public static FamilyInstance Place(this RevitSession r, string name, double x, double y) =>
            (FamilyInstance)r.Created("place_family_instance", new { name, x, y });

        /// <summary>
        /// Pairs up the numbers: Pts(0, 0, 6, 0) gives [{x=0, y=0}, {x=6, y=0}]; a trailing odd
        /// number is dropped by the integer division.
        /// </summary>
        public static object Pts(params double[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new { x = xy[2 * i], y = xy[2 * i + 1] }).ToArray();
    }

    // ── Building elements, openings and rooms ──
    public class BuildToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void CreateWall_BetweenThePoints_WithItsHeightAndThickness()
        {
            var w = Assert.IsType<Wall>(_r.Created("create_wall", new { start_x = 1, start_y = 2, end_x = 6, end_y = 2, height = 2.7 }));
            Model.Near(Model.P(1, 2), w.Crv().GetEndPoint(0));
            Model.Near(Model.P(6, 2), w.Crv().GetEndPoint(1));
            // The 2.7 m height is stored as unconnected height in feet.
            Assert.Equal(2.7 * Model.Ft, w.get_Parameter(WALL_USER_HEIGHT_PARAM).AsDouble(), 6);
            // With no level_index the wall goes on Level 1.
            Assert.Equal(_r.Get<Level>("Level 1").Id, w.LevelId);

            // A thickness takes the type of that width, or a new one that the next wall shares.
            var ext = (Wall)_r.Created("create_wall", new { start_x = 0, start_y = 0, end_x = 5, end_y = 0, thickness = 0.3 });
            // 0.3 m matches the width of the existing 300 mm brick type, so that type is used.
            Assert.Equal("Exterior - Brick on Block 300mm", ext.WallType.Name);
            var a = (Wall)_r.Created("create_wall", new { start_x = 0, start_y = 2, end_x = 5, end_y = 2, thickness = 0.25 });
            var b = (Wall)_r.Created("create_wall", new { start_x = 0, start_y = 4, end_x = 5, end_y = 4, thickness = 0.25 });
            Assert.Equal(0.25 * Model.Ft, a.Width, 6);
            // No type has 0.25 m, so the first wall makes one and the second reuses it.
            Assert.Equal(a.WallType.Id, b.WallType.Id);
        }

        [Fact]
        public void CreateFloor_CoversTheRectangle()
        {
            var f = Assert.IsType<Floor>(_r.Created("create_floor", new { x = 1, y = 1, width = 4, height = 3, level_index = 1 }));
            // 4 m × 3 m gives 12 m²; level_index 1 is Level 2.
            Assert.Equal(12, f.get_Parameter(HOST_AREA_COMPUTED).AsDouble() / Model.SqFt, 4);
            Assert.Equal(_r.Get<Level>("Level 2").Id, f.LevelId);
        }

        [Fact]
        public void CreateColumn_StandsOnTheLevel()
        {
            var c = Assert.IsType<FamilyInstance>(_r.Created("create_column", new { x = 2, y = 3, level_index = 1 }));
            Assert.Equal((BuiltInCategory.OST_StructuralColumns, StructuralType.Column), (c.Category.BuiltInCategory, c.StructuralType));
            // Level 2 lies at 3 m, so the column's point is at z = 3.
            Model.Near(Model.P(2, 3, 3), c.Pt());
            Assert.Equal(_r.Get<Level>("Level 2").Id, c.LevelId);
        }

        [Fact]
        public void CreateBeam_SpansThePointsAtTheLevel()
        {
            var b = Assert.IsType<FamilyInstance>(_r.Created("create_beam", new { start_x = 0, start_y = 0, end_x = 4, end_y = 1, level_index = 1 }));
            Assert.Equal((BuiltInCategory.OST_StructuralFraming, StructuralType.Beam), (b.Category.BuiltInCategory, b.StructuralType));
            // The beam's ends sit at the level's elevation, 3 m.
            Model.Near(Model.P(0, 0, 3), b.Crv().GetEndPoint(0));
            Model.Near(Model.P(4, 1, 3), b.Crv().GetEndPoint(1));
        }

        [Fact]
        public void CreateRoof_OverTheFootprint_EveryEdgeSloped()
        {
            var roof = Assert.IsType<FootPrintRoof>(_r.Created("create_roof", new { points = Model.Pts(0, 0, 6, 0, 6, 4, 0, 4), slope = 30 }));
            var edges = roof.GetProfiles().get_Item(0).ToList();
            Assert.Equal(4, edges.Count);
            Assert.All(edges, e => Assert.True(roof.get_DefinesSlope(e)));
            // A 30° slope is stored as its tangent, tan(π/6) ≈ 0.577, on each of the four edges.
            Assert.All(edges, e => Assert.Equal(Math.Tan(Math.PI / 6), roof.get_SlopeAngle(e), 6));
            Assert.Equal(24, roof.get_Parameter(HOST_AREA_COMPUTED).AsDouble() / Model.SqFt, 4);
            // Two points cannot enclose a footprint, so the tool fails.
            Assert.False(_r.Run("create_roof", new { points = Model.Pts(0, 0, 1, 0) }).Success);
        }

        [Fact]
        public void CreateDoorAndWindow_AreHostedInTheWall_WindowAtItsSill()
        {
            var wall = _r.Wall(0, 0, 6, 0);
            // Openings take the host wall by id and a point on it.
            var door = (FamilyInstance)_r.Created("create_door", new { wall_id = wall.Sid(), x = 1.5, y = 0 });
            var window = (FamilyInstance)_r.Created("create_window", new { wall_id = wall.Sid(), x = 4, y = 0, sill = 1.1 });
            Assert.Equal((BuiltInCategory.OST_Doors, wall.Id), (door.Category.BuiltInCategory, door.Host.Id));
            Assert.Equal((BuiltInCategory.OST_Windows, wall.Id), (window.Category.BuiltInCategory, window.Host.Id));
            Model.Near(Model.P(1.5, 0), door.Pt());
            // The sill is given in metres and stored in feet.
            Assert.Equal(1.1 * Model.Ft, window.get_Parameter(INSTANCE_SILL_HEIGHT_PARAM).AsDouble(), 6);
        }

        [Fact]
        public void Openings_NeedAWallAndAPointOnIt_AFailureLeavesNothing()
        {
            var wall = _r.Wall(0, 0, 6, 0);
            var before = _r.Count();
            // A non-numeric id is rejected as invalid before any lookup.
            Assert.Equal("Invalid wall_id: abc", _r.Run("create_door", new { wall_id = "abc", x = 1, y = 0 }).Error);
            var level = _r.Get<Level>("Level 1").Sid();
            // A valid id of an element that is not a wall, here a level, is reported as not found.
            Assert.Equal("Wall not found: " + level, _r.Run("create_window", new { wall_id = level, x = 1, y = 0 }).Error);
            // A point 3 m away from the wall fails.
            Assert.False(_r.Run("create_window", new { wall_id = wall.Sid(), x = 9, y = 3 }).Success);
            Assert.Equal(before, _r.Count());
            // The failed attempts leave no element behind and no window type activated.
            Assert.DoesNotContain(_r.All<FamilySymbol>(), s => s.Category.BuiltInCategory == BuiltInCategory.OST_Windows && s.IsActive);
        }

        [Fact]
        public void CreateRoom_InsideFourWalls_HasTheirArea_OutsideFailsAndLeavesNoRoom()
        {
            _r.Box(0, 0, 5, 4);
            var room = Assert.IsType<Room>(_r.Created("create_room", new { x = 2, y = 2, name = "Living", number = "101" }));
            Assert.Equal(("Living", "101"), (room.get_Parameter(ROOM_NAME).AsString(), room.Number));
            // The room fills the 5 m × 4 m box, 20 m².
            Assert.Equal(20, room.Area / Model.SqFt, 4);

            var outside = _r.Run("create_room", new { x = 8, y = 2, name = "Yard" });
            Assert.Equal("Could not create room — point may not be inside enclosed walls", outside.Error);
            // The failed room outside the box is not kept; only the first room exists.
            Assert.Single(_r.All<Room>());
        }

        [Fact]
        public void LevelIndex_OutOfRange_IsNotFound()
        {
            // Level 2 is the last index, so 99 is out of range and no wall is created.
            Assert.Equal("Level not found at index 99", _r.Run("create_wall", new { start_x = 0, start_y = 0, end_x = 3, end_y = 0, level_index = 99 }).Error);
            Assert.Empty(_r.All<Wall>());
        }
    }

    // ── 2D drafting in the active view ──
    public class DraftingToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void LineArcPolylineSplineHotspot_AreDetailCurvesInTheActiveView()
        {
            var view = _r.Doc.ActiveView.Id;
            var line = Assert.IsType<DetailCurve>(_r.Created("create_line", new { start_x = 0, start_y = 0, end_x = 3, end_y = 0 }));
            Model.Near(Model.P(3, 0), line.Crv().GetEndPoint(1));
            // From centre (1, 1) with radius 2, 270° starts at (1, −1) and 90° ends at (1, 3).
            var arc = Assert.IsType<Arc>(_r.Created("create_arc", new { center_x = 1, center_y = 1, radius = 2, start_angle = 270, end_angle = 90 }).Crv());
            Assert.Equal(2 * Model.Ft, arc.Radius, 6);
            Model.Near(Model.P(1, -1), arc.GetEndPoint(0));
            Model.Near(Model.P(1, 3), arc.GetEndPoint(1));

            var poly = _r.Run("create_polyline", new { points = Model.Pts(0, 5, 2, 5, 2, 7) });
            // Three points give two segments.
            Assert.Equal("Polyline created (2 segments)", poly.Message);
            var spline = Assert.IsType<HermiteSpline>(_r.Created("create_spline", new { points = Model.Pts(0, 9, 1, 10, 2, 9) }).Crv());
            Assert.Equal(3, spline.ControlPoints.Count);
            _r.Created("create_hotspot", new { x = 5, y = 5 });

            var curves = _r.All<DetailCurve>();
            // Seven curves: line, arc, two polyline segments, spline, and two curves for the
            // hotspot.
            Assert.Equal(7, curves.Count);
            Assert.All(curves, c => Assert.Equal(view, c.OwnerViewId));
            // The hotspot's two curves are the ones whose midpoints fall on (5, 5).
            Assert.Equal(2, curves.Count(c => ((c.Crv().GetEndPoint(0) + c.Crv().GetEndPoint(1)) / 2).IsAlmostEqualTo(Model.P(5, 5), 1e-6)));
        }

        [Fact]
        public void TextFillAndDimension_AreAnnotationsInTheActiveView()
        {
            var view = _r.Doc.ActiveView.Id;
            var note = Assert.IsType<TextNote>(_r.Created("create_text", new { x = 1, y = 2, text = "Kitchen" }));
            Assert.Equal(("Kitchen", view), (note.Text, note.OwnerViewId));
            Model.Near(Model.P(1, 2), note.Coord);

            var fill = Assert.IsType<FilledRegion>(_r.Created("create_fill", new { points = Model.Pts(0, 0, 2, 0, 2, 2, 0, 2) }));
            // The 2 m square fill is 4 m² and belongs to the active view.
            Assert.Equal((4.0, view), (Math.Round(fill.get_Parameter(HOST_AREA_COMPUTED).AsDouble() / Model.SqFt, 4), fill.OwnerViewId));

            var dim = Assert.IsType<Dimension>(_r.Created("create_dimension", new { start_x = 0, start_y = 0, end_x = 4, end_y = 0, offset = 1 }));
            Assert.Equal(4 * Model.Ft, dim.Value.Value, 6);
            // An offset of 1 moves the dimension line to y = 1 while it still measures 4 m.
            Model.Near(Model.P(0, 1), dim.Curve.GetEndPoint(0));
        }

        [Fact]
        public void Drafting_NeedsEnoughPoints_AndAViewThatHoldsDetails()
        {
            Assert.Equal("Need at least 2 points", _r.Run("create_polyline", new { points = Model.Pts(0, 0) }).Error);
            Assert.Equal("Need at least 2 points", _r.Run("create_spline", new { points = Model.Pts(0, 0) }).Error);
            Assert.Equal("Need at least 3 points", _r.Run("create_fill", new { points = Model.Pts(0, 0, 1, 1) }).Error);
            // A 3D view cannot hold detail curves or dimensions, so both tools below fail there.
            _r.App.ActiveUIDocument.ActiveView = _r.Get<View3D>("{3D}");
            var before = _r.Count();
            Assert.False(_r.Run("create_line", new { start_x = 0, start_y = 0, end_x = 1, end_y = 0 }).Success);
            Assert.False(_r.Run("create_dimension", new { start_x = 0, start_y = 0, end_x = 1, end_y = 0 }).Success);
            // Neither failure leaves an element behind.
            Assert.Equal(before, _r.Count());
        }
    }

    // ── Families and furniture ──
    public class FamilyToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void SearchFamilies_MatchesFamilyOrTypeName_UpToTheLimit()
        {
            var doors = _r.Json("search_families", new { query = "DOOR" });
            // The query matches regardless of case, and both door types come back in this order.
            Assert.Equal(new[] { "900 x 2100mm", "800 x 2100mm" }, doors["results"].Select(e => (string)e["type_name"]));
            Assert.All(doors["results"], e => Assert.Equal(("Single Door", "Doors"), ((string)e["family_name"], (string)e["category"])));
            Assert.Equal(_r.Get<FamilySymbol>("900 x 2100mm").Sid(), (string)doors["results"][0]["id"]);
            // max_results caps the count, here at 1 of the types whose names contain "mm".
            Assert.Equal(1, _r.Json("search_families", new { query = "mm", max_results = 1 })["count"]);
            // An empty query with a category filter returns every type of that category, here the
            // two doors.
            Assert.Equal(new[] { "Doors", "Doors" }, _r.Json("search_families", new { query = "", category = "doors" })["results"].Select(e => (string)e["category"]));
        }

        [Fact]
        public void PlaceFamilyInstance_ById_AtThePointOnTheLevel()
        {
            var sofa = _r.Get<FamilySymbol>("2 Seat 1800mm");
            var fi = Assert.IsType<FamilyInstance>(_r.Created("place_family_instance", new { family_type_id = sofa.Sid(), x = 2, y = 3, level_index = 1 }));
            Assert.Equal(sofa.Id, fi.Symbol.Id);
            // level_index 1 puts the instance at Level 2's 3 m elevation.
            Model.Near(Model.P(2, 3, 3), fi.Pt());
        }

        [Fact]
        public void PlaceFamilyInstance_ByName_Rotated()
        {
            var r = _r.Run("place_family_instance", new { name = "dining", x = 1, y = 1, rotation = 90 });
            // A partial name, in any case, finds the type, and the message names family and type.
            Assert.Equal("Placed Dining Table : 1800 x 900mm", r.Message);
            var fi = (FamilyInstance)_r.Doc.GetElement(new ElementId(int.Parse(r.ElementId)));
            // Placement activates the type if it was not active.
            Assert.True(fi.Symbol.IsActive);
            // 90° is stored as π/2 radians.
            Assert.Equal(Math.PI / 2, ((LocationPoint)fi.Location).Rotation, 6);
            Model.Near(Model.P(1, 1), fi.Pt());
        }

        [Fact]
        public void GetFamilyProperties_ReportsTheTypeParameters()
        {
            var j = _r.Json("get_family_properties", new { family_type_id = _r.Get<FamilySymbol>("900 x 2100mm").Sid() });
            Assert.Equal(("Single Door", "900 x 2100mm", "Doors"), ((string)j["family_name"], (string)j["type_name"], (string)j["category"]));
            // Length parameters are reported in metres with three decimals.
            Assert.Equal(("0.900 m", "2.100 m"), ((string)j["parameters"]["Width"], (string)j["parameters"]["Height"]));
        }

        [Fact]
        public void Families_UnknownTypeOrId_Fail_AndNothingIsPlaced()
        {
            var before = _r.Count();
            Assert.Equal("Family type not found. Use search_families to find available types.",
                _r.Run("place_family_instance", new { family_type_id = "abc", name = "piano", x = 0, y = 0 }).Error);
            Assert.Equal("Invalid family_type_id", _r.Run("get_family_properties", new { family_type_id = "abc" }).Error);
            // A valid id of something that is not a family type gives a different message than an
            // unparsable one.
            Assert.Equal("Family type not found", _r.Run("get_family_properties", new { family_type_id = _r.Get<Level>("Level 1").Sid() }).Error);
            Assert.Equal(before, _r.Count());
        }
    }

    // ── Queries and levels ──
    public class QueryToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void GetProjectInfo_NamesTheProjectLevelsAndActiveView()
        {
            var j = _r.Json("get_project_info");
            Assert.Equal(("Sample House", "House A", "Level 1", 2), ((string)j["project_name"], (string)j["building_name"], (string)j["active_view"], (int)j["level_count"]));
            Assert.Equal(new[] { "Level 1", "Level 2" }, j["levels"].Names());
            // Level 2 is reported at 3.0 m, converted back from feet.
            Assert.Equal(3.0, (double)j["levels"][1]["elevation_m"]);
        }

        [Fact]
        public void GetElements_ByCategory_OrEveryViewIndependentInstance()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            var sofa = _r.Place("sofa", 1, 1);
            var line = _r.Created("create_line", new { start_x = 0, start_y = 0, end_x = 1, end_y = 0 });
            var walls = _r.Json("get_elements", new { category = "Wall" });
            // "Wall" selects the Walls category, so only the wall comes back.
            Assert.Equal(new[] { wall.Sid() }, walls["elements"].Ids());
            Assert.Equal("Walls", (string)walls["elements"][0]["category"]);

            var all = _r.Json("get_elements", new { max_results = 1000 })["elements"].Ids();
            Assert.Contains(wall.Sid(), all);
            Assert.Contains(sofa.Sid(), all);
            // Listing without a category leaves out the view-specific detail line and the family
            // type, keeping model instances.
            Assert.DoesNotContain(line.Sid(), all);
            Assert.DoesNotContain(sofa.Symbol.Sid(), all);
            // max_results 2 limits the count to two.
            Assert.Equal(2, _r.Json("get_elements", new { max_results = 2 })["count"]);
        }

        [Fact]
        public void GetElementInfo_GivesLocationAndWritableParameters()
        {
            var wall = _r.Wall(1, 2, 5, 2);
            var j = _r.Json("get_element_info", new { element_id = wall.Sid() });
            Assert.Equal(("Walls", "Generic - 200mm", "curve"), ((string)j["category"], (string)j["type_name"], (string)j["location"]["type"]));
            // A curve location is given as start and end in metres.
            Assert.Equal(new[] { 1.0, 2, 5, 2 }, new[] { "start_x_m", "start_y_m", "end_x_m", "end_y_m" }.Select(k => (double)j["location"][k]));
            Assert.Equal("3.000 m", (string)j["parameters"]["Unconnected Height"]);
            // Length is not listed among the parameters, while Unconnected Height is.
            Assert.Null(j["parameters"]["Length"]);

            var col = _r.Created("create_column", new { x = 2, y = 3, level_index = 1 });
            var p = _r.Json("get_element_info", new { element_id = col.Sid() })["location"];
            // The column's point location is at z = 3 m, the elevation of Level 2.
            Assert.Equal(("point", 2.0, 3.0, 3.0), ((string)p["type"], (double)p["x_m"], (double)p["y_m"], (double)p["z_m"]));
        }

        [Fact]
        public void ListLevels_InElevationOrder_WithTheCurrentLevel()
        {
            var j = _r.Json("list_levels");
            // Two levels, with Level 1 as the current one.
            Assert.Equal((2, "Level 1"), ((int)j["count"], (string)j["current_level"]));
            Assert.Equal(new[] { _r.Get<Level>("Level 1").Sid(), _r.Get<Level>("Level 2").Sid() }, j["levels"].Ids());
            Assert.Equal(3.0, (double)j["levels"][1]["elevation_m"]);
        }

        [Fact]
        public void CreateLevel_NamedAtTheElevation()
        {
            var level = Assert.IsType<Level>(_r.Created("create_level", new { name = "Roof", elevation = 6.5 }));
            Assert.Equal("Roof", level.Name);
            // Elevation in metres is stored in feet.
            Assert.Equal(6.5 * Model.Ft, level.Elevation, 6);
        }

        [Fact]
        public void SetActiveLevel_ByNameOrIndex_OpensItsPlan()
        {
            // The level name is matched regardless of case.
            Assert.True(_r.Run("set_active_level", new { level_name = "level 2" }).Success);
            Assert.Equal("Level 2", ((ViewPlan)_r.Doc.ActiveView).GenLevel.Name);
            Assert.True(_r.Run("set_active_level", new { level_index = 0 }).Success);
            Assert.Equal("Level 1", ((ViewPlan)_r.Doc.ActiveView).GenLevel.Name);

            _r.Created("create_level", new { name = "Roof", elevation = 6 });
            // A new level has no floor plan to open, so selecting it fails.
            Assert.Equal("No floor plan view found for level: Roof", _r.Run("set_active_level", new { level_name = "Roof" }).Error);
            Assert.Equal("Level not found", _r.Run("set_active_level", new { level_name = "Attic" }).Error);
            // The failures leave Level 1's plan as the active view.
            Assert.Equal("Level 1", _r.Doc.ActiveView.Name);
        }
    }
}
