using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// A small modal question answered by clicking one of its rows, in the look of the load
    /// options: the BCF coordinates, the delete confirmations of the Markups and Escape windows
    /// and Walk 3D's question before leaving ask through it.
    /// </summary>
    internal sealed class ChoiceWindow : Window
    {
        private static readonly Color Muted = Color.FromRgb(0x8A, 0x94, 0xA6);
        private static readonly Color Row = Color.FromRgb(0x1D, 0x22, 0x2C);
        private static readonly Color RowOver = Color.FromRgb(0x25, 0x2C, 0x39);

        /// <summary>-1 until a row is clicked, so closing or Esc answers "no choice".</summary>
        private int _choice = -1;

        /// <summary>
        /// Blocks until the window closes and returns the index of the row clicked, or -1. A hint
        /// may be null; the cancel button is left out when <paramref name="cancel"/> is null.
        /// </summary>
        public static int Ask(Window owner, string title, string heading, string body,
                              string[] labels, string[] hints, string cancel)
        {
            var w = new ChoiceWindow(owner, title, heading, body, labels, hints, cancel);
            w.ShowDialog();
            return w._choice;
        }

        private ChoiceWindow(Window owner, string title, string heading, string body,
                             string[] labels, string[] hints, string cancel)
        {
            Title = title;
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(WindowKit.Panel);
            UseLayoutRounding = true;
            // An owned dialog opens over the window that asked and stays above it.
            if (owner != null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;

            StackPanel stack = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            Content = stack;
            stack.Children.Add(new TextBlock
            {
                Text = heading,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(body))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = body,
                    Foreground = new SolidColorBrush(Muted),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }
            stack.Children.Add(new Border { Height = 14 });
            for (int i = 0; i < labels.Length; i++)
                stack.Children.Add(Option(labels[i], hints != null && i < hints.Length ? hints[i] : null, i));

            if (cancel != null)
            {
                Button b = new Button
                {
                    Content = cancel,
                    MinWidth = 100,
                    Height = 30,
                    Margin = new Thickness(0, 6, 0, 0),
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Row),
                    BorderBrush = new SolidColorBrush(WindowKit.Line),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Cursor = Cursors.Hand
                };
                b.Click += (s, e) => Close();
                stack.Children.Add(b);
            }

            KeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        }

        private Border Option(string label, string hint, int value)
        {
            StackPanel inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(WindowKit.Accent),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold
            });
            if (!string.IsNullOrEmpty(hint))
            {
                inner.Children.Add(new TextBlock
                {
                    Text = hint,
                    Foreground = new SolidColorBrush(Muted),
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            }
            Border b = new Border
            {
                Background = new SolidColorBrush(Row),
                BorderBrush = new SolidColorBrush(WindowKit.Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 11),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Child = inner
            };
            b.MouseEnter += (s, e) => b.Background = new SolidColorBrush(RowOver);
            b.MouseLeave += (s, e) => b.Background = new SolidColorBrush(Row);
            // As in the load options, the choice is made on release.
            b.MouseLeftButtonUp += (s, e) => { _choice = value; Close(); };
            return b;
        }
    }
}
