/*
 * Checks BwicInstanceFinder's two listings: candidate opening instances, each marked with whether
 * a given view shows it, and link instances with their display names. The models are built in
 * memory with BwicModel, so each case sets up exactly the categories, names and visibility it
 * checks.
 */
using Autodesk.Revit.DB;
using DalviRo.BWICExtractor.Core;
using Xunit;

namespace DalviRo.Tests.BwicExtractor;

public class BwicInstanceFinderTests
{
    [Fact]
    public void Lists_placed_instances_of_the_allowed_categories_and_marks_those_the_view_shows()
    {
        var model = new BwicModel();
        var opening = model.Place(model.Opening);
        var hidden = model.Place(model.Opening, x: 10);
        // Mechanical Equipment is also an allowed category, so this instance is listed after the
        // Generic Models ones.
        var equipment = model.Place(model.Symbol("AHU BWIC", BuiltInCategory.OST_MechanicalEquipment));
        model.Place(model.Symbol("Door", BuiltInCategory.OST_Doors));
        model.Place(model.Symbol(" ", BuiltInCategory.OST_GenericModel));
        var plan = model.Doc.Add(new ViewPlan(model.Level) { Name = "Level 1" });
        // Hiding the second opening in the plan keeps it in the list but sets its
        // VisibleInActiveView to false.
        plan.HideElements(new[] { hidden.Id });

        var found = BwicInstanceFinder.FindCandidateFamilyInstances(model.Doc, plan);
        // When a view template is passed as the view, every candidate reports not visible.
        var unscoped = BwicInstanceFinder.FindCandidateFamilyInstances(model.Doc, new ViewPlan(model.Level) { IsTemplate = true });

        // Sorted by category: Generic Models before Mechanical Equipment. Doors, the blank family
        // name and the family types themselves are left out.
        Assert.Equal(new[] { opening.Id, hidden.Id, equipment.Id }, found.Select(f => f.ElementId));
        Assert.Equal(new[] { true, false, true }, found.Select(f => f.VisibleInActiveView));
        // DisplayName is family : type, then the id, then the category and level name in brackets,
        // with two spaces between the parts.
        Assert.Equal("BWIC Opening : 600x600  (Id " + opening.Id.Value + ")  [Generic Models - Level 1]", found[0].DisplayName);
        Assert.All(unscoped, f => Assert.False(f.VisibleInActiveView));
    }

    [Fact]
    public void Lists_links_by_name_with_unloaded_ones_marked()
    {
        var model = new BwicModel();
        model.Doc.Add(new RevitLinkInstance(new BwicModel("MEP").Doc, Transform.Identity) { Name = "MEP.rvt" });
        model.Doc.Add(new RevitLinkInstance(null, Transform.Identity) { Name = "Arch.rvt" });

        var links = BwicInstanceFinder.FindLinkInstances(model.Doc);

        // Links come back sorted by name, so Arch.rvt precedes MEP.rvt. The link built with a null
        // document gets the "(not loaded)" suffix.
        Assert.Equal(new[] { "Arch.rvt (not loaded)", "MEP.rvt" }, links.Select(l => l.DisplayName));
    }
}
