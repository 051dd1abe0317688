/*
 * Runs IntersectionEngine.FindIntersections against small box models to pin down what counts as
 * crossing an opening: overlap versus touching, scan roles, links and their transforms, rooms and
 * the family-name filter, hidden worksets, turned openings and invisible solids. Each case selects
 * openings by id in Import mode and reads the result's IntersectingElements in the order the
 * engine returns them. The opening is the 2 ft cube from -1 to 1 on each axis, so the coordinates
 * below show at a glance what overlaps it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using DalviRo.BWICExtractor.Core;
using DalviRo.BWICExtractor.Models;
using Xunit;

namespace DalviRo.Tests.BwicExtractor;

public class IntersectionEngineTests
{
    [Fact]
    public void A_duct_crossing_the_opening_is_found_and_ones_beside_or_only_touching_it_are_not()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        // This 1 ft duct at y 0 passes straight through the cube.
        var crossing = model.Run(new Duct(), y: 0);
        crossing.AddParameter(BuiltInParameter.RBS_CALCULATED_SIZE, "300x200");
        crossing.AddParameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "Supply Air 1");
        // At y 4 the duct lies well clear of the opening.
        model.Run(new Duct(), y: 4);
        // At y 1.5 the duct spans y 1.0 to 2.0 and meets the opening only at its face, y 1. With
        // ToleranceMm 0 that is not a crossing.
        model.Run(new Duct(), y: 1.5);
        // A cut host counts even when it only touches the opening.
        var wall = model.Box(new Element(), new XYZ(-5, -3, -1), new XYZ(5, -1, 1), BuiltInCategory.OST_Walls);

        var result = Assert.Single(IntersectionEngine.FindIntersections(model.Doc, new RunOptions { SelectedBwicInstanceIds = new[] { bwic.Id }, Mode = RunMode.Import, ToleranceMm = 0 }));

        Assert.Equal($"BWIC Opening : 600x600 (Id {bwic.Id.Value})", result.BwicDisplayName);
        Assert.Equal("visible solids", result.GeometryStrategy);
        Assert.Equal(new[] { crossing.Id, wall.Id }, result.IntersectingElements.Select(e => e.ElementId));
        var duct = result.IntersectingElements[0];
        // ElementName joins the system name and the size, and Source names the active document.
        Assert.Equal(("Supply Air 1 - 300x200", "300x200", "Supply Air 1", "Level 1", "Active Document", true),
            (duct.ElementName, duct.Size, duct.SystemName, duct.LevelName, duct.Source, duct.IsMep));
        Assert.False(result.IntersectingElements[1].IsMep);
    }

    [Fact]
    public void A_duct_without_a_size_text_is_sized_from_its_dimensions()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        var duct = model.Run(new Duct(), y: 0);
        // Values are given in feet, Revit's internal unit: 400 / 304.8 ft is 400 mm.
        duct.AddParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, 400 / 304.8);
        duct.AddParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, 250 / 304.8);

        var found = IntersectionEngine.FindIntersections(model.Doc, new RunOptions { SelectedBwicInstanceIds = new[] { bwic.Id }, Mode = RunMode.Import })[0].IntersectingElements.Single();

        // Only the width shows in Size, and a missing system name shows as a dash.
        Assert.Equal(("400 mm", "-"), (found.Size, found.SystemName));
    }

    [Fact]
    public void An_element_of_a_linked_model_is_placed_by_the_links_transform()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening, x: 100);
        var linked = new BwicModel("MEP");
        // In the link's own coordinates this duct spans x -5 to 5. The +100 translation moves it
        // to 95 to 105, across the opening at x 100.
        var inLink = linked.Run(new Duct(), y: 0);
        // This duct already spans 95 to 105 in link coordinates, so after the translation it lies
        // at 195 to 205 and misses the opening.
        linked.Box(new Duct(), new XYZ(95, -0.5, -0.5), new XYZ(105, 0.5, 0.5));
        var link = model.Doc.Add(new RevitLinkInstance(linked.Doc, Transform.CreateTranslation(new XYZ(100, 0, 0))) { Name = "MEP.rvt" });

        var options = new RunOptions
        {
            SelectedBwicInstanceIds = new[] { bwic.Id },
            Mode = RunMode.Import,
            ActiveDocumentRoles = ScanRoles.None,
            LinkRoles = new[] { new LinkScanRequest { LinkInstanceId = link.Id, Roles = ScanRoles.Services } },
        };
        var found = IntersectionEngine.FindIntersections(model.Doc, options)[0].IntersectingElements;

        // Source carries the link instance's name.
        Assert.Equal((inLink.Id, "MEP.rvt"), (Assert.Single(found).ElementId, found[0].Source));
    }

    [Fact]
    public void Roles_choose_hosts_or_services()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        var duct = model.Run(new Duct(), y: 0);
        // A wall from x -0.2 to 0.2 crossing the opening, alongside the duct.
        var wall = model.Box(new Element(), new XYZ(-0.2, -5, -5), new XYZ(0.2, 5, 5), BuiltInCategory.OST_Walls);

        IEnumerable<ElementId> Found(ScanRoles roles) => IntersectionEngine.FindIntersections(model.Doc,
                new RunOptions { SelectedBwicInstanceIds = new[] { bwic.Id }, Mode = RunMode.Import, ActiveDocumentRoles = roles })[0]
            .IntersectingElements.Select(e => e.ElementId);

        Assert.Equal(new[] { wall.Id }, Found(ScanRoles.Hosts));
        Assert.Equal(new[] { duct.Id }, Found(ScanRoles.Services));
        // With Both, the duct is listed before the wall.
        Assert.Equal(new[] { duct.Id, wall.Id }, Found(ScanRoles.Both));
    }

    [Fact]
    public void Rooms_filtered_families_and_the_selected_openings_themselves_are_left_out()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        // The second selected opening overlaps the first (x 0.5 to 2.5), yet it never appears in
        // the first's results.
        var second = model.Place(model.Opening, x: 1.5);
        // A room enclosing every other element.
        var room = model.Box(new Element(), new XYZ(-10, -10, -1), new XYZ(10, 10, 9), BuiltInCategory.OST_Rooms);
        // A differently named Generic Models instance overlapping the opening at x -2.5 to -0.5.
        var sleeve = model.Place(model.Symbol("BWIC Sleeve", BuiltInCategory.OST_GenericModel), x: -1.5);

        IEnumerable<ElementId> Found(bool excludeRooms, string familyNameFilter) => IntersectionEngine.FindIntersections(model.Doc,
                new RunOptions
                {
                    SelectedBwicInstanceIds = new[] { bwic.Id, second.Id },
                    Mode = RunMode.Import,
                    ExcludeRooms = excludeRooms,
                    FamilyNameFilter = familyNameFilter,
                })[0]
            .IntersectingElements.Select(e => e.ElementId);

        Assert.Equal(new[] { sleeve.Id }, Found(excludeRooms: true, familyNameFilter: ""));
        Assert.Equal(new[] { room.Id, sleeve.Id }, Found(excludeRooms: false, familyNameFilter: ""));
        // The filter "bwic" drops the sleeve, whose family name has BWIC in upper case, so the
        // filter ignores case.
        Assert.Empty(Found(excludeRooms: true, familyNameFilter: "bwic"));
    }

    [Fact]
    public void Hidden_worksets_turned_openings_and_non_visible_opening_solids_are_honoured()
    {
        static BwicIntersectionResult Find(BwicModel model, Element bwic) =>
            Assert.Single(IntersectionEngine.FindIntersections(model.Doc, new RunOptions { SelectedBwicInstanceIds = new[] { bwic.Id }, Mode = RunMode.Import }));

        // A duct on a user workset that is open but hidden by default is skipped and counted.
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        var shown = model.Run(new Duct(), y: 0);
        shown.WorksetId = model.Doc.AddWorkset("MEP").Id;
        // Same position as the shown duct, but on a workset that is not visible by default.
        model.Run(new Duct(), y: 0).WorksetId = model.Doc.AddWorkset("Hidden MEP", isVisibleByDefault: false).Id;
        var result = Find(model, bwic);
        // HiddenWorksetSkipped counts the one element that was left out.
        Assert.Equal((shown.Id, 1), (Assert.Single(result.IntersectingElements).ElementId, result.HiddenWorksetSkipped));

        // An opening turned 45 degrees: a duct in the corner of its world box is off the slot.
        model = new BwicModel();
        // Turned by pi/4 about its origin, the cube's world box grows to about ±1.414 in x and y.
        var turned = model.Doc.Add(new FamilyInstance(model.Opening, XYZ.Zero, Math.PI / 4) { LevelId = model.Level.Id });
        var through = model.Run(new Duct(), y: 0);
        // At x -1.2, y 1.2 this duct is inside that world box, but |x| + |y| = 2.4 exceeds 1.414,
        // so it lies outside the turned cube.
        model.Box(new Duct(), new XYZ(-5, 1.2, -0.1), new XYZ(-1.2, 1.4, 0.1));
        Assert.Equal(new[] { through.Id }, Find(model, turned).IntersectingElements.Select(e => e.ElementId));

        // An opening whose only solid is an invisible void still finds the duct through it.
        model = new BwicModel();
        var voidOpening = model.Symbol("BWIC Void", BuiltInCategory.OST_GenericModel);
        // The type's only solid is made invisible, so the engine has to use the strategy reported
        // as "void/non-visible solids".
        voidOpening.GeometryObjects[0].Visibility = Visibility.Invisible;
        var duct = model.Run(new Duct(), y: 0);
        result = Find(model, model.Place(voidOpening));
        Assert.Equal(("void/non-visible solids", duct.Id), (result.GeometryStrategy, Assert.Single(result.IntersectingElements).ElementId));
    }
}
