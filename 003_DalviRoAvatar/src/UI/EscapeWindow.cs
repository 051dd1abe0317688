/*
 * Lets the user make escape routes, run or replay them, and open or delete past runs, all over one
 * shared EscapeStore. Buttons queue jobs on the RevitQueryHandler, and the callbacks come back
 * through OnUi to refill the lists or write to the status line. The store's Changed event also
 * calls Fill, which rebuilds the route combo and the history list while keeping the current
 * selections. While it does, _filling keeps the combo's own selection changes from redrawing the
 * route details halfway. Run options are written to AvatarSettings as soon as a radio or check box
 * changes. Start and Replay hand a route to QueueStartEscape, whose finished run opens an
 * EscapeReportWindow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Util;
using static DalviRo.Avatar.UI.WindowKit;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// The escape routes of the model and the simulations run on them: make a route, run it in
    /// Walk 3D, and read the report of any past run.
    /// </summary>
    /// <remarks>
    /// Routes are made and runs started by the handler's jobs on the Revit thread; the jobs add to
    /// the store this window shows, and its Changed event refills the lists. A run's report comes
    /// back through the callback given to QueueStartEscape, when Walk 3D ends the run.
    /// </remarks>
    internal sealed class EscapeWindow : Window
    {
        /// <summary>Date, route (the rest), distance, time, average speed, elements / events.</summary>
        private static readonly double[] Widths = { 150, 0, 80, 70, 80, 120 };

        /// <summary>
        /// Kept so that reports opened from the history and those opened when a run ends get the
        /// same owner.
        /// </summary>
        private readonly IntPtr _ownerHandle;
        private readonly RevitQueryHandler _handler;
        private readonly EscapeStore _store;
        /// <summary>
        /// True only while Fill rebuilds the lists; the combo's SelectionChanged skips ShowRoute
        /// then, and Fill calls it once at the end instead.
        /// </summary>
        private bool _filling;

        private ComboBox _routes;
        private TextBlock _routeDetail;
        private ListBox _history;
        private TextBlock _noHistory;
        private TextBlock _status;
        private TextBlock _videoFolder;

        public EscapeWindow(IntPtr ownerHandle, RevitQueryHandler handler, EscapeStore store)
        {
            _ownerHandle = ownerHandle;
            _handler = handler;
            _store = store;
            Setup(this, ownerHandle, Strings.EscapeTitle);
            Width = 720;
            Height = 860;
            MinWidth = 600;
            MinHeight = 500;

            BuildVisualTree();
            // The first fill passes no route, so the first route in the store is shown, or the
            // no-route text when there is none.
            Fill(null);

            // Subscribed after the first fill, so the constructor's own Fill cannot be run twice
            // by an early Changed.
            _store.Changed += OnStoreChanged;
            // The store outlives the window; the subscription must not.
            Closed += (s, e) => _store.Changed -= OnStoreChanged;
            KeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        }

        private void BuildVisualTree()
        {
            StackPanel root = new StackPanel { Margin = new Thickness(22) };
            // The form is taller than the minimum height of 500, so it sits in a scroll viewer
            // rather than being cut off.
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            root.Children.Add(Heading(Strings.EscapeHeading));
            root.Children.Add(Text(Strings.EscapeSubheading, 12, new Thickness(0, 4, 0, 4)));

            // ---- Route ----
            root.Children.Add(Section(Strings.EscapeRouteSection));
            _routes = new ComboBox
            {
                FontSize = 13,
                Height = 30,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Card),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                MaxDropDownHeight = 360,
                Cursor = Cursors.Hand,
                Template = RoomFinderWindow.ComboTemplate()
            };
            // Ignored during Fill, which clears and re-adds items and would otherwise redraw the
            // details for each intermediate selection.
            _routes.SelectionChanged += (s, e) => { if (!_filling) ShowRoute(); };
            root.Children.Add(_routes);
            _routeDetail = new TextBlock
            {
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11.5,
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 0, 8)
            };
            root.Children.Add(_routeDetail);

            // Three ways to make a route: the first two queue the same pick job, from the current
            // selection or from points picked in Revit, and the third queues the automatic A-to-B
            // job.
            root.Children.Add(NewRoute(Strings.EscapeNewFromLines, Strings.EscapeNewFromLinesHint, FromLines));
            root.Children.Add(NewRoute(Strings.EscapeNewByPoints, Strings.EscapeNewByPointsHint, ByPoints));
            root.Children.Add(NewRoute(Strings.EscapeNewAuto, Strings.EscapeNewAutoHint, AtoB));
            Button delete = Push(Strings.EscapeDeleteRoute, false, DeleteRoute);
            delete.HorizontalAlignment = HorizontalAlignment.Left;
            delete.Margin = new Thickness(0, 2, 0, 0);
            root.Children.Add(delete);

            // ---- Run ----
            root.Children.Add(Section(Strings.EscapeRunSection));
            root.Children.Add(Caption(Strings.EscapePaceTitle));
            root.Children.Add(Text(Strings.EscapePaceHint, 11, new Thickness(0, 0, 0, 2)));
            // Both pace radios share the group "pace", so checking one unchecks the other, and
            // each writes EscapeWalk as soon as it is checked.
            root.Children.Add(Radio(Strings.EscapePaceRun, "pace", !AvatarSettings.EscapeWalk, () => AvatarSettings.EscapeWalk = false));
            root.Children.Add(Text(Strings.EscapePaceRunHint, 11, new Thickness(20, 0, 0, 0)));
            root.Children.Add(Radio(Strings.EscapePaceWalk, "pace", AvatarSettings.EscapeWalk, () => AvatarSettings.EscapeWalk = true));
            root.Children.Add(Text(Strings.EscapePaceWalkHint, 11, new Thickness(20, 0, 0, 8)));

            // The observer choices start enabled only if the observer setting is on; turning it
            // off greys them out but keeps their saved values.
            StackPanel observerModes = new StackPanel { Margin = new Thickness(20, 0, 0, 0), IsEnabled = AvatarSettings.EscapeObserver };
            CheckBox observer = Check(Strings.EscapeObserverTitle, AvatarSettings.EscapeObserver, on =>
            {
                AvatarSettings.EscapeObserver = on;
                observerModes.IsEnabled = on;
            });
            observer.Margin = new Thickness(0, 6, 0, 0);
            root.Children.Add(observer);
            root.Children.Add(Text(Strings.EscapeObserverHint, 11, new Thickness(20, 0, 0, 2)));
            // EscapeRun reads mode 1 as the whole route and anything else as following the person.
            observerModes.Children.Add(Radio(Strings.EscapeObserverFollow, "observer", AvatarSettings.EscapeObserverMode != 1,
                                             () => AvatarSettings.EscapeObserverMode = 0));
            observerModes.Children.Add(Text(Strings.EscapeObserverFollowHint, 11, new Thickness(20, 0, 0, 0)));
            observerModes.Children.Add(Radio(Strings.EscapeObserverOverview, "observer", AvatarSettings.EscapeObserverMode == 1,
                                             () => AvatarSettings.EscapeObserverMode = 1));
            observerModes.Children.Add(Text(Strings.EscapeObserverOverviewHint, 11, new Thickness(20, 0, 0, 0)));
            // A second radio group, "observerLook", so the follow/overview choice and the
            // glass/cutaway choice are made independently inside the same panel.
            observerModes.Children.Add(Radio(Strings.EscapeObserverGlassAll, "observerLook", !AvatarSettings.EscapeObserverCutaway,
                                             () => AvatarSettings.EscapeObserverCutaway = false));
            observerModes.Children.Add(Text(Strings.EscapeObserverGlassAllHint, 11, new Thickness(20, 0, 0, 0)));
            observerModes.Children.Add(Radio(Strings.EscapeObserverCutaway, "observerLook", AvatarSettings.EscapeObserverCutaway,
                                             () => AvatarSettings.EscapeObserverCutaway = true));
            observerModes.Children.Add(Text(Strings.EscapeObserverCutawayHint, 11, new Thickness(20, 0, 0, 0)));
            root.Children.Add(observerModes);

            // Same pattern as the observer options: the video settings are only editable while
            // video is switched on.
            StackPanel videoOptions = new StackPanel { Margin = new Thickness(20, 0, 0, 0), IsEnabled = AvatarSettings.EscapeVideo };
            CheckBox video = Check(Strings.VideoTitle, AvatarSettings.EscapeVideo, on =>
            {
                AvatarSettings.EscapeVideo = on;
                videoOptions.IsEnabled = on;
            });
            video.Margin = new Thickness(0, 10, 0, 0);
            root.Children.Add(video);
            root.Children.Add(Text(Strings.VideoHint, 11, new Thickness(20, 0, 0, 2)));
            videoOptions.Children.Add(Caption(Strings.VideoSizeTitle));
            videoOptions.Children.Add(Text(Strings.VideoSizeHint, 11, new Thickness(0, 0, 0, 2)));
            // AvatarSettings reads 0 as half the window, 2 as twice and anything else as the window.
            int size = AvatarSettings.EscapeVideoSize;
            videoOptions.Children.Add(Radio(Strings.VideoSizeHalf, "videoSize", size == 0, () => AvatarSettings.EscapeVideoSize = 0));
            videoOptions.Children.Add(Text(Strings.VideoSizeHalfHint, 11, new Thickness(20, 0, 0, 0)));
            // Checked for any stored size other than 0 or 2, matching how the setting is read;
            // choosing it writes 1.
            videoOptions.Children.Add(Radio(Strings.VideoSizeScreen, "videoSize", size != 0 && size != 2, () => AvatarSettings.EscapeVideoSize = 1));
            videoOptions.Children.Add(Text(Strings.VideoSizeScreenHint, 11, new Thickness(20, 0, 0, 0)));
            videoOptions.Children.Add(Radio(Strings.VideoSizeSharp, "videoSize", size == 2, () => AvatarSettings.EscapeVideoSize = 2));
            videoOptions.Children.Add(Text(Strings.VideoSizeSharpHint, 11, new Thickness(20, 0, 0, 0)));
            // The folder row gives the path the remaining width and sizes the two buttons to their
            // content.
            Grid folder = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            folder.ColumnDefinitions.Add(new ColumnDefinition());
            folder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            folder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _videoFolder = Text("", 11.5, new Thickness(0, 0, 8, 0));
            _videoFolder.VerticalAlignment = VerticalAlignment.Center;
            folder.Children.Add(_videoFolder);
            // Needs _videoFolder to exist, so it is called only after the text block is created.
            ShowVideoFolder();
            Button choose = Push(Strings.VideoChooseFolder, false, ChooseVideoFolder);
            Grid.SetColumn(choose, 1);
            folder.Children.Add(choose);
            Button open = Push(Strings.VideoOpenFolder, false, OpenVideoFolder);
            open.Margin = new Thickness(0);
            Grid.SetColumn(open, 2);
            folder.Children.Add(open);
            videoOptions.Children.Add(folder);
            root.Children.Add(videoOptions);

            Button start = Push(Strings.EscapeStart, true, Start);
            start.Height = 36;
            start.Margin = new Thickness(0, 14, 0, 4);
            start.HorizontalAlignment = HorizontalAlignment.Left;
            root.Children.Add(start);
            root.Children.Add(Text(Strings.EscapeRunHint, 11, new Thickness(0, 0, 0, 4)));

            // ---- History ----
            root.Children.Add(Section(Strings.EscapeHistorySection));
            Grid header = Row(Widths, new[]
            {
                Strings.EscapeColDate, Strings.EscapeColRoute, Strings.EscapeColDistance, Strings.EscapeColTime,
                Strings.EscapeColSpeed, Strings.EscapeColClashes
            }, true);
            header.Margin = new Thickness(8, 0, 8, 4);
            root.Children.Add(header);
            _history = Table();
            _history.Height = 190;
            root.Children.Add(_history);
            _noHistory = Text(Strings.EscapeNoHistory, 12, new Thickness(8, 8, 8, 0));
            root.Children.Add(_noHistory);

            WrapPanel historyActions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            historyActions.Children.Add(Push(Strings.EscapeViewReport, false, ViewReport));
            historyActions.Children.Add(Push(Strings.EscapeReplay, false, Replay));
            historyActions.Children.Add(Push(Strings.EscapeDeleteSimulation, false, DeleteSimulation));
            historyActions.Children.Add(Push(Strings.EscapeRefresh, false, Reload));
            root.Children.Add(historyActions);

            _status = Text("", 11.5, new Thickness(0, 12, 0, 10));
            root.Children.Add(_status);
            Button close = Push(Strings.EscapeClose, false, Close);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0);
            root.Children.Add(close);
        }

        /// <summary>The folder chosen for videos, or the placeholder until one is: they then go with the snapshots.</summary>
        private void ShowVideoFolder()
        {
            string dir = AvatarSettings.EscapeVideoFolder;
            // An empty setting shows the placeholder text rather than a blank line.
            _videoFolder.Text = string.IsNullOrEmpty(dir) ? Strings.VideoFolderPlaceholder : dir;
        }

        private void ChooseVideoFolder()
        {
            // The dialog opens at the current folder, or at the dialog's own default when that
            // folder no longer exists.
            string dir = AvatarSettings.VideoFolderOrDefault;
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Strings.VideoChooseFolderTitle,
                InitialDirectory = Directory.Exists(dir) ? dir : ""
            };
            // Cancelling the dialog leaves the setting and the shown path unchanged.
            if (dlg.ShowDialog(this) != true) return;
            AvatarSettings.EscapeVideoFolder = dlg.FolderName;
            ShowVideoFolder();
        }

        private void OpenVideoFolder()
        {
            string dir = AvatarSettings.VideoFolderOrDefault;
            // Created first so the shell has a folder to open even before any video was saved;
            // this does nothing when it exists.
            Directory.CreateDirectory(dir);
            // UseShellExecute lets Windows open the folder path in its file browser instead of
            // treating it as a program.
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 2, 0, 2) };
        }

        /// <summary>A way to make a route: its button with the hint under it.</summary>
        private static UIElement NewRoute(string label, string hint, Action click)
        {
            StackPanel column = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button b = Push(label, false, click);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            column.Children.Add(b);
            column.Children.Add(Text(hint, 11, new Thickness(2, 3, 0, 0)));
            return column;
        }

        // ---- Lists ----

        private void OnStoreChanged()
        {
            // The store is changed by handler jobs, so the refill goes through OnUi rather than
            // running in the caller's context.
            OnUi(this, () => Fill(null));
        }

        /// <summary>Refills both lists, keeping the route shown unless <paramref name="select"/> names another.</summary>
        private void Fill(EscapeRoute select)
        {
            // Both selections are remembered by reference before clearing. For example, after a
            // new route is made, Fill(route) shows it even though another route was selected
            // before.
            EscapeRoute keep = select ?? SelectedRoute();
            EscapeSimulation keepSim = SelectedSimulation();
            // Set before Clear, because clearing the combo already raises SelectionChanged.
            _filling = true;
            try
            {
                _routes.Items.Clear();
                int index = -1;
                foreach (EscapeRoute r in _store.Routes)
                {
                    // The kept route is found by reference, so only the same object regains its
                    // place.
                    if (r == keep) index = _routes.Items.Count;
                    _routes.Items.Add(new ComboBoxItem
                    {
                        Content = r.Display,
                        Tag = r,
                        Foreground = Brushes.White,
                        Background = new SolidColorBrush(Card),
                        Padding = new Thickness(8, 5, 8, 5),
                        FontSize = 12.5,
                        Template = RoomFinderWindow.ItemTemplate()
                    });
                }
                // If the kept route is gone, the first route is shown; an empty store leaves index
                // -1, meaning no selection.
                if (index < 0 && _routes.Items.Count > 0) index = 0;
                _routes.SelectedIndex = index;

                _history.Items.Clear();
                foreach (EscapeSimulation s in _store.Simulations)
                {
                    ListBoxItem item = Item(Row(Widths, new[]
                    {
                        s.LongDate, string.IsNullOrEmpty(s.RouteName) ? s.RouteId : s.RouteName,
                        s.DistanceMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m",
                        s.DurationSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s",
                        s.AverageSpeedMetersPerSecond.ToString("0.00", CultureInfo.InvariantCulture) + " m/s",
                        s.UniqueClashCount.ToString(CultureInfo.InvariantCulture) + " / " +
                        s.ClashEventCount.ToString(CultureInfo.InvariantCulture)
                    }, false), s);
                    _history.Items.Add(item);
                    // Reselects the simulation that was selected, so a refill caused by another
                    // change does not lose the user's place in the history.
                    if (s == keepSim) item.IsSelected = true;
                }
                // Only one of the history table and the "no history" text is visible at a time.
                bool any = _store.Simulations.Count > 0;
                _history.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
                _noHistory.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            }
            finally
            {
                // Reset in finally so a failing rebuild cannot leave route changes ignored for
                // good.
                _filling = false;
            }
            // One redraw of the details for whatever route Fill ended up selecting.
            ShowRoute();
        }

        private void ShowRoute()
        {
            EscapeRoute r = SelectedRoute();
            if (r == null) { _routeDetail.Text = Strings.EscapeNoRouteAvailable; return; }
            // An automatic route shows its length with a note that it was computed; a drawn route
            // shows just the length.
            string distance = r.Auto
                ? Strings.EscapeAutoDirect + "  " + r.LengthMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m   (" + Strings.EscapeAutoComputed + ")"
                : r.LengthMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            _routeDetail.Text =
                Strings.EscapeFieldLevel + ":  " + r.LevelName + "\n" +
                Strings.EscapeFieldStart + ":  " + r.StartLabel + "\n" +
                Strings.EscapeFieldExit + ":  " + r.ExitLabel + "\n" +
                Strings.EscapeFieldDistance + ":  " + distance + "\n" +
                Strings.EscapeFieldPoints + ":  " + r.Points.Count.ToString(CultureInfo.InvariantCulture);
        }

        private EscapeRoute SelectedRoute()
        {
            ComboBoxItem item = _routes.SelectedItem as ComboBoxItem;
            return item != null ? item.Tag as EscapeRoute : null;
        }

        private EscapeSimulation SelectedSimulation()
        {
            ListBoxItem item = _history.SelectedItem as ListBoxItem;
            return item != null ? item.Tag as EscapeSimulation : null;
        }

        private void Say(string text)
        {
            // A null message clears the status line.
            _status.Text = text ?? "";
        }

        // ---- Routes ----

        private void FromLines()
        {
            Say(Strings.EscapeReadingSelection);
            // The first argument chooses between reading lines already selected in Revit (true)
            // and picking points (false). Both report back through Created, which says so when
            // nothing was made.
            _handler.QueuePickRoute(true, _store, (route, error) => OnUi(this, () => Created(route, error, true)));
        }

        private void ByPoints()
        {
            Say(Strings.EscapePickInRevit);
            _handler.QueuePickRoute(false, _store, (route, error) => OnUi(this, () => Created(route, error, true)));
        }

        private void AtoB()
        {
            // Clears any old message; Created is told to stay silent when the A-to-B dialog is
            // cancelled.
            Say("");
            _handler.QueueAutoRoute(_store, (route, error) => OnUi(this, () => Created(route, error, false)));
        }

        /// <summary>
        /// The job has already added and saved the route. With neither a route nor an error the
        /// user cancelled: a pick says no route was made, a cancelled A-to-B dialog says nothing.
        /// </summary>
        private void Created(EscapeRoute route, string error, bool sayNothingMade)
        {
            if (route != null)
            {
                // Refilling with the new route selects it in the combo; the job has already put it
                // in the store.
                Fill(route);
                Say(Strings.EscapeRouteCreated + route.Display);
            }
            else if (!string.IsNullOrEmpty(error)) Say(error);
            else Say(sayNothingMade ? Strings.EscapeRouteNotCreated : "");
        }

        private void DeleteRoute()
        {
            EscapeRoute r = SelectedRoute();
            if (r == null) { Say(Strings.EscapeNoRouteSelected); return; }
            if (!Confirm(Strings.EscapeDeleteRouteTitle, r.Display, Strings.EscapeDeleteRouteBody)) return;
            // Removed from the store at once and saved to the model by a queued job, so the lists
            // can change before Revit has saved.
            _store.Remove(r);
            _handler.QueueSaveEscape(_store);
            Say(Strings.EscapeRouteDeleted + r.Display);
        }

        private bool Confirm(string title, string what, string body)
        {
            // Only the first row, Delete, confirms. Keep, closing the window and Esc all answer
            // no. No hints and no cancel button are passed.
            return ChoiceWindow.Ask(this, title, title + ":  " + what, body,
                new[] { Strings.EscapeConfirmDelete, Strings.EscapeConfirmKeep }, null, null) == 0;
        }

        // ---- Runs ----

        private void Start()
        {
            EscapeRoute r = SelectedRoute();
            if (r == null) { Say(Strings.EscapeNoRouteSelected); return; }
            Run(r, Strings.EscapePreparing);
        }

        private void Run(EscapeRoute route, string label)
        {
            // A route that fails its own check shows why and queues nothing.
            if (!route.IsValid) { Say(route.Problem); return; }
            Say(label + route.Display);
            // The report opens with this window's owner and handler, so it still opens when this
            // window was closed while the run went on.
            IntPtr owner = _ownerHandle;
            RevitQueryHandler handler = _handler;
            // Success opens the report through the copied owner and handler; an error comes back
            // through OnUi to the status line.
            _handler.QueueStartEscape(route, _store,
                sim => EscapeReportWindow.Open(owner, handler, sim),
                error => OnUi(this, () => Say(Strings.EscapeCannotStart + "  " + error)));
        }

        private void ViewReport()
        {
            EscapeSimulation s = SelectedSimulation();
            if (s == null) { Say(Strings.EscapeSelectSimulation); return; }
            // Past runs are opened straight from the store's simulation object, with no job on the
            // Revit thread.
            EscapeReportWindow.Open(_ownerHandle, _handler, s);
        }

        private void Replay()
        {
            EscapeSimulation s = SelectedSimulation();
            if (s == null) { Say(Strings.EscapeSelectSimulation); return; }
            // A replay needs the simulation's route still in the store; a deleted route gets its
            // own message.
            EscapeRoute r = _store.FindRoute(s.RouteId);
            if (r == null) { Say(Strings.EscapeReplayNoRoute); return; }
            Run(r, Strings.EscapeReplaying);
        }

        private void DeleteSimulation()
        {
            EscapeSimulation s = SelectedSimulation();
            if (s == null) { Say(Strings.EscapeSelectSimulation); return; }
            if (!Confirm(Strings.EscapeDeleteSimulationTitle, s.LongDate, Strings.EscapeDeleteSimulationBody)) return;
            // Same order as deleting a route: remove from the store, then queue the save.
            _store.Remove(s);
            _handler.QueueSaveEscape(_store);
            Say(Strings.EscapeSimulationDeleted);
        }

        /// <summary>
        /// Reads the escape data from the model again into the same store, which the runs already
        /// started also hold.
        /// </summary>
        private void Reload()
        {
            // A null result means the model's escape data could not be read, and the store is left
            // as it was.
            _handler.QueueLoadEscape(loaded => OnUi(this, () =>
            {
                if (loaded == null) { Say(Strings.EscapeDataNotReadable); return; }
                // The loaded data is copied into the existing store through JSON, not swapped for
                // a new store, so runs already holding this store see the reloaded data.
                EscapeStore.LoadResult result = _store.LoadJson(loaded.ToJson());
                Say(result.Ok ? Strings.EscapeRefreshed : result.Error);
            }));
        }
    }
}
