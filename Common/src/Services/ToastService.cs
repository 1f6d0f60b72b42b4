/*
 * Shows short pop-up notifications in the bottom-right corner of the main window, 10 pixels in
 * from each edge. Each toast closes after three seconds and at most five are kept at once; the
 * four Notify methods differ only in the style of message. The notifier takes the application's
 * dispatcher and main window as they are when the service is built.
 */
using Common.Interfaces;
using ToastNotifications;
using ToastNotifications.Lifetime;
using ToastNotifications.Messages;
using ToastNotifications.Position;
using System;
using System.Windows;
using ToastNotifications.Core;
using System.Composition;

namespace Common.Services
{
    [Export(typeof(INotificationService))]
    [Shared]
    public class ToastService: BaseService, INotificationService
    {
        Notifier toaster;

        [ImportingConstructor]
        public ToastService()
        {
            toaster = new Notifier(cfg =>
            {
                cfg.PositionProvider = new WindowPositionProvider(Application.Current.MainWindow, Corner.BottomRight, 10, 10);

                cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(3),
                    MaximumNotificationCount.FromCount(5));

                cfg.Dispatcher = Application.Current.Dispatcher;
            });
        }

        public void NotifyInfo(string message)
        {
            toaster.ShowInformation(message);
        }

        public void NotifyFail(string message)
        {
            toaster.ShowError(message);
        }

        public void NotifySuccess(string message)
        {
            toaster.ShowSuccess(message);
        }

        public void NotifyWarning(string message)
        {
            toaster.ShowWarning(message);
        }
    }

}
