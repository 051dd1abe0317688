/*
 * Builds the settings window for the walk character, the sky, rain and snapshots, and writes every
 * change to AvatarSettings as it is made. The build step creates the character cards and collects
 * them in _cards. PaintCards then outlines the card whose id matches the current character. Each
 * card click stores its preset and repaints the outlines. The sky check box enables or disables
 * the hour and cloud controls. The snapshot folder can only be changed through ChooseFolder, which
 * keeps just the folder of the name picked in a save dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Util;
using static DalviRo.Avatar.UI.WindowKit;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// The character to walk as, the sky and the time of day, and where and how snapshots are
    /// saved. Every choice is written to <see cref="AvatarSettings"/> as it is made, so there is
    /// nothing to confirm: Done only closes.
    /// </summary>
    /// <remarks>
    /// The character is read when Walk 3D opens; the sky is read by the open 3D view, so it changes
    /// under the user's eyes.
    /// </remarks>
    internal sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Filled by CharacterCard in build order; PaintCards walks it to repaint every outline.
        /// </summary>
        private readonly List<Border> _cards = new List<Border>();
        /// <summary>
        /// A warning that stays collapsed until a different character is picked while a walk is
        /// open; nothing here collapses it again.
        /// </summary>
        private TextBlock _nextSession;
        /// <summary>
        /// Shows the slider's hour as text from SkySettings.Clock, updated on each change.
        /// </summary>
        private TextBlock _clock;
        /// <summary>
        /// Read-only; only ChooseFolder changes its text.
        /// </summary>
        private TextBox _folder;
        /// <summary>
        /// The hour and cloud controls; the sky check box enables and disables them as one block.
        /// </summary>
        private UIElement _skyDetail;

        /// <summary>
        /// PaintCards runs after BuildVisualTree, because the cards only exist in _cards once the
        /// tree is built.
        /// </summary>
        public SettingsWindow(IntPtr ownerHandle)
        {
            Setup(this, ownerHandle, Strings.SettingsTitle);
            Width = 560;
            Height = 820;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = false;

            BuildVisualTree();
            PaintCards();

            KeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        }

        private void BuildVisualTree()
        {
            StackPanel root = new StackPanel { Margin = new Thickness(22) };
            // The scroll viewer lets the stacked sections stay reachable when the window is made
            // shorter than its 820 units.
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // ---- Character ----
            root.Children.Add(Heading(Strings.SettingsHeading));
            root.Children.Add(Text(Strings.SettingsSubheading, 12, new Thickness(0, 4, 0, 14)));
            root.Children.Add(CharacterCard(CharacterPreset.Leon(), "Taller build, swept blond hair, dark tee and shoulder strap."));
            root.Children.Add(CharacterCard(CharacterPreset.Claire(), "Lighter build, ponytail, red zip jacket."));
            root.Children.Add(Text(Strings.SettingsHint, 11, new Thickness(0, 2, 0, 0)));
            _nextSession = Text(Strings.SettingsAppliesNextSession, 11.5, new Thickness(0, 6, 0, 0));
            _nextSession.Foreground = new SolidColorBrush(Warn);
            _nextSession.Visibility = Visibility.Collapsed;
            root.Children.Add(_nextSession);

            // ---- Sky ----
            root.Children.Add(Section(Strings.SettingsEnvironment));
            // Starts enabled or disabled from the saved sky flag, so the greyed state is right
            // before any click.
            StackPanel detail = new StackPanel { IsEnabled = AvatarSettings.SkyEnabled };
            _skyDetail = detail;
            root.Children.Add(Check(Strings.SettingsSky, AvatarSettings.SkyEnabled, on =>
            {
                AvatarSettings.SkyEnabled = on;
                // With the sky off the hour and the clouds are not drawn, so they are greyed.
                _skyDetail.IsEnabled = on;
            }));
            root.Children.Add(Text(Strings.SettingsSkyHint, 11, new Thickness(20, 2, 0, 8)));

            // Columns: label sized to fit, slider taking the rest, and a fixed 52-unit clock.
            Grid time = new Grid { Margin = new Thickness(20, 0, 0, 8) };
            time.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            time.ColumnDefinitions.Add(new ColumnDefinition());
            time.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            time.Children.Add(new TextBlock
            {
                Text = "Time of day",
                Foreground = Brushes.White,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            // Quarter-hour steps: 96 positions, each one saved as the slider lands on it.
            Slider hour = new Slider
            {
                Minimum = 0,
                Maximum = 24,
                TickFrequency = 0.25,
                IsSnapToTickEnabled = true,
                SmallChange = 0.25,
                LargeChange = 1,
                Value = AvatarSettings.SkyHour,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The slider starts at the saved hour. With snapping on, dragging moves in 0.25 steps,
            // and 13.5 stands for half past one in the afternoon.
            Grid.SetColumn(hour, 1);
            time.Children.Add(hour);
            _clock = new TextBlock
            {
                Text = SkySettings.Clock(AvatarSettings.SkyHour),
                Foreground = Brushes.White,
                FontSize = 13,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(_clock, 2);
            time.Children.Add(_clock);
            // Writes the hour to AvatarSettings on every snapped value change and refreshes the
            // clock text from the same value.
            hour.ValueChanged += (s, e) =>
            {
                AvatarSettings.SkyHour = e.NewValue;
                _clock.Text = SkySettings.Clock(e.NewValue);
            };
            detail.Children.Add(time);

            // Sits inside the detail panel, so it is greyed whenever the sky is off.
            CheckBox clouds = Check(Strings.SettingsClouds, AvatarSettings.SkyClouds, on => AvatarSettings.SkyClouds = on);
            clouds.Margin = new Thickness(20, 0, 0, 0);
            detail.Children.Add(clouds);
            detail.Children.Add(Text(Strings.SettingsCloudsHint, 11, new Thickness(40, 2, 0, 8)));
            root.Children.Add(detail);

            // Rain falls with the sky off too, so it stays outside the greyed part.
            CheckBox rain = Check(Strings.SettingsRain, AvatarSettings.SkyRain, on => AvatarSettings.SkyRain = on);
            rain.Margin = new Thickness(20, 0, 0, 0);
            root.Children.Add(rain);
            root.Children.Add(Text(Strings.SettingsRainHint, 11, new Thickness(40, 2, 0, 0)));

            // ---- Snapshots ----
            root.Children.Add(Section(Strings.SettingsSnapshot));
            Grid folder = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            folder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            folder.ColumnDefinitions.Add(new ColumnDefinition());
            folder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            folder.Children.Add(new TextBlock
            {
                Text = Strings.SettingsSnapshotFolder,
                Foreground = Brushes.White,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            });
            // Starts with the saved folder, or with the default folder when none is saved.
            _folder = new TextBox
            {
                Text = SnapshotFolder(),
                IsReadOnly = true,
                FontSize = 12,
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x1E)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0),
                Template = RoomFinderWindow.FieldTemplate()
            };
            Grid.SetColumn(_folder, 1);
            folder.Children.Add(_folder);
            // Browse runs ChooseFolder, the only path that changes the folder setting here.
            Button browse = Push(Strings.SettingsSnapshotBrowse, false, ChooseFolder);
            browse.Margin = new Thickness(0);
            Grid.SetColumn(browse, 2);
            folder.Children.Add(browse);
            root.Children.Add(folder);

            // Like the other check boxes, each snapshot option is written to AvatarSettings the
            // moment it is toggled.
            root.Children.Add(Check(Strings.SettingsSnapshotFormat, AvatarSettings.SnapshotJpeg, on => AvatarSettings.SnapshotJpeg = on));
            root.Children.Add(Text(Strings.SettingsSnapshotFormatHint, 11, new Thickness(20, 2, 0, 8)));
            root.Children.Add(Check(Strings.SettingsSnapshotOverlay, AvatarSettings.SnapshotOverlay, on => AvatarSettings.SnapshotOverlay = on));
            root.Children.Add(Text(Strings.SettingsSnapshotOverlayHint, 11, new Thickness(20, 2, 0, 0)));

            // Closing writes nothing, since each choice is already saved when made.
            Button done = Push(Strings.SettingsDone, true, Close);
            done.MinWidth = 110;
            done.Margin = new Thickness(0, 20, 0, 0);
            done.HorizontalAlignment = HorizontalAlignment.Right;
            root.Children.Add(done);
        }

        /// <summary>One character to pick: its name and what sets it apart. Tag holds the preset id.</summary>
        private Border CharacterCard(CharacterPreset preset, string description)
        {
            StackPanel inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = preset.DisplayName,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold
            });
            inner.Children.Add(Text(description, 11.5, new Thickness(0, 3, 0, 0)));
            Border card = new Border
            {
                Background = new SolidColorBrush(Card),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 11),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Tag = preset.Id,
                Child = inner
            };
            // The click runs inside Log.Guard. The id before the change is kept so that picking
            // the current character again does not show the next-session note.
            card.MouseLeftButtonUp += (s, e) => Log.Guard("Settings character", () =>
            {
                string before = AvatarSettings.Character.Id;
                AvatarSettings.Character = preset;
                // Repainting moves the accent outline to the card just chosen and gives the others
                // the plain line color.
                PaintCards();
                // An open walk keeps the character it was built with.
                if (before != preset.Id && Walk3DSession.IsOpen) _nextSession.Visibility = Visibility.Visible;
            });
            _cards.Add(card);
            return card;
        }

        private void PaintCards()
        {
            // Each card's Tag holds its preset id, so the outline follows id equality rather than
            // object identity.
            string current = AvatarSettings.Character.Id;
            foreach (Border card in _cards)
                card.BorderBrush = new SolidColorBrush((string)card.Tag == current ? Accent : Line);
        }

        /// <summary>
        /// Null or empty means no folder has been chosen, and the default is returned instead.
        /// </summary>
        private static string SnapshotFolder()
        {
            string dir = AvatarSettings.SnapshotFolder;
            return string.IsNullOrEmpty(dir) ? AvatarSettings.DefaultSnapshotFolder : dir;
        }

        /// <summary>
        /// A save dialog is shown and only the folder of the name given is kept, as its title
        /// tells the user.
        /// </summary>
        private void ChooseFolder()
        {
            // The dialog opens in the current folder only if it exists; otherwise InitialDirectory
            // is left empty.
            string dir = SnapshotFolder();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Strings.SettingsSnapshotBrowseTitle,
                Filter = Strings.SnapshotFileFilter,
                FileName = "Snapshot",
                OverwritePrompt = false,
                InitialDirectory = Directory.Exists(dir) ? dir : ""
            };
            if (dlg.ShowDialog(this) != true) return;
            // Only the directory of the chosen name is kept: D:\Shots\Snapshot.jpg gives D:\Shots.
            // A null or empty result leaves the setting unchanged.
            string chosen = Path.GetDirectoryName(dlg.FileName);
            if (string.IsNullOrEmpty(chosen)) return;
            AvatarSettings.SnapshotFolder = chosen;
            // Read back through SnapshotFolder, so the box shows the same value the setting now
            // returns.
            _folder.Text = SnapshotFolder();
        }
    }
}
