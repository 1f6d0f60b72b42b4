// Stand-in for ToastNotifications.Lifetime (ToastNotifications package), which NuGet does not serve here.
// Each toast closes after the lifetime; the oldest closes when more than the maximum are open.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using ToastNotifications.Position;

namespace ToastNotifications.Lifetime
{
    public struct MaximumNotificationCount
    {
        internal int Count { get; private set; }

        public static MaximumNotificationCount FromCount(int count)
        {
            return new MaximumNotificationCount { Count = count };
        }
    }

    public class TimeAndCountBasedLifetimeSupervisor
    {
        private readonly TimeSpan lifetime;
        private readonly MaximumNotificationCount maximum;
        private readonly List<Window> open = new List<Window>();

        public TimeAndCountBasedLifetimeSupervisor(TimeSpan notificationLifetime, MaximumNotificationCount maximumNotificationCount)
        {
            lifetime = notificationLifetime;
            maximum = maximumNotificationCount;
        }

        /// <summary>Shows the toast and keeps it until its lifetime ends. Runs on the UI thread.</summary>
        internal void Add(Window toast, WindowPositionProvider position)
        {
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal, toast.Dispatcher) { Interval = lifetime };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                toast.Close();
            };
            toast.Closed += (s, e) =>
            {
                timer.Stop();
                open.Remove(toast);
                position.Arrange(open);
            };

            open.Add(toast);
            toast.Show();
            timer.Start();

            while (open.Count > maximum.Count)
            {
                open[0].Close();
            }
            position.Arrange(open);
        }
    }
}
