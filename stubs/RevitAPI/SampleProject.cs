// Stand-in for Revit's API: not Autodesk's code. SampleProject.Create() gives what a new project from a
// template holds (no walls or other model elements yet), so a host or a test has a document to open.
using static Autodesk.Revit.DB.BuiltInParameter;
using static Autodesk.Revit.DB.BuiltInCategory;
namespace Autodesk.Revit.DB;

public static class SampleProject
{
    private const double Ft = 1 / 0.3048; // feet per metre

    // A fresh document: "Level 1" (0 m) and "Level 2" (3 m) with floor plans of those names (the
    // first is the active view), "{3D}", the template "Architectural Plan", wall/floor/roof/text/filled
    // region types, door/window/furniture/column/beam/planting/generic families (some types inactive),
    // materials, fill patterns, line styles, categories, project information, and the shared parameter
    // "Fire Rating" bound to walls and doors.
    public static Document Create()
    {
        var doc = new Document("Sample House");
        AddCategories(doc);
        using (var t = new Transaction(doc, "Create sample project"))
        {
            t.Start();
            var info = doc.Add(new ProjectInfo { Category = doc.Cat(OST_ProjectInformation), Renamable = false });
            foreach (var (name, bip, value) in new[]
            {
                ("Project Name", PROJECT_NAME, "Sample House"), ("Project Number", PROJECT_NUMBER, "2024-001"),
                ("Project Address", PROJECT_ADDRESS, "1 Example Street, Springfield"),
                ("Building Name", PROJECT_BUILDING_NAME, "House A"), ("Client Name", CLIENT_NAME, "Example Client"),
            })
                info.AddParam(name, bip, StorageType.String, value);

            ElementId Mat(string name, Color color) => doc.Add(Material.Make(doc, name, color)).Id;
            var concrete = Mat("Concrete", new Color(192, 192, 192));
            var brick = Mat("Brick", new Color(178, 34, 34));
            var gypsum = Mat("Gypsum Board", new Color(240, 240, 240));
            var insulation = Mat("Insulation", new Color(255, 230, 150));
            Mat("Oak", new Color(160, 110, 60));
            Mat("Glass", new Color(170, 200, 230));
            Mat("Default", Color.InvalidColorValue);

            ElementId Pattern(string name, FillPatternTarget target) => doc.Add(new FillPatternElement { NameValue = name, Pattern = new FillPattern(name, target, name == "<Solid fill>") }).Id;
            var solid = Pattern("<Solid fill>", FillPatternTarget.Drafting);
            var hatch = Pattern("Diagonal Crosshatch", FillPatternTarget.Drafting);
            Pattern("Brick 75x225mm", FillPatternTarget.Model);
            Pattern("Parquet 300mm", FillPatternTarget.Model);

            var level1 = doc.Add(Level.Make(doc, 0, "Level 1"));
            var level2 = doc.Add(Level.Make(doc, 3 * Ft, "Level 2"));
            var planType = doc.Add(new ViewFamilyType { NameValue = "Floor Plan", FamilyNameValue = "Floor Plan", ViewFamily = ViewFamily.FloorPlan });
            var type3D = doc.Add(new ViewFamilyType { NameValue = "3D View", FamilyNameValue = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            doc.Add(ViewPlan.Make(doc, level1, planType, true, "Architectural Plan"));
            var plan1 = doc.Add(ViewPlan.Make(doc, level1, planType, false, null));
            doc.Add(ViewPlan.Make(doc, level2, planType, false, null));
            doc.Add(new View3D { NameValue = "{3D}", ViewType = ViewType.ThreeD, TypeId = type3D.Id, Category = doc.Cat(OST_Views) });

            CompoundStructure Layers(params (MaterialFunctionAssignment f, double m, ElementId mat)[] layers) =>
                CompoundStructure.CreateSimpleCompoundStructure(layers.Select(l => new CompoundStructureLayer(l.m * Ft, l.f, l.mat)).ToList());
            T HostType<T>(T type, string name, string family, CompoundStructure cs, BuiltInCategory cat, string widthName, BuiltInParameter bip) where T : HostObjAttributes
            {
                (type.NameValue, type.FamilyNameValue, type.Structure, type.Category) = (name, family, cs, doc.Cat(cat));
                type.AddComputed(widthName, bip, Spec.Length, e => ((HostObjAttributes)e).Structure?.GetWidth() ?? 0);
                return doc.Add(type);
            }
            void Wt(string name, WallKind kind, CompoundStructure cs) =>
                HostType(new WallType { Kind = kind }, name, kind == WallKind.Curtain ? "Curtain Wall" : "Basic Wall", cs, OST_Walls, "Width", WALL_ATTR_WIDTH_PARAM);
            var (structure, finish1, finish2) = (MaterialFunctionAssignment.Structure, MaterialFunctionAssignment.Finish1, MaterialFunctionAssignment.Finish2);
            Wt("Generic - 200mm", WallKind.Basic, Layers((structure, 0.2, concrete)));
            Wt("Exterior - Brick on Block 300mm", WallKind.Basic,
                Layers((finish1, 0.1, brick), (MaterialFunctionAssignment.Insulation, 0.05, insulation), (structure, 0.14, concrete), (finish2, 0.01, gypsum)));
            Wt("Interior - 100mm Partition", WallKind.Basic, Layers((finish2, 0.0125, gypsum), (structure, 0.075, ElementId.InvalidElementId), (finish2, 0.0125, gypsum)));
            Wt("Curtain Wall", WallKind.Curtain, null);
            HostType(new FloorType(), "Generic Floor - 300mm", "Floor", Layers((structure, 0.3, concrete)), OST_Floors, "Default Thickness", FLOOR_ATTR_DEFAULT_THICKNESS_PARAM);
            HostType(new RoofType(), "Generic Roof - 300mm", "Basic Roof", Layers((structure, 0.3, concrete)), OST_Roofs, "Default Thickness", ROOF_ATTR_DEFAULT_THICKNESS_PARAM);

            var text = new TextNoteType { NameValue = "2.5mm Arial", FamilyNameValue = "Text", Category = doc.Cat(OST_TextNotes) };
            text.AddLength("Text Size", TEXT_SIZE, 0.0025 * Ft);
            text.AddParam("Text Font", TEXT_FONT, StorageType.String, "Arial");
            doc.Add(text);
            foreach (var (name, pattern) in new[] { ("Solid Black", solid), ("Diagonal Hatch", hatch) })
                doc.Add(new FilledRegionType { NameValue = name, FamilyNameValue = "Filled region", ForegroundPatternId = pattern, Category = doc.Cat(OST_DetailComponents) });

            var bound = new CategorySet();
            bound.Insert(doc.Cat(OST_Walls));
            bound.Insert(doc.Cat(OST_Doors));
            doc.ParameterBindings.Items.Add(new KeyValuePair<Definition, Binding>(new ExternalDefinition("Fire Rating", new Guid("5f3c0a51-7b1e-4c1a-9f3e-2d8a6b0c4e11"),
                StorageType.String, "autodesk.spec:spec.string-2.0.0", "autodesk.parameter.group:fireProtection-1.0.0"), new InstanceBinding(bound)));

            void Fam(BuiltInCategory cat, string name, params (string type, double w, double h, bool active)[] types)
            {
                var f = doc.AddFamily(name, cat);
                foreach (var (type, w, h, active) in types) doc.AddSymbol(f, type, w * Ft, h * Ft, active);
            }
            Fam(OST_Doors, "Single Door", ("900 x 2100mm", 0.9, 2.1, true), ("800 x 2100mm", 0.8, 2.1, false));
            Fam(OST_Windows, "Fixed Window", ("1200 x 1200mm", 1.2, 1.2, false), ("600 x 900mm", 0.6, 0.9, false));
            Fam(OST_Furniture, "Sofa", ("2 Seat 1800mm", 1.8, 0.8, true));
            Fam(OST_Furniture, "Dining Table", ("1800 x 900mm", 1.8, 0.75, false));
            Fam(OST_Furniture, "Double Bed", ("1500 x 2000mm", 1.5, 0.5, false));
            Fam(OST_Furniture, "Chair", ("Standard", 0.45, 0.9, true));
            Fam(OST_StructuralColumns, "Concrete Column - Rectangular", ("300 x 300mm", 0.3, 3.0, false), ("400 x 400mm", 0.4, 3.0, false));
            Fam(OST_StructuralFraming, "Concrete Beam - Rectangular", ("300 x 600mm", 0.3, 0.6, false));
            Fam(OST_Planting, "Tree - Deciduous", ("6m", 3.0, 6.0, false));
            Fam(OST_GenericModel, "Planter Box", ("600 x 600mm", 0.6, 0.6, true));
            t.Commit();
            // Only this stub lets Document.ActiveView be set. In Revit that property has no
            // setter, and the active view is changed through UIDocument.ActiveView.
            doc.ActiveView = plan1;
        }
        return doc;
    }

    private static void AddCategories(Document doc)
    {
        var cats = doc.Settings.Categories.Items;
        void Add(CategoryType type, params (BuiltInCategory bic, string name)[] list) =>
            cats.AddRange(list.Select(c => new Category(new ElementId(c.bic), c.name, type, c.bic, null)));
        Add(CategoryType.Model, (OST_Walls, "Walls"), (OST_Floors, "Floors"), (OST_Roofs, "Roofs"),
            (OST_Ceilings, "Ceilings"), (OST_Doors, "Doors"), (OST_Windows, "Windows"),
            (OST_Furniture, "Furniture"), (OST_Rooms, "Rooms"), (OST_StructuralColumns, "Structural Columns"),
            (OST_StructuralFraming, "Structural Framing"), (OST_Stairs, "Stairs"), (OST_Planting, "Planting"),
            (OST_GenericModel, "Generic Models"), (OST_IOSModelGroups, "Model Groups"),
            (OST_DetailComponents, "Detail Items"), (OST_Lines, "Lines"));
        Add(CategoryType.Annotation, (OST_TextNotes, "Text Notes"), (OST_Dimensions, "Dimensions"),
            (OST_Levels, "Levels"), (OST_Views, "Views"), (OST_IOSDetailGroups, "Detail Groups"));
        Add(CategoryType.Internal, (OST_Materials, "Materials"), (OST_ProjectInformation, "Project Information"));
        var lines = doc.Cat(OST_Lines);
        foreach (var style in new[] { "Thin Lines", "Medium Lines", "Wide Lines", "Hidden Lines" })
            lines.SubCategories.Items.Add(new Category(new ElementId(doc.NewId()), style, CategoryType.Model, BuiltInCategory.INVALID, lines));
        lines.SubCategories.Items.Add(new Category(new ElementId(OST_SketchLines), "<Sketch>", CategoryType.Model, OST_SketchLines, lines));
    }
}
