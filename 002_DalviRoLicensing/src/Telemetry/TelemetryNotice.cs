using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace DalviRo.Licensing.Telemetry
{
    /// <summary>
    /// The telemetry dialogs: a one-time notice on first use, and the settings dialog where
    /// the user turns usage statistics and diagnostic reports on or off.
    /// </summary>
    public static class TelemetryNotice
    {
        private static readonly Brush DetailBrush = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

        /// <summary>
        /// Shows the first-run notice once per machine, then never again. Does nothing when
        /// telemetry could not start.
        /// </summary>
        public static void ShowIfNeeded(TelemetrySession session, string productName, IntPtr ownerHwnd)
        {
            if (session == null)
            {
                return;
            }

            try
            {
                if (session.Store.NoticeShown)
                {
                    return;
                }

                // The flag is set before the notice opens, so a notice that cannot open is not
                // retried before every command.
                session.Store.NoticeShown = true;
                ShowFirstRunNotice(session.Store, productName, ownerHwnd);
            }
            catch (Exception)
            {
                // A notice must never stop the command that asked for it.
            }
        }

        /// <summary>The settings dialog: each choice is saved when the user presses Save.</summary>
        public static void Show(TelemetryConsentStore store, string productName, IntPtr ownerHwnd)
        {
            var usage = new CheckBox
            {
                Content   = "Send usage statistics (which commands run, and whether they succeed)",
                IsChecked = store.UsageStatistics,
                Margin    = new Thickness(0, 0, 0, 8)
            };
            var diagnostics = new CheckBox
            {
                Content   = "Send diagnostic reports when a command fails (the kind of error only)",
                IsChecked = store.DiagnosticReports
            };

            var panel = new StackPanel();
            panel.Children.Add(Text("Choose what " + productName + " may record about its use. Nothing recorded names your files, your projects or the people who worked on them."));
            panel.Children.Add(usage);
            panel.Children.Add(diagnostics);

            var window = BuildWindow(productName + " — Usage and diagnostic data", panel, ownerHwnd, out var buttons);
            var save = new Button { Content = "Save", Width = 80, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            save.Click += (_, _) =>
            {
                store.UsageStatistics   = usage.IsChecked == true;
                store.DiagnosticReports = diagnostics.IsChecked == true;
                window.Close();
            };
            buttons.Children.Add(save);
            buttons.Children.Add(new Button { Content = "Cancel", Width = 80, Height = 28, IsCancel = true });
            window.ShowDialog();
        }

        private static void ShowFirstRunNotice(TelemetryConsentStore store, string productName, IntPtr ownerHwnd)
        {
            var panel = new StackPanel();
            panel.Children.Add(Text(productName + " records anonymous usage statistics: which commands run and whether they succeed. Diagnostic reports about failures are off until you turn them on."));
            panel.Children.Add(Text("Nothing recorded names your files, your projects or the people who worked on them. You can change this at any time from Help."));

            var window = BuildWindow(productName + " — Usage and diagnostic data", panel, ownerHwnd, out var buttons);
            var ok = new Button { Content = "OK", Width = 80, Height = 28, IsDefault = true, IsCancel = true };
            ok.Click += (_, _) => window.Close();
            buttons.Children.Add(ok);
            window.ShowDialog();
        }

        private static TextBlock Text(string text) => new TextBlock
        {
            Text         = text,
            FontSize     = 12,
            Foreground   = DetailBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 12)
        };

        private static Window BuildWindow(string title, UIElement body, IntPtr ownerHwnd, out StackPanel buttons)
        {
            buttons = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin              = new Thickness(0, 8, 0, 0)
            };
            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };
            root.Children.Add(body);
            root.Children.Add(buttons);

            var window = new Window
            {
                Title                 = title,
                Width                 = 440,
                SizeToContent         = SizeToContent.Height,
                WindowStartupLocation = ownerHwnd == IntPtr.Zero ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ResizeMode            = ResizeMode.NoResize,
                ShowInTaskbar         = false,
                Content               = root
            };
            // The owner is Revit's (or the Help window's) native handle, so the dialog stays in
            // front of it and is centred on it.
            if (ownerHwnd != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = ownerHwnd;
            return window;
        }
    }
}
