/*
 * Tests a round trip of review markups through a .bcfzip file. BcfBuilder.Build turns markups into
 * topics, BcfExport.Write writes them, BcfImport.Read parses the file back, and BcfBuilder.Apply
 * merges the topics into a ReviewStore and reports how many were added, updated or bound to an
 * element. The constructor puts one wall in the document and gives it a shared-coordinate
 * transform that is both moved and turned. A camera that comes back unchanged therefore shows that
 * import undoes the conversion applied on export. xUnit builds a fresh instance for each test, so
 * no two tests share the document or the file path.
 */
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Review;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>Markups out to a .bcfzip and back, as the Markups window's export and import jobs run them.</summary>
public class BcfTests
{
    /// <summary>
    /// The same model name is passed to Build and given to every ReviewStore that the imports fill.
    /// </summary>
    private readonly Document _doc = new Document("Tower");
    private readonly Element _wall;
    /// <summary>
    /// The folder is new and unique for each instance, so the zip file does not exist yet. The last
    /// test depends on this, because ZipArchiveMode.Create will not open an existing file.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("dalviro-bcf-").FullName, "issues.bcfzip");

    public BcfTests()
    {
        // The wall's box spans 0..20 × 0..1 × 0..10 ft, so its centre is (10, 0.5, 5). The first
        // test expects the issue to be pinned at exactly that point.
        _wall = new Element { Name = "Basic wall" };
        _wall.GeometryObjects.Add(new Solid(new XYZ(0, 0, 0), new XYZ(20, 1, 10)));
        _doc.Add(_wall, BuiltInCategory.OST_Walls);
        _doc.Add(new ViewFamilyType(ViewFamily.ThreeDimensional) { Name = "3D View" });
        // Shared coordinates 1000 ft east and 500 ft north of the internal origin, turned 30 degrees.
        Transform shared = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 6);
        // With this offset and turn, the internal eye (10, −15, 6) is written out as different
        // numbers. Getting it back to four places needs the inverse of this same transform on
        // import.
        shared.Origin = new XYZ(1000, 500, 0);
        _doc.ActiveProjectLocation = new ProjectLocation(shared);
    }

    /// <summary>
    /// Builds a new list on each call, so a test can change its markups freely. The first markup is
    /// tied to the wall and has a camera; the second has only a position and a camera, with no
    /// element.
    /// </summary>
    private List<Markup> Markups() => new List<Markup>
    {
        new Markup
        {
            Id = "MK-001", Kind = MarkupKind.Warning, Status = MarkupStatus.Open, Priority = MarkupPriority.High,
            Title = "Door blocked", Comment = "Move the cabinet", Author = "anna", CreatedAt = "2025-03-12T10:00:00Z",
            Element = new ElementRef { ElementId = _wall.Id.Value, UniqueId = _wall.UniqueId, Category = "Walls", Name = "Basic wall" },
            Camera = new CameraState { Eye = new Vec3(10, -15, 6), Target = new Vec3(10, 0.5, 5) },
        },
        new Markup
        {
            Id = "MK-002", Kind = MarkupKind.Question, Status = MarkupStatus.Assigned, Title = "Ceiling height?",
            Author = "ben", CreatedAt = "2025-03-12T11:00:00Z", Position = new Vec3(3, 3, 8),
            Camera = new CameraState { Eye = new Vec3(-5, -5, 6), Target = new Vec3(3, 3, 8) },
        },
    };

    /// <summary>
    /// Returns what was read back from disk rather than the built topics, so every assertion sees
    /// only what survived writing and parsing.
    /// </summary>
    private BcfFile Export(List<Markup> markups)
    {
        List<BcfTopic> topics = BcfBuilder.Build(new UIDocument(_doc), markups, BcfCoordinates.Shared, "Tower");
        BcfExport.Write(_path, topics);
        return BcfImport.Read(_path);
    }

    [Fact]
    public void Export_then_import_gives_back_the_topics_statuses_element_and_viewpoint()
    {
        BcfFile file = Export(Markups());
        var store = new ReviewStore { ModelName = "Tower" };

        BcfImportOutcome outcome = BcfBuilder.Apply(new UIDocument(_doc), file, BcfCoordinates.Shared, store);

        Assert.Equal("2.1", file.Version);
        Assert.Empty(file.Problems);
        // The store starts empty, so both topics are added and none updated. Only the first markup
        // names an element.
        Assert.Equal((2, 0, 1), (outcome.Added, outcome.Updated, outcome.WithElement));
        Markup issue = store.Markups.Single(m => m.Title == "Door blocked");
        Markup question = store.Markups.Single(m => m.Title == "Ceiling height?");
        Assert.Equal((MarkupKind.Warning, MarkupStatus.Open, MarkupPriority.High), (issue.Kind, issue.Status, issue.Priority));
        // Assigned has no BCF status of its own: it goes out as "In Progress", not closed.
        Assert.Equal((MarkupKind.Question, MarkupStatus.InProgress), (question.Kind, question.Status));
        Assert.Equal(("Move the cabinet", "anna", "2025-03-12T10:00:00Z"), (issue.Comment, issue.Author, issue.CreatedAt));
        // A host element comes back with link id 0.
        Assert.Equal((_wall.Id.Value, _wall.UniqueId, 0L), (issue.Element.ElementId, issue.Element.UniqueId, issue.Element.LinkId));
        Assert.True(question.Element.IsEmpty);
        // The viewpoint went out in shared coordinates and comes back to the same internal eye.
        Assert.Equal(10, issue.Camera.Eye.X, 4);
        Assert.Equal(-15, issue.Camera.Eye.Y, 4);
        Assert.Equal(6, issue.Camera.Eye.Z, 4);
        // The markup is pinned on its element's centre.
        Assert.Equal(new Vec3(10, 0.5, 5), issue.Position);
    }

    [Fact]
    public void Import_updates_the_markups_a_file_came_from_by_guid_or_by_recomputed_identity()
    {
        var store = new ReviewStore { ModelName = "Tower" };
        // Adding the markups before export matters here: the export writes topic guids onto these
        // same objects.
        foreach (Markup m in Markups()) store.Add(m);
        // The review as it was saved before the export wrote topic guids onto the markups.
        string beforeExport = store.ToJson();
        BcfFile file = Export(store.Markups.ToList());
        // This edits the parsed topic in memory, not the zip file. It is the first markup's topic,
        // as the later check on the first markup shows.
        file.Topics[0].TopicStatus = "Closed";
        var reloaded = new ReviewStore { ModelName = "Tower" };
        reloaded.LoadJson(beforeExport);

        BcfImportOutcome byGuid = BcfBuilder.Apply(new UIDocument(_doc), file, BcfCoordinates.Shared, store);
        // The same file is applied again, this time to a store loaded from JSON saved before any
        // guids existed. Matching it must rely on identity alone.
        BcfImportOutcome byIdentity = BcfBuilder.Apply(new UIDocument(_doc), file, BcfCoordinates.Shared, reloaded);

        Assert.Equal((0, 2), (byGuid.Added, byGuid.Updated));
        // Both stores are updated in place, with nothing added. A miss in either would show up as
        // a third markup.
        Assert.Equal((0, 2), (byIdentity.Added, byIdentity.Updated));
        Assert.Equal(2, reloaded.Markups.Count);
        Assert.Equal(MarkupStatus.Resolved, store.FindMarkup("MK-001").Status);
        // Once matched by identity, the markup takes the topic's guid, so a later import can match
        // it by guid.
        Assert.Equal(file.Topics[0].Guid, reloaded.FindMarkup("MK-001").BcfTopicGuid);
    }

    [Fact]
    public void A_linked_element_comes_back_from_its_link_and_is_pinned_where_the_link_places_it()
    {
        // The annex's duct has the same number in its model as the host's wall has in the host.
        var annex = new Document("Annex");
        var duct = new Element { Name = "Duct" };
        duct.GeometryObjects.Add(new Solid(new XYZ(0, 0, 0), new XYZ(2, 2, 2)));
        annex.Add(duct, BuiltInCategory.OST_DuctCurves);
        // The link's transform moves the annex 100 ft along X.
        RevitLinkInstance link = _doc.Add(new RevitLinkInstance(annex, Transform.CreateTranslation(new XYZ(100, 0, 0))));
        var clash = new Markup
        {
            Id = "MK-003", Title = "Duct clash", Author = "anna", CreatedAt = "2025-03-12T12:00:00Z",
            Element = new ElementRef { ElementId = duct.Id.Value, UniqueId = duct.UniqueId, LinkId = link.Id.Value },
            Camera = new CameraState { Eye = new Vec3(90, -10, 6), Target = new Vec3(101, 1, 1) },
        };
        var store = new ReviewStore { ModelName = "Tower" };

        // The duct's box is 0..2 ft on each axis, so its centre is (1, 1, 1) in the annex. Placed
        // through the link, that becomes (101, 1, 1) in the host.
        BcfBuilder.Apply(new UIDocument(_doc), Export(new List<Markup> { clash }), BcfCoordinates.Shared, store);

        Markup back = Assert.Single(store.Markups);
        // The link id comes back with the element id. Without it, the duct could not be told apart
        // from the host wall, which has the same number.
        Assert.Equal((duct.Id.Value, link.Id.Value), (back.Element.ElementId, back.Element.LinkId));
        Assert.Equal(new Vec3(101, 1, 1), back.Position);
    }

    [Fact]
    public void A_file_without_markups_imports_nothing_and_a_broken_topic_is_reported()
    {
        using (var zip = ZipFile.Open(_path, ZipArchiveMode.Create))
        {
            // The writer is closed before the archive, so the entry's text is flushed into it.
            using (var w = new StreamWriter(zip.CreateEntry("bcf.version").Open()))
                w.Write("<?xml version=\"1.0\"?><Version VersionId=\"2.1\"/>");
        }
        // The file is read here, before the topic folder is added, so this result holds the
        // version entry alone.
        BcfFile empty = BcfImport.Read(_path);
        // Update mode reopens the existing archive and adds an entry for a topic folder whose
        // markup has no Topic.
        using (var zip = ZipFile.Open(_path, ZipArchiveMode.Update))
        {
            using (var w = new StreamWriter(zip.CreateEntry("a1/markup.bcf").Open()))
                w.Write("<?xml version=\"1.0\"?><Markup><Header/></Markup>");
        }
        BcfFile broken = BcfImport.Read(_path);
        var store = new ReviewStore();

        BcfImportOutcome nothing = BcfBuilder.Apply(new UIDocument(_doc), empty, BcfCoordinates.Internal, store);
        BcfImportOutcome reported = BcfBuilder.Apply(new UIDocument(_doc), broken, BcfCoordinates.Internal, store);

        Assert.Equal("2.1", empty.Version);
        Assert.Equal((0, 0), (nothing.Total, nothing.Problems.Count));
        Assert.Equal(0, reported.Total);
        // The broken topic adds nothing to the store. It comes back as one problem, prefixed with
        // its folder name.
        Assert.Equal("a1: no Topic element.", Assert.Single(reported.Problems));
        Assert.Empty(store.Markups);
    }
}
