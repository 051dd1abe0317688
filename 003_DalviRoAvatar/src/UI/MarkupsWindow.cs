/*
 * Lists the markups in the review store and runs the actions on them. The constructor builds the
 * controls, then attaches the store and subscribes to its Changed event, so every change to the
 * store rebuilds the list through Fill. Fill also recomputes the counter and drops ticks whose
 * markup no longer exists. Viewpoints, BCF out and in, saving after a delete, and reloading are
 * queued on the handler. Their callbacks update the status line or show a message box. Reload can
 * swap in a fresh store, which Attach subscribes to in place of the old one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Util;
using static DalviRo.Avatar.UI.WindowKit;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// The markups saved in the model, outside Walk 3D: the list, the viewpoint opened in Revit,
    /// Excel and BCF out, BCF back in, and delete.
    /// </summary>
    /// <remarks>
    /// Everything that touches the document goes through the handler's jobs; their callbacks come
    /// back here through <see cref="WindowKit.OnUi"/>. Excel is written here, since it needs
    /// nothing from Revit.
    /// </remarks>
    internal sealed class MarkupsWindow : Window
    {
        /// <summary>Pick box, ID, type, priority, status, title, comment (the rest), element, created.</summary>
        private static readonly double[] Widths = { 30, 70, 86, 70, 86, 180, 0, 220, 116 };

        /// <summary>
        /// Every action that needs the Revit document is queued on this handler rather than run
        /// here.
        /// </summary>
        private readonly RevitQueryHandler _handler;
        /// <summary>
        /// Not readonly: Reload can replace it with a freshly read store through Attach.
        /// </summary>
        private ReviewStore _store;

        /// <summary>Ticked for BCF, by markup id so the ticks survive a refill.</summary>
        private readonly HashSet<string> _picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds one ListBoxItem per markup, in store order; it is cleared and refilled on every
        /// Fill.
        /// </summary>
        private ListBox _list;
        /// <summary>
        /// Takes the list's place in the same grid row while the store holds no markups; Fill
        /// toggles the two visibilities.
        /// </summary>
        private TextBlock _empty;
        /// <summary>
        /// Shows the total and the ticked count; Count rewrites it after each refill and each tick
        /// or untick.
        /// </summary>
        private TextBlock _count;
        /// <summary>
        /// Status line: Say writes hints and progress here, and actions clear it once their
        /// callback arrives.
        /// </summary>
        private TextBlock _status;

        /// <summary>
        /// The size is fixed before the tree is built. BuildVisualTree must run before Attach,
        /// because Attach calls Fill, which uses _list, _count and _empty.
        /// </summary>
        public MarkupsWindow(IntPtr ownerHandle, RevitQueryHandler handler, ReviewStore store)
        {
            _handler = handler;
            Setup(this, ownerHandle, Strings.MarkupsTitle);
            Width = 1080;
            Height = 620;
            MinWidth = 760;
            MinHeight = 380;

            BuildVisualTree();
            Attach(store);

            KeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
            // The store outlives the window; the subscription must not.
            Closed += (s, e) => _store.Changed -= OnStoreChanged;
        }

        /// <summary>
        /// Builds the root grid: heading and counter in row 0, column header in row 1, list and
        /// empty text sharing row 2, status in row 3, buttons in row 4.
        /// </summary>
        private void BuildVisualTree()
        {
            Grid root = ListLayout();
            Content = root;

            StackPanel top = new StackPanel();
            top.Children.Add(Heading(Strings.MarkupsHeading));
            top.Children.Add(Text(Strings.MarkupsSubheading, 12, new Thickness(0, 4, 0, 6)));
            _count = Text("", 11.5, new Thickness(0, 0, 0, 10));
            top.Children.Add(_count);
            root.Children.Add(top);

            // The header row uses the same Widths as each data row, so the columns line up; the
            // last argument marks it as the header.
            Grid header = Row(Widths, new[]
            {
                Strings.MarkupsColPick, Strings.MarkupsColId, Strings.MarkupsColType, Strings.MarkupsColPriority,
                Strings.MarkupsColStatus, Strings.MarkupsColTitle, Strings.MarkupsColComment,
                Strings.MarkupsColElement, Strings.MarkupsColCreated
            }, true);
            header.Margin = new Thickness(8, 0, 8, 4);
            Grid.SetRow(header, 1);
            root.Children.Add(header);

            _list = Table();
            Grid.SetRow(_list, 2);
            root.Children.Add(_list);

            _empty = Text(Strings.MarkupsEmpty, 12.5, new Thickness(8, 16, 8, 0));
            Grid.SetRow(_empty, 2);
            root.Children.Add(_empty);

            _status = Text(Strings.MarkupsSelectHint, 11.5, new Thickness(0, 10, 0, 10));
            Grid.SetRow(_status, 3);
            root.Children.Add(_status);

            // Two columns: the first takes the leftover width and holds the markup actions; the
            // second sizes to fit and holds pick, refresh and close.
            Grid actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(Push(Strings.MarkupsShowInModel, true, ShowInModel));
            left.Children.Add(Push(Strings.MarkupsExportExcel, false, ExportExcel));
            left.Children.Add(Push(Strings.MarkupsExportBcf, false, ExportBcf));
            left.Children.Add(Push(Strings.MarkupsImportBcf, false, ImportBcf));
            left.Children.Add(Push(Strings.MarkupsDeleteButton, false, Delete));
            actions.Children.Add(left);
            StackPanel right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(Push(Strings.MarkupsPickAll, false, () => PickAll(true)));
            right.Children.Add(Push(Strings.MarkupsPickNone, false, () => PickAll(false)));
            right.Children.Add(Push(Strings.MarkupsRefresh, false, Reload));
            Button close = Push(Strings.MarkupsClose, false, Close);
            close.Margin = new Thickness(0);
            right.Children.Add(close);
            Grid.SetColumn(right, 1);
            actions.Children.Add(right);
            Grid.SetRow(actions, 4);
            root.Children.Add(actions);
        }

        // ---- List ----

        /// <summary>Shows <paramref name="store"/> and follows its changes.</summary>
        private void Attach(ReviewStore store)
        {
            // Unsubscribes the previous store first, so a reloaded store does not leave the old
            // one still calling Fill on this window.
            if (_store != null) _store.Changed -= OnStoreChanged;
            _store = store;
            _store.Changed += OnStoreChanged;
            Fill();
        }

        private void OnStoreChanged()
        {
            // The Changed handler hands the refill to OnUi instead of calling Fill directly.
            OnUi(this, Fill);
        }

        /// <summary>
        /// Rebuilds every row from the store. The selected markup is read before the clear and
        /// reselected afterwards by == comparison, so the selection only survives when the store
        /// still holds an object equal to the earlier one.
        /// </summary>
        private void Fill()
        {
            Markup selected = Selected();
            _list.Items.Clear();
            foreach (Markup m in _store.Markups)
            {
                // The null first cell leaves the pick column empty; the check box is added to the
                // row separately below.
                Grid row = Row(Widths, new[]
                {
                    null, m.Id, ExcelExport.Label(m.Kind), m.Priority.ToString(), ExcelExport.StatusText(m.Status),
                    m.Title, Flat(m.Comment), ExcelExport.ElementText(m.Element), ExcelExport.LocalTime(m.CreatedAt)
                }, false);
                // IsChecked is set in the initializer, before the handlers are attached, so
                // restoring a tick does not fire Checked or call Count.
                CheckBox pick = new CheckBox
                {
                    IsChecked = m.Id != null && _picked.Contains(m.Id),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                // Each check box handler captures the markup of its own row.
                Markup markup = m;
                // A markup with a null Id can be ticked on screen but is never recorded, so it is
                // never counted or exported.
                pick.Checked += (s, e) => { if (markup.Id != null) _picked.Add(markup.Id); Count(); };
                pick.Unchecked += (s, e) => { if (markup.Id != null) _picked.Remove(markup.Id); Count(); };
                row.Children.Add(pick);
                ListBoxItem item = Item(row, m);
                _list.Items.Add(item);
                if (m == selected) item.IsSelected = true;
            }
            // Ticks of markups that are gone would otherwise be counted and never shown.
            _picked.RemoveWhere(id => _store.FindMarkup(id) == null);
            // With an empty store the list collapses and the empty text shows in the same grid
            // row.
            bool any = _store.Markups.Count > 0;
            _list.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            _empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            Count();
        }

        private void Count()
        {
            // For 12 markups with 3 ticked, the counter reads 12, the count suffix, a spaced dot,
            // 3 and the picked suffix. The numbers use the invariant culture.
            _count.Text = _store.Markups.Count.ToString(CultureInfo.InvariantCulture) + Strings.MarkupsCountSuffix +
                          "   ·   " + _picked.Count.ToString(CultureInfo.InvariantCulture) + Strings.MarkupsPickedSuffix;
        }

        /// <summary>A comment on one line, since a row has room for one.</summary>
        private static string Flat(string s)
        {
            // Null becomes an empty string. Each CR and each LF becomes one space, so a CRLF pair
            // leaves two spaces.
            return (s ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        private Markup Selected()
        {
            // Fill puts each markup in the item's Tag through Item, so the selected row's Tag
            // yields its markup; no selection gives null.
            ListBoxItem item = _list.SelectedItem as ListBoxItem;
            return item != null ? item.Tag as Markup : null;
        }

        /// <summary>
        /// Walks the store rather than the tick set, so the result follows store order and leaves
        /// out ids no longer in the store.
        /// </summary>
        private List<Markup> Picked()
        {
            List<Markup> list = new List<Markup>();
            foreach (Markup m in _store.Markups)
                if (m.Id != null && _picked.Contains(m.Id)) list.Add(m);
            return list;
        }

        /// <summary>
        /// Ticking all adds every non-null Id; for 5 markups, one without an Id, 4 end up ticked.
        /// Fill then redraws the check boxes to match.
        /// </summary>
        private void PickAll(bool on)
        {
            _picked.Clear();
            if (on)
                foreach (Markup m in _store.Markups)
                    if (m.Id != null) _picked.Add(m.Id);
            Fill();
        }

        private void Say(string text)
        {
            _status.Text = text ?? "";
        }

        // ---- Actions ----

        private void ShowInModel()
        {
            // Needs a selected row, not ticks; without one it only asks for a selection.
            Markup m = Selected();
            if (m == null) { Say(Strings.MarkupsNoSelection); return; }
            _handler.QueueShowMarkup(m, (ok, why) => OnUi(this, () =>
            {
                // Success only writes the status line; on failure the status is cleared and the
                // reason is shown in a warning box.
                if (ok) { Say(Strings.MarkupsShowDone + m.Id + "."); return; }
                Say("");
                MessageBox.Show(this, Strings.MarkupsShowFailedPrefix + (why ?? ""), Strings.MarkupsShowFailedTitle,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }

        /// <summary>Every markup of the model, whether ticked or not: the workbook is the full list.</summary>
        private void ExportExcel()
        {
            // An empty store stops here, before the save dialog opens.
            if (_store.Markups.Count == 0) { Say(Strings.MarkupsNothingToExport); return; }
            // The suggested file name is built by FileName from the model name, with "Markups"
            // passed as the second argument; a cancelled dialog returns null and nothing is
            // written.
            string path = SaveAs(this, Strings.MarkupsExportTitle, Strings.MarkupsExcelFilter,
                                 FileName(_store.ModelName, "Markups") + " - markups.xlsx");
            if (path == null) return;
            try
            {
                // The writer gets a copy of the current markups.
                ExcelExport.Write(path, new List<Markup>(_store.Markups), _store.ModelName);
                Say("");
                MessageBox.Show(this, path, Strings.MarkupsExportDoneTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failed write is logged and shown to the user; it is not rethrown.
                Log.Error("MarkupsWindow.ExportExcel", ex);
                MessageBox.Show(this, Strings.MarkupsExportFailedPrefix + ex.Message, Strings.MarkupsExportFailedTitle,
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportBcf()
        {
            // Only ticked markups are exported.
            List<Markup> picked = Picked();
            // Nothing ticked, no coordinates chosen, or no path chosen each stops before anything
            // is queued. The checks run in that order.
            if (picked.Count == 0) { Say(Strings.MarkupsBcfNothingPicked); return; }
            BcfCoordinates? coordinates = AskCoordinates(Strings.MarkupsBcfCoordinatesTitle, Strings.MarkupsBcfCoordinatesBody);
            if (coordinates == null) return;
            string path = SaveAs(this, Strings.MarkupsBcfExportTitle, Strings.MarkupsBcfFilter,
                                 FileName(_store.ModelName, "Markups") + ".bcfzip");
            if (path == null) return;

            Say(Strings.MarkupsBcfWorking);
            // The store goes with the job. The callback's count is what the job reports, which
            // appears in the message in place of picked.Count.
            _handler.QueueExportBcf(picked, coordinates, path, _store.ModelName, _store, (ok, error, count) => OnUi(this, () =>
            {
                Say("");
                if (ok)
                    MessageBox.Show(this, count.ToString(CultureInfo.InvariantCulture) + Strings.MarkupsCountSuffix + ":  " + path +
                                    "\n\n" + Strings.MarkupsBcfDoneBody, Strings.MarkupsBcfDoneTitle,
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(this, Strings.MarkupsBcfFailedPrefix + (error ?? ""), Strings.MarkupsBcfFailedTitle,
                                    MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        private void ImportBcf()
        {
            // The file is chosen before the coordinate question, and cancelling either one queues
            // nothing.
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = Strings.MarkupsBcfImportTitle, Filter = Strings.MarkupsBcfFilter };
            if (dlg.ShowDialog(this) != true) return;
            BcfCoordinates? coordinates = AskCoordinates(Strings.MarkupsBcfImportTitle, Strings.MarkupsBcfImportCoordinatesBody);
            if (coordinates == null) return;

            Say(Strings.MarkupsBcfImportWorking);
            _handler.QueueImportBcf(dlg.FileName, coordinates, _store, (outcome, error) => OnUi(this, () =>
            {
                Say("");
                // The job has changed the store in place; the list follows it through Changed.
                if (outcome == null)
                {
                    MessageBox.Show(this, Strings.MarkupsBcfImportFailedPrefix + (error ?? ""), Strings.MarkupsBcfImportFailedTitle,
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Total zero means the file was read but gave nothing to add or update.
                if (outcome.Total == 0)
                {
                    MessageBox.Show(this, Strings.MarkupsBcfImportNothing, Strings.MarkupsBcfImportDoneTitle,
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Reports added, updated and linked-to-element counts. The unresolved count and a
                // hint are added only when some items could not be resolved.
                string text = outcome.Added.ToString(CultureInfo.InvariantCulture) + Strings.MarkupsBcfAddedSuffix + ",  " +
                              outcome.Updated.ToString(CultureInfo.InvariantCulture) + Strings.MarkupsBcfUpdatedSuffix + ",  " +
                              outcome.WithElement.ToString(CultureInfo.InvariantCulture) + Strings.MarkupsBcfWithElementSuffix;
                if (outcome.Unresolved > 0)
                    text += "\n\n" + Strings.MarkupsBcfUnresolvedPrefix + outcome.Unresolved.ToString(CultureInfo.InvariantCulture) +
                            "\n\n" + Strings.MarkupsBcfUnresolvedHint;
                MessageBox.Show(this, text, Strings.MarkupsBcfImportDoneTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }));
        }

        /// <summary>The coordinate system for the viewpoints; null when the user closed the question.</summary>
        private BcfCoordinates? AskCoordinates(string title, string body)
        {
            int pick = ChoiceWindow.Ask(this, title, Strings.MarkupsBcfCoordinatesInstruction, body,
                new[] { Strings.MarkupsBcfShared, Strings.MarkupsBcfBasePoint, Strings.MarkupsBcfInternal },
                new[] { Strings.MarkupsBcfSharedHint, Strings.MarkupsBcfBasePointHint, Strings.MarkupsBcfInternalHint },
                Strings.Cancel);
            // The option order above decides the mapping: 0 shared, 1 project base point, 2
            // internal. Any other return, such as Cancel, gives null.
            switch (pick)
            {
                case 0: return BcfCoordinates.Shared;
                case 1: return BcfCoordinates.ProjectBasePoint;
                case 2: return BcfCoordinates.Internal;
                default: return null;
            }
        }

        private void Delete()
        {
            Markup m = Selected();
            if (m == null) { Say(Strings.MarkupsNoSelection); return; }
            // Only answer 0, the confirm option, deletes; the cancel button or any other return
            // keeps the markup.
            int answer = ChoiceWindow.Ask(this, Strings.MarkupsDeleteTitle, Strings.MarkupsDeleteTitle + ":  " + m.Id,
                Strings.MarkupsDeleteBody, new[] { Strings.MarkupsDeleteConfirm, Strings.MarkupsDeleteCancel }, null, null);
            if (answer != 0) return;
            // Removing from the store raises Changed, which refreshes the list right away. The
            // save to the model is queued only afterwards.
            _store.Remove(m);
            _handler.QueueSaveReview(_store, ok =>
            {
                // A failed save is only logged. The markup stays removed from the list, but the
                // model still holds it until a later save succeeds.
                if (!ok) Log.Warn("Markups: " + m.Id + " tolto dalla lista ma non salvato nel modello");
            });
        }

        /// <summary>Reads the markups from the model again, as saved there.</summary>
        private void Reload()
        {
            // A null store from the job leaves the current store attached. Otherwise Attach moves
            // the subscription to the new store and refills.
            _handler.QueueLoadReview(store => OnUi(this, () =>
            {
                if (store != null) Attach(store);
            }));
        }
    }
}
