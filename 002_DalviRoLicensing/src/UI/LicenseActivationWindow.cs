/*
 * Activates one product, either with a licence key or by starting a trial from an email, a full
 * name and a company. Both buttons send their work through RunAsync as a delegate that reads the
 * text boxes only when clicked, so the values present at that moment are the ones sent. RunAsync
 * disables both buttons, shows a waiting notice, then writes the outcome, or the exception's
 * message, into _resultText and enables the buttons again. The window stays open after any
 * outcome, so the user can correct the input and try again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalviRo.Licensing.UI
{
    /// <summary>
    /// Activates one product: with a licence key, or by starting the Free trial with an
    /// email. Every attempt goes through the product's LicenseManager, so the signed token
    /// is what decides, and its outcome is shown in the shared wording.
    /// </summary>
    public sealed class LicenseActivationWindow : Window
    {
        private static readonly Brush HeadingBrush = new SolidColorBrush(Color.FromRgb(0x1F, 0x3B, 0x57));
        private static readonly Brush MutedBrush   = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));

        private readonly LicenseManager _licenseManager;
        private readonly TextBox _keyBox      = new TextBox { Height = 26, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox _emailBox    = new TextBox { Height = 26, Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _nameBox     = new TextBox { Height = 26, Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _companyBox  = new TextBox { Height = 26, Margin = new Thickness(0, 0, 0, 8) };
        /// <summary>
        /// Activate is the default button, so pressing Enter in any field, the trial fields
        /// included, runs key activation.
        /// </summary>
        private readonly Button _activateButton = new Button { Content = "Activate", Width = 100, Height = 28, HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
        private readonly Button _trialButton    = new Button { Content = "Start free trial", Width = 120, Height = 28, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock _resultText  = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };

        public LicenseActivationWindow(LicenseManager licenseManager, string productName)
        {
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));

            Title                 = "Syvonor — Activate " + productName;
            Width                 = 420;
            SizeToContent         = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode            = ResizeMode.NoResize;
            ShowInTaskbar         = false;

            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };
            panel.Children.Add(new TextBlock { Text = productName, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = HeadingBrush, Margin = new Thickness(0, 0, 0, 14) });

            panel.Children.Add(Label("Licence key"));
            panel.Children.Add(_keyBox);
            // The key is passed exactly as typed; nothing here trims it or checks it for being
            // empty.
            _activateButton.Click += async (_, _) => await RunAsync(() => _licenseManager.ActivateLicenseAsync(_keyBox.Text));
            panel.Children.Add(_activateButton);

            panel.Children.Add(new TextBlock { Text = "No key yet? Start the free trial:", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = MutedBrush, Margin = new Thickness(0, 20, 0, 8) });
            panel.Children.Add(Label("Email"));
            panel.Children.Add(_emailBox);
            panel.Children.Add(Label("Full name"));
            panel.Children.Add(_nameBox);
            panel.Children.Add(Label("Company"));
            panel.Children.Add(_companyBox);
            // The three trial fields go through unchecked, empty ones included.
            _trialButton.Click += async (_, _) => await RunAsync(() => _licenseManager.StartTrialAsync(_emailBox.Text, _nameBox.Text, _companyBox.Text));
            panel.Children.Add(_trialButton);

            panel.Children.Add(_resultText);

            // Close only cancels, so Escape closes the window while Enter stays with Activate.
            var closeButton = new Button { Content = "Close", Width = 80, Height = 28, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            closeButton.Click += (_, _) => Close();
            panel.Children.Add(closeButton);

            Content = panel;
        }

        /// <summary>
        /// Gives every field caption the same small, muted style.
        /// </summary>
        private static TextBlock Label(string text) =>
            new TextBlock { Text = text, FontSize = 12, Foreground = MutedBrush, Margin = new Thickness(0, 0, 0, 3) };

        /// <summary>
        /// Runs one attempt with the buttons disabled. Activation and trial requests let client
        /// exceptions through, so they are caught here and shown rather than closing Revit's dialog.
        /// </summary>
        private async Task RunAsync(Func<Task<LicenseOutcome>> attempt)
        {
            // Both buttons are turned off, so no second request of either kind can start while one
            // is pending.
            _activateButton.IsEnabled = false;
            _trialButton.IsEnabled    = false;
            // This clears the colour left by the previous result.
            _resultText.Foreground    = MutedBrush;
            _resultText.Text          = "Contacting the licence server…";
            try
            {
                // The continuation stays on the UI thread, where the result is written.
                var outcome = await attempt().ConfigureAwait(true);
                // The colour follows IsValid, and the wording comes from the shared
                // LicenseMessages text.
                _resultText.Foreground = new SolidColorBrush(outcome.IsValid ? Color.FromRgb(0x1E, 0x8E, 0x3E) : Color.FromRgb(0xC5, 0x39, 0x29));
                _resultText.Text       = LicenseMessages.ForOutcome(outcome);
            }
            catch (Exception ex)
            {
                _resultText.Foreground = new SolidColorBrush(Color.FromRgb(0xC5, 0x39, 0x29));
                // The exception's own message is shown after a fixed lead-in.
                _resultText.Text       = "The request could not be completed: " + ex.Message;
            }
            finally
            {
                // Running in finally, this enables the buttons again after both an outcome and an
                // exception.
                _activateButton.IsEnabled = true;
                _trialButton.IsEnabled    = true;
            }
        }
    }
}
