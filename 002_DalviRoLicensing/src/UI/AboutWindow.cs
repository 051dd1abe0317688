/*
 * Builds a fixed-width, code-only WPF dialog showing the product name, version, licence status and
 * contact links. The constructor lays out a six-row, two-column grid. It then loads an optional
 * logo from disk and synchronously queries the LicenseManager to fill the status box. The status
 * elements are fields so SetStatus can update them after the layout exists. They must be created
 * before LoadLogo and ShowLicenseStatus run, or those calls would dereference null fields.
 * Failures to open a link or load the logo are swallowed so they do not stop the dialog from
 * opening.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaStretch = System.Windows.Media.Stretch;
using Path = System.IO.Path;

namespace DalviRo.Licensing.UI
{
    /// <summary>
    /// Shows the current licence status and the contact channels.
    /// </summary>
    public sealed class AboutWindow : Window
    {
        /// <summary>
        /// These static brushes are shared by every instance of the window.
        /// </summary>
        private static readonly Brush HeadingBrush = new SolidColorBrush(MediaColor.FromRgb(0x1F, 0x3B, 0x57));
        private static readonly Brush MutedBrush = new SolidColorBrush(MediaColor.FromRgb(0x55, 0x55, 0x55));
        private static readonly Brush DetailBrush = new SolidColorBrush(MediaColor.FromRgb(0x66, 0x66, 0x66));

        /// <summary>
        /// These are kept as fields because SetStatus rewrites the dot colour and both texts after
        /// the layout is built.
        /// </summary>
        private readonly Ellipse _statusDot;
        private readonly TextBlock _statusText;
        private readonly TextBlock _detailText;
        private readonly Image _logoImage;

        private const string WebsiteUrl = "https://www.syvonor.example";
        private const string SupportEmail = "info@syvonor.example";

        public AboutWindow(string productDisplayName, string productVersion, LicenseManager licenseManager)
        {
            Title = "Syvonor — About";
            Width = 430;
            // Width is fixed at 430 while height follows the content, so a long wrapped detail
            // message makes the window grow downward.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var root = new Grid { Margin = new Thickness(24, 20, 24, 20) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Row layout: rows 0 to 2 hold the header lines beside the logo, row 3 the status box,
            // row 4 the links and row 5 the footer.
            for (int i = 0; i < 6; i++)
            {
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            _logoImage = new Image
            {
                Width = 64,
                Height = 64,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Stretch = MediaStretch.Uniform
            };
            Grid.SetRow(_logoImage, 0);
            // Spanning rows 0 to 2 keeps the logo in column 0 beside the three header lines in
            // column 1.
            Grid.SetRowSpan(_logoImage, 3);
            Grid.SetColumn(_logoImage, 0);
            root.Children.Add(_logoImage);

            root.Children.Add(Place(new TextBlock
            {
                Text = "Syvonor",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = HeadingBrush
            }, 0, 1));

            root.Children.Add(Place(new TextBlock
            {
                Text = productDisplayName,
                FontSize = 14,
                Margin = new Thickness(0, 2, 0, 0)
            }, 1, 1));

            root.Children.Add(Place(new TextBlock
            {
                Text = "Version " + productVersion,
                FontSize = 12,
                Foreground = MutedBrush,
                Margin = new Thickness(0, 2, 0, 0)
            }, 2, 1));

            _statusDot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = MediaBrushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            // This placeholder is overwritten before the constructor returns, because
            // ShowLicenseStatus runs synchronously at its end.
            _statusText = new TextBlock
            {
                Text = "Checking…",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };

            // The detail line stays collapsed until SetStatus supplies non-blank text, so no empty
            // line is reserved.
            _detailText = new TextBlock
            {
                FontSize = 11,
                Foreground = DetailBrush,
                Margin = new Thickness(18, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };

            var statusPanel = new StackPanel { Orientation = Orientation.Horizontal };
            statusPanel.Children.Add(_statusDot);
            statusPanel.Children.Add(_statusText);

            var statusSection = new StackPanel();
            statusSection.Children.Add(new TextBlock
            {
                Text = "Licence status",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = MutedBrush,
                Margin = new Thickness(0, 0, 0, 6)
            });
            statusSection.Children.Add(statusPanel);
            statusSection.Children.Add(_detailText);

            var statusBox = new Border
            {
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(MediaColor.FromRgb(0xF4, 0xF6, 0xF8)),
                BorderBrush = new SolidColorBrush(MediaColor.FromRgb(0xDD, 0xE2, 0xE7)),
                BorderThickness = new Thickness(1),
                Child = statusSection
            };
            Grid.SetRow(statusBox, 3);
            Grid.SetColumn(statusBox, 0);
            Grid.SetColumnSpan(statusBox, 2);
            root.Children.Add(statusBox);

            var linksPanel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            linksPanel.Children.Add(BuildLinkRow("Website:", "www.syvonor.example", WebsiteUrl));
            linksPanel.Children.Add(BuildLinkRow("Email:", SupportEmail, "mailto:info@syvonor.example"));
            Grid.SetRow(linksPanel, 4);
            Grid.SetColumn(linksPanel, 0);
            Grid.SetColumnSpan(linksPanel, 2);
            root.Children.Add(linksPanel);

            // IsDefault and IsCancel make both Enter and Escape activate this button, which closes
            // the window.
            var closeButton = new Button
            {
                Content = "Close",
                Width = 80,
                Height = 28,
                IsDefault = true,
                IsCancel = true
            };
            closeButton.Click += (_, _) => Close();

            var footerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            footerPanel.Children.Add(new TextBlock
            {
                Text = string.Format("© {0:yyyy} Syvonor Ltd", DateTime.Now),
                FontSize = 11,
                Foreground = new SolidColorBrush(MediaColor.FromRgb(0x88, 0x88, 0x88)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            });
            footerPanel.Children.Add(closeButton);
            Grid.SetRow(footerPanel, 5);
            Grid.SetColumn(footerPanel, 0);
            Grid.SetColumnSpan(footerPanel, 2);
            root.Children.Add(footerPanel);

            Content = root;

            // Both calls run after Content is set. ShowLicenseStatus blocks the constructor until
            // license validation finishes.
            LoadLogo();
            ShowLicenseStatus(licenseManager);
        }

        /// <summary>
        /// Sets the grid attached properties and returns the same element so it can be added
        /// inline.
        /// </summary>
        private static UIElement Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }

        private static StackPanel BuildLinkRow(string label, string linkText, string uri)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            row.Children.Add(new TextBlock
            {
                Text = label,
                Width = 70,
                FontSize = 12,
                Foreground = MutedBrush
            });

            // The Uri constructor throws on a malformed string, so each uri passed in must be
            // absolute.
            var hyperlink = new Hyperlink(new Run(linkText)) { NavigateUri = new Uri(uri) };
            // A Hyperlink hosted outside a navigation frame does not navigate by itself. This
            // handler therefore launches the URI through the shell and marks the event handled.
            hyperlink.RequestNavigate += (_, e) =>
            {
                try
                {
                    // UseShellExecute lets the operating system route the http and mailto URIs to
                    // their registered handlers.
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                }
                catch
                {
                    // No default mail client / browser registered - a link that
                    // can't open is not worth an error.
                }

                e.Handled = true;
            };

            row.Children.Add(new TextBlock(hyperlink) { FontSize = 12 });
            return row;
        }

        private void LoadLogo()
        {
            try
            {
                // Falls back to the calling assembly when there is no entry assembly. A null
                // directory ends the load quietly, and other path errors land in the catch.
                string entryAssemblyDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? Assembly.GetCallingAssembly().Location);
                if (entryAssemblyDir == null)
                {
                    return;
                }

                // The logo is expected in a Resources folder next to that assembly. If the file is
                // missing, the 64x64 image slot stays empty but keeps its space.
                string logoPath = Path.Combine(entryAssemblyDir, "Resources", "RaldaLiaLogo128.png");
                if (!File.Exists(logoPath))
                {
                    return;
                }

                var logo = new BitmapImage();
                logo.BeginInit();
                logo.UriSource = new Uri(logoPath);
                // OnLoad reads the whole file during EndInit, so the PNG is not held open
                // afterwards and decode errors surface inside this try.
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.EndInit();
                _logoImage.Source = logo;
            }
            catch
            {
                // A missing/unreadable logo isn't worth failing to open the dialog for.
            }
        }

        /// <summary>
        /// Every path ends in one SetStatus call: a null manager, a valid outcome, an invalid
        /// outcome or an exception.
        /// </summary>
        private void ShowLicenseStatus(LicenseManager licenseManager)
        {
            if (licenseManager == null)
            {
                SetStatus(MediaColors.Gray, "Licence status unavailable.", string.Empty);
                return;
            }

            try
            {
                // Blocks on the task with GetAwaiter().GetResult(), so a failure surfaces
                // unwrapped as its original exception in the catch below rather than as an
                // AggregateException.
                LicenseOutcome outcome = licenseManager.ValidateLicenseAsync(false).GetAwaiter().GetResult();
                if (outcome.IsValid && outcome.Payload != null)
                {
                    LicenseTokenPayload payload = outcome.Payload;
                    // Ceiling rounds a partial day up: an expiry 29.2 days away gives 30 and shows
                    // the suffix, while 30.1 days gives 31 and shows none. An already-past expiry
                    // gives zero or a negative count.
                    int daysLeft = (int)Math.Ceiling((payload.ExpiresAtUtc - DateTimeOffset.UtcNow).TotalDays);
                    // The expiry is shown in local time as day/month/year. The days-remaining
                    // suffix appears only when daysLeft is 30 or less.
                    SetStatus(
                        MediaColor.FromRgb(0x1E, 0x8E, 0x3E),
                        "Licence active",
                        string.Format("Type: {0}  •  Expires: {1:dd/MM/yyyy}",
                            PlanNames.Display(payload.LicenseType),
                            payload.ExpiresAtUtc.ToLocalTime()) +
                            (daysLeft <= 30 ? string.Format("  •  {0} days remaining", daysLeft) : string.Empty));
                }
                else
                {
                    // Both the licence-level Expired code and the token-level TokenExpired code
                    // count as expired. Every other failure shows as not active, with its detail
                    // text from LicenseMessages.ForOutcome.
                    bool expired = outcome.ResultCode == LicenseResultCode.Expired ||
                                   outcome.ResultCode == LicenseResultCode.TokenExpired;
                    SetStatus(
                        expired ? MediaColor.FromRgb(0xE3, 0x74, 0x00) : MediaColor.FromRgb(0xC5, 0x39, 0x29),
                        expired ? "Licence expired" : "Licence not active",
                        LicenseMessages.ForOutcome(outcome));
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the detail text, so the user sees why the status
                // could not be determined.
                SetStatus(MediaColors.Gray, "Could not determine the licence status.", ex.Message);
            }
        }

        private void SetStatus(MediaColor dotColor, string statusText, string detailText)
        {
            _statusDot.Fill = new SolidColorBrush(dotColor);
            _statusText.Text = statusText;
            _detailText.Text = detailText;
            // Blank or whitespace-only detail, such as the empty string from the null-manager
            // path, hides the detail line entirely.
            _detailText.Visibility = string.IsNullOrWhiteSpace(detailText) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
