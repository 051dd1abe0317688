/*
 * Round-trips an EscapeStore through JSON and through the model's extensible storage. Sample
 * builds the shared data: routes with two points each and one cancelled simulation with two
 * clashes on element 812, the second of them in a link. The JSON test checks which fields survive,
 * lookups by id, how ids continue after a load, and the refusal of format version 2.0. The storage
 * test saves twice to one document and shows that the second save replaces the first within one
 * DataStorage element.
 */
using Autodesk.Revit.DB;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>The escape data as JSON, and kept in the model's extensible storage.</summary>
public class EscapeStoreTests
{
    private static EscapeStore Sample(int routes = 1)
    {
        // Author "anna" is never set on a route, yet it comes back as each loaded route's
        // CreatedBy.
        var store = new EscapeStore { Author = "anna" };
        for (int i = 0; i < routes; i++)
            store.Add(new EscapeRoute
            {
                Name = "Office -> Stair " + i, LevelName = "Level 1", LevelId = 311, StartLabel = "Office", ExitLabel = "Stair",
                Auto = true, Points = { new Vec3(1, 2, 0.1), new Vec3(40.5, -3.25, 0.1) }
            });
        // RouteId "ER-001" is the id the first route is found by after loading.
        store.Add(new EscapeSimulation
        {
            RouteId = "ER-001", RouteName = "Office -> Stair", ModelName = "Tower", DurationSeconds = 12.5,
            DistanceFeet = 41.0, NominalSpeedFeetPerSecond = 12.1, MovementMode = "WALK", Status = EscapeStatus.Cancelled,
            Clashes =
            {
                new EscapeClashEvent { ElementId = 812, Category = "Walls", StartTime = 1.5, EndTime = 2.0, EventIndex = 1, Position = new Vec3(3, 4, 0) },
                new EscapeClashEvent { ElementId = 812, LinkId = 9001, LinkName = "MEP.rvt", Category = "Ducts", StartTime = 4, EndTime = 4.5, EventIndex = 2 },
            }
        });
        return store;
    }

    [Fact]
    public void Json_round_trip_keeps_routes_simulations_and_linked_clashes_and_another_major_version_is_refused()
    {
        EscapeStore saved = Sample();
        var loaded = new EscapeStore();

        // LoadJson reports failure through LoadResult.Ok and Error rather than by throwing.
        EscapeStore.LoadResult r = loaded.LoadJson(saved.ToJson());

        Assert.True(r.Ok, r.Error);
        Assert.Equal((1, 1), (r.RoutesLoaded, r.SimulationsLoaded));
        // The lowercase "er-001" still finds the route, so FindRoute ignores case.
        EscapeRoute route = loaded.FindRoute("er-001");
        Assert.Equal(("Office -> Stair 0", 311L, true, "anna"), (route.Name, route.LevelId, route.Auto, route.CreatedBy));
        Assert.Equal(saved.Routes[0].Points, route.Points);
        EscapeSimulation sim = loaded.FindSimulation("ES-001");
        Assert.Equal((EscapeStatus.Cancelled, "WALK", 12.5, 41.0), (sim.Status, sim.MovementMode, sim.DurationSeconds, sim.DistanceFeet));
        // The first clash never set LinkId and loads as 0; the linked one keeps 9001.
        Assert.Equal(new[] { 0L, 9001L }, sim.Clashes.Select(c => c.LinkId));
        Assert.Equal("MEP.rvt", sim.Clashes[1].LinkName);
        // The same id in two models is two elements.
        Assert.Equal(2, sim.UniqueClashCount);
        // New ids carry on after the loaded ones.
        Assert.Equal("ER-002", loaded.NextRouteId());
        Assert.Equal("ES-002", loaded.NextSimulationId());

        // Data of another major version is refused, and what the store held is kept.
        r = loaded.LoadJson("{\"formatVersion\": \"2.0\", \"routes\": [], \"simulations\": []}");
        // The refusal names the version it read.
        Assert.False(r.Ok);
        Assert.Equal("Unsupported escape data version 2.0", r.Error);
        Assert.Single(loaded.Routes);
        Assert.Single(loaded.Simulations);
    }

    [Fact]
    public void Storage_round_trips_through_the_model_in_one_holder()
    {
        // The document's name "Tower" comes back as the loaded store's ModelName.
        var doc = new Document("Tower");
        // Enough routes for the JSON to be cut into several chunks.
        EscapeStore big = Sample(routes: 80);
        // More than 16384 characters of JSON, so the save has to split it into chunks.
        Assert.True(big.ToJson().Length > 16384);

        // The small store is saved first and the big one second; the load must then return only
        // the big one.
        Assert.True(EscapeStorage.Save(doc, Sample()));
        Assert.True(EscapeStorage.Save(doc, big));
        EscapeStore loaded = EscapeStorage.Load(doc);

        Assert.Equal("Tower", loaded.ModelName);
        Assert.Equal(80, loaded.Routes.Count);
        // ER-080 is the 80th route added, at index 79.
        Assert.Equal(big.Routes[79].Points, loaded.FindRoute("ER-080").Points);
        // Both Sample stores hold one simulation with two clashes; the loaded store still has that
        // one simulation after the second save.
        Assert.Equal(2, loaded.Simulations[0].Clashes.Count);
        // After two saves there is still one DataStorage element, so the second save reused it.
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage)));
    }
}
