/*
 * A single reusable window that edits two AvatarSettings values: the X-Ray on/off switch
 * (XRayEnabled) and the category bit mask (XRayCategoriesMask). Clicks on the switch, the category
 * boxes and the All/None buttons only write to AvatarSettings. What the window shows is redrawn by
 * Paint, which runs once at construction and again whenever AvatarSettings raises XRayChanged. The
 * _painting guard stops Paint's own box changes from being written back as user edits. Closing the
 * window unsubscribes from XRayChanged and clears the static instance, so the next Open builds a
 * fresh window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// Small, separate window: choose which categories Walk 3D draws
    /// see-through.
    ///
    /// Non-modal: several boxes can be ticked and the result seen
    /// immediately in the 3D view, since changes to AvatarSettings are
    /// picked up straight away.
    ///
    /// The window is owned by the window whose handle is passed to Open.
    /// </summary>
    internal sealed class XRayWindow : Window
    {
        /// <summary>
        /// The instance Open reuses. It is set only by Open, and cleared by Open when Activate
        /// fails or by OnClosedHandler when this window closes.
        /// </summary>
        private static XRayWindow _open;

        /// <summary>
        /// One box per category, added by Row in the order of XRayCategories.Order; each box's Tag
        /// holds its XRayCategory, which OnBoxChanged and Paint cast back to a bit.
        /// </summary>
        private readonly List<CheckBox> _boxes = new List<CheckBox>();
        private Border _toggleRow;             // The big main switch.
        private TextBlock _toggleLabel;
        /// <summary>
        /// Shown by Paint only when the switch is on and the mask is 0.
        /// </summary>
        private TextBlock _warning;

        // Paint guard: set while Paint writes the mask into the boxes, so
        // the box events that raises are not written back to the settings.
        private bool _painting;

        /// <summary>
        /// If the stored instance throws on Activate, it is treated as gone and dropped, so the
        /// second block builds a new window in its place.
        /// </summary>
        public static void Open(IntPtr ownerHandle)
        {
            if (_open != null)
            {
                try { _open.Activate(); }
                catch { _open = null; }
            }

            if (_open == null)
            {
                // Show is non-modal and returns at once; Activate then brings the new window to
                // the front.
                _open = new XRayWindow(ownerHandle);
                _open.Show();
                _open.Activate();
            }
        }

        /// <summary>
        /// Closes the window if it is open, from anywhere.
        /// </summary>
        public static void Stop()
        {
            // Calling Stop with nothing open does nothing. _open is not cleared here; the Closed
            // handler does that.
            if (_open == null) return;
            // A failed Close is logged and swallowed, so callers of Stop never see the exception.
            try { _open.Close(); }
            catch (Exception exc) { Util.Log.Warn("XRayWindow.Stop: " + exc.Message); }
        }

        /// <summary>
        /// Private, so windows are only created through Open.
        /// </summary>
        private XRayWindow(IntPtr ownerHandle)
        {
            Title = "X-Ray - Syvonor Avatar";
            Width = 470;
            Height = 560;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Panel);
            UseLayoutRounding = true;

            // IntPtr.Zero means no owner, and the window opens unowned.
            if (ownerHandle != IntPtr.Zero)
            {
                // Sets the Win32 owner of this WPF window from a raw handle; if that fails the
                // failure is logged and the window still opens, just without an owner.
                try { new System.Windows.Interop.WindowInteropHelper(this).Owner = ownerHandle; }
                catch (Exception exc) { Log.Warn("X-Ray owner window: " + exc.Message); }
            }

            // BuildVisualTree must come before Paint, because Paint writes into _toggleLabel,
            // _toggleRow, _warning and the boxes that it creates.
            BuildVisualTree();
            Paint();

            // XRayChanged is static, so this subscription keeps the window referenced until
            // OnClosedHandler removes it.
            AvatarSettings.XRayChanged += OnSettingsChanged;
            KeyDown += OnKeyDownHandler;
            Closed += OnClosedHandler;
        }

        // ---- Visual tree ----

        private void BuildVisualTree()
        {
            StackPanel root = new StackPanel { Margin = new Thickness(22) };
            Content = root;

            root.Children.Add(new TextBlock
            {
                Text = "See through",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 20,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            root.Children.Add(new TextBlock
            {
                Text = "The categories ticked here are drawn see-through in Walk 3D.",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(147, 158, 176)),
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 16)
            });

            // ---- Main switch: the whole X-Ray feature on/off ----
            //
            // A dedicated control rather than the first row of the list, so
            // the checkboxes below keep their meaning of "category choice"
            // and the big on/off switch is unmistakable. Colour follows the
            // state.
            _toggleLabel = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            _toggleRow = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 16),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = _toggleLabel
            };
            // The click only flips the setting; the label and colours change when Paint runs in
            // response.
            _toggleRow.MouseLeftButtonUp += (s, e) =>
            {
                AvatarSettings.XRayEnabled = !AvatarSettings.XRayEnabled;
            };
            root.Children.Add(_toggleRow);

            // Each Row call also appends its box to _boxes, so the box order matches
            // XRayCategories.Order.
            foreach (XRayCategory category in XRayCategories.Order)
            {
                root.Children.Add(Row(category));
            }

            StackPanel bulk = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            Button all = Small("All");
            // All sets the low five bits of the mask. Paint ticks each box whose category value
            // shares a bit with it.
            all.Click += (s, e) => AvatarSettings.XRayCategoriesMask = XRayCategories.All;
            bulk.Children.Add(all);
            Button none = Small("None");
            // Writing 0 leads Paint to untick every box and, if the switch is on, to show
            // _warning.
            none.Click += (s, e) => AvatarSettings.XRayCategoriesMask = 0;
            bulk.Children.Add(none);
            root.Children.Add(bulk);

            _warning = new TextBlock
            {
                Text = "Nothing is ticked, so X-Ray has nothing to make see-through.",
                Foreground = new SolidColorBrush(Warn),
                FontSize = 11,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 0),
                Visibility = System.Windows.Visibility.Collapsed
            };
            root.Children.Add(_warning);

            root.Children.Add(new TextBlock
            {
                Text = "Takes effect straight away, even with Walk 3D open. Outside Walk 3D nothing changes: the Revit view and the model are never touched.",
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 0)
            });

            // Without this note the wireframe could look like a rendering
            // fault.
            root.Children.Add(new TextBlock
            {
                Text = "Wireframe on the accelerated renderer; on the compatibility renderer the same surfaces turn to glass, because WPF 3D cannot draw lines in 3D.",
                Foreground = new SolidColorBrush(Muted),
                FontSize = 10.5,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            // Starts from the shared Small style and then overrides width, margin, alignment and
            // colours so that Done stands apart.
            Button done = Small("Done");
            done.MinWidth = 110;
            done.Margin = new Thickness(0, 18, 0, 0);
            done.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            done.Background = new SolidColorBrush(Accent);
            done.BorderBrush = new SolidColorBrush(Accent);
            done.Click += (s, e) => Close();
            root.Children.Add(done);
        }

        /// <summary>
        /// One category: its name with a note under it saying what kind of
        /// geometry the category covers. The note is the answer to "what is
        /// a mullion" the first time someone meets the list.
        /// </summary>
        private UIElement Row(XRayCategory category)
        {
            // Tag carries the category so handlers can recover its bit without a lookup table.
            CheckBox box = new CheckBox
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Content = Label(category),
                Tag = category,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Checked and Unchecked share one handler, which rebuilds the whole mask from every
            // box rather than flipping a single bit.
            box.Checked += OnBoxChanged;
            box.Unchecked += OnBoxChanged;
            _boxes.Add(box);

            StackPanel column = new StackPanel();
            column.Children.Add(box);
            column.Children.Add(new TextBlock
            {
                Text = Hint(category),
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(20, 3, 0, 0)
            });

            Border card = new Border
            {
                Background = new SolidColorBrush(Card),
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 9, 12, 10),
                Margin = new Thickness(0, 0, 0, 6),
                Child = column
            };
            return card;
        }

        /// <summary>
        /// Any value not matched by the first four cases, Windows included, gets the label
        /// "Windows".
        /// </summary>
        private static string Label(XRayCategory c)
        {
            switch (c)
            {
                case XRayCategory.Walls: return "Walls";
                case XRayCategory.Floors: return "Floors";
                case XRayCategory.Ceilings: return "Ceilings";
                case XRayCategory.Doors: return "Doors";
                default: return "Windows";
            }
        }

        /// <summary>
        /// Same fallback as Label: any value not matched earlier gets the Windows hint.
        /// </summary>
        private static string Hint(XRayCategory c)
        {
            switch (c)
            {
                case XRayCategory.Walls: return "Walls and curtain wall mullions.";
                case XRayCategory.Floors: return "Floor slabs - look at the storey below.";
                case XRayCategory.Ceilings: return "The usual one: the services above the ceiling.";
                case XRayCategory.Doors: return "Door leaves, open or closed.";
                default: return "Windows and curtain wall panels.";
            }
        }

        /// <summary>
        /// Shared style for the All, None and Done buttons; callers override properties afterwards
        /// as needed.
        /// </summary>
        private static Button Small(string text)
        {
            Button b = new Button
            {
                Content = text,
                Height = 28,
                MinWidth = 84,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Card),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(10, 0, 10, 0)
            };
            return b;
        }

        // ---- State <-> UI ----

        private void OnBoxChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ignore the events Paint itself raises while setting initial
            // states - otherwise opening the window would write the mask
            // back and forth.
            if (_painting) return;

            // ORs together the bits of every ticked box: for example, ticked boxes whose
            // categories are 1 and 4 give a mask of 5.
            byte mask = 0;
            foreach (CheckBox box in _boxes)
            {
                if (box.IsChecked == true)
                {
                    mask |= (byte)(XRayCategory)box.Tag;
                }
            }
            // This single write replaces the stored mask, which in turn triggers a repaint of the
            // boxes from the value just written.
            AvatarSettings.XRayCategoriesMask = mask;
        }

        /// <summary>
        /// Dispatcher-safe: AvatarSettings can change from the UI thread or
        /// from another thread; WPF needs the marshal.
        /// </summary>
        private void OnSettingsChanged()
        {
            try
            {
                // On the window's own thread Paint runs at once; from any other thread BeginInvoke
                // queues it on the window's dispatcher and returns without waiting.
                if (Dispatcher.CheckAccess()) Paint();
                else Dispatcher.BeginInvoke((Action)Paint);
            }
            catch (Exception exc)
            {
                // If the repaint cannot be scheduled, the failure is only logged and the window
                // keeps showing its previous state.
                Log.Warn("X-Ray: finestra non aggiornata: " + exc.Message);
            }
        }

        private void Paint()
        {
            // Set before any box is written, and reset in the finally block even if Paint throws,
            // so later user clicks are not ignored.
            _painting = true;
            try
            {
                bool enabled = AvatarSettings.XRayEnabled;
                byte current = AvatarSettings.XRayCategoriesMask;

                _toggleLabel.Text = enabled ? "X-RAY: ON   (X in Walk 3D)" : "X-RAY: OFF   (X in Walk 3D)";
                // Fresh brushes are built on each paint; the accent colour marks the on state.
                _toggleRow.Background = new SolidColorBrush(enabled ? Accent : Card);
                _toggleRow.BorderBrush = new SolidColorBrush(enabled ? Accent : Line);
                _toggleRow.BorderThickness = new Thickness(1);

                foreach (CheckBox box in _boxes)
                {
                    // A box is ticked when its bit shares any bit with the mask: with mask 5, a
                    // category of 4 is ticked (5 & 4 = 4), while a category of 2 is not (5 & 2 =
                    // 0).
                    box.IsChecked = (current & (byte)(XRayCategory)box.Tag) != 0;
                }

                // Only worth flagging when the switch itself is on.
                _warning.Visibility = (enabled && current == 0)
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
            finally
            {
                _painting = false;
            }
        }

        private void OnKeyDownHandler(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes the window, and marking the event handled stops the key from being
            // processed further.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void OnClosedHandler(object sender, EventArgs e)
        {
            // Removes the static subscription taken in the constructor, so a closed window no
            // longer receives repaint calls.
            AvatarSettings.XRayChanged -= OnSettingsChanged;
            // The identity check keeps a window that Open has already replaced from clearing the
            // reference to the newer one.
            if (_open == this) _open = null;
        }

        /// <summary>
        /// Fixed palette shared by all the controls built in BuildVisualTree, Row and Small, and by
        /// Paint.
        /// </summary>
        private static readonly System.Windows.Media.Color Panel = System.Windows.Media.Color.FromRgb(22, 26, 34);
        private static readonly System.Windows.Media.Color Card = System.Windows.Media.Color.FromRgb(31, 36, 46);
        private static readonly System.Windows.Media.Color Line = System.Windows.Media.Color.FromRgb(46, 53, 67);
        private static readonly System.Windows.Media.Color Accent = System.Windows.Media.Color.FromRgb(79, 157, 224);
        private static readonly System.Windows.Media.Color Muted = System.Windows.Media.Color.FromRgb(134, 144, 162);
        private static readonly System.Windows.Media.Color Warn = System.Windows.Media.Color.FromRgb(200, 122, 58);
    }
}
