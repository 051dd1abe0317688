/*
 * A dialog that lets the user pick a start room and a destination room from a list of RoomTarget
 * values, with one text filter narrowing both combo boxes at once. The constructor builds the
 * controls and then calls Fill. Fill runs again on every filter change and keeps each box's
 * current choice. OnChanged keeps the Create button and the detail line in step with the two
 * choices. Commit copies a valid pair into From and To, sets DialogResult to true and closes.
 * Cancel, Escape or closing the window leaves both properties null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.UI
{
    // Picks the start room and the destination room for an escape
    // route.
    internal sealed class EscapeAbWindow : Window
    {
        /// <summary>
        /// Set only by Commit, and then both are non-null with different Ids; until then both stay
        /// null.
        /// </summary>
        public RoomTarget From { get; private set; }
        public RoomTarget To { get; private set; }

        #region Palette
        private static readonly Color Panel   = Color.FromRgb(0x16, 0x1A, 0x22);
        private static readonly Color Card    = Color.FromRgb(0x1F, 0x24, 0x2E);
        private static readonly Color Field   = Color.FromRgb(0x12, 0x16, 0x1E);
        private static readonly Color Line    = Color.FromRgb(0x2E, 0x35, 0x43);
        private static readonly Color Accent  = Color.FromRgb(0x4F, 0x9D, 0xE0);
        private static readonly Color Muted   = Color.FromRgb(0x86, 0x90, 0xA2);
        #endregion

        /// <summary>
        /// The full, unfiltered room list; a null argument becomes an empty list so Fill can always
        /// loop over it.
        /// </summary>
        private readonly List<RoomTarget> _all;
        private TextBox _search;
        private ComboBox _from;
        private ComboBox _to;
        private TextBlock _detail;
        private Button _create;
        /// <summary>
        /// True while Fill is clearing and reloading the boxes, so the SelectionChanged events
        /// raised mid-rebuild make OnChanged return at once instead of judging a half-filled pair.
        /// </summary>
        private bool _filling;

        public EscapeAbWindow(IntPtr owner, List<RoomTarget> rooms)
        {
            _all = rooms ?? new List<RoomTarget>();
            Title = "Escape route from A to B - Syvonor Avatar";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Panel);
            ShowInTaskbar = false;

            // The owner handle is applied only when one is given, and a failure is swallowed so
            // the dialog still opens, just without an owner.
            if (owner != IntPtr.Zero)
            {
                try
                {
                    new WindowInteropHelper(this).Owner = owner;
                }
                catch { }
            }

            // Build must run before Fill, because Load writes into _from and _to and OnChanged
            // touches _create and _detail.
            Build();
            Fill("");
            PreviewKeyDown += OnKey;
            // Focus goes to the filter box once the window is loaded, so typing narrows the list
            // straight away.
            Loaded += delegate { try { _search.Focus(); } catch { } };
        }

        private void Build()
        {
            StackPanel root = new StackPanel { Margin = new Thickness(22) };
            Content = root;

            root.Children.Add(new TextBlock
            {
                Text = "FROM A TO B",
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold
            });
            root.Children.Add(new TextBlock
            {
                Text = "Choose where the escape starts and where it should end. The route is not drawn: it is worked out on the model when the simulation runs, so it is always up to date with the building.",
                Foreground = new SolidColorBrush(Color.FromRgb(0x93, 0x9E, 0xB0)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 18)
            });

            root.Children.Add(Caption("Filter by number, name or level"));
            _search = Input();
            // Every keystroke refills both boxes from the full list.
            _search.TextChanged += delegate(object sender, TextChangedEventArgs e)
            {
                Fill(_search.Text);
            };
            root.Children.Add(_search);

            root.Children.Add(Caption("Start room"));
            _from = Chooser();
            // Both boxes share OnChanged, so changing either one re-checks the pair as a whole.
            _from.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { OnChanged(); };
            root.Children.Add(_from);

            root.Children.Add(Caption("Destination room"));
            _to = Chooser();
            _to.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e) { OnChanged(); };
            root.Children.Add(_to);

            _detail = new TextBlock
            {
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11.5,
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 12, 0, 0)
            };
            root.Children.Add(_detail);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            Button cancel = Push("Cancel", Card, 110);
            cancel.Click += delegate(object sender, RoutedEventArgs e) { Close(); };
            buttons.Children.Add(cancel);
            _create = Push("Create route", Accent, 150);
            _create.Margin = new Thickness(10, 0, 0, 0);
            _create.Click += delegate(object sender, RoutedEventArgs e) { Commit(); };
            buttons.Children.Add(_create);
            root.Children.Add(buttons);
        }

        private TextBox Input()
        {
            TextBox box = new TextBox();
            box.FontSize = 12.5;
            box.Height = 28;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.Padding = new Thickness(6, 0, 6, 0);
            box.Background = new SolidColorBrush(Field);
            box.Foreground = Brushes.White;
            box.CaretBrush = Brushes.White;
            box.SelectionBrush = new SolidColorBrush(Accent);
            box.BorderBrush = new SolidColorBrush(Line);
            box.BorderThickness = new Thickness(1);
            box.Margin = new Thickness(0, 0, 0, 14);
            box.Template = RoomFinderWindow.FieldTemplate();
            return box;
        }

        private ComboBox Chooser()
        {
            ComboBox box = new ComboBox();
            box.FontSize = 13;
            box.Height = 30;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.Background = new SolidColorBrush(Card);
            box.Foreground = Brushes.White;
            box.BorderBrush = new SolidColorBrush(Line);
            box.BorderThickness = new Thickness(1);
            box.MaxDropDownHeight = 320;
            box.Margin = new Thickness(0, 0, 0, 14);
            box.Cursor = Cursors.Hand;
            box.Template = RoomFinderWindow.ComboTemplate();
            return box;
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xCF, 0xDB)),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5)
            };
        }

        private static Button Push(string text, Color background, double width)
        {
            Button button = new Button();
            button.Content = text;
            button.Width = width;
            button.Height = 32;
            button.FontSize = 12.5;
            button.Background = new SolidColorBrush(background);
            button.Foreground = Brushes.White;
            button.BorderBrush = new SolidColorBrush(Line);
            button.BorderThickness = new Thickness(1);
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// Filters the full list by the text, reloads both boxes while keeping their choices, then
        /// runs OnChanged once at the end with _filling cleared.
        /// </summary>
        private void Fill(string filter)
        {
            // The current choices are read before Load clears the items, because clearing the
            // items drops the selection.
            RoomTarget keepFrom = Chosen(_from);
            RoomTarget keepTo = Chosen(_to);

            _filling = true;
            try
            {
                string needle = (filter ?? "").Trim();
                List<RoomTarget> rows = new List<RoomTarget>();
                for (int i = 0; i < _all.Count; i++)
                {
                    // A filter that is empty or only spaces keeps every room; otherwise a room
                    // stays only if Matches finds the text in it.
                    if (needle.Length == 0 || Matches(_all[i], needle)) rows.Add(_all[i]);
                }

                Load(_from, rows, keepFrom);
                Load(_to, rows, keepTo);
                _detail.Text = _all.Count + " rooms in this model.";
            }
            finally { _filling = false; }

            OnChanged();
        }

        /// <summary>
        /// Rebuilds one box from the filtered rows and reselects the room in keep. If keep was
        /// filtered out, it is put back at index 0, so a filter never silently changes a choice
        /// already made. For example, with start room 101 chosen and filter "lab", 101 sits first
        /// and the lab rooms follow it, with 101 still selected. With no keep, the index stays at
        /// -1 and nothing is selected.
        /// </summary>
        private void Load(ComboBox box, List<RoomTarget> rooms, RoomTarget keep)
        {
            box.Items.Clear();
            int at = -1;
            bool found = false;
            for (int i = 0; i < rooms.Count; i++)
            {
                // Rooms are matched by Id, so this first pass only decides whether keep must be
                // added ahead of the filtered rows.
                if (keep != null && rooms[i].Id == keep.Id) found = true;
            }
            if (keep != null && !found)
            {
                box.Items.Add(Item(keep));
                at = 0;
            }
            for (int i = 0; i < rooms.Count; i++)
            {
                box.Items.Add(Item(rooms[i]));
                // When keep is among the rows, its index is taken after adding it, which already
                // counts any item placed before the rows.
                if (keep != null && rooms[i].Id == keep.Id) at = box.Items.Count - 1;
            }
            box.SelectedIndex = at;
        }

        private ComboBoxItem Item(RoomTarget room)
        {
            ComboBoxItem item = new ComboBoxItem();
            item.Content = room.Display;
            // Tag carries the room itself, so Chosen can get it back from whichever item is
            // selected.
            item.Tag = room;
            item.Foreground = Brushes.White;
            item.Background = new SolidColorBrush(Card);
            item.Padding = new Thickness(8, 5, 8, 5);
            item.FontSize = 12.5;
            item.Template = RoomFinderWindow.ItemTemplate();
            return item;
        }

        /// <summary>
        /// Returns null when the box does not exist yet, when nothing is selected, or when the
        /// selected item's Tag is not a RoomTarget.
        /// </summary>
        private static RoomTarget Chosen(ComboBox box)
        {
            if (box == null) return null;
            ComboBoxItem item = box.SelectedItem as ComboBoxItem;
            return item == null ? null : item.Tag as RoomTarget;
        }

        private static bool Matches(RoomTarget room, string text)
        {
            // A room matches when its number, its name or its level name contains the text.
            return Contains(room.Number, text) || Contains(room.Name, text) || Contains(room.LevelName, text);
        }

        private static bool Contains(string haystack, string needle)
        {
            // The test is a case-insensitive ordinal substring search: "2f" finds "Level 2F", and
            // a null or empty field never matches.
            return !string.IsNullOrEmpty(haystack)
                   && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OnChanged()
        {
            if (_filling) return;
            RoomTarget from = Chosen(_from);
            RoomTarget to = Chosen(_to);
            // A route needs two rooms with different Ids; anything else disables Create and dims
            // it to 45% opacity.
            bool ok = from != null && to != null && from.Id != to.Id;
            _create.IsEnabled = ok;
            _create.Opacity = ok ? 1.0 : 0.45;

            // The same-room message is checked before the general one, so choosing one room twice
            // says why Create is disabled instead of asking for both rooms.
            if (from != null && to != null && from.Id == to.Id)
            {
                _detail.Text = "The start and the destination are the same room.";
                return;
            }
            if (!ok)
            {
                _detail.Text = "Choose both a start room and a destination room.";
                return;
            }
            _detail.Text = from.Display + "   ->   " + to.Display;
        }

        private void Commit()
        {
            RoomTarget from = Chosen(_from);
            RoomTarget to = Chosen(_to);
            // The rule from OnChanged is checked again here, so a commit by button or by Enter can
            // never store a missing or identical pair.
            if (from == null || to == null || from.Id == to.Id) return;

            From = from;
            To = to;
            DialogResult = true;
            Close();
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Escape closes without setting From or To, so the dialog ends as a cancel.
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            // Enter commits only while Create is enabled, so the keyboard follows the same rule as
            // the button.
            if (e.Key == Key.Enter && _create.IsEnabled)
            {
                Commit();
                e.Handled = true;
            }
        }
    }
}
