using Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Common
{
    // Can use this class to access the UI thread and do UI updates independent of contexts. Should only have to 
    // use it if you have two or more sequential UI updates in a row where you might not maintain context, or
    // you are updating the UI from a non-UI context somehow
    public class ThreadAwareBindableBase : BindableBase
    {
        private static Dispatcher _dispatcher;

        /// <summary>
        /// The dispatcher is looked up on first use and cached for all instances. If no WPF
        /// Application exists, the calling thread's dispatcher is cached instead.
        /// </summary>
        private static Dispatcher Dispatcher => _dispatcher ?? FindDispatcher();

        private static Dispatcher FindDispatcher()
        {
            _dispatcher = Application.Current?.Dispatcher
                ?? Dispatcher.CurrentDispatcher;
            return _dispatcher;
        }

        public static void OnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Invoke blocks the caller until the action has run on the dispatcher thread.
                Dispatcher.Invoke(action);
            }
        }

        public static DispatcherOperation OnOtherThreadAsync(Dispatcher uiDispatcher, Action action)
        {
            // A null dispatcher falls back to the dispatcher of the calling thread.
            return (uiDispatcher ?? Dispatcher.CurrentDispatcher).InvokeAsync(action);
        }

        public static DispatcherOperation OnUiThreadAsync(Action action)
        {
            return Dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Changes raised off the UI thread are queued at Background priority and not awaited, so
        /// the notification can arrive after the setter returns.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            if (Dispatcher.CheckAccess())
            {
                base.OnPropertyChanged(args);
            }
            else
            {
                Dispatcher.InvokeAsync(
                    () => base.OnPropertyChanged(args),
                    DispatcherPriority.Background
                    );
            }
        }
    }
}
