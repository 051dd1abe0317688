/*
 * Tests how ServiceRuns joins connected MEP elements into runs keyed by one member's id, and how
 * that grouping feeds the MEP count so that a run crossing an opening counts once. The second case
 * calls Identify directly on a list of elements, which isolates the joining rules from any
 * geometry.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using DalviRo.BWICExtractor.Core;
using DalviRo.BWICExtractor.Models;
using Xunit;

namespace DalviRo.Tests.BwicExtractor;

public class ServiceRunsTests
{
    [Fact]
    public void Connected_fabrication_parts_crossing_an_opening_count_as_one_run()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        var first = model.Box(new FabricationPart(), new XYZ(-5, -0.5, -0.5), new XYZ(0, 0.5, 0.5));
        var second = model.Box(new FabricationPart(), new XYZ(0, -0.5, -0.5), new XYZ(5, 0.5, 0.5));
        // Linking one connector of each part joins them into one run.
        first.ConnectorManager.Add().ConnectTo(second.ConnectorManager.Add());

        var result = IntersectionEngine.FindIntersections(model.Doc, new RunOptions { SelectedBwicInstanceIds = new[] { bwic.Id }, Mode = RunMode.Import })[0];

        Assert.Equal(2, result.IntersectingElements.Count);
        // Both parts share a key made of the source name, "run" and first's id.
        Assert.All(result.IntersectingElements, e => Assert.Equal($"Active Document|run|{first.Id.Value}", e.CountGroupKey));
        // Two elements but one group give an MEP count and a total count of 1.
        Assert.Equal((1, 1), (result.GetMepCount(), result.GetTotalCount()));
    }

    [Fact]
    public void Only_scanned_seeds_join_parts_and_accessories_into_runs()
    {
        var model = new BwicModel();
        FabricationPart Part() => model.Doc.Add(new FabricationPart());
        var (left, outside, right) = (Part(), Part(), Part());
        left.ConnectorManager.Add().ConnectTo(outside.ConnectorManager.Add());
        // left, outside and right form a chain that passes through outside.
        outside.ConnectorManager.Add().ConnectTo(right.ConnectorManager.Add());
        var pipe = model.Doc.Add(new Pipe());
        var valve = model.Place(model.Symbol("Valve", BuiltInCategory.OST_PipeAccessory));
        // The valve connects through its MEPModel's connector manager rather than one of its own.
        valve.MEPModel.ConnectorManager.Add().ConnectTo(pipe.ConnectorManager.Add());
        var loose = model.Place(model.Symbol("Valve", BuiltInCategory.OST_PipeAccessory));
        loose.MEPModel.ConnectorManager.Add();

        var runs = ServiceRuns.Identify(new Element[] { left, right, pipe, valve, loose });

        // The part between left and right is not in the scan, so it does not join them.
        Assert.Equal($"run|{left.Id.Value}", runs[left.Id.Value]);
        Assert.Equal($"run|{right.Id.Value}", runs[right.Id.Value]);
        // The valve takes the pipe's key, as one run with it.
        Assert.Equal($"run|{pipe.Id.Value}", runs[valve.Id.Value]);
        Assert.Equal($"run|{pipe.Id.Value}", runs[pipe.Id.Value]);
        // A valve with only an unconnected connector is given no entry at all.
        Assert.False(runs.ContainsKey(loose.Id.Value));
    }
}
