/*
 * Shows error dialogs and warning toasts in response to application events, and watches for server
 * responses that never arrive. A DispatcherTimer acts as the watchdog: PendingRequest starts it
 * and CompletedRequest stops it. If it ticks first, the user is told the server is unresponsive,
 * and ServerUnresponsive and CompletedRequest are published. Dialogs are created through the
 * application dispatcher, so they can be requested from any thread. Most display paths also stop
 * the timer, so an error already shown is not followed by a timeout message. The service also
 * keeps a list of service types that reported errors.
 */
using System.Collections.Generic;
using System.Composition;
using System.Windows;
using System;
using Common.Views;
using Prism.Events;
using Common.Interfaces;

namespace Common.Services
{
    [Export(typeof(IErrorHandlerService)), Shared]
    public class ErrorHandlerService : BaseService, IErrorHandlerService
    {
        /// <summary>
        /// Its interval is the storage server timeout in seconds, read at construction and again on
        /// each ServerTimeoutModified.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        private List<Type> service_errors = new List<Type>();
        private IStorageService storage;
        private INotificationService toast_service;

        [ImportingConstructor]
        public ErrorHandlerService()
        {
            storage = service_locator.GetService<IStorageService>();
            toast_service = service_locator.GetService<INotificationService>();

            // Initialize the error timer for missed server responses
            timer.Interval = TimeSpan.FromSeconds(storage.GetServerTimeout());
            // The tick stops the timer, so one pending request yields one unresponsive message.
            // Publishing CompletedRequest lets other listeners close out the request.
            timer.Tick += (s, e) =>
            {
                DisplayMessage((Properties.Resources.msg_error_occured, Properties.Resources.msg_error_server_unresponsive, ""));
                eventService.GetEvent<ServerUnresponsive>().Publish();
                timer.Stop();
                eventService.GetEvent<CompletedRequest>().Publish();
            };
            SubscribeToErrorEvents();
        }
        private void SubscribeToErrorEvents()
        {
            eventService.GetEvent<ErrorEvent>().Subscribe(DisplayError);
            eventService.GetEvent<NoDataEvent>().Subscribe(DisplayNoData);
            eventService.GetEvent<DataPacketError>().Subscribe(DisplayError);

            // The sequence argument is ignored; any pending request starts the watchdog.
            eventService.GetEvent<PendingRequest>().Subscribe((seq) =>
            {
                timer.Start();
            });

            eventService.GetEvent<CompletedRequest>().Subscribe(() =>
            {
                timer.Stop();
            });

            eventService.GetEvent<StreamError>().Subscribe(() =>
            {
                DisplayMessage((Properties.Resources.msg_error_occured, Properties.Resources.msg_error_server_error, ""));
            });

            // The WarnUser payload is used directly as the dialog's title, error and action texts.
            eventService.GetEvent<WarnUser>().Subscribe((s) =>
            {
                DisplayMessage((s));
            });

            eventService.GetEvent<PlaybackError>().Subscribe(() =>
            {
                DisplayMessage((Properties.Resources.msg_error_occured, Properties.Resources.msg_error_playback_error, 
                    Properties.Resources.msg_error_try_again));
            });

            eventService.GetEvent<ServerTimeoutModified>().Subscribe(() =>
            {
                timer.Interval = TimeSpan.FromSeconds(storage.GetServerTimeout());
            });

            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Unhandled exceptions from any thread in the domain get the generic dialog. Handling
            // this event does not stop the runtime from terminating the process afterwards.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);
        }

        void ExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            DisplayMessage((Properties.Resources.msg_error_occured, Properties.Resources.msg_error_unexpected_error, 
                Properties.Resources.msg_contact_provider));
        }

        public void DisplayMessage((string, string, string) message)
        {
            timer.Stop();
            // Invoke is synchronous and ShowDialog is modal, so the calling thread waits until the
            // user closes the dialog.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorView error = new ErrorView();
                error.title.Text = message.Item1;
                error.error.Text = message.Item2;
                error.action.Text = message.Item3;
                error.ShowDialog();
            });
        }

        public void DisplayError()
        {
            timer.Stop();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorView error = new ErrorView();
                error.error.Text = Properties.Resources.msg_error_try_again;
                error.ShowDialog();
            });
        }

        public void DisplayNoData()
        {
            timer.Stop();
            toast_service.NotifyWarning(Properties.Resources.msg_error_no_data);
        }

        public void NoDataError()
        {
            // Remove any pending tasks
            timer.Stop();

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                toast_service.NotifyWarning(Properties.Resources.msg_error_no_data);
            });
        }
       
        public void HandleStartStreamError(FailReason reason)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorView error = new ErrorView();
                // Show is non-modal here, so the caller returns without waiting for the window to
                // close.
                error.error.Text = "No Stream Started: " + reason.ToString();
                error.Show();
            });
        }

        public void HandleError(string reason)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorView error = new ErrorView();
                error.error.Text = reason;
                error.ShowDialog();
            });
        }

        public bool HasServiceError(Type t)
        {
            if (service_errors.Contains(t))
            {
                return true;
            }
            return false;
        }

        public void AddServiceError(Type t)
        {
            // Duplicates are allowed; HasServiceError returns true if any entry matches.
            service_errors.Add(t);
        }

        public List<Type> GetErrors()
        {
            // Returns the live list, so callers that change it change this service's state.
            return service_errors;
        }
    }
}
