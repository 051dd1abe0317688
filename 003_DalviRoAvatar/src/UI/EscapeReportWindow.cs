/*
 * Shows one escape simulation, finished or stopped, in a non-modal window with figure tiles, a
 * table of the clash events, a status line and an Excel export. Open builds the window. The
 * constructor adds it to a static list and its Closed handler removes it, which is the list
 * AnyOpen and StopAll work over. Picking a table row queues a Revit selection through the handler
 * given at open time. The export writes the same simulation through EscapeExcelExport. The window
 * reads only from the simulation object it was handed and never changes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
    /// The report of one simulation: its figures, every element crossed, and the same report as an
    /// Excel workbook.
    /// </summary>
    /// <remarks>
    /// Non-modal and independent of the Escape window, which can close while reports stay open:
    /// the session asks <see cref="AnyOpen"/> before it releases the handler the reports select
    /// elements through, and <see cref="StopAll"/> closes them with it.
    /// </remarks>
    internal sealed class EscapeReportWindow : Window
    {
        /// <summary>
        /// Every report not yet closed, shared by all instances: the constructor adds to it, the
        /// Closed handler removes, and AnyOpen and StopAll read it.
        /// </summary>
        private static readonly List<EscapeReportWindow> _open = new List<EscapeReportWindow>();

        /// <summary>#, element ID, category, family, type, level, at, duration.</summary>
        private static readonly double[] Widths = { 40, 100, 150, 0, 180, 100, 70, 80 };

        /// <summary>
        /// Kept per report because a report can outlive the Escape window that opened it;
        /// SelectInRevit queues its selections here.
        /// </summary>
        private readonly RevitQueryHandler _handler;
        private readonly EscapeSimulation _sim;
        /// <summary>
        /// Created in BuildVisualTree with the selection hint, then overwritten by SelectInRevit
        /// with the element last sent to Revit.
        /// </summary>
        private TextBlock _status;

        /// <summary>
        /// True from a report's construction until its Closed event runs.
        /// </summary>
        public static bool AnyOpen => _open.Count > 0;

        /// <summary>
        /// Opens the report of <paramref name="sim"/>. Called from the history of the Escape window
        /// and when a run ends.
        /// </summary>
        public static void Open(IntPtr ownerHandle, RevitQueryHandler handler, EscapeSimulation sim)
        {
            // A null simulation opens nothing, so callers need not check the run's result first.
            if (sim == null) return;
            var report = new EscapeReportWindow(ownerHandle, handler, sim);
            // Show rather than ShowDialog, so the call returns at once and several reports can
            // stay open side by side.
            report.Show();
            report.Activate();
        }

        /// <summary>Closes every open report, from anywhere.</summary>
        public static void StopAll()
        {
            // Closed removes each window from the list, so the loop runs over a copy.
            foreach (EscapeReportWindow w in _open.ToArray())
            {
                // Each Close has its own try, so one window that throws is logged and the rest are
                // still closed.
                try { w.Close(); }
                catch (Exception ex) { Log.Warn("EscapeReportWindow.StopAll: " + ex.Message); }
            }
        }

        private EscapeReportWindow(IntPtr ownerHandle, RevitQueryHandler handler, EscapeSimulation sim)
        {
            _handler = handler;
            _sim = sim;
            Setup(this, ownerHandle, Strings.EscapeReportTitle);
            Width = 980;
            Height = 640;
            MinWidth = 700;
            MinHeight = 420;

            BuildVisualTree();

            // Registered only once the visual tree is built, and removed again on Closed, so
            // AnyOpen counts exactly the live windows.
            _open.Add(this);
            Closed += (s, e) => _open.Remove(this);
            KeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        }

        private void BuildVisualTree()
        {
            // The root grid takes five rows: summary at 0, column header at 1, events table at 2,
            // status at 3 and buttons at 4.
            Grid root = ListLayout();
            Content = root;

            StackPanel top = new StackPanel();
            top.Children.Add(Heading(Strings.EscapeReportHeading));
            // Join drops empty fields, so a run with no model name or author shows no doubled
            // separators.
            top.Children.Add(Text(Join(_sim.RouteName, _sim.LevelName, _sim.LongDate, _sim.ModelName, _sim.RunBy), 12,
                                  new Thickness(0, 4, 0, 8)));
            if (_sim.Status != EscapeStatus.Completed)
            {
                // Any status other than Completed gets a warning; Failed has its own wording and
                // every other status reads as cancelled.
                TextBlock note = Text(Strings.EscapeReportNotCompletePrefix + (_sim.Status == EscapeStatus.Failed ? Strings.EscapeStateFailed : Strings.EscapeStateCancelled) +
                                      Strings.EscapeReportNotCompleteSuffix, 12, new Thickness(0, 0, 0, 8));
                note.Foreground = new SolidColorBrush(Warn);
                top.Children.Add(note);
            }

            WrapPanel tiles = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            // An unnamed route falls back to its id, as in the Escape window's history.
            tiles.Children.Add(Tile(Strings.EscapeTileRoute, string.IsNullOrEmpty(_sim.RouteName) ? _sim.RouteId : _sim.RouteName));
            tiles.Children.Add(Tile(Strings.EscapeTileMode, _sim.MovementMode));
            // Invariant culture keeps the decimal point whatever the user's locale: 12.345 shows
            // as "12.3 m", never "12,3 m".
            tiles.Children.Add(Tile(Strings.EscapeTileDistance, _sim.DistanceMeters.ToString("0.0", CultureInfo.InvariantCulture) + " m"));
            tiles.Children.Add(Tile(Strings.EscapeTileTime, _sim.DurationSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s"));
            tiles.Children.Add(Tile(Strings.EscapeTileSpeed, _sim.AverageSpeedMetersPerSecond.ToString("0.00", CultureInfo.InvariantCulture) + " m/s"));
            tiles.Children.Add(Tile(Strings.EscapeTileUnique, _sim.UniqueClashCount.ToString(CultureInfo.InvariantCulture)));
            tiles.Children.Add(Tile(Strings.EscapeTileEvents, _sim.ClashEventCount.ToString(CultureInfo.InvariantCulture)));
            top.Children.Add(tiles);
            top.Children.Add(Text(Strings.EscapeNominalPrefix +
                                  _sim.NominalSpeedMetersPerSecond.ToString("0.00", CultureInfo.InvariantCulture) + " m/s" +
                                  Strings.EscapeNominalMiddle, 11, new Thickness(0, 4, 0, 0)));
            top.Children.Add(Section(Strings.EscapeClashSection));
            root.Children.Add(top);

            // The header uses the same widths as every event row so the columns line up.
            Grid header = Row(Widths, new[]
            {
                "#", Strings.EscapeColElementId, Strings.EscapeColCategory, Strings.EscapeColFamily,
                Strings.EscapeColType, Strings.LabelLevel, Strings.EscapeColAt, Strings.EscapeColDuration
            }, true);
            header.Margin = new Thickness(8, 0, 8, 4);
            Grid.SetRow(header, 1);
            root.Children.Add(header);

            ListBox list = Table();
            foreach (EscapeClashEvent c in _sim.Clashes)
            {
                // Null events are skipped rather than shown as empty rows.
                if (c == null) continue;
                string id = c.ElementId.ToString(CultureInfo.InvariantCulture);
                // An element in a linked model gets the link's name after its id, e.g. "4021
                // (A)"; a link id without a name shows the bare id.
                if (c.LinkId != 0 && !string.IsNullOrEmpty(c.LinkName)) id += "  (" + c.LinkName + ")";
                // The event is stored with its row; SelectInRevit reads it back from the item's
                // Tag.
                list.Items.Add(Item(Row(Widths, new[]
                {
                    c.EventIndex.ToString(CultureInfo.InvariantCulture), id, c.Category, c.FamilyName, c.TypeName,
                    c.LevelName, c.StartTime.ToString("0.0", CultureInfo.InvariantCulture) + " s",
                    c.Duration.ToString("0.00", CultureInfo.InvariantCulture) + " s"
                }, false), c));
            }
            list.SelectionChanged += (s, e) => Log.Guard("Escape report select", () => SelectInRevit(list));
            Grid.SetRow(list, 2);
            root.Children.Add(list);
            // With no events the table is collapsed and a message is placed in the same grid row
            // instead.
            if (list.Items.Count == 0)
            {
                list.Visibility = Visibility.Collapsed;
                TextBlock none = Text(Strings.EscapeNoClashes, 12.5, new Thickness(8, 12, 8, 0));
                Grid.SetRow(none, 2);
                root.Children.Add(none);
            }

            // The selection hint is only shown when there is a row to select.
            _status = Text(list.Items.Count > 0 ? Strings.EscapeSelectInRevitHint : "", 11.5, new Thickness(0, 10, 0, 10));
            Grid.SetRow(_status, 3);
            root.Children.Add(_status);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(Push(Strings.EscapeExportExcel, true, ExportExcel));
            Button close = Push(Strings.EscapeClose, false, Close);
            close.Margin = new Thickness(0);
            actions.Children.Add(close);
            Grid.SetRow(actions, 4);
            root.Children.Add(actions);
        }

        /// <summary>
        /// A caption over a large value; a null value shows as an empty line.
        /// </summary>
        private static Border Tile(string caption, string value)
        {
            StackPanel inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = caption, Foreground = new SolidColorBrush(Muted), FontSize = 11 });
            inner.Children.Add(new TextBlock
            {
                Text = value ?? "",
                Foreground = Brushes.White,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 3, 0, 0)
            });
            return new Border
            {
                Background = new SolidColorBrush(Card),
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 9),
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 118,
                Child = inner
            };
        }

        /// <summary>The non-empty parts, joined by a dot.</summary>
        private static string Join(params string[] parts)
        {
            // E.g. ("Route 1", "", "Level 2") gives "Route 1   ·   Level 2".
            List<string> kept = new List<string>();
            foreach (string p in parts) if (!string.IsNullOrEmpty(p)) kept.Add(p);
            return string.Join("   ·   ", kept);
        }

        private void SelectInRevit(ListBox list)
        {
            ListBoxItem item = list.SelectedItem as ListBoxItem;
            EscapeClashEvent c = item != null ? item.Tag as EscapeClashEvent : null;
            // A cleared selection, a row without an event or an element id of 0 sends nothing to
            // Revit.
            if (c == null || c.ElementId == 0) return;
            _handler.QueueSelectInRevit(c.ElementId, c.LinkId);
            // The status changes at once, when the job is queued, not when Revit has made the
            // selection.
            _status.Text = Strings.EscapeSelectedInRevit + c.ElementId.ToString(CultureInfo.InvariantCulture);
        }

        private void ExportExcel()
        {
            // The suggested name joins the model name and the simulation id, each passed through
            // FileName, and reuses the Markups Excel filter.
            string path = SaveAs(this, Strings.EscapeExportTitle, Strings.MarkupsExcelFilter,
                                 FileName(_sim.ModelName, "Escape") + " - " + FileName(_sim.Id, "report") + ".xlsx");
            // A null path from SaveAs ends the export with nothing written.
            if (path == null) return;
            try
            {
                EscapeExcelExport.Write(path, _sim);
                MessageBox.Show(this, path, Strings.EscapeExportDoneTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failed write is logged and shown; the report stays open so the export can be
                // tried again.
                Log.Error("EscapeReportWindow.ExportExcel", ex);
                MessageBox.Show(this, Strings.MarkupsExportFailedPrefix + ex.Message, Strings.MarkupsExportFailedTitle,
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
