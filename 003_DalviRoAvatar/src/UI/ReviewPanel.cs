/*
 * Builds the floating WPF control panel for 3D review and turns its clicks into calls on public
 * delegate fields that the host assigns. Selection state (review mode, measurement kind, ghost and
 * avatar flags) lives in private fields, and Refresh repaints every button, row, count and markup
 * card from those fields and the store. The constructor builds the visual tree once, then
 * subscribes Refresh to the store's Changed event, so store edits redraw the panel. Detach must be
 * called to drop that subscription.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalviRo.Avatar.Review;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// 3D Review control panel body. No logic — raises events the add-in app wires up.
    /// Deep slate panel, dark card rows, accent-blue selection, an amber border for
    /// markups whose element is missing, and purple for ghost mode.
    /// </summary>
    internal sealed class ReviewPanel
    {
        /// <summary>
        /// Shared palette. Panel is also the idle background of measurement-kind and Tiny buttons,
        /// Card fills rows and idle mode buttons, and Line draws borders and the separator.
        /// </summary>
        private static readonly System.Windows.Media.Color Panel  = System.Windows.Media.Color.FromRgb(18, 22, 30);
        private static readonly System.Windows.Media.Color Card   = System.Windows.Media.Color.FromRgb(28, 33, 43);
        private static readonly System.Windows.Media.Color Line   = System.Windows.Media.Color.FromRgb(46, 53, 67);
        private static readonly System.Windows.Media.Color Accent = System.Windows.Media.Color.FromRgb(79, 157, 224);
        private static readonly System.Windows.Media.Color Ghost  = System.Windows.Media.Color.FromRgb(156, 124, 240);
        private static readonly System.Windows.Media.Color Muted  = System.Windows.Media.Color.FromRgb(134, 144, 162);

        /// <summary>
        /// These are plain delegate fields, not events, so assigning one replaces any earlier
        /// handler. Each may stay null, since every raise goes through Fire, Call or ?.Invoke.
        /// </summary>
        public System.Action<ReviewMode> ModeChanged;
        public System.Action<MeasureKind> MeasureKindChanged;
        public System.Action ClearMeasurements, ToggleGhost, ToggleAvatar, SnapshotRequested, ImportRequested, ExportRequested;
        public System.Action<string> GoToMarkup, EditMarkup, DeleteMarkup;

        /// <summary>
        /// Read for the markup and measurement counts and for the markup cards; this panel never
        /// writes to it.
        /// </summary>
        private readonly ReviewStore _store;
        private StackPanel _list;
        private TextBlock _ghostLabel;
        private Border _ghostRow, _avatarRow;
        private TextBlock _avatarLabel;
        private Border _measureBox;
        private TextBlock _counts;
        /// <summary>
        /// The mode and kind start at their enum defaults until SetMode or a kind button changes
        /// them.
        /// </summary>
        private ReviewMode _mode;
        private MeasureKind _measureKind;
        private bool _ghost, _avatarOff;
        /// <summary>
        /// The element the host places in its window; assigned once in Build.
        /// </summary>
        public Border Root { get; private set; }
        public ReviewMode Mode { get { return _mode; } }
        public MeasureKind Kind { get { return _measureKind; } }
        /// <summary>
        /// Filled during Build by ModeButton and KindButton; Refresh walks them and compares each
        /// button's Tag with the current selection.
        /// </summary>
        private readonly List<Button> _modeButtons = new List<Button>();
        private readonly List<Button> _kindButtons = new List<Button>();

        public ReviewPanel(ReviewStore store)
        {
            _store = store;
            // Build must run before Refresh, because Refresh reads _measureBox, _ghostLabel and
            // _ghostRow without null checks.
            Build();
            // From here on, every store change repaints the whole panel and recreates the markup
            // list.
            _store.Changed += Refresh;
            Refresh();
        }

        /// <summary>The store outlives this panel's window — unsubscribe before we go.</summary>
        public void Detach()
        {
            // Removing a handler that is not attached does nothing, so calling Detach twice is
            // harmless.
            if (_store != null) _store.Changed -= Refresh;
        }

        private void Build()
        {
            var stack = new StackPanel();
            // A fixed 262-wide card pinned to the top-right corner of its container, 16 in from
            // the top and right edges.
            Root = new Border
            {
                Background = new SolidColorBrush(Panel),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Width = 262,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 16, 16, 0),
                Child = stack
            };

            stack.Children.Add(new TextBlock
            {
                Text = "3D REVIEW", Foreground = System.Windows.Media.Brushes.White, FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                Margin = new Thickness(0, 0, 0, 12)
            });

            // Children are added in display order, top to bottom.
            stack.Children.Add(ModeButton("Navigate", ReviewMode.Navigate));
            stack.Children.Add(ModeButton("Measurement", ReviewMode.Measure));
            stack.Children.Add(ModeButton("Markup", ReviewMode.Markup));

            // The measurement box is created collapsed; Refresh shows it only while the mode is
            // Measure.
            _measureBox = BuildMeasureBox();
            stack.Children.Add(_measureBox);

            _ghostRow = BuildGhostRow();
            stack.Children.Add(_ghostRow);

            _avatarRow = BuildAvatarRow();
            stack.Children.Add(_avatarRow);

            // The F8 in the caption is label text only; this button just raises SnapshotRequested,
            // and no key is bound here.
            var snap = Small("Snapshot  (F8)");
            snap.Margin = new Thickness(0, 6, 0, 0);
            snap.Click += (s, e) => Fire(SnapshotRequested);
            stack.Children.Add(snap);

            stack.Children.Add(Separator());

            // Two equal star-sized columns split the width between Import and Export, with a
            // 6-unit gap from Export's left margin.
            var io = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            io.ColumnDefinitions.Add(new ColumnDefinition());
            io.ColumnDefinitions.Add(new ColumnDefinition());
            var imp = Small("Import");
            imp.Click += (s, e) => Fire(ImportRequested);
            Grid.SetColumn(imp, 0);
            io.Children.Add(imp);
            var exp = Small("Export");
            exp.Margin = new Thickness(6, 0, 0, 0);
            exp.Click += (s, e) => Fire(ExportRequested);
            Grid.SetColumn(exp, 1);
            io.Children.Add(exp);
            stack.Children.Add(io);

            // Empty until Refresh writes the counts line.
            _counts = new TextBlock
            {
                Foreground = new SolidColorBrush(Muted), FontSize = 10.5,
                FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            stack.Children.Add(_counts);

            _list = new StackPanel();
            // The list is capped at 220 high and scrolls vertically. Horizontal scrolling is off,
            // so card titles wrap to the panel width instead of widening it.
            var scroll = new ScrollViewer
            {
                Content = _list, MaxHeight = 220,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            stack.Children.Add(scroll);
        }

        /// <summary>
        /// Holds one button per measurement kind plus Clear Measurements, on a Card background.
        /// </summary>
        private Border BuildMeasureBox()
        {
            var box = new StackPanel();
            box.Children.Add(new TextBlock
            {
                Text = "MEASUREMENT TYPE", Foreground = new SolidColorBrush(Muted), FontSize = 10,
                Margin = new Thickness(0, 0, 0, 6)
            });

            box.Children.Add(KindButton("Point to Point", MeasureKind.PointToPoint));
            box.Children.Add(KindButton("Horizontal", MeasureKind.Horizontal));
            box.Children.Add(KindButton("Vertical", MeasureKind.Vertical));
            box.Children.Add(KindButton("X / Y / Z", MeasureKind.Xyz));
            box.Children.Add(KindButton("Element Distance", MeasureKind.ElementDistance));

            var clear = Small("Clear Measurements");
            clear.Margin = new Thickness(0, 6, 0, 0);
            clear.Click += (s, e) => Fire(ClearMeasurements);
            box.Children.Add(clear);

            return new Border
            {
                Background = new SolidColorBrush(Card),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 9, 10, 10),
                Margin = new Thickness(0, 2, 0, 10),
                Visibility = Visibility.Collapsed,
                Child = box
            };
        }

        /// <summary>
        /// A clickable Border rather than a Button. Its text and background are left for Refresh to
        /// set.
        /// </summary>
        private Border BuildGhostRow()
        {
            _ghostLabel = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White, FontSize = 11.5,
                FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center
            };
            var row = new Border
            {
                Background = new SolidColorBrush(Card), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 4),
                Cursor = Cursors.Hand, Child = _ghostLabel
            };
            // The click only raises ToggleGhost and does not flip _ghost. The host has to call
            // SetGhost before the row shows the new state.
            row.MouseLeftButtonUp += (s, e) => Fire(ToggleGhost);
            return row;
        }

        /// <summary>
        /// Same pattern as the ghost row, but bound to the avatar flag.
        /// </summary>
        private Border BuildAvatarRow()
        {
            _avatarLabel = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White, FontSize = 11.5,
                FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center
            };
            var row = new Border
            {
                Background = new SolidColorBrush(Card), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 4, 0, 4),
                Cursor = Cursors.Hand, Child = _avatarLabel
            };
            // Raises ToggleAvatar only; the label changes once the host calls SetAvatarHidden.
            row.MouseLeftButtonUp += (s, e) => Fire(ToggleAvatar);
            return row;
        }

        /// <summary>
        /// A 1-high rule in the Line color, spaced 10 above and 12 below.
        /// </summary>
        private static UIElement Separator()
        {
            return new Border
            {
                Height = 1, Background = new SolidColorBrush(Line), Margin = new Thickness(0, 10, 0, 12)
            };
        }

        /// <summary>
        /// Tag keeps the mode so Refresh can tell which button to highlight.
        /// </summary>
        private Button ModeButton(string text, ReviewMode mode)
        {
            var b = new Button
            {
                Content = text, Height = 32, Margin = new Thickness(0, 0, 0, 6),
                Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(1),
                FontSize = 12, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 0, 0, 0), Cursor = Cursors.Hand, Tag = mode
            };
            // A click goes through SetMode, so a click and a host call both repaint and raise
            // ModeChanged the same way.
            b.Click += (s, e) => SetMode(mode);
            _modeButtons.Add(b);
            return b;
        }

        private Button KindButton(string text, MeasureKind kind)
        {
            var b = new Button
            {
                Content = text, Height = 25, Margin = new Thickness(0, 0, 0, 3),
                Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(1),
                FontSize = 11, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand, Tag = kind
            };
            // Kind has no public setter, so this handler is the only path that changes
            // _measureKind. It repaints before raising MeasureKindChanged, so the host sees the
            // panel already updated.
            b.Click += (s, e) =>
            {
                _measureKind = kind;
                Refresh();
                MeasureKindChanged?.Invoke(kind);
            };
            _kindButtons.Add(b);
            return b;
        }

        private static Button Small(string text)
        {
            return new Button
            {
                Content = text, Height = 27, Background = new SolidColorBrush(Card),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
                FontSize = 11, Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Skips unassigned delegates, so buttons whose action the host never wired do nothing.
        /// </summary>
        private static void Fire(System.Action a)
        {
            if (a != null) a();
        }

        /// <summary>
        /// Raises ModeChanged on every call, even when the mode is unchanged and even when the host
        /// itself made the call.
        /// </summary>
        public void SetMode(ReviewMode mode)
        {
            _mode = mode;
            Refresh();
            ModeChanged?.Invoke(mode);
        }

        /// <summary>
        /// Unlike SetMode, this raises no event; it only stores the flag and repaints.
        /// </summary>
        public void SetGhost(bool on)
        {
            _ghost = on;
            Refresh();
        }

        public void SetAvatarHidden(bool hidden)
        {
            _avatarOff = hidden;
            Refresh();
        }

        /// <summary>
        /// Every call builds new brushes and a new markup list, whatever changed.
        /// </summary>
        public void Refresh()
        {
            // visual selection state for the mode and measurement-kind buttons
            foreach (var b in _modeButtons)
            {
                var on = ((ReviewMode)b.Tag) == _mode;
                // The selected mode button gets an accent fill and border and a semibold font; the
                // others go back to Card, Line and normal weight.
                b.Background = new SolidColorBrush(on ? Accent : Card);
                b.BorderBrush = new SolidColorBrush(on ? Accent : Line);
                b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            }
            foreach (var b in _kindButtons)
            {
                var on = ((MeasureKind)b.Tag) == _measureKind;
                // Kind buttons use Panel rather than Card when idle, so they stand out against the
                // Card box that holds them.
                b.Background = new SolidColorBrush(on ? Accent : Panel);
                b.BorderBrush = new SolidColorBrush(on ? Accent : Line);
            }
            _measureBox.Visibility = _mode == ReviewMode.Measure ? Visibility.Visible : Visibility.Collapsed;

            _ghostLabel.Text = _ghost ? "GHOST MODE: ON   (G)" : "GHOST MODE: OFF   (G)";
            // Ghost on turns the row purple; off returns it to Card.
            _ghostRow.Background = new SolidColorBrush(_ghost ? Ghost : Card);
            if (_avatarLabel != null)
            {
                _avatarLabel.Text = _avatarOff ? "AVATAR: HIDDEN   (H)" : "AVATAR: VISIBLE   (H)";
                // A hidden avatar is marked with the accent blue, not the ghost purple.
                _avatarRow.Background = new SolidColorBrush(_avatarOff ? Accent : Card);
            }

            if (_counts != null)
                _counts.Text = _store.Markups.Count + " markups   " + _store.Measurements.Count + " measurements";
            RebuildList();
        }

        /// <summary>
        /// The markup list: every markup with its review status, a row that goes
        /// to the markup on double-click, and inline Go to / Edit / Delete actions.
        /// </summary>
        private void RebuildList()
        {
            // Guard for a call made before Build has created the list.
            if (_list == null) return;
            // Cards are rebuilt from scratch on every refresh and never updated in place.
            _list.Children.Clear();
            foreach (var m in _store.Markups)
            {
                var card = new Border
                {
                    Background = new SolidColorBrush(Card),
                    BorderBrush = new SolidColorBrush(m.Element != null && m.Element.Missing
                        ? System.Windows.Media.Color.FromRgb(200, 122, 58)
                        : Line),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(9, 7, 9, 8), Margin = new Thickness(0, 0, 0, 5),
                    Cursor = Cursors.Hand
                };
                var col = new StackPanel();
                col.Children.Add(new TextBlock
                {
                    Text = m.Id + "  " + m.Kind + "  " + m.Priority,
                    Foreground = System.Windows.Media.Brushes.White, FontSize = 11.5,
                    FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold
                });
                // The title line is left out when the title is null or empty.
                if (!string.IsNullOrEmpty(m.Title))
                    col.Children.Add(new TextBlock
                    {
                        Text = m.Title, Foreground = System.Windows.Media.Brushes.White,
                        FontSize = 11, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0)
                    });
                var status = m.Status.ToString();
                // The same missing-element condition as the amber border, repeated in the status
                // text.
                if (m.Element != null && m.Element.Missing) status += "   [element not found]";
                col.Children.Add(new TextBlock
                {
                    Text = status, Foreground = new SolidColorBrush(Muted), FontSize = 10,
                    Margin = new Thickness(0, 3, 0, 0)
                });

                var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                // Each button and double-click lambda captures the id of its own markup, so an
                // action always names the card it sits on.
                string id = m.Id;
                actions.Children.Add(Tiny("Go to", () => Call(GoToMarkup, id)));
                actions.Children.Add(Tiny("Edit", () => Call(EditMarkup, id)));
                actions.Children.Add(Tiny("Delete", () => Call(DeleteMarkup, id)));
                col.Children.Add(actions);
                card.Child = col;
                // Only a double click (ClickCount of 2 or more) goes to the markup; a single click
                // on the card does nothing.
                card.MouseLeftButtonUp += (s, e) => { if (e.ClickCount >= 2) Call(GoToMarkup, id); };
                _list.Children.Add(card);
            }
            // Placeholder shown when the store has no markups, so the list is never blank.
            if (_store.Markups.Count == 0)
                _list.Children.Add(new TextBlock
                {
                    Text = "No markups yet. Switch to Markup mode and click anywhere in the model.",
                    Foreground = new SolidColorBrush(Muted), FontSize = 10.5, TextWrapping = TextWrapping.Wrap
                });
        }

        /// <summary>
        /// Like Fire, but passes the markup id through and skips unassigned handlers.
        /// </summary>
        private static void Call(System.Action<string> a, string id)
        {
            if (a != null) a(id);
        }

        /// <summary>
        /// Small action button used inside markup cards, muted text on the Panel background.
        /// </summary>
        private static Button Tiny(string text, System.Action click)
        {
            var b = new Button
            {
                Content = text, Height = 20, MinWidth = 44, Margin = new Thickness(0, 0, 4, 0),
                Background = new SolidColorBrush(Panel), Foreground = new SolidColorBrush(Muted),
                BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
                FontSize = 9.5, Padding = new Thickness(4, 0, 4, 0), Cursor = Cursors.Hand
            };
            // A null click action leaves the button inert.
            b.Click += (s, e) => { if (click != null) click(); };
            return b;
        }
    }
}
