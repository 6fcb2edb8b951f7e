/*
 * Shows a short-lived toast: a borderless, always-on-top window near the bottom-right of the work
 * area that closes itself when a timer fires. The work is queued on the application dispatcher, so
 * Show returns before the window appears. When no application is running, nothing happens. Each
 * call creates its own window and timer, so overlapping calls place windows at the same spot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WpfApp = System.Windows.Application;

namespace ClickForge.Services;

public static class NotificationService
{
    public static void Show(string message, int durationMs = 2500)
    {
        WpfApp.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // WPF requires WindowStyle.None when AllowsTransparency is true, and the
                // semi-transparent background depends on that.
                var notifWindow = new Window
                {
                    Title = "ClickForge Notification",
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = new SolidColorBrush(Color.FromArgb(230, 40, 40, 40)),
                    Width = 300,
                    Height = 60,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.Manual
                };

                // Position at bottom-right
                var workArea = SystemParameters.WorkArea;
                // With the 300x60 size, the window sits 16 pixels in from the right and bottom
                // edges of the work area, which excludes the taskbar.
                notifWindow.Left = workArea.Right - notifWindow.Width - 16;
                notifWindow.Top = workArea.Bottom - notifWindow.Height - 16;

                var border = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.FromArgb(240, 45, 45, 45)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(16, 12, 16, 12)
                };

                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(new TextBlock
                {
                    Text = "ClickForge",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                    Margin = new Thickness(0, 0, 0, 2)
                });
                stack.Children.Add(new TextBlock
                {
                    Text = message,
                    FontSize = 13,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold
                });

                border.Child = stack;
                notifWindow.Content = border;
                notifWindow.Show();

                // With the default durationMs of 2500 the toast stays about 2.5 seconds. Stopping
                // the timer inside its tick keeps Close from running again on later ticks.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    notifWindow.Close();
                };
                timer.Start();
            }
            catch
            {
                // Silently ignore if notification fails
            }
        });
    }
}
