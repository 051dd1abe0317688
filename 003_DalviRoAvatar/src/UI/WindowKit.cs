using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// The pieces the Markups, Escape, Escape report and Settings windows share: the dark palette
    /// of the other windows, their buttons and texts, table rows, and the hop back onto the
    /// window's thread for the Revit callbacks.
    /// </summary>
    internal static class WindowKit
    {
        public static readonly Color Panel = Color.FromRgb(0x16, 0x1A, 0x22);
        public static readonly Color Card = Color.FromRgb(0x1F, 0x24, 0x2E);
        public static readonly Color Line = Color.FromRgb(0x2E, 0x35, 0x43);
        public static readonly Color Accent = Color.FromRgb(0x4F, 0x9D, 0xE0);
        public static readonly Color Muted = Color.FromRgb(0x86, 0x90, 0xA2);
        public static readonly Color Warn = Color.FromRgb(0xC8, 0x7A, 0x3A);

        /// <summary>
        /// Owned by Revit's main window, so the window stays above it; a zero handle or a failure
        /// leaves it free-standing, as the other windows do.
        /// </summary>
        public static void Setup(Window w, IntPtr ownerHandle, string title)
        {
            w.Title = title;
            w.Background = new SolidColorBrush(Panel);
            w.UseLayoutRounding = true;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (ownerHandle == IntPtr.Zero) return;
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = ownerHandle; }
            catch (Exception ex) { Log.Warn(title + " owner window: " + ex.Message); }
        }

        /// <summary>
        /// Runs a job's callback on the window's thread: at once when already there, queued
        /// otherwise.
        /// </summary>
        public static void OnUi(Window w, Action a)
        {
            try
            {
                if (w.Dispatcher.CheckAccess()) a();
                else w.Dispatcher.BeginInvoke(a);
            }
            catch (Exception ex) { Log.Warn(w.Title + ": " + ex.Message); }
        }

        public static TextBlock Heading(string text)
        {
            return new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.SemiBold };
        }

        public static TextBlock Text(string text, double size, Thickness margin)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Muted),
                FontSize = size,
                TextWrapping = TextWrapping.Wrap,
                Margin = margin
            };
        }

        /// <summary>A section title in capitals, as the strings give them.</summary>
        public static TextBlock Section(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 207, 219)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 16, 0, 6)
            };
        }

        public static Button Push(string text, bool accent, Action click)
        {
            Button b = new Button
            {
                Content = text,
                Height = 30,
                MinWidth = 90,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 0, 12, 0),
                Background = new SolidColorBrush(accent ? Accent : Card),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(accent ? Accent : Line),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = Cursors.Hand
            };
            // A click that throws is logged rather than brought down on Revit.
            b.Click += (s, e) => Log.Guard("Button " + text, click);
            return b;
        }

        public static CheckBox Check(string text, bool value, Action<bool> changed)
        {
            CheckBox box = new CheckBox
            {
                Content = text,
                IsChecked = value,
                Foreground = Brushes.White,
                FontSize = 13,
                Cursor = Cursors.Hand
            };
            box.Checked += (s, e) => changed(true);
            box.Unchecked += (s, e) => changed(false);
            return box;
        }

        public static RadioButton Radio(string text, string group, bool value, Action picked)
        {
            RadioButton r = new RadioButton
            {
                Content = text,
                GroupName = group,
                IsChecked = value,
                Foreground = Brushes.White,
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 0),
                Cursor = Cursors.Hand
            };
            r.Checked += (s, e) => picked();
            return r;
        }

        /// <summary>
        /// One table row: a cell per column, a width of 0 taking the rest of the row. The header
        /// row is bold and bright, data rows are plain.
        /// </summary>
        public static Grid Row(double[] widths, string[] cells, bool header)
        {
            Grid g = new Grid();
            for (int i = 0; i < widths.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = widths[i] > 0 ? new GridLength(widths[i]) : new GridLength(1, GridUnitType.Star)
                });
                if (i >= cells.Length || cells[i] == null) continue;
                TextBlock t = new TextBlock
                {
                    Text = cells[i],
                    Foreground = header ? new SolidColorBrush(Color.FromRgb(200, 207, 219)) : Brushes.White,
                    FontSize = header ? 11.5 : 12,
                    FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = header ? null : cells[i]
                };
                Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            return g;
        }

        /// <summary>
        /// The frame of a window built round a list: row 0 the heading, 1 the column headers, 2 the
        /// list taking the rest of the height, 3 the status line, 4 the buttons.
        /// </summary>
        public static Grid ListLayout()
        {
            Grid root = new Grid { Margin = new Thickness(22) };
            for (int i = 0; i < 5; i++)
                root.RowDefinitions.Add(new RowDefinition { Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            return root;
        }

        /// <summary>A list of table rows on the dark panel; each item's Tag holds what it shows.</summary>
        public static ListBox Table()
        {
            return new ListBox
            {
                Background = new SolidColorBrush(Card),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
        }

        public static ListBoxItem Item(Grid row, object tag)
        {
            return new ListBoxItem { Content = row, Tag = tag, Padding = new Thickness(6, 4, 6, 4) };
        }

        /// <summary>Asks for a file to write; null when cancelled.</summary>
        public static string SaveAs(Window owner, string title, string filter, string fileName)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { Title = title, Filter = filter, FileName = fileName, OverwritePrompt = true };
            return dlg.ShowDialog(owner) == true ? dlg.FileName : null;
        }

        /// <summary>A model name turned into a file name: characters a path can't hold become '_'.</summary>
        public static string FileName(string name, string fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
