/*
 * Round-trips a ReviewStore holding one measurement and one markup through JSON and through
 * MarkupStorage. The markup refers to the measurement by id. A second load of the same JSON into a
 * store that already holds those ids must therefore renumber both items and point the new markup's
 * MeasurementIds at the new measurement id.
 */
using Autodesk.Revit.DB;
using DalviRo.Avatar.Review;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>Markups and measurements as JSON, and kept in the model's extensible storage.</summary>
public class ReviewStoreTests
{
    private static ReviewStore Sample()
    {
        // Author "anna" becomes the markup's Author on load.
        var store = new ReviewStore { Author = "anna" };
        // ElementA has no link and ElementB is in link 9001, so both the unlinked and the linked
        // case are checked.
        store.Add(new Measurement
        {
            Kind = MeasureKind.ElementDistance, Value = 7.25, Label = "7.25 ft",
            Points = { new Vec3(0, 0, 0), new Vec3(7.25, 0, 0) },
            ElementA = new ElementRef { ElementId = 120, UniqueId = "a-120" },
            ElementB = new ElementRef { ElementId = 88, UniqueId = "b-88", LinkId = 9001 },
        });
        // MeasurementIds holds "M-001", the id the measurement is found by after loading.
        store.Add(new Markup
        {
            Kind = MarkupKind.Warning, Status = MarkupStatus.InProgress, Priority = MarkupPriority.Critical,
            Title = "Duct below the beam", Comment = "Clearance 1.9 m", Position = new Vec3(1, 2, 3),
            Element = new ElementRef { ElementId = 88, UniqueId = "b-88", LinkId = 9001, LinkName = "MEP.rvt", Category = "Ducts", Name = "Round duct" },
            Camera = new CameraState { Eye = new Vec3(0, -10, 5), Target = new Vec3(1, 2, 3), HasRig = true, Yaw = 0.5, Distance = 9 },
            MeasurementIds = { "M-001" },
        });
        return store;
    }

    [Fact]
    public void Json_round_trip_keeps_markups_measurements_and_links_and_a_second_load_renumbers_ids_already_held()
    {
        var loaded = new ReviewStore();
        string json = Sample().ToJson();

        ReviewStore.ImportResult r = loaded.LoadJson(json);

        Assert.True(r.Ok, r.Error);
        // Nothing is renumbered when loading into an empty store.
        Assert.Equal((1, 1, 0), (r.MarkupsAdded, r.MeasurementsAdded, r.Renumbered));
        Markup m = loaded.FindMarkup("MK-001");
        Assert.Equal((MarkupKind.Warning, MarkupStatus.InProgress, MarkupPriority.Critical, "anna"), (m.Kind, m.Status, m.Priority, m.Author));
        Assert.Equal((88L, 9001L, "MEP.rvt"), (m.Element.ElementId, m.Element.LinkId, m.Element.LinkName));
        Assert.True(m.Camera.HasRig);
        Assert.Equal(new Vec3(0, -10, 5), m.Camera.Eye);
        Measurement d = loaded.FindMeasurement("M-001");
        Assert.Equal((MeasureKind.ElementDistance, 7.25), (d.Kind, d.Value));
        // ElementA never set LinkId and loads as 0.
        Assert.Equal((0L, 9001L), (d.ElementA.LinkId, d.ElementB.LinkId));

        // The same file again: its ids are taken, so they are renumbered and the markup follows its measurement.
        r = loaded.LoadJson(json);

        Assert.True(r.Ok, r.Error);
        // The count of 2 is the markup and the measurement, each given a new id.
        Assert.Equal(2, r.Renumbered);
        Assert.Equal(new[] { "MK-001", "MK-002" }, loaded.Markups.Select(x => x.Id));
        Assert.Equal(new[] { "M-001", "M-002" }, loaded.Measurements.Select(x => x.Id));
        // The new markup points at M-002, not at the first load's M-001.
        Assert.Equal("M-002", loaded.FindMarkup("MK-002").MeasurementIds.Single());
        // The link on the renumbered measurement's element survives.
        Assert.Equal(9001L, loaded.FindMeasurement("M-002").ElementB.LinkId);
    }

    [Fact]
    public void Storage_round_trips_through_the_model()
    {
        var doc = new Document("Tower");

        Assert.True(MarkupStorage.Save(doc, Sample()));
        ReviewStore loaded = MarkupStorage.Load(doc);

        // ModelName is taken from the document's name, not from the saved store.
        Assert.Equal("Tower", loaded.ModelName);
        Assert.Equal("Duct below the beam", Assert.Single(loaded.Markups).Title);
        Assert.Equal(9001L, Assert.Single(loaded.Measurements).ElementB.LinkId);
        // Count reports the one markup that was saved.
        Assert.Equal(1, MarkupStorage.Count(doc));
    }
}
