using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.UI;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core
{
    // Lifecycle of a Walk 3D session: pick a start point on the floor, extract the geometry,
    // build the avatar, the engine and the window. Only the command opens sessions.
    internal static class Walk3DSession
    {
        /// <summary>
        /// One session at a time: these statics belong to the open window, and OnWindowClosed
        /// clears them all. IsOpen simply tests _window.
        /// </summary>
        static Walk3DWindow _window;
        static RevitQueryHandler _handler;
        static ExternalEvent _event;
        static UIApplication _uiApp;

        public static bool IsOpen { get { return _window != null; } }

        // ---- Walk 3D: the user picks the options, then the start point. An open session is
        //      brought to the front instead of being opened twice.
        public static void Start(UIApplication uiApp, View view)
        {
            // Start brings an open window to the front. StartInRoom and StartEscape instead stop
            // the open session and replace it.
            if (_window != null)
            {
                try { _window.Activate(); } catch { }
                return;
            }

            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;
            View3D view3d = view as View3D;

            IntPtr owner = IntPtr.Zero;
            // If the main window handle cannot be read, owner stays IntPtr.Zero.
            try { owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }

            SceneBuilder.BuildOptions options = LoadOptionsWindow.Ask(owner);
            // A null answer ends the command before any pick or extraction.
            if (options == null) return;

            // A plan view asks for a floor; a 3D view asks for a face and falls back to the camera.
            XYZ start = view3d == null
                ? AskStartPointFromPlan(uidoc, view)
                : (AskStartPoint(uidoc) ?? GuessStart(view3d));
            // Only the plan path can return null here. In a 3D view a cancelled pick falls back to
            // the camera eye, or to the origin.
            if (start == null) return;

            Launch(uiApp, view, view3d, start, options, owner, null, null, null);
        }

        // ---- Room Finder: a session that stands the walker in a room, with no click on the
        //      floor. Same pipeline as Start(), but the start point is already known and the scene
        //      is extracted around it, without a start being asked.
        public static void StartInRoom(UIApplication uiApp, View view, RoomTarget room)
        {
            if (uiApp == null || uiApp.ActiveUIDocument == null)
                throw new System.InvalidOperationException("No active document.");
            if (room == null || room.Point == null)
                throw new System.InvalidOperationException("No point inside the chosen room.");

            // Close raises Closed synchronously, so OnWindowClosed has cleared the static state
            // before Launch sets it again.
            if (_window != null) Stop();

            IntPtr owner = IntPtr.Zero;
            try { owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }

            // The opening radius follows the room, not the usual city block: a small office starts
            // shut in, a long corridor needs to see what is at the end of it.
            var options = new Scene.SceneBuilder.BuildOptions
            {
                RadiusMeters = RadiusFor(room)
            };
            Log.Info("Room Finder: avvio in '" + room.Display + "' ID " + room.Id + ", raggio " +
                     options.RadiusMeters.ToString("0") + " m");
            Launch(uiApp, view, null, room.Point, options, owner, null, null, null);
        }

        // Half the room's span plus a margin, kept between 35 and 400 m.
        static double RadiusFor(RoomTarget room)
        {
            // A 100 ft span gives 30.48 m * 0.5 + 25 = 40.24 m. Any span under 20 m lands on the
            // 35 m floor, and spans over 750 m hit the 400 m ceiling.
            double m = AvatarUnits.ToMeters(room.SpanFeet) * 0.5 + 25;
            if (m < 35) m = 35;
            if (m > 400) m = 400;
            return m;
        }

        // ---- Escape Simulator: a session that opens INSIDE the route panel. It builds the same
        //      walk-around right away - the avatar stands at the start - and the analysis runs on
        //      top of it.
        public static void StartEscape(UIApplication uiApp, EscapeRoute route, EscapeStore escapeStore,
                                       Action<EscapeSimulation> onReport)
        {
            if (uiApp == null || uiApp.ActiveUIDocument == null)
                throw new System.InvalidOperationException("No active document.");
            // An invalid route shows its own Problem text to the user.
            if (route == null || !route.IsValid)
                throw new System.InvalidOperationException(route == null ? "Select an escape route first." : route.Problem);

            if (_window != null) Stop();

            UIDocument uidoc = uiApp.ActiveUIDocument;
            IntPtr owner = IntPtr.Zero;
            try { owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }

            var options = OptionsFor(route);
            var loc = route.Start;
            XYZ start = new XYZ(loc.X, loc.Y, loc.Z);
            EscapeRun escape = new EscapeRun(route, SafeTitle(uidoc.Document));
            Launch(uiApp, uidoc.ActiveView, uidoc.ActiveView as View3D, start, options, owner, escape, escapeStore, onReport);
        }

        // How far out the scene gets, taken from where the route actually goes, so a far exit
        // still falls inside the scene.
        static SceneBuilder.BuildOptions OptionsFor(EscapeRoute route)
        {
            // With no points the bounds keep their seed values. The reach then overflows to
            // infinity, and the radius ends at the 400 m ceiling.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in route.Points)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            var start = route.Start;
            // Measured from the start, not the box centre. A start at X 0 with points from -10 to
            // 50 gives ex = 50.
            double ex = Math.Max(Math.Abs(maxX - start.X), Math.Abs(start.X - minX));
            double ey = Math.Max(Math.Abs(maxY - start.Y), Math.Abs(start.Y - minY));
            // This is the corner of the per-axis extents, so it is at least the distance to the
            // furthest point.
            double reach = Math.Sqrt(ex * ex + ey * ey);            // the furthest the route points stray

            // An automatic route gets a wider margin than a user route.
            double meters = AvatarUnits.ToMeters(reach) + 25;
            // A reach of 100 ft (30.48 m) gives 55.48 m for a user route and 75.48 m for an
            // automatic one, before clamping.
            if (route.Auto) meters = AvatarUnits.ToMeters(reach) + 45;
            if (meters < 35) meters = 35;
            if (meters > 400) meters = 400;        // safety ceiling

            SceneBuilder.BuildOptions o = new SceneBuilder.BuildOptions { RadiusMeters = meters };

            // A route through a two-storey building reaches a floor the avatar is not standing on.
            // Let the vertical band reach the route's own height range; a one-storey route keeps
            // the default band.
            double vReach = 0;
            // Only height differences from the start count. vReach is in model feet, like the
            // coordinates.
            foreach (var p in route.Points) { double d = Math.Abs(p.Z - start.Z); if (d > vReach) vReach = d; }
            double verticalMeters = AvatarUnits.ToMeters(vReach) + 15;
            // The default band can only grow here, never shrink.
            if (verticalMeters > o.VerticalMeters) o.VerticalMeters = verticalMeters;

            return o;
        }

        static string SafeTitle(Document doc)
        {
            // An empty title on a null document or a failed read.
            try { return doc == null ? "" : (doc.Title ?? ""); } catch { return ""; }
        }

        static void Launch(UIApplication uiApp, View view, View3D view3d, XYZ start,
                           SceneBuilder.BuildOptions options, IntPtr mainWindow,
                           EscapeRun escape, EscapeStore escapeStore, Action<EscapeSimulation> onReport)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            IntPtr owner = mainWindow;
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            LoadingWindow loading = LoadingWindow.Open(owner);
            SceneModel scene;
            try
            {
                // Extraction reads the Revit model, so this stays on the Revit thread - the
                // loading window shows the work instead of freezing without a word.
                scene = SceneBuilder.Build(doc, view3d, start, options, delegate(double f, string label)
                {
                    loading.Report(f * 0.72, label);
                });
            }
            catch
            {
                // The loading window is closed before the exception goes up, so it never stays on
                // screen after a failed extraction.
                try { loading.Close(); } catch { }
                throw;
            }
            timer.Stop();

            // No static state has been set yet, so returning here leaves nothing to undo.
            if (scene == null || scene.IsEmpty)
            {
                try { loading.Close(); } catch { }
                TaskDialog.Show("Walk 3D", "No geometry was extracted.\n\n" +
                    "Possible causes: the chosen radius is too small, the view hides the elements, " +
                    "or a section box is active.\n\nTry a wider radius or turn the section box off.");
                return;
            }

            loading.Report(0.74, "Building collisions");
            MeshCollider collider = new MeshCollider(scene.Collision, 0);

            // The character chosen in Settings.
            loading.Report(0.88, "Preparing the character");
            IAvatarPoseSource poseSource = LoadPoseSource();

            loading.Report(0.92, "Preparing the view");

            // The avatar faces the view's horizontal forward when the session opens, so W walks
            // where the screen points.
            double yaw = ViewYaw(view);

            Walk3DEngine engine = new Walk3DEngine(collider, poseSource, start, yaw, scene.Doors);
            engine.PlaceOnFloor(start);           // pull the character onto the floor under the click

            _handler = new RevitQueryHandler();
            // ExternalEvent.Create needs the Revit API context, which this call has. The handler
            // keeps the event so it can raise it itself.
            _event = ExternalEvent.Create(_handler);
            _handler.Event = _event;
            _uiApp = uiApp;

            // Strings are read here, on the Revit thread. The window gets them by value, so it
            // never has to touch the Revit API.
            string projectName = "";
            string docTitle = "";
            try
            {
                if (doc.ProjectInformation != null)
                    projectName = doc.ProjectInformation.Name ?? "";
                docTitle = doc.Title ?? "";
                // A missing or empty project name falls back to the document title.
                if (string.IsNullOrEmpty(projectName)) projectName = docTitle;
            }
            catch { }

            // Measures follow the project: metric or US Customary, read here once the session is real.
            try
            {
                Autodesk.Revit.DB.ForgeTypeId u = doc.GetUnits()
                    .GetFormatOptions(Autodesk.Revit.DB.SpecTypeId.Length).GetUnitTypeId();
                // Anything but feet or inch units counts as metric. A failed read also defaults to
                // metric.
                Review.Units.Metric = !(u == Autodesk.Revit.DB.UnitTypeId.Feet
                    || u == Autodesk.Revit.DB.UnitTypeId.FeetFractionalInches
                    || u == Autodesk.Revit.DB.UnitTypeId.Inches
                    || u == Autodesk.Revit.DB.UnitTypeId.FractionalInches);
            }
            catch { Review.Units.Metric = true; }

            // Stays null if loading fails; the window still opens.
            Review.ReviewStore markupsStart = null;
            try
            {
                markupsStart = Review.MarkupStorage.Load(doc);
                if (markupsStart.Markups.Count > 0)
                    Log.Info("Walk 3D: ripresi " + markupsStart.Markups.Count + " markup dal modello");
            }
            catch (Exception ex) { Log.Warn("Lettura markup dal modello: " + ex.Message); }

            // The floor plan for the minimap is read from the document.
            loading.Report(0.96, "Reading the floor plan");
            // Stays null if the plan cannot be read; the window still opens.
            PlanMap plan = null;
            try { plan = PlanReader.Read(doc); }
            catch (Exception pex) { Log.Warn("Mini-map: pianta non letta: " + pex.Message); }

            _window = new Walk3DWindow(engine, _handler, scene, owner, projectName, docTitle,
                                       markupsStart, escape, escapeStore, plan);
            // Only Escape sessions pass a callback.
            if (onReport != null) _window.EscapeReportReady = onReport;
            // This handler is the only place the static state is cleared.
            _window.Closed += OnWindowClosed;

            // If the document closes, Revit cannot raise the query event anymore (its handler has
            // no document). The window must be closed first, on the Revit API context.
            try { _uiApp.Application.DocumentClosing += OnDocumentClosing; }
            catch { }

            loading.Done();
            _window.Show();
            _window.Activate();

            Log.Info("Walk 3D started. " + scene.Summary() +
                     " | start = " + engine.Avatar.Position + " | total open time " + timer.Elapsed.TotalSeconds.ToString("0.0") + " s");
        }

        public static void Stop()
        {
            // Stop only closes the window; OnWindowClosed does the cleanup.
            if (_window == null) return;
            try { _window.Close(); }
            catch (Exception ex) { Log.Warn("Walk3DSession.Stop: " + ex.Message); }
        }

        static void OnWindowClosed(object sender, EventArgs e)
        {
            Log.Guard("Walk3DSession.OnWindowClosed", delegate
            {
                // Unhooked before nulling, so a later window never reaches this handler through a
                // stale subscription.
                if (_window != null) _window.Closed -= OnWindowClosed;
                _window = null;
                if (_uiApp != null)
                {
                    try { _uiApp.Application.DocumentClosing -= OnDocumentClosing; }
                    catch { }
                    _uiApp = null;
                }
                // Each session creates its own event, so the old one is disposed here.
                if (_event != null) { _event.Dispose(); _event = null; }
                _handler = null;
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            });
        }

        static void OnDocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            // Runs inside the Revit API context, so closing the window here is safe.
            Log.Info("Document closing: Walk 3D window is being closed.");
            // Stop leads to OnWindowClosed, which also removes this DocumentClosing subscription.
            Stop();
        }

        // --- Starting point ---------------------------------------------------------
        sealed class FloorFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            /// <summary>
            /// Built-in category ids are compared as integers. Any other category, or an element
            /// that throws, is rejected.
            /// </summary>
            public bool AllowElement(Element e)
            {
                try
                {
                    if (e == null || e.Category == null) return false;
                    int c = (int)e.Category.Id.Value;
                    return c == -2000032            // Floors
                        || c == -2001079            // Structural Foundations
                        || c == -2001340            // Topography
                        || c == -2001300;           // Site
                }
                catch { return false; }
            }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }

        static XYZ AskStartPoint(UIDocument uidoc)
        {
            try
            {
                // Esc throws OperationCanceledException, which returns null so the caller uses the
                // camera.
                Reference r = uidoc.Selection.PickObject(ObjectType.Face, "Click the floor where the avatar should start (Esc = use the camera position)");
                return r == null ? null : r.GlobalPoint;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            catch (Exception ex) { Log.Warn("Walk 3D PickObject: " + ex.Message); return null; }
        }

        static XYZ GuessStart(View3D view)
        {
            // Never returns null: a failed read gives the model origin.
            try { return view.GetOrientation().EyePosition; }
            catch { return XYZ.Zero; }
        }

        static XYZ AskStartPointFromPlan(UIDocument uidoc, View view)
        {
            try
            {
                Reference r = uidoc.Selection.PickObject(ObjectType.Element, new FloorFilter(),
                    "Click a floor, slab or topography: the avatar starts at that point (Esc = cancel)");
                if (r == null) return null;

                Element e = uidoc.Document.GetElement(r);
                XYZ p = r.GlobalPoint;
                // Without a GlobalPoint, x and y become 0 and z is filled from the box or the
                // level.
                double x = p != null ? p.X : 0, y = p != null ? p.Y : 0, z = p != null ? p.Z : 0;

                // x and y are the point under the crosshair; the height is the top of the picked
                // element's box.
                try
                {
                    BoundingBoxXYZ bb = e != null ? e.get_BoundingBox(null) : null;
                    // The box top is the element's highest point, so a sloped floor puts the start
                    // at its top.
                    if (bb != null) z = bb.Max.Z;
                }
                catch { }
                // Still no height: the level the plan was generated from.
                if (Math.Abs(z) < 1e-9)
                {
                    ViewPlan plan = view as ViewPlan;
                    if (plan != null && plan.GenLevel != null)
                        z = plan.GenLevel.Elevation;
                }

                Log.Info("Walk 3D from plan: element " + (e != null ? e.Id.ToString() : "?") +
                         " start " + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00"));
                // Place the avatar just above the floor under that point.
                return new XYZ(x, y, z + AvatarUnits.M(0.05));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            catch (Exception ex) { Log.Warn("AskStartPointFromPlan: " + ex.Message); return null; }
        }

        // Yaw derived from the 3D view's horizontal facing direction. For a plan view we use UpDirection,
        // the up on screen.
        static double ViewYaw(View view)
        {
            try
            {
                View3D v3 = view as View3D;
                if (v3 != null)
                {
                    XYZ f = v3.GetOrientation().ForwardDirection;
                    if (Math.Abs(f.X) < 1e-9 && Math.Abs(f.Y) < 1e-9) return 0;
                    // Atan2(X, Y) measures from +Y toward +X: a forward of (0,1) gives 0, and
                    // (1,0) gives π/2. A view looking straight up or down gives 0.
                    return Math.Atan2(f.X, f.Y);
                }
                // Plan view: UpDirection is the up on screen.
                XYZ u = view.UpDirection;
                if (u != null && (Math.Abs(u.X) > 1e-9 || Math.Abs(u.Y) > 1e-9))
                    return Math.Atan2(u.X, u.Y);
            }
            catch { }
            // Any failure leaves the avatar facing +Y.
            return 0;
        }

        // The character's animations: the baked file of the chosen character if there is one,
        // otherwise the procedural avatar.
        static IAvatarPoseSource LoadPoseSource()
        {
            CharacterPreset preset = AvatarSettings.Character;
            try
            {
                // The baked file is named "avatar-<preset Id>.avtr" in the resources directory. A
                // null result or an exception falls through to the procedural avatar.
                BakedAvatar baked = BakedAvatar.TryLoad(Path.Combine(AvatarApp.ResourcesDirectory, "avatar-" + preset.Id + ".avtr"));
                if (baked != null) return baked;
            }
            catch (Exception e) { Log.Warn("Baked avatar not loaded: " + e.Message); }

            Log.Info("Character: " + preset.DisplayName);
            return new ProceduralAvatar(preset);
        }
    }
}
