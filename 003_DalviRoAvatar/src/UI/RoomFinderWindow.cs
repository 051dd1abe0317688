/*
 * A modal WPF dialog that lets the user pick one RoomTarget from a list, narrowed by a filter box,
 * and hands the pick back to whoever called Ask. Ask builds the window and shows it modally. The
 * constructor builds the controls and then calls Fill, which also runs on every change to the
 * filter text. Fill rebuilds the combo's items from _all into _shown while _filling mutes the
 * selection handler, then calls Paint once to refresh the detail line, the count line and the Find
 * button. Accept stores the selection in Chosen and closes, which is what Ask returns; the
 * ComboBox, TextBox and item looks come from templates built in code.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;
using Primitives = System.Windows.Controls.Primitives;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// Pick a room of the open model and then get a Walk 3D window opened with the
    /// avatar standing inside it.
    /// </summary>
    /// <remarks>
    /// This window does not open the walk itself. The chosen room goes back to the
    /// caller, which opens the walk.
    ///
    /// The ComboBox and the filter box get their own templates so that they render
    /// dark and readable on the dark panel.
    /// </remarks>
    internal sealed class RoomFinderWindow : Window
    {
        /// <summary>
        /// The caller's list itself, held by reference; Fill reads it on every filter pass and
        /// Paint compares its count with _shown.
        /// </summary>
        private readonly List<RoomTarget> _all;

        private TextBox _search;
        private ComboBox _combo;
        private TextBlock _detail;
        private TextBlock _count;
        private Button _find;
        /// <summary>
        /// True only while Fill rebuilds the combo. Clearing items and setting SelectedIndex raise
        /// SelectionChanged several times, so OnSelectionChanged skips those and Fill calls Paint
        /// once at the end.
        /// </summary>
        private bool _filling;

        /// <summary>Null when the user closed the window instead of picking.</summary>
        public RoomTarget Chosen { get; private set; }

        /// <summary>
        /// Returns null at once, showing nothing, for a null or empty list. Otherwise it blocks in
        /// ShowDialog until the window closes and returns Chosen, which stays null after Cancel,
        /// Esc or the close box.
        /// </summary>
        public static RoomTarget Ask(IntPtr ownerHandle, List<RoomTarget> rooms)
        {
            if (rooms == null || rooms.Count == 0) return null;

            var window = new RoomFinderWindow(ownerHandle, rooms);
            window.ShowDialog();
            return window.Chosen;
        }

        /// <summary>What the combo is currently showing, filter applied.</summary>
        private readonly List<RoomTarget> _shown = new List<RoomTarget>();

        /// <summary>
        /// Private, so Ask is the only way to create and show the window.
        /// </summary>
        private RoomFinderWindow(IntPtr ownerHandle, List<RoomTarget> rooms)
        {
            _all = rooms;

            Title = "Room Finder - Syvonor Avatar";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Panel);
            UseLayoutRounding = true;

            // A window with no owner gets put behind Revit and cannot be brought back.
            ShowInTaskbar = false;
            // With a zero handle the window is shown without an owner.
            if (ownerHandle != IntPtr.Zero)
            {
                // The helper is thrown away after setting Owner; the owner link stays on the
                // window. A failure is only logged, and the dialog still opens without an owner.
                try { new System.Windows.Interop.WindowInteropHelper(this) { Owner = ownerHandle }; }
                catch (Exception e) { Log.Warn("Room Finder owner window: " + e.Message); }
            }

            // The order matters: Fill uses _combo, _detail, _count and _find, which exist only
            // after BuildVisualTree. An empty filter lists every room and selects the first.
            BuildVisualTree();
            Fill("");

            KeyDown += OnKeyDownHandler;
            // Focus is moved on Loaded because the text box is not in a live visual tree before
            // then. Any failure is ignored, leaving focus wherever WPF puts it.
            Loaded += (s, e) => { try { _search.Focus(); } catch { } };
        }

        private void BuildVisualTree()
        {
            var root = new StackPanel { Margin = new Thickness(22) };
            Content = root;

            root.Children.Add(new TextBlock
            {
                Text = "ROOM FINDER",
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold
            });

            root.Children.Add(new TextBlock
            {
                Text = "Pick a room and Walk 3D opens with the avatar inside it. "
                     + "The model around the room is loaded too, so you can walk out of the door.",
                Foreground = new SolidColorBrush(Color.FromRgb(147, 158, 176)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 18)
            });

            // A long list is unusable to scroll, so the rooms can be filtered.
            root.Children.Add(Caption("Filter by number, name or level"));

            _search = new TextBox
            {
                FontSize = 12.5,
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                Background = new SolidColorBrush(Field),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                SelectionBrush = new SolidColorBrush(Accent),
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14),
                Template = FieldTemplate()
            };
            // Each keystroke runs a full pass over _all, so the list and the selection follow the
            // text as it is typed.
            _search.TextChanged += (s, e) => Fill(_search.Text);
            root.Children.Add(_search);

            root.Children.Add(Caption("Room"));

            _combo = new ComboBox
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
                Template = ComboTemplate()
            };
            // Any selection made by the user repaints the detail, count and button state. Changes
            // made inside Fill are muted by _filling.
            _combo.SelectionChanged += OnSelectionChanged;
            root.Children.Add(_combo);

            // The details of the highlighted room, written out.
            _detail = new TextBlock
            {
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11.5,
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 0, 0),
                MinHeight = 16
            };
            root.Children.Add(_detail);

            _count = new TextBlock
            {
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11,
                Margin = new Thickness(2, 12, 0, 0)
            };
            root.Children.Add(_count);

            // Three columns: the hint takes the remaining width, and Cancel and Find room size to
            // themselves on the right.
            var actions = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.Children.Add(actions);

            actions.Children.Add(new TextBlock
            {
                Text = "Enter to go, Esc to close.",
                Foreground = new SolidColorBrush(Muted),
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 250,
                VerticalAlignment = VerticalAlignment.Center
            });

            var cancel = new Button
            {
                Content = "Cancel",
                Width = 96,
                Height = 32,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Card),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                FontSize = 12.5,
                Cursor = Cursors.Hand
            };
            // Closes without setting Chosen, so Ask returns null.
            cancel.Click += (s, e) => Close();
            Grid.SetColumn(cancel, 1);
            actions.Children.Add(cancel);

            _find = new Button
            {
                Content = "Find room",
                Width = 130,
                Height = 32,
                Background = new SolidColorBrush(Accent),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            _find.Click += (s, e) => Accept();
            Grid.SetColumn(_find, 2);
            actions.Children.Add(_find);
        }

        // ===============================================================
        // Component templates
        // ===============================================================

        /// <summary>
        /// A TextBox template with a ScrollViewer as its content host, so that the
        /// text scrolls instead of clipping.
        /// </summary>
        internal static ControlTemplate FieldTemplate()
        {
            // The name PART_ContentHost is the part a TextBox looks up to host its text editor. It
            // is not focusable, so focus stays on the TextBox, and its scroll bars are hidden so
            // long text scrolls without showing bars.
            var content = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            content.SetValue(UIElement.FocusableProperty, false);
            content.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            content.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            // Bound to VerticalContentAlignment, which _search sets to Center, so the single line
            // sits in the middle of the 28 pixel box.
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,
                new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));

            var surface = new FrameworkElementFactory(typeof(Border), "PART_Surface");
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            // The control's Padding goes onto the Border, so the 6 pixel side padding set on
            // _search insets the text from the edge.
            surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            surface.AppendChild(content);

            var template = new ControlTemplate(typeof(TextBox)) { VisualTree = surface };
            // While the box or its editor has keyboard focus, the border of the element named
            // PART_Surface turns the accent color, and it reverts when focus leaves.
            var trigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Accent), "PART_Surface"));
            template.Triggers.Add(trigger);
            return template;
        }

        /// <summary>
        /// A Grid stacks the toggle, the selection display and the popup in one cell. The toggle
        /// covers the whole box, and its IsChecked is two-way bound to the ComboBox's
        /// IsDropDownOpen, so pressing anywhere on the box opens or closes the list.
        /// ClickMode.Press acts on mouse down rather than on release.
        /// </summary>
        internal static ControlTemplate ComboTemplate()
        {
            var toggle = new FrameworkElementFactory(typeof(Primitives.ToggleButton));
            toggle.SetValue(Control.TemplateProperty, ToggleSurface());
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(Primitives.ButtonBase.ClickModeProperty, ClickMode.Press);
            toggle.SetValue(Control.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            toggle.SetValue(Control.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            toggle.SetValue(Control.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            toggle.SetBinding(Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsDropDownOpen")
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
                });

            // Shows the selected item through SelectionBoxItem. The 28 pixel right margin keeps
            // text clear of the chevron, and it does not take hit tests, so clicks on the text
            // reach the toggle underneath.
            var box = new FrameworkElementFactory(typeof(ContentPresenter));
            box.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            box.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
            box.SetValue(TextElement.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
            box.SetValue(FrameworkElement.MarginProperty, new Thickness(9, 0, 28, 0));
            box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            box.SetValue(UIElement.IsHitTestVisibleProperty, false);

            // The items sit in a ScrollViewer with horizontal scrolling disabled, so long room
            // names wrap or clip and only the vertical bar appears, when needed.
            var items = new FrameworkElementFactory(typeof(ItemsPresenter));
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scroll.AppendChild(items);

            var dropSurface = new FrameworkElementFactory(typeof(Border));
            dropSurface.SetValue(Border.BackgroundProperty, new SolidColorBrush(Card));
            dropSurface.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Line));
            dropSurface.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            dropSurface.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            // The drop-down is at least as wide as the combo itself. Its height is capped by
            // MaxDropDownHeight, which is 360 on _combo, and longer lists scroll.
            dropSurface.SetValue(FrameworkElement.MinWidthProperty,
                new TemplateBindingExtension(FrameworkElement.ActualWidthProperty));
            dropSurface.SetValue(FrameworkElement.MaxHeightProperty,
                new TemplateBindingExtension(ComboBox.MaxDropDownHeightProperty));
            dropSurface.AppendChild(scroll);

            // PART_Popup is the name a ComboBox looks up for its drop-down. IsOpen follows
            // IsDropDownOpen, and AllowsTransparency lets the rounded corners of the border show.
            var popup = new FrameworkElementFactory(typeof(Primitives.Popup), "PART_Popup");
            popup.SetValue(Primitives.Popup.PlacementProperty, Primitives.PlacementMode.Bottom);
            popup.SetValue(Primitives.Popup.AllowsTransparencyProperty, true);
            popup.SetValue(Primitives.Popup.PopupAnimationProperty, Primitives.PopupAnimation.None);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetValue(Primitives.Popup.IsOpenProperty,
                new TemplateBindingExtension(ComboBox.IsDropDownOpenProperty));
            popup.AppendChild(dropSurface);

            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(toggle);
            grid.AppendChild(box);
            grid.AppendChild(popup);

            return new ControlTemplate(typeof(ComboBox)) { VisualTree = grid };
        }

        /// <summary>
        /// The toggle's own look: a filled downward triangle 9 wide and 5.5 tall, placed 11 pixels
        /// in from the right edge, on a rounded border that takes the accent color under the mouse.
        /// </summary>
        private static ControlTemplate ToggleSurface()
        {
            var chevron = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            chevron.SetValue(System.Windows.Shapes.Path.DataProperty, System.Windows.Media.Geometry.Parse("M 0,0 L 9,0 L 4.5,5.5 Z"));
            chevron.SetValue(System.Windows.Shapes.Shape.FillProperty, new SolidColorBrush(Muted));
            chevron.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            chevron.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chevron.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 11, 0));

            var surface = new FrameworkElementFactory(typeof(Border), "PART_Surface");
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            surface.AppendChild(chevron);

            var template = new ControlTemplate(typeof(Primitives.ToggleButton)) { VisualTree = surface };
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Accent), "PART_Surface"));
            template.Triggers.Add(trigger);
            return template;
        }

        /// <summary>
        /// Built on the first call and kept in the static _itemTemplate, so every ComboBoxItem in
        /// every Room Finder window shares one template instance.
        /// </summary>
        internal static ControlTemplate ItemTemplate()
        {
            if (_itemTemplate != null) return _itemTemplate;

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // The item's Padding, set to 8 and 5 in Fill, becomes the content margin, since the
            // Border itself has no padding.
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var surface = new FrameworkElementFactory(typeof(Border), "PART_Surface");
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            surface.AppendChild(content);

            var template = new ControlTemplate(typeof(ComboBoxItem)) { VisualTree = surface };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Line), "PART_Surface"));
            template.Triggers.Add(hover);

            // Added after the hover trigger. When an item is both hovered and selected, the later
            // trigger wins, so the accent background shows.
            var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Accent), "PART_Surface"));
            template.Triggers.Add(selected);

            _itemTemplate = template;
            return _itemTemplate;
        }

        // ===============================================================
        // Building and filtering
        // ===============================================================

        private static ControlTemplate _itemTemplate;

        private static TextBlock Caption(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 207, 219)),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5)
            };
        }

        /// <summary>
        /// The current selection is read before anything is cleared, because it is lost once the
        /// items are rebuilt.
        /// </summary>
        private void Fill(string filter)
        {
            RoomTarget current = Selected();

            _filling = true;
            try
            {
                _shown.Clear();
                // The filter is trimmed, and a null, empty or all-space filter lists every room.
                string f = (filter ?? "").Trim();
                for (int i = 0; i < _all.Count; i++)
                {
                    RoomTarget r = _all[i];
                    if (f.Length == 0 || Matches(r, f))
                        _shown.Add(r);
                }

                // Items cannot be changed while an ItemsSource is in use, so it is cleared before
                // the items are rebuilt by hand.
                _combo.ItemsSource = null;
                _combo.Items.Clear();
                for (int i = 0; i < _shown.Count; i++)
                {
                    // Each item shows Display text and carries its RoomTarget in Tag, which
                    // Selected reads back.
                    var item = new ComboBoxItem
                    {
                        Content = _shown[i].Display,
                        Tag = _shown[i],
                        Foreground = Brushes.White,
                        Background = new SolidColorBrush(Card),
                        Padding = new Thickness(8, 5, 8, 5),
                        FontSize = 12.5,
                        Template = ItemTemplate()
                    };
                    _combo.Items.Add(item);
                }

                // Keep the same room selected across a re-filter so that typing a
                // number does not keep bouncing the selection back to the first hit.
                int keep = -1;
                if (current != null)
                {
                    for (int i = 0; i < _shown.Count; i++)
                        if (_shown[i].Id == current.Id) { keep = i; break; }
                }
                // If the old room was filtered out, the first match is selected instead. With no
                // matches the index stays -1, which leaves Find disabled in Paint.
                if (keep < 0 && _shown.Count > 0) keep = 0;
                _combo.SelectedIndex = keep;
            }
            finally
            {
                // Cleared in finally, so a failed rebuild cannot leave selection events muted for
                // good.
                _filling = false;
            }

            // Runs after the guard is lifted, which gives one repaint per filter pass.
            Paint();
        }

        /// <summary>
        /// A substring test on the number, name and level name. For example, the filter 03 matches
        /// a room numbered 1.03 on any level.
        /// </summary>
        private static bool Matches(RoomTarget r, string f)
        {
            return Has(r.Number, f) || Has(r.Name, f) || Has(r.LevelName, f);
        }

        private static bool Has(string s, string f)
        {
            // Ignores case under the current culture. A null field never matches, even for a
            // filter that would match an empty string.
            return s != null && s.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Null when nothing is selected or the item's Tag holds no RoomTarget.
        /// </summary>
        private RoomTarget Selected()
        {
            var item = _combo.SelectedItem as ComboBoxItem;
            return item != null ? item.Tag as RoomTarget : null;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling) return;
            Paint();
        }

        /// <summary>
        /// The count line tells the full list from a filtered one. With 120 rooms and 4 matches it
        /// reads "4 of 120 rooms match the filter.", and with all 120 shown it reads "120 rooms in
        /// this model."
        /// </summary>
        private void Paint()
        {
            RoomTarget r = Selected();
            _detail.Text = r != null ? r.Detail : "";
            _count.Text = _shown.Count == _all.Count
                ? string.Format("{0} rooms in this model.", _all.Count)
                : string.Format("{0} of {1} rooms match the filter.", _shown.Count, _all.Count);

            // With no selection, Find room is disabled and dimmed to 0.45 opacity, so both the
            // button and Enter do nothing.
            _find.IsEnabled = r != null;
            _find.Opacity = r != null ? 1.0 : 0.45;
        }

        private void Accept()
        {
            RoomTarget r = Selected();
            // Enter with no selection leaves the window open and Chosen null.
            if (r == null) return;

            Chosen = r;
            Close();
        }

        /// <summary>
        /// A handler on the window, so Enter and Esc also arrive here from the filter box and the
        /// combo as the key event bubbles up. Setting Handled stops further processing of the key.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Accept();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The palette shared by the window, its controls and the static templates. Being static,
        /// the colors are set before any template method first runs.
        /// </summary>
        private static readonly Color Panel = Color.FromRgb(0x16, 0x1a, 0x22);
        private static readonly Color Card = Color.FromRgb(0x1f, 0x24, 0x2e);
        private static readonly Color Field = Color.FromRgb(0x12, 0x16, 0x1e);
        private static readonly Color Line = Color.FromRgb(0x2e, 0x35, 0x43);
        private static readonly Color Accent = Color.FromRgb(0x4f, 0x9d, 0xe0);
        private static readonly Color Muted = Color.FromRgb(0x86, 0x90, 0xa2);
    }
}
