/*
 * Review mode for Walk 3D, where clicks on the 3D surface either select a markup marker or, by the
 * panel's mode, add measurement points, place a markup through an edit dialog, or go to Describe.
 * The ReviewStore is the state that everything shares: the panel is built on it, DrawReview reads
 * it on every frame, and edits change it in place. ResolveAndSave queues the element lookups and
 * then the model save on the query handler, and once the answers are in it touches the store on
 * the UI thread so the list repaints. JSON files are exchanged through the store's Save and Load,
 * and each dialog releases the captured cursor first and restores look mode after it closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Util;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace DalviRo.Avatar.UI
{
    // The 3D review inside Walk 3D: measurements and markups picked on the model, drawn over
    // it, kept in the model through the query handler and exchanged as JSON files.
    internal sealed partial class Walk3DWindow
    {
        /// <summary>
        /// The one review store of the window; the panel is bound to it at build time, and every
        /// add, edit, delete or import goes through it.
        /// </summary>
        private ReviewStore _store;
        private ReviewPanel _panel;
        private readonly ReviewOverlay _overlay = new ReviewOverlay();
        private SnapResolver _snap;
        private MeasureTool _measureTool;
        /// <summary>
        /// Tests markers for occlusion; BeginFrame must run each frame before any Visible call.
        /// </summary>
        private ReviewVisibility _visibility;
        /// <summary>The markup drawn larger, picked on its marker or reached from the list.</summary>
        private string _selected;

        /// <summary>
        /// Needs _engine to exist already, since the snap resolver, measure tool and visibility
        /// test are all built on its collider.
        /// </summary>
        private void BuildReview(StackPanel side, ReviewStore markups)
        {
            // The session passes what the model holds, or null when it could not be read.
            _store = markups ?? new ReviewStore();
            // Names read from the model are kept; only empty ones are filled from this document
            // and project, so exported files always carry both.
            if (string.IsNullOrEmpty(_store.ModelName)) _store.ModelName = _docTitle;
            if (string.IsNullOrEmpty(_store.ProjectName)) _store.ProjectName = _projectName;

            _snap = new SnapResolver(_engine.Collider);
            _measureTool = new MeasureTool(_engine.Collider);
            _visibility = new ReviewVisibility(_engine.Collider);

            _panel = new ReviewPanel(_store);
            // Changing mode or kind drops any half-picked measurement, so a point picked under one
            // kind is never joined to a point picked under another.
            _panel.ModeChanged = mode => _measureTool.Reset();
            _panel.MeasureKindChanged = kind => { _measureTool.Kind = kind; _measureTool.Reset(); };
            // The pending points are dropped along with the stored measurements, so no stale
            // preview is left.
            _panel.ClearMeasurements = () => { _measureTool.Reset(); _store.ClearMeasurements(); };
            _panel.ToggleGhost = ToggleGhost;
            _panel.ToggleAvatar = ToggleAvatar;
            _panel.SnapshotRequested = TakeSnapshot;
            _panel.ImportRequested = ImportReview;
            _panel.ExportRequested = ExportReview;
            _panel.GoToMarkup = GoToMarkup;
            _panel.EditMarkup = EditMarkup;
            _panel.DeleteMarkup = DeleteMarkup;
            side.Children.Add(_panel.Root);

            // Markups read from the model are checked against it, so a deleted element shows.
            ResolveAndSave(AllRefs(), false);
        }

        // ---- Clicks on the view ----

        private void OnSurfaceClick(double x, double y)
        {
            // A click can still arrive after the window has closed; it is ignored then.
            if (_closed) return;
            try
            {
                // A captured cursor is hidden: the click means the crosshair.
                if (_looking) PickPoint(out x, out y);
                // Taken after PickPoint so that the crosshair position and the projection belong
                // to the same frame.
                ViewProjection view = CurrentView();
                // A hit on a drawn marker wins over every mode: the click only selects that markup
                // and places or measures nothing.
                string marker = _overlay.MarkerAt(x, y);
                if (marker != null) { _selected = marker; return; }

                switch (_panel.Mode)
                {
                    case ReviewMode.Measure: Measure(view, x, y); break;
                    case ReviewMode.Markup: PlaceMarkup(view, x, y); break;
                    default: Describe(view, x, y); break;
                }
            }
            catch (Exception ex) { Log.Error("Walk3DWindow.OnSurfaceClick", ex); }
        }

        private void Measure(ViewProjection view, double x, double y)
        {
            // An invalid hit means nothing was within PickReach of the click, so the click is
            // dropped without adding a point.
            SnapHit hit = _snap.Resolve(view, x, y, PickReach);
            if (!hit.Valid) return;
            // AddPoint gives back a measurement only once it is complete; until then the point
            // stays pending in the tool, and DrawReview previews it.
            Measurement m = _measureTool.AddPoint(hit);
            if (m != null) _store.Add(m);
        }

        private void PlaceMarkup(ViewProjection view, double x, double y)
        {
            SnapHit hit = _snap.Resolve(view, x, y, PickReach);
            if (!hit.Valid) return;
            // The markup stands at the snapped point and remembers the current view, so GoToMarkup
            // can return to it.
            Markup m = new Markup
            {
                Position = new Vec3(hit.Point.X, hit.Point.Y, hit.Point.Z),
                Camera = CaptureCamera()
            };
            // An element id of 0 is taken as no element, so the markup is tied only to its
            // position.
            if (hit.ElementId != 0) m.Element = new ElementRef { ElementId = hit.ElementId, LinkId = hit.LinkId };
            // Cancelling the dialog discards the markup before it reaches the store, so nothing is
            // saved.
            if (!EditDialog(m, true)) return;
            _store.Add(m);
            // The new markup is selected so it is drawn larger right away.
            _selected = m.Id;
            // The resolve fills the element's UniqueId, category and name before the save.
            ResolveAndSave(new List<ElementRef> { m.Element }, true);
        }

        /// <summary>The viewpoint the markup is made from, with the walk rig to come back to it.</summary>
        private CameraState CaptureCamera()
        {
            CameraRig camera = _engine.Camera;
            // World Z is the fallback when BuildOrientation throws, so a markup can always be
            // captured.
            XYZ up = XYZ.BasisZ;
            try { up = camera.BuildOrientation().UpDirection; } catch { }
            XYZ avatar = _engine.Avatar.Position;
            // HasRig marks the avatar position, yaw, pitch and distance as filled in; GoToMarkup
            // uses them to restore the walk exactly, while eye, target and up describe the plain
            // view.
            return new CameraState
            {
                Eye = new Vec3(camera.Eye.X, camera.Eye.Y, camera.Eye.Z),
                Target = new Vec3(camera.Target.X, camera.Target.Y, camera.Target.Z),
                Up = new Vec3(up.X, up.Y, up.Z),
                HasRig = true,
                AvatarPosition = new Vec3(avatar.X, avatar.Y, avatar.Z),
                Yaw = camera.Yaw,
                Pitch = camera.Pitch,
                Distance = camera.Distance,
                FovDegrees = _renderer.VerticalFov
            };
        }

        // ---- The list's actions ----

        private void GoToMarkup(string id)
        {
            // An unknown id does nothing.
            Markup m = _store.FindMarkup(id);
            if (m == null) return;
            _selected = m.Id;
            CameraState c = m.Camera;
            if (c != null && c.HasRig)
            {
                _engine.FlyTo(MeasureTool.ToXyz(c.AvatarPosition), c.Yaw, c.Pitch, c.Distance);
                return;
            }
            // A markup from a BCF file has a camera but no rig: fly to its eye, facing its aim.
            XYZ eye, forward, up;
            // If Frame fails, the camera stays put. Yaw comes from Atan2(forward.X, forward.Y),
            // measured from +Y toward +X: a forward of (1,0) gives π/2 and (0,1) gives 0. Pitch
            // and distance are kept from the current camera.
            if (ViewRestore.Frame(m, out eye, out forward, out up))
                _engine.FlyTo(eye, Math.Atan2(forward.X, forward.Y), _engine.Camera.Pitch, _engine.Camera.Distance);
        }

        private void EditMarkup(string id)
        {
            Markup m = _store.FindMarkup(id);
            // A cancelled edit changes nothing and triggers no save.
            if (m == null || !EditDialog(m, false)) return;
            // Touch shows the edit in the list at once; the empty list then means ResolveAndSave
            // only saves.
            _store.Touch();
            ResolveAndSave(new List<ElementRef>(), true);
        }

        private void DeleteMarkup(string id)
        {
            Markup m = _store.FindMarkup(id);
            if (m == null) return;
            _store.Remove(m);
            // The selection is cleared so it never points at a removed markup.
            if (_selected == id) _selected = null;
            ResolveAndSave(new List<ElementRef>(), true);
        }

        /// <summary>
        /// Only markups whose element is set and not empty are collected; markups without an
        /// element are skipped. This is used at build time without a save and after an import with
        /// one.
        /// </summary>
        private List<ElementRef> AllRefs()
        {
            var refs = new List<ElementRef>();
            foreach (Markup m in _store.Markups)
                if (m.Element != null && !m.Element.IsEmpty) refs.Add(m.Element);
            return refs;
        }

        /// <summary>
        /// Resolves the references on the Revit thread, then, when asked, writes the review into
        /// the model. The list is repainted once the answers are in.
        /// </summary>
        private void ResolveAndSave(List<ElementRef> refs, bool save)
        {
            // The save is queued from the resolve callback, so the UniqueId, category and name
            // filled in by the resolve go into the model. The callback is not assumed to run on
            // the UI thread, so Touch goes through the Dispatcher, and _closed is checked both
            // before queuing and when the delegate runs.
            _handler.QueueResolve(refs, delegate
            {
                if (save)
                    _handler.QueueSaveReview(_store, ok => { if (!ok) Log.Warn("Walk 3D: review not saved in the model"); });
                if (!_closed) Dispatcher.BeginInvoke((Action)delegate { if (!_closed) _store.Touch(); });
            });
        }

        // ---- JSON exchange ----

        private void ExportReview()
        {
            // When there is nothing to export, only the message is shown and the cursor is never
            // released.
            if (_store.Markups.Count == 0 && _store.Measurements.Count == 0)
            {
                MessageBox.Show(this, Strings.NothingToExport, Strings.ExportDialogTitle);
                return;
            }
            // Whether look mode was on is kept, so it is restored after the dialog whatever the
            // outcome.
            bool was = ReleaseCursor();
            string path = WindowKit.SaveAs(this, Strings.ExportDialogTitle, Strings.ReviewFileFilter,
                                           WindowKit.FileName(_docTitle, "walk3d") + "-review.json");
            if (path != null)
            {
                try
                {
                    // Write errors are logged and shown rather than thrown, and look mode is still
                    // restored below.
                    _store.Save(path);
                    MessageBox.Show(this, path, Strings.ExportDoneTitle);
                }
                catch (Exception ex)
                {
                    Log.Warn("Walk 3D export: " + ex.Message);
                    MessageBox.Show(this, ex.Message, Strings.ExportDialogTitle);
                }
            }
            if (was) SetLooking(true);
        }

        private void ImportReview()
        {
            bool was = ReleaseCursor();
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Strings.ImportDialogTitle,
                Filter = Strings.ReviewFileFilter
            };
            if (dialog.ShowDialog(this) == true)
            {
                // Any exception from reading the file becomes a failed result with its message, so
                // both failure paths end in the same message box.
                ReviewStore.ImportResult r;
                // Reading the file can throw; parsing reports through the result.
                try { r = _store.Load(dialog.FileName); }
                catch (Exception ex) { r = new ReviewStore.ImportResult { Error = ex.Message }; }
                if (!r.Ok)
                {
                    MessageBox.Show(this, Strings.ImportFailed + "\n\n" + r.Error, Strings.ImportDialogTitle);
                }
                else
                {
                    MessageBox.Show(this, r.MarkupsAdded + Strings.MarkupsCountSuffix + ", " + r.MeasurementsAdded + " measurements",
                                    Strings.ImportDoneTitle);
                    // Imported markups are checked against the model and the merged review is
                    // written back.
                    ResolveAndSave(AllRefs(), true);
                }
            }
            if (was) SetLooking(true);
        }

        // ---- Drawing ----

        private void DrawReview(ViewProjection view, double now)
        {
            // Both helpers begin their frame before anything is drawn, and EndFrame closes the
            // overlay's frame. Measurements are drawn without an occlusion test; only markups are
            // tested.
            _visibility.BeginFrame(view, now);
            _overlay.BeginFrame();
            foreach (Measurement m in _store.Measurements) _overlay.DrawMeasurement(view, m);
            foreach (Markup m in _store.Markups)
            {
                // A marker behind a wall is not drawn through it.
                if (_visibility.Visible(view, m.Id, 0, MeasureTool.ToXyz(m.Position)))
                    _overlay.DrawMarkup(view, m, m.Id == _selected);
            }
            if (_panel.Mode == ReviewMode.Measure)
            {
                double x, y;
                // In Measure mode the snap under the pointer or crosshair is resolved and drawn on
                // every frame.
                PickPoint(out x, out y);
                SnapHit hover = _snap.Resolve(view, x, y, PickReach);
                _overlay.DrawSnap(view, hover);
                if (_measureTool.PendingCount > 0)
                {
                    // With no valid hover, PreviewSegment gets null for the current point and
                    // decides the segment itself.
                    XYZ current = hover.Valid ? hover.Point : null;
                    XYZ a, b;
                    _measureTool.PreviewSegment(current, out a, out b);
                    _overlay.DrawPendingMeasure(view, a, b, _measureTool.PreviewLabel(current));
                }
            }
            _overlay.EndFrame();
        }

        /// <summary>What the current review mode expects next, for the status lines.</summary>
        private string ReviewHint()
        {
            if (_panel.Mode == ReviewMode.Markup) return Strings.MarkupHint;
            if (_panel.Mode != ReviewMode.Measure) return null;
            // Four hints: for example, ElementDistance with one pending point gives
            // MeasureHintElementB, and any other kind with none pending gives MeasureHintFirst.
            bool element = _panel.Kind == MeasureKind.ElementDistance;
            if (_measureTool.PendingCount == 0) return element ? Strings.MeasureHintElementA : Strings.MeasureHintFirst;
            return element ? Strings.MeasureHintElementB : Strings.MeasureHintSecond;
        }

        // ---- Markup editor ----

        /// <summary>Type, priority, status, title and comment of one markup; true when saved.</summary>
        private bool EditDialog(Markup m, bool isNew)
        {
            bool was = ReleaseCursor();
            Window w = new Window
            {
                Title = isNew ? Strings.MarkupNewTitle : Strings.MarkupEditTitle,
                Owner = this,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(WindowKit.Panel)
            };
            StackPanel root = new StackPanel { Margin = new Thickness(20) };
            w.Content = root;
            root.Children.Add(new TextBlock
            {
                Text = isNew ? Strings.MarkupNewHeading : Strings.MarkupEditHeading,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            });
            // A line naming the markup's element, shown above the fields.
            root.Children.Add(WindowKit.Text(ExcelExport.ElementText(m.Element), 11, new Thickness(0, 4, 0, 12)));

            // Each box lists every value of its enum, with the markup's current value preselected.
            ComboBox kind = Choice(root, Strings.MarkupType, typeof(MarkupKind), m.Kind);
            ComboBox priority = Choice(root, Strings.MarkupPriority, typeof(MarkupPriority), m.Priority);
            ComboBox status = Choice(root, Strings.MarkupStatus, typeof(MarkupStatus), m.Status);
            TextBox title = Field(root, Strings.MarkupTitleField, m.Title, false);
            TextBox comment = Field(root, Strings.MarkupCommentField, m.Comment, true);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            Button save = new Button { Content = Strings.MarkupSave, MinWidth = 90, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            Button cancel = new Button { Content = Strings.Cancel, MinWidth = 90, Height = 28, IsCancel = true };
            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);

            // Only the Save handler copies the fields into the markup and sets this flag, so
            // Cancel or closing the window leaves the markup untouched and returns false.
            bool saved = false;
            save.Click += (s, e) =>
            {
                m.Kind = (MarkupKind)kind.SelectedItem;
                m.Priority = (MarkupPriority)priority.SelectedItem;
                m.Status = (MarkupStatus)status.SelectedItem;
                // Null text is stored as an empty string.
                m.Title = title.Text ?? "";
                m.Comment = comment.Text ?? "";
                saved = true;
                w.Close();
            };
            // The title field takes focus when the dialog opens.
            w.Loaded += (s, e) => title.Focus();
            w.ShowDialog();
            // Runs once the modal dialog has closed, giving the look back only if it was on
            // before.
            if (was) SetLooking(true);
            return saved;
        }

        /// <summary>
        /// Adds a caption and a combo box of all values of the given enum type to the panel and
        /// returns the box.
        /// </summary>
        private static ComboBox Choice(System.Windows.Controls.Panel into, string label, Type values, object current)
        {
            into.Children.Add(Caption(label));
            ComboBox box = new ComboBox { ItemsSource = Enum.GetValues(values), SelectedItem = current, Height = 26 };
            into.Children.Add(box);
            return box;
        }

        private static TextBox Field(System.Windows.Controls.Panel into, string label, string text, bool multiline)
        {
            into.Children.Add(Caption(label));
            // A multiline field is 80 high, wraps and accepts Return with a scroll bar as needed;
            // a single-line field is 26 high with no wrapping.
            TextBox box = new TextBox
            {
                Text = text ?? "",
                Height = multiline ? 80 : 26,
                AcceptsReturn = multiline,
                TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled
            };
            into.Children.Add(box);
            return box;
        }

        /// <summary>
        /// The small muted label placed above each control of the editor.
        /// </summary>
        private static TextBlock Caption(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(WindowKit.Muted),
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 3)
            };
        }
    }
}
