/*
 * Drives a 15-minute inactivity timeout for the main window: StartInactivityTimer restarts a
 * DispatcherTimer, and each tick publishes TimeoutInactivity through the event aggregator.
 */
using Common.Models;
using Prism.Events;
using Prism.Commands;
using System;
using Common;
using CommonServiceLocator;
using Authentication.ViewModels;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Player.ViewModels;

namespace PlayerClient.ViewModels
{
    public class MainWindowViewModel
    {

        public DelegateCommand StartInactivityTimer { get; set; }
        public BasicServiceLocator locator { get; set; }
        private readonly DispatcherTimer timer = new DispatcherTimer();
        

        public MainWindowViewModel()
        {

            InitializeCommands();

            locator = new BasicServiceLocator();

            timer.Interval = TimeSpan.FromMinutes(15);
            // The timer is not started until the command first runs, and it keeps ticking, so
            // without input TimeoutInactivity is published again every 15 minutes.
            timer.Tick += new EventHandler((object s, EventArgs e) => { ServiceLocator.Current.TryResolve<IEventAggregator>().GetEvent<TimeoutInactivity>().Publish(); });

        }

        private void SetLanguage(Language language)
        {
        }


        private void InitializeCommands()
        {
            StartInactivityTimer = new DelegateCommand(() =>
            {

                // Stop followed by Start begins a full new 15-minute interval from now.
                timer.Stop();
                timer.Start();

            });
        }

    }
}
