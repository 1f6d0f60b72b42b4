// Stand-in for ToastNotifications.Core (ToastNotifications package), which NuGet does not serve here.
// NotifierConfiguration holds what the configuration action sets; each message becomes a small
// borderless topmost window, shown through the configured Dispatcher.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace ToastNotifications.Core
{
    internal enum MessageKind
    {
        Information,
        Error,
        Success,
        Warning
    }

    public class NotifierConfiguration
    {
        public WindowPositionProvider PositionProvider { get; set; }

        public TimeAndCountBasedLifetimeSupervisor LifetimeSupervisor { get; set; }

        public Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Runs the configuration action on the UI thread (it may read UI objects such as
        /// Application.Current.MainWindow) even when the first message comes from another thread.
        /// </summary>
        internal static NotifierConfiguration Create(Action<NotifierConfiguration> configure)
        {
            NotifierConfiguration cfg = new NotifierConfiguration();
            Dispatcher ui = Application.Current?.Dispatcher;
            if (ui != null && !ui.CheckAccess())
            {
                ui.Invoke(() => configure(cfg));
            }
            else
            {
                configure(cfg);
            }
            return cfg;
        }

        internal void Show(string message, MessageKind kind)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                Window toast = CreateWindow(message, kind);
                LifetimeSupervisor.Add(toast, PositionProvider);
            }));
        }

        private static Window CreateWindow(string message, MessageKind kind)
        {
            return new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Width = 300,
                SizeToContent = SizeToContent.Height,
                Background = BrushFor(kind),
                Content = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(12, 8, 12, 8)
                }
            };
        }

        private static Brush BrushFor(MessageKind kind)
        {
            switch (kind)
            {
                case MessageKind.Error:
                    return Brushes.Firebrick;
                case MessageKind.Success:
                    return Brushes.ForestGreen;
                case MessageKind.Warning:
                    return Brushes.DarkOrange;
                default:
                    return Brushes.SteelBlue;
            }
        }
    }
}
