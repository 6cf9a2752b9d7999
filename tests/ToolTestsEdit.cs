/*
 * Tests the add-in's tool commands end to end against a RevitSession. Each test sends a tool name
 * and an anonymous-object argument set through Json, Run or Created, then checks the reply or
 * reads the document back through the Revit API. The classes are grouped by tool area: views and
 * overrides, attributes, parameters, modification, and project-level export and snapshot tools.
 * Many tests also check that a refused call leaves element counts, geometry, overrides and the
 * active view as they were.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using Xunit;
using static Autodesk.Revit.DB.BuiltInParameter;

namespace DorteRa.Tests
{
    // ── Views, overrides and the build-phase reveal ──
    public class ViewToolTests
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for each [Fact], so every test gets its
        /// own fresh session and sees none of the elements made by other tests.
        /// </summary>
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void ListViews_FiltersByType_AndMarksTheActiveView()
        {
            var plans = _r.Json("list_views", new { type_filter = "FloorPlan" });
            Assert.Equal(new[] { "Level 1", "Level 2" }, plans["views"].Names());
            // The flags line up with the names above, so Level 1 is the active view at session
            // start.
            Assert.Equal(new[] { true, false }, plans["views"].Select(v => (bool)v["is_active"]));
            // An unfiltered call counts three views, which matches the two plans here plus the
            // single 3D view below.
            Assert.Equal(3, _r.Json("list_views")["count"]);
            // The lowercase filter "3d" must select the one view whose reported type is "ThreeD";
            // Single fails if it matches none or more than one.
            Assert.Equal("ThreeD", _r.Json("list_views", new { type_filter = "3d" })["views"].Single().Value<string>("type"));
        }

        [Fact]
        public void CreateView_IsAPlanOfTheLevel_WithItsName()
        {
            var v = Assert.IsType<ViewPlan>(_r.Created("create_view", new { name = "Furniture Plan", level_index = 1 }));
            // level_index 1 produces a plan on Level 2, so the index is zero-based.
            Assert.Equal(("Furniture Plan", "Level 2"), (v.Name, v.GenLevel.Name));
        }

        [Fact]
        public void ActivateView_ByIdOrName()
        {
            var v3d = _r.Get<View3D>("{3D}");
            // The tool echoes the activated view's id back as ElementId, and the document's active
            // view really switches.
            Assert.Equal(v3d.Sid(), _r.Run("activate_view", new { view_id = v3d.Sid() }).ElementId);
            Assert.Equal(v3d.Id, _r.Doc.ActiveView.Id);
            // "abc" does not parse as an id, but the call still succeeds through view_name, and
            // "level 2" matches the view named "Level 2" without regard to case.
            Assert.True(_r.Run("activate_view", new { view_id = "abc", view_name = "level 2" }).Success);
            Assert.Equal("Level 2", _r.Doc.ActiveView.Name);
            // A name that matches nothing is an error and must not move the active view.
            Assert.Equal("View not found", _r.Run("activate_view", new { view_name = "Section 9" }).Error);
            Assert.Equal("Level 2", _r.Doc.ActiveView.Name);
        }

        [Fact]
        public void SetGraphicOverride_ColoursAndFadesTheElementInTheActiveView()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            Assert.True(_r.Run("set_graphic_override", new { element_id = wall.Sid(), color_r = 255, color_g = 128, color_b = 0, transparency = 40, halftone = true }).Success);
            var o = _r.Doc.ActiveView.GetElementOverrides(wall.Id);
            Assert.Equal((40, true), (o.Transparency, o.Halftone));
            Assert.Equal((255, 128, 0), (o.ProjectionLineColor.Red, o.ProjectionLineColor.Green, o.ProjectionLineColor.Blue));
            // The surface foreground pattern is expected to take the same colour as the projection
            // lines.
            Assert.Equal(o.ProjectionLineColor.Red, o.SurfaceForegroundPatternColor.Red);
        }

        [Fact]
        public void BuildPhases_HideEverything_ThenRevealCumulatively()
        {
            var wall = _r.Wall(0, 0, 6, 0);
            var floor = _r.Created("create_floor", new { x = 0, y = 0, width = 6, height = 4 });
            var roof = _r.Created("create_roof", new { points = Model.Pts(0, 0, 6, 0, 6, 4, 0, 4) });
            var door = _r.Created("create_door", new { wall_id = wall.Sid(), x = 2, y = 0 });
            var sofa = _r.Place("sofa", 3, 2);
            var counts = _r.Json("prepare_build_phases")["phase_counts"];
            // The eight phase counts add up to five, one for each element created above. Phases 5
            // to 7 are expected to be empty.
            Assert.Equal(new[] { 1, 1, 1, 1, 0, 0, 0, 1 }, Enumerable.Range(1, 8).Select(i => (int)counts["phase_" + i]));
            var view = _r.Doc.ActiveView;
            // An element counts as hidden only when its override is both halftone and fully
            // transparent (100).
            bool Hidden(Element e) => view.GetElementOverrides(e.Id) is var o && o.Halftone && o.Transparency == 100;
            Assert.All(new[] { wall, floor, roof, door, sofa }, e => Assert.True(Hidden(e)));

            Assert.Equal("Revealed phase 2 (Floors) — 2 elements shown", _r.Run("reveal_build_phase", new { phase = 2 }).Message);
            // Reveal is cumulative: phase 2 shows phases 1 and 2, which is 1 + 1 = 2 elements, so
            // wall and floor are unhidden while roof, door and sofa stay hidden.
            Assert.Equal(new[] { false, false, true, true, true }, new[] { wall, floor, roof, door, sofa }.Select(Hidden));
            _r.Run("reveal_build_phase", new { phase = 0 });
            // Phase 0 is expected to clear the hiding from every element.
            Assert.DoesNotContain(new[] { wall, floor, roof, door, sofa }, Hidden);
        }

        [Fact]
        public void ViewFailures_RollBack_AndLeaveTheDocumentAsItWas()
        {
            var views = _r.All<View>().Count;
            // A view named like an existing one must fail without adding a view.
            Assert.False(_r.Run("create_view", new { name = "Level 2" }).Success);
            Assert.Equal(views, _r.All<View>().Count);

            var levels = _r.All<Level>().Count;
            Assert.Contains("already in use", _r.Run("create_level", new { name = "Level 2", elevation = 9 }).Error);
            Assert.Equal(levels, _r.All<Level>().Count);

            var wall = _r.Wall(0, 0, 4, 0);
            _r.Run("set_graphic_override", new { element_id = wall.Sid(), transparency = 40 });
            // Transparency 150 is refused, and the whole call rolls back. The halftone in the same
            // request must not be applied either, so the earlier override of 40 and no halftone
            // remains.
            Assert.False(_r.Run("set_graphic_override", new { element_id = wall.Sid(), transparency = 150, halftone = true }).Success);
            Assert.Equal((40, false), (_r.Doc.ActiveView.GetElementOverrides(wall.Id).Transparency, _r.Doc.ActiveView.GetElementOverrides(wall.Id).Halftone));
            // An id that parses but matches no element also fails.
            Assert.False(_r.Run("set_graphic_override", new { element_id = "999999", halftone = true }).Success);
        }
    }

    // ── Materials, styles, worksets, categories and types ──
    public class AttributeToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void ListMaterialsLineStylesAndFillPatterns()
        {
            var mats = _r.Json("list_materials")["materials"];
            // The session's document starts with seven materials.
            Assert.Equal(7, mats.Count());
            Assert.Equal(_r.Get<Material>("Brick").Sid(), (string)mats.Single(m => (string)m["name"] == "Brick")["id"]);
            // Colour comes back as text, and Brick reports it as a hex string.
            Assert.Equal(("#B22222", ""), ((string)mats.Single(m => (string)m["name"] == "Brick")["color"], (string)mats.Single(m => (string)m["name"] == "Default")["color"]));
            Assert.Equal(new[] { "Thin Lines", "Medium Lines", "Wide Lines", "Hidden Lines", "<Sketch>" }, _r.Json("list_line_styles")["line_styles"].Names());
            var fills = _r.Json("list_fill_patterns")["fill_patterns"];
            Assert.Equal(new[] { "<Solid fill>", "Diagonal Crosshatch", "Brick 75x225mm", "Parquet 300mm" }, fills.Names());
            // Targets line up with the names above: the first two patterns are drafting, the last
            // two are model.
            Assert.Equal(new[] { "Drafting", "Drafting", "Model", "Model" }, fills.Select(f => (string)f["target"]));
        }

        [Fact]
        public void ListWorksets_EmptyUnlessWorkshared_ThenTheUserWorksets()
        {
            var none = _r.Json("list_worksets");
            // Before worksharing is enabled, the tool reports false with an empty list rather than
            // failing.
            Assert.Equal((false, 0), ((bool)none["workshared"], none["worksets"].Count()));
            _r.Doc.EnableWorksharing("Shared Levels and Grids", "Workset1");
            var ws = _r.Json("list_worksets");
            Assert.Equal((true, 2), ((bool)ws["workshared"], (int)ws["count"]));
            // Only the two worksets named in EnableWorksharing are listed, with Workset1 first.
            Assert.Equal(new[] { "Workset1", "Shared Levels and Grids" }, ws["worksets"].Names());
        }

        [Fact]
        public void SetElementMaterial_OnAnInstanceWithAMaterialParameter()
        {
            var sofa = _r.Place("sofa", 1, 1);
            var oak = _r.Get<Material>("Oak");
            Assert.True(_r.Run("set_element_material", new { element_id = sofa.Sid(), material_id = oak.Sid() }).Success);
            // The tool writes the material id into the instance's ELEM_MATERIAL_PARAM.
            Assert.Equal(oak.Id, sofa.get_Parameter(ELEM_MATERIAL_PARAM).AsElementId());

            var wall = _r.Wall(0, 0, 3, 0);
            // A wall has no such parameter, so it is refused with this message.
            Assert.Equal("Element does not support material assignment via parameter", _r.Run("set_element_material", new { element_id = wall.Sid(), material_id = oak.Sid() }).Error);
            // A non-numeric material id is refused, and the last assertion confirms the sofa keeps
            // the Oak assigned above.
            Assert.Equal("Invalid material_id", _r.Run("set_element_material", new { element_id = sofa.Sid(), material_id = "oak" }).Error);
            Assert.Equal(oak.Id, sofa.get_Parameter(ELEM_MATERIAL_PARAM).AsElementId());
        }

        [Fact]
        public void Categories_ListModelOnes_AndHideOneInTheActiveView()
        {
            var cats = _r.Json("list_categories")["categories"];
            Assert.Contains("Furniture", cats.Names());
            // Furniture is listed but Text Notes is not, and every listed category starts visible.
            Assert.DoesNotContain("Text Notes", cats.Names());
            Assert.All(cats, c => Assert.True((bool)c["visible"]));

            // The lookup ignores case, and the message echoes the name as it was given.
            Assert.Equal("Category 'furniture' hidden", _r.Run("set_category_visibility", new { category_name = "furniture", visible = false }).Message);
            var furniture = _r.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Furniture);
            Assert.True(_r.Doc.ActiveView.GetCategoryHidden(furniture.Id));
            // list_categories reflects the active view's hidden state after the change.
            Assert.False((bool)_r.Json("list_categories")["categories"].Single(c => (string)c["name"] == "Furniture")["visible"]);
            Assert.Equal("Category not found: Sofas", _r.Run("set_category_visibility", new { category_name = "Sofas", visible = false }).Error);
        }

        [Fact]
        public void ListWallTypes_WithWidthAndLayers()
        {
            var types = _r.Json("list_wall_types")["wall_types"];
            Assert.Equal(4, types.Count());
            var ext = types.Single(t => (string)t["name"] == "Exterior - Brick on Block 300mm");
            // The 300mm type reports its width in metres as 0.3.
            Assert.Equal(("Basic", 0.3), ((string)ext["kind"], (double)ext["width_m"]));
            Assert.Equal(new[] { "Finish1", "Insulation", "Structure", "Finish2" }, ext["layers"].Select(l => (string)l["function"]));
            // Layer material ids are the materials' element ids in string form.
            Assert.Equal(_r.Get<Material>("Brick").Sid(), (string)ext["layers"][0]["material_id"]);
            // Curtain wall types carry null layers instead of an empty list.
            Assert.Null(types.Single(t => (string)t["kind"] == "Curtain")["layers"]);
        }
    }

    // ── Parameters ──
    public class PropertyToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void GetElementProperties_ByStorageType()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            var p = _r.Json("get_element_properties", new { element_id = wall.Sid() })["parameters"];
            // Lengths are formatted to three decimals with an "m" suffix. The integer Room
            // Bounding value comes back as its plain digits.
            Assert.Equal(("3.000 m", "4.000 m", "1"), ((string)p["Unconnected Height"], (string)p["Length"], (string)p["Room Bounding"]));
            // On a fresh wall the shared "Fire Rating" parameter is expected to be absent from the
            // result.
            Assert.Null(p["Fire Rating"]);
        }

        [Fact]
        public void SetElementProperty_StringDoubleAndSharedParameter()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            // The four values cover a string, a double, a shared string parameter and an integer.
            // The case name is passed as the assertion message so a failure shows which one broke.
            foreach (var (name, value) in new (string, object)[] { ("Comments", "north"), ("Unconnected Height", 9.0), ("Fire Rating", "60 min"), ("Room Bounding", 0) })
                Assert.True(_r.Run("set_element_property", new { element_id = wall.Sid(), parameter_name = name, value }).Success, name);
            // The double given as 9.0 is stored as 9 * Model.Ft, so the tool scales the number by
            // that factor before writing it.
            Assert.Equal(("north", 9 * Model.Ft, "60 min", 0), (wall.LookupParameter("Comments").AsString(), wall.get_Parameter(WALL_USER_HEIGHT_PARAM).AsDouble(),
                wall.LookupParameter("Fire Rating").AsString(), wall.get_Parameter(WALL_ATTR_ROOM_BOUNDING).AsInteger()));
        }

        [Fact]
        public void GetTypeProperties_OfTheElementsType()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            var j = _r.Json("get_type_properties", new { element_id = wall.Sid() });
            // The type is read from the wall's type id, and Width uses the same metre formatting
            // as the instance parameters.
            Assert.Equal(("Generic - 200mm", wall.GetTypeId().ToString(), "0.200 m"), ((string)j["type_name"], (string)j["type_id"], (string)j["parameters"]["Width"]));
            // A level has no element type, so the call is refused.
            Assert.Equal("Element has no type", _r.Run("get_type_properties", new { element_id = _r.Get<Level>("Level 1").Sid() }).Error);
        }

        [Fact]
        public void ListSharedParameters_NamesTheBoundOnes()
        {
            var j = _r.Json("list_shared_parameters");
            Assert.Equal(1, (int)j["count"]);
            Assert.Equal("Fire Rating", (string)j["parameters"][0]["name"]);
            // Group and type are reported as versioned identifier strings, not display names.
            Assert.Equal(("autodesk.parameter.group:fireProtection-1.0.0", "autodesk.spec:spec.string-2.0.0"), ((string)j["parameters"][0]["group"], (string)j["parameters"][0]["type"]));
        }

        [Fact]
        public void ReadOnlyOrMissingParameters_AreRefused_AndNothingChanges()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            // modify_element reports a missing parameter and a read-only one with a single
            // combined message.
            Assert.Equal("Parameter not found or read-only: Length", _r.Run("modify_element", new { element_id = wall.Sid(), parameter_name = "Length", value = 9 }).Error);
            // set_element_property separates these cases into "read-only" and "not found"
            // messages.
            Assert.Equal("Parameter is read-only: Area", _r.Run("set_element_property", new { element_id = wall.Sid(), parameter_name = "Area", value = 9 }).Error);
            Assert.Equal("Parameter not found: Colour", _r.Run("set_element_property", new { element_id = wall.Sid(), parameter_name = "Colour", value = "red" }).Error);
            var sofa = _r.Place("sofa", 1, 1);
            // The sofa's Material parameter has a storage type neither tool writes, and each tool
            // words that refusal differently.
            Assert.Equal("Unsupported parameter type", _r.Run("modify_element", new { element_id = sofa.Sid(), parameter_name = "Material", value = "1" }).Error);
            Assert.Equal("Unsupported storage type for parameter: Material", _r.Run("set_element_property", new { element_id = sofa.Sid(), parameter_name = "Material", value = "1" }).Error);
            // The length is compared to 6 decimal places, because the refused Length edit must not
            // have resized the wall.
            Assert.Equal(4 * Model.Ft, wall.Crv().Length, 6);
            // After all these refusals no transaction may be left open on the document.
            Assert.False(_r.Doc.IsModifiable);
        }
    }

    // ── Modify, delete and selection ──
    public class ModifyToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void ModifyElement_SetsTheParameterByStorageType()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            Assert.True(_r.Run("modify_element", new { element_id = wall.Sid(), parameter_name = "Comments", value = "east" }).Success);
            // Passing the integer 10 to a double parameter is accepted and stored as 10 *
            // Model.Ft.
            Assert.True(_r.Run("modify_element", new { element_id = wall.Sid(), parameter_name = "Unconnected Height", value = 10 }).Success);
            Assert.Equal(("east", 10 * Model.Ft), (wall.LookupParameter("Comments").AsString(), wall.get_Parameter(WALL_USER_HEIGHT_PARAM).AsDouble()));
        }

        [Fact]
        public void MoveElement_ByTheOffset_TakingTheHostedDoor()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            var door = _r.Created("create_door", new { wall_id = wall.Sid(), x = 1, y = 0 });
            // Moving the wall by (1, 2) takes its ends from (0,0) and (4,0) to (1,2) and (5,2).
            // The door hosted at (1,0) moves with it to (2,2).
            Assert.True(_r.Run("move_element", new { element_id = wall.Sid(), dx = 1, dy = 2 }).Success);
            Model.Near(Model.P(1, 2), wall.Crv().GetEndPoint(0));
            Model.Near(Model.P(5, 2), wall.Crv().GetEndPoint(1));
            Model.Near(Model.P(2, 2), door.Pt());
        }

        [Fact]
        public void CopyElement_AddsACopyAtTheOffset()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            // The copy is a new Wall offset by 3 in y, and the original's start point stays at the
            // origin.
            var copy = Assert.IsType<Wall>(_r.Created("copy_element", new { element_id = wall.Sid(), dx = 0, dy = 3 }));
            Assert.NotEqual(wall.Id, copy.Id);
            Model.Near(Model.P(0, 3), copy.Crv().GetEndPoint(0));
            Model.Near(Model.P(0, 0), wall.Crv().GetEndPoint(0));
        }

        [Fact]
        public void RotateElement_AboutTheCentre()
        {
            var sofa = _r.Place("sofa", 2, 0);
            // The angle is given in degrees: 90 about the origin moves the point from (2,0) to
            // (0,2), and the stored rotation is π/2 radians.
            Assert.True(_r.Run("rotate_element", new { element_id = sofa.Sid(), center_x = 0, center_y = 0, angle = 90 }).Success);
            Model.Near(Model.P(0, 2), sofa.Pt());
            Assert.Equal(Math.PI / 2, ((LocationPoint)sofa.Location).Rotation, 6);
        }

        [Fact]
        public void MirrorElement_AcrossTheAxis()
        {
            var sofa = _r.Place("sofa", 2, 1);
            // Mirroring across the vertical line x = 3 changes the same element rather than making
            // a new one. x = 2 becomes 4, y stays 1, and the instance reports Mirrored.
            Assert.Equal(sofa.Sid(), _r.Run("mirror_element", new { element_id = sofa.Sid(), axis_start_x = 3, axis_start_y = 0, axis_end_x = 3, axis_end_y = 5 }).ElementId);
            Model.Near(Model.P(4, 1), sofa.Pt());
            Assert.True(sofa.Mirrored);
        }

        [Fact]
        public void GroupElements_GathersThem()
        {
            var a = _r.Wall(0, 0, 4, 0);
            var b = _r.Wall(4, 0, 4, 3);
            // The unparseable id "x" is dropped, so the group holds only a and b, in the order
            // given.
            var g = Assert.IsType<Group>(_r.Created("group_elements", new { element_ids = new[] { a.Sid(), b.Sid(), "x" } }));
            Assert.Equal(new[] { a.Id, b.Id }, g.GetMemberIds());
            Assert.Equal(g.Id, a.GroupId);
            // One id alone is refused, because grouping needs at least two.
            Assert.Equal("Need at least 2 element IDs", _r.Run("group_elements", new { element_ids = new[] { a.Sid() } }).Error);
        }

        [Fact]
        public void DeleteElement_TakesTheHostedDoorToo()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            var door = _r.Created("create_door", new { wall_id = wall.Sid(), x = 1, y = 0 });
            Assert.True(_r.Run("delete_element", new { element_id = wall.Sid() }).Success);
            // Deleting the host wall also removes the door it hosts.
            Assert.Null(_r.Doc.GetElement(wall.Id));
            Assert.Null(_r.Doc.GetElement(door.Id));
        }

        [Fact]
        public void DeleteElementsBatch_RemovesThoseListed()
        {
            var a = _r.Wall(0, 0, 4, 0);
            var b = _r.Wall(4, 0, 4, 3);
            var c = _r.Wall(4, 3, 0, 3);
            // The message counts only the ids deleted, and wall c survives as the only wall.
            Assert.Equal("2 elements deleted", _r.Run("delete_elements_batch", new { element_ids = new[] { a.Sid(), b.Sid() } }).Message);
            Assert.Equal(new[] { c.Id }, _r.All<Wall>().Select(w => w.Id));
            // An empty id array is refused before anything is deleted.
            Assert.Equal("No element IDs provided", _r.Run("delete_elements_batch", new { element_ids = new string[0] }).Error);
        }

        [Fact]
        public void GetSelection_ListsTheSelectedElements()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            Assert.Equal(0, (int)_r.Json("get_selection")["count"]);
            // The selection is set through the UI document, which is where get_selection reads it.
            _r.App.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { wall.Id });
            var j = _r.Json("get_selection");
            // Category is the category name, and name is the element's type name.
            Assert.Equal((1, wall.Sid(), "Walls", "Generic - 200mm"), ((int)j["count"], (string)j["elements"][0]["id"], (string)j["elements"][0]["category"], (string)j["elements"][0]["name"]));
        }

        [Fact]
        public void UnknownToolAndBadIds_Fail_AndNothingChanges()
        {
            var wall = _r.Wall(0, 0, 4, 0);
            var before = _r.Count();
            Assert.Equal("Unknown tool: make_coffee", _r.Run("make_coffee").Error);
            foreach (var tool in new[] { "get_element_info", "get_element_properties", "set_element_property", "get_type_properties", "delete_element", "set_element_material", "set_graphic_override" })
                Assert.Equal((tool, "Invalid element_id"), (tool, _r.Run(tool, new { element_id = "abc", material_id = "1", parameter_name = "Comments", value = "x" }).Error));
            foreach (var tool in new[] { "get_element_properties", "set_element_property", "get_type_properties", "set_element_material" })
                Assert.Equal((tool, "Element not found"), (tool, _r.Run(tool, new { element_id = "999999", material_id = "1", parameter_name = "Comments", value = "x" }).Error));
            // These two tools put the missing id into the message.
            Assert.Equal("Element not found: 999999", _r.Run("get_element_info", new { element_id = "999999" }).Error);
            Assert.Equal("Element not found: 999999", _r.Run("delete_element", new { element_id = "999999" }).Error);
            // For these five tools an unparseable, missing or null id all give the same "Element
            // not found" message.
            foreach (var tool in new[] { "modify_element", "move_element", "copy_element", "rotate_element", "mirror_element" })
                foreach (var id in new[] { "abc", "999999", null })
                    Assert.Equal((tool, "Element not found"), (tool, _r.Run(tool, new { element_id = id, parameter_name = "Comments", value = "x", dx = 1, dy = 1, axis_end_x = 1 }).Error));
            // None of the failed calls may add or remove elements or move the wall.
            Assert.Equal(before, _r.Count());
            Model.Near(Model.P(0, 0), wall.Crv().GetEndPoint(0));
        }
    }

    // ── Export, templates and the plan snapshot ──
    public class ProjectToolTests
    {
        private readonly RevitSession _r = new RevitSession();

        [Fact]
        public void Exports_WriteTheirFiles()
        {
            // The Guid in "N" format makes the temp folder name unique per run, and the finally
            // block deletes the folder recursively even when an assertion fails.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dortera-export-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var wall = _r.Wall(0, 0, 4, 0);
                var v3d = _r.Get<View3D>("{3D}");
                Assert.True(_r.Run("export_to_pdf", new { file_path = Path.Combine(dir, "plan.pdf"), view_id = v3d.Sid() }).Success);
                Assert.True(_r.Run("export_to_ifc", new { file_path = Path.Combine(dir, "model.ifc") }).Success);
                Assert.True(_r.Run("export_to_dwg", new { file_path = Path.Combine(dir, "plan.dwg") }).Success);
                // The PDF names the exported view, and the IFC mentions the wall's id.
                Assert.Contains("{3D}", File.ReadAllText(Path.Combine(dir, "plan.pdf")));
                Assert.Contains(wall.Sid(), File.ReadAllText(Path.Combine(dir, "model.ifc")));
                // The DWG call passes no view, and its file is expected to name the active view.
                Assert.Contains("View " + _r.Doc.ActiveView.Sid(), File.ReadAllText(Path.Combine(dir, "plan.dwg")));
                // Exactly three files confirm that no exporter wrote extra output.
                Assert.Equal(3, Directory.GetFiles(dir).Length);
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Builds the fixture shared by the next two tests: a 5 by 4 box of walls, one room inside
        /// it, and a door at x = 1 and a window at x = 3 on the first wall.
        /// </summary>
        private void House()
        {
            _r.Box(0, 0, 5, 4);
            _r.Created("create_room", new { x = 2, y = 2, name = "Living" });
            var wall = _r.All<Wall>()[0];
            _r.Created("create_door", new { wall_id = wall.Sid(), x = 1, y = 0 });
            _r.Created("create_window", new { wall_id = wall.Sid(), x = 3, y = 0 });
        }

        [Fact]
        public void CaptureProjectTemplate_CountsAndRoomAreas()
        {
            House();
            var meta = _r.Json("capture_project_template", new { name = "starter", description = "d" })["metadata"];
            // House creates four walls, no floor and one room, which is what these counts expect.
            Assert.Equal(("starter", 4, 0, 1), ((string)meta["name"], (int)meta["counts"]["walls"], (int)meta["counts"]["floors"], (int)meta["counts"]["rooms"]));
            // The room's area is 5 × 4 = 20.0 square metres, and it gets number "1".
            Assert.Equal(("Living", "1", 20.0), ((string)meta["rooms"][0]["name"], (string)meta["rooms"][0]["number"], (double)meta["rooms"][0]["area_sqm"]));
        }

        [Fact]
        public void GetDesignSnapshot_CountsAndRoomAreas()
        {
            House();
            var j = _r.Json("get_design_snapshot");
            // The snapshot counts match House: four walls, no floor, one door, one window, one
            // room.
            Assert.Equal(new[] { 4, 0, 1, 1, 1 }, new[] { "walls", "floors", "doors", "windows", "rooms" }.Select(k => (int)j["counts"][k]));
            Assert.Equal(("Living", 20.0), ((string)j["rooms"][0]["name"], (double)j["rooms"][0]["area_sqm"]));
        }

        [Fact]
        public void PolishPlan_SnapsWallEnds_LeavesAWallThatWouldCollapse()
        {
            // With a grid of 0.05 this wall's ends round from (0.012, 0.013) to (0, 0) and from
            // (4.988, 0.013) to (5, 0).
            var off = _r.Wall(0.012, 0.013, 4.988, 0.013);
            // Both ends of this wall round to (1.00, 2), because 1.01 / 0.05 = 20.2 and 1.02 /
            // 0.05 = 20.4 both give 20. Snapping would collapse it to zero length, so its ends
            // must stay where they are.
            var tiny = _r.Wall(1.01, 2, 1.02, 2);
            var onGrid = _r.Wall(0, 5, 3, 5);
            var line = onGrid.Crv();
            // Only the first wall counts as snapped: the tiny wall is skipped and the last wall
            // already sits on the grid.
            Assert.StartsWith("1 walls snapped to grid", _r.Run("polish_plan", new { grid_size_m = 0.05 }).Message);
            Model.Near(Model.P(0, 0), off.Crv().GetEndPoint(0));
            Model.Near(Model.P(5, 0), off.Crv().GetEndPoint(1));
            Model.Near(Model.P(1.01, 2), tiny.Crv().GetEndPoint(0));
            Model.Near(Model.P(1.02, 2), tiny.Crv().GetEndPoint(1));
            // Assert.Same expects the very same curve object, so a wall already on the grid must
            // not be reassigned at all.
            Assert.Same(line, onGrid.Crv());
        }
    }
}
