/*
 * Exercises RevitQueryHandler's job queue. Each Queue call adds a job with a callback, and the
 * external event created in the constructor runs the queued jobs through Execute against the
 * application that holds the model. The tests cover describing elements, including an unknown id;
 * saving and loading escape and review data, including a store of another model and a null store;
 * building a route from selected lines; and the cap on jobs held while nothing can run them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>
/// The windows' requests to the model: queued on the handler and run by its external event, wired
/// as the Walk 3D, Escape and Markups sessions wire it.
/// </summary>
public class RevitQueryHandlerTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each one gets its own model, application and
    /// handler.
    /// </summary>
    private readonly AvatarModel _model = new AvatarModel();
    private readonly UIApplication _app;
    private readonly RevitQueryHandler _handler = new RevitQueryHandler();

    public RevitQueryHandlerTests()
    {
        // The active UIDocument is the open document the jobs need.
        _app = new UIApplication(_model.Doc.Application) { ActiveUIDocument = new UIDocument(_model.Doc) };
        // The stand-in event runs the handler at once, as Revit does when it is next idle.
        _handler.Event = ExternalEvent.Create(_handler);
    }

    [Fact]
    public void A_clicked_element_is_described_to_the_window()
    {
        var described = new List<ElementInfo>();
        _handler.OnDescribed = described.Add;

        // The 4.5 passed here returns as DistanceMeters.
        _handler.QueueDescribe(_model.Door.Id.Value, 0, 4.5);
        // An id the model no longer holds.
        _handler.QueueDescribe(987654, 0, 1);

        // Both jobs are answered; the unknown id gets a null, not an exception.
        Assert.Equal(2, described.Count);
        ElementInfo door = described[0];
        Assert.Equal(("Doors", "Single", "900", "Ground", 4.5), (door.Category, door.Family, door.TypeName, door.Level, door.DistanceMeters));
        Assert.Null(described[1]);
    }

    [Fact]
    public void Escape_data_saved_through_the_event_loads_back_but_is_never_saved_into_another_model()
    {
        // A store named "House" saves and one named "Office" is refused, so a save goes ahead only
        // when the store's name matches the model's.
        var store = new EscapeStore { ModelName = "House" };
        store.Add(new EscapeRoute { Name = "Hall -> Out", Points = { new Vec3(0, 0, 0), new Vec3(5, 0, 0) } });
        var saved = new List<bool>();
        EscapeStore loaded = null;

        _handler.QueueSaveEscape(store, saved.Add);
        _handler.QueueSaveEscape(new EscapeStore { ModelName = "Office" }, saved.Add);
        // The load runs after both saves, so it sees only the House store.
        _handler.QueueLoadEscape(s => loaded = s);

        Assert.Equal(new[] { true, false }, saved);
        Assert.Equal("Hall -> Out", Assert.Single(loaded.Routes).Name);
    }

    [Fact]
    public void Markups_saved_through_the_event_load_back_and_the_model_name_ignores_case()
    {
        // "HOUSE" in capitals still matches the model.
        var store = new ReviewStore { ModelName = "HOUSE" };
        store.Add(new Markup { Title = "Door rubs the floor" });
        var saved = new List<bool>();
        ReviewStore loaded = null;

        _handler.QueueSaveReview(store, saved.Add);
        // Nothing to save is answered at once, with nothing queued.
        _handler.QueueSaveReview(null, saved.Add);
        _handler.QueueLoadReview(s => loaded = s);

        Assert.Equal(new[] { true, false }, saved);
        Assert.Equal("Door rubs the floor", Assert.Single(loaded.Markups).Title);
    }

    [Fact]
    public void A_route_from_the_selected_lines_is_added_to_the_store_and_kept_in_the_model()
    {
        // A plan view is made active, and a line is drawn for the pick to find.
        _model.Doc.ActiveView = _model.Doc.Add(new ViewPlan(_model.Level) { Name = "Ground plan" });
        var line = _model.Doc.Add(new CurveElement(Line.CreateBound(AvatarModel.P(-4, -4, 0), AvatarModel.P(4, 3, 0))));
        var store = new EscapeStore { ModelName = "House" };
        var answers = new List<(EscapeRoute Route, string Error)>();

        // The first pick runs with nothing selected; the second runs after the line is selected.
        _handler.QueuePickRoute(true, store, (r, e) => answers.Add((r, e)));
        _app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { line.Id });
        _handler.QueuePickRoute(true, store, (r, e) => answers.Add((r, e)));

        // Nothing selected: the builder's reason reaches the window and the store is untouched.
        Assert.Equal((null, "Select the lines that make up the route first."), answers[0]);
        EscapeRoute route = answers[1].Route;
        Assert.Null(answers[1].Error);
        // The store holds the same route instance that was handed to the callback.
        Assert.Same(route, Assert.Single(store.Routes));
        // Loading from storage returns the route, so the pick also saved the store into the model.
        EscapeRoute kept = Assert.Single(EscapeStorage.Load(_model.Doc).Routes);
        Assert.Equal((route.Id, route.Name, route.ExitLabel), (kept.Id, kept.Name, kept.ExitLabel));
    }

    [Fact]
    public void Jobs_wait_for_an_open_document_and_only_the_latest_65_are_kept()
    {
        // No event yet: the jobs queue and nothing runs them.
        var handler = new RevitQueryHandler();
        var distances = new List<double>();
        handler.OnDescribed = info => distances.Add(info.DistanceMeters);
        // 70 jobs with distances 0 to 69.
        for (int i = 0; i < 70; i++)
            handler.QueueDescribe(_model.Door.Id.Value, 0, i);

        // An application with no active document runs nothing, and the jobs stay queued.
        handler.Execute(new UIApplication(_model.Doc.Application));
        Assert.Empty(distances);

        handler.Execute(_app);
        // Range(5, 65) is 5 to 69: the five oldest jobs were dropped, and the latest 65 run in
        // order.
        Assert.Equal(Enumerable.Range(5, 65).Select(i => (double)i), distances);
    }
}
