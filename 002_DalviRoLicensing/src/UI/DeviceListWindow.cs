/*
 * Shows the devices that hold seats on one product's licence and lets the user free any of them.
 * Once the window has loaded, ReloadAsync asks the LicenseManager for the list, writes a seat
 * summary into _summaryText and rebuilds _rows with one row per device. Each row's Release button
 * asks the manager to release that device, records any success in SomethingChanged and then
 * reloads, passing a feedback sentence that is added after the new summary. The two controls are
 * shared between every reload and every row, and each reload empties _rows before it fills it
 * again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalviRo.Licensing.UI
{
    /// <summary>
    /// Lists the machines holding this licence's seats, as the server reports them, and
    /// releases one so it can be used elsewhere. The machine it runs on is marked.
    /// </summary>
    public sealed class DeviceListWindow : Window
    {
        private static readonly Brush HeadingBrush = new SolidColorBrush(Color.FromRgb(0x1F, 0x3B, 0x57));
        private static readonly Brush MutedBrush   = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
        private static readonly Brush BoxBorder    = new SolidColorBrush(Color.FromRgb(0xDD, 0xE2, 0xE7));

        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// The one status line: it holds the waiting notice, the seat summary or the server's
        /// error, with any release feedback added after it.
        /// </summary>
        private readonly TextBlock _summaryText = new TextBlock { FontSize = 12, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        private readonly StackPanel _rows       = new StackPanel();

        public DeviceListWindow(LicenseManager licenseManager, string productName)
        {
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));

            Title                 = "Syvonor — Devices for " + productName;
            Width                 = 480;
            // The height follows the number of rows up to 700; past the scroll viewer's 480 the
            // rows scroll instead.
            SizeToContent         = SizeToContent.Height;
            MaxHeight             = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode            = ResizeMode.NoResize;
            ShowInTaskbar         = false;

            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };
            panel.Children.Add(new TextBlock { Text = productName, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = HeadingBrush, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(_summaryText);
            panel.Children.Add(new ScrollViewer { Content = _rows, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var closeButton = new Button { Content = "Close", Width = 80, Height = 28, IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            // Close is both default and cancel, so Enter and Escape each close the window.
            closeButton.Click += (_, _) => Close();
            panel.Children.Add(closeButton);

            Content = panel;
            // The list is fetched only after the window is shown, so the constructor returns
            // without waiting on the network.
            Loaded += async (_, _) => await ReloadAsync();
        }

        /// <summary>True once a seat has been released, so the caller knows to refresh its status.</summary>
        public bool SomethingChanged { get; private set; }

        /// <summary>
        /// feedback is the result of the last release, or null on the first load.
        /// </summary>
        private async Task ReloadAsync(string feedback = null)
        {
            _summaryText.Text = "Asking the licence server…";
            // Old rows are removed before the await, so Release buttons for a stale list cannot be
            // clicked while the request runs.
            _rows.Children.Clear();

            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var list = await _licenseManager.ListDevicesAsync().ConfigureAwait(true);
            if (!list.Success)
            {
                // On failure no rows are built and the server's message stands in for the summary.
                _summaryText.Text = Append(list.Message, feedback);
                return;
            }

            // Null counts are unlimited ones, so they read as such rather than as 0.
            string summary = $"Seats in use: {list.ActivationsUsed?.ToString() ?? "-"} of {list.ActivationsAllowed?.ToString() ?? "Unlimited"}.";
            // For example, 2 used of 3 with 1 release left reads "Seats in use: 2 of 3.  Releases
            // left: 1."
            if (list.ReleasesLeft.HasValue)
                summary += $"  Releases left: {list.ReleasesLeft}.";
            _summaryText.Text = Append(summary, feedback);

            // An exact, case-sensitive match on the id is what marks this computer's row.
            string thisDevice = LicenseManager.CurrentDeviceId;
            foreach (var device in list.Devices)
                _rows.Children.Add(BuildRow(device, string.Equals(device.DeviceId, thisDevice, StringComparison.Ordinal)));
        }

        private Border BuildRow(ActivationInfo device, bool isThisDevice)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            // A device with no machine name is shown by its id instead.
            text.Children.Add(new TextBlock
            {
                Text       = (string.IsNullOrEmpty(device.MachineName) ? device.DeviceId : device.MachineName) + (isThisDevice ? "  (this computer)" : string.Empty),
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold
            });
            text.Children.Add(new TextBlock
            {
                Text       = $"Activated {device.ActivatedAt ?? "-"}  ·  version {device.PluginVersion ?? "-"}",
                FontSize   = 11,
                Foreground = MutedBrush
            });
            grid.Children.Add(text);

            var release = new Button { Content = "Release", Width = 80, Height = 26, VerticalAlignment = VerticalAlignment.Center };
            // The handler captures this row's device, so each button releases only its own id.
            release.Click += async (_, _) =>
            {
                // The button stays disabled, because the reload that follows replaces the whole
                // row.
                release.IsEnabled = false;
                var response = await _licenseManager.ReleaseDeviceAsync(device.DeviceId).ConfigureAwait(true);
                // |= keeps an earlier success even when a later release fails.
                SomethingChanged |= response.Success;
                await ReloadAsync(response.Success ? "The seat was released." : response.Message);
            };
            Grid.SetColumn(release, 1);
            grid.Children.Add(release);

            return new Border
            {
                Padding         = new Thickness(0, 8, 0, 8),
                BorderBrush     = BoxBorder,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child           = grid
            };
        }

        /// <summary>
        /// Null or empty feedback leaves the sentence unchanged; otherwise two spaces separate the
        /// two parts.
        /// </summary>
        private static string Append(string sentence, string feedback) =>
            string.IsNullOrEmpty(feedback) ? sentence : sentence + "  " + feedback;
    }
}
