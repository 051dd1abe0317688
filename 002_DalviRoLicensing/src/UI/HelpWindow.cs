/*
 * Builds a help dialog entirely in code. It shows a header with logo, suite name and links, then
 * one card per registered module with its licence state, a support box, a usage-data box, a
 * collapsible diagnostics list, and a footer with a shortened device id and a Close button. The
 * constructor lays out every element first and only then fills the dynamic parts, because the
 * diagnostics read each card's LastOutcome, which only a card's Refresh sets. Each nested
 * ModuleCard owns one LicenseManager plus its own status text and buttons. Its handlers open
 * activation or device dialogs, or deactivate, then call back into the window's RefreshEverything
 * so cards, footer and diagnostics redraw together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using DalviRo.Licensing.Telemetry;
 
namespace DalviRo.Licensing.UI
{
    /// <summary>
    /// A code-built dialog; every control is created in the constructor and later updated only
    /// through the stored field references below.
    /// </summary>
    public sealed class HelpWindow : Window
    {
        /// <summary>
        /// Target of the website links in the header and support box; the support address below is
        /// used both as visible link text and, with a mailto: prefix, as a link target.
        /// </summary>
        private const string WebsiteUrl  = "https://www.syvonor.example";
        private const string SupportEmail = "info@syvonor.example";

        /// <summary>
        /// Static brushes shared by every window instance and by every ModuleCard, so the cards and
        /// the boxed sections match in colour.
        /// </summary>
        private static readonly Brush HeadingBrush      = new SolidColorBrush(Color.FromRgb(0x1F, 0x3B, 0x57));
        private static readonly Brush MutedBrush        = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
        private static readonly Brush DetailBrush       = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
        private static readonly Brush SectionLabelBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A));
        private static readonly Brush BoxBackground     = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF8));
        private static readonly Brush BoxBorder         = new SolidColorBrush(Color.FromRgb(0xDD, 0xE2, 0xE7));

        /// <summary>
        /// Created empty here and given a source only by LoadLogo; if loading fails it stays blank
        /// but still takes its 64-pixel slot in the header.
        /// </summary>
        private readonly Image _logoImage;
        /// <summary>
        /// Emptied and rebuilt from scratch by each RefreshDiagnostics call.
        /// </summary>
        private readonly StackPanel _diagnosticsContent;
        private readonly TextBlock _deviceIdFooterText;
        /// <summary>
        /// One card per registry module, in registry order; RefreshEverything and
        /// RefreshDiagnostics both walk this list.
        /// </summary>
        private readonly List<ModuleCard> _cards = new List<ModuleCard>();

        public HelpWindow(string focusedProductId = null) : base()
        {
            Title                 = "Syvonor — Help";
            Width                 = 480;
            // Width is fixed at 480 and height follows the content up to MaxHeight 900; beyond
            // that the ScrollViewer set as Content at the end of the constructor scrolls.
            SizeToContent         = SizeToContent.Height;
            MaxHeight             = 900;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode            = ResizeMode.NoResize;
            ShowInTaskbar         = false;

            var outerPanel = new StackPanel();

            // Two columns by three rows: the logo sits in column 0 spanning all three rows, and
            // the title, subtitle and links fill rows 0 to 2 of column 1.
            var headerGrid = new Grid { Margin = new Thickness(24, 20, 24, 0) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++)
                headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _logoImage = new Image
            {
                Width             = 64,
                Height            = 64,
                Margin            = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Stretch           = Stretch.Uniform
            };
            // The logo is scaled into a 64 by 64 box with Uniform stretch, so high-quality scaling
            // keeps the reduced image smooth.
            RenderOptions.SetBitmapScalingMode(_logoImage, BitmapScalingMode.HighQuality);
            Grid.SetRow(_logoImage, 0);
            Grid.SetRowSpan(_logoImage, 3);
            Grid.SetColumn(_logoImage, 0);
            headerGrid.Children.Add(_logoImage);

            headerGrid.Children.Add(Place(new TextBlock
            {
                Text       = "Syvonor",
                FontSize   = 20,
                FontWeight = FontWeights.Bold,
                Foreground = HeadingBrush
            }, 0, 1));

            // The module list is read once and the same list drives the subtitle, the section
            // label and the cards, so they always agree.
            var modules       = RaldaLiaModuleRegistry.Modules;
            // Takes the first module that reports a non-empty version; when none does, the
            // subtitle drops its "built for" suffix.
            string builtForRevit = ResolveBuiltForRevitVersion(modules);
            headerGrid.Children.Add(Place(new TextBlock
            {
                Text   = string.IsNullOrEmpty(builtForRevit)
                    ? "Revit plug-in suite"
                    : "Revit plug-in suite  ·  built for Revit " + builtForRevit,
                FontSize   = 12,
                Foreground = MutedBrush,
                Margin     = new Thickness(0, 3, 0, 0)
            }, 1, 1));

            var websitePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            websitePanel.Children.Add(BuildInlineLink("www.syvonor.example", WebsiteUrl));
            // A three-space text block serves only as a gap between the two header links.
            websitePanel.Children.Add(new TextBlock { Text = "   ", FontSize = 12 });
            websitePanel.Children.Add(BuildInlineLink(SupportEmail, "mailto:" + SupportEmail));

            headerGrid.Children.Add(Place(websitePanel, 2, 1));
            outerPanel.Children.Add(headerGrid);

            var modulesPanel = new StackPanel { Margin = new Thickness(24, 18, 24, 0) };
            // Singular label for exactly one module; plural for zero or for two or more.
            modulesPanel.Children.Add(BuildSectionLabel(modules.Count == 1 ? "MODULE" : "MODULES"));

            // With no modules a message replaces the cards, so _cards stays empty and the
            // diagnostics list shows only the device id.
            if (modules.Count == 0)
            {
                modulesPanel.Children.Add(new TextBlock
                {
                    Text         = "No Syvonor modules reported themselves in this Revit session. Reinstall the plug-ins or contact support.",
                    FontSize     = 12,
                    Foreground   = DetailBrush,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else
            {
                foreach (var module in modules)
                {
                    // The card receives this window so it can act as owner of its dialogs and
                    // trigger RefreshEverything; Build only lays out, and the status text is
                    // filled later by Refresh at the end of the constructor.
                    var card = new ModuleCard(module, this);
                    _cards.Add(card);
                    modulesPanel.Children.Add(card.Build());
                }
            }
            outerPanel.Children.Add(modulesPanel);

            var supportPanel = new StackPanel();
            supportPanel.Children.Add(BuildSectionLabel("SUPPORT"));
            supportPanel.Children.Add(new TextBlock
            {
                Text         = "For a licence key, a renewal, or to move a licence to another machine, write to us. Quote the device shown at the foot of this window.",
                FontSize     = 12,
                Foreground   = DetailBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 10)
            });
            supportPanel.Children.Add(BuildLinkRow("Email:", SupportEmail, "mailto:" + SupportEmail));
            supportPanel.Children.Add(BuildLinkRow("Website:", "www.syvonor.example", WebsiteUrl));
            // WrapInBox gives the support section the same bordered, shaded look as a module card.
            outerPanel.Children.Add(WrapInBox(supportPanel, new Thickness(24, 16, 24, 0)));

            var telemetryPanel = new StackPanel();
            telemetryPanel.Children.Add(BuildSectionLabel("USAGE AND DIAGNOSTIC DATA"));
            telemetryPanel.Children.Add(new TextBlock
            {
                Text         = "Usage statistics are on unless you turned them off. Diagnostic reports are off until you turn them on. Nothing we receive names your files, your projects or the people who worked on them.",
                FontSize     = 12,
                Foreground   = DetailBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 10)
            });
            var telemetryButton = new Button
            {
                Content             = "Usage and diagnostic data…",
                Height              = 26,
                Padding             = new Thickness(10, 0, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Each click creates a fresh consent store and passes this window's native handle; the
            // window has been shown by the time the button can be clicked, so the handle exists.
            telemetryButton.Click += (_, _) => TelemetryNotice.Show(
                new TelemetryConsentStore(null),
                "Syvonor",
                new System.Windows.Interop.WindowInteropHelper(this).Handle);
            telemetryPanel.Children.Add(telemetryButton);
            outerPanel.Children.Add(WrapInBox(telemetryPanel, new Thickness(24, 16, 24, 0)));

            // The Expander starts collapsed, but its content is filled regardless, so expanding it
            // shows the latest rows at once.
            _diagnosticsContent = new StackPanel { Margin = new Thickness(16, 8, 16, 4) };
            outerPanel.Children.Add(new Expander
            {
                Header     = "Diagnostics",
                Margin     = new Thickness(24, 16, 24, 0),
                FontSize   = 12,
                Foreground = MutedBrush,
                Content    = _diagnosticsContent
            });

            var footerGrid = new Grid { Margin = new Thickness(24, 16, 24, 16) };
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Holds no text until RefreshDeviceIdFooter runs; it shows the shortened id, while
            // diagnostics show the full one.
            _deviceIdFooterText = new TextBlock
            {
                FontSize          = 11,
                Foreground        = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_deviceIdFooterText, 0);
            footerGrid.Children.Add(_deviceIdFooterText);

            // With both IsDefault and IsCancel set, Enter and Escape both press Close.
            var closeButton = new Button { Content = "Close", Width = 80, Height = 28, IsDefault = true, IsCancel = true };
            closeButton.Click += (_, _) => Close();
            Grid.SetColumn(closeButton, 1);
            footerGrid.Children.Add(closeButton);
            outerPanel.Children.Add(footerGrid);

            // Disabling horizontal scrolling bounds every child to the window width, which is what
            // makes the wrapping text blocks wrap instead of widening the window.
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content                       = outerPanel
            };

            // Order matters: cards must refresh before RefreshDiagnostics, which reads each card's
            // LastOutcome.
            LoadLogo();
            RefreshDeviceIdFooter();
            foreach (var card in _cards) card.Refresh();
            RefreshDiagnostics();
        }

        /// <summary>
        /// Called after activation, after a device change and after deactivation; cards come first
        /// so the diagnostics see their new outcomes.
        /// </summary>
        private void RefreshEverything()
        {
            foreach (var card in _cards) card.Refresh();
            RefreshDeviceIdFooter();
            RefreshDiagnostics();
        }

        /// <summary>
        /// If the device id cannot be read, the footer is blanked instead of letting the exception
        /// escape.
        /// </summary>
        private void RefreshDeviceIdFooter()
        {
            try { _deviceIdFooterText.Text = "Device " + FormatDeviceId(DeviceIdProvider.GetDeviceId()); }
            catch (Exception) { _deviceIdFooterText.Text = string.Empty; }
        }

        /// <summary>
        /// AddRow uses a fixed 130-pixel label column and a value capped at 290 pixels that wraps,
        /// so long ids break onto new lines within the window width.
        /// </summary>
        private void RefreshDiagnostics()
        {
            void AddRow(string label, string value)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                row.Children.Add(new TextBlock { Text = label, Width = 130, FontSize = 11, Foreground = MutedBrush });
                row.Children.Add(new TextBlock
                {
                    Text         = value,
                    FontSize     = 11,
                    Foreground   = DetailBrush,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth     = 290
                });
                _diagnosticsContent.Children.Add(row);
            }

            // Clearing first keeps repeated refreshes from stacking duplicate rows.
            _diagnosticsContent.Children.Clear();

            // Shows the full id unformatted; on failure the exception message is shown in its
            // place.
            try { AddRow("Device id:", DeviceIdProvider.GetDeviceId()); }
            catch (Exception ex) { AddRow("Device id:", "unavailable: " + ex.Message); }

            foreach (var card in _cards)
            {
                // An empty label and value make a blank row that separates each module's block
                // from the one above.
                AddRow(string.Empty, string.Empty);
                AddRow("Module:",  card.Module.DisplayName + "  (" + card.Module.ProductId + ")");
                AddRow("Version:", card.Module.Version);

                // LastOutcome stays null until a validation has returned; with no outcome only
                // name and version appear, and with an outcome but no payload the dates are
                // skipped but the result code is still listed.
                var outcome = card.LastOutcome;
                var payload = outcome?.Payload;
                if (payload != null)
                {
                    // The "u" format renders the time in UTC as a sortable stamp such as
                    // 2030-01-31 12:00:00Z.
                    AddRow("Issued (UTC):",  payload.IssuedAtUtc.ToString("u"));
                    AddRow("Expires (UTC):", payload.ExpiresAtUtc.ToString("u"));
                }
                if (outcome != null)
                    AddRow("Result code:", outcome.ResultCode.ToString());
            }
        }

        /// <summary>
        /// Returns the first non-empty value in list order, or an empty string when the list is
        /// empty or no module reports one.
        /// </summary>
        private static string ResolveBuiltForRevitVersion(IReadOnlyList<RaldaLiaModule> modules)
        {
            foreach (var module in modules)
                if (!string.IsNullOrEmpty(module.BuiltForRevitVersion))
                    return module.BuiltForRevitVersion;
            return string.Empty;
        }

        /// <summary>
        /// Returns the same element after setting its grid cell, so it can be passed straight to
        /// Children.Add.
        /// </summary>
        private static UIElement Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }

        /// <summary>
        /// Small grey bold caption placed at the top of each section.
        /// </summary>
        private static TextBlock BuildSectionLabel(string text) => new TextBlock
        {
            Text       = text,
            FontSize   = 11,
            FontWeight = FontWeights.Bold,
            Foreground = SectionLabelBrush,
            Margin     = new Thickness(0, 0, 0, 10)
        };

        private static Border WrapInBox(UIElement content, Thickness margin) => new Border
        {
            Margin          = margin,
            Padding         = new Thickness(16, 14, 16, 14),
            CornerRadius    = new CornerRadius(4),
            Background      = BoxBackground,
            BorderBrush     = BoxBorder,
            BorderThickness = new Thickness(1),
            Child           = content
        };

        /// <summary>
        /// A 110-pixel label column with the value filling the rest; the caller's TextBlock is
        /// placed as-is, so later changes to its text show up in this row.
        /// </summary>
        private static Border BuildInfoRow(string label, TextBlock valueElement)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock { Text = label, FontSize = 12, Foreground = MutedBrush };
            Grid.SetColumn(labelText, 0);
            grid.Children.Add(labelText);

            Grid.SetColumn(valueElement, 1);
            grid.Children.Add(valueElement);

            return new Border { Child = grid };
        }

        /// <summary>
        /// A Hyperlink in a plain window does not open anything on its own, so RequestNavigate is
        /// wired to OpenLink; new Uri throws for a string that is not an absolute URI.
        /// </summary>
        private static TextBlock BuildInlineLink(string linkText, string uri)
        {
            var hyperlink = new Hyperlink(new Run(linkText)) { NavigateUri = new Uri(uri) };
            hyperlink.RequestNavigate += OpenLink;
            return new TextBlock(hyperlink) { FontSize = 12 };
        }

        private static StackPanel BuildLinkRow(string label, string linkText, string uri) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 0, 0, 4),
            Children    =
            {
                new TextBlock { Text = label, Width = 60, FontSize = 12, Foreground = MutedBrush },
                BuildInlineLink(linkText, uri)
            }
        };

        /// <summary>
        /// UseShellExecute hands the URI to the system's default handler, such as a browser or mail
        /// client; a failure to start is ignored, and the event is marked handled either way.
        /// </summary>
        private static void OpenLink(object sender, RequestNavigateEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception) { }
            e.Handled = true;
        }

        /// <summary>
        /// Looks for the image in a Resources folder next to the executing assembly; a missing
        /// folder or file, or any load error, leaves the logo blank.
        /// </summary>
        private void LoadLogo()
        {
            try
            {
                var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // A null directory ends the attempt quietly, like a missing file.
                if (assemblyDir == null) return;

                string logoPath = Path.Combine(assemblyDir, "Resources", "RaldaLiaLogo128.png");
                if (!File.Exists(logoPath)) return;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource   = new Uri(logoPath);
                // OnLoad caching reads the whole file during EndInit, so the image does not depend
                // on the file staying open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                _logoImage.Source = bmp;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Upper-cases, cuts or zero-pads the id to exactly 12 characters, then joins groups of
        /// four with dashes. For example, "ab12cd34ef56789" becomes AB12-CD34-EF56, "abc" becomes
        /// ABC0-0000-0000, and blank input gives "-".
        /// </summary>
        private static string FormatDeviceId(string fullId)
        {
            if (string.IsNullOrWhiteSpace(fullId)) return "-";
            string normalised = fullId.ToUpperInvariant();
            string trimmed    = normalised.Length >= 12 ? normalised.Substring(0, 12) : normalised.PadRight(12, '0');
            var groups        = new List<string>();
            for (int i = 0; i < trimmed.Length; i += 4)
                groups.Add(trimmed.Substring(i, Math.Min(4, trimmed.Length - i)));
            return string.Join("-", groups);
        }

        /// <summary>
        /// One module's licence panel: it holds its own LicenseManager, the text blocks that
        /// Refresh rewrites, and three buttons whose labels and actions depend on the last
        /// validation result.
        /// </summary>
        private sealed class ModuleCard
        {
            private readonly RaldaLiaModule _module;
            private readonly HelpWindow _owner;
            /// <summary>
            /// Null when construction threw; _managerError then holds the message, and every button
            /// handler returns early.
            /// </summary>
            private readonly LicenseManager _licenseManager;
            private readonly string _managerError;

            /// <summary>
            /// Created with the card and inserted into the layout by Build; SetDisplay later
            /// changes the text and colour in place.
            /// </summary>
            private readonly TextBlock _statusValueText = new TextBlock
            {
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold
            };
            private readonly TextBlock _planValueText = new TextBlock { FontSize = 13 };
            private readonly TextBlock _sentenceText;
            private readonly Button _primaryButton;
            private readonly Button _secondaryButton;
            private readonly Button _devicesButton;

            /// <summary>
            /// Updated only when a validation returns. The primary and secondary handlers read it
            /// at click time to decide what to do, instead of reading the button labels.
            /// </summary>
            private LicenseOutcome _lastOutcome;

            public ModuleCard(RaldaLiaModule module, HelpWindow owner)
            {
                _module = module;
                _owner  = owner;

                _sentenceText = new TextBlock
                {
                    FontSize     = 11,
                    Foreground   = DetailBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 10, 0, 0)
                };

                _primaryButton = new Button
                {
                    Height  = 26,
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin  = new Thickness(0, 0, 8, 0)
                };
                // The primary button either refreshes or opens activation, depending on the
                // current state.
                _primaryButton.Click += (_, _) => OnPrimaryClick();

                _secondaryButton = new Button
                {
                    Height  = 26,
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin  = new Thickness(0, 0, 8, 0)
                };
                // The async handler lets the dialog keep responding while deactivation awaits the
                // licence call.
                _secondaryButton.Click += async (_, _) => await OnSecondaryClickAsync();

                _devicesButton = new Button { Content = "Devices...", Height = 26, Padding = new Thickness(10, 0, 10, 0) };
                _devicesButton.Click += (_, _) => OnDevicesClick();

                // A failure here is caught so one broken module does not stop the window from
                // opening; that card then shows "Unavailable".
                try
                {
                    _licenseManager = new LicenseManager(module.ProductId, module.Version);
                }
                catch (Exception ex)
                {
                    _managerError = ex.Message;
                }
            }

            public LicenseOutcome LastOutcome => _lastOutcome;
            public RaldaLiaModule Module     => _module;

            /// <summary>
            /// Called once per card by the window constructor; the border matches WrapInBox
            /// styling, plus a 10-pixel gap below each card.
            /// </summary>
            public Border Build()
            {
                var contentPanel = new StackPanel();

                var headingRow = new Grid();
                headingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameText = new TextBlock
                {
                    Text                 = _module.DisplayName,
                    FontSize             = 14,
                    FontWeight           = FontWeights.Bold,
                    Foreground           = HeadingBrush,
                    TextTrimming         = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(nameText, 0);
                headingRow.Children.Add(nameText);

                var versionText = new TextBlock
                {
                    Text              = "Version " + _module.Version,
                    FontSize          = 11,
                    Foreground        = MutedBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(versionText, 1);
                headingRow.Children.Add(versionText);
                contentPanel.Children.Add(headingRow);

                // A tagline row is added only when the module provides one.
                if (!string.IsNullOrEmpty(_module.Tagline))
                {
                    contentPanel.Children.Add(new TextBlock
                    {
                        Text         = _module.Tagline,
                        FontSize     = 11,
                        Foreground   = DetailBrush,
                        TextWrapping = TextWrapping.Wrap,
                        Margin       = new Thickness(0, 4, 0, 12)
                    });
                }

                contentPanel.Children.Add(BuildInfoRow("Status", _statusValueText));
                contentPanel.Children.Add(BuildInfoRow("Plan",   _planValueText));
                contentPanel.Children.Add(_sentenceText);

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin      = new Thickness(0, 12, 0, 0)
                };
                buttonPanel.Children.Add(_primaryButton);
                buttonPanel.Children.Add(_secondaryButton);
                buttonPanel.Children.Add(_devicesButton);
                contentPanel.Children.Add(buttonPanel);

                return new Border
                {
                    Margin          = new Thickness(0, 0, 0, 10),
                    Padding         = new Thickness(16, 14, 16, 14),
                    CornerRadius    = new CornerRadius(4),
                    Background      = BoxBackground,
                    BorderBrush     = BoxBorder,
                    BorderThickness = new Thickness(1),
                    Child           = contentPanel
                };
            }

            /// <summary>
            /// Re-validates the licence and rewrites status, plan, sentence and button states; any
            /// feedback text is appended to the sentence.
            /// </summary>
            public void Refresh(string feedback = null)
            {
                // Without a manager, everything is greyed out and all three buttons are disabled,
                // since there is nothing to act on.
                if (_licenseManager == null)
                {
                    SetDisplay(Colors.Gray, "Unavailable", "-",
                        _managerError == null ? "Licence status unavailable." : "Licence status unavailable: " + _managerError);
                    ConfigureButtons(showActivate: false, enabled: false);
                    return;
                }

                try
                {
                    // Waits for the validation to finish before continuing, so the display is
                    // updated in the same call.
                    var outcome = _licenseManager.ValidateLicenseAsync(false).GetAwaiter().GetResult();
                    _lastOutcome = outcome;

                    if (outcome.IsValid && outcome.Payload != null)
                    {
                        var payload     = outcome.Payload;
                        // Ceiling rounds part days up: 29.2 days left gives 30 and shows the
                        // countdown, while 30.1 gives 31 and shows only "The licence is valid."
                        int daysLeft    = (int)Math.Ceiling((payload.ExpiresAtUtc - DateTimeOffset.UtcNow).TotalDays);
                        // The plan line shows the expiry in local time with the month written out,
                        // unlike the UTC stamp in diagnostics.
                        string planText = $"{PlanNames.Display(payload.LicenseType)} — until {payload.ExpiresAtUtc.ToLocalTime():dd MMMM yyyy}";
                        string sentence = daysLeft <= 30
                            ? $"The licence is valid. It expires in {daysLeft} day(s)."
                            : "The licence is valid.";
                        SetDisplay(Color.FromRgb(0x1E, 0x8E, 0x3E), "Licensed", planText, Append(sentence, feedback));
                        ConfigureButtons(showActivate: false, enabled: true);
                    }
                    else
                    {
                        // Both Expired and TokenExpired count as expired and show orange; any
                        // other failure shows red "Not licensed". Either way the Activate action
                        // is offered.
                        bool isExpired = outcome.ResultCode == LicenseResultCode.Expired
                                      || outcome.ResultCode == LicenseResultCode.TokenExpired;
                        SetDisplay(isExpired ? Color.FromRgb(0xE7, 0x74, 0x00) : Color.FromRgb(0xC5, 0x39, 0x29),
                                   isExpired ? "Expired" : "Not licensed", "-",
                                   Append(LicenseMessages.ForOutcome(outcome), feedback));
                        ConfigureButtons(showActivate: true, enabled: true);
                    }
                }
                catch (Exception ex)
                {
                    // On an exception, _lastOutcome keeps its previous value, while the display
                    // shows "Unknown" and offers activation.
                    SetDisplay(Colors.Gray, "Unknown", "-", "Could not determine the licence status: " + ex.Message);
                    ConfigureButtons(showActivate: true, enabled: true);
                }
            }

            /// <summary>
            /// Joins sentence and feedback with two spaces; no feedback leaves the sentence
            /// unchanged.
            /// </summary>
            private static string Append(string sentence, string feedback) =>
                string.IsNullOrEmpty(feedback) ? sentence : sentence + "  " + feedback;

            private void SetDisplay(Color statusColor, string status, string plan, string sentence)
            {
                _statusValueText.Text       = status;
                _statusValueText.Foreground = new SolidColorBrush(statusColor);
                _planValueText.Text         = plan;
                _sentenceText.Text          = sentence;
            }

            /// <summary>
            /// When showActivate is true: primary is Activate, secondary is Refresh, and Devices is
            /// disabled. Otherwise: primary is Refresh, secondary is Remove, and Devices follows
            /// enabled.
            /// </summary>
            private void ConfigureButtons(bool showActivate, bool enabled)
            {
                _primaryButton.Content   = showActivate ? "Activate licence..." : "Refresh status";
                _secondaryButton.Content = showActivate ? "Refresh status" : "Remove from this machine";
                _primaryButton.IsEnabled  = enabled;
                _secondaryButton.IsEnabled = enabled;
                _devicesButton.IsEnabled  = enabled && !showActivate;
            }

            /// <summary>
            /// With a valid last outcome this only re-checks; otherwise it opens the activation
            /// dialog modally and refreshes the whole window afterwards, whatever the dialog's
            /// result.
            /// </summary>
            private void OnPrimaryClick()
            {
                if (_licenseManager == null) return;
                if (_lastOutcome?.IsValid == true)
                {
                    RefreshWithFeedback();
                    return;
                }
                new LicenseActivationWindow(_licenseManager, _module.DisplayName) { Owner = _owner }.ShowDialog();
                _owner.RefreshEverything();
            }

            /// <summary>
            /// The whole window is refreshed only when the device dialog reports a change.
            /// </summary>
            private void OnDevicesClick()
            {
                if (_licenseManager == null) return;
                var window = new DeviceListWindow(_licenseManager, _module.DisplayName) { Owner = _owner };
                window.ShowDialog();
                if (window.SomethingChanged)
                    _owner.RefreshEverything();
            }

            /// <summary>
            /// With no valid outcome this only re-checks. With a valid one it asks for
            /// confirmation, deactivates, refreshes, and warns if the call returned false.
            /// </summary>
            private async System.Threading.Tasks.Task OnSecondaryClickAsync()
            {
                if (_licenseManager == null) return;

                if (_lastOutcome?.IsValid != true)
                {
                    RefreshWithFeedback();
                    return;
                }

                var answer = MessageBox.Show(
                    _owner,
                    $"This removes the {_module.DisplayName} licence from THIS machine and frees its seat, so it can be used on another computer. It does not cancel your subscription. Continue?",
                    "Remove licence",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes, including closing the box, cancels without touching
                // the licence.
                if (answer != MessageBoxResult.Yes) return;

                // ConfigureAwait(true) resumes on the dialog's thread, which the following refresh
                // and message box need in order to touch controls. The refresh runs before the
                // warning, so the card already shows the new state.
                bool reachedServer = await _licenseManager.DeactivateAsync().ConfigureAwait(true);
                _owner.RefreshEverything();
                if (!reachedServer)
                {
                    MessageBox.Show(
                        _owner,
                        "The licence has been removed from this machine, but we could not reach the licence server, so its seat is still counted as in use. Open Devices... from any activated machine to free it, or write to info@syvonor.example.",
                        "Seat not freed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }

            /// <summary>
            /// Stamps the check with the local time and refreshes only this card and the
            /// diagnostics; other cards and the footer are left as they are.
            /// </summary>
            private void RefreshWithFeedback()
            {
                Refresh($"Checked at {DateTime.Now:HH:mm:ss}.");
                _owner.RefreshDiagnostics();
            }
        }
    }
}
